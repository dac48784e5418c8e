using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using JalnoNor.Controls;
using JalnoNor.Controls.Quantity;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Wizard;

namespace JalnoNor.Widgets
{
    /// <summary>
    /// Settings of an XYJoyPad: the two target quantities it drives (XSource, YSource), the
    /// stepper motor controller that follows each of them (XManager, YManager) and the gear ratio
    /// of each linear stage. A controller follows its source through the dependency 0 of its
    /// displacement quantity.
    /// </summary>
    public class XYJoyPadVisualEditor
    {
        SharedResources SharedResources;
        PhysLoggerHW HW;
        QuantityVisual editor;

        public LoggerTerminalQuantity XSource { get; set; }
        public LoggerTerminalQuantity YSource { get; set; }

        PhysInstrumentDevice xManager, yManager;

        /// <summary>
        /// Controller moving the X stage; null while none is chosen or after it was removed.
        /// </summary>
        public PhysInstrumentDevice XManager
        {
            get => xManager;
            set
            {
                release(xManager);
                xManager = value;
                link(xManager, XSource);
            }
        }

        public PhysInstrumentDevice YManager
        {
            get => yManager;
            set
            {
                release(yManager);
                yManager = value;
                link(yManager, YSource);
            }
        }

        float xGearRatio, yGearRatio;

        /// <summary>
        /// Gear ratio of the X stage; it is kept in the "{soft}gear ratio" property of XSource.
        /// </summary>
        public float XGearRatio
        {
            get => xGearRatio;
            set
            {
                xGearRatio = value;
                XSource?.setPropertyValue("{soft}gear ratio", value.ToString());
            }
        }

        public float YGearRatio
        {
            get => yGearRatio;
            set
            {
                yGearRatio = value;
                YSource?.setPropertyValue("{soft}gear ratio", value.ToString());
            }
        }

        /// <summary>
        /// A saved XYJoyPad session ("x slide" and "y slide" nodes). The next MakeEditor restores
        /// the controllers recorded there ("d index") and then forgets it.
        /// </summary>
        public DataSaver SurrogatesResumeData { get; set; }

        public XYJoyPadVisualEditor(SharedResources sharedResources, PhysLoggerHW hw, LoggerTerminalQuantity xSource, LoggerTerminalQuantity ySource)
        {
            SharedResources = sharedResources;
            HW = hw;
            XSource = xSource;
            YSource = ySource;
        }

        static LoggerTerminalQuantity displacementOf(PhysInstrumentDevice d)
        {
            return d?.Quantities?.Find(q => q.ClassID == ClassIDs.Defined.StepperMotorDisplacementQuantity);
        }

        void link(PhysInstrumentDevice manager, LoggerTerminalQuantity source)
        {
            LoggerTerminalQuantity displQ = displacementOf(manager);
            if (displQ == null || source == null) return;
            manager.TryGetManager()?.setPropertyValue("mode", "disp");
            displQ.setDependency(0, source);
            displQ.IsEnabled = true;
            displQ.ActivateFor(this);
        }

        void release(PhysInstrumentDevice manager)
        {
            displacementOf(manager)?.DeactivateFor(this);
        }

        /// <summary>
        /// Stepper motor controllers attached to the logger.
        /// </summary>
        List<PhysInstrumentDevice> controllers()
        {
            return HW.Devices.FindAll(d => displacementOf(d) != null);
        }

        void restoreManagers()
        {
            DataSaver data = SurrogatesResumeData;
            SurrogatesResumeData = null;
            DataSaver xs = data.FindNode("x slide");
            DataSaver ys = data.FindNode("y slide");
            if (xs != null && xs.Args.ContainsKey("d index"))
            {
                int i = int.Parse(xs.Args["d index"]);
                if (i >= 0 && i < HW.Devices.Count) XManager = HW.Devices[i];
            }
            if (ys != null && ys.Args.ContainsKey("d index"))
            {
                int i = int.Parse(ys.Args["d index"]);
                if (i >= 0 && i < HW.Devices.Count) YManager = HW.Devices[i];
            }
            if (xs != null && xs.Args.ContainsKey("gear ratio")) XGearRatio = float.Parse(xs.Args["gear ratio"]);
            if (ys != null && ys.Args.ContainsKey("gear ratio")) YGearRatio = float.Parse(ys.Args["gear ratio"]);
        }

        /// <summary>
        /// The settings panel: for each axis, the controller to use and the gear ratio of the
        /// stage. Pending resume data is applied first.
        /// </summary>
        public QuantityVisual MakeEditor()
        {
            if (SurrogatesResumeData != null) restoreManagers();

            editor = QuantityVisual.BeginEditor(SharedResources, XSource, 650f, 575f);
            editor.AddTitle("XY Joy Pad");
            editor.BeginTabbedSection(Orientation.Horizontal);
            addAxisSection("X", () => XManager, (d) => XManager = d, XSource, (r) => XGearRatio = r);
            addAxisSection("Y", () => YManager, (d) => YManager = d, YSource, (r) => YGearRatio = r);
            editor.EndTabbedSection();
            editor.Fit();
            return editor;
        }

        void addAxisSection(string axis, System.Func<PhysInstrumentDevice> getManager, System.Action<PhysInstrumentDevice> setManager,
            LoggerTerminalQuantity source, System.Action<float> setGearRatio)
        {
            editor.AddSectionHeading(axis + " stage");
            DXSelectionListBox list = (DXSelectionListBox)editor.AddOptionsListField("Controller", 100, false);
            DXListBoxItem none = list.AddItem("None", null, getManager() == null);
            none.OnSelected += (s, e) => setManager(null);
            foreach (PhysInstrumentDevice d in controllers())
            {
                PhysInstrumentDevice dev = d;
                string title = dev.TryGetManager()?.TitleForUI ?? "Stepper motor controller";
                DXListBoxItem item = list.AddItem(title + " (" + HW.Devices.IndexOf(dev).ToString(CultureInfo.InvariantCulture) + ")", null, dev.Is(getManager()));
                item.OnSelected += (s, e) => setManager(dev);
            }
            DXNumericUpdown ratio = editor.AddNumericPropertyEditField(source, "Gear ratio", "{soft}gear ratio", 0.01f, 1000);
            ratio.OnValueChanged += (s, e) => setGearRatio(ratio.Value);
        }
    }
}
