/*
 * Lists serial loggers found in the background, plus a virtual logger, lets the user pick one,
 * opens hardware for it and moves the wizard on to a main menu step or to ToTheMainFormStep. On
 * first add it starts a SerialInstrumentFinder whose added, ready, rejected and removed events
 * drive the NotifyDevice methods, which keep the static FinderControlMap (device to list entry) in
 * step with the list box. Clicking a ready entry stores SelectedDevice, and GetNextStep then calls
 * SetHW, which caches one PhysLoggerHW per device in CreatedHWs so a later selection reuses it.
 * Right-clicking an entry offers a console on that device, including devices the finder rejected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using System.Timers;
using JalnoNor.Graphics;
using JalnoNor.Forms;
using JalnoNor.PhysLoggerMath;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Help;
using JalnoNor.Hardware;
using JalnoNor.Controls;
using System.Threading;
namespace JalnoNor.Wizard
{
    /// <summary>
    /// TutorialID names the same script that OnAdded starts, and TutorialActions supplies the named
    /// actions that go with it.
    /// </summary>
    public class SelectALoggerWizardStep : WizardStep,IAssistedActivity
    {
        JalnoNor.Controls.DXScrollingContainer listBox;
        /// <summary>
        /// The back text is empty and GetPreviousStep returns null, so this step offers no previous
        /// step.
        /// </summary>
        public override string BackText => "";

        public override string NextText => SharedResources.GetDXText("next step");

        public override string TutorialID => "GettingStarted";
        /// <summary>
        /// When set, both GetNextStep and AttachVirtualLogger navigate here instead of to the
        /// MainMenuWizardStep they build on the chosen hardware.
        /// </summary>
        public WizardStep ToTheMainFormStep { get; set; }
        /// <summary>
        /// A new dictionary is built on each get; the keys map to actions that turn off the startup
        /// tutorial or select the language at index 1 or index 0 of SupportedLanguages.
        /// </summary>
        public override Dictionary<string, Action> TutorialActions { 
            get {
                var dd = new Dictionary<string, Action>();
                dd.Add("NoTutorialAtStartup", () => {
                    // OnAdded reads this same setting with a default of false, so writing false
                    // stops the tutorial from starting on later loads.
                    SharedResources.SaveAppSetting("startup tutorial", false);
                });
                dd.Add("SwitchToUrdu", () => {
                    SharedResources.SelectedLanguage = SharedResources.SupportedLanguages[1];
                });
                dd.Add("SwitchToEnglish", () => {
                    SharedResources.SelectedLanguage = SharedResources.SupportedLanguages[0];
                });
                return dd;
            } }

        public SelectALoggerWizardStep(SharedResources themedResources): base(themedResources.GetDXText("connect a logger"),themedResources, null)
        {
            // All UI setup is deferred to the OnAdded handler.
            this.OnAdded += SelectALoggerWizardStep_OnAdded;
           
        }
        /// <summary>
        /// Guards OnAdded so that the finder, list and virtual entry are built only once, even if
        /// the step is added again.
        /// </summary>
        bool loaded = false;
        /// <summary>
        /// Filled by SetHW and read back on later selections, so each device's hardware object is
        /// created once per step instance.
        /// </summary>
        Dictionary<SerialInstrumentFinder.Device, PhysLoggerHW> CreatedHWs = new Dictionary<SerialInstrumentFinder.Device, PhysLoggerHW>();
        void SelectALoggerWizardStep_OnAdded(object sender, EventArgs e)
        {
            if (loaded) return;
            // The tutorial starts only when the setting is true; a missing setting counts as
            // false.
            if(SharedResources.GetAppSettingBool("startup tutorial",false))
            {
                ParentForm.BeginTutorial(JalnoNor.Help.TutorialScript.Create(SharedResources, "GettingStarted"));
            }
            loaded = true;
            DXControls.Clear();
           
            // The finder starts before listBox is created, so its callbacks can arrive early;
            // NotifyDeviceAdded waits for listBox for that reason.
            finderF = SerialInstrumentFinder.BeginGet("PhysLogger",2000000,false,2000,false,null,null,true);
            
            finderF.OnOptionAdded += (object s,SerialInstrumentFinder.SerialDevice d) => NotifyDeviceAdded(d);
            finderF.OnOptionReady += (object s, SerialInstrumentFinder.SerialDevice d) => NotifyDeviceReady(d);
            finderF.OnOptionRejected += (object s, SerialInstrumentFinder.SerialDevice d) =>  NotifyDeviceRejected(d); 
            // Removes the entry from both the list and the map; a device with no map entry raises
            // KeyNotFoundException, which the empty catch absorbs.
            finderF.OnOptionRemoved += (object s, SerialInstrumentFinder.SerialDevice d) => {
                try { 
                listBox.RemoveItem(FinderControlMap[d]);
                FinderControlMap.Remove(d);
                }
                catch { 
                }
            };
            // The list takes the rightmost 350 pixels at full height: with a Width of 1000 it
            // spans x 650 to 1000, and the 350-wide image patch sits beside it.
            listBox = new DXScrollingContainer("physlogger instances", SharedResources, Width - 350, 0, 350, Height, Orientation.Vertical, 20);
            var imageBox = new RectangularPatch("img", SharedResources, new VisualState() { Width = 350, Height = Height ,
                Image = this.SharedResources.GetDXImage("connect a logger") });
            AddDXControl(listBox);
            AddDXControl(imageBox);
            
            // The virtual device is created once, then added and marked ready straight away, so it
            // is selectable without waiting for the finder.
            if(VirtualLogger==null)
                VirtualLogger = new SerialInstrumentFinder.VirtualDevice() { 
                    InstrumentName = SharedResources.GetDXText("virtual physllogger")
                };
            NotifyDeviceAdded(VirtualLogger);
            NotifyDeviceReady(VirtualLogger);
        }
        SerialInstrumentFinder finderF;
        SerialInstrumentFinder.VirtualDevice VirtualLogger;
        SerialInstrumentFinder.Device SelectedDevice;
        /// <summary>
        /// Because this map is static, every instance of this step shares it; its keys are also
        /// handed to PhysLoggerConsole as the device list.
        /// </summary>
        public static Dictionary<SerialInstrumentFinder.Device, DXControl> FinderControlMap = new Dictionary<SerialInstrumentFinder.Device, DXControl>();
        /// <summary>
        /// Every branch returns null; where navigation happens, it is done directly through
        /// WizardHost.GoToStep.
        /// </summary>
        public override WizardStep GetNextStep()
        {

            if (SelectedDevice == null)
            {
                DXControl b2;
                DXMessageBox.Build(SharedResources,DXMessageBox.Style.Error)
                    .SetTitle(
                    (string)SharedResources.GetDXText("must connect physlogger"))
                    .SetMessage(
                    (string)SharedResources.GetDXText("connect physlogger long"))
                    .AddButton((string)SharedResources.GetDXText("ok"),DXMessageBox.ButtonStyle.OK,true)
                    .AddButton((string)SharedResources.GetDXText("install usb drivers"),DXMessageBox.ButtonStyle.Extra,out b2,true)
                    .ShowDialog(800);
                b2.OnClick += (object s, MouseEventArgs e) =>
                {

                };
                return null;
            }
            else {
                // For the virtual device, AttachVirtualLogger builds the hardware and navigates by
                // itself, without the serial error handling.
                if (SelectedDevice is SerialInstrumentFinder.VirtualDevice)
                {
                    AttachVirtualLogger();
                    return null;
                }
                // The busy box stays open while SetHW opens and resets the port, and is closed
                // after navigation or when the port cannot be opened.
                var dxm = DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy,(string)SharedResources.GetDXText("wait for physlogger")).ShowDialog(true);

                try
                {
                    SetHW();
                }
                catch (UnauthorizedAccessException)
                {
                    // The busy box is closed before the error box is shown, and the step stays
                    // where it is.
                    dxm.CloseDialog();
                    DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error)
                        .SetTitle("Error")
                        .SetMessage("The serial port is probably open somewhere else.")
                        .AddButton("OK", DXMessageBox.ButtonStyle.OK, true)
                        .ShowDialog(800);
                    return null;
                }

                // Publishes the chosen hardware and the current device list to PhysLoggerConsole
                // before leaving the step.
                JalnoNor.Hardware.PhysLoggerConsole.ConnectedHW = HW;
                JalnoNor.Hardware.PhysLoggerConsole.Devices = FinderControlMap.Keys.ToList();
                WizardStep newHW = new MainMenuWizardStep(SharedResources,HW) { DefaultPreviousStep = this };
                // If ToTheMainFormStep is set, it replaces the menu step just built, and that
                // built step is not used.
                if (ToTheMainFormStep != null) newHW = ToTheMainFormStep;
                WizardHost.GoToStep(newHW);
                dxm.CloseDialog();

                return null;
            }
        }
        /// <summary>
        /// Sets HW for SelectedDevice. A serial device not yet in CreatedHWs reuses its
        /// RealInstance if there is one; otherwise the logger is opened, stored as RealInstance and
        /// reset unless dontReset is true (the console path passes true). Any other device gets a
        /// VirtualPhysLoggerHW. The result is cached, so once a device is in CreatedHWs it is not
        /// reopened or reset through this method.
        /// </summary>
        private void SetHW(bool dontReset=false) {
            if (SelectedDevice is SerialInstrumentFinder.SerialDevice) {
                var device = (SerialInstrumentFinder.SerialDevice)SelectedDevice;
                if (!CreatedHWs.ContainsKey(device))
                {
                    // A RealInstance created earlier, for example by MakeBareHW, is used as it is,
                    // without HWReset.
                    if (device.RealInstance == null)
                    {
                        device.RealInstance = PhysLoggerHW.OpenLogger(SharedResources, device);
                        if (!dontReset)
                        {
                            ((PhysLoggerHW)device.RealInstance).HWReset();
                        }
                    }
                    CreatedHWs[device] = (PhysLoggerHW)device.RealInstance;
                }
                HW = CreatedHWs[device];
            }
            else {
                if(!CreatedHWs.ContainsKey(SelectedDevice))
                    CreatedHWs[SelectedDevice] = (PhysLoggerHW)VirtualPhysLoggerHW.Create(SharedResources, SelectedDevice);
                HW = CreatedHWs[SelectedDevice];
            }
        }
        /// <summary>
        /// Returns hardware without touching CreatedHWs or HW: null when there is no device; for a
        /// serial device its RealInstance, which is created first by resetting the serial port and
        /// opening the logger if it is missing; and a new virtual logger for anything else.
        /// </summary>
        private static PhysLoggerHW MakeBareHW(SharedResources ThemedResources, SerialInstrumentFinder.Device device=null)
        {
            if (device == null) return null;
            else if (device is SerialInstrumentFinder.SerialDevice)
            {
                var _device = (SerialInstrumentFinder.SerialDevice)device;
                if (_device.RealInstance == null)
                {
                    _device.ResetSerialPort();
                    _device.RealInstance = PhysLoggerHW.OpenLogger(ThemedResources, _device);
                }
                return (PhysLoggerHW)_device.RealInstance;
            }
            else
            {
                return VirtualPhysLoggerHW.Create(ThemedResources, device);
            }
        }
        /// <summary>
        /// Follows the same sequence as the serial path in GetNextStep (busy box, SetHW, navigate,
        /// close box), but without the exception handling and without publishing to
        /// PhysLoggerConsole.
        /// </summary>
        private void AttachVirtualLogger()
        {
            var dxm = DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy, (string)SharedResources.GetDXText("wait for physlogger"))
                .ShowDialog(true);
            SetHW();

            WizardStep newHW = new MainMenuWizardStep(SharedResources,HW) { DefaultPreviousStep = this };
            
            if (ToTheMainFormStep != null) newHW = ToTheMainFormStep;
            WizardHost.GoToStep(newHW);
            dxm.CloseDialog();
        }
        private void AttachVirtualLogger_Old()
        {
            var dxm = DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy,(string)SharedResources.GetDXText("wait for physlogger")).ShowDialog(true);
            
            SetHW();

            WizardStep newHW = new MainMenuWizardStep(SharedResources,HW) { DefaultPreviousStep = this };
            if (ToTheMainFormStep != null) newHW = ToTheMainFormStep;
            WizardHost.GoToStep(newHW);
            dxm.CloseDialog();
        }

        public override WizardStep GetPreviousStep()
        {
            return null;
        }
        /// <summary>
        /// Adds a placeholder entry, with a spinner on the right, for a newly found device and
        /// records it in FinderControlMap. It first sleeps in 30 ms steps until OnAdded has created
        /// listBox. Calling it twice for the same device replaces the map entry but adds a second
        /// list item.
        /// </summary>
        public void NotifyDeviceAdded(SerialInstrumentFinder.Device d)
        {
            while (listBox == null) Thread.Sleep(30);
            // The virtual device's control is named VirtualLoggerInstance; every other control
            // takes the device's current name.
            var dxc = new RectangularPatch((d is SerialInstrumentFinder.VirtualDevice) ? "VirtualLoggerInstance" : d.CurrentName,SharedResources, new VisualState()
            {
                Top = 0,
                Left = 0,
                Width = listBox.Width- 50,
                Height = 40,
                Opacity = 1,
                Text = new DXString(SharedResources,d.CurrentName,22),
                Radius = -1,
                BorderColor = Color.Transparent,
                Image = SharedResources.GetDXImage("spinner small")
            });
            dxc.ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnRight;
            FinderControlMap[d] = dxc;
            listBox.AddItem(dxc);
        }
        /// <summary>
        /// Turns a placeholder into a selectable entry: it shows the now-known name, removes the
        /// spinner and adds hover and click effects and click handlers. Devices that are not in the
        /// map are ignored.
        /// </summary>
        public void NotifyDeviceReady(SerialInstrumentFinder.Device device)
        {
            if (!FinderControlMap.ContainsKey(device)) return;
            var dxc = FinderControlMap[device];
            dxc.VisualStates.SetText(device.CurrentName);
            ((RectangularPatch)dxc).ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnLeft;
            dxc.VisualStates.SetImage(null);
            dxc.OnClick += (object s, MouseEventArgs e) =>
            {
                SelectedDevice = device;
            };
            dxc.VisualStates.SetupMouseHover(VisualPresets.EnlargeWithBorder);
            dxc.VisualStates.SetupMouseClick(VisualPresets.EnlargeWithBorder);
            // Any click selects the device. A right click opens a menu whose item, after a
            // confirmation box, calls SetHW(true) to open the port without a reset and then opens
            // the console. Any other click gives this entry a black one-pixel border and clears
            // the border on every other entry.
            dxc.OnClick += (object s, MouseEventArgs e) =>
            {
                SelectedDevice = device;
                if (e.Button == MouseButtons.Right) {
                    var cms = new ContextMenuStrip("device cms",SharedResources);
                    var openMenuItem = cms.Items.Add("Open console on this device",false);
                    cms.Show(dxc, new Point((int)MousePosition.X, (int)MousePosition.Y));
                    openMenuItem.Click += (object s1,EventArgs e1)=>
                        DXMessageBox.Build(SharedResources, DXMessageBox.Style.Question)
                                .SetTitle("Developer Mode")
                                .SetMessage("You are entring PhysLogger developer mode. DO NOT proceed unless you know exactly what you are doing.")
                                .AddButton("Go Back", DXMessageBox.ButtonStyle.OK, true)
                                .AddButton("Take me to the Console", DXMessageBox.ButtonStyle.Cancel, () =>
                                {
                                    try
                                    {
                                        SetHW(true);
                                    }
                                    catch (UnauthorizedAccessException)
                                    {
                                        DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error)
                                            .SetTitle("Error")
                                            .SetMessage("The serial port is probably open somewhere else.")
                                            .AddButton("OK", DXMessageBox.ButtonStyle.OK, true)
                                            .ShowDialog(800);
                                        return;
                                    }
                                    // The console receives every listed device, the device that
                                    // was clicked and the hardware SetHW has just set.
                                    var console = JalnoNor.Hardware.PhysLoggerConsole.OpenConsole(FinderControlMap.Keys.ToList(),device, HW);
                                    console.OnFlashCompleted += (object s2, EventArgs e2) =>
                                    {
                                    };
                                }).ShowDialog(800);
                
                }
                else
                    foreach (var dxcc in FinderControlMap.Values) {
                        dxcc.VisualStates.NormalVisualState.BorderColor = (dxcc == dxc) ? Color.Black : Color.Transparent;
                        dxcc.VisualStates.NormalVisualState.BorderThickness = (dxcc == dxc) ? 1 : 0;
                        dxcc.VisualStates.CurrentVisualState.BorderThickness = (dxcc == dxc) ? 1 : 0;
                    }
            };
        }
        /// <summary>
        /// Marks a rejected device as Unknown Device. No handler here sets SelectedDevice, but a
        /// right click still offers the console. Unlike NotifyDeviceReady, this method raises
        /// KeyNotFoundException for a device that is not in the map.
        /// </summary>
        public void NotifyDeviceRejected(SerialInstrumentFinder.Device device)
        {
            var dxc = FinderControlMap[device];
            dxc.VisualStates.SetText("Unknown Device");
            ((RectangularPatch)dxc).ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnLeft;
            dxc.VisualStates.SetImage(null);
            dxc.VisualStates.SetupMouseHover(VisualPresets.EnlargeWithBorder);
            dxc.VisualStates.SetupMouseClick(VisualPresets.EnlargeWithBorder);
            // Dxc_OnClick is a named local function so that the flash-completed handler can
            // unsubscribe it.
            void Dxc_OnClick(object s, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Right)
                {
                    var cms = new ContextMenuStrip("device cms 2", SharedResources);
                    var openMenuItem = cms.Items.Add("Open console on this device", false);
                    cms.Show(dxc, new Point((int)MousePosition.X, (int)MousePosition.Y));
                    openMenuItem.Click += (object s1, EventArgs e1) =>
                    DXMessageBox.Build(SharedResources, DXMessageBox.Style.Question)
                            .SetTitle("Developer Mode")
                            .SetMessage("You are entring PhysLogger developer mode. DO NOT proceed unless you know exactly what you are doing.")
                            .AddButton("Go Back", DXMessageBox.ButtonStyle.OK, true)
                            .AddButton("Take me to the Console", DXMessageBox.ButtonStyle.Cancel, () =>
                            {
                                try
                                {
                                    // MakeBareHW opens the port without HWReset and without
                                    // caching it in CreatedHWs, so HW is left unchanged.
                                    var console = JalnoNor.Hardware.PhysLoggerConsole.OpenConsole(FinderControlMap.Keys.ToList(), device, MakeBareHW(SharedResources,device));
                                    console.OnFlashCompleted += (object s2, EventArgs e2) =>
                                    {
                                        // After a flash, a serial device loses this right-click
                                        // handler and is asked to find its instrument name again.
                                        if (device is SerialInstrumentFinder.SerialDevice)
                                        {
                                            dxc.OnClick -= Dxc_OnClick;
                                            (device as SerialInstrumentFinder.SerialDevice).FindInstrumentName();
                                        }
                                    };
                                }
                                catch (UnauthorizedAccessException)
                                {
                                    DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error)
                                        .SetTitle("Error")
                                        .SetMessage("The serial port is probably open somewhere else.")
                                        .AddButton("OK", DXMessageBox.ButtonStyle.OK, true)
                                        .ShowDialog(800);
                                }
                            }).ShowDialog(800);

                }
            }
            dxc.OnClick += Dxc_OnClick;
        }
    }
}
