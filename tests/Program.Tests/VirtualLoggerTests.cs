using System.IO;
using System.Linq;
using System.Threading;
using JalnoNor;
using JalnoNor.Controls;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Widgets.Plotting;
using JalnoNor.Wizard;
using Xunit;

namespace Program.Tests
{
    [Collection("virtual logger")]
    public class VirtualLoggerTests
    {
        [Fact]
        public void TheVirtualLoggerAnswersWhatTheProgramAsksAConnectedLogger()
        {
            var sr = ProgramResources.Shared;
            // As MainForm.Startup.cs does when V is held at start.
            var device = new SerialInstrumentFinder.VirtualDevice { InstrumentName = sr.GetDXText("virtual physllogger") };
            var hw = VirtualPhysLoggerHW.Create(sr, device);

            var session = hw.GetSession();
            Assert.True(session.IsFresh);
            Assert.Equal(0u, session.ID);
            Assert.True(session.IsInstrumentHost);
            Assert.False(session.IsSelfInstrument);
            Assert.Null(session.Data);

            Assert.Empty(hw.GetHWDevices());

            var quantities = hw.GetHWQuantities();
            Assert.NotNull(quantities);
            Assert.Equal(hw.Machine.physInstrumentHost.Qs.Select(q => (byte)q.ClassID), quantities.Select(q => (byte)q.ClassID));
            Assert.Equal(Enumerable.Range(0, quantities.Count), quantities.Select(q => q.RemoteIndex));
            Assert.Equal(new[] { "Time:s", "Potential:V", "Potential:V", "Potential:V", "Potential:V", "Potential:V", "Potential:V" },
                quantities.Select(q => q.Unit.ToString()));
        }

        /// <summary>
        /// Opening a saved workspace (MainForm.Workspaces.cs ApplyUserTemplate) writes every cached property
        /// back to the logger, the read-only ones the Measure wizard reads included. The workspace
        /// saved is the session saved on the last state change, so it holds the wizard's LivePlot
        /// at the size and on the page it grows into.
        /// </summary>
        [Fact]
        public void ASavedWorkspaceOpensAgainOnTheVirtualLogger()
        {
            var sr = ProgramResources.WithForm;
            var hw = VirtualPhysLoggerHW.Create(sr, new SerialInstrumentFinder.VirtualDevice { InstrumentName = "virtual" });
            // As the start (MainForm.Startup.cs) reads the session and saves it on each state change
            // (MainForm.HW_OnStateChanged), the pages' changes included (MainForm.cs).
            hw.GetSession();
            var pages = new WidgetPagesCollection(sr, sr.ParentForm, 0, 0, 1366, 768);
            DataSaver saved = null;
            hw.OnStateChanged += (s, e) => { saved = new DataSaver("session"); hw.SaveStateData(saved); pages.SaveLayoutData(saved); };
            pages.OnStateChanged += (s, e) => hw.NotifyUIStateChanged();
            Assert.True(hw.begin(true));
            // As AnalogWizardSensors.cs reads channel A's ranges and sets one.
            foreach (var p in new[] { "spr", "rs0", "rs1", "rs2", "rs3" })
                hw.quantities.Qs[1].getPropertyValue(p);
            hw.quantities.Qs[1].setPropertyValue("sr", "1");
            // As the LivePlot layout (AllPlotsLayoutSelectionStep.LayoutRectangleSetup_Overlapping)
            // adds its page and plot on a 1366×768 window; the animator then grows both into place.
            var page = pages.AddNewPage();
            var plot = new LivePlots("axis group", sr, hw, 0, 0, 1366 - 20, 768 - 90);
            page.MakeSpaceForNewWidget(plot);
            page.AddWidget(plot);
            for (int i = 0; i < 30; i++) { sr.NotifyAnimatorTick(); Thread.Sleep(30); }

            Assert.True(plot.Width > 0);
            Assert.Equal(plot.Width.ToString(), saved.FindNode("widget").Args["width"]);
            Assert.Equal("0", saved.FindNode("pages").Args["active page"]);
            Assert.True(hw.ApplyUserTemplate(saved));
            Assert.Equal("1", hw.quantities.Qs[1].getPropertyValue("sr"));
        }

        /// <summary>
        /// A workspace applied on top of the session (MainForm.Workspaces.cs ApplyUserTemplate) adds its
        /// pages, shows each, and at once shows again its own page it was saved on: that page
        /// stays shown.
        /// </summary>
        [Fact]
        public void ThePageShownAgainWhenAWorkspaceIsAppliedOnTopStaysOnTheForm()
        {
            var sr = ProgramResources.WithForm;
            var hw = ProgramResources.StartVirtualLogger();
            var pages = new WidgetPagesCollection(sr, sr.ParentForm, 0, 0, 1366, 768);
            pages.OnStateChanged += (s, e) => { };
            void Animate() { for (int i = 0; i < 30; i++) { sr.NotifyAnimatorTick(); Thread.Sleep(30); } }
            var first = pages.AddNewPage();
            Animate();
            pages.AddNewPage();
            Animate();
            pages.GotoPage(first);
            Animate();
            var saved = new DataSaver("session");
            pages.SaveLayoutData(saved);

            pages.ApplyUserTemplate(saved, hw);
            Animate();

            var shown = pages.Pages[2];
            Assert.Same(shown, pages.CurrentPage);
            Assert.Contains(shown, sr.ParentForm.DXControls);
            Assert.Equal(0, shown.CurrentVisualState.Left);
        }

        /// <summary>
        /// A page shown again while its slide-in, cut short by a later page, is not yet finished
        /// (as "Apply on top" goes to pages 1, 2 and 1): it slides in and stays.
        /// </summary>
        [Fact]
        public void APageShownAgainBeforeItsCutShortSlideInEndedSlidesIn()
        {
            var sr = ProgramResources.WithForm;
            var pages = new WidgetPagesCollection(sr, sr.ParentForm, 0, 0, 1366, 768);
            pages.OnStateChanged += (s, e) => { };
            void Animate(int ticks) { for (int i = 0; i < ticks; i++) { Thread.Sleep(30); sr.NotifyAnimatorTick(); } }
            pages.AddNewPage(dontAnimate: true);
            Animate(30);
            var second = pages.AddNewPage(dontAnimate: true);
            Animate(2);
            pages.AddNewPage(dontAnimate: true);
            pages.GotoPage(second);
            Animate(30);

            Assert.Same(second, pages.CurrentPage);
            Assert.Equal(0, second.CurrentVisualState.Left);
        }

        /// <summary>
        /// A layout opened on a logger whose quantities stand at other indices than the file's
        /// (MainForm.Workspaces.cs ApplyUserTemplate): the plot shows the quantity it showed when saved.
        /// </summary>
        [Fact]
        public void AnOpenedLayoutsPlotShowsTheQuantityItWasSavedWith()
        {
            var sr = ProgramResources.WithForm;
            WidgetPagesCollection Pages()
            {
                var p = new WidgetPagesCollection(sr, sr.ParentForm, 0, 0, 1366, 768);
                p.OnStateChanged += (s, e) => { };
                return p;
            }
            var hw = ProgramResources.StartVirtualLogger();
            var pages = Pages();
            var plot = new LivePlots("axis group", sr, hw, 0, 0, 600, 400);
            pages.AddNewPage().AddWidget(plot);
            plot.AddNewPlotter();
            // As Extensions → Binary Adder (MainForm.ExtensionsMenu.cs), put on the plot.
            plot.AddYSource(hw.MakeNewQuantity(ClassIDs.Defined.add));
            var saved = new DataSaver("session");
            hw.SaveStateData(saved);
            pages.SaveLayoutData(saved);

            var next = ProgramResources.StartVirtualLogger();
            next.MakeNewQuantity(ClassIDs.Defined.PROD);
            Assert.True(next.ApplyUserTemplate(saved));
            var opened = Pages();
            opened.ApplyUserTemplate(saved, next);
            var y = ((LivePlots)opened.Pages[0].Widgets[0]).xYPlotters[0].YAxis.DataSeries[0].BindingQuantity;
            Assert.Equal(ClassIDs.Defined.add, y.ClassID.ID);
        }

        /// <summary>
        /// A Measure → Resistance setup (RProbeConfigurationStep.cs) opened on top of a session
        /// with more quantities: its visual links the opened setup's own quantities.
        /// </summary>
        [Fact]
        public void AnOpenedResistanceSetupKeepsItsOwnQuantities()
        {
            var sr = ProgramResources.WithForm;
            var hw = ProgramResources.StartVirtualLogger();
            var q = new[] { ClassIDs.Defined.Range, ClassIDs.Defined.BinaryMultiplier, ClassIDs.Defined.BinaryAdder, ClassIDs.Defined.Range, ClassIDs.Defined.BinaryMultiplier, ClassIDs.Defined.BinaryDivider }
                .Select(c => hw.MakeNewQuantity(c, true)).ToArray();
            q[5].Visual = new JalnoNor.Controls.Quantity.RProbeVisualGenerator(sr, q[5], hw.quantities.Qs[3], "50 kΩ", q[0], q[1], q[2], q[3], q[4]);
            var saved = new DataSaver("session");
            hw.SaveStateData(saved);

            var next = ProgramResources.StartVirtualLogger();
            next.MakeNewQuantity(ClassIDs.Defined.PROD);
            Assert.True(next.ApplyUserTemplate(saved));
            var reopened = new DataSaver("session");
            next.SaveStateData(reopened);
            var probe = reopened.FindNode("quantity 13").FindNode("quantity visual generator");
            Assert.Equal(new[] { "8", "9", "10", "11", "12", "3" }, new[] { "q1", "q2", "q3", "q4", "q5", "adc" }.Select(k => probe.Args[k]));
        }

        /// <summary>
        /// A LivePlot's legend (XYPlot asks the quantity's visual for it) shows the renamed title
        /// with its unit; a click into its text and out again (the form's caret focus comes and
        /// goes) leaves the title as it was.
        /// </summary>
        [Fact]
        public void AClickIntoALegendTextAndOutLeavesTheTitle()
        {
            var sr = ProgramResources.WithForm;
            var hw = VirtualPhysLoggerHW.Create(sr, new SerialInstrumentFinder.VirtualDevice { InstrumentName = "virtual" });
            Assert.True(hw.begin(true));
            var q = hw.quantities.Qs[1];
            q.Title = MultilingualText.Parse(sr, "Sensor A");
            var text = q.Visual.MakePlottingLegend(new DataSeries(q, new DrawableVerticalAxis(sr))).DXControls.OfType<DXTextBoxWrapper>().Single();
            Assert.Equal("Sensor A (V)", text.Text);

            sr.ParentForm.CaretFocus = text;
            sr.ParentForm.CaretFocus = null;

            Assert.Equal("Sensor A", q.TitleForUI);
        }

        /// <summary>
        /// Control → Voltage → Function value and the extensions menu's generators set their
        /// amplitude and offset as dependencies 1 and 2 (the live editor's ConfigureHardware_Core,
        /// SineVisualGenerator.SetDefaults); the virtual logger's generator takes them from there.
        /// </summary>
        [Fact]
        public void TheVirtualSineTakesItsAmplitudeAndOffsetFromItsDependencies()
        {
            var hw = ProgramResources.StartVirtualLogger();
            var sine = hw.MakeNewQuantity(ClassIDs.Defined.SineGenerator);
            sine.setPropertyValue("phi", "1.5708"); // at frequency 0, sin = 1
            sine.setDependency(1, 4.6f);
            sine.setDependency(2, 0.2f);
            Assert.Equal(4.8f, hw.makeValueNTimes(sine, 1, 0), 3);
        }

        /// <summary>
        /// Edit Layout → a widget's deleter removes its quantity (PhysLoggerHW.RemoveQuantity); the
        /// logger's list follows, so a later quantity and one made afterwards read their own values,
        /// and a property set on the later one after the removal goes to it.
        /// </summary>
        [Fact]
        public void AfterRemovingAQuantityNotTheLastEachReadsItsOwnValue()
        {
            var hw = ProgramResources.StartVirtualLogger();
            var entry = hw.MakeNewQuantity(ClassIDs.Defined.UserControlledQuantity);
            entry.setValue(4.2f);
            var sine = hw.MakeNewQuantity(ClassIDs.Defined.SineGenerator);
            sine.setPropertyValue("phi", "1.5708"); // at frequency 0, sin = 1
            sine.setDependency(1, 5f);
            hw.RemoveQuantity(entry);
            var made = hw.MakeNewQuantity(ClassIDs.Defined.UserControlledQuantity);
            made.setValue(7f);
            Assert.Equal(5f, hw.makeValueNTimes(sine, 1, 0), 3);
            Assert.Equal(7f, hw.makeValueNTimes(made, 1, 0), 3);
            sine.setPropertyValue("phi", "0"); // goes to the sine at its new index
            Assert.Equal(0f, hw.makeValueNTimes(sine, 1, 0), 3);
        }

        /// <summary>
        /// The start's three branches (MainForm.Startup.cs) rest on the session the logger reports: fresh,
        /// one whose session file is in the data folder (resume), and one set elsewhere (clean it).
        /// </summary>
        [Fact]
        public void TheSessionIdSetOnTheLoggerDecidesResumeFreshOrConfiguredElsewhere()
        {
            var sr = ProgramResources.Shared;
            PhysLoggerHW Connect()
            {
                Thread.Sleep(200); // the virtual EEPROM is written to its file every 30 ms
                return VirtualPhysLoggerHW.Create(sr, new SerialInstrumentFinder.VirtualDevice { InstrumentName = "virtual" });
            }

            var first = Connect();
            Assert.True(first.GetSession().IsFresh);
            // As the start does for a fresh logger with no devices: a new id, then marked fresh.
            first.SetNewSessionID();
            first.MarkLoggerAsFresh();
            // As MainForm.HW_OnStateChanged saves the session.
            var saved = new DataSaver("session");
            first.SaveStateData(saved);
            string file = Path.Combine(sr.GetDataLocationRoot(), "Sessions", "SessionID_" + first.SessionID + ".plf");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            saved.Save(file);
            DataSaver.WaitForSaves();

            var resumed = Connect().GetSession();
            Assert.Equal(first.SessionID, resumed.ID);
            Assert.NotNull(resumed.Data);

            File.Delete(file);
            var fresh = Connect();
            Assert.True(fresh.GetSession().IsFresh);
            Assert.Null(fresh.GetSession().Data);

            // A logger that holds a session (devices attached, so not marked fresh) whose file is not here.
            fresh.SetNewSessionID();
            var elsewhere = Connect().GetSession();
            Assert.False(elsewhere.IsFresh);
            Assert.Null(elsewhere.Data);

            // The logger is left without a session, as "clean session" leaves it.
            var last = Connect();
            last.GetSession();
            last.ClearSession();
            Thread.Sleep(200);
        }

        /// <summary>
        /// The console's "set" on a Linear Interpolator: a value its table can't take is refused
        /// ("Set property failed") and the table stays as it was.
        /// </summary>
        [Fact]
        public void ATableRefusesAPointPastItsLengthAndAnUnreadableType()
        {
            var hw = ProgramResources.StartVirtualLogger();
            var table = hw.MakeNewQuantity(ClassIDs.Defined.LinearInterpolator);
            Assert.True(table.setPropertyValue("type", "2"));
            Assert.False(table.setPropertyValue("x5", "1"));
            Assert.False(table.setPropertyValue("type", "abc"));
            Assert.Equal("2", table.getPropertyValue("type"));
        }
    }
}
