/*
 * Builds the visuals for a logger quantity. A static factory maps the quantity's class id to a
 * generator subclass. Ids without a hard-coded case fall back to a definition read from the
 * quantity's shared resources. Each generator keeps the quantity and the shared resources and
 * produces its editor, main icon, selector icons and plotting legend. These visuals are wired to
 * the quantity's property-change subscriptions so they refresh when title, unit, color or "en"
 * change. The editor is built lazily and cached, and main icons open it on click. A separate
 * static method builds the menu preview tile for a class id.
 */
using JalnoNor.Graphics;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;

namespace JalnoNor.Controls.Quantity
{
    /// <summary>
    /// Base generator. It is also returned as-is by the factory for ids that need no special
    /// visuals: its MakeEditorBasic returns null, so those quantities get icons but no editor
    /// unless one is attached or supplied through OnRequestToGetEditor.
    /// </summary>
    public class QuantityVisualGenerator
    {
        /// <summary>
        /// Each read constructs a fresh NullQuantityVisualGenerator, so two reads never yield the
        /// same reference.
        /// </summary>
        public static QuantityVisualGenerator Null
        {
            get
            {
                return new NullQuantityVisualGenerator();
            }
        }
        /// <summary>
        /// Supplies an editor in place of MakeEditorBasic. If several handlers are subscribed,
        /// invoking the multicast delegate returns the value of the last one.
        /// </summary>
        public delegate QuantityVisual GetQuantityVisualHandler();
        public event GetQuantityVisualHandler OnRequestToGetEditor;
        /// <summary>
        /// Cached editor. It is set either by AttachEditor or by the first MakeEditor call that
        /// produces a non-null result.
        /// </summary>
        QuantityVisual Editor;
        /// <summary>
        /// Reads through Quantity, so it needs Quantity to be set. It is virtual so subclasses can
        /// point at other hardware.
        /// </summary>
        public virtual JalnoNor.Hardware.PhysLoggerHW HW
        {
            get { return Quantity.HW; }
        }
        public PhysLoggerMath.Quantity.LoggerTerminalQuantity Quantity { get; private set; }
        public SharedResources SharedResources { get; set; } = null;
        /// <summary>
        /// Every icon built by MakeInputIcon is appended here. Nothing in this class removes
        /// entries, so the list grows with each main icon created.
        /// </summary>
        public List<PlottableQuantityIcon> CreatedInputIcons = new List<PlottableQuantityIcon>();

        /// <summary>
        /// Protected so that instances come from Create or from subclasses. The factory itself uses
        /// it for quantities that need only the base visuals.
        /// </summary>
        protected QuantityVisualGenerator(SharedResources themedResources, PhysLoggerMath.Quantity.LoggerTerminalQuantity quantity)
        {
            Quantity = quantity;
            SharedResources = themedResources;
        }
        /// <summary>
        /// Dispatches on the quantity's own class id. The three-argument overload lets a caller
        /// force a different generator for the same quantity.
        /// </summary>
        public static QuantityVisualGenerator Create(SharedResources themedResources, PhysLoggerMath.Quantity.LoggerTerminalQuantity quantity)
        {
            return Create(themedResources, quantity, quantity.ClassID);
        }
        /// <summary>
        /// Picks the generator by cid.ID, which may differ from quantity.ClassID. The default
        /// branch can return null, so callers must handle a null generator.
        /// </summary>
        public static QuantityVisualGenerator Create(SharedResources themedResources, PhysLoggerMath.Quantity.LoggerTerminalQuantity quantity, PhysLoggerMath.Quantity.ClassIDs cid)
        {
            switch (cid.ID)
            {
                case PhysLoggerMath.Quantity.ClassIDs.Defined.ClockTime:
                    return new TimeVisualGenerator(themedResources, quantity);
                case PhysLoggerMath.Quantity.ClassIDs.Defined.ADCInput:
                    return new ADCVisualGenerator(themedResources, quantity);
                // All of these arithmetic and logic operator ids share one generator class, which
                // receives the quantity and can read its class id from it.
                case PhysLoggerMath.Quantity.ClassIDs.Defined.BinaryAdder:
                case PhysLoggerMath.Quantity.ClassIDs.Defined.BinaryMultiplier:
                case PhysLoggerMath.Quantity.ClassIDs.Defined.BinaryDivider:
                case PhysLoggerMath.Quantity.ClassIDs.Defined.Exponent:
                case PhysLoggerMath.Quantity.ClassIDs.Defined.SUB:
                case PhysLoggerMath.Quantity.ClassIDs.Defined.BAND:
                case PhysLoggerMath.Quantity.ClassIDs.Defined.BOR:
                case PhysLoggerMath.Quantity.ClassIDs.Defined.BXOR:
                case PhysLoggerMath.Quantity.ClassIDs.Defined.BNOT:
                case PhysLoggerMath.Quantity.ClassIDs.Defined.EQUALS:
                case PhysLoggerMath.Quantity.ClassIDs.Defined.CLOG:
                case PhysLoggerMath.Quantity.ClassIDs.Defined.BOOLSWITCH:
                case PhysLoggerMath.Quantity.ClassIDs.Defined.ALTERNATOR:
                case PhysLoggerMath.Quantity.ClassIDs.Defined.SAMPLE_AND_HOLD:
                    return new PhysLoggerMath.Quantity.BinaryOpVisualGenerator(themedResources, quantity);
                case PhysLoggerMath.Quantity.ClassIDs.Defined.BinaryComparator:
                    return new BinaryComparatorVisualGenerator(themedResources, quantity);
                case PhysLoggerMath.Quantity.ClassIDs.Defined.SawToothGenerator:
                    return new SawToothVisualGenerator(themedResources, quantity);
                case PhysLoggerMath.Quantity.ClassIDs.Defined.TriangularWaveGenerator:
                    return new TraingularWaveVisualGenerator(themedResources, quantity);
                case PhysLoggerMath.Quantity.ClassIDs.Defined.SquarePulseGenerator:
                    return new SquarePulseVisualGenerator(themedResources, quantity);
                case PhysLoggerMath.Quantity.ClassIDs.Defined.SineGenerator:
                    return new SineVisualGenerator(themedResources, quantity);
                case PhysLoggerMath.Quantity.ClassIDs.Defined.PID:
                    return new PIDVisualGenerator(themedResources, quantity);
                case PhysLoggerMath.Quantity.ClassIDs.Defined.DACOutput:
                    return new DACVisualGenerator(themedResources, quantity);
                case PhysLoggerMath.Quantity.ClassIDs.Defined.ColorLCD:
                    return new ColorLCDVisualizer(themedResources, quantity);
                case PhysLoggerMath.Quantity.ClassIDs.Defined.PushButton:
                    return new PhysLoggerMath.Quantity.PushButtonVisualGenerator(themedResources, quantity);
                case PhysLoggerMath.Quantity.ClassIDs.Defined.ToggleSwitch:
                    return new PhysLoggerMath.Quantity.ToggleSwitchVisualGenerator(themedResources, quantity);
                case PhysLoggerMath.Quantity.ClassIDs.Defined.HorizontalSlider:
                    // Horizontal, vertical and rotary sliders share one generator class. The
                    // explicit id tells it which slider form to build.
                    return new PhysLoggerMath.Quantity.ValueSliderVisualGenerator(themedResources, quantity, (PhysLoggerMath.Quantity.ClassIDs.Defined)PhysLoggerMath.Quantity.ClassIDs.Defined.HorizontalSlider);
                case PhysLoggerMath.Quantity.ClassIDs.Defined.VerticalSlider:
                    return new PhysLoggerMath.Quantity.ValueSliderVisualGenerator(themedResources, quantity, (PhysLoggerMath.Quantity.ClassIDs.Defined)PhysLoggerMath.Quantity.ClassIDs.Defined.VerticalSlider);
                case PhysLoggerMath.Quantity.ClassIDs.Defined.ManualQuantityValue:
                    return new PhysLoggerMath.Quantity.ManualQuantityValueVisualGenerator(themedResources, quantity);
                case PhysLoggerMath.Quantity.ClassIDs.Defined.LinearStageX:
                case PhysLoggerMath.Quantity.ClassIDs.Defined.LinearStageY:
                    // Both linear stage axes use the same generator. cid.ID is passed so it knows
                    // which axis it serves.
                    return new XYJoyPadXYSourceVisualGenerator(themedResources, quantity, cid.ID);
                case PhysLoggerMath.Quantity.ClassIDs.Defined.RotarySlider:
                    return new PhysLoggerMath.Quantity.ValueSliderVisualGenerator(themedResources, quantity, (PhysLoggerMath.Quantity.ClassIDs.Defined)PhysLoggerMath.Quantity.ClassIDs.Defined.RotarySlider);
                case PhysLoggerMath.Quantity.ClassIDs.Defined.EdgeCounter:
                    return new PhysLoggerMath.Quantity.EdgeCounterVisualGenerator(themedResources, quantity);
                case PhysLoggerMath.Quantity.ClassIDs.Defined._4PointDifferentiation:
                    return new PhysLoggerMath.Quantity.DifferentiateVisualGenerator(themedResources, quantity);
                case PhysLoggerMath.Quantity.ClassIDs.Defined.Integrate:
                    return new PhysLoggerMath.Quantity.IntegrateVisualGenerator(themedResources, quantity);
                case PhysLoggerMath.Quantity.ClassIDs.Defined.Latch:
                    return new PhysLoggerMath.Quantity.LatchVisualGenerator(themedResources, quantity);
                case PhysLoggerMath.Quantity.ClassIDs.Defined.StepperMotorManagementQuantity:
                    return new StepperMotorVisualGenerator(themedResources, quantity);
                // Stepper speed and displacement quantities get only the base visuals. The
                // management quantity above has its own generator.
                case PhysLoggerMath.Quantity.ClassIDs.Defined.StepperMotorSpeedQuantity:
                case PhysLoggerMath.Quantity.ClassIDs.Defined.StepperMotorDisplacementQuantity:
                    return new QuantityVisualGenerator(themedResources, quantity);
                case PhysLoggerMath.Quantity.ClassIDs.Defined.Range:
                    return new RangeVisualGenerator(themedResources, quantity);
                case PhysLoggerMath.Quantity.ClassIDs.Defined.Absolute:
                    return new AbsoluteVisualGenerator(themedResources, quantity);
                case PhysLoggerMath.Quantity.ClassIDs.Defined.PhysWattManager:
                    return new PhysWattQuantityVisualGenerator(themedResources, quantity);
                // PhysWatt channel quantities use the base generator, while the PhysWatt manager
                // gets a dedicated one.
                case PhysLoggerMath.Quantity.ClassIDs.Defined.PhysWattChannelVoltage:
                case PhysLoggerMath.Quantity.ClassIDs.Defined.PhysWattChannelCurrent:
                case PhysLoggerMath.Quantity.ClassIDs.Defined.PhysWattChannelPower:
                case PhysLoggerMath.Quantity.ClassIDs.Defined.PhysWattChannelRelay:
                    return new QuantityVisualGenerator(themedResources, quantity);
                case PhysLoggerMath.Quantity.ClassIDs.Defined.LinearInterpolator:
                    return new PhysLoggerMath.Quantity.LinearInterpolatorVisualGenerator(themedResources, quantity);
                case PhysLoggerMath.Quantity.ClassIDs.Defined.UserControlledQuantity:
                    // This variant is built from the quantity alone, without the themed resources
                    // given to Create.
                    return new NullQuantityVisualGeneratorWithQuantity(quantity);
                case PhysLoggerMath.Quantity.ClassIDs.Defined.LowPassFilter:
                    return new LowPassFilterVisualGenerator(themedResources, quantity);
                default:
                    // Ids with no case here are resolved from the quantity definitions in shared
                    // resources, and the result may be null.
                    var result = MakeVisualGeneratorOfQuantityFromData(quantity);
                    return result;
            }
        }
        /// <summary>
        /// Builds a generator from a quantity definition node. The lookups use the quantity's own
        /// SharedResources, not the resources passed to Create. It returns null when the definition
        /// is missing, has no "code name", or has no "visual generator" node. It also returns null
        /// when that node's class is not "generic". Once the "code name" check passes, the quantity
        /// is rewritten before the later checks run. Its ClassID, and possibly its title, symbol,
        /// unit and output flag, change even when the method ends up returning null.
        /// </summary>
        static QuantityVisualGenerator MakeVisualGeneratorOfQuantityFromData(PhysLoggerMath.Quantity.LoggerTerminalQuantity quantity)
        {
            var cid = quantity.ClassID;
            var trs = quantity.SharedResources;
            // The id is cast to byte, so definitions are keyed by its low eight bits. Both the
            // definition and its root are fetched with the same key.
            var qd = trs.GetQDef((byte)quantity.ClassID.ID);
            var qdr = trs.GetQDefRoot((byte)quantity.ClassID.ID);
            if (qd == null) return null;
            if (!qd.Args.ContainsKey("code name")) return null;
            // change to a code-name based class id
            quantity.ClassID = new PhysLoggerMath.Quantity.GenericClassIDs((byte)quantity.ClassID.ID, qd.Args["code name"], qdr);

            // based on specified reader node
            if (qd.FindNode("visual generator") == null) return null;
            // Stays null unless the visual generator node names a class this method knows.
            QuantityVisualGenerator qvg = null;
            var vs = qd.FindNode("visual generator");
            // The title argument is parsed as multilingual text against the same shared resources.
            if (qd.Args.ContainsKey("title"))
                quantity.Title = MultilingualText.Parse(trs, qd.Args["title"]);
            if (qd.Args.ContainsKey("symbol"))
                quantity.Symbol = qd.Args["symbol"];
            // The "type" argument must be a name in UnitTypesEnum, because Enum.Parse throws
            // otherwise. "selected" is optional and is passed as null when absent.
            if (qd.FindNode("unit") != null)
            {
                var u_node = qd.FindNode("unit");
                string? selected = null;
                if (u_node.Args.ContainsKey("selected")) selected = u_node.Args["selected"];
                quantity.Unit = PhysLoggerMath.Quantity.UnitCollection.Create(
                    (PhysLoggerMath.Quantity.UnitCollection.UnitTypesEnum)Enum.Parse(
                        typeof(PhysLoggerMath.Quantity.UnitCollection.UnitTypesEnum),
                        u_node.Args["type"]),
                    selected);
            }
            // bool.Parse accepts only "true" or "false", in any letter case, and throws on any
            // other text.
            if (qd.Args.ContainsKey("is output"))
            {
                quantity.IsOutput = bool.Parse(qd.Args["is output"]);
            }
            // Only the "generic" class produces a generator. The definition and its root are
            // handed on so the generic generator can read further nodes.
            if (vs.Args["class"] == "generic") qvg = new GenericQuantityVisualGenerator(trs, quantity, qd, qdr);
            return qvg;
        }
        /// <summary>
        /// Replaces any cached editor. After this, MakeEditor returns the attached editor without
        /// raising OnRequestToGetEditor or calling MakeEditorBasic.
        /// </summary>
        public void AttachEditor(QuantityVisual editor)
        {
            this.Editor = editor;
        }
        /// <summary>
        /// Builds the editor at most once while it is non-null. If the event handler or
        /// MakeEditorBasic returns null, as the base class does, Editor stays null and the next
        /// call tries again.
        /// </summary>
        public QuantityVisual MakeEditor()
        {
            if (Editor == null)
            {
                if (OnRequestToGetEditor != null)
                    Editor = OnRequestToGetEditor();
                else
                    Editor = MakeEditorBasic();
            }
            return Editor;
        }
        public virtual QuantityVisual MakeEditorBasic()
        {
            return null;
        }
        /// <summary>
        /// Qualities of main icon should not directly be set here. It should be set individually in each implementation of MakeMainIcon to prevent issues.
        /// </summary>
        /// <returns></returns>
        public virtual QuantityVisual MakeMainIcon()
        {
            // Uses the quantity's current ClassID. For quantities created from data, this is the
            // GenericClassIDs set during creation, and its string form becomes part of the icon
            // image name.
            return MakeMainIcon(Quantity.ClassID);
        }
        /// <summary>
        /// Qualities of main icon should not directly be set here. It should be set individually in each implementation of MakeMainIconWithLabel to prevent issues.
        /// </summary>
        /// <returns></returns>
        public virtual QuantityVisual MakeMainIconWithLabel()
        {
            // The label is added after the subclass builds its icon. Initial text is the active
            // title plus the unit symbol in parentheses at size 16, so title "Voltage" with unit
            // "V" shows "Voltage (V)".
            var icon = MakeMainIcon();
            icon.VisualStates.SetText(new DXString(SharedResources, Quantity.Title.ActiveString + " (" + Quantity.Unit.Selected.Symbol + ")", 16));
            // The subscription is not invoked immediately, which is why the initial text is set
            // explicitly above. Later title changes switch to TitleWithUnitForUI.
            Quantity.OnPropertyChanged.Subscribe(null, "title", (pe) =>
            {
                icon.VisualStates.SetText(Quantity.TitleWithUnitForUI);
            });
            // Makes room for the 16-unit label plus 2 of spacing, and fixes the width at 150 so
            // longer titles have space.
            icon.VisualStates.IncrementHeight(16 + 2, true);
            icon.VisualStates.SetWidth(150, true);
            return icon;
        }

        /// <summary>
        /// Returns null when the quantity has no parent device. If TryGetClassID yields null, the
        /// null-conditional makes the name plain "d_icon_".
        /// </summary>
        public virtual JalnoNor.Graphics.DXImage GetDeviceImage()
        {
            if (Quantity.ParentDevice == null) return null;
            return SharedResources.GetDXImage("d_icon_" + Quantity.ParentDevice.TryGetClassID()?.ToString(), null);
        }
        /// <summary>
        /// Default main icon is the input icon whose image name is derived from the class id
        /// string.
        /// </summary>
        protected virtual QuantityVisual MakeMainIcon(PhysLoggerMath.Quantity.ClassIDs classID)
        {
            return MakeInputIcon(classID.ToString(), null);
        }
        /// <summary>
        /// Detaches the editor-opening handler that MakeInputIcon attaches. Removing a handler that
        /// is not attached leaves the event unchanged.
        /// </summary>
        public void RemoveMainIconClickAction(PlottableQuantityIcon icon)
        {
            icon.OnClick -= Icon_OnClick;
        }
        /// <summary>
        /// Image lookup falls back in two steps. The default name is "q_icon_" followed by the
        /// class id. Any exception from the lookup is swallowed and treated like a missing image. A
        /// missing image is replaced by "q_icon_unknown".
        /// </summary>
        protected virtual QuantityVisual MakeInputIcon(string classID, string? imageName = null, string? imageRoot = null)
        {
            if (imageName == null)
                imageName = "q_icon_" + classID;
            DXImage im = null;
            try
            {
                im = SharedResources.GetDXImage(imageName, imageRoot);
            }
            catch { }
            if (im == null)
            {
                im = (SharedResources.GetDXImage("q_icon_unknown", null));
            }

            // A 48 by 48 rounded white tile, with the image placed below the centred content.
            var icon = new PlottableQuantityIcon(Quantity.Title + " Icon", SharedResources, Quantity, new VisualState() { Width = 48, Height = 48, FaceColor = System.Drawing.Color.White, Radius = 7, Image = im })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnBottom,
                ImageToTextPadding = 6,
            };
            // Recorded before further setup, so every icon returned from here appears in
            // CreatedInputIcons.
            CreatedInputIcons.Add(icon);
            // With an image present the white face is dropped, so only the image shows.
            if (icon.CurrentVisualState.Image != null)
                icon.VisualStates.SetFaceColor(System.Drawing.Color.Transparent);
            icon.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            icon.VisualStates.SetupMouseClick(VisualPresets.Levitate);
            // The overlay symbol starts empty but already carries a 16-size shared font and the
            // theme "text" color, so assigning Text later renders with those.
            icon.OverlaySymbol = new DXString(SharedResources, "", 10)
            {
                Text = "",
                DXFont = SharedResources.GetSharedFont(16),
                Color = SharedResources.GetColor("text"),
            };
            icon.Cursor = System.Windows.Forms.Cursors.Hand;
            // Clicking the icon opens the quantity's editor through Icon_OnClick.
            // RemoveMainIconClickAction undoes this.
            icon.OnClick += Icon_OnClick;
            icon.AllowGhost = true;
            Subscription sb1 = null;
            Subscription sb2 = null;
            // Invoked at once, so the enabled state matches the "en" property from the start. Only
            // the exact string "1" enables the icon, and any other value, including an empty one,
            // disables it.
            sb1 = Quantity.OnPropertyChanged
                .Subscribe(sb1, "en", (pe) =>
                {
                    icon._isEnabled = (Quantity.getPropertyValue("en") == "1");
                }).RequestInvoke();
            return icon;
        }
        internal virtual void SetDefaults()
        {
        }
        private void Icon_OnClick(object sender, MouseEventArgs e)
        {
            // Goes through Quantity.Visual rather than this instance, so the editor comes from
            // whichever generator the quantity currently holds. A null editor means the click does
            // nothing.
            var x = Quantity.Visual.MakeEditor();
            if (x != null)
            {
                x.ShowDialog(false);
            }
        }
        /// <summary>
        /// A 300 by 30 selector with the title at size 20. It has no click handler, no title
        /// subscription, and is not recorded in CreatedInputIcons, so its text is fixed at
        /// creation.
        /// </summary>
        public virtual QuantityVisual MakeDraggableIcon()
        {
            var icon = new PlottableQuantityIcon(Quantity.Title + "Selector Icon", SharedResources, Quantity, new VisualState() { Text = new DXString(Quantity.Title, 20), Width = 300, Height = 30, FaceColor = System.Drawing.Color.White, Radius = 5 })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnLeft,
                ImageToTextPadding = 6,
                Cursor = Cursors.Hand
            };
            icon.VisualStates.SetupMouseHover(VisualPresets.Levitate);

            return icon;
        }
        /// <summary>
        /// Returns null when there is no quantity. Unlike the draggable icon, it follows title and
        /// color changes.
        /// </summary>
        public virtual QuantityVisual MakeListItemIcon()
        {
            if (Quantity == null) return null;
            var icon = new QuantityVisual(Quantity.Title + "Selector Icon", SharedResources, Quantity, new VisualState() { Text = new DXString(Quantity.Title, 22), Width = 300, Height = 30, FaceColor = System.Drawing.Color.White, Radius = 5 })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Left_ImageOnLeft,
                ImageToTextPadding = 6,
                Cursor = Cursors.Hand
            };
            icon.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            // Invoked immediately, so the text starts as the raw "title" property value without
            // the unit.
            Quantity.OnPropertyChanged.Subscribe(null, "title", (a) => icon.VisualStates.SetText(Quantity.getPropertyValue("title"))).RequestInvoke();
            Quantity.OnPropertyChanged.Subscribe(null, "color", (a) =>
            {
                // The color swatch is 92 wide and as tall as the line thickness rounded to the
                // nearest even on midpoints, so a thickness of 2.5 gives a 2-pixel swatch. It is
                // redrawn on every color change and also once right away.
                var bm = new System.Drawing.Bitmap2(
                    (int)Math.Round(92d),
                    (int)Math.Round(Quantity.LineThickness));
                System.Drawing.Graphics.FromImage(bm).Clear(Quantity.Color);
                icon.VisualStates.SetImage(DXImage.FromImage(bm));
            }).RequestInvoke();
            return icon;
        }
        /// <summary>
        /// Legend panel that also hosts a min/max readout. minMax is assigned by MakePlottingLegend
        /// after construction, so NotifyValueChanged must only be called on legends built there.
        /// </summary>
        public class PlottingLegend : QuantityVisual
        {
            public MinMaxControl minMax;
            public PlottingLegend(string name, SharedResources themedResources, PhysLoggerMath.Quantity.LoggerTerminalQuantity quantity, VisualState state) : base(name, themedResources, quantity, state)
            {
            }
            public void NotifyValueChanged()
            {
                // Pushes the quantity's current value into the min/max control, which is how the
                // readout is kept up to date.
                minMax.NotifyValueChange(Quantity.getValue());
            }
        }
        /// <summary>
        /// Builds a legend panel 200 wide and 30 * 2 + 10 = 70 tall. Its first row holds a 70-wide
        /// swatch with a title text box starting at x = 70. Below that, a min/max control sits at y
        /// = 30 and a folding Remove button at x = 190, y = 32. The data series supplies the
        /// swatch's context menu entry.
        /// </summary>
        public virtual QuantityVisual MakePlottingLegend(Widgets.Plotting.DataSeries ds)
        {
            var indicator = new PlottingLegend("indicator", SharedResources, Quantity, new VisualState(0, 0, 200, 30 * 2 + 10, 1));
            // The swatch patch is named with the quantity's remote index so legends of different
            // quantities stay distinguishable. Radius -1 and a zero-thickness transparent border
            // are used for the bare line.
            var legendLine = new RectangularPatch("legend line: " + Quantity.RemoteIndex, SharedResources, new VisualState() { Width = 50 + 20, Height = 10, Top = 10, BorderThickness = 0, BorderColor = System.Drawing.Color.FromArgb(0, 255, 255, 255), Radius = -1 })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnLeft,
                Cursor = Cursors.Hand
            };
            var legendText = new DXTextBoxWrapper("legend text: " + Quantity.RemoteIndex, SharedResources, new System.Drawing.PointF((float)legendLine.Width, 0), new System.Drawing.SizeF(indicator.Width, 30), System.Drawing.Color.Transparent, new DXString(Quantity.Title, 20) { Color = new ThemedColor(SharedResources, "text") })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnRight,
                ImageToTextPadding = 6,
            };
            // Editing the legend text writes back to the quantity title without the unit the text
            // shows, which in turn fires the "title" subscription below and resets the text to
            // TitleWithUnit.
            legendText.OnTextChanged += (stb, etb) => Quantity.Title = MultilingualText.Parse(SharedResources, legendText.Text.Replace(" (" + Quantity.Unit.Selected.Symbol + ")", ""));
            indicator.AddDXControl(legendLine);
            indicator.AddDXControl(legendText);
            // Unit and title changes both rewrite the text as TitleWithUnit. Both are invoked at
            // once, so the text starts in that form.
            Quantity.OnPropertyChanged.Subscribe(null, "unit", (a) => legendText.Text = Quantity.TitleWithUnit).RequestInvoke();
            Quantity.OnPropertyChanged.Subscribe(null, "title", (a) => legendText.Text = Quantity.TitleWithUnit).RequestInvoke();
            Quantity.OnPropertyChanged.Subscribe(null, "color", (a) =>
            {
                // Unlike the list item swatch, the legend swatch is 50 wide. Its height still
                // follows the rounded line thickness, and it is redrawn on each color change.
                var bm = new System.Drawing.Bitmap2(50, (int)Math.Round(Quantity.LineThickness));
                System.Drawing.Graphics.FromImage(bm).Clear(Quantity.Color);
                legendLine.VisualStates.SetImage(DXImage.FromImage(bm));
            }).RequestInvoke();
            legendLine.VisualStates.SetupMouseClick(VisualPresets.EnlargeWithBorder);
            legendLine.VisualStates.SetupMouseHover(VisualPresets.EnlargeWithBorder);
            // Each click builds a new context menu holding the data series' own item and a "More
            // Options" entry in 16-point Arial. The menu is shown at the swatch's position within
            // its top-level parent.
            legendLine.OnClick += (s, e) =>
            {
                var cms = new ContextMenuStrip("legend cms", SharedResources);
                cms.Items.Add(ds.ContextMenuItem);
                var mo = cms.Items.Add("More Options", false);
                mo.Font = new System.Drawing.Font("ARIAL", 16);
                mo.Click += (so, eo) =>
                {
                };
                cms.Show(legendLine, (int)legendLine.BoundsOnTopParent.X, (int)legendLine.BoundsOnTopParent.Y);
            };
            indicator.OnAdded += (s, e) =>
            {
                if (indicator.Parent == null)
                { }
            };

            // Placed just below the title row and 10 narrower than the panel.
            indicator.minMax = new MinMaxControl("min max", SharedResources, 0, 30, indicator.Width - 10, 30 + 2);
            indicator.AddDXControl(indicator.minMax);
            // Keeps the min/max control growing by the same amounts as the title text box, so the
            // two rows stay the same width.
            legendText.OnSizeIncremented += (s, e) =>
            {
                indicator.minMax.VisualStates.IncrementSize(e.DX, e.DY);
            };
            var btn = indicator.AddDXControl(new FoldableButton(
                "delete",
                SharedResources,
                new System.Drawing.PointF(indicator.Width - 10, 32),
                new System.Drawing.SizeF(100, 20),
                10,
                System.Drawing.Color.Red,
                new DXString(SharedResources, "Remove", 16) { Color = System.Drawing.Color.White },
                FoldableButton.FoldingStyle.FoldToRight));
            // The button only raises a delete request. Removing the legend and its series is left
            // to whoever handles that request.
            btn.OnClick += (s, e) =>
            {
                indicator.NotifyLegendDeleteRequest();
            };
            return indicator;
        }
        /// <summary>
        /// Builds the menu tile for an operator or generator class id. Each supported id gets a 150
        /// by 40 white patch labelled with its text. Any other id, including inputs such as ADC or
        /// clock time that Create does handle, throws. The comparisons use the equality between
        /// ClassIDs and Defined values.
        /// </summary>
        public static DXControl CreateMenuPreview(SharedResources ThemedResources, PhysLoggerMath.Quantity.ClassIDs quantity)
        {
            DXControl xx = null;
            if (quantity == PhysLoggerMath.Quantity.ClassIDs.Defined.BinaryComparator)
            {
                xx = new RectangularPatch("bin comparator preview", ThemedResources, new VisualState() { Text = new DXString(ThemedResources, "Binary Comparator"), Width = 150, Height = 40, Radius = -1, FaceColor = System.Drawing.Color.White })
                {
                    Cursor = Cursors.Hand,
                };
            }
            else if (quantity == PhysLoggerMath.Quantity.ClassIDs.Defined.BinaryAdder)
            {
                xx = new RectangularPatch("bin adder preview", ThemedResources, new VisualState() { Text = new DXString(ThemedResources, "Binary Adder"), Width = 150, Height = 40, Radius = -1, FaceColor = System.Drawing.Color.White })
                {
                    Cursor = Cursors.Hand,
                };
            }
            else if (quantity == PhysLoggerMath.Quantity.ClassIDs.Defined.BinaryMultiplier)
            {
                xx = new RectangularPatch("bin multiplier preview", ThemedResources, new VisualState() { Text = new DXString(ThemedResources, "Binary Multiplier"), Width = 150, Height = 40, Radius = -1, FaceColor = System.Drawing.Color.White })
                {
                    Cursor = Cursors.Hand,
                };
            }
            else if (quantity == PhysLoggerMath.Quantity.ClassIDs.Defined.BinaryDivider)
            {
                xx = new RectangularPatch("bin divider preview", ThemedResources, new VisualState() { Text = new DXString(ThemedResources, "Binary Divider"), Width = 150, Height = 40, Radius = -1, FaceColor = System.Drawing.Color.White })
                {
                    Cursor = Cursors.Hand,
                };
            }
            else if (quantity == PhysLoggerMath.Quantity.ClassIDs.Defined.Exponent)
            {
                xx = new RectangularPatch("exponent preview", ThemedResources, new VisualState() { Text = new DXString(ThemedResources, "Exponent"), Width = 150, Height = 40, Radius = -1, FaceColor = System.Drawing.Color.White })
                {
                    Cursor = Cursors.Hand,
                };
            }
            else if (quantity == PhysLoggerMath.Quantity.ClassIDs.Defined.SawToothGenerator)
            {
                xx = new RectangularPatch("ramp preview", ThemedResources, new VisualState() { Text = new DXString(ThemedResources, "Ramp"), Width = 150, Height = 40, Radius = -1, FaceColor = System.Drawing.Color.White })
                {
                    Cursor = Cursors.Hand,
                };
            }
            else if (quantity == PhysLoggerMath.Quantity.ClassIDs.Defined.TriangularWaveGenerator)
            {
                xx = new RectangularPatch("triangular preview", ThemedResources, new VisualState() { Text = new DXString(ThemedResources, "TWG"), Width = 150, Height = 40, Radius = -1, FaceColor = System.Drawing.Color.White })
                {
                    Cursor = Cursors.Hand,
                };
            }
            else if (quantity == PhysLoggerMath.Quantity.ClassIDs.Defined.SquarePulseGenerator)
            {
                xx = new RectangularPatch("square pulse preview", ThemedResources, new VisualState() { Text = new DXString(ThemedResources, "Pulse"), Width = 150, Height = 40, Radius = -1, FaceColor = System.Drawing.Color.White })
                {
                    Cursor = Cursors.Hand,
                };
            }
            else if (quantity == PhysLoggerMath.Quantity.ClassIDs.Defined.SineGenerator)
            {
                xx = new RectangularPatch("sine preview", ThemedResources, new VisualState() { Text = new DXString(ThemedResources, "sin"), Width = 150, Height = 40, Radius = -1, FaceColor = System.Drawing.Color.White })
                {
                    Cursor = Cursors.Hand,
                };
            }
            else if (quantity == PhysLoggerMath.Quantity.ClassIDs.Defined.PID)
            {
                xx = new RectangularPatch("pid preview", ThemedResources, new VisualState() { Text = new DXString(ThemedResources, "PID Controller"), Width = 150, Height = 40, Radius = -1, FaceColor = System.Drawing.Color.White })
                {
                    Cursor = Cursors.Hand,
                };
            }
            else if (quantity == PhysLoggerMath.Quantity.ClassIDs.Defined._4PointDifferentiation)
            {
                xx = new RectangularPatch("4 point diff preview", ThemedResources, new VisualState() { Text = new DXString(ThemedResources, "Differentiate"), Width = 150, Height = 40, Radius = -1, FaceColor = System.Drawing.Color.White })
                {
                    Cursor = Cursors.Hand,
                };
            }
            else if (quantity == PhysLoggerMath.Quantity.ClassIDs.Defined.Integrate)
            {
                xx = new RectangularPatch("integrate preview", ThemedResources, new VisualState() { Text = new DXString(ThemedResources, "Integrate"), Width = 150, Height = 40, Radius = -1, FaceColor = System.Drawing.Color.White })
                {
                    Cursor = Cursors.Hand,
                };
            }
            else if (quantity == PhysLoggerMath.Quantity.ClassIDs.Defined.EdgeCounter)
            {
                xx = new RectangularPatch("edge counter preview", ThemedResources, new VisualState() { Text = new DXString(ThemedResources, "Count Edges"), Width = 150, Height = 40, Radius = -1, FaceColor = System.Drawing.Color.White })
                {
                    Cursor = Cursors.Hand,
                };
            }
            else if (quantity == PhysLoggerMath.Quantity.ClassIDs.Defined.Latch)
            {
                xx = new RectangularPatch("latch preview", ThemedResources, new VisualState() { Text = new DXString(ThemedResources, "Digital Latch"), Width = 150, Height = 40, Radius = -1, FaceColor = System.Drawing.Color.White })
                {
                    Cursor = Cursors.Hand,
                };
            }
            else if (quantity == PhysLoggerMath.Quantity.ClassIDs.Defined.Range)
            {
                xx = new RectangularPatch("range preview", ThemedResources, new VisualState() { Text = new DXString(ThemedResources, "Range"), Width = 150, Height = 40, Radius = -1, FaceColor = System.Drawing.Color.White })
                {
                    Cursor = Cursors.Hand,
                };
            }
            else if (quantity == PhysLoggerMath.Quantity.ClassIDs.Defined.Absolute)
            {
                xx = new RectangularPatch("abs preview", ThemedResources, new VisualState() { Text = new DXString(ThemedResources, "abs"), Width = 150, Height = 40, Radius = -1, FaceColor = System.Drawing.Color.White })
                {
                    Cursor = Cursors.Hand,
                };
            }
            else if (quantity == PhysLoggerMath.Quantity.ClassIDs.Defined.LinearInterpolator)
            {
                xx = new RectangularPatch("ipl preview", ThemedResources, new VisualState() { Text = new DXString(ThemedResources, "ipl"), Width = 150, Height = 40, Radius = -1, FaceColor = System.Drawing.Color.White })
                {
                    Cursor = Cursors.Hand,
                };
            }
            else if (quantity == PhysLoggerMath.Quantity.ClassIDs.Defined.LowPassFilter)
            {
                xx = new RectangularPatch("ipl preview", ThemedResources, new VisualState() { Text = new DXString(ThemedResources, "Low Pass Filter"), Width = 150, Height = 40, Radius = -1, FaceColor = System.Drawing.Color.White })
                {
                    Cursor = Cursors.Hand,
                };
            }
            else if (quantity == PhysLoggerMath.Quantity.ClassIDs.Defined.SUB)
            {
                xx = new RectangularPatch("sub preview", ThemedResources, new VisualState() { Text = new DXString(ThemedResources, "Subtract"), Width = 150, Height = 40, Radius = -1, FaceColor = System.Drawing.Color.White })
                {
                    Cursor = Cursors.Hand,
                };
            }
            else if (quantity == PhysLoggerMath.Quantity.ClassIDs.Defined.BAND)
            {
                xx = new RectangularPatch("and preview", ThemedResources, new VisualState() { Text = new DXString(ThemedResources, "AND"), Width = 150, Height = 40, Radius = -1, FaceColor = System.Drawing.Color.White })
                {
                    Cursor = Cursors.Hand,
                };
            }
            else if (quantity == PhysLoggerMath.Quantity.ClassIDs.Defined.BOR)
            {
                xx = new RectangularPatch("or preview", ThemedResources, new VisualState() { Text = new DXString(ThemedResources, "OR"), Width = 150, Height = 40, Radius = -1, FaceColor = System.Drawing.Color.White })
                {
                    Cursor = Cursors.Hand,
                };
            }
            else if (quantity == PhysLoggerMath.Quantity.ClassIDs.Defined.BXOR)
            {
                xx = new RectangularPatch("xor preview", ThemedResources, new VisualState() { Text = new DXString(ThemedResources, "XOR"), Width = 150, Height = 40, Radius = -1, FaceColor = System.Drawing.Color.White })
                {
                    Cursor = Cursors.Hand,
                };
            }
            else if (quantity == PhysLoggerMath.Quantity.ClassIDs.Defined.BNOT)
            {
                xx = new RectangularPatch("not preview", ThemedResources, new VisualState() { Text = new DXString(ThemedResources, "NOT"), Width = 150, Height = 40, Radius = -1, FaceColor = System.Drawing.Color.White })
                {
                    Cursor = Cursors.Hand,
                };
            }
            else if (quantity == PhysLoggerMath.Quantity.ClassIDs.Defined.EQUALS)
            {
                xx = new RectangularPatch("equals preview", ThemedResources, new VisualState() { Text = new DXString(ThemedResources, "Equals"), Width = 150, Height = 40, Radius = -1, FaceColor = System.Drawing.Color.White })
                {
                    Cursor = Cursors.Hand,
                };
            }
            else if (quantity == PhysLoggerMath.Quantity.ClassIDs.Defined.CLOG)
            {
                xx = new RectangularPatch("clog preview", ThemedResources, new VisualState() { Text = new DXString(ThemedResources, "log"), Width = 150, Height = 40, Radius = -1, FaceColor = System.Drawing.Color.White })
                {
                    Cursor = Cursors.Hand,
                };
            }
            else if (quantity == PhysLoggerMath.Quantity.ClassIDs.Defined.BOOLSWITCH)
            {
                xx = new RectangularPatch("bool switch preview", ThemedResources, new VisualState() { Text = new DXString(ThemedResources, "Switch"), Width = 150, Height = 40, Radius = -1, FaceColor = System.Drawing.Color.White })
                {
                    Cursor = Cursors.Hand,
                };
            }
            else if (quantity == PhysLoggerMath.Quantity.ClassIDs.Defined.ALTERNATOR)
            {
                xx = new RectangularPatch("alternator preview", ThemedResources, new VisualState() { Text = new DXString(ThemedResources, "Alternator"), Width = 150, Height = 40, Radius = -1, FaceColor = System.Drawing.Color.White })
                {
                    Cursor = Cursors.Hand,
                };
            }
            else if (quantity == PhysLoggerMath.Quantity.ClassIDs.Defined.SAMPLE_AND_HOLD)
            {
                xx = new RectangularPatch("sample and hold preview", ThemedResources, new VisualState() { Text = new DXString(ThemedResources, "Sample and Hold"), Width = 150, Height = 40, Radius = -1, FaceColor = System.Drawing.Color.White })
                {
                    Cursor = Cursors.Hand,
                };
            }
            // Reached with null only for ids not listed above, so adding a quantity to the menu
            // needs a branch here.
            if (xx == null)
                throw new Exception("You must implement the icon");
            xx.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            xx.VisualStates.SetupMouseClick(VisualPresets.Levitate);
            // A themed image named "MenuIcon_" plus the id replaces the text label. The tile is
            // resized to the image plus 30 each way, so a 64 by 64 image gives a 94 by 94 tile.
            var img = ThemedResources.TryGetDXImage("MenuIcon_" + quantity.ToString());
            if (img != null)
            {
                xx.VisualStates.SetImage(img);
                xx.VisualStates.SetWidth(img.Width + 30, true);
                xx.VisualStates.SetHeight(img.Height + 30, true);
                xx.VisualStates.SetText("");
            }
            // An optional "_detail" image is shown only while hovering or pressing. The normal
            // state keeps the plain menu image.
            var img2 = ThemedResources.TryGetDXImage("MenuIcon_" + quantity.ToString() + "_detail");
            if (img2 != null)
            {
                xx.VisualStates.MouseDownState.Image = img2;
                xx.VisualStates.MouseHoverState.Image = img2;
            }
            return xx;
        }
    }
}
