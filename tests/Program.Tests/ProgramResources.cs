using System;
using System.IO;
using System.Linq;
using JalnoNor;
using JalnoNor.Forms;
using JalnoNor.Hardware;
using JalnoNor.Wizard;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// One SharedResources for the tests, made and cached as DXForm.DXFormInit does. It reads
    /// languages/, visuals/ and sounds/ from the working directory, so it is made in src/; its
    /// settings and data go under the documents folder, here Documents in a HOME of the tests'
    /// own. OpenAL needs ALSOFT_DRIVERS=null where there is no sound card (test.runsettings).
    /// Afterwards the working directory is that HOME, so the virtual logger's EEPROM file does not
    /// land in src/.
    /// </summary>
    static class ProgramResources
    {
        static readonly Lazy<SharedResources> shared = new Lazy<SharedResources>(Make);

        public static SharedResources Shared => shared.Value;

        static string home;

        /// <summary>The HOME of the tests.</summary>
        public static string Home => shared.Value == null ? null : home;

        static readonly Lazy<SharedResources> withForm = new Lazy<SharedResources>(MakeWithForm);

        /// <summary>
        /// Resources of a second start, owned by a form that is never shown, with graphics that only
        /// measure text: HW.MakeNewQuantity's notification measures its text and stacks on the form.
        /// </summary>
        public static SharedResources WithForm => withForm.Value;

        /// <summary>
        /// The virtual logger as the start attaches it when V is held (MainForm.Startup.cs): its session
        /// read, the state-change handler subscribed, then begun; with a session, as "Resume where
        /// left" begins it.
        /// </summary>
        public static VirtualPhysLoggerHW StartVirtualLogger(DataSaver session = null)
        {
            var hw = VirtualPhysLoggerHW.Create(WithForm, new SerialInstrumentFinder.VirtualDevice { InstrumentName = "virtual" });
            hw.GetSession();
            hw.OnStateChanged += (s, e) => { };
            if (session == null) Assert.True(hw.begin(true));
            else hw.begin(session);
            return hw;
        }

        /// <summary>
        /// A bus scan from the Q page (MainForm.SavingAndWidgets.cs UpdateDevicesAfterBusRescan): the gone devices
        /// are removed, then the new ones added.
        /// </summary>
        public static void ScanTheBus(VirtualPhysLoggerHW hw)
        {
            var oldList = hw.Devices.ToList();
            Assert.True(hw.RescanTheBus());
            var qs = hw.GetHWQuantities();
            var dvs = hw.GetHWDevices();
            hw.PopulateDevices(qs, dvs);
            foreach (var d in oldList.Where(d => !dvs.Any(n => n.Is(d)))) hw.RemoveDevice(d);
            foreach (var d in dvs.Where(d => !oldList.Any(o => o.Is(d)))) hw.AddNewDevice(d);
        }

        static SharedResources MakeWithForm()
        {
            // Made in HOME, where Make links the install folders.
            _ = Shared;
            var resources = new SharedResources((DXForm)null);
            new DXForm(true, resources);
            resources.Graphics = new JalnoNor.Graphics.HybridGraphics();
            return resources;
        }

        static SharedResources Make()
        {
            // Under bin/, emptied at the start of each run (the test host is ended, not closed).
            home = Path.Combine(AppContext.BaseDirectory, "home");
            if (Directory.Exists(home)) Directory.Delete(home, true);
            Directory.CreateDirectory(Path.Combine(home, "Documents"));
            Environment.SetEnvironmentVariable("HOME", home);

            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "src", "Program.csproj")))
                dir = dir.Parent ?? throw new DirectoryNotFoundException("src/ not found above " + AppContext.BaseDirectory);
            Environment.CurrentDirectory = Path.Combine(dir.FullName, "src");
            foreach (var d in new[] { "languages", "visuals", "sounds" })
                Directory.CreateSymbolicLink(Path.Combine(home, d), Path.Combine(dir.FullName, "src", d));

            var resources = new SharedResources((DXForm)null);
            resources.BuildCache();
            Environment.CurrentDirectory = home;
            return resources;
        }
    }
}
