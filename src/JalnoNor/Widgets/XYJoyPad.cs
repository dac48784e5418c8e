/*
 * A joystick-style widget that steps two linear-stage axes, X and Y, by a user-chosen amount and
 * shows where the stages are. The constructor builds the UI, but the per-axis quantities and the
 * Editor that holds them only exist after beginQuantities or ResumeSession runs. Every jog button
 * and the settings button, along with FeedData, saving and removal, go through Editor. Each click
 * adds or subtracts Increment from CurrentX or CurrentY, pushes the total into that axis's source
 * quantity, and sets the stepper speed of any assigned device. FeedData reads each device's raw
 * displacement back, converts it through the gear-ratio unit, and prints it in the bottom
 * indicator.
 */
using JalnoNor.Controls;
using JalnoNor.Controls.Quantity;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Wizard;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace JalnoNor.Widgets
{
    public class XYJoyPad : DXControl, IPhysLoggerWidget
    {

        /// <summary>
        /// Each list holds four strips, indexed by slot: 0 is the right strip, 1 the bottom, 2 the
        /// left and 3 the top. fastButtons form the outer ring and slowButtons the ring nested
        /// inside it.
        /// </summary>
        List<QuadrilateralPatch> fastButtons, slowButtons;
        DXControl incrementButtonsContainer;
        RectangularPatch settings;
        XYJoyPadVisualEditor Editor;
        PhysLoggerHW HW;
        RectangularPatch xyValueIndicator;
        /// <summary>
        /// These proxies dereference Editor, so they can only be read after beginQuantities has
        /// created it.
        /// </summary>
        public LoggerTerminalQuantity XSource { get { return Editor.XSource; } }
        public LoggerTerminalQuantity YSource { get { return Editor.YSource; } }

        /// <summary>
        /// These are running totals built up by clicks and written to the source quantities in
        /// selected units. They are saved and restored as "current".
        /// </summary>
        public float CurrentX { get; set; }
        public float CurrentY { get; set; }
        /// <summary>
        /// This is the step applied per click. The radio buttons set it to 10, 1, 0.1 or 0.01;
        /// ResumeSession restores it and SaveSession writes it out.
        /// </summary>
        float Increment = 1;
        public bool IgnoreStateChanges { get; set; } = false;


        /// <summary>
        /// The CreateWidget action is registered with the class ID and geometry before the child
        /// controls are built. No quantities are created here, so the caller must still run
        /// beginQuantities or ResumeSession.
        /// </summary>
        public XYJoyPad(string name, SharedResources themedResources, PhysLoggerHW hw,float left, float top, float width, float height) : base(name, themedResources, new Graphics.VisualState(left, top, width, height))
        {
            this.HW = hw;
            PhysLoggerAction.CreateWidget.Register(this.SharedResources, ClassID, Left, Top, Width, Height);
            beginControls();
        }
        /// <summary>
        /// Changes one axis by ±Increment. If a device manages that axis, its speed quantity first
        /// gets dependency 0 set to 25 for fast or 4 for slow. The new total is then written to the
        /// axis source, whether or not a device is assigned.
        /// </summary>
        void increment(bool forX,bool speedIsFast, bool isIncrement)
        {
            PhysInstrumentDevice dev = null;
            if (forX) dev = Editor.XManager;
                else dev = Editor.YManager;
            if (dev != null)
            {
                LoggerTerminalQuantity speedQ = dev.Quantities.Find(q=> q.ClassID == ClassIDs.Defined.StepperMotorSpeedQuantity);
                speedQ.setDependency(0, speedIsFast ? 25 : 4);
            }
            if (forX) {
                CurrentX += Increment * (isIncrement ? 1 : -1);
                Editor.XSource.setValueInSelectedUnits(CurrentX); } else {
                CurrentY += Increment * (isIncrement ? 1 : -1);
                Editor.YSource.setValueInSelectedUnits(CurrentY);
            }
        }
        /// <summary>
        /// Builds the child controls, lays them out with ResetSizes, and wires up the jog buttons.
        /// Each jog button is a clickable strip holding a smaller arrow patch that ignores the
        /// mouse, so clicks on the arrow still land on the strip.
        /// </summary>
        public void beginControls()
        {
            fastButtons = new List<QuadrilateralPatch>();

            for (int i = 0; i < 4; i++)
            {
                QuadrilateralPatch qp = new QuadrilateralPatch("qp",SharedResources, new VisualState() { FaceColor = Color.FromArgb(150, 130, 130), Radius = 1 });
                QuadrilateralPatch tri = new QuadrilateralPatch("tri",SharedResources, new VisualState() { FaceColor = Color.FromArgb(255, 234, 234) });
                tri.CanReceiveMouseMove = false;
                tri.CanReceiveMouseClick = false;
                tri.Anchor = AnchorStyles.None;
                qp.AddDXControl(tri);
                qp.VisualStates.SetupMouseHover(VisualPresets.Levitate);
                qp.VisualStates.SetupMouseClick(VisualPresets.Levitate);
                qp.VisualStates.MouseHoverState.FaceColor = Color.FromArgb(230, 128, 123);
                qp.VisualStates.MouseDownState.FaceColor = Color.FromArgb(225, 96, 71);
                AddDXControl(qp);
                fastButtons.Add(qp);
            }
            
            // The container is 40 wide with zero height at first. Its height grows to the bottom
            // of each button as the button is added.
            incrementButtonsContainer = new DXControl("inc container", SharedResources, new VisualState(0, 0, 40, 0));
            float[] increments = new float[] { 10, 1, 0.1f, 0.01f };
            for (int i = 0; i < 4; i++)
            {
                float factor = increments[i];
                Increment = 1;
                // Buttons sit at Top = i·44 with height 40, leaving 4 px gaps, so the container
                // ends at 3·44+40 = 172. The name "inc <factor>" is what ResumeSession parses to
                // find the saved button again.
                RectangularPatch ibutton = new RectangularPatch("inc " + factor.ToString(),SharedResources, new VisualState(2, 0, 58, 40, 1) { Text = new DXString(SharedResources, factor.ToString(), 10) { DXFont = SharedResources.GetSharedFont(30, "ARIAL") }, Radius = 3, Top = i * 44 });
                // Radio-button behaviour makes the four step buttons act as one exclusive choice.
                ibutton.SetupBehaviour(DXControlBehaviour.RadioButton);
                // factor is declared inside the loop, so each handler captures its own step value
                // rather than the last one.
                ibutton.OnClick += delegate (object s, MouseEventArgs e) {
                    Increment = factor;
                };

                // Only the button for a step of 1 (i == 1) gets a border.
                if (i == 1)
                {
                    ibutton.VisualStates.SetBorderThickness(1);
                }

                incrementButtonsContainer.AddDXControl(ibutton);
                // Passing ibutton.Bottom makes the container end exactly at the last button added.
                incrementButtonsContainer.VisualStates.SetHeight(ibutton.Bottom, true);
            }
            AddDXControl(incrementButtonsContainer);

            DXImage img = SharedResources.GetDXImage("XYJoyPadSettings");
            settings = new RectangularPatch("settings",SharedResources, new VisualState(0, 0, img.Width, img.Height, 0.5f) { Image = img });

            slowButtons = new List<QuadrilateralPatch>();
            for (int i = 0; i < 4; i++)
            {
                QuadrilateralPatch qp = new QuadrilateralPatch("qp",SharedResources, new VisualState() { FaceColor = Color.FromArgb(130, 150, 150), Radius = 1 });
                QuadrilateralPatch tri = new QuadrilateralPatch("tri",SharedResources, new VisualState() { FaceColor = Color.FromArgb(234, 252, 255) });
                tri.CanReceiveMouseMove = false;
                tri.CanReceiveMouseClick = false;
                tri.Anchor = AnchorStyles.None;
                qp.AddDXControl(tri);
                qp.VisualStates.SetupMouseHover(VisualPresets.Levitate);
                qp.VisualStates.SetupMouseClick(VisualPresets.Levitate);
                qp.VisualStates.MouseHoverState.FaceColor = Color.FromArgb(123, 197, 229);
                qp.VisualStates.MouseDownState.FaceColor = Color.FromArgb(3, 160, 227);
                AddDXControl(qp);
                slowButtons.Add(qp);

            }
            settings.VisualStates.SetupMouseHover(VisualPresets.EnlargeWithBorder);
            settings.VisualStates.SetupMouseClick(VisualPresets.EnlargeWithBorder);

            settings.OnClick += Settings_OnClick;

            AddDXControl(settings);
            
            xyValueIndicator = new RectangularPatch("xy cont",SharedResources, new VisualState(0, 0, 0, 0) {
                Text = new DXString(SharedResources, "(--, --)", 10)
                {Color = SharedResources.GetColor("text"),
                 DXFont  = SharedResources.GetSharedFont(30, "ARIAL") }
            });
            xyValueIndicator.CanReceiveMouseMove = false;
            xyValueIndicator.CanReceiveMouseClick = false;
            AddDXControl(xyValueIndicator);
            ResetSizes();

            // These mappings follow the slot order. The right strip (0) raises X and the left
            // strip (2) lowers it; the top strip (3) raises Y and the bottom strip (1) lowers it.
            // Fast strips call with speedIsFast true and slow strips with false.
            fastButtons[0].OnClick += delegate (object s, MouseEventArgs e) { increment(true, true, true); };
            fastButtons[2].OnClick += delegate (object s, MouseEventArgs e) { increment(true, true, false); };

            fastButtons[1].OnClick += delegate (object s, MouseEventArgs e) { increment(false, true, false); };
            fastButtons[3].OnClick += delegate (object s, MouseEventArgs e) { increment(false, true, true); };

            slowButtons[0].OnClick += delegate (object s, MouseEventArgs e) { increment(true, false, true); };
            slowButtons[2].OnClick += delegate (object s, MouseEventArgs e) { increment(true, false, false); };

            slowButtons[1].OnClick += delegate (object s, MouseEventArgs e) { increment(false, false, false); };
            slowButtons[3].OnClick += delegate (object s, MouseEventArgs e) { increment(false, false, true); };
        }

        /// <summary>
        /// Turns a raw stage value into millimetres by multiplying by gearRatio/(2π·1000). With the
        /// default ratio 2.7 the factor is about 0.00042972, so a raw 10000 reads as about 4.297
        /// mm.
        /// </summary>
        private float XGearRatioTF(float f)
        {
            return f * (float)(this.Editor.XGearRatio / (2.0f*Math.PI*1000.0f));
        }
        /// <summary>
        /// Inverse of XGearRatioTF: it divides by the same factor, so 4.297 mm maps back to about
        /// 10000.
        /// </summary>
        private float XGearRatioITF(float f)
        {
            return f / (float)(this.Editor.XGearRatio / (2.0f * Math.PI * 1000.0f));
        }
        
        /// <summary>
        /// If Editor is null the value passes through unchanged.
        /// </summary>
        private float YGearRatioTF(float f)
        {
            if (Editor == null) return f;
            return f * (float)(this.Editor.YGearRatio / (2.0f * Math.PI * 1000.0f));
        }
        private float YGearRatioITF(float f)
        {
            return f / (float)(this.Editor.YGearRatio / (2.0f * Math.PI * 1000.0f));
        }

        /// <summary>
        /// With no argument, it creates two new displacement quantities with titles, symbols,
        /// gear-ratio millimetre units and a default gear ratio of 2.7. With an argument, it reuses
        /// the given quantities as X and Y, in that order. Either way, the Editor is rebuilt and
        /// its gear ratios are read back from each quantity's "{soft}gear ratio" property.
        /// </summary>
        public void beginQuantities(LoggerTerminalQuantity[] qsToWorkWith = null)
        {
            
            float defaultGearRatio = 2.7f;
            
            if (qsToWorkWith == null)
            {
                LoggerTerminalQuantity q1 = HW.MakeNewQuantity(ClassIDs.Defined.StepperMotorDisplacementQuantity);
                LoggerTerminalQuantity q2 = HW.MakeNewQuantity(ClassIDs.Defined.StepperMotorDisplacementQuantity);
                qsToWorkWith = new LoggerTerminalQuantity[] { q1, q2 };
                q1.ClassID = (ClassIDs.Defined)50;
                q2.ClassID = (ClassIDs.Defined)51;
                q1.Title = MultilingualText.Parse(this.SharedResources, "Linear Stage X");
                q2.Title = MultilingualText.Parse(this.SharedResources, "Linear Stage Y");
                // The unit conversions are bound to this widget's gear-ratio methods, so they
                // follow later changes to Editor.XGearRatio or Editor.YGearRatio.
                q1.Unit = UnitCollection.Create(UnitCollection.UnitTypesEnum.DISTANCE, "mm", this.XGearRatioTF, this.XGearRatioITF);
                q2.Unit = UnitCollection.Create(UnitCollection.UnitTypesEnum.DISTANCE, "mm", this.YGearRatioTF, this.YGearRatioITF);
                q1.Symbol = "x"; q2.Symbol = "y";
                // The ratio is stored as a string property on the quantity and parsed back into
                // Editor just below. This makes the property the source that a resumed session
                // reads.
                q1.setPropertyValue("{soft}gear ratio", defaultGearRatio.ToString());
                q2.setPropertyValue("{soft}gear ratio", defaultGearRatio.ToString());
            }
            Editor = new XYJoyPadVisualEditor(SharedResources, HW, qsToWorkWith[0], qsToWorkWith[1]);
            Editor.XGearRatio = float.Parse(qsToWorkWith[0].getPropertyValue("{soft}gear ratio"));
            Editor.YGearRatio = float.Parse(qsToWorkWith[1].getPropertyValue("{soft}gear ratio"));
            Editor.XSource = qsToWorkWith[0];
            Editor.YSource = qsToWorkWith[1];


            // Only quantities with no visual, or a null-generator visual, get a new one. Those new
            // visuals open this widget's editor when asked for one.
            foreach (LoggerTerminalQuantity q in qsToWorkWith)
                if ((q.Visual is NullQuantityVisualGenerator) || (q.Visual == null))
                {
                    q.Visual = QuantityVisualGenerator.Create(this.SharedResources, q);
                    q.Visual.OnRequestToGetEditor += () => Editor.MakeEditor();

                }
        }

        private void Settings_OnClick(object sender, MouseEventArgs e)
        {
            Editor.MakeEditor().ShowDialog(false);
        }

        /// <summary>
        /// Lays out both jog rings inside a square of min(Width−60, Height−40). The 60 px reserves
        /// the step-button column on the right and the 40 px reserves the indicator row at the
        /// bottom. For example, a 300×250 widget gets a 210 square; the slow ring is 84 smaller
        /// (126) and is shifted in by 42 on both axes, so it sits 2 px inside the 40 px-thick outer
        /// strips.
        /// </summary>
        void ResetSizes()
        {
            float boundingSquare = (float)Math.Min(this.Width - 60f, this.Height - 40f);
            float controlWidth = this.Width;

            for (int level = 0; level < 2; level++)
            { 
                float sideLength = boundingSquare, sideWidth = boundingSquare;
                if (level == 1) { sideLength -= 84; sideWidth -= 84; }

                float triangleHeight  = 40f;
                float triangleSpacing = 5.0f;
                // The arrow is triangleSquare = 16 deep and triangleBase = 2·16·tan(30°) ≈ 18.48
                // wide.
                float triangleSquare  = triangleHeight * 0.4f;
                float triangleBase    = (float)(2 * triangleSquare * Math.Tan(Math.PI / 6));
                // This is the strip thickness over its usable length, about 40/205 ≈ 0.195 for a
                // 210 side. It is the only non-zero value in the corner arrays below.
                float triangleSlope   = triangleHeight / (sideLength - triangleSpacing);

                // Each array supplies one corner (TL, TR, BR, BL) for strips 0–3. Within each
                // array, strip i's entry places triangleSlope either on x, on y, or nowhere.
                PointF[] trianglePoints = new PointF[]
                {
                new PointF(0,           triangleSlope),
                new PointF(triangleSlope, 0),
                new PointF(0,          0),
                new PointF(0,          0)
                };
                PointF[] trianglePoints2 = new PointF[]
                {
                new PointF(0,          0),
                new PointF(triangleSlope, 0),
                new PointF(0,           triangleSlope),
                new PointF(0,          0)
                };
                PointF[] trianglePoints3 = new PointF[]
                {
                new PointF(0,          0),
                new PointF(0,          0),
                new PointF(0,           triangleSlope),
                new PointF(triangleSlope, 0)
                };
                PointF[] trianglePoints4 = new PointF[]
                {
                new PointF(0,           triangleSlope),
                new PointF(0,          0),
                new PointF(0,          0),
                new PointF(triangleSlope, 0)
                };

                // Slots 0 and 2 are vertical strips at the right and left edges, and slots 1 and 3
                // are horizontal strips at the bottom and top. Each strip is inset by half the
                // spacing so neighbouring strips keep a 5 px gap along their length.
                PointF[] slotTopLeft = new PointF[]
                {
                new PointF(sideLength - triangleHeight,   triangleSpacing / 2),
                new PointF(triangleSpacing / 2,   sideWidth - triangleHeight),
                new PointF(0,                      triangleSpacing / 2),
                new PointF(triangleSpacing / 2,    0)
                };
                SizeF[] slotDimensions = new SizeF[]
                {
                new SizeF(triangleHeight, sideWidth - triangleSpacing),
                new SizeF(sideLength - triangleSpacing, triangleHeight),
                new SizeF(triangleHeight, sideWidth - triangleSpacing),
                new SizeF(sideLength - triangleSpacing, triangleHeight)
                };
                SizeF[] triangleDimensions = new SizeF[]
                {
                new SizeF(triangleSquare,triangleBase),
                new SizeF(triangleBase,triangleSquare),
                new SizeF(triangleSquare,triangleBase),
                new SizeF(triangleBase,triangleSquare)
                };

                for (int i = 0; i < 4; i++)
                {
                    QuadrilateralPatch b = fastButtons[i];
                    float shifter = 0;
                    if (level == 1)
                    {
                        shifter = 42f;
                        b = slowButtons[i];
                    }
                    b.VisualStates.SetLeft(slotTopLeft[i].X + shifter,true);
                    b.VisualStates.SetTop(slotTopLeft[i].Y + shifter,true);
                    b.VisualStates.SetWidth(slotDimensions[i].Width,true);
                    b.VisualStates.SetHeight(slotDimensions[i].Height,true);

                    b.TopLeft = trianglePoints[i];
                    b.TopRight = trianglePoints2[i];
                    b.BottomRight = trianglePoints3[i];
                    b.BottomLeft = trianglePoints4[i];

                    QuadrilateralPatch tri = (QuadrilateralPatch)b.DXControls[0];
                    // Centres the arrow in its strip. For example, a 40×205 vertical strip with a
                    // 16×18.48 arrow puts the arrow at (12, ≈93.26).
                    tri.VisualStates.SetLeft(slotDimensions[i].Width / 2 - triangleDimensions[i].Width / 2,true);
                    tri.VisualStates.SetTop(slotDimensions[i].Height / 2 - triangleDimensions[i].Height / 2,true);
                    tri.VisualStates.SetWidth(triangleDimensions[i].Width,true);
                    tri.VisualStates.SetHeight(triangleDimensions[i].Height,true);
                    // Each arrow corner becomes 0.5 where the matching strip corner was non-zero
                    // and 0 otherwise. Odd (horizontal) slots assign the four points to corners in
                    // a different order from even (vertical) slots.
                    if (i % 2 == 1)
                    {
                        tri.BottomLeft = new PointF(trianglePoints[i].X == 0 ? 0 : 0.5f, trianglePoints[i].Y == 0 ? 0 : 0.5f);
                        tri.BottomRight = new PointF(trianglePoints2[i].X == 0 ? 0 : 0.5f, trianglePoints2[i].Y == 0 ? 0 : 0.5f);
                        tri.TopLeft = new PointF(trianglePoints3[i].X == 0 ? 0 : 0.5f, trianglePoints3[i].Y == 0 ? 0 : 0.5f);
                        tri.TopRight = new PointF(trianglePoints4[i].X == 0 ? 0 : 0.5f, trianglePoints4[i].Y == 0 ? 0 : 0.5f);
                    }
                    else
                    {
                        tri.TopRight = new PointF(trianglePoints[i].X == 0 ? 0 : 0.5f, trianglePoints[i].Y == 0 ? 0 : 0.5f);
                        tri.TopLeft = new PointF(trianglePoints2[i].X == 0 ? 0 : 0.5f, trianglePoints2[i].Y == 0 ? 0 : 0.5f);
                        tri.BottomLeft = new PointF(trianglePoints3[i].X == 0 ? 0 : 0.5f, trianglePoints3[i].Y == 0 ? 0 : 0.5f);
                        tri.BottomRight = new PointF(trianglePoints4[i].X == 0 ? 0 : 0.5f, trianglePoints4[i].Y == 0 ? 0 : 0.5f);
                    }

                }
            }
            // The step-button column starts 60 px from the right edge, matching the width taken
            // out of boundingSquare.
            incrementButtonsContainer.VisualStates.SetLeft(this.Width - 60,true);

            // The settings button and the indicator share the bottom 40 px row. The indicator
            // spans Width−40, leaving the last 40 px for settings.
            settings.VisualStates.SetLeft(this.Width - 40,true);
            settings.VisualStates.SetTop(this.Height - 40,true);

            xyValueIndicator.VisualStates.SetHeight(40, true);
            xyValueIndicator.VisualStates.SetWidth(this.Width - 40,true);
            xyValueIndicator.VisualStates.SetLeft(0,true);
            xyValueIndicator.VisualStates.SetTop(this.Height - 40,true);
        }


        public int UIExtensionSharedQuantityStackUserIndex { get; set; }
        public int UIExtensionOutputQuantityUserIndex { get; set; }
        public UIExtension UIExtension { get; set; }
        public WidgetClass ClassID => WidgetClass.XYJoyPad;

        public event EventHandler OnStateChanged;
        public event EventHandler RequestToRemoveTheWidget;

        /// <summary>
        /// Called when the widget is placed on a page, so it re-runs the layout for the widget's
        /// size at that point.
        /// </summary>
        public void AddedToPage(WidgetHolder widgetHolder, bool forceDontAddToExtension)
        {
            ResetSizes();

        }

        public DXControl AsDXControl()
        {
            return this;
        }

        public void AttachToExternalUI(UIExtension uiExtension)
        {
            UIExtension = uiExtension;
        }

        /// <summary>
        /// Each axis shows "--" until a device manages it. Otherwise the device's raw displacement
        /// is converted with the axis's selected-unit TF and suffixed with its symbol; with ratio
        /// 2.7, a raw 10000 shows as about 4.297 plus the symbol.
        /// </summary>
        public void FeedData(uint dataID)
        {
            string sx = "--", sy = "--";
            if (Editor.XManager != null)
            {
                LoggerTerminalQuantity displQ = Editor.XManager.Quantities.Find(q => q.ClassID == ClassIDs.Defined.StepperMotorDisplacementQuantity);
                float val = displQ.getValueWithoutUnitConversion();
                float normVal = this.XSource.Unit.Selected.TF(val);
                sx = this.SharedResources.FormatNumber(normVal) + this.XSource.Unit.Selected.Symbol;
            }
            if (Editor.YManager != null)
            {
                LoggerTerminalQuantity displQ = Editor.YManager.Quantities.Find(q => q.ClassID == ClassIDs.Defined.StepperMotorDisplacementQuantity);
                float val = displQ.getValueWithoutUnitConversion();
                float normVal = this.YSource.Unit.Selected.TF(val);
                sy = this.SharedResources.FormatNumber(normVal) + this.YSource.Unit.Selected.Symbol;
            }
            xyValueIndicator.VisualStates.SetText("(" + sx + ", " + sy + ")");
        }

        public int GetOutputQuantitiesSaveID()
        {
            return UIExtensionOutputQuantityUserIndex;
        }

        public int GetSharedUIQStackSaveID()
        {
            return UIExtensionSharedQuantityStackUserIndex;
        }

        /// <summary>
        /// The bounds are strict, so exactly 100 or 500 is rejected.
        /// </summary>
        public bool IsHeightValid(float v)
        {
            return v > 100 && v < 500;
        }

        public bool IsWidthValid(float v)
        {
            return v > 100 && v < 500;
        }

        public void NotifyTimeStopped()
        {
            
        }

        /// <summary>
        /// A user resize repeats the full ring layout, since every strip size comes from Width and
        /// Height.
        /// </summary>
        public void NotifyUserResized()
        {
            ResetSizes();
        }

        /// <summary>
        /// The assigned devices' displacement quantities are deactivated for this widget first,
        /// then both source quantities are removed from the hardware.
        /// </summary>
        public void NotifyWidgetRemoved()
        {
            if (Editor.XManager != null) Editor.XManager.Quantities.Find(q => q.ClassID == ClassIDs.Defined.StepperMotorDisplacementQuantity).DeactivateFor(this);
            if (Editor.YManager != null) Editor.YManager.Quantities.Find(q => q.ClassID == ClassIDs.Defined.StepperMotorDisplacementQuantity).DeactivateFor(this);
            HW.RemoveQuantity(Editor.XSource);
            HW.RemoveQuantity(Editor.YSource);
        }

        public void OnQuantityRemovedFromHW(LoggerTerminalQuantity q)
        {

        }

        /// <summary>
        /// Both axes are written as child nodes "x slide" and "y slide", holding the source
        /// quantity index, gear ratio and current total. "d index" is written only when a device is
        /// assigned.
        /// </summary>
        public void SaveSession(DataSaver data)
        {
            data.Args["increment"] = this.Increment.ToString();
            DataSaver xsource = new DataSaver("x slide");
            xsource.Args["source q index"] = Editor.XSource.QIndex.ToString();
            xsource.Args["gear ratio"] = Editor.XGearRatio.ToString();
            xsource.Args["current"] = this.CurrentX.ToString();
            if (Editor.XManager != null)
            {
                xsource.Args["d index"] = HW.Devices.IndexOf(Editor.XManager).ToString();
            }
            data.Nodes.Add(xsource);

            DataSaver ysource = new DataSaver("y slide");
            ysource.Args["source q index"] = Editor.YSource.QIndex.ToString();
            ysource.Args["gear ratio"] = Editor.YGearRatio.ToString();
            ysource.Args["current"] = this.CurrentY.ToString();
            if (Editor.YManager != null)
            {
                ysource.Args["d index"] = HW.Devices.IndexOf(Editor.YManager).ToString();
            }
            data.Nodes.Add(ysource);
        }

        /// <summary>
        /// This relies on Qs indices still matching the saved "source q index" values. The stored
        /// "gear ratio" argument is not read back here; beginQuantities takes the ratio from each
        /// quantity's property instead.
        /// </summary>
        public void ResumeSession(DataSaver data)
        {

            this.Increment = float.Parse(data.Args["increment"]);
            try
            {
                // Finds the step button whose name suffix parses to the saved step and clicks it,
                // so the radio selection matches. A name that fails to parse throws, and the catch
                // resets the step to 1. If no button matches, no click happens and the parsed
                // value stays in place.
                this.incrementButtonsContainer.DXControls.Find(ib => float.Parse(ib.Name.Split(' ')[1]) == this.Increment)
                ?.NotifyClick();
            }
            catch
            {
                this.Increment = 1;
            }

            LoggerTerminalQuantity qX = null, qY = null;
            DataSaver xsource = data.FindNode("x slide");
            DataSaver ysource = data.FindNode("y slide");
            qX = HW.quantities.Qs[int.Parse(xsource.Args["source q index"])];
            qY = HW.quantities.Qs[int.Parse(ysource.Args["source q index"])];

            beginQuantities(new LoggerTerminalQuantity[] { qX, qY});
            
            this.CurrentX = float.Parse(xsource.Args["current"]);
            // The restored unit keeps the selected symbol but is rebuilt around this instance's
            // gear-ratio methods. Without this, the conversion would not read the Editor created
            // above.
            qX.Unit = UnitCollection.Create(UnitCollection.UnitTypesEnum.DISTANCE, qX.Unit.Selected.Symbol, this.XGearRatioTF, this.XGearRatioITF);
            
            this.CurrentY = float.Parse(ysource.Args["current"]);
            qY.Unit = UnitCollection.Create(UnitCollection.UnitTypesEnum.DISTANCE, qY.Unit.Selected.Symbol, this.YGearRatioTF, this.YGearRatioITF);

            // The resume data is handed over before MakeEditor is called.
            Editor.SurrogatesResumeData = data;
            Editor.MakeEditor();
        }

        public void SaveOutputQuantittiesUserID(int uIExtensionUserIndex)
        {
            UIExtensionOutputQuantityUserIndex = uIExtensionUserIndex;
        }

        public void SaveSharedUIQStackUserID(int uIExtensionUserIndex)
        {
            UIExtensionSharedQuantityStackUserIndex = uIExtensionUserIndex;
        }

        /// <summary>
        /// Clearing the manager makes increment, FeedData, SaveSession and NotifyWidgetRemoved skip
        /// that axis through their null checks. Matching uses d.Is, and both axes are checked, so
        /// one device serving X and Y clears both.
        /// </summary>
        public void OnDeviceRemovedFromHW(PhysInstrumentDevice d)
        {
            if (d.Is(Editor.XManager))
            {
                Editor.XManager = null;
            }
            if (d.Is(Editor.YManager))
            {
                Editor.YManager = null;
            }

        }
    }
}
