/*
 * Manages a stepper motor quantity that owns two child quantities, speed and displacement. The
 * constructor defers all wiring to the manager's OnAddedToHW event. There it finds the children
 * among the managed quantities by class ID and sets their titles, units and output flags. It also
 * routes editor requests from the manager and from both children into this generator.
 * MakeEditorBasic builds one panel for the manager's title, working mode and power switch, plus a
 * tabbed section for the two children. Speed and Displacement stay null until that event has
 * fired, so the editor can only be built afterwards.
 */
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath;
using JalnoNor.PhysLoggerMath.Quantity;
using System.Linq;
using Orientation = System.Windows.Forms.Orientation;

namespace JalnoNor.Controls.Quantity
{
    public class StepperMotorVisualGenerator : QuantityVisualGenerator
    {
        LoggerTerminalQuantity Manager => Quantity;

        /// <summary>
        /// Assigned only inside the OnAddedToHW handler. The handler dereferences both at once, so
        /// it assumes each class ID is among the managed quantities.
        /// </summary>
        LoggerTerminalQuantity Speed;
        LoggerTerminalQuantity Displacement;

        public StepperMotorVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity manager) : base(themedResources, manager)
        {
            manager.OnAddedToHW += (s, e) =>
            {
                LoggerTerminalQuantity[] lts = Manager.GetManagedQuantities();
                Speed = lts.ToList().Find(qq => qq.ClassID == ClassIDs.Defined.StepperMotorSpeedQuantity);
                Displacement = lts.ToList().Find(qq => qq.ClassID == ClassIDs.Defined.StepperMotorDisplacementQuantity);

                Speed.Title = MultilingualText.Parse(SharedResources, "Speed");
                Speed.Unit = UnitCollection.Create(UnitCollection.UnitTypesEnum.Aangular_speed);

                Displacement.Title = MultilingualText.Parse(SharedResources, "Displacement");
                Displacement.Unit = UnitCollection.Create(UnitCollection.UnitTypesEnum.Angle);

                // The manager's editor request goes to MakeEditorBasic, while the children below
                // call MakeEditor instead.
                Manager.Visual.OnRequestToGetEditor += (() => MakeEditorBasic());
                // The manager itself holds no value; the two children are the outputs that carry
                // values.
                Manager.CanHaveValue = false;

                // A title that is already set is kept; the default is filled in only when the
                // active string is null or empty.
                if (string.IsNullOrEmpty(Manager.Title.ActiveString)) Manager.Title = MultilingualText.Parse(SharedResources, "Telmelix SMC");
                Manager.Symbol = "smc";

                Speed.Visual.OnRequestToGetEditor += (() => MakeEditor());
                Speed.CanHaveValue = true;
                Speed.IsOutput = true;
                // Replaces the unit set earlier in this handler with one that carries the "°/s"
                // symbol, and this later assignment is the one that remains. Displacement gets "°"
                // in the same way below.
                Speed.Unit = UnitCollection.Create(UnitCollection.UnitTypesEnum.Aangular_speed, "°/s");

                Displacement.Visual.OnRequestToGetEditor += (() => MakeEditor());
                Displacement.CanHaveValue = true;
                Displacement.IsOutput = true;
                Displacement.Unit = UnitCollection.Create(UnitCollection.UnitTypesEnum.Angle, "°");
            };
        }

        public override QuantityVisual MakeEditorBasic()
        {
            QuantityVisual q = QuantityVisual.BeginEditor(SharedResources, Quantity, 650f, 575f);
            q.AddTitle("Telmelix SMC");

            q.AddPropertyEditField(Manager, "Displacement ", "title", false);
            // Whenever the manager's title changes, its "label" property is rewritten from
            // TitleForUI so the two stay in step. The subscription is added each time this editor
            // is built.
            Manager.OnPropertyChanged.Subscribe(null, "title", (PropertyChangeAction pe) =>
            {
                Manager.setPropertyValue("label", Manager.TitleForUI);
            });

            DXSelectionListBox selectMode = (DXSelectionListBox)q.AddOptionsListField("Working mode", 100, false);
            // Each option starts selected only when the stored "mode" equals "disp" or "speed", so
            // with any other value neither is preselected.
            DXListBoxItem modeDisplacement = selectMode.AddItem("Displacement", null, Manager.getPropertyValue("mode") == "disp");
            DXListBoxItem modeSpeed = selectMode.AddItem("Speed", null, Manager.getPropertyValue("mode") == "speed");

            q.AddBooleanPropertyEditField(Manager, "Power", "power", "0", "1", "Click to Enable", "Click to Disable");

            modeDisplacement.OnSelected += (s, e) =>
            {
                Manager.setPropertyValue("mode", "disp");
                // On switching to displacement, Speed is set to 10 only when its value is 0 and
                // slot 0 has no source. A speed that is already set or wired to a source is kept.
                if (Speed.getValue() == 0 && Speed.GetDependencyType(0) == LoggerTerminalQuantity.DependencyType.Null) Speed.setValue(10);
            };
            modeSpeed.OnSelected += (s, e) =>
            {
                Manager.setPropertyValue("mode", "speed");
            };

            q.BeginTabbedSection(Orientation.Horizontal);
            q.AddSectionHeading("Speed");

            q.AddPropertyEditField(Speed, "Symbol", "symbol", false);
            q.AddUnitEditField(Speed);
            q.AddDependencyEditField(Speed, "Source", 0, true);

            q.AddSectionHeading("Displacement");
            q.AddPropertyEditField(Displacement, "Symbol", "symbol", false);
            q.AddUnitEditField(Displacement);

            q.AddDependencyEditField(Displacement, "Source", 0, true);
            q.EndTabbedSection();

            // Each child is enabled exactly when its slot 0 has a source. The check runs on every
            // dependency change, whatever index the event reports.
            Speed.OnDependencyChanged += (ind) =>
            {
                if (Speed.GetDependencyType(0) == LoggerTerminalQuantity.DependencyType.Null) Speed.IsEnabled = false;
                else Speed.IsEnabled = true;
            };

            Displacement.OnDependencyChanged += (ind) =>
            {
                if (Displacement.GetDependencyType(0) == LoggerTerminalQuantity.DependencyType.Null) Displacement.IsEnabled = false;
                else Displacement.IsEnabled = true;
            };

            q.Fit();
            return q;
        }
    }
}
