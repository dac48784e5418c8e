using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using JalnoNor;
using JalnoNor.Controls;
using JalnoNor.Forms;
using JalnoNor.Graphics;
using Xunit;

namespace Program.Tests
{
    public class RightToLeftTests
    {
        /// <summary>
        /// With a right-to-left language (F11) the form is drawn mirrored, and the mouse events are
        /// mirrored back (DXForm): a drag let go over a drop zone drawn at the window's right edge
        /// is dropped there.
        /// </summary>
        [Fact]
        public void InRightToLeftADragLetGoOverADropZoneIsDroppedThere()
        {
            _ = ProgramResources.Shared;
            var sr = new SharedResources((DXForm)null);
            var form = new DXForm(true, sr);
            sr.Graphics = new HybridGraphics();
            sr.SelectedLanguage = sr.SupportedLanguages.First(l => l.IsRTL);
            var zone = (DropZone)form.AddDXControl(new DropZone("zone", sr, 0, 0, 100, 100));
            bool dropped = false;
            zone.OnCheckPackageForAdvertisementRequest += (s, e) => e.Response = DropResult.Accept;
            zone.OnPackageDropped += (s, e) => dropped = true;
            void mouse(string handler) => typeof(DXForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { form, new MouseEventArgs(MouseButtons.Left, 0, form.Width - 50, 50, 0) });

            form.ShowAsGhost(new RectangularPatch("package", sr, new VisualState(0, 0, 10, 10)));
            mouse("DXFromMouseMove");
            mouse("DXForm_MouseUp");

            Assert.True(dropped);
        }
    }
}
