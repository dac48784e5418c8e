/*
 * Provides a text console drawn as a DirectX control: an output patch above a one-line entry box.
 * Output calls append to the patch text and to a plain string copy. Input calls such as ReadLine
 * and ReadKey block by pumping the message loop until the entry box's key handlers set a flag. The
 * key handler counts typed characters and keeps a cursor within them, so editing keys stay inside
 * the typed text, and Up/Down cycle through a suggestion list. ReadInt, ReadFloat, ReadOption and
 * AskBool build prompts on ReadLine and report an exit request through ReadValueWantedToExit.
 */
using JalnoNor;
using JalnoNor.Controls;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Color = System.Drawing.Color;

namespace JalnoNor.Forms
{
    public class PhysLoggerConsole : DXControl
    {
        /// <summary>
        /// Characters typed in the current ReadLine; suggestions replace exactly this many trailing
        /// characters of the entry box.
        /// </summary>
        private int TypedLength = 0;
        /// <summary>
        /// Cursor offset within the typed characters, held between 0 and TypedLength by the arrow,
        /// Home, End and Backspace handling.
        /// </summary>
        private int typeCursor = 0;
        /// <summary>
        /// Set by Enter or by CancelReadOperations and polled by ReadLine to end its wait; any key
        /// release clears it.
        /// </summary>
        private bool EnterDown = false;
        /// <summary>
        /// While true, the key handler stores the pressed key in KeyRead instead of doing line
        /// editing.
        /// </summary>
        private bool awaitingKey = false;
        /// <summary>
        /// ReadKey uses '\0' to mean no key yet; the handler stores a space for control keys, so
        /// any key ends the wait.
        /// </summary>
        private char KeyRead = ' ';
        /// <summary>
        /// True only while ReadLine waits; when false, the key handler suppresses every key press.
        /// </summary>
        private bool userCanType = false;
        /// <summary>
        /// Holds everything written in overlay mode; GetLines splits this copy rather than the
        /// patch text.
        /// </summary>
        public string consoleTBTextCopy = "";
        public bool SomeKeyIsDown { get; private set; } = false;
        /// <summary>
        /// Set when the user types exit or quit, or picks Cancel in ReadOption.
        /// </summary>
        public bool ReadValueWantedToExit = false;
        private bool canExit = false;

        public event EventHandler OnDisplayed;

        public DXTextBoxWrapper entryTB;
        public RectangularPatch consoleTB;
        private StringBuilder crossThreadPostedString = new StringBuilder();
        /// <summary>
        /// Index of the suggestion shown on the next Up/Down press; each ReadLine resets it to 0.
        /// </summary>
        private int suggestedInd = 0;
        /// <summary>
        /// May be null, in which case Up/Down insert nothing.
        /// </summary>
        private List<string> suggestions = new List<string>();


        /// <summary>
        /// The output patch fills the control except a 26-pixel strip at the bottom, where the
        /// entry box starts at the patch's bottom edge. The patch anchors to all sides so it grows
        /// with the control, while the entry box stays pinned to the bottom.
        /// </summary>
        public PhysLoggerConsole(string name, SharedResources sharedResources, VisualState vs) : base(name, sharedResources, vs)
        {
            consoleTB = new RectangularPatch("console", sharedResources, new VisualState(0, 0, Width, Height - 26, 1)
            {
                FaceColor = Color.FromArgb(200, 32, 94, 63),

                Text = new DXString(sharedResources, "", 22, false)
                {
                    Color = Color.White
                }
            })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Fill_NoImage_TopJust,
                ImageToTextPadding = 10
            };
            consoleTB.Anchor = AnchorStyles.All;


            entryTB = new DXTextBoxWrapper("console entry", sharedResources, new VisualState(0, consoleTB.Bottom, Width, 26, 1)
            {
                FaceColor = Color.FromArgb(32, 94, 63),

                Text = new DXString(sharedResources, "", 22, false)
                {
                    Color = Color.White
                }
            })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnRight,
                ImageToTextPadding = 10
            };
            entryTB.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            // Only the entry box gets the mouse and key handlers.
            this.consoleTB.OnMouseDown -= consoleTB_MouseDown;
            this.entryTB.OnMouseDown += consoleTB_MouseDown;
            this.entryTB.KeyDown += consoleTB_KeyDown;
            this.entryTB.KeyUp += consoleTB_KeyUp;

            this.AddDXControl(entryTB);
            this.AddDXControl(consoleTB);
        }
        /// <summary>
        /// Resets input state so a console shown again starts with no pending line or key read.
        /// </summary>
        public void NotifyLoaded()
        {
            EnterDown = false;
            TypedLength = 0;
            typeCursor = 0;
            awaitingKey = false;
            KeyRead = ' ';
            userCanType = false;
        }
        /// <summary>
        /// Returns true, so Write and ReadLine take their overlay branches.
        /// </summary>
        public bool IsOverlay
        {
            get { return true; }
        }
        /// <summary>
        /// Empty entries are dropped, so blank lines vanish: "a\r\n\r\nb" gives "a" and "b".
        /// </summary>
        public string[] GetLines()
        {
            return consoleTBTextCopy.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public bool IsActive { get; protected set; }
        public SerialInstrumentFinder.Device Device { get; internal set; }
        public SerialInstrumentFinder.SerialDevice SDevice { get; internal set; }

        private void PhysLoggerUpdaterConsole_KeyDown(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Detaches from the parent form, if any, and clears the static active-console reference.
        /// </summary>
        public void SafeExit()
        {
            canExit = true;
            this.ParentForm?.RemoveDXControl(this);
            JalnoNor.Hardware.PhysLoggerConsole.ActiveConsole = null;
        }

        /// <summary>
        /// Rounds to the given number of decimals before printing: 3.14159 with the default 4
        /// prints 3.1416, using the current culture's decimal separator.
        /// </summary>
        public void Write(double v, int round = 4)
        {
            Write(Math.Round(v, round).ToString());
        }
        public void Write(string str)
        {
            str = str.Replace("<:>", "< : >");

            // Empty text is not written.
            if (string.IsNullOrEmpty(str)) return;

            if (IsOverlay)
            {
                // Text is appended both to the string copy and to the current visual state's text.
                consoleTBTextCopy += str;
                consoleTB.VisualStates.SetText(consoleTB.VisualStates.CurrentVisualState.Text.Text + str);
            }
            else
            {
                consoleTB.VisualStates.SetText(consoleTB.VisualStates.CurrentVisualState.Text.Text + str);
                Application.DoEvents();
            }
        }

        public void WriteLine(double v, int round = 4)
        {
            WriteLine(Math.Round(v, round).ToString());
        }
        /// <summary>
        /// With no argument it writes just a line break.
        /// </summary>
        public void WriteLine(string str = "")
        {
            if (str == null) return;
            Write(str + "\r\n");
        }

        /// <summary>
        /// Blocks the caller, pumping messages until the key handler stores a key. The key code is
        /// read as a character, and control keys come back as a space.
        /// </summary>
        public string ReadKey()
        {
            awaitingKey = true;
            KeyRead = '\0';
            entryTB.HasCaretFocus = true;
            while (KeyRead == '\0')
            {
                Application.DoEvents();
            }
            awaitingKey = false;
            if (KeyRead == '\0') return "";

            string result = KeyRead.ToString();
            return result;
        }

        /// <summary>
        /// Prints the question and a numbered menu with Cancel appended last, then loops until an
        /// answer matches. With Save and Load the menu is 1 Save, 2 Load, 3 Cancel: "2" or "load"
        /// runs Load and returns true. "3" returns false without running Cancel's action, but "c"
        /// runs it, setting ReadValueWantedToExit, and returns true.
        /// </summary>
        public bool ReadOption(string question, params KeyValuePair<string, Action>[] options)
        {
            WriteLine(question + ":");

            var opts = options.ToList();
            this.ReadValueWantedToExit = false;
            opts.Add(new KeyValuePair<string, Action>("Cancel", () =>
            {
                this.ReadValueWantedToExit = true;
            }));
            options = opts.ToArray();
            // The answer is reset after each pass, so only a return leaves the loop; an empty or
            // unmatched answer reprints the menu.
            for (string answer = ""; answer == ""; answer = "")
            {
                WriteLine("Select an option: ");
                for (int i = 0; i < options.Length; i++)
                {
                    WriteLine("\t " + (i + 1) + ": " + options[i].Key);
                }

                if (!IsOverlay) Write("> ");

                // Option names serve as suggestions, so Up/Down cycle through them.
                answer = ReadLine(options.Select(o => o.Key).ToList()).Trim().ToLower();
                for (int i = 1; i <= options.Length; i++)
                {
                    if (answer == "")
                    {
                        continue;
                    }
                    if (answer == options.Length.ToString())
                    {
                        return false;
                    }
                    // An option matches by its number or by its first letter. Options are tested
                    // in list order, so the earliest match wins.
                    if (answer == i.ToString() || answer[0] == options[i - 1].Key.ToLower()[0])
                    {
                        options[i - 1].Value();
                        return true;
                    }
                }
                WriteLine("This is not a valid option");
            }

            return false;
        }

        /// <summary>
        /// Arms the key handler for line input, then waits, pumping messages every 30 ms, until
        /// Enter or CancelReadOperations sets EnterDown.
        /// </summary>
        public string ReadLine(List<string> suggestions = null)
        {
            suggestedInd = 0;
            this.suggestions = suggestions;
            userCanType = true;
            entryTB.HasCaretFocus = true;
            TypedLength = 0;
            typeCursor = 0;
            EnterDown = false;

            while (!EnterDown)
            {
                Application.DoEvents();
                Thread.Sleep(30);
            }

            if (IsOverlay)
            {
                // The whole entry text is taken, cleared, echoed to the output patch and returned.
                string et = entryTB.Text;
                entryTB.Text = "";
                // Clearing this flag ends the wait in CancelReadOperations.
                userCanType = false;
                WriteLine(et);
                return et;

            }
            else
            {
                string s = entryTB.Text.Substring(entryTB.Text.Length - TypedLength - (IsOverlay ? 0 : 2));
                s = s.Substring(0, s.Length - 2);

                userCanType = false;
                return s;
            }



        }

        public void NotifyDisplayed()
        {
            OnDisplayed?.Invoke(this, new EventArgs());
        }
        private void consoleTB_MouseDown(object sender, MouseEventArgs e)
        {

        }
        /// <summary>
        /// Any key release clears both flags.
        /// </summary>
        private void consoleTB_KeyUp(object sender, KeyEventArgs e)
        {
            SomeKeyIsDown = false;
            EnterDown = false;
        }
        private void consoleTB_KeyDown(object sender, KeyEventArgs e)
        {
            // Every branch tracks how the key changes TypedLength and typeCursor, or suppresses
            // the key when it would leave the typed text.
            DXTextBoxWrapper caller = (DXTextBoxWrapper)sender;

            SomeKeyIsDown = true;
            if (!awaitingKey)
            {
                if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.NumpadEnter)
                {
                    // Suppressed so no line break goes into the box; ReadLine sees the flag on its
                    // next poll.
                    EnterDown = true;
                    e.SuppressKeyPress = true;
                }
                else if ((e.KeyCode == Keys.Down || e.KeyCode == Keys.Up) && suggestions != null)
                {
                    if (suggestions.Count > 0)
                    {
                        // Drops the last TypedLength characters and appends the suggestion, which
                        // then counts as typed text.
                        if (caller.Text.Length - TypedLength >= 0)
                            caller.Text = caller.Text.Substring(0, caller.Text.Length - TypedLength) + suggestions[suggestedInd];

                        // The cursor shifts by the length difference: with "ab" typed and the
                        // cursor at 2, suggestion "start" moves it to 2 + 5 - 2 = 5.
                        typeCursor += suggestions[suggestedInd].Length - TypedLength;
                        TypedLength = suggestions[suggestedInd].Length;
                        caller.SelectionStart = caller.Text.Length;
                        caller.ScrollToCaret();

                        // Steps the index and wraps: with three suggestions, Up from 0 gives (0 -
                        // 1 + 3) % 3 = 2.
                        suggestedInd = (suggestedInd + (e.KeyCode == Keys.Down ? 1 : -1) + suggestions.Count) % suggestions.Count;
                    }
                    e.SuppressKeyPress = true;
                }
                else if (e.KeyCode >= Keys.F1 && e.KeyCode <= Keys.F12)
                {
                    // Function keys are forwarded to the parent form as key-down events.
                    if (this.IsOverlay) this.entryTB.ParentForm.NotifyKeyDown(new KeyEventArgs(e.KeyCode));
                }
                else if (e.KeyCode == Keys.Delete)
                {
                    // Delete removes a character only when one lies right of the cursor.
                    if (typeCursor < TypedLength)
                        TypedLength--;
                }
                else if (e.KeyCode == Keys.Right)
                {
                    if (typeCursor < TypedLength)
                        typeCursor++;
                }
                else if (e.KeyCode == Keys.Left)
                {
                    // At the start of the typed text, Left is suppressed so the caret cannot move
                    // into earlier text.
                    if (typeCursor > 0)
                        typeCursor--;
                    else
                        e.SuppressKeyPress = true;
                }
                else if (e.KeyCode == Keys.Backspace)
                {
                    // Backspace likewise needs a typed character left of the cursor.
                    if (typeCursor > 0 && TypedLength > 0)
                    {
                        typeCursor--;
                        TypedLength--;
                    }
                    else
                        e.SuppressKeyPress = true;
                }
                else if (e.KeyCode == Keys.End)
                    typeCursor = TypedLength;
                else if (e.KeyCode == Keys.Home)
                {
                    // Shift+Home is suppressed entirely.
                    if (e.Modifiers.HasFlag(GLFW.ModifierKeys.Shift))
                    {
                        e.SuppressKeyPress = true;
                        return;
                    }

                    // The caret goes to the start of the typed text, not of the box.
                    caller.SelectionStart = caller.Text.Length - TypedLength;

                    typeCursor = 0;
                    e.SuppressKeyPress = true;
                }

                else
                {
                    // The key code is taken as a character, so Keys.A counts as 'A'; non-control
                    // keys add one typed character.
                    char ch = (char)e.KeyCode;
                    if (!Char.IsControl(ch))
                    {
                        typeCursor++;
                        TypedLength++;
                    }
                    else
                        e.SuppressKeyPress = true;

                }

            }
            else
            {
                char ch = (char)e.KeyCode;
                if (!Char.IsControl(ch))
                {
                    KeyRead = ch;
                }
                else
                    KeyRead = ' ';
            }
            // Unless a ReadLine is active, the key press is suppressed, so ReadKey captures keys
            // without them showing in the box.
            if (!userCanType) e.SuppressKeyPress = true;
        }

        /// <summary>
        /// The prompt shows the default in parentheses. A "k" suffix multiplies by 1000 and "m"
        /// divides with integer division: "5k" gives 5000, "1500m" gives 1. Input that fails to
        /// parse returns the default.
        /// </summary>
        internal int ReadInt(string text, int defaultValue)
        {
            Write(text + "(" + defaultValue.ToString() + "): ");

            try
            {
                this.ReadValueWantedToExit = false;
                string line = ReadLine(new List<string>()).Trim().ToLower();
                if (line == "exit" || line == "quit")
                {
                    this.ReadValueWantedToExit = true;
                    return 0;
                }
                if (line.EndsWith("k")) return int.Parse(line.Substring(0, line.Length - 1)) * 1000;
                if (line.EndsWith("m")) return int.Parse(line.Substring(0, line.Length - 1)) / 1000;

                return int.Parse(line);
            }
            catch
            {
                WriteLine("Using default value: " + defaultValue);
                return defaultValue;
            }
        }
        /// <summary>
        /// Same rules as ReadInt in floating point: "2.5k" gives 2500 and "250m" gives 0.25, parsed
        /// in the current culture.
        /// </summary>
        internal float ReadFloat(string text, float defaultValue, List<string> suggestions = null)
        {
            Write(text + "(" + defaultValue.ToString() + "): ");

            try
            {
                this.ReadValueWantedToExit = false;
                string line = ReadLine(new List<string>()).Trim().ToLower();
                if (line == "exit" || line == "quit")
                {
                    this.ReadValueWantedToExit = true;
                    return 0;
                }
                if (line.EndsWith("k")) return float.Parse(line.Substring(0, line.Length - 1)) * 1000;
                if (line.EndsWith("m")) return float.Parse(line.Substring(0, line.Length - 1)) / 1000;
                return float.Parse(line);
            }
            catch
            {
                WriteLine("Using default value: " + defaultValue);
                return defaultValue;
            }
        }
        /// <summary>
        /// Ends a pending ReadLine by faking Enter, then pumps messages until ReadLine clears
        /// userCanType, so the read has finished on return.
        /// </summary>
        internal void CancelReadOperations()
        {
            if (userCanType)
            {
                EnterDown = true;
                while (this.userCanType)
                    Application.DoEvents();

            }
        }
        /// <summary>
        /// Each label must hold its answer in parentheses: "(Y)es" expects "Y". When the default is
        /// no, only the yes answer returns true; otherwise anything but the no answer returns true.
        /// Typing exit or quit returns the default answer.
        /// </summary>
        internal bool AskBool(string message, string yes = "(Y)es", string no = "(N)o", bool defaultIsNo = true)
        {
            this.ReadValueWantedToExit = false;
            Write(message + " " + yes + "/" + no + ": ");

            yes = yes.Substring(yes.IndexOf("(") + 1);
            yes = yes.Substring(0, yes.IndexOf(")"));

            no = no.Substring(no.IndexOf("(") + 1);
            no = no.Substring(0, no.IndexOf(")"));



            string l = ReadLine();
            if (l.ToLower().Trim() == "exit" || l.ToLower().Trim() == "quit")
            {
                this.ReadValueWantedToExit = true;
                return !defaultIsNo;
            }
            if (defaultIsNo)
                return
                l.ToLower().Trim() == yes.ToLower();
            else
                return !(l.ToLower().Trim() == no.ToLower());
        }
    }
}
