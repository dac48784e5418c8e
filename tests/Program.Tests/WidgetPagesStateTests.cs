using System.Linq;
using System.Threading;
using JalnoNor;
using JalnoNor.Controls;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Widgets;
using JalnoNor.Wizard;
using Xunit;

namespace Program.Tests
{
    [Collection("emulation")]
    public class WidgetPagesStateTests
    {
        /// <summary>
        /// A session with an extension page and a page without (a slider made after "Create → User
        /// Interface") resumes the second page without the extension (MainForm.Startup.cs Resume).
        /// </summary>
        [Fact]
        public void OnlyThePageSavedWithTheExtensionResumesWithIt()
        {
            var sr = ProgramResources.WithForm;
            var hw = ProgramResources.StartVirtualLogger();
            // Any bus device's quantity stands for the PhysUI's (PhysUI opens a window).
            PhysLoggerMachine.DevicesToEmulate.Add("PhysCloud");
            Assert.True(hw.begin(true));
            var pages = new WidgetPagesCollection(sr, sr.ParentForm, 0, 0, 1366, 768);
            pages.OnStateChanged += (s, e) => { };
            pages.AddNewPage(dontAnimate: true);
            pages.AddNewPage(dontAnimate: true);
            var saved = new DataSaver("session");
            pages.SaveLayoutData(saved);
            var uiext = saved.FindNode("uiextension");
            uiext.Args["q index"] = hw.Devices[0].Quantities[0].QIndex.ToString();
            uiext.Args["width"] = "480";
            uiext.Args["height"] = "320";
            uiext.Nodes.Add(new DataSaver("sharedwith") { Args = { ["count"] = "0" } });
            uiext.Nodes.Add(new DataSaver("outputqs") { Args = { ["count"] = "0" } });
            saved.FindNode("pages").Nodes[0].Args["has ui extension"] = "True";

            var resumed = new WidgetPagesCollection(sr, sr.ParentForm, 0, 0, 1366, 768);
            resumed.OnStateChanged += (s, e) => { };
            resumed.ResumeState(saved, hw);

            Assert.Same(resumed.DefaultUIExtension, resumed.Pages[0].UIExtension);
            Assert.Null(resumed.Pages[1].UIExtension);
            Assert.Equal(new[] { true, false }, resumed.Pages.Select(p => p.DXControls.Any(c => c.Name == "ext label")));
        }

        /// <summary>
        /// A scan that removed the PhysUI leaves the session with no extension ("q index" -1) and
        /// its page saved with it; the page resumes plain.
        /// </summary>
        [Fact]
        public void APageSavedWithAGoneExtensionResumesPlain()
        {
            var sr = ProgramResources.WithForm;
            var hw = ProgramResources.StartVirtualLogger();
            var pages = new WidgetPagesCollection(sr, sr.ParentForm, 0, 0, 1366, 768);
            pages.OnStateChanged += (s, e) => { };
            pages.AddNewPage(dontAnimate: true);
            var saved = new DataSaver("session");
            pages.SaveLayoutData(saved);
            saved.FindNode("pages").Nodes[0].Args["has ui extension"] = "True";

            var resumed = new WidgetPagesCollection(sr, sr.ParentForm, 0, 0, 1366, 768);
            resumed.OnStateChanged += (s, e) => { };
            resumed.ResumeState(saved, hw);
            Assert.Null(resumed.Pages[0].UIExtension);
        }

        /// <summary>
        /// A PhysUI page resumed, then a scan with a PhysUI attached anew removes the session's
        /// gone unit (MainForm.Startup.cs HW_OnHWQuantityRemoved): the page is left plain, and "Create →
        /// User Interface" (UIExtensionLayout) makes an extension on the new unit.
        /// </summary>
        [Fact]
        public void AnExtensionGoesWithItsUnitAndANewUnitTakesTheNext()
        {
            var sr = ProgramResources.WithForm;
            PhysLoggerMachine.DevicesToEmulate.Add("PhysUI");
            var hw = ProgramResources.StartVirtualLogger();
            hw.SetNewSessionID();
            var unit = hw.quantities.Qs.Find(q => q.ClassID == ClassIDs.Defined.UIExtensionUnit);
            var pages = new WidgetPagesCollection(sr, sr.ParentForm, 0, 0, 1366, 768);
            pages.OnStateChanged += (s, e) => { };
            UIExtension.ExtendUI(unit, pages);
            pages.DefaultUIExtension.PageAdded(pages.AddNewPage(pages.DefaultUIExtension, true));
            var saved = new DataSaver("session");
            pages.SaveLayoutData(saved);
            hw.SaveStateData(saved);
            Thread.Sleep(200);

            var next = ProgramResources.StartVirtualLogger(saved);
            var resumed = new WidgetPagesCollection(sr, sr.ParentForm, 0, 0, 1366, 768);
            resumed.OnStateChanged += (s, e) => { };
            resumed.ResumeState(saved, next);
            next.OnHWQuantityRemoved += q => { if (q == resumed.DefaultUIExtension?.BaseQuantity) resumed.DropUIExtension(); };
            PhysLoggerMachine.DevicesToEmulate.Add("PhysUI");
            ProgramResources.ScanTheBus(next);
            Assert.Null(resumed.DefaultUIExtension);
            Assert.Null(resumed.Pages[0].UIExtension);
            Assert.DoesNotContain(resumed.Pages[0].DXControls, c => c.Name == "ext label");

            var newUnit = next.quantities.Qs.Find(q => q.ClassID == ClassIDs.Defined.UIExtensionUnit);
            UIExtension.ExtendUI(newUnit, resumed);
            Assert.Same(newUnit, resumed.DefaultUIExtension.BaseQuantity);
            next.ClearSession();
            Thread.Sleep(200);
        }

        /// <summary>
        /// A click on a page's preview and a page closed by its "x" write the session (MainForm.cs
        /// Pages.OnStateChanged), and Resume shows the page that was on screen.
        /// </summary>
        [Fact]
        public void AClosedPageStaysGoneAndResumeShowsThePageLeft()
        {
            var sr = ProgramResources.WithForm;
            var hw = ProgramResources.StartVirtualLogger();
            var pages = new WidgetPagesCollection(sr, sr.ParentForm, 0, 0, 1366, 768);
            DataSaver saved = null;
            pages.OnStateChanged += (s, e) => { saved = new DataSaver("session"); pages.SaveLayoutData(saved); };
            for (int i = 0; i < 3; i++)
                pages.AddNewPage(dontAnimate: true);
            var previews = pages.NavigationPane.DXControls.OfType<PreviewControl>().ToList();

            previews[0].NotifyClick();
            Assert.Equal("0", saved.FindNode("pages").Args["active page"]);
            previews[2].DXControls.First(c => c.Name.StartsWith("remove page")).NotifyClick();
            Assert.Equal(2, saved.FindNode("pages").Nodes.Count);

            var resumed = new WidgetPagesCollection(sr, sr.ParentForm, 0, 0, 1366, 768);
            resumed.OnStateChanged += (s, e) => { };
            resumed.ResumeState(saved, hw);
            Assert.Equal(2, resumed.Count);
            Assert.Same(resumed.Pages[0], resumed.CurrentPage);
        }
    }
}
