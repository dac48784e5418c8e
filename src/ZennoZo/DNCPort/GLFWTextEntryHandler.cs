/*
 * Keeps editable text as a list of per-character records, each with a layout rectangle, ending in
 * a '\0' sentinel whose index is the caret position after the last character. Key and mouse
 * notifications move two indices and edit the list: selectionStart is the anchor and selectionEnd
 * is the caret. Every edit only marks the layout stale. The next OnPaint lays the characters out
 * in DefineTextBounds, shifts them in TransformTextBoundsForAllignment, updates the owner's scroll
 * bars and draws caret, highlight and glyphs through SkiaSharp. Hit-testing and Home, End, Up and
 * Down read the rectangles from the last layout, so they reflect the text as last painted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalnoNor.Graphics;
using SkiaSharp;
using System.Drawing;
using static JalnoNor.Graphics.RectangularPatch;
using Padding = ZennoZo.DNCPort.GLFWTextEntryHandler.Padding;

namespace ZennoZo.DNCPort {
    public class GLFWTextEntryHandler {
        /// <summary>
        /// Supplies the size, margins, font, colours and scroll bars that layout, hit-testing and
        /// painting read; OnPaint writes the scroll bars' distances and visibility back on every
        /// call.
        /// </summary>
        public interface ITextEntryContainer {
            public Padding Margin { get; }
            public ITextScrollBar VerticalScrollBar { get; }
            public ITextScrollBar HorizontalScrollBar { get; }
            public Color ForeColor { get; }
            public Font Font { get; }
            public int Height { get; }
            public int Width { get; }
            public Color BackColor { get; }
        }
        /// <summary>
        /// SeekDistance is the scroll offset: OnPaint subtracts it from the drawing origin and
        /// NotifyMouseMove adds it to the pointer, so both map between owner and text coordinates
        /// the same way.
        /// </summary>
        public interface ITextScrollBar {
            public float SeekDistance { get; }
            public float TotalDistance { get; set; }
            public float AvailableDistance { get; set; }
            public bool Visible { get; set; }
            public int Width { get; }
            public int Height { get; }
        }
        /// <summary>
        /// Used only while aligning; a word holds its characters plus the delimiter that ended it.
        /// </summary>
        private class TextWord {
            public List<TextChar> Chars { get; private set; } = new List<TextChar>();
            public TextWord() { }
            public override string ToString() {
                return string.Join("", Chars.Select(chr => chr.Char));
            }
        }
        /// <summary>
        /// Words whose first characters share the same Top, forming one laid-out row.
        /// </summary>
        private class TextLine {
            public List<TextWord> Words { get; private set; } = new List<TextWord>();
            public TextLine() { }
            public override string ToString() {
                return string.Join(" ", Words.Select(w => "[" + w + "]"));
            }
        }
        /// <summary>
        /// Bounds are in text coordinates, before margin and scroll offset; isSelected is
        /// recomputed on each paint from the selection indices.
        /// </summary>
        private class TextChar {
            public bool isSelected = false;
            public char Char = '\0';
            public bool ShowDebug = false;
            public RectangleF Bounds = new RectangleF();
            public TextChar() { }
            public override string ToString() {
                return Char.ToString();
            }
        }
        /// <summary>
        /// Raised from key and mouse-up handling when HasCaretFocus is false; the caller checks
        /// HasCaretFocus again right after, so a subscriber must set it during the call for that
        /// input to take effect.
        /// </summary>
        public event EventHandler OnCaretFocusRequired;
        /// <summary>
        /// Raised by Enter when it does not insert a line break, letting the owner move focus away.
        /// </summary>
        public event EventHandler OnCaretFocusYield;
        public struct Padding {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
            public Padding(int all) {
                this.Left = all;
                this.Top = all;
                this.Right = all;
                this.Bottom = all;
            }
            public Padding(int left, int top, int right, int bottom) {
                this.Left = left;
                this.Top = top;
                this.Right = right;
                this.Bottom = bottom;
            }
        }
        /// <summary>
        /// The getter leaves out the sentinel; the setter rebuilds every record, appends a new
        /// sentinel and puts a collapsed caret at the end. For "ab" the list becomes a, b, '\0' and
        /// both indices become 2.
        /// </summary>
        public string Text { get { lock (this) return string.Join(null, TextChars.Take(TextChars.Count - 1).Select(tc => tc.Char)); } set { lock (this) { TextChars = value.ToCharArray().Select(c => new TextChar() { Char = c }).ToList(); TextChars.Add(new TextChar() { Char = '\0' }); NotifyTextBoundsExpired(); selectionStart = TextChars.Count - 1; selectionEnd = TextChars.Count - 1; } } }
        /// <summary>
        /// Reads the half-open range from the smaller index to the larger, so it is empty when they
        /// are equal; with start 5 and end 2 it returns indices 2 to 4.
        /// </summary>
        public string SelectedText {
            get {
                return string.Join(null, TextChars.Take(Math.Min(selectionStart, selectionEnd)..Math.Max(selectionStart, selectionEnd)).Select(tc => tc.Char));
            }
        }
        /// <summary>
        /// Clamped to 0 through Text.Length, which is the sentinel's index, so the anchor can sit
        /// after the last character but not past the sentinel.
        /// </summary>
        public int SelectionStart { 
            get { return selectionStart; }
            set {
                if(value < 0) { value = 0; }
                if (value > Text.Length) { value = Text.Length; }
                selectionStart = value;
            }
        }
        /// <summary>
        /// Same clamping as SelectionStart; NotifyMouseUp goes through these setters, while
        /// keyboard handling writes the fields directly.
        /// </summary>
        public int SelectionEnd {
            get { return selectionEnd; }
            set {
                if (value < 0) { value = 0; }
                if (value > Text.Length) { value = Text.Length; }
                selectionEnd = value;
            }
        }
        public ITextEntryContainer Owner { get; private set; }
        public bool NumbersOnly { get; internal set; }
        private ContentAllignment _ta;
        public ContentAllignment TextAllignment { get { return _ta; } set { _ta = value; NotifyTextBoundsExpired(); } }
        private bool _ww = true;
        public bool WordWarp { get { return _ww; } set { _ww = value; NotifyTextBoundsExpired(); } }
        /// <summary>
        /// Only clears the flag; the layout itself is redone by the next OnPaint.
        /// </summary>
        public void NotifyTextBoundsExpired() { textBoundsHaveBeenDefined = false; }
        /// <summary>
        /// Offset added to X by some alignments in TransformTextBoundsForAllignment.
        /// </summary>
        public int TextHorizontalPadding { get; internal set; }
        /// <summary>
        /// Copy of lastMovePosition taken at mouse down; NotifyMouseUp compares the two to tell a
        /// click from a drag.
        /// </summary>
        PointF wentDownAt;
        PointF lastMovePosition;
        /// <summary>
        /// Only changes the border colour in OnPaint.
        /// </summary>
        bool isInside = false;
        bool mouseIsDown = false;
        /// <summary>
        /// Index of the last character whose rectangle contained the pointer; kept when the pointer
        /// is over none.
        /// </summary>
        int lastCharWithCursor = 0;
        /// <summary>
        /// Blink period in milliseconds; OnPaint takes the clock modulo this value, so it must be
        /// positive.
        /// </summary>
        public int CaretDuration { get; set; } = 800;
        public bool Multiline { get; set; }
        public bool ReadOnly { get; set; }
        public bool HasCaretFocus { get; set; }
        private bool textBoundsHaveBeenDefined = false;
        /// <summary>
        /// Font height used by the last layout; -1 cannot match a real height, so the first paint
        /// lays out.
        /// </summary>
        private int textBoundsDefinedAtSize = -1;
        private int selectionStart = 0;
        private int selectionEnd = 0;
        /// <summary>
        /// Starts with only the sentinel. Insertions happen at selectionEnd, which is kept at or
        /// before the sentinel's index, and removals stop before it, so the sentinel stays last.
        /// </summary>
        private List<TextChar> TextChars = new List<TextChar>(new[] { new TextChar() { Char = '\0' } });
        /// <summary>
        /// The container is kept and read on every layout, paint and mouse move.
        /// </summary>
        public GLFWTextEntryHandler(ITextEntryContainer container) {
            this.Owner = container;
        }
        /// <summary>
        /// Dispatches one key to caret movement, deletion, line break or a typed character;
        /// movement branches keep selectionStart when Shift is held and otherwise collapse it onto
        /// selectionEnd.
        /// </summary>
        public void NotifyKeyDown(System.Windows.Forms.KeyEventArgs e) {
            if (!HasCaretFocus) { OnCaretFocusRequired?.Invoke(this, EventArgs.Empty);}
            if(!HasCaretFocus) { return; }
            if (e.KeyCode == System.Windows.Forms.Keys.Right || e.KeyCode == System.Windows.Forms.Keys.Left) {
                // Plain arrows move one position; Ctrl widens the step to reach a word boundary.
                int addon = 1;
                if (e.Modifiers.HasFlag(GLFW.ModifierKeys.Control)) { 
                    if(e.KeyCode == System.Windows.Forms.Keys.Left && selectionEnd > 0) {
                        int set = selectionEnd;
                        bool justDidSpaces = false;
                        // Trace for "foo bar" with the caret at 7, the sentinel: i walks down from
                        // 6 to the space at 3, set becomes 4 and addon becomes 1 + 4 - 2 = 3,
                        // landing on 'b' at 4. Reaching index 0 instead adds one more, so from 3
                        // in "foo" addon is 3 and the caret reaches 0.
                        for (int i = (selectionEnd - 1); i >= 0; i--) {
                            if(i < 0) { continue; }
                            if(selectionEnd > 0) {
                                // When the caret follows a space, the first step back is taken up
                                // by that space, and the search for a delimiter then goes on from
                                // the next character down.
                                if (TextChars[selectionEnd - 1].Char == ' ' && !justDidSpaces) {
                                    if (TextChars[i].Char == ' ') { justDidSpaces = true; set++; } else { set++; }
                                    continue;
                                }
                            }
                            if (TextChars[i].Char == ' ' || TextChars[i].Char == '\n' || TextChars[i].Char == '\r' || TextChars[i].Char == '\t' || i == 0) { 
                                set = selectionEnd - i;
                                if(i == 0) { set++; }
                                break;
                            }
                        }
                        addon += set - 2;
                    } else if(e.KeyCode == System.Windows.Forms.Keys.Right && selectionEnd < (TextChars.Count - 1)) {
                        int set = selectionEnd;
                        bool justDidSpaces = false;
                        // Trace for "foo bar" with the caret at 0: the space at 3 gives set = 4
                        // and addon = 4, landing on 'b'. The last real character, Count - 2,
                        // counts as a boundary, so from 4 set is 3 and the caret lands on the
                        // sentinel at 7.
                        for (int i = selectionEnd; i < TextChars.Count; i++) {
                            if (i < 0) { continue; }
                            if (selectionEnd < (TextChars.Count - 1)) {
                                if (TextChars[selectionEnd].Char == ' ' && !justDidSpaces) {
                                    if (TextChars[i].Char == ' ') { justDidSpaces = true; set++; } else { set++; }
                                    continue;
                                }
                            }
                            if (TextChars[i].Char == ' ' || TextChars[i].Char == '\n' || TextChars[i].Char == '\r' || TextChars[i].Char == '\t' || i == TextChars.Count - 2) {
                                set = i - selectionEnd + 1;
                                break;
                            }
                        }
                        addon += set - 1;
                    }
                }
                // Clamped to 0 through the sentinel's index, whatever the step was.
                selectionEnd += e.KeyCode == System.Windows.Forms.Keys.Right ? addon : -addon;
                if (selectionEnd < 0) { 
                    selectionEnd = 0;
                } else if (selectionEnd >= TextChars.Count) {
                    selectionEnd = TextChars.Count - 1;
                }
                if (!e.Modifiers.HasFlag(GLFW.ModifierKeys.Shift)) { 
                    selectionStart = selectionEnd;
                }
            } else if(e.KeyCode == System.Windows.Forms.Keys.Home) {
                // Counts the characters before the caret that sit on the same row and to its left,
                // using the rectangles from the last layout, and moves back by that many.
                float top = TextChars[selectionEnd].Bounds.Y;
                int count = 0;
                for (int i = selectionEnd - 1; i >= 0; i--) {
                    if (TextChars[i].Bounds.Y < top || TextChars[i].Bounds.X >= TextChars[selectionEnd].Bounds.X) { break; }
                    count++;
                }
                selectionEnd -= count;
                if (selectionEnd < 0) {
                    selectionEnd = 0;
                } else if (selectionEnd >= TextChars.Count) {
                    selectionEnd = TextChars.Count - 1;
                }
                if (!e.Modifiers.HasFlag(GLFW.ModifierKeys.Shift)) {
                    selectionStart = selectionEnd;
                }
            } else if (e.KeyCode == System.Windows.Forms.Keys.End) {
                // Starts at 1, so the caret moves at least one step unless it is already on the
                // sentinel; for a row "ab" with the caret on 'a' at 0, 'b' adds one and the caret
                // lands on 2. The loop stops short of the sentinel, which the initial 1 can still
                // reach.
                float top = TextChars[selectionEnd].Bounds.Y;
                int count = 1;
                for (int i = selectionEnd + 1; i < TextChars.Count - 1; i++) {
                    if (TextChars[i].Bounds.Y > top || TextChars[i].Bounds.X <= TextChars[selectionEnd].Bounds.X) { break; }
                    count++;
                }
                selectionEnd += count;
                if (selectionEnd < 0) {
                    selectionEnd = 0;
                } else if (selectionEnd >= TextChars.Count) {
                    selectionEnd = TextChars.Count - 1;
                }
                if (!e.Modifiers.HasFlag(GLFW.ModifierKeys.Shift)) {
                    selectionStart = selectionEnd;
                }
            } else if (e.KeyCode == System.Windows.Forms.Keys.Up) {
                // The target is half a row above the caret's centre. Scanning down in index, the
                // last match wins, so the caret lands on the lowest-index character in that row
                // whose left edge lies right of the caret's centre; with no match it stays put.
                float correctY = (TextChars[selectionEnd].Bounds.Top + (TextChars[selectionEnd].Bounds.Height / 2)) - TextChars[selectionEnd].Bounds.Height;
                float correctX = TextChars[selectionEnd].Bounds.Left + (TextChars[selectionEnd].Bounds.Width / 2);
                for (int i = selectionEnd; i >= 0; i--) {
                    if (correctY > TextChars[i].Bounds.Top && correctY < TextChars[i].Bounds.Top + TextChars[i].Bounds.Height && TextChars[i].Bounds.Left > correctX) {
                        selectionEnd = i;
                    }
                }
                if (selectionEnd < 0) {
                    selectionEnd = 0;
                } else if (selectionEnd >= TextChars.Count) {
                    selectionEnd = TextChars.Count - 1;
                }
                if (!e.Modifiers.HasFlag(GLFW.ModifierKeys.Shift)) {
                    selectionStart = selectionEnd;
                }
            } else if (e.KeyCode == System.Windows.Forms.Keys.Down) {
                // The target is half a row below the caret's centre. Scanning up in index, the
                // last match wins, so the caret lands on the highest-index character in that row
                // that starts left of the caret's centre.
                float correctY = (TextChars[selectionEnd].Bounds.Top + (TextChars[selectionEnd].Bounds.Height / 2)) + TextChars[selectionEnd].Bounds.Height;
                float correctX = TextChars[selectionEnd].Bounds.Left + TextChars[selectionEnd].Bounds.Width / 2;
                for (int i = selectionEnd; i < TextChars.Count; i++) {
                    if (correctY > TextChars[i].Bounds.Top && correctY < TextChars[i].Bounds.Top + TextChars[i].Bounds.Height && TextChars[i].Bounds.Left < correctX) {
                        selectionEnd = i;
                    }
                }
                if (selectionEnd < 0) {
                    selectionEnd = 0;
                } else if (selectionEnd >= TextChars.Count) {
                    selectionEnd = TextChars.Count - 1;
                }
                if (!e.Modifiers.HasFlag(GLFW.ModifierKeys.Shift)) {
                    selectionStart = selectionEnd;
                }
            }
            else if (e.KeyCode == System.Windows.Forms.Keys.Delete) {
                // With a selection the whole range goes; otherwise the character at the caret is
                // removed unless the caret is on the sentinel.
                if(selectionStart != selectionEnd) {
                    RemoveSelection();
                } else { 
                    if (selectionEnd < TextChars.Count - 1) {
                        lock (this) TextChars.RemoveAt(selectionEnd);
                    }
                }
                NotifyTextBoundsExpired();
            }
            else if (e.KeyCode == System.Windows.Forms.Keys.Backspace) {
                if (selectionStart != selectionEnd) {
                    RemoveSelection();
                } else {
                    // Each key press comes on its own thread, so the check and the removal are
                    // taken together; the sentinel at Count - 1 stays.
                    lock (this) {
                        if (selectionEnd > 0 && selectionEnd < TextChars.Count) {
                            TextChars.RemoveAt(selectionEnd - 1);
                            selectionEnd--;
                            selectionStart = selectionEnd;
                        }
                    }
                }
                NotifyTextBoundsExpired();
            } else if(e.KeyCode == System.Windows.Forms.Keys.Enter || e.KeyCode == System.Windows.Forms.Keys.NumpadEnter) {
                // True for Multiline without Shift or single-line with Shift; either way a "\r\n"
                // pair replaces any selection and the caret ends after both.
                if (Multiline ^ e.Modifiers.HasFlag(GLFW.ModifierKeys.Shift)) {
                    if (selectionStart != selectionEnd) { RemoveSelection(); }
                    lock (this) TextChars.Insert(selectionEnd, new TextChar() { Char = '\r' });
                    selectionEnd++;
                    lock (this) TextChars.Insert(selectionEnd, new TextChar() { Char = '\n' });
                    selectionEnd++;
                    selectionStart = selectionEnd;
                    NotifyTextBoundsExpired();
                } else {
                    OnCaretFocusYield?.Invoke(this, EventArgs.Empty);
                }
            }
            else if(e.KeyCode != System.Windows.Forms.Keys.LeftShift && e.KeyCode != System.Windows.Forms.Keys.RightShift && e.KeyCode != System.Windows.Forms.Keys.Shift && e.KeyCode != System.Windows.Forms.Keys.CapsLock && e.KeyCode != System.Windows.Forms.Keys.Alt && e.KeyCode != System.Windows.Forms.Keys.LeftAlt && e.KeyCode != System.Windows.Forms.Keys.RightAlt) {
                // Control keys type nothing; the outer condition already left out Shift, Caps Lock
                // and Alt.
                if (e.KeyCode != System.Windows.Forms.Keys.LeftControl && e.KeyCode != System.Windows.Forms.Keys.RightControl && e.KeyCode != System.Windows.Forms.Keys.Shift && e.KeyCode != System.Windows.Forms.Keys.LeftShift && e.KeyCode != System.Windows.Forms.Keys.RightShift) {
                    string plain = "";
                    if (e.KeyCode == System.Windows.Forms.Keys.NumpadDecimal || e.KeyCode == System.Windows.Forms.Keys.Period)
                        plain = ".";
                    else if (e.KeyCode == System.Windows.Forms.Keys.NumpadDivide || e.KeyCode == System.Windows.Forms.Keys.Slash)
                        plain = "/";
                    else if (e.KeyCode == System.Windows.Forms.Keys.NumpadMultiply)
                        plain = "*";
                    else if (e.KeyCode == System.Windows.Forms.Keys.NumpadAdd)
                        plain = "+";
                    else if (e.KeyCode == System.Windows.Forms.Keys.Equal || e.KeyCode == System.Windows.Forms.Keys.NumpadEqual) {
                        plain = "=";
                        if (e.Modifiers.HasFlag(GLFW.ModifierKeys.Shift))
                            plain = "+";

                    }
                    else if (e.KeyCode == System.Windows.Forms.Keys.NumpadSubtract || e.KeyCode == System.Windows.Forms.Keys.Minus) {
                        plain = "-";
                        if (e.Modifiers.HasFlag(GLFW.ModifierKeys.Shift)) {
                            plain = "_";
                        }
                    }
                    else if (e.KeyCode >= System.Windows.Forms.Keys.Space && (int)e.KeyCode < 128) {
                        // Any other key code from Space up to 127 is taken as the character with
                        // that code; case is settled later from Shift and Caps Lock.
                        plain = ((char)(int)e.KeyCode).ToString();
                    }
                    char[] shiftify = new char[] { ')', '!', '@', '#', '$', '%', '^', '&', '*', '(' };
                    // A digit key, on the top row or the keypad, becomes that digit. With Shift it
                    // becomes the US-layout symbol above it, for example 2 gives '@'.
                    for (int i = 0; i <= 9; i++) {
                        if (e.KeyCode == System.Windows.Forms.Keys.Alpha0 + i || e.KeyCode == System.Windows.Forms.Keys.Numpad0 + i) {
                            plain = i.ToString();
                            if (e.Modifiers.HasFlag(GLFW.ModifierKeys.Shift))
                                plain = shiftify[i].ToString();
                            break;
                        }
                    }
                    // Falls back to the key's enum name, so a key with a one-letter name types
                    // that letter and longer names are refused at the length check below.
                    if (plain == "") { plain = e.KeyCode.ToString(); }
                    // In NumbersOnly mode a key is typed only when its resolved text parses as an int.
                    if (NumbersOnly) {
                        // For example '5' is kept, while '.', '-' and Shift+2's '@' fail to parse
                        // and type nothing.
                        try {
                            int.Parse(plain);
                        }
                        catch {
                            plain = "";
                        }
                    }
                    // Only a single resolved character is inserted.
                    if (plain.Length > 1 || plain.Length == 0) { return; }
                    if(plain == "[" && e.Modifiers.HasFlag(GLFW.ModifierKeys.Shift)) {
                        plain = "{";
                    } else if (plain == "]" && e.Modifiers.HasFlag(GLFW.ModifierKeys.Shift)) {
                        plain = "}";
                    }
                    if (e.KeyCode.ToString().ToLower().StartsWith("alpha") || e.KeyCode.ToString().ToLower().StartsWith("numpad")) {
                        plain = plain[plain.Length - 1].ToString();
                    }
                    char actual;
                    // Exactly one of Caps Lock and Shift gives upper case; digits and symbols come
                    // through ToUpper and ToLower unchanged.
                    if (e.Modifiers.HasFlag(GLFW.ModifierKeys.CapsLock) ^ e.Modifiers.HasFlag(GLFW.ModifierKeys.Shift)) {
                        actual = plain.ToUpper()[0];
                    } else {
                        actual = plain.ToLower()[0];
                    }
                    // A typed character replaces any selection and is inserted at the caret, which
                    // then moves past it.
                    if (selectionStart != selectionEnd) { RemoveSelection(); }
                    lock (this) TextChars.Insert(selectionEnd, new TextChar() { Char = actual });
                    selectionEnd++;
                    selectionStart = selectionEnd;
                    NotifyTextBoundsExpired();
                }
            }
        }
        public void NotifyOnMouseLeave() {
            isInside = false;
        }
        public void NotifyOnMouseEnter() {
            isInside = true;
        }
        /// <summary>
        /// Movement of under one unit between down and up counts as a click and, once focus is
        /// held, places a collapsed caret on the last hit character; a longer movement is a drag,
        /// whose selection NotifyMouseMove has already extended.
        /// </summary>
        public void NotifyMouseUp() {
            if (mouseIsDown) {
                double dist = Math.Sqrt(Math.Pow(lastMovePosition.X - wentDownAt.X, 2) + Math.Pow(lastMovePosition.Y - wentDownAt.Y, 2));
                if (dist < 1) {
                    if (!HasCaretFocus) { OnCaretFocusRequired?.Invoke(this, EventArgs.Empty); }
                    if (!HasCaretFocus) { return; }
                    SelectionStart = lastCharWithCursor;
                    SelectionEnd = lastCharWithCursor;
                }
            }
            mouseIsDown = false;
        }
        /// <summary>
        /// The down point is the last reported move position, so a move must be reported first for
        /// it to be current.
        /// </summary>
        public void NotifyMouseDown() {
            mouseIsDown = true;
            wentDownAt = lastMovePosition;
        }
        public void NotifyMouseMove(PointF position) {
            lastMovePosition = position;
            // Undoes OnPaint's translation: remove the margin and add the scroll offset to reach
            // text coordinates.
            PointF offsetLoc = new PointF(position.X - Owner.Margin.Left + Owner.HorizontalScrollBar.SeekDistance, 
                position.Y - Owner.Margin.Top + Owner.VerticalScrollBar.SeekDistance);
            // The list is copied under the lock, and the first rectangle containing the point
            // wins. The sentinel's rectangle has zero width, and RectangleF.Contains needs X <= x
            // < X + Width, so it is never hit.
            int index; lock (this) index = TextChars.ToList().FindIndex(c => c.Bounds.Contains(offsetLoc));
            // If the pointer is over no char, the last hit is kept; a click limits it to the
            // text's length, as the text may have got shorter since.
            if (index >= 0) { lastCharWithCursor = index;  if (mouseIsDown) selectionEnd = lastCharWithCursor; }
        }
        /// <summary>
        /// Draws with the border and background.
        /// </summary>
        public void OnPaint(HybridGraphics g) { OnPaint(g, true); }
        public void OnPaint(HybridGraphics g, bool drawStyles) {
            if (drawStyles) {
                g.DrawRectangle(isInside ? Pens.Black : Pens.Gray, 0, 0, Owner.Width, Owner.Height);
                g.FillRectangle(Owner.BackColor, 1, 1, Owner.Width - 2, Owner.Height - 2);
            }
            // A change of font height since the last layout forces a new one even when no edit
            // flagged it.
            if (Owner.Font.Height != textBoundsDefinedAtSize) { NotifyTextBoundsExpired(); }
            if (!textBoundsHaveBeenDefined) { DefineTextBounds(g); }

            // Marks the half-open range from the smaller index to the larger; equal indices mark
            // nothing.
            for(int i = 0; i < TextChars.Count; i++) {
                TextChars[i].isSelected = false;
                if(selectionStart < selectionEnd) {
                    if(i >= selectionStart && i < selectionEnd) { TextChars[i].isSelected = true; }
                } else if(selectionStart > selectionEnd) {
                    if (i >= selectionEnd && i < selectionStart) { TextChars[i].isSelected = true; }
                }
            }

            // The horizontal bar uses the vertical bar's visibility from the previous paint, and
            // the vertical bar then uses the horizontal result just computed, so a change in one
            // can take another paint to settle.
            Owner.HorizontalScrollBar.TotalDistance = TextChars.Max(tc => tc.Bounds.Right) - TextChars.Min(tc => tc.Bounds.Left);
            Owner.HorizontalScrollBar.AvailableDistance = Owner.Width - Owner.Margin.Left - Owner.Margin.Right - (Owner.VerticalScrollBar.Visible ? Owner.VerticalScrollBar.Width : 0);
            Owner.HorizontalScrollBar.Visible = Owner.HorizontalScrollBar.AvailableDistance < Owner.HorizontalScrollBar.TotalDistance;

            // Extents cover every record, the sentinel included.
            Owner.VerticalScrollBar.TotalDistance = TextChars.Max(tc => tc.Bounds.Bottom) - TextChars.Min(tc => tc.Bounds.Top);
            Owner.VerticalScrollBar.AvailableDistance = Owner.Height - Owner.Margin.Top - Owner.Margin.Bottom - (Owner.HorizontalScrollBar.Visible ? Owner.HorizontalScrollBar.Height : 0);
            Owner.VerticalScrollBar.Visible = Owner.VerticalScrollBar.AvailableDistance < Owner.VerticalScrollBar.TotalDistance;

            var tf = HybridGraphics.GetTypeface(Owner.Font.FontFamily.Name);

            // Text is drawn at 0.9 of the font height.
            var paint = new SKPaint()
            {
                Color = new SKColor(Owner.ForeColor.R, Owner.ForeColor.G, Owner.ForeColor.B, Owner.ForeColor.A),
                TextSize = Owner.Font.Height * 0.9f,
                IsAntialias = true,
                Typeface = tf,
            };
            g.ApplyCameraBlur(paint);
            // The drawing origin is the margin less the scroll offset; the inverse translation
            // after the loop restores the graphics state for the caller.
            float originX = Owner.Margin.Left - Owner.HorizontalScrollBar.SeekDistance;
            float originY = Owner.Margin.Top - Owner.VerticalScrollBar.SeekDistance;
            g.TranslateTransform(originX, originY);
            for(int i = 0; i < TextChars.Count; i++) {
                TextChar c = TextChars[i];
                if(c.Char == '\n' || c.Char == '\r' || c.Char == '\t') {
                    // Cannot be drawn, so no need to try.
                    continue;
                }
                // Reached only for drawable characters and the sentinel, so a caret whose index
                // holds '\r', '\n' or '\t' is not drawn. The caret is a line down the left edge of
                // the character at its index.
                if(selectionEnd == i && HasCaretFocus) {
                    // Position within the minute in milliseconds, taken modulo the period. With
                    // 800, togg below 320 gives alpha 0, 320 to 400 gives 30, 400 to 720 gives 255
                    // and above 720 gives 30; 60000 is a multiple of 800, so the cycle does not
                    // jump when the minute wraps.
                    int togg = (DateTime.Now.Second * 1000 + DateTime.Now.Millisecond) % CaretDuration;
                    int alpha = (togg < CaretDuration * 0.4 ? 0 : (togg > CaretDuration * 0.5 ? (togg > CaretDuration * 0.9 ? 30 : 255) : 30));
                    g.DrawLine(new Pen(Color.FromArgb(alpha, Owner.ForeColor)), c.Bounds.X, c.Bounds.Y, c.Bounds.X, c.Bounds.Y + c.Bounds.Height);
                }
                // The sentinel carries only the caret, never a glyph or highlight.
                if (i == TextChars.Count - 1) { continue; }
                // One extra unit of width closes gaps between neighbouring highlights.
                if (c.isSelected && HasCaretFocus) { g.FillRectangle(Color.LightBlue, c.Bounds.X, c.Bounds.Y, c.Bounds.Width + 1, c.Bounds.Height); }
                if (c.ShowDebug) { g.DrawRectangle(Pens.Green, c.Bounds.X, c.Bounds.Y, c.Bounds.Width, c.Bounds.Height); }
                // The baseline sits 0.8 of the font height below the rectangle's top.
                g.Canvas.DrawText(c.ToString(), c.Bounds.X, c.Bounds.Y + (Owner.Font.Height * 0.8f), paint);
            }
            g.TranslateTransform(-originX, -originY);
        }
        /// <summary>
        /// Places characters from (0, 0) in rows one font height apart, measuring each glyph, then
        /// hands the result to the alignment pass. It works on a copy of the list. '\r', '\n' and
        /// spaces skipped at the start of a row get no rectangle here and keep whatever Bounds they
        /// had.
        /// </summary>
        private void DefineTextBounds(HybridGraphics g) {
            float left = 0;
            float top = 0;
            int spaces = 0;
            List<TextChar> toLoop = TextChars.ToList();
            for(int i = 0; i < toLoop.Count; i++) {
                TextChar c = toLoop[i];
                // The sentinel gets a zero-width rectangle at the current pen position so the
                // caret can be drawn after the last character.
                if (i == toLoop.Count - 1) {
                    c.Bounds = new RectangleF(left, top, 0, Owner.Font.Height);
                    continue;
                }
                if (c.Char == '\r') { left = 0; continue; }
                // A space at the start of a row, after '\r' or a wrap, takes no width.
                if(c.Char == ' ' && left == 0) { continue; }
                // A newline moves down a row but leaves left alone; the '\r' before it in an Enter
                // pair has already reset it.
                if(c.Char == '\n') { top += Owner.Font.Height; spaces = 0; } else {
                    if(c.Char == ' ') { spaces++; }
                    else if(c.Char == '\t') {
                        spaces++;
                        float tabStart = left;
                        float tabEnd = 0;
                        // Tab stops are multiples of six font heights: with height 10 and left 25
                        // the tab spans 25 to 60. At left 0 the loop never runs and the tab has
                        // zero width.
                        while (tabEnd < left) { tabEnd += Owner.Font.Height * 6; }
                        left = tabEnd;
                        c.Bounds = new RectangleF(tabStart, top, tabEnd - tabStart, Owner.Font.Height);
                        continue;
                    }
                    var size = g.MeasureString(c.ToString(), Owner.Font.FontFamily.Name, Owner.Font.Height);
                    // Wrapping is only tried once a space or tab has appeared on the current line,
                    // and not for a space itself (it has no word of its own to move down). A single
                    // long word therefore never breaks and runs on past the width.
                    if(WordWarp && spaces > 0 && c.Char != ' ') {
                        // The available width is the owner's width less both margins and a visible
                        // vertical bar.
                        if(left + size.Width > Owner.Width - Owner.Margin.Left - Owner.Margin.Right - (Owner.VerticalScrollBar.Visible ? Owner.VerticalScrollBar.Width : 0)) {
                            int howFar = 0;
                            // howFar is the number of characters of the current word before this
                            // one. Trace "ab cd" where 'd' at 4 overflows: the space at 2 gives
                            // howFar 1, i becomes 2, and the loop's increment restarts at 'c' on a
                            // new row.
                            for (int i2 = i - 1; i2 >= 0; i2--) {
                                if (toLoop[i2].Char == ' ' || toLoop[i2].Char == '\n' || toLoop[i2].Char == '\r' || toLoop[i2].Char == '\t') {
                                    howFar = i - i2 - 1;
                                    break;
                                }
                            }
                            // When the overflowing character directly follows the delimiter,
                            // howFar is 0 and it is placed past the edge; if the word's next
                            // character also overflows, that one wraps and rewinds over it.
                            // Resetting spaces keeps the relaid word from wrapping again on its
                            // new row, so the rewind cannot repeat.
                            if(howFar > 0) {
                                top += Owner.Font.Height;
                                spaces = 0;
                                left = 0;
                                i -= howFar + 1;
                                continue;
                            }
                        }
                    }
                    c.Bounds = new RectangleF(left, top, size.Width, size.Height);
                    left += size.Width;
                }
            }
            // Alignment runs on the fresh positions, and the font height is recorded so OnPaint
            // can tell when to lay out again.
            textBoundsHaveBeenDefined = true;
            TransformTextBoundsForAllignment();
            textBoundsDefinedAtSize = Owner.Font.Height;
        }
        /// <summary>
        /// Groups characters into words and rows, then shifts each character's X by its row's width
        /// and Y by the whole text's height according to TextAllignment; values not listed leave
        /// that axis as laid out.
        /// </summary>
        private void TransformTextBoundsForAllignment() {
            List<TextWord> words = new List<TextWord>();
            TextWord word = new TextWord();
            for(int i = 0; i < TextChars.Count; i++) {
                // '\0', space, tab and '\n' each close the word they end; '\r' is not a delimiter
                // and joins the word around it.
                if(TextChars[i].Char == '\0' || TextChars[i].Char == ' ' || TextChars[i].Char == '\t' || TextChars[i].Char == '\n') {
                    word.Chars.Add(TextChars[i]);
                    words.Add(word);
                    word = new TextWord();
                    continue;
                }
                word.Chars.Add(TextChars[i]);
            }
            words.Add(word);
            // The final add can be an empty word when the last character was a delimiter; it is
            // dropped here.
            words = words.FindAll(w => w.Chars.Count > 0);
            List<TextLine> lines = new List<TextLine>();
            TextLine line = new TextLine();
            // Negative infinity makes the first word always start a line; the empty line added
            // before it is removed by the FindAll below.
            float lastTop = float.NegativeInfinity;
            for(int i = 0; i < words.Count; i++) {
                if(words[i].Chars[0].Bounds.Top != lastTop) {
                    lines.Add(line);
                    line = new TextLine();
                    lastTop = words[i].Chars[0].Bounds.Top;
                    line.Words.Add(words[i]);
                    continue;
                }
                line.Words.Add(words[i]);
            }
            lines.Add(line);
            lines = lines.FindAll(l => l.Words.Count > 0);

            // The sentinel ends a word, so there is at least one line and these aggregates have
            // input.
            float top = lines.Min(l => l.Words.Min(w => w.Chars.Min(chr => chr.Bounds.Top)));
            float bottom = lines.Max(l => l.Words.Max(w => w.Chars.Max(chr => chr.Bounds.Bottom)));
            float left = lines.Min(l => l.Words.Min(w => w.Chars.Min(chr => chr.Bounds.Left)));
            float right = lines.Max(l => l.Words.Max(w => w.Chars.Max(chr => chr.Bounds.Right)));
            float widthOfAllText = right - left;
            float heightOfAllText = bottom - top;

            foreach(var pLine in lines) {
                // Each row's own width, from its leftmost to its rightmost edge.
                float l = pLine.Words.Min(w => w.Chars.Min(chr => chr.Bounds.Left));
                float r = pLine.Words.Max(w => w.Chars.Max(chr => chr.Bounds.Right));
                float w = r - l;
                foreach(var pWord in pLine.Words) {
                    foreach(var pChar in pWord.Chars) {
                        if (TextAllignment == ContentAllignment.Center_ImageOnLeft || 
                            TextAllignment == ContentAllignment.Center_ImageOnRight || 
                            TextAllignment == ContentAllignment.Center_ImageOnBottom || 
                            TextAllignment == ContentAllignment.Center_ImageOnTop || 
                            TextAllignment == ContentAllignment.HorizontalCenter_Overlap) {
                            // Centring adds half the spare owner width to every character of the
                            // row: width 200 and row width 80 add 60 to the laid-out X, which
                            // starts from 0.
                            pChar.Bounds.X += (Owner.Width - w) / 2;
                        } else if (TextAllignment == ContentAllignment.Fill_ImageOnLeft) {
                            // Pushes the row against the right, less TextHorizontalPadding: with
                            // width 200, row 80 and padding 10, X grows by 110.
                            pChar.Bounds.X += Owner.Width - w - TextHorizontalPadding;
                        } else if (TextAllignment == ContentAllignment.Fill_ImageOnRight || TextAllignment == ContentAllignment.Left_ImageOnLeft) {
                            pChar.Bounds.X += TextHorizontalPadding;
                        }
                    }
                }
            }
            foreach (var pLine in lines) {
                foreach (var pWord in pLine.Words) {
                    foreach (var pChar in pWord.Chars) {
                        if (TextAllignment == ContentAllignment.Center_ImageOnBottom ||
                            TextAllignment == ContentAllignment.Fill_ImageOnLeft ||
                            TextAllignment == ContentAllignment.HorizontalCenter_Overlap || TextAllignment == ContentAllignment.Fill_ImageOnRight) {
                            // Vertical centring by the whole text's height: owner height 100 and
                            // text height 20 add 40 to every Y.
                            pChar.Bounds.Y += (Owner.Height - heightOfAllText) / 2;
                        } else if (TextAllignment == ContentAllignment.Fill_ImageOnTop) {
                            // Moves the text down to the bottom edge.
                            pChar.Bounds.Y += Owner.Height - heightOfAllText;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the half-open range between the two indices and collapses both onto the smaller;
        /// with start 5 and end 2 it removes 2 to 4 and both become 2. The range ends at most at
        /// the sentinel's index, which is excluded.
        /// </summary>
        private void RemoveSelection() {
            if(selectionEnd > selectionStart) {
                lock (this) TextChars.RemoveRange(selectionStart, (selectionEnd - selectionStart));
                selectionEnd = selectionStart;
            } else {
                lock (this) TextChars.RemoveRange(selectionEnd, (selectionStart - selectionEnd));
                selectionStart = selectionEnd;
            }
        }
    }
}
