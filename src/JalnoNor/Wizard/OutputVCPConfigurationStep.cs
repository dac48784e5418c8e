/*
 * Sets up a PhysWatt output for a wizard step. The step class supplies back navigation and an
 * empty widget list for subclasses to override. The static ConfigurePhysWatt writes the hardware
 * settings: from the output type (voltage, current or power), the chosen channel and the desired
 * range, it sets the manager's "range" and "modeA"/"modeB" properties. It binds source to one
 * managed quantity, pins another to a constant, and disables and unbinds the rest. The channel-A
 * branches bind quantities 0 to 2, and the channel-B branches bind 3 to 5. Every handled case also
 * appends entries to the manager's Usages list, which the channel selectors later read to mark a
 * channel occupied and refuse it.
 */
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Widgets;
using System;
using System.Collections.Generic;
using System.Linq;
using static JalnoNor.Wizard.WizardQuantityConfigurationStep;

namespace JalnoNor.Wizard
{
    public class OutputVCPConfigurationStep : WizardQuantityConfigurationStep, IOutputConfigurationInfo
    {
        /// <summary>
        /// The sender becomes DefaultPreviousStep, which BackText reads for its label.
        /// </summary>
        public OutputVCPConfigurationStep(SharedResources themedResources, string name, PhysLoggerHW HW, QuantityOptions option, WizardStep sender, WizardStep measureMenu) : base(themedResources, name, HW, option)
        {
            DefaultPreviousStep = sender;
        }
        /// <summary>
        /// Returns a fresh empty list. Subclasses that own widgets override this; the
        /// constant-output step, for example, returns its slider.
        /// </summary>
        public virtual List<IPhysLoggerWidget> GetWidgets()
        {
            return new List<IPhysLoggerWidget>();
        }


        /// <summary>
        /// The back button is labelled with the name of the step it returns to, so
        /// DefaultPreviousStep must be set before this label is requested.
        /// </summary>
        public override string BackText
        {
            get => DefaultPreviousStep.Name;
        }


        /// <summary>
        /// PhysWattManager must expose at least six managed quantities, because indices up to 5 are
        /// used. Output types other than Voltage, Current and Power leave the manager untouched.
        /// DesiredRangeMin and DesiredRangeMax only matter when channel A is selected for voltage
        /// or power output.
        /// </summary>
        public static void ConfigurePhysWatt(LoggerTerminalQuantity PhysWattManager, QuantityOptions OutputType, LoggerTerminalQuantity SelectedOutputChannel, LoggerTerminalQuantity source, float DesiredRangeMin, float DesiredRangeMax, string name)
        {
            if (OutputType == QuantityOptions.Voltage)
            {
                // Channel A is recognised by reference equality with managed quantity 0. Any other
                // channel, including B, takes the else branch that drives quantities 3 to 5.
                if (SelectedOutputChannel == PhysWattManager.GetManagedQuantities()[0])
                {
                    // The configured name is recorded first, so it counts towards the Usages.Count
                    // checks made by the channel-selection step.
                    PhysWattManager.Usages.Add(name);

                    // A negative minimum wins over the high-range test: for example, min -5 with
                    // max 20 selects "ac" here, not "dr".
                    if (DesiredRangeMin < 0) // define dual range
                    {
                        // This extra entry's first line is "PhysWatt B", which is exactly what the
                        // channel selector matches, so channel B shows as occupied. Together with
                        // the name entry it brings Usages to at least two, which blocks any
                        // further channel selection.
                        PhysWattManager.Usages.Add("PhysWatt B\nDisabled for Channel A");

                        // Both channel modes are set because this range ties up channel B as well;
                        // quantities 3 to 5 are disabled and unbound below.
                        PhysWattManager.setPropertyValue("range", "ac");
                        PhysWattManager.setPropertyValue("modeA", "cvcc");
                        PhysWattManager.setPropertyValue("modeB", "cvcc");

                        // Quantity 0 is bound to source and quantity 1 to the constant 3.5 through
                        // setDependency, and quantity 2 is switched off.
                        PhysWattManager.GetManagedQuantities()[0].setDependency(0, source);
                        PhysWattManager.GetManagedQuantities()[0].IsEnabled = true;
                        PhysWattManager.GetManagedQuantities()[1].setDependency(0, 3.5f);
                        PhysWattManager.GetManagedQuantities()[1].IsEnabled = true;

                        PhysWattManager.GetManagedQuantities()[2].IsEnabled = false;
                        PhysWattManager.GetManagedQuantities()[2].RemoveGenPurposeDependency();
                        PhysWattManager.GetManagedQuantities()[3].IsEnabled = false;
                        PhysWattManager.GetManagedQuantities()[3].RemoveGenPurposeDependency();
                        PhysWattManager.GetManagedQuantities()[4].IsEnabled = false;
                        PhysWattManager.GetManagedQuantities()[4].RemoveGenPurposeDependency();
                        PhysWattManager.GetManagedQuantities()[5].IsEnabled = false;
                        PhysWattManager.GetManagedQuantities()[5].RemoveGenPurposeDependency();
                    }
                    else if (DesiredRangeMax > 10) // define high voltage range
                    {
                        PhysWattManager.Usages.Add("PhysWatt B\nDisabled for Channel A");

                        // Same quantity layout as the dual branch; only the "range" value differs.
                        PhysWattManager.setPropertyValue("range", "dr");
                        PhysWattManager.setPropertyValue("modeA", "cvcc");
                        PhysWattManager.setPropertyValue("modeB", "cvcc");

                        PhysWattManager.GetManagedQuantities()[0].setDependency(0, source);
                        PhysWattManager.GetManagedQuantities()[0].IsEnabled = true;
                        PhysWattManager.GetManagedQuantities()[1].setDependency(0, 3.5f);
                        PhysWattManager.GetManagedQuantities()[1].IsEnabled = true;

                        PhysWattManager.GetManagedQuantities()[2].IsEnabled = false;
                        PhysWattManager.GetManagedQuantities()[2].RemoveGenPurposeDependency();
                        PhysWattManager.GetManagedQuantities()[3].IsEnabled = false;
                        PhysWattManager.GetManagedQuantities()[3].RemoveGenPurposeDependency();
                        PhysWattManager.GetManagedQuantities()[4].IsEnabled = false;
                        PhysWattManager.GetManagedQuantities()[4].RemoveGenPurposeDependency();
                        PhysWattManager.GetManagedQuantities()[5].IsEnabled = false;
                        PhysWattManager.GetManagedQuantities()[5].RemoveGenPurposeDependency();
                    }
                    else // define standard voltage range
                    {
                        // Only channel A is touched here. modeB, quantities 3 to 5 and any
                        // channel-B entries in Usages keep whatever another configuration left, so
                        // channel B stays free for a second output.
                        PhysWattManager.setPropertyValue("range", "ind");
                        PhysWattManager.setPropertyValue("modeA", "cvcc");

                        PhysWattManager.GetManagedQuantities()[0].setDependency(0, source);
                        PhysWattManager.GetManagedQuantities()[0].IsEnabled = true;
                        PhysWattManager.GetManagedQuantities()[1].setDependency(0, 3.5f);
                        PhysWattManager.GetManagedQuantities()[1].IsEnabled = true;

                        PhysWattManager.GetManagedQuantities()[2].IsEnabled = false;
                        PhysWattManager.GetManagedQuantities()[2].RemoveGenPurposeDependency();
                    }
                }
                else
                {
                    // Channel B ignores the desired range and always uses the "ind" range, with
                    // quantity 3 bound to source and quantity 4 pinned to 3.5.
                    PhysWattManager.Usages.Add(name);

                    PhysWattManager.setPropertyValue("range", "ind");
                    PhysWattManager.setPropertyValue("modeB", "cvcc");

                    PhysWattManager.GetManagedQuantities()[3].setDependency(0, source);
                    PhysWattManager.GetManagedQuantities()[3].IsEnabled = true;
                    PhysWattManager.GetManagedQuantities()[4].setDependency(0, 3.5f);
                    PhysWattManager.GetManagedQuantities()[4].IsEnabled = true;

                    PhysWattManager.GetManagedQuantities()[5].IsEnabled = false;
                    PhysWattManager.GetManagedQuantities()[5].RemoveGenPurposeDependency();
                }

            }
            else if (OutputType == QuantityOptions.Current)
            {
                // The channel is chosen by comparing with managed quantity 3. Every other
                // selection, quantity 0 included, is treated as A and writes "modeA".
                string channel = "A";
                if (SelectedOutputChannel == PhysWattManager.GetManagedQuantities()[3])
                    channel = "B";

                PhysWattManager.Usages.Add(name);

                // Current output ignores the desired range and always uses "ind" for either
                // channel.
                PhysWattManager.setPropertyValue("range", "ind");
                PhysWattManager.setPropertyValue("mode" + channel, "cvcc");

                // The two partner quantities are found by position relative to the selected one.
                // Selecting quantity 3 makes 4 the source-driven quantity and 5 the disabled one;
                // selecting 0 uses 1 and 2.
                var OutputVoltageQuantity = PhysWattManager.GetManagedQuantities().ToList()[PhysWattManager.GetManagedQuantities().ToList().IndexOf(SelectedOutputChannel) + 1];
                var OutputPowerQuantity = PhysWattManager.GetManagedQuantities().ToList()[PhysWattManager.GetManagedQuantities().ToList().IndexOf(SelectedOutputChannel) + 2];

                // The selected quantity itself is pinned to the constant 10 while its neighbour
                // follows the source. This is the reverse of the voltage layout, where the first
                // quantity of the channel follows the source.
                SelectedOutputChannel.setDependency(0, 10f);
                SelectedOutputChannel.IsEnabled = true;

                OutputVoltageQuantity.setDependency(0, source);
                OutputVoltageQuantity.IsEnabled = true;

                OutputPowerQuantity.IsEnabled = false;
                OutputPowerQuantity.RemoveGenPurposeDependency();
            }
            else if (OutputType == QuantityOptions.Power)
            {
                // Power output follows the voltage branch for range choice and Usages entries.
                // However, it binds source to quantity 2 (channel A) or 5 (channel B) and disables
                // the other two quantities of that channel.
                if (SelectedOutputChannel == PhysWattManager.GetManagedQuantities()[0])
                {
                    PhysWattManager.Usages.Add(name);

                    if (DesiredRangeMin < 0) // define dual range
                    {
                        PhysWattManager.Usages.Add("PhysWatt B\nDisabled for Channel A");

                        // Mode "cp" replaces "cvcc" for both channels, and quantities 0 and 1 are
                        // disabled so that only quantity 2 carries the source.
                        PhysWattManager.setPropertyValue("range", "ac");
                        PhysWattManager.setPropertyValue("modeA", "cp");
                        PhysWattManager.setPropertyValue("modeB", "cp");

                        PhysWattManager.GetManagedQuantities()[0].IsEnabled = false;
                        PhysWattManager.GetManagedQuantities()[0].RemoveGenPurposeDependency();
                        PhysWattManager.GetManagedQuantities()[1].IsEnabled = false;
                        PhysWattManager.GetManagedQuantities()[1].RemoveGenPurposeDependency();

                        PhysWattManager.GetManagedQuantities()[2].setDependency(0, source);
                        PhysWattManager.GetManagedQuantities()[2].IsEnabled = true;

                        PhysWattManager.GetManagedQuantities()[3].IsEnabled = false;
                        PhysWattManager.GetManagedQuantities()[3].RemoveGenPurposeDependency();
                        PhysWattManager.GetManagedQuantities()[4].IsEnabled = false;
                        PhysWattManager.GetManagedQuantities()[4].RemoveGenPurposeDependency();
                        PhysWattManager.GetManagedQuantities()[5].IsEnabled = false;
                        PhysWattManager.GetManagedQuantities()[5].RemoveGenPurposeDependency();
                    }
                    else if (DesiredRangeMax > 10) // define high voltage range
                    {
                        // Same layout as the dual branch, with "dr" as the range.
                        PhysWattManager.setPropertyValue("range", "dr");
                        PhysWattManager.setPropertyValue("modeA", "cp");
                        PhysWattManager.setPropertyValue("modeB", "cp");

                        PhysWattManager.Usages.Add("PhysWatt B\nDisabled for Channel A");
                        PhysWattManager.GetManagedQuantities()[0].IsEnabled = false;
                        PhysWattManager.GetManagedQuantities()[0].RemoveGenPurposeDependency();
                        PhysWattManager.GetManagedQuantities()[1].IsEnabled = false;
                        PhysWattManager.GetManagedQuantities()[1].RemoveGenPurposeDependency();

                        PhysWattManager.GetManagedQuantities()[2].setDependency(0, source);
                        PhysWattManager.GetManagedQuantities()[2].IsEnabled = true;

                        PhysWattManager.GetManagedQuantities()[3].IsEnabled = false;
                        PhysWattManager.GetManagedQuantities()[3].RemoveGenPurposeDependency();
                        PhysWattManager.GetManagedQuantities()[4].IsEnabled = false;
                        PhysWattManager.GetManagedQuantities()[4].RemoveGenPurposeDependency();
                        PhysWattManager.GetManagedQuantities()[5].IsEnabled = false;
                        PhysWattManager.GetManagedQuantities()[5].RemoveGenPurposeDependency();
                    }
                    else
                    {
                        // Standard power range on channel A: only modeA and quantities 0 to 2
                        // change, which leaves channel B available.
                        PhysWattManager.setPropertyValue("range", "ind");
                        PhysWattManager.setPropertyValue("modeA", "cp");

                        PhysWattManager.GetManagedQuantities()[0].IsEnabled = false;
                        PhysWattManager.GetManagedQuantities()[0].RemoveGenPurposeDependency();
                        PhysWattManager.GetManagedQuantities()[1].IsEnabled = false;
                        PhysWattManager.GetManagedQuantities()[1].RemoveGenPurposeDependency();

                        PhysWattManager.GetManagedQuantities()[2].setDependency(0, source);
                        PhysWattManager.GetManagedQuantities()[2].IsEnabled = true;
                    }
                }
                else
                {
                    // Channel B power forces the "ind" range regardless of the desired range,
                    // disables quantities 3 and 4, and binds source to quantity 5.
                    PhysWattManager.Usages.Add(name);

                    PhysWattManager.setPropertyValue("range", "ind");
                    PhysWattManager.setPropertyValue("modeB", "cp");

                    PhysWattManager.GetManagedQuantities()[3].IsEnabled = false;
                    PhysWattManager.GetManagedQuantities()[3].RemoveGenPurposeDependency();
                    PhysWattManager.GetManagedQuantities()[4].IsEnabled = false;
                    PhysWattManager.GetManagedQuantities()[4].RemoveGenPurposeDependency();

                    PhysWattManager.GetManagedQuantities()[5].setDependency(0, source);
                    PhysWattManager.GetManagedQuantities()[5].IsEnabled = true;
                }
            }
        }
    }
}
