/*
 * Shows the live reading of one dropped quantity together with the lowest and highest readings
 * seen since it was attached or last reset. The Quantity setter attaches or detaches a quantity,
 * keeps the name label in step through property subscriptions, and resets the extremes to sentinel
 * values. FeedData pulls the current value on each call and widens the extremes, and hovering or
 * clicking the min or max label resets that extreme to the latest value. A drag over the widget
 * previews a quantity before the drop completes, and session save and resume carry the quantity by
 * its index in the hardware list.
 */
using System.Text;
using System.Drawing;

using JalnoNor.Controls;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Wizard;

using SkiaSharp;

using System.Windows.Forms;
using System;
using EventHandler = System.EventHandler;

namespace JalnoNor.Widgets
{
    public class Extrema : RectangularPatch, IPhysLoggerWidget
    {
        // Main controls

        Subscription QuantityTitleSubscription;
        Subscription QuantityUnitSubscription;
        LoggerTerminalQuantity _q;

        public bool IgnoreStateChanges { get; set; } = false;

        public UIExtension UIExtension { get; set; } = null;
        /// <summary>
        /// Both user indexes start at 1000 until the external UI assigns them through the
        /// Save…UserID methods.
        /// </summary>
        public int UIExtensionSharedQuantityStackUserIndex { get; set; } = 1000;
        public int UIExtensionOutputQuantityUserIndex { get; set; } = 1000;

        RectangularPatch minL;
        RectangularPatch maxL;
        RectangularPatch valueL;
        RectangularPatch nameL;
        PhysLoggerHW HW;
        /// <summary>
        /// Last value read by FeedData, used by the reset actions so an extreme can restart from
        /// the current reading.
        /// </summary>
        float ValueCache = 0;
        float minValue = 0;
        float maxValue = 0;

        DropZone qDropZone;

        LoggerTerminalQuantity Quantity {
            get => _q;
            // Assigning the quantity that is already attached returns before any label or extreme
            // is touched, which the drop preview cancel relies on.
            set {

                if (value != null)
                {
                    if (value == _q) return;
                    _q?.DeactivateFor(this);
                    _q = value;

                    QuantityTitleSubscription = value.OnPropertyChanged.Subscribe(QuantityTitleSubscription, "title",
                        a => nameL.VisualStates.SetText(value.TitleWithUnit));

                    QuantityUnitSubscription = value.OnPropertyChanged.Subscribe(QuantityUnitSubscription, "unit",
                        a => nameL.VisualStates.SetText(value.TitleWithUnit)).RequestInvoke("", "");


                    UIExtension?.SetWidgetProp(this, "title", Quantity.ShortTitleWithUnit);
                    UIExtension?.SetSourceQuantity(this, value, "main");
                    minL.VisualStates.SetText("--");
                    maxL.VisualStates.SetText("--");
                    // The extremes start inverted (min at the largest float, max at the most
                    // negative), so the first reading replaces both. While min > max, the extremes
                    // count as holding no reading, which FeedData and the drop preview cancel both
                    // test.
                    minValue = float.MaxValue;
                    maxValue = float.MinValue;

                    value?.ActivateFor(this);
                }
                else // quantity is removed
                {
                    QuantityTitleSubscription?.Cancel();
                    QuantityUnitSubscription?.Cancel();
                    UIExtension?.SetWidgetProp(this, "title", "None");
                    UIExtension?.RemoveSourceQuantity(this, _q, "main");
                    nameL.VisualStates.SetText("Drop a Quantity");
                    minL.VisualStates.SetText("min");
                    maxL.VisualStates.SetText("max");
                    _q?.DeactivateFor(this);
                }
                // On the removal path this event fires before _q is cleared, so a handler reading
                // Quantity still sees the old quantity.
                OnStateChanged?.Invoke(this, new EventArgs());
                _q = value;
            }
        }

        public event EventHandler OnStateChanged;
        public event EventHandler RequestToRemoveTheWidget;
        public WidgetClass ClassID => WidgetClass.Extrema;
        public Extrema(string name, SharedResources themedResources, PhysLoggerHW hw, float left, float top, float width, float height) : 
            base(name, themedResources, new JalnoNor.Graphics.VisualState(left, top, width, height, 1)) // call base's constructor
        {
            // Registers the creation of this widget with its class, position and size.
            PhysLoggerAction.CreateWidget.Register(SharedResources, ClassID, Left, Top, Width, Height);
            this.HW = hw;
            valueL = (RectangularPatch) AddDXControl(new RectangularPatch("current value label", SharedResources, new VisualState() { Left = 0, Top = 0, Width = Width, Height = Height * 0.8f, Text = new DXString(SharedResources, "0",(int) ((float)Height * 0.8f)) }) { Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top });
            nameL = (RectangularPatch) AddDXControl(new RectangularPatch("name L", SharedResources, new VisualState() { 
                Text = new DXString(SharedResources, "Drop a Quantity", 10), 
                Radius = 5
            }));
            minL = (RectangularPatch) AddDXControl(new RectangularPatch("min value label", SharedResources, new VisualState() { 
                Text = new DXString(SharedResources, "0", 10), 
                Radius = 5
            }));
            maxL = (RectangularPatch) AddDXControl(new RectangularPatch("max value label", SharedResources, new VisualState() { 
                Text = new DXString(SharedResources, "0",(int) ((float)Height * 0.18f)), 
                Radius = 5
            }));

            // While the pointer is over a min or max label it reads "Reset". Leaving restores the
            // formatted extreme, and a click sets that extreme to the current value.
            minL.OnMouseEnter += (s, e) =>
            {
                minL.VisualStates.SetText("Reset");

            };

            maxL.OnMouseEnter += (s, e) =>
            {
                maxL.VisualStates.SetText("Reset");

            };
            minL.OnMouseLeave += (s, e) => minL.VisualStates.SetText(round(minValue));
            maxL.OnMouseLeave += (s, e) => maxL.VisualStates.SetText(round(maxValue));

            minL.VisualStates.SetupMouseHover(VisualPresets.EnlargeWithBorder);
            minL.VisualStates.SetupMouseClick(VisualPresets.EnlargeWithBorder);
            maxL.VisualStates.SetupMouseHover(VisualPresets.EnlargeWithBorder);
            maxL.VisualStates.SetupMouseClick(VisualPresets.EnlargeWithBorder);

            minL.OnClick += (s, e) =>
            {
                minValue = ValueCache;
                minL.VisualStates.SetText(round(minValue));
            };
            maxL.OnClick += (s, e) =>
            {
                maxValue = ValueCache;
                maxL.VisualStates.SetText(round(maxValue));
            };


            // The drop zone covers the whole widget and only accepts packages whose control is a
            // QuantityVisual.
            qDropZone = AddDropZone("q drop" , new System.Drawing.RectangleF(0, 0, Width, Height), qDropZone);
            qDropZone.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;

            qDropZone.OnCheckPackageForAdvertisementRequest += (s, e) =>
            {
                if (e.Control is Controls.Quantity.QuantityVisual) e.Response = DropResult.Accept;
            };
            // A drag hovering over the zone already attaches the quantity as a preview. A
            // cancelled drag puts back the earlier quantity with its extremes, and a completed
            // drop sets it for good.
            LoggerTerminalQuantity beforePreview = null;
            // These locals are captured by all three drop handlers, so the preview handler's
            // snapshot is what the cancel and drop handlers later see.
            float minBeforePreview = 0, maxBeforePreview = 0;
            qDropZone.OnDropPreviewRequested += (s, e) =>
            {
                beforePreview = this.Quantity;
                minBeforePreview = minValue;
                maxBeforePreview = maxValue;
                this.Quantity = ( (Controls.Quantity.QuantityVisual) e.Control).Quantity;
            };
            qDropZone.OnDropPreviewCancel += (s, e) =>
            {
                // This must be computed before the assignment below, because switching quantity
                // resets the extremes. Restoring needs a real change, an earlier quantity, and
                // saved extremes that held a reading (min <= max).
                bool restoreExtremes = this.Quantity != beforePreview && beforePreview != null && minBeforePreview <= maxBeforePreview;
                this.Quantity = beforePreview;
                if (!restoreExtremes) return;
                minValue = minBeforePreview;
                maxValue = maxBeforePreview;
                minL.VisualStates.SetText(round(minValue));
                maxL.VisualStates.SetText(round(maxValue));
            };
            qDropZone.OnPackageDropped += (s, e) =>
            {
                // Updating beforePreview here makes the dropped quantity the one kept. If the
                // preview already attached it, the setter returns early and the extremes gathered
                // during the preview stay.
                this.Quantity = beforePreview = ((Controls.Quantity.QuantityVisual)e.Control).Quantity;
            };

            // Applies the initial layout to the child labels created above.
            NotifyUserResized();
        }

        /// <summary>
        /// Collapses both extremes onto the latest reading, e.g. with ValueCache 3.2 both labels
        /// show the formatted 3.2.
        /// </summary>
        public void ResetMinMax()
        {
            minValue = ValueCache;
            maxValue = ValueCache;

            minL.VisualStates.SetText(round(minValue));
            maxL.VisualStates.SetText(round(maxValue));
        }

        string round(float v)//rounds the text
        {
            return SharedResources.FormatNumber(v);
        }

        public override void AfterPaint(HybridGraphics hyg, StringBuilder debugS)
        {
            //draw a line under value
            base.AfterPaint(hyg, debugS);
            // The grey separator runs from 30% to 70% of the width at 70% of the height, the lower
            // edge of the value label's band.
            hyg.DrawLine(new Pen(Brushes.Gray, 1), (float)Width * 0.3f, (float)Height * 0.7f, (float)Width * 0.7f, (float)Height * 0.7f);
        }


        public void FeedData(uint dataID)
        {
            // With no quantity attached the reading is taken as 0.
            float t;
            if (Quantity != null) t = Quantity.getValue();
            else t = 0;

            // An unchanged reading returns early once the extremes hold a value, so the labels
            // and the redraw flag are touched only when the value moves.
            if (ValueCache == t && minValue <= maxValue) return;
            ValueCache = t;

            if (ValueCache > maxValue) {
                // The label text is not overwritten while the pointer is over it, so "Reset" stays
                // visible. The mouse-leave handler shows the new extreme afterwards.
                if (!maxL.BoundsOnTopParent.Contains(MousePosition)) maxL.VisualStates.SetText(round(t));
                maxValue = t;
            }
            if (ValueCache < minValue) {
                if (!minL.BoundsOnTopParent.Contains(MousePosition)) minL.VisualStates.SetText(round(t));
                minValue = t;
            }
            valueL.VisualStates.SetText(round(t));
            NeedsToRedraw = true;
        }
        #region IPhysLoggerWidget Members
        /// <summary>
        /// Both bounds are exclusive: a width of exactly 200 or 1500 is rejected.
        /// </summary>
        public bool IsWidthValid(float v)
        {
            return v > 200 && v < 1500;
        }

        public bool IsHeightValid(float v)
        {
            return v > 150 && v < 800;
        }

        /// <summary>
        /// Layout is a set of height bands: the name takes the top 20%, the value 20%–70%, and min
        /// and max split the bottom 20% into left and right halves. The numeric SetText calls below
        /// pass values scaled to the widget height.
        /// </summary>
        public void NotifyUserResized()
        {

            nameL.VisualStates.SetSize(Width, Height * 0.2f, false);
            nameL.VisualStates.SetLocation(0, 0, true);

            valueL.VisualStates.SetSize(Width, Height * 0.5f, true);
            valueL.VisualStates.SetLocation(0, 0 + Height * 0.2f, true);

            minL.VisualStates.SetSize((float)Width / 2, Height * 0.2f, false);
            minL.VisualStates.SetLocation(0, 0 + Height * 0.8f, true);
            maxL.VisualStates.SetSize((float)Width / 2, Height * 0.2f, false);
            maxL.VisualStates.SetLocation((float)Width / 2, 0 + Height * 0.8f, true);

            nameL.VisualStates.SetText(Height * 0.18f);
            valueL.VisualStates.SetText(Height * 0.3f);
            minL.VisualStates.SetText(Height * 0.18f);
            maxL.VisualStates.SetText(Height * 0.18f);
        }

        public void NotifyTimeStopped()
        {
            //nothing needed here
        }

        public void NotifyWidgetRemoved()
        {
            // Detaches through the setter's removal path, which cancels the subscriptions and
            // notifies the external UI.
            this.Quantity = null;

        }
        #endregion

        #region CSV Saving and Loading for a running threaded session
        /// <summary>
        /// These four methods only store and return the indexes the external UI assigns, and
        /// SaveSession writes them out.
        /// </summary>
        public void SaveSharedUIQStackUserID(int uIExtensionUserIndex)
        {
            this.UIExtensionSharedQuantityStackUserIndex = uIExtensionUserIndex;
        }

        public int GetSharedUIQStackSaveID()
        {
            return UIExtensionSharedQuantityStackUserIndex;
        }

        public void SaveOutputQuantittiesUserID(int uIExtensionUserIndex)
        {
            this.UIExtensionOutputQuantityUserIndex = uIExtensionUserIndex;
        }

        public int GetOutputQuantitiesSaveID()
        {
            return UIExtensionOutputQuantityUserIndex;
        }

        public void SaveSession(DataSaver ds)
        {
            ds.Args["UIExtensionSharedQuantitiesUserIndex"] = this.UIExtensionSharedQuantityStackUserIndex.ToString();
            ds.Args["UIExtensionOutputQuantitiesUserIndex"] = this.UIExtensionOutputQuantityUserIndex.ToString();
            ds.Args["title"] = nameL.VisualStates.CurrentVisualState.Text.UniversalText;
            // "-1" marks that no quantity was attached, and ResumeSession skips reattaching for
            // any negative index.
            ds.Args["q index"] = Quantity == null ? "-1" : Quantity.QIndex.ToString();
        }

        /// <summary>
        /// The keys written by SaveSession must all be present with integer text, since int.Parse
        /// throws on a missing or malformed value.
        /// </summary>
        public void ResumeSession(DataSaver ds)
        {
            this.UIExtensionSharedQuantityStackUserIndex = int.Parse(ds.Args["UIExtensionSharedQuantitiesUserIndex"]);
            this.UIExtensionOutputQuantityUserIndex = int.Parse(ds.Args["UIExtensionOutputQuantitiesUserIndex"]);
            string t = ds.Args["q index"];
            if (int.Parse(t) >= 0) this.Quantity = HW.quantities.Qs[int.Parse(t)];
            // The title is restored after the quantity is attached, so the saved label text
            // replaces what the setter wrote.
            nameL.VisualStates.SetText(ds.Args["title"]);
        }


        public void AttachToExternalUI(UIExtension uiExtension)
        {
            UIExtension = uiExtension;
        }

        public void AddedToPage(WidgetHolder widgetHolder, bool forceDontAddToExtension)
        {
            //nothing to do here
        }

        public void OnQuantityRemovedFromHW(LoggerTerminalQuantity q)
        {
            // Only reacts when the removed quantity is the one shown here, clearing it and
            // resetting the name label.
            if (q == Quantity)
            {
                Quantity = null;
                QuantityTitleSubscription.Cancel();
                nameL.VisualStates.SetText("Drop a Quantity");
            }
        }

        public void OnDeviceRemovedFromHW(PhysInstrumentDevice d)
        {
            //nothing to do now here
        }

        #endregion
    }
}
