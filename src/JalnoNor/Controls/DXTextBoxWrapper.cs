/*
 * A drawn text box hands editing, caret handling and text layout to a GLFWTextEntryHandler, with
 * this control acting as the handler's container. Mouse and key-down events are forwarded to the
 * handler, and alignment, padding and font settings are mirrored into it. Text passes through
 * MultilingualText: the handler edits the active-language string, while the visual state keeps the
 * value as it was given. When the box is unfocused and the text is $-delimited, the base class
 * draws it; otherwise the handler draws it, rotated with the control. Losing caret focus raises
 * OnTextChanged.
 */
using SkiaSharp;
using ZennoZo.DNCPort;
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using TextBox = System.Windows.Forms.TextBox;

namespace JalnoNor.Controls
{
	public class DXTextBoxWrapper : JalnoNor.Graphics.RectangularPatch, IDialogDXControl, ZennoZo.DNCPort.GLFWTextEntryHandler.ITextEntryContainer
	{
		public event EventHandler OnTextChanged;
		public int SelectionStart { get => textEntryHandler.SelectionStart; set => textEntryHandler.SelectionStart = value; }

		public event KeyEventHandler KeyDown;
		public event KeyEventHandler KeyUp;

		public bool IsRTL
		{
			get
			{
				return CurrentVisualState.Text.SupportedLanguages == JalnoNor.Graphics.MultilingualText.SupportableLanguages.English_Right2left;
			}
		}

		/// <summary>
		/// Setting this also sets the handler's TextAllignment, so drawn and edited text share one
		/// alignment. The constructor relies on this to push HorizontalCenter_Overlap into the
		/// handler.
		/// </summary>
		public override ContentAllignment ImageAllignment
		{
			get
			{
				return base.ImageAllignment;
			}
			set
			{
				base.ImageAllignment = value;
				textEntryHandler.TextAllignment = value;

			}
		}
		/// <summary>
		/// Mirrored into the handler's TextHorizontalPadding so the caret and the text use the same
		/// inset.
		/// </summary>
		public override int ImageToTextPadding
		{
			get => base.ImageToTextPadding;
			set
			{
				base.ImageToTextPadding = value;
				textEntryHandler.TextHorizontalPadding = value;
			}
		}
		/// <summary>
		/// Only two transitions act. Losing focus raises OnTextChanged and clears the handler's
		/// flag, after which the equality check returns. Gaining focus sets the handler's flag and
		/// registers this box as the form's CaretFocus. Setting the state the box already holds
		/// does nothing.
		/// </summary>
		public bool HasCaretFocus
		{
			get => textEntryHandler.HasCaretFocus;
			set
			{

				if (value is false && HasCaretFocus == true)
				{
					this.OnTextChanged?.Invoke(this, new EventArgs());
					textEntryHandler.HasCaretFocus = false;
				}
				else if (!value || HasCaretFocus)
				{
					return;
				}
				if (HasCaretFocus == value)
					return;
				textEntryHandler.HasCaretFocus = value;


				if (value)
					ParentForm.CaretFocus = this;

				else
					ParentForm.CaretFocus = null;
				textEntryHandler.HasCaretFocus = true;
			}
		}
		public int CaretDuration { get => textEntryHandler.CaretDuration; set => textEntryHandler.CaretDuration = value; }
		/// <summary>
		/// The setter decodes the value into two strings, builds a MultilingualText from them and
		/// gives its ActiveString to the handler, while the visual state stores the undecoded
		/// value. The getter returns the handler's text, so it can differ from the value that was
		/// set.
		/// </summary>
		public string Text
		{
			get => textEntryHandler.Text;
			set
			{

				var t = JalnoNor.Graphics.MultilingualText.DecodeUniversalText(value);
				string finalText = new JalnoNor.Graphics.MultilingualText(SharedResources, t[0], t[1]).ActiveString;

				textEntryHandler.Text = finalText;
				VisualStates.SetText(value);

			}
		}
		public void NotifyTextBoundsExpired()
		{
			textEntryHandler.NotifyTextBoundsExpired();
		}
		/// <summary>
		/// Goes through the HasCaretFocus setter so the form's CaretFocus is updated as well.
		/// </summary>
		internal void Focus()
		{
			HasCaretFocus = true;
		}
		private GLFWTextEntryHandler textEntryHandler;

		/// <summary>
		/// The handler must exist before Text is assigned, because the Text setter writes into it.
		/// HandleTextDrawing starts false so that the base paint leaves the text to the handler.
		/// The handler's focus events keep the form's CaretFocus in step when the handler requests
		/// or yields focus.
		/// </summary>
		public DXTextBoxWrapper(string name, SharedResources sharedResources, JalnoNor.Graphics.VisualState vs) : base(name, sharedResources, vs)
		{
			this.textEntryHandler = new ZennoZo.DNCPort.GLFWTextEntryHandler(this);
			this.Cursor = Cursors.IBeam;
			this.EnableDrawnTextMeasurement = true;
			OnMouseMove += (s, e) => textEntryHandler.NotifyMouseMove(e.Location);
			OnMouseDown += (s, e) => this.textEntryHandler.NotifyMouseDown();
			OnMouseUp += (s, e) => this.textEntryHandler.NotifyMouseUp();
			OnMouseEnter += (s, e) => this.textEntryHandler.NotifyOnMouseEnter();
			OnMouseLeave += (s, e) => this.textEntryHandler.NotifyOnMouseLeave();

			this.Text = this.CurrentVisualState.Text.Text;
			this.ImageAllignment = ContentAllignment.HorizontalCenter_Overlap;
			this.HandleTextDrawing = false;

			textEntryHandler.OnCaretFocusRequired += (s, e) => ParentForm.CaretFocus = this;
			textEntryHandler.OnCaretFocusYield += (s, e) => ParentForm.CaretFocus = null;
		}

		/// <summary>
		/// The handler receives the key before KeyDown listeners do. ProcessKeyUp only raises KeyUp
		/// and does not pass the key to the handler.
		/// </summary>
		public override void ProcessKeyDown(KeyEventArgs e)
		{
			this.textEntryHandler.NotifyKeyDown(e);
			KeyDown?.Invoke(this, e);
        }
		public override void ProcessKeyUp(KeyEventArgs e)
		{

			KeyUp?.Invoke(this, e);
		}

		/// <summary>
		/// With any folding style other than None, the box is Height by Height and starts with
		/// empty text. The font is a Clone of the one in dXString.
		/// </summary>
		public DXTextBoxWrapper(string name, SharedResources themedResources, PointF location, SizeF sizeF, Color normalColor, JalnoNor.Graphics.DXString dXString, FoldableButton.FoldingStyle foldingStyle = FoldableButton.FoldingStyle.None, float radius = 0, JalnoNor.Graphics.DXImage backgroundImage = null, PointF backgroundImageLocation = default(PointF))
			: this(name, themedResources, new JalnoNor.Graphics.VisualState()
			{
				Left = location.X,
				Top = location.Y,
				Width = foldingStyle == FoldableButton.FoldingStyle.None ? sizeF.Width : sizeF.Height,
				Height = sizeF.Height,
				Radius = radius,
				ShadowSpread = 0,
				ShadowAngle = 45,
				ShadowIntensity = .2f,
				ShadowColor = Color.FromArgb(60, Color.Black),
				FaceColor = normalColor,

				Text = new JalnoNor.Graphics.DXString(themedResources, "", 10, false)
				{
					Color = dXString.Color,
					DXFont = dXString.DXFont.Clone(),
					UniversalText = (foldingStyle == FoldableButton.FoldingStyle.None) ? dXString.UniversalText : JalnoNor.Graphics.MultilingualText.Empty(themedResources)
				},
				Image = backgroundImage
			})
		{


		}



		internal void ScrollToCaret()
		{

		}

		/// <summary>
		/// The base class draws the text only when the box is unfocused and its text starts with
		/// "$$" or is wrapped in "$" with a length of at least 2. For example, "$a$" qualifies but
		/// a lone "$" does not.
		/// </summary>
		public override void OnPaint(JalnoNor.Graphics.HybridGraphics g, StringBuilder debugS)
		{
            HandleTextDrawing = (!this.textEntryHandler.HasCaretFocus &&
                					(this.textEntryHandler.Text.StartsWith("$$") ||
                					(this.textEntryHandler.Text.StartsWith("$") && this.textEntryHandler.Text.EndsWith("$") && this.textEntryHandler.Text.Length >= 2)
                					));

            base.OnPaint(g, debugS);

			if (!HandleTextDrawing)
			{
				JalnoNor.Graphics.VisualState writeAt = CurrentVisualState.CloneWithOpacity();

				// The rotation is about the control's centre: shift to the centre, rotate, then
				// shift back. The mirrored steps after the handler paints undo the transform for
				// later drawing.
				g.TranslateTransform(writeAt.Width / 2, writeAt.Height / 2);
                g.RotateTransform(writeAt.Rotation);
                g.TranslateTransform(-writeAt.Width / 2, -writeAt.Height / 2);

                // Typing changes the handler's char list from input threads; it is walked under its lock.
                lock (textEntryHandler) this.textEntryHandler.OnPaint(g, false);

                g.TranslateTransform(writeAt.Width / 2, writeAt.Height / 2);
                g.RotateTransform(-writeAt.Rotation);
                g.TranslateTransform(-writeAt.Width / 2, -writeAt.Height / 2);

            }

			// Reset so the flag is false between paints.
			HandleTextDrawing = false;
		}


		/// <summary>
		/// Both strings are built from the handler's text, so the value carries the same string for
		/// either language.
		/// </summary>
		public JalnoNor.Graphics.MultilingualText UniversalText { get => new JalnoNor.Graphics.MultilingualText(SharedResources, Text, Text); set => Text = value.ActiveString; }




		public bool NumbersOnly { get => this.textEntryHandler.NumbersOnly;
			set => this.textEntryHandler.NumbersOnly = value; 
		}

		public GLFWTextEntryHandler.ITextScrollBar HorizontalScrollBar { get; private set; } = new HorizontalScrollBar();
		public GLFWTextEntryHandler.ITextScrollBar VerticalScrollBar { get; private set; } = new VerticalScrollBar();

		public ZennoZo.DNCPort.GLFWTextEntryHandler.Padding Margin => default(ZennoZo.DNCPort.GLFWTextEntryHandler.Padding);
		
		public Color ForeColor => (Color)this.CurrentVisualState.Text.Color;
		
		public Font Font => this.CurrentVisualState.Text.DXFont.GetGDIFont(false);

		/// <summary>
		/// The handler sees integer sizes, so a fractional width or height is truncated.
		/// </summary>
		int ZennoZo.DNCPort.GLFWTextEntryHandler.ITextEntryContainer.Height => (int)CurrentVisualState.Height;

		int ZennoZo.DNCPort.GLFWTextEntryHandler.ITextEntryContainer.Width => (int)CurrentVisualState.Width;
		public Color BackColor => Color.Transparent;

		
		/// <summary>
		/// Drops caret focus, which raises OnTextChanged if the box was focused.
		/// </summary>
		public override void CloseDialog()
		{
			this.HasCaretFocus = false;
		}
	}
}
