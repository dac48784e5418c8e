/*
 * Builds a vertically stacked editor form for a logger terminal quantity, with one row per Add...
 * call and a running cursor y that each call reads as its row top and then advances. Most rows are
 * a label at the left plus an input at a column near 266. The input writes to the quantity through
 * setPropertyValue, and several inputs also subscribe to its OnPropertyChanged so that outside
 * changes repaint them. Between BeginTabbedSection and EndTabbedSection, rows go into the last tab
 * of a tabs control and column offsets and widths shrink by 33. Fit is meant to be called last: it
 * closes any open tabbed section and sizes the form to its lowest child.
 */
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath.Quantity;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace JalnoNor.Controls.Quantity {
	/// <summary>
	/// Editor surface for one quantity; its Width, fixed at construction, drives every column width
	/// computed below.
	/// </summary>
	public class QuantityVisual : RectangularPatch {
		/// <summary>
		/// Raised only by NotifyLegendDeleteRequest.
		/// </summary>
		public event EventHandler OnLegendDeleteRequest;

		public PhysLoggerMath.Quantity.LoggerTerminalQuantity Quantity { get; private set; }
		public PhysLoggerMath.Quantity.LoggerTerminalQuantity AlternateOutputQuantity { 
			get; 
			set; 
		}

		/// <summary>
		/// Font height used for row labels and for the text of most editor boxes.
		/// </summary>
		private int DefaultLableHeight { get; set; } = 22;


		/// <summary>
		/// Per property name, the subscription last returned by OnPropertyChanged.Subscribe; it is
		/// passed back as the first argument the next time the same name is bound.
		/// </summary>
		Dictionary<string, Subscription> PropertyEditorChangeSubscriptions = new();
		/// <summary>
		/// Held so that a repeated AddTitle passes the previous title subscription back into
		/// Subscribe.
		/// </summary>
		private Subscription titleChangeSubsctiption;

		public QuantityVisual(string name, SharedResources themedResources, PhysLoggerMath.Quantity.LoggerTerminalQuantity quantity, VisualState state) : base(name, themedResources, state) {
			this.Quantity = quantity;

			
			OnMouseEnter += QuantityVisual_OnMouseActivity;
			OnMouseMove += QuantityVisual_OnMouseActivity;
		}


		private void QuantityVisual_OnMouseActivity(object sender, MouseEventArgs e) {
		}


		/// <summary>
		/// Creates an empty editor sized to the given width (650 by default). Height defaults to 575
		/// until Fit recomputes it from the added controls.
		/// </summary>
		public static QuantityVisual BeginEditor(SharedResources themedResources, PhysLoggerMath.Quantity.LoggerTerminalQuantity quantity, float width = 650f, float height = 575f) {
			// The starting height is overwritten by Fit once rows have been added.
			return new("editor", themedResources, quantity, new VisualState() { Width = width, Height= height });
		}


		

		/// <summary>
		/// Adds a title heading, then Title and Symbol text editors bound to the "title" and
		/// "symbol" properties, then the display unit list.
		/// </summary>
		public void AddDefaultHeader() {
			AddTitle(Quantity.Title);

			AddPropertyEditField("Title", "title", numbersOnly: false);
			AddPropertyEditField("Symbol", "symbol", numbersOnly: false);

			AddUnitEditField();
		}



		/// <summary>
		/// Same as AddDefaultHeader but without the unit list.
		/// </summary>
		public void AddUnitlessHeader() {
			AddTitle(Quantity.Title);

			AddPropertyEditField("Title", "title", numbersOnly: false);
			AddPropertyEditField("Symbol", "symbol", numbersOnly: false);
		}

		/// <summary>
		/// Vertical cursor in pixels: the top of the next row. It is relative to this patch outside
		/// a tabbed section and relative to the current tab inside one. BeginTabbedSection resets
		/// it to 10, each new tab resets it to 20, and EndTabbedSection moves it below the tabs.
		/// </summary>
		public float y = 0;

		/// <summary>
		/// Non-null only between BeginTabbedSection and EndTabbedSection; while set, rows are
		/// routed into its last tab and 33 is taken off the offsets.
		/// </summary>
		private DXTabsControl tabbedGroupsControl = null;

		/// <summary>
		/// Places a row label at left 33, top y, height 30 and width 200 (167 inside tabs). It does
		/// not advance y, so the caller puts its editor on the same row and advances y itself.
		/// </summary>
		private void makeLabel(string text) {
			RectangularPatch label = new RectangularPatch(text + " label", SharedResources, new VisualState() {
				Text = new DXString(this.SharedResources, text, DefaultLableHeight, false),
				Width = 200 - (tabbedGroupsControl == null? 0 : 33),
				Height = 30,
				Left = 33,
				Top = y
			});

			label.ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnLeft;


			DXControl labCon = AddDXControlToDefaultSpace(label);
		}

		/// <summary>
		/// Adds a large heading (font size 50) with a 50 px margin on each side and a thin
		/// separator, then advances y by 110. It is added straight to this patch, not to a tab. It
		/// also subscribes to "title" changes so that the heading follows edits made in the Title
		/// field.
		/// </summary>
		public DXControl AddTitle(string title) {
			QuantityVisual This = this;
			RectangularPatch label = new RectangularPatch("header", SharedResources, new VisualState() {
				Text = new DXString(this.SharedResources, title, 10, false) { DXFont = SharedResources.GetSharedFont(50, "Century Gothic") },
				Width = Width - 100,
				Left = 50,
				Top = y
			});

			label.ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnLeft;

			var labCon = AddDXControl(label);

			// The separator top is 23 px above the heading box's bottom, so it sits inside the
			// heading's area under the text.
			AddDXControl(new RectangularPatch("separator", SharedResources, new VisualState() {
				Left = 50,
				Width = Width - 100,
				Height = 2,
				FaceColor = System.Drawing.Color.LightGray,
				Top = labCon.Bottom - 23
			}));

			y += 110;

			titleChangeSubsctiption = Quantity?.OnPropertyChanged.Subscribe(titleChangeSubsctiption, "title", (PropertyChangeAction e) => {
				labCon.VisualStates.SetText(Quantity.getPropertyValue("title"));
            });

            return labCon;
		}

		/// <summary>
		/// Adds a named shared image at its own height. Inside tabs the width loses 66, one 33 for
		/// each side. y advances by the image height plus a 50 px gap.
		/// </summary>
		internal void AddImage(string image) {
			DXImage img=SharedResources.GetDXImage(image);
			var imgCon = AddDXControlToDefaultSpace(new RectangularPatch("header", SharedResources, new VisualState() {
				Image = img,
				Width = Width - 100 - (tabbedGroupsControl == null? 0 : 66),
				Left = 50,
				Top = y,
				Height = img.Height
			}));

			y += img.Height + 50;
		}

		/// <summary>
		/// Numeric editor not bound to a property: the callback decides whether each new value is
		/// accepted. With a start of 5, if the user enters 7 and the callback returns false, the
		/// box is set back to 5; if it returns true, 7 becomes the new accepted value.
		/// </summary>
		internal void AddValueEditField(string label, float startingValue, Func<float, bool> onValueChanged) {
			makeLabel(label);

			DXNumericUpdown fEdit = new DXNumericUpdown(label + " editor", SharedResources, new VisualState() {
				Left = (266 - (tabbedGroupsControl == null ? 0 : 33)),
				Top = y,
				Width = Width - 300 - (tabbedGroupsControl == null ? 0 : 33),
				Height = 30,
				FaceColor = System.Drawing.Color.White,
				Text = new DXString(this.SharedResources, startingValue.ToString(), 22, false)
			});

			fEdit.Value = startingValue;

			AddDXControlToDefaultSpace(fEdit);

			fEdit.ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnRight;
			// Captured by the handler below; it holds the last accepted value and is shared across
			// all of its calls.
			float lastSetValue=startingValue;
			fEdit.OnValueChanged += (object s, EventArgs e) => {
				// Events that leave the value equal to the last accepted one are ignored,
				// including the one a revert below may cause.
				if (fEdit.Value != lastSetValue) {
					if (!onValueChanged(fEdit.Value))
						fEdit.Value = lastSetValue;
					else
						lastSetValue = fEdit.Value;
                }
				

			};
			// Rows with an input box take 40 px: a 30 px control plus a 10 px gap.
			y += 40;
		}

		/// <summary>
		/// Read-only label and value pair using the same columns as the edit rows. It advances y by
		/// only 30, so the next row sits closer than after an edit field.
		/// </summary>
		public void AddInfo(string label, string msg) {
			RectangularPatch labCon = new RectangularPatch(label+" label", SharedResources, new VisualState() {
				Text = new DXString(this.SharedResources, label, DefaultLableHeight, false),
				Width = 200 - (tabbedGroupsControl == null ? 0 : 33),
				Height = 30,
				Left = 33,
				Top = y
			});

			labCon.ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnLeft;
			AddDXControlToDefaultSpace(labCon);


			// The value column starts at 266 (233 inside tabs) and is Width - 300 wide (less 33
			// more inside tabs). For Width 650 that gives 350, or 317 inside tabs.
			RectangularPatch fEdit = new RectangularPatch(label + " value", SharedResources, new VisualState() {
				Left = (266 - (tabbedGroupsControl == null ? 0 : 33)),
				Top = y,
				Width = Width - 300 - (tabbedGroupsControl == null ? 0 : 33),
				Height = 30,
				FaceColor = System.Drawing.Color.White,
				Text = new DXString(this.SharedResources, msg, 18, false)
			});

			AddDXControlToDefaultSpace(fEdit);

			fEdit.ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnRight;
			y += 30;
		}

		/// <summary>
		/// Binds to this form's own Quantity.
		/// </summary>
		public DXControl AddPropertyEditField(string label, string propName, bool numbersOnly = false) {
			return AddPropertyEditField(Quantity, label, propName, numbersOnly);
		}

		/// <summary>
		/// Text box row with no binding; the caller wires its events. AddPropertyEditField builds
		/// on this and adds the binding.
		/// </summary>
		public DXTextBoxWrapper AddDeadPropertyEditField(string label, string defaultValue, bool numbersOnly) {
			makeLabel(label);

			DXTextBoxWrapper fEdit = new DXTextBoxWrapper(label + " editor", SharedResources,
				new System.Drawing.PointF(266 - (tabbedGroupsControl == null ? 0 : 33), y),
				new System.Drawing.SizeF(Width - 300 - (tabbedGroupsControl == null ? 0 : 33), 30),
				System.Drawing.Color.White,
				new DXString(this.SharedResources, defaultValue, 22, false)
			);

			fEdit.NumbersOnly = numbersOnly;
			AddDXControlToDefaultSpace(fEdit);
			fEdit.ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnRight;
			y += 40;

			return fEdit;
		}








		/// <summary>
		/// The Quantity parameter shadows the property, so this overload can bind a row to a
		/// different quantity than the form's own.
		/// </summary>
		public DXControl AddPropertyEditField(PhysLoggerMath.Quantity.LoggerTerminalQuantity Quantity, string label, string propName, bool numbersOnly) {

			DXTextBoxWrapper fEdit = AddDeadPropertyEditField(label, Quantity.getPropertyValue(propName), numbersOnly);

			

			// The indexer read in the next statement throws KeyNotFoundException for an absent
			// key, so the name is first registered with null.
			if (!PropertyEditorChangeSubscriptions.ContainsKey(propName))
				PropertyEditorChangeSubscriptions[propName] = null;

			// Outside changes to the property push the new value into the box text.
			PropertyEditorChangeSubscriptions[propName] = Quantity.OnPropertyChanged.Subscribe(PropertyEditorChangeSubscriptions[propName], propName, (PropertyChangeAction e) => fEdit.Text = e.NewValue);


			// Each edit is written to the quantity, and the stored value is then read back into
			// the box, so the box shows what the quantity kept. With numbersOnly, the stored value
			// goes through double.Parse and back to a string, so "2.50" is shown as "2.5". A
			// stored value that is not a number makes double.Parse throw.
			fEdit.OnTextChanged += (object s, EventArgs e) => {
				// For right-to-left boxes, only the active string of the multilingual text is
				// stored, and the stored value is parsed back into multilingual text for display.
				if (fEdit.IsRTL) {
					Quantity.setPropertyValue(propName, fEdit.UniversalText.ActiveString);
					if (numbersOnly)
						fEdit.Text = double.Parse(Quantity.getPropertyValue(propName)).ToString();
					else
						fEdit.UniversalText = MultilingualText.Parse(this.SharedResources, Quantity.getPropertyValue(propName));
				}
				else {
					Quantity.setPropertyValue(propName, fEdit.Text);
					if (numbersOnly)
						fEdit.Text = double.Parse(Quantity.getPropertyValue(propName)).ToString();
					else
						fEdit.Text = Quantity.getPropertyValue(propName);
				}
			};

			return fEdit;
		}

		/// <summary>
		/// Picks where a row goes: this patch outside a tabbed section, or otherwise the control of
		/// the last entry in the tabs control's Tabs. It returns what AddDXControl returns.
		/// </summary>
		private DXControl AddDXControlToDefaultSpace(DXControl dxc) {
			if (tabbedGroupsControl == null)
				return AddDXControl(dxc);
			else
				return tabbedGroupsControl.Tabs.Last().Value.AddDXControl(dxc);
        }

		/// <summary>
		/// Inside a tabbed section, this starts a new tab and moves to it, so later rows fill that
		/// tab. Otherwise it draws a heading (font 30) with a 1 px rule under it. y gains 20 before
		/// the heading and 70 after it.
		/// </summary>
		public void AddSectionHeading(string title) {

			var colors = new System.Drawing.Color[]{
				System.Drawing.Color.FromArgb(166, 195, 137), //pastal green
                System.Drawing.Color.FromArgb(163, 200, 200), //pastal blue
                System.Drawing.Color.FromArgb(213, 180, 180), //pastal red
                System.Drawing.Color.FromArgb(160, 140, 200), //pastal purple
	        };

			if (tabbedGroupsControl != null) {
				// Tab colours cycle through the four entries by the current tab count: the first
				// tab gets green, and a sixth tab (count 5) gets index 1, blue.
				tabbedGroupsControl.AddTab(new DXString(this.SharedResources, title, 26, false), null, colors[tabbedGroupsControl.Tabs.Count % colors.Length], false);

				tabbedGroupsControl.GotoTab(title);
				// Rows in a new tab are positioned from that tab's top, so the cursor restarts
				// near the top.
				y = 20;
			} else {
				y += 20;
				QuantityVisual This = this;
				RectangularPatch labCon = new RectangularPatch("header", SharedResources, new VisualState() {
					Text = new DXString(this.SharedResources, title, 10, false) { DXFont = SharedResources.GetSharedFont(30, "Century Gothic") },
					Left = 50,
					Width = Width,
					Height = 37,
					Top = y,
					FaceColor = SharedResources.GetColor("background")
				}) { ZOrder = 1 };
				var labelControl = (RectangularPatch)This.AddDXControl(labCon);

				labelControl.ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnRight;
				// The heading is resized to its text before the separator's Top reads
				// labelControl.Bottom.
				labelControl.CalculateToFitContent();

				QuantityVisual This2 = this;
				RectangularPatch divCon = new RectangularPatch("separator", SharedResources, new VisualState() {
					Left = 50,
					Width = Width - 100,
					Height = 1,
					FaceColor = System.Drawing.Color.LightGray,
					Top = labelControl.Bottom
				}) { ZOrder = 0 };
				This2.AddDXControl(divCon);

				y += 70;
			}
		}

		/// <summary>
		/// Moves an existing control into the editor column of a labelled row. y advances by
		/// exactly the control's height, with no extra gap.
		/// </summary>
		public DXControl AddCustomControlsWithLabel(string label, DXControl con) {
			makeLabel(label);

			con.VisualStates.SetLeft((266 - (tabbedGroupsControl == null ? 0 : 33)), true);
			con.VisualStates.SetTop(y, true);
			con.VisualStates.SetWidth(Width - 300 - (tabbedGroupsControl == null ? 0 : 33), true);
			AddDXControlToDefaultSpace(con);
			y += con.Height;

			return con;
		}


		/// <summary>
		/// Lays several controls side by side on one row. Each is added first and then given the
		/// row top; they are spread horizontally and their centres aligned on y plus half the
		/// tallest height. y then advances by the tallest height plus 25. An empty array makes Max
		/// throw InvalidOperationException.
		/// </summary>
		public DXControl[] AddCustomControls(params DXControl[] cons) {
			foreach (var con in cons) {
				AddDXControlToDefaultSpace(con);
				con.VisualStates.SetTop(y, true);
			}

			DistributeHorizontally(cons);
			AllignCentersHorizontally(y + cons.Max(con => con.Height) / 2, cons);

			y += cons.Max(con => con.Height) + 25;

			return cons;
		}


		public DXControl AddBooleanPropertyEditField(string label, string propName, string falseString ="0", string  trueString = "1", string hoverStingForChangeToEnable = "Click to Enable", string hoverStingForChangeToDisable = "Click to Disable") {
			return AddBooleanPropertyEditField(Quantity, label, propName, falseString, trueString, hoverStingForChangeToEnable, hoverStingForChangeToDisable);
		}


		/// <summary>
		/// Creates a horizontal or vertical tabs control at left 33 and the current y, Width - 66
		/// wide and 83 high, and sends later rows into its tabs. A tab must be added with
		/// AddSectionHeading before any row, because AddDXControlToDefaultSpace takes the last tab.
		/// Close the section with EndTabbedSection or Fit.
		/// </summary>
		public void BeginTabbedSection(Orientation orientation) {
			if (orientation == Orientation.Horizontal)
				tabbedGroupsControl = new DXHorizontalTabsControl("horizontal group", SharedResources, 33, y, Width - 66, 33 + 50);
			else
				tabbedGroupsControl = new DXVerticalTabsControl("horizontal group", SharedResources, 33, y, Width - 66, 33 + 50, 300);

			AddDXControl(tabbedGroupsControl);

			// Row tops inside a tab are relative to the tab, so the cursor restarts at 10.
			y = 10;
		}


		public void EndTabbedSection() {

			// Height is the lowest child bottom across all tabs plus 50 plus the control's
			// vertical padding. A tab with no children contributes this form's own Bottom instead.
			tabbedGroupsControl.SetHeight(tabbedGroupsControl.Tabs.Values.ToList().Max(c => c.DXControls.Count == 0? Bottom: c.DXControls.Max(ci=>ci.Bottom)) + 50 + tabbedGroupsControl.VerticalControlsPadding);

			// Gives each child a ZOrder one below the previous child's, so ZOrder strictly
			// decreases in insertion order.
			for (int u = 1; u < tabbedGroupsControl.DXControls.Count; u++) {
				tabbedGroupsControl.DXControls[u].ZOrder = tabbedGroupsControl.DXControls[u - 1].ZOrder - 1;
 			}

			// Later rows continue 20 px below the tabs, in this form's coordinates.
			y = tabbedGroupsControl.Bottom + 20;


			tabbedGroupsControl.GotoTab(0);
			// Clearing the field sends later rows back to this patch and removes the 33 px
			// offsets.
			tabbedGroupsControl = null;
		}



		/// <param name="falseString">essentially the text to show on disabled button</param>
		/// <param name="trueString">essentially the text to show on enabled button</param>
		public DXControl AddBooleanPropertyEditField(PhysLoggerMath.Quantity.LoggerTerminalQuantity Quantity, string label, string propName, string falseString = "0", string trueString = "1", string hoverStingForChangeToEnable = "Click to Enable", string hoverStingForChangeToDisable = "Click to Disable") {

			makeLabel(label);
			// "1" and "0" are rewritten to "true" and "false" before bool.Parse. The replace acts
			// on substrings, so "10" becomes "truefalse" and throws FormatException, as does any
			// other text.
			bool curVal = bool.Parse(Quantity.getPropertyValue(propName).Replace("1", "true").Replace("0", "false"));
			RectangularPatch fEdit = new RectangularPatch(propName + " switch", SharedResources, new VisualState() {
				Left = (266 - (tabbedGroupsControl == null ? 0 : 33)),
				Top = y,
				Width = Width - 300 - (tabbedGroupsControl == null ? 0 : 33),
				Height = 35,
				Radius = -1,
				ShadowColor = System.Drawing.Color.FromArgb(100, 0, 0, 0),
				FaceColor = curVal ? System.Drawing.Color.DarkGreen : System.Drawing.Color.DarkRed,
				Text = new DXString(this.SharedResources, curVal ? trueString : falseString, 22, false) { Color = System.Drawing.Color.White }
			}) { Cursor = Cursors.Hand };
			// A click only writes the flipped value ("0" if currently true, else "1"). The button
			// is restyled by the property-change subscription below, not here.
			fEdit.OnClick += (object s, MouseEventArgs e) => {
				bool curVal = bool.Parse(Quantity.getPropertyValue(propName).Replace("1", "true").Replace("0", "false"));
				Quantity.setPropertyValue(propName, curVal ? "0" : "1");
			};


			// Restyles the switch for a value. The normal state shows the true or false caption,
			// the hover state shows the action hint, and both use green for true and red for
			// false. Hover grows 2 px on every side with a shadow spread of 10, and the click
			// state shrinks back by 2 px with a spread of 3, so the button appears to press in.
			// For a normal state at left 266 and width 350, hover is at 264 and 354 wide, and
			// click is at 266 and 350 wide.
			void dho(bool val) {
                fEdit.VisualStates.MouseHoverState.Text.Text = val ? hoverStingForChangeToDisable : hoverStingForChangeToEnable;
				fEdit.VisualStates.NormalVisualState.Text.Text = val ? trueString : falseString;
				fEdit.VisualStates.MouseHoverState.FaceColor = val ? System.Drawing.Color.DarkGreen : System.Drawing.Color.DarkRed;
				fEdit.VisualStates.NormalVisualState.FaceColor = val ? System.Drawing.Color.DarkGreen : System.Drawing.Color.DarkRed;
				fEdit.VisualStates.MouseHoverState.Left = fEdit.VisualStates.NormalVisualState.Left-2;
				fEdit.VisualStates.MouseHoverState.Top = fEdit.VisualStates.NormalVisualState.Top-2;
				fEdit.VisualStates.MouseHoverState.Width = fEdit.VisualStates.NormalVisualState.Width + 4;
				fEdit.VisualStates.MouseHoverState.Height = fEdit.VisualStates.NormalVisualState.Height + 4;
				fEdit.VisualStates.MouseHoverState.ShadowSpread = 10;
				var clickState = fEdit.VisualStates.MouseHoverState.Clone();
				clickState.ShadowSpread = 3;
				clickState.Left = clickState.Left + 2;
				clickState.Top = clickState.Top + 2;
				clickState.Width = clickState.Width - 4;
				clickState.Height = clickState.Height - 4;
				fEdit.VisualStates.SetupMouseHover(fEdit.VisualStates.MouseHoverState, null);
				fEdit.VisualStates.SetupMouseClick(clickState, null);
            };

			if (!PropertyEditorChangeSubscriptions.ContainsKey(propName))
				PropertyEditorChangeSubscriptions[propName] = null;

			// Applies the initial style before the subscription exists.
			dho(curVal);

			// Re-reads and parses the stored text on each change instead of using the event's
			// value, then restyles.
			PropertyEditorChangeSubscriptions[propName] = Quantity.OnPropertyChanged.Subscribe(PropertyEditorChangeSubscriptions[propName], propName, (PropertyChangeAction e) => {
                bool curVal = bool.Parse(Quantity.getPropertyValue(propName).Replace("1", "true").Replace("0", "false"));
				dho(curVal);
            });

			AddDXControlToDefaultSpace(fEdit);

			// Eases the switch into its normal state over 300 ms.
			fEdit.VisualStates.AnimateInto(fEdit.VisualStates.NormalVisualState, VisualState.MixType.EaseOut, 300);

			y += 45;

			return fEdit;
		}

		/// <summary>
		/// Binds to this form's own Quantity.
		/// </summary>
		public DXNumericUpdown AddNumericPropertyEditField(string label, string propName, float min, float max, string suffix = "") {
			return AddNumericPropertyEditField(Quantity, label, propName, min, max, suffix);
		}

		/// <summary>
		/// Numeric spinner bounded by min and max. The stored text is parsed with float.Parse,
		/// which throws on non-numeric text. Each value change writes Value.ToString() back to the
		/// property.
		/// </summary>
		public DXNumericUpdown AddNumericPropertyEditField(PhysLoggerMath.Quantity.LoggerTerminalQuantity Quantity, string label, string propName, float min, float max, string suffix = "") {

			makeLabel(label);
			var val = float.Parse(Quantity.getPropertyValue(propName));

			DXNumericUpdown fEdit = new DXNumericUpdown(propName + " switch", SharedResources, new VisualState() {
				Left = (266 - (tabbedGroupsControl == null ? 0 : 33)),
				Top = y,
				Width = Width - 300 - (tabbedGroupsControl == null ? 0 : 33),
				Height = 30,
				Text = new DXString(this.SharedResources, val.ToString(), 22, false)
			}) { Value = float.Parse(Quantity.getPropertyValue(propName)), Minimum = min, Maximum = max, Suffix = suffix };


			fEdit.OnValueChanged += (object s, EventArgs e) => {
				Quantity.setPropertyValue(propName, fEdit.Value.ToString());
			};

			// The name is registered, but no OnPropertyChanged subscription is stored here, so
			// outside changes do not move the spinner.
			if (!PropertyEditorChangeSubscriptions.ContainsKey(propName))
				PropertyEditorChangeSubscriptions[propName] = null;


			AddDXControlToDefaultSpace(fEdit);

			fEdit.VisualStates.AnimateInto(fEdit.VisualStates.NormalVisualState, VisualState.MixType.EaseOut, 300);

			y += 40;

			return fEdit;

		}

		/// <summary>
		/// Button styled like a wizard's next button with a hover lift; it has no click action of
		/// its own. DistributeHorizontally sets its horizontal position after it is added.
		/// </summary>
		public DXControl AddDeadCommSendField(string label) {
			RectangularPatch fEdit = new RectangularPatch(label + " comm send", SharedResources, new VisualState() {
				Left = (266 - (tabbedGroupsControl == null ? 0 : 33)),
				Top = y,
				Width = Width - 300 - (tabbedGroupsControl == null ? 0 : 33),
				Height = 30,
				Radius = -1,
				ShadowColor = System.Drawing.Color.FromArgb(100, 0, 0, 0),
				FaceColor = SharedResources.GetColor("wizard next button face"),
				Text = new DXString(this.SharedResources, label, 18, false) { Color = System.Drawing.Color.White }
			}) { Cursor = Cursors.Hand };
			fEdit.VisualStates.SetupMouseHover(VisualPresets.Levitate);
			fEdit.VisualStates.SetupMouseClick(VisualPresets.Levitate);
			AddDXControlToDefaultSpace(fEdit);
			DistributeHorizontally(fEdit);
			fEdit.VisualStates.AnimateInto(fEdit.VisualStates.NormalVisualState, VisualState.MixType.EaseOut, 300);

			y += 40;

			return fEdit;
		}

		/// <summary>
		/// A click writes the fixed command string into the property. Together with the 40 px from
		/// AddDeadCommSendField, the row takes 70 px.
		/// </summary>
		public DXControl AddCommSendField(string label, string propName, string comToSend) {
			var ba = AddDeadCommSendField(label);

			ba.OnClick += (object s, MouseEventArgs e) => {
				Quantity.setPropertyValue(propName, comToSend);
			};
			y += 30;

			return ba;
		}

		/// <summary>
		/// Builds the contained variant, hands the container out through the ref argument, and
		/// returns the list box, its second child after the label.
		/// </summary>
		public DXControl AddOptionsListField(string label, ref DXControl container, int height = 100 ) {
			container = AddOptionsListField(label, height, contain: true);
			return container.DXControls[1];
		}

		/// <summary>
		/// With contain, the label and list are wrapped in a container at (33, y), and the list
		/// sits at container-relative left 193 (160 inside tabs) and top 0; y advances by height +
		/// 25. Without contain, the label and list go straight into the default space at row y, the
		/// list at left 226 (193 inside tabs); y advances by 25 + height + 5, so 130 for the
		/// default height of 100.
		/// </summary>
		public DXControl AddOptionsListField(string label, int height = 100, bool contain=false ) {
			if (contain) {
				DXControl container = AddDXControlToDefaultSpace(new DXControl(label + " container", SharedResources, new VisualState(
				33,
				y,
				266 + Width - 300 - (tabbedGroupsControl == null ? 0 : 33), 100, 1
			)));
				RectangularPatch labCon = new RectangularPatch(label + " label", SharedResources, new VisualState() {
					Text = new DXString(this.SharedResources, label, DefaultLableHeight, false),
					Width = 200 - (tabbedGroupsControl == null ? 0 : 33),
					Height = 30,
					Left = 0
				});
				labCon.ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnLeft;
				container.AddDXControl(labCon);
				y += height + 25;



				DXSelectionListBox fEdit = new DXSelectionListBox(label + " selector", SharedResources, 193 - (tabbedGroupsControl == null ? 0 : 33), 0, Width - 260 - (tabbedGroupsControl == null ? 0 : 33), height, 24, true);

				container.AddDXControl(fEdit);
				return container;
			}
			else {
				RectangularPatch labCon = new RectangularPatch(label+" label", SharedResources, new VisualState() {
					Text = new DXString(this.SharedResources, label, DefaultLableHeight, false),
					Width = 200 - (tabbedGroupsControl == null ? 0 : 33),
					Height = 30,
					Left = 33,
					Top = y
				});

				labCon.ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnLeft;
				AddDXControlToDefaultSpace(labCon);


				DXSelectionListBox fEdit = new DXSelectionListBox(label+" selector", SharedResources, 226 - (tabbedGroupsControl == null ? 0 : 33), y, Width - 260 - (tabbedGroupsControl == null ? 0 : 33), height, 24, true);

				AddDXControlToDefaultSpace(fEdit);

				y += 25;


				y += height + 5;

				return fEdit;
			}
		}

		public void AddUnitEditField() {

			AddUnitEditField(Quantity);
			
		}



		/// <summary>
		/// Puts a space before each upper-case ASCII letter and trims the leading space, turning an
		/// enum name like "AbcDef" into "Abc Def". Each capital is split off, so "ABc" becomes "A
		/// Bc".
		/// </summary>
		internal static string alm(string coded) {

			// Character codes 65 to 90 are 'A' to 'Z'.
			var allUpperCaseLetters = Enumerable.Range(0, 26).Select(n => (char)(n + 65));


			foreach (var ch in allUpperCaseLetters)
				coded = coded.Replace(ch.ToString(), " " + ch);

			var octs = coded.Trim();


			return octs;
		}

		/// <summary>
		/// Fills a "Display Unit" list. For a typed quantity it lists the quantity's units as "Name
		/// (Symbol)", or just Name when the symbol is empty, with the current unit preselected. For
		/// a unitless quantity it lists every unit type, sorted by name and spaced by alm, with
		/// Unitless preselected.
		/// </summary>
		public void AddUnitEditField(PhysLoggerMath.Quantity.LoggerTerminalQuantity Quantity) {
			if (Quantity.Unit.Units.Count >= 0) {
				DXSelectionListBox list = (DXSelectionListBox)AddOptionsListField("Display Unit", 100);
				if (Quantity.Unit.Type != UnitCollection.UnitTypesEnum.Unitless) {

					foreach (var unit in Quantity.Unit.Units) {
						var item = list.AddItem(unit.Name + (unit.Symbol != "" ? (" (" + unit.Symbol + ")") : ""), null, unit == Quantity.Unit.Selected, null, RectangularPatch.ContentAllignment.Fill_ImageOnLeft, 15);

						// Selecting a unit changes only the selection within the current
						// collection and reports the change under "unit" with the old and new unit
						// strings.
						item.OnSelected += (object s, EventArgs e) => {
							string oldUnit = Quantity.Unit.ToString();

							Quantity.Unit.Selected = unit;

							Quantity.NotifyPropertyChangeHW("unit", oldUnit, Quantity.Unit.ToString());
						};
					}

				}
				else {
					var l = Enum.GetValues(typeof(UnitCollection.UnitTypesEnum)).Cast<UnitCollection.UnitTypesEnum>().ToList();
					foreach (var unitE in l.OrderBy(uo => uo.ToString())) {
						var item = list.AddItem(alm(unitE.ToString()), null, unitE == UnitCollection.UnitTypesEnum.Unitless, null, RectangularPatch.ContentAllignment.Fill_ImageOnLeft, 15);
						
						// In the unitless case, a click asks for confirmation naming the chosen
						// type; the OK button's handler carries out the change.
						item.OnClick += (object s, MouseEventArgs e)
                        => {
                            DXMessageBox.Build(SharedResources, DXMessageBox.Style.Question)
                                .SetTitle("kindly confirm")
                                .SetMessage(unitE.ToString())
                                .AddButton(SharedResources.GetDXText("ok"), DXMessageBox.ButtonStyle.OK, out DXControl okb)
                                .AddButton(SharedResources.GetDXText("cancel"), DXMessageBox.ButtonStyle.Cancel)
                                .ShowDialog();

							
							okb.OnClick += (object c, MouseEventArgs f) => {
                                // Replaces the whole unit collection with one of the chosen type,
                                // reports it, and refills the list with that type's units, wired
                                // the same way as the typed branch.
                                Quantity.Unit = UnitCollection.Create(unitE);
                                Quantity.NotifyPropertyChangeHW("unit", "unitless", unitE.ToString());
                                list.ClearItems();
                                foreach (var unit in Quantity.Unit.Units) {
                                    var item = list.AddItem(unit.Name + (unit.Symbol != "" ? (" (" + unit.Symbol + ")") : ""), null, unit == Quantity.Unit.Selected, null, RectangularPatch.ContentAllignment.Fill_ImageOnLeft, 15);

                                    item.OnSelected += (object s, EventArgs e) => {
                                        string oldUnit = Quantity.Unit.ToString();

                                        Quantity.Unit.Selected = unit;

                                        Quantity.NotifyPropertyChangeHW("unit", oldUnit, Quantity.Unit.ToString());
                                    };
                                }
                            };
                        };
					}

				}
			}
		}

		/// <summary>
		/// Colour swatch for a "{soft}" property stored as hex ARGB text. "ff0000ff" parses as the
		/// int -16776961, which FromArgb reads as opaque blue. Picked colours are written back with
		/// ToArgb().ToString("x"), the same lower-case hex form, so the value round-trips.
		/// </summary>
		public void AddWidgetColorEditField(string label, string softPropertyName) {
			makeLabel(label);
			var color = new RectangularPatch("colors picker", SharedResources, new VisualState() {
				Width = 20,
				Height = 20,
				Radius = -1,
				Top = y,
				Left = (266 - (tabbedGroupsControl == null ? 0 : 33)),
				FaceColor = System.Drawing.Color.FromArgb(int.Parse(Quantity.getPropertyValue("{soft}" + softPropertyName), System.Globalization.NumberStyles.HexNumber))
			}) { Cursor = Cursors.Hand };


			color.OnClick += (object s, MouseEventArgs e) => {
				var colorpicker = ZennoZo.Controls.ColorPickerControl.Show(color);

				colorpicker.OnColorChanged += (object s, ZennoZo.Controls.ColorPickerControl.ColorChangeEventArgs e) => {
					Quantity.setPropertyValue("{soft}" + softPropertyName, e.Color.ToArgb().ToString("x"));
					color.VisualStates.SetFaceColor(e.Color);
				};
			};

			AddDXControlToDefaultSpace(color);
			y += 40;
		}

		/// <summary>
		/// Colour swatch whose picked colour is written to Quantity.Color and shown on the swatch.
		/// </summary>
		public void AddColorEditField() {

			makeLabel("Color");
			var color = new RectangularPatch("colors picker", SharedResources, new VisualState() {
				Width = 20,
				Height = 20,
				Radius = -1
			}) { Cursor = Cursors.Hand };


			color.OnClick += (object s, MouseEventArgs e) => {
				var colorpicker = ZennoZo.Controls.ColorPickerControl.Show(color);

				colorpicker.OnColorChanged += (object s, ZennoZo.Controls.ColorPickerControl.ColorChangeEventArgs e) => {
					color.VisualStates.SetFaceColor(e.Color);
					Quantity.Color = e.Color;
				};
			};

			AddDXControlToDefaultSpace(color);

		}

		/// <summary>
		/// Selector for the dependency at dependencyIndex of the given quantity, placed at left 248
		/// (215 inside tabs). y is advanced before the add because the selector has already taken
		/// the old y.
		/// </summary>
		public QuantitySelector AddDependencyEditField(PhysLoggerMath.Quantity.LoggerTerminalQuantity Quantity, string label, int dependencyIndex, bool canBeConstant, ClassIDs.Defined filterQuantitites = ClassIDs.Defined.Unknown) {



			makeLabel(label);

			QuantitySelector fEdit = new QuantitySelector("q selector", SharedResources, (248 - (tabbedGroupsControl == null ? 0 : 33)), y, Width - 300 - (tabbedGroupsControl == null ? 0 : 33), Quantity, dependencyIndex, canBeConstant,filterEmptyQuantityOut: filterQuantitites);

			y += 40;


			AddDXControlToDefaultSpace(fEdit);

			return fEdit;

		}

		public QuantitySelector AddDependencyEditField(string label, int dependencyIndex, bool canBeConstant = true, ClassIDs.Defined filterQuantitites = ClassIDs.Defined.Unknown) {

			return AddDependencyEditField(Quantity, label, dependencyIndex, canBeConstant, filterQuantitites);

		}


		/// <summary>
		/// Reserves 280 px of vertical space.
		/// </summary>
		public void AddVideo(string file) {
			OnDialogAdded += (object s, EventArgs e) => {

			};
			y += 280;
		}

		internal void NotifyLegendDeleteRequest() {
			OnLegendDeleteRequest?.Invoke(this, new EventArgs());
		}

		/// <summary>
		/// Closes any open tabbed section so its height and y are settled, then sets this form's
		/// height to the lowest child bottom plus 50. With no children, Max throws
		/// InvalidOperationException. ZOrder is then made strictly decreasing in insertion order,
		/// as in EndTabbedSection.
		/// </summary>
		public void Fit() {
			if (tabbedGroupsControl != null)
				EndTabbedSection();

			VisualStates.SetHeight(DXControls.Max(c => c.Bottom) + 50, true);
			for (int u = 1; u < DXControls.Count; u++) {
				DXControls[u].ZOrder = DXControls[u - 1].ZOrder - 1;
			}
		}
	}
}
