/*
 * Shows the wizard's first menu with three application tiles and starts the branch that is chosen.
 * StepLoaded builds the tiles through CreateMenuIcon and ties each click to BeginCreateMenu with
 * that tile's option. The PID and transfer-function branches build their first wizard steps and go
 * to them. The user-interface branch instead starts the hardware on a worker thread, then uses
 * dialogs either to ask for a PhysUI device or to open the workspace.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.Widgets;
using System.Threading;
using System.Linq;
using System.Diagnostics;
using JalnoNor.PhysLoggerMath.Quantity;
using ZennoZo.Wizard;

namespace JalnoNor.Wizard
{
    public class CreateMenu : WizardStep
    {
        public override string NextText => "";


        public override string BackText => "Go back";

        public CreateMenu(SharedResources themedResources, PhysLoggerHW HW) : base("Select an application", themedResources, HW)
        {
        }

        protected override void StepLoaded()
        {


            List<CreateOptionControl> createOptions = new List<CreateOptionControl>();

            createOptions.Add(CreateMenuIcon(SharedResources, CreateOptions.UserInterface));
            createOptions.Add(CreateMenuIcon(SharedResources, CreateOptions.PIDController));
            createOptions.Add(CreateMenuIcon(SharedResources, CreateOptions.TransferFunction));

            foreach (CreateOptionControl con in createOptions)
            {
                AddDXControl(con);
                // Each lambda captures its own tile, so a click passes that tile's option.
                con.OnClick += (object s, MouseEventArgs e) =>
                {
                    BeginCreateMenu(con.CreateWizardOptions);
                };
            }


            DistributeHorizontally(createOptions.ToArray());
            CenterAllignCentersHorizontally(createOptions.ToArray());
        }

        /// <summary>
        /// The tile image is looked up by "WizardMenuIcon_" plus the enum name, for example
        /// "WizardMenuIcon_PIDController", and the caption comes from codeStringToString of that
        /// same name.
        /// </summary>
        public static CreateOptionControl CreateMenuIcon(SharedResources themedResources, CreateOptions option)
        {
            CreateOptionControl ret = new CreateOptionControl(option, themedResources, new VisualState()
            {
                Width = 202,
                Height = 230,
                Image = themedResources.GetDXImage("WizardMenuIcon_" + option.ToString()),
                BorderThickness = 1,
                BorderColor = System.Drawing.Color.Transparent,
                Radius = 30,
                Text = new DXString(themedResources, "", 10, false)
                {
                    Text = WizardQuantityConfigurationStep.codeStringToString(option.ToString()),
                    DXFont = themedResources.GetSharedFont(25, "ARIAL")
                }
            })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnTop,
                Cursor = Cursors.Hand
            };

            // The hover state starts as a clone of the normal state and differs only by a black
            // border and a white face; the normal border is transparent, so the outline shows only
            // under the mouse.
            VisualState mouseOver = ret.VisualStates.CurrentVisualState.Clone();
            mouseOver.BorderThickness = 1;
            mouseOver.BorderColor = System.Drawing.Color.Black;
            mouseOver.FaceColor = System.Drawing.Color.White;

            ret.VisualStates.SetupMouseHover(mouseOver);
            return ret;
        }

        private void BeginCreateMenu(CreateOptions type)
        {
            // Stays null for the user-interface branch and for any other option, and that null is
            // what GoToStep receives.
            WizardStep nextStep = null;

            if (type == CreateOptions.PIDController)
            {
                nextStep = new RawADCInputConfigurationStep(SharedResources, "Analog Voltage Input", HW);
                nextStep.DefaultPreviousStep = this;
                // The PID step receives the ADC step and this menu as its last two arguments and
                // becomes the ADC step's next step.
                nextStep.DefaultNextStep = new CreatePIDControllerConfigStep(SharedResources, "PID Controller", HW, WizardQuantityConfigurationStep.QuantityOptions.ConstantValue, nextStep, this);
            }
            else if (type == CreateOptions.TransferFunction)
            {
                nextStep = new CreateTransferFunctionStep(SharedResources, "Transfer Function", HW);
                nextStep.DefaultPreviousStep = this;

            }
            else if (type == CreateOptions.UserInterface)
            {
                // The busy box is kept so the worker thread can close it once the hardware has
                // started.
                DXMessageBox waitBox = DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy, "Please wait while PhysLogger sets up a couple of things")
                    .ShowDialog(true);

                new Thread(() =>
                {
                    // HW.begin runs off the UI thread, and the quantity list is searched only
                    // after it returns.
                    HW.begin();
                    waitBox.CloseDialog();

                    // A UIExtensionUnit quantity means a PhysUI device is connected. Without one,
                    // the user gets a dialog whose button opens a link through the shell and logs
                    // any failure as a handled exception.
                    LoggerTerminalQuantity res = HW.quantities.Qs.Find(q => (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.UIExtensionUnit);
                    if (res == null)
                    {
                        DXMessageBox.Build(SharedResources, DXMessageBox.Style.Extra)
                       .SetTitle("Get more extensions")
                       .SetMessage("You need to connect a PhysUI device into a digital channel of your PhysLogger to continue.")
                       .AddButton("Learn more about PhysUI", DXMessageBox.ButtonStyle.Extra,()=>{ try { Process.Start(new ProcessStartInfo("http://physui.example/") { UseShellExecute = true }); } catch (System.Exception e) { SharedResources.EventLogs.LogEvent(SharedResources.EventLogs.LogType.Exception_Handled, "browser", e.Message); } })
                       .ShowDialog();
                    }
                    else
                    {
                        // Otherwise the button starts PhysLogger with a UIExtensionLayout.
                        DXMessageBox.Build(SharedResources, DXMessageBox.Style.Extra)
                        .SetTitle("Let's begin!")
                        .SetMessage("Use the \"Add extensions\" option to populate your workspace and setup new quantities. " +
                         "All the widgets you add to your workspace will also appear on PhysUI. Once you have created the required interface, " +
                         "use the \"Save Session\" option to setup PhysLogger to work standalone.")
                        .AddButton("Take me to my workspace", DXMessageBox.ButtonStyle.Extra, ()=>WizardHost.BeginPhysLogger(HW, new UIExtensionLayout()))
                        .ShowDialog();
                    }

                }).Start();
            }

            WizardHost.GoToStep(nextStep);
        }
    }
}
