/*
 * Draws a round dial whose needle follows one logger quantity that the user drags onto it, over a
 * 270° scale whose two ends are numeric editors for the minimum and maximum. FeedData stores the
 * latest reading as a target, a background thread eases the shown value toward it every 30 ms, and
 * OnPaint draws the scale, the labels and a needle taken from the eased value clamped to the
 * range. The Quantity setter attaches or detaches the source: it wires the title label, the
 * external UI extension and the hardware-removal callback. Resizing rescales the images and reruns
 * NotifyUserResized, which moves the label and both editors. SaveSession stores the range, the
 * quantity index and the title so ResumeSession can rebuild them.
 */
using JalnoNor.Controls;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Wizard;
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;


namespace JalnoNor.Widgets
{
    public class AnalogGauge : DXControl, IPhysLoggerWidget
    {
        /// <summary>
        /// Handles for the title and unit change listeners; each is passed back into Subscribe on
        /// the next assignment and cancelled in the null branch of the Quantity setter.
        /// </summary>
        Subscription QuantityTitleSubscription;
        Subscription QuantityUnitSubscription;


        /// <summary>
        /// Editors drawn at the two ends of the scale; their values are the source of min and max,
        /// which the handlers in the constructor copy into the fields.
        /// </summary>
        DXNumericUpdown MinNUD;
        DXNumericUpdown MaxNUD;

        private DXImage _bki = null;
        private DXImage _foreImage = null;
        private float min = 0;
        private float max = 100;
        /// <summary>
        /// Value is the eased needle position, written by the smoothing thread and read by OnPaint;
        /// ExactValue is the latest reading set by FeedData, the target that Value moves toward.
        /// </summary>
        private float Value = 0;
        private float ExactValue = 0;
        /// <summary>
        /// Volatile so the smoothing thread sees the flag set by NotifyWidgetRemoved and leaves its
        /// loop.
        /// </summary>
        private volatile bool widgetRemoved = false;
        private LoggerTerminalQuantity _q;
        /// <summary>
        /// Assigning a quantity deactivates the previous one and then attaches the new one (label,
        /// external UI, activation); assigning null detaches everything and resets the label and
        /// both range editors.
        /// </summary>
        private LoggerTerminalQuantity Quantity
        {
            get
            {
                return _q;
            }
            set
            {
                if (value != null)
                {
                    // The old quantity is deactivated before _q is replaced, because after the
                    // next line only the new quantity is reachable.
                    _q?.DeactivateFor(this);
                    _q = value;
                    value.OnRemovedFromHW += OnQuantityRemovedFromHW;

                    QuantityTitleSubscription = value.OnPropertyChanged.Subscribe(QuantityTitleSubscription, "title", a=> nameL.VisualStates.SetText(value.TitleWithUnit));
                    QuantityUnitSubscription = value.OnPropertyChanged.Subscribe(QuantityUnitSubscription, "unit", a => nameL.VisualStates.SetText(value.TitleWithUnit)).RequestInvoke("", "");
                    // Quantity already returns the new value here because _q was assigned above.
                    UIExtension?.SetWidgetProp(this, "title", Quantity.ShortTitleWithUnit);
                    UIExtension?.SetSourceQuantity(this, value, "main");
                    _q?.ActivateFor(this);
                }
                else
                {
                    QuantityTitleSubscription?.Cancel();
                    QuantityUnitSubscription?.Cancel();

                    UIExtension?.SetWidgetProp(this, "title", "None");
                    UIExtension?.RemoveSourceQuantity(this, _q, "main");
                    nameL.VisualStates.SetText("Drop a Quantity");
                    MinNUD.Value = 0;
                    MaxNUD.Value = 0;
                    _q?.DeactivateFor(this);
                }
                // Runs on both branches; on the null branch this is what clears _q, after the old
                // quantity has been detached.
                _q = value;
            }
        }

        /// <summary>
        /// The first read loads both the dial face and the needle-ring image, so _foreImage is set
        /// only once BackgroundImage has been read; the constructor's NotifyUserResized call does
        /// that before any paint.
        /// </summary>
        public DXImage BackgroundImage
        {
            get
            {
                if (_bki == null)
                {
                    _bki = SharedResources.GetDXImage("simple_gauge");
                    _foreImage = SharedResources.GetDXImage("simple_gauge_needlering");
                }
                return _bki;
            }
            set
            {
                _bki = value;
            }
        }

        public bool IgnoreStateChanges { get; set; } = false;
        public event EventHandler OnStateChanged;
        public UIExtension UIExtension { get; set; }
        public WidgetClass ClassID => WidgetClass.AnalogGauge;

        /// <summary>
        /// Indexes kept for the external UI; they hold 1000 until the two Save methods or
        /// ResumeSession set them.
        /// </summary>
        public int UIExtensionSharedQuantityStackUserIndex { get; set; } = 1000;
        public int UIExtensionOutputQuantityUserIndex { get; set; } = 1000;

        RectangularPatch nameL;
        PhysLoggerHW HW;
        DXFont font;
        DropZone qDropZone;
        public AnalogGauge(string name, SharedResources themedResources, PhysLoggerHW hw, float left, float top, float width, float height) : base(name, themedResources, new VisualState(left, top, width, height))
        {
            PhysLoggerAction.CreateWidget.Register(SharedResources, ClassID, Left, Top, Width, Height);

            HW = hw;
            nameL = (RectangularPatch)AddDXControl(new RectangularPatch("name L", SharedResources, new VisualState() { Text = new DXString(SharedResources, "Drop a Quantity") }));
            // The drop zone spans the full widget bounds.
            qDropZone = AddDropZone("drop q", new RectangleF(0, 0, Width, Height), qDropZone);
            qDropZone.VisualStates.SetRadius(-1);

            qDropZone.OnCheckPackageForAdvertisementRequest += (s, e) =>
            {
                // Only quantity visuals are accepted; any other dragged control gets no Accept
                // response.
                if (e.Control is Controls.Quantity.QuantityVisual) e.Response = DropResult.Accept;
            };
            // Hovering assigns the candidate quantity as a preview. Cancelling restores the
            // quantity shown before.
            LoggerTerminalQuantity beforePreview = null;
            qDropZone.OnDropPreviewRequested += (s, e) => { beforePreview = Quantity; Quantity = ((Controls.Quantity.QuantityVisual)e.Control).Quantity; };
            qDropZone.OnDropPreviewCancel += (s, e) => { Quantity = beforePreview; };
            qDropZone.OnPackageDropped += (s, e) =>
            {
                // Setting beforePreview as well makes the dropped quantity the one restored if a
                // later preview is cancelled.
                Quantity = beforePreview = ((Controls.Quantity.QuantityVisual)e.Control).Quantity;
            };

            // Both editors accept -10000 to 10000 with no decimals; they start at 0 and 10.
            MinNUD = new DXNumericUpdown("min NUD", SharedResources, new VisualState() { Text = new DXString(SharedResources, min.ToString(), 16) })
            {
                Value = 0,
                Format = "F0",
                Maximum = 10000,
                Minimum = -10000,
            };
            MaxNUD = new DXNumericUpdown("max NUD", SharedResources, new VisualState() { Text = new DXString(SharedResources, max.ToString(), 16) })
            {
                Value = 10,
                Format = "F0",
                Maximum = 10000,
                Minimum = -10000,
            };



            // The fields take the editors' starting values, so a new gauge shows 0 to 10 rather
            // than the 0 to 100 field defaults.
            min = MinNUD.Value;
            max = MaxNUD.Value;
            MinNUD.OnValueChanged += (s, e) =>
            {
                // Keeps min ≤ max by dragging the other editor along: raising min to 15 while max
                // is 10 sets MaxNUD to 15 as well.
                if (MinNUD.Value > MaxNUD.Value) MaxNUD.Value = MinNUD.Value;
                min = MinNUD.Value;
                UIExtension?.SetWidgetProp(this,"min", min.ToString());
            };
            MaxNUD.OnValueChanged += (s, e) =>
            {
                // Mirror of the rule above: lowering max below min pulls MinNUD down to the same
                // value.
                if (MinNUD.Value > MaxNUD.Value) MinNUD.Value = MaxNUD.Value;
                max = MaxNUD.Value;
                UIExtension?.SetWidgetProp(this, "max", max.ToString());

            };

            AddDXControl(MinNUD);
            AddDXControl(MaxNUD);

            qDropZone.Anchor = AnchorStyles.All;
            // Runs once here so the label and editors are placed, and both images loaded, before
            // the first paint.
            NotifyUserResized();
            // The smoothing thread runs until widgetRemoved is set; IsBackground keeps it from
            // holding the process open on exit.
            new Thread(() =>
            {
                while (!widgetRemoved)
                {
                    // Exponential smoothing every 30 ms moves the needle 30% of the remaining gap.
                    // Example: from 0 toward 100 it reads 30, 51, 65.7 and passes 95 after about
                    // nine ticks (~270 ms). This loop exits once the widget is removed.
                    Value = ExactValue * 0.3f + Value * (1 - 0.3f);
                    Thread.Sleep(30);
                }
            }) { IsBackground = true }.Start();
        }
        /// <summary>
        /// Formats scale labels through the shared number formatter.
        /// </summary>
        private string round(float v) => SharedResources.FormatNumber(v);

        public override void OnPaint(HybridGraphics hyg, StringBuilder debugS)
        {
            // The dial is a square whose side is the shorter widget dimension; for example, 300 ×
            // 200 gives a 200-pixel dial.
            int SizeA = (int)Math.Min(Width, Height);
            // Rescaling runs only when the cached face width differs from that side; both images
            // are rebuilt from the shared originals, not from the already scaled copies.
            if (BackgroundImage.Width != SizeA)
            {

                // The same ratio scales the needle ring, keeping it in proportion to the face; for
                // example, a 400-pixel original and a 200-pixel dial give 0.5.
                float ratio = SizeA / (float)SharedResources.GetDXImage("simple_gauge").Width;

                Bitmap2 BitTemp = new Bitmap2(SharedResources.GetDXImage("simple_gauge").Image);
                // Skips the rebuild when the scaled image would be zero pixels wide or high.
                if ((int)(BitTemp.Width * ratio) > 0 && (int)(BitTemp.Height * ratio) > 0)
                {
                    Bitmap2 b = new Bitmap2(SizeA, SizeA);
                    System.Drawing.Graphics.FromImage(b).DrawImage(BitTemp, 0, 0, b.Width, b.Height);
                    BackgroundImage.Dispose();
                    BackgroundImage = DXImage.FromImage(b);
                }

                BitTemp = new Bitmap2(SharedResources.GetDXImage("simple_gauge_needlering").Image);
                if ((int)(BitTemp.Width * ratio) > 0 && (int)(BitTemp.Height * ratio) > 0)
                {
                    Bitmap2 b = new Bitmap2((int)(BitTemp.Width * ratio), (int)(BitTemp.Height * ratio));
                    System.Drawing.Graphics.FromImage(b).DrawImage(BitTemp, 0, 0, b.Width, b.Height);
                    _foreImage.Dispose();
                    _foreImage = DXImage.FromImage(b);
                }

                // Moves the label and editors to fit the new dial size.
                NotifyUserResized();

            }
            int Size = BackgroundImage.Height;
            // Top-left corner that centres the dial in the widget; the centre point itself is
            // CenterBigX/Y below.
            float centerX = Width / 2f - BackgroundImage.Width / 2;
            float centerY = Height / 2f - BackgroundImage.Height / 2;
            hyg.DrawImage(BackgroundImage, CurrentVisualState.Opacity, centerX, centerY);
            float CenterBigX = centerX + Size / 2;
            float CenterBigY = centerY + Size / 2;
            float FontLength = Size * 0.05f;
            // The scale sweeps 270°, from 135° (lower left, since screen y grows downward) to 45°
            // (lower right).
            float TotalAngle = (float)((3 * Math.PI) / 2);

            // Eleven major steps with ten sub-steps each, but only the major one at i = 10, give
            // 101 ticks; value runs from 0.0 to 10.0 in tenths.
            for (int i = 0; i <= 10; i++)
            {
                for (int j = 0; j < (i == 10 ? 1 : 10); j++)
                {
                    float value = (i + j / 10.0f);
                    float sizeBArc = Size * 0.6f / 2f;
                    float angle = (float)(TotalAngle * value / 10f + 3 * Math.PI / 4);
                    float X1 = CenterBigX + sizeBArc * (float)Math.Cos(angle);
                    float Y1 = CenterBigY + sizeBArc * (float)Math.Sin(angle);
                    // Tick length outward from the arc: full FontLength at major ticks, 0.7 of it
                    // at the half step (j = 5) and 0.4 otherwise.
                    float X2 = CenterBigX + (sizeBArc + (FontLength * (j == 0 ? 1 : j == 5 ? 0.7f : 0.4f))) * (float)Math.Cos(angle);
                    float Y2 = CenterBigY + (sizeBArc + (FontLength * (j == 0 ? 1 : j == 5 ? 0.7f : 0.4f))) * (float)Math.Sin(angle);
                    // The label for major tick i interpolates the range linearly; for example, min
                    // 0, max 10 and i = 3 give 3.
                    DXString dxs = new DXString(SharedResources, "") { Text = round(min + (max - min) * i / 10f), DXFont = font };
                    RectangleF sizeDXS = hyg.MeasureString(dxs);
                    float w = sizeDXS.Width;
                    float h = sizeDXS.Height;
                    // Angular offset of half the label width at its radius, so the rotated text is
                    // centred on the tick instead of starting at it.
                    float rotate = (w / 2) / (sizeBArc + FontLength + h / 2);
                    float X3 = CenterBigX + (sizeBArc + Size * 0.06f + h) * (float)Math.Cos(angle - rotate);
                    float Y3 = CenterBigY + (sizeBArc + Size * 0.06f + h) * (float)Math.Sin(angle - rotate);
                    hyg.DrawLine(new Pen(Brushes.Black, FontLength * ((value == i) ? 0.25f : 0.1f)), X1, Y1, X2, Y2);
                    // Only interior major ticks get labels; the ends at i = 0 and 10 are shown by
                    // the min and max editors placed in NotifyUserResized.
                    if (value == i && 0 != i && i != 10) hyg.DrawString(dxs, X3, Y3, angle * 180 / (float)Math.PI + 90);
                }
            }
            float bigRadius = Size * 0.8f / 2f;
            float smallRadius = Size * 0.3f / 2f;
            float anglePoints = (float).3;
            // The needle uses the smoothed value clamped to the range, so readings outside it pin
            // the needle to an end.
            float drawnValue = Value;
            if (drawnValue < min) drawnValue = min;
            if (drawnValue > max) drawnValue = max;
            // Fraction of the range times the 270° sweep, or 0 when max ≤ min. Example: min 0, max
            // 10 and Value 5 give 3π/4; adding the start of -5π/4 (the same direction as 3π/4)
            // yields -π/2, straight up.
            double arrowAngle = (max > min) ? ((drawnValue - min) / (max - min)) * 3 * (Math.PI) / 2 : 0;
            float angleFinalOfArc = (float)(-(Math.PI) - Math.PI / 4 + arrowAngle);
            float length = bigRadius * anglePoints;
            // The needle is filled with shrinking closed triangles: each step pulls the tip inward
            // by i / tan(0.3) and moves the two base points, on the side opposite the tip, inward
            // by i, for about 30% of bigRadius steps.
            for (int i = 1; i < length; i++)
            {
                float effectiveAngle = anglePoints - (i / (float)smallRadius);
                PointF[] points = new PointF[]{
                    new PointF(CenterBigX + (bigRadius - i / (float)Math.Tan(anglePoints)) * (float)Math.Cos(angleFinalOfArc), CenterBigY + (bigRadius - i / (float)Math.Tan(anglePoints)) * (float)Math.Sin(angleFinalOfArc)),
                    new PointF(CenterBigX + (smallRadius - i) * (float)Math.Cos(angleFinalOfArc + Math.PI + effectiveAngle / 2), CenterBigY +  (smallRadius - i) * (float)Math.Sin(angleFinalOfArc + Math.PI + effectiveAngle / 2)),
                    new PointF(CenterBigX + (smallRadius - i) * (float)Math.Cos(angleFinalOfArc + Math.PI - effectiveAngle / 2), CenterBigY +  (smallRadius - i) * (float)Math.Sin(angleFinalOfArc + Math.PI - effectiveAngle / 2)),
                    new PointF()
                };
                // Repeating the first point closes the outline.
                points[3] = points[0];
                hyg.DrawLines(new Pen(Brushes.Black, 1), points);
            }

            // The needle ring is drawn last so it covers the base of the needle.
            hyg.DrawImage(_foreImage, CurrentVisualState.Opacity, Width / 2f - _foreImage.Width / 2, Height / 2f - _foreImage.Height / 2);

        }

        /// <summary>
        /// Sizes pass only when strictly between 130 and 1000 wide and strictly between 50 and 600
        /// high.
        /// </summary>
        public bool IsWidthValid(float v)
        {
            return v > 130 && v < 1000;
        }
        public bool IsHeightValid(float v)
        {
            return v > 50 && v < 600;
        }
        /// <summary>
        /// Lays out the child controls from the current dial size: the title label sits below the
        /// centre, and the min and max editors sit just past the ticks at the two ends of the
        /// sweep.
        /// </summary>
        public void NotifyUserResized()
        {


            int Size = BackgroundImage.Height;
            float centerX = Width / 2f - BackgroundImage.Width / 2;
            float centerY = Height / 2f - BackgroundImage.Height / 2;
            // The label is half the dial wide, starts 70% of the way down the dial and is centred
            // horizontally.
            nameL.VisualStates.SetSize(Size * 0.5f, Height * 0.1f);
            nameL.VisualStates.SetLocation(centerX + Size * 0.25f, centerY + Size * 0.7f);
            nameL.VisualStates.SetText(Size * 0.06f);

            // Font size is 6% of the dial; the family is kept from the previous font, or Arial on
            // the first call.
            font = SharedResources.GetSharedFont((int)(Size * 0.06f), font == null ? "ARIAL" : font.FontFamily);
            float TotalAngle = (float)((3 * Math.PI) / 2);
            float CenterBigX = centerX + Size / 2;
            float CenterBigY = centerY + Size / 2;
            float sizeBArc = Size * 0.6f / 2f;
            float FontLength = Size * 0.05f;
            // Steps only through 0 and 10, the start and end of the scale, one pass per editor.
            for (int i = 0; i <= 10; i += 10)
            {
                var Nud = MinNUD;
                if (i == 10) Nud = MaxNUD;
                float value = (i);
                float angle = (float)(TotalAngle * value / 10f + 3 * Math.PI / 4);
                DXString dxs = new DXString(SharedResources, "") { Text = round(i == 0 ? min : max), DXFont = font };
                RectangleF sizeDXS = HybridGraphics.DummyGraphics().MeasureString(dxs);
                // Each editor is sized from its current min or max text: twice the text width and
                // 1.5 times its height.
                Nud.VisualStates.SetHeight(sizeDXS.Height * 1.5f);
                Nud.VisualStates.SetWidth(sizeDXS.Width * 2.0f);
                Nud.VisualStates.SetText(dxs.DXFont.Height);
                // The editor centre lies on the ray of its end tick, a little beyond the tick
                // length; subtracting a quarter of the text height pulls it slightly back toward
                // the arc.
                float X3 = CenterBigX + (sizeBArc + FontLength + Nud.Height / 2f + 2.0f - sizeDXS.Height * 0.25f) * (float)Math.Cos(angle);
                float Y3 = CenterBigY + (sizeBArc + FontLength + Nud.Height / 2f + 2.0f - sizeDXS.Height * 0.25f) * (float)Math.Sin(angle);
                Nud.VisualStates.SetLeft(X3 - Nud.Width / 2);
                Nud.VisualStates.SetTop(Y3 - Nud.Height / 2);
                // Rotation in degrees derived from the end angle: the start at 135° gives 45 and
                // the end at 405° gives -225.
                Nud.VisualStates.SetRotation(180 - angle * 180 / (float)Math.PI);

            }
        }


        public DXControl AsDXControl()
        {
            return this;
        }

        /// <summary>
        /// Called for each data sample; it only records the target, while the smoothing thread
        /// moves the needle and OnPaint draws it.
        /// </summary>
        public void FeedData(uint dataID)
        {
            if (Quantity == null) return;

            float v = Quantity.getValue();
            // When the reading equals the current smoothed position, ExactValue is left as it was.
            if (Value == v) return;
            ExactValue = v;
        }

        public void NotifyTimeStopped()
        {
            
        }

        public void NotifyWidgetRemoved()
        {
            // Stops the smoothing loop; clearing Quantity then cancels the subscriptions and
            // removes the external UI source.
            widgetRemoved = true;
            Quantity = null;
        }

        public void SaveSharedUIQStackUserID(int uIExtensionUserIndex)
        {
            UIExtensionSharedQuantityStackUserIndex = uIExtensionUserIndex;
        }
        public int GetSharedUIQStackSaveID()
        {
            return UIExtensionSharedQuantityStackUserIndex;
        }

        public void SaveOutputQuantittiesUserID(int uIExtensionUserIndex)
        {
            UIExtensionOutputQuantityUserIndex = uIExtensionUserIndex;
        }

        public int GetOutputQuantitiesSaveID()
        {
            return UIExtensionOutputQuantityUserIndex;
        }

        /// <summary>
        /// All values are stored as strings; a q index of -1 means no quantity was attached.
        /// </summary>
        public void SaveSession(Wizard.DataSaver ds)
        {
            ds.Args["UIExtensionSharedQuantitiesUserIndex"] = UIExtensionSharedQuantityStackUserIndex.ToString();
            ds.Args["UIExtensionOutputQuantitiesUserIndex"] = UIExtensionOutputQuantityUserIndex.ToString();
            ds.Args["min"] = min.ToString();
            ds.Args["max"] = max.ToString();
            ds.Args["q index"] = (Quantity == null) ? "-1" : Quantity.QIndex.ToString();
            ds.Args["title"] = (string)nameL.VisualStates.CurrentVisualState.Text.UniversalText;
        }

        public void ResumeSession(Wizard.DataSaver ds)
        {
            // Reads the keys written by SaveSession; the Parse calls throw if a stored value is
            // not a number.
            UIExtensionSharedQuantityStackUserIndex = int.Parse(ds.Args["UIExtensionSharedQuantitiesUserIndex"]);
            UIExtensionOutputQuantityUserIndex = int.Parse(ds.Args["UIExtensionOutputQuantitiesUserIndex"]);
            // Min is set before max, so a saved min above the current max first pulls max up, and
            // then the saved max is applied.
            MinNUD.Value = float.Parse(ds.Args["min"]);
            MaxNUD.Value = float.Parse(ds.Args["max"]);
            int qIndex = int.Parse(ds.Args["q index"]);
            if (qIndex >= 0) Quantity = HW.quantities.Qs[qIndex];
            // The saved title is applied last, so it is what the label shows when ResumeSession
            // returns.
            nameL.VisualStates.SetText(ds.Args["title"]);
        }
        public event EventHandler RequestToRemoveTheWidget;

        /// <summary>
        /// Stores the extension and sends it the current range at once; the title and source are
        /// sent by the Quantity setter.
        /// </summary>
        public void AttachToExternalUI(UIExtension uiExtension)
        {
            UIExtension = uiExtension;
            UIExtension?.SetWidgetProp(this, "min", min.ToString());
            UIExtension?.SetWidgetProp(this, "max", max.ToString());
        }

        public void AddedToPage(WidgetHolder widgetHolder, bool forceDontAddToExtension)
        {
            
        }

        public void OnQuantityRemovedFromHW(LoggerTerminalQuantity q)
        {
            // Only the gauge's own quantity is cleared; removal of any other quantity is ignored.
            if (q == Quantity)
            {
                Quantity = null;
                nameL.VisualStates.SetText("Drop a Quantity");
            }
        }

        public void OnDeviceRemovedFromHW(PhysInstrumentDevice d)
        {
            
        }

    }
}
