using System.Linq;
using JalnoNor;
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.Wizard;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The main form, made as Program_DNC.Main makes it and not shown, on the virtual logger as
    /// the start (MainForm.Startup.cs) attaches it: stopped while the session is read.
    /// </summary>
    [Collection("emulation")]
    public class MainFormTests
    {
        static MainForm MakeForm(VirtualPhysLoggerHW hw)
        {
            _ = ProgramResources.Shared;
            var resources = new SharedResources((DXForm)null);
            var form = new MainForm(resources, true);
            resources.Graphics = new HybridGraphics();
            form.HW = hw;
            hw.stopFire(true);
            return form;
        }

        /// <summary>
        /// A workspace saved with a PhysCloud attached, opened on top of a session without it, is
        /// refused after the bus scan (MainForm.Workspaces.cs ApplyUserTemplate); the logger runs again for
        /// the plots made next.
        /// </summary>
        [Fact]
        public void AWorkspaceRefusedForAMissingDeviceLeavesTheLoggerRunning()
        {
            PhysLoggerMachine.DevicesToEmulate.Add("PhysCloud");
            var withCloud = ProgramResources.StartVirtualLogger();
            // As MainForm.HW_OnStateChanged saves the session a workspace is saved from.
            var saved = new DataSaver("session");
            ProgramResources.WithForm.SaveStateData(saved);
            withCloud.SaveStateData(saved);

            var hw = ProgramResources.StartVirtualLogger();
            var form = MakeForm(hw);
            form.ApplyUserTemplate("workspace", false, saved);
            Assert.True(hw.CanFire);
        }

        /// <summary>
        /// The Q page opened with no page, then a workspace opened from it adds its page
        /// (WidgetPagesCollection.ApplyUserTemplate): the Q page stays on top and takes the clicks.
        /// </summary>
        [Fact]
        public void TheQPageStaysAboveAPageAddedUnderIt()
        {
            var form = MakeForm(ProgramResources.StartVirtualLogger());
            var bottomPane = form.DXControls.Single(c => c.Name == "Bottom pane");
            bottomPane.DXControls.Single(c => c.Name == "q page").NotifyClick();
            // As WidgetPagesCollection.ApplyUserTemplate adds the workspace's page and shows it.
            form.Pages.GotoPage(form.Pages.AddNewPage(dontAnimate: true));
            Assert.Same(bottomPane, DXControl.GetDXControlsZOrdered(form.DXControls).Last());
        }
    }
}
