using JalnoNor.Controls.Quantity;
using JalnoNor.Forms;
using JalnoNor.Widgets;
using System.Threading;

namespace JalnoNor.Wizard
{
    public class UIExtensionLayout : LayoutSetup
    {

        /// <summary>
        /// Uses no quantity configurations, so QuantityConfigurationSets is null.
        /// </summary>
        public UIExtensionLayout() : base(null)
        {

        }

        public override void Populate(MainForm mainForm)
        {
            // The extension is made from the PhysUI's UIExtensionUnit quantity that CreateMenu found.
            UIExtension.ExtendUI(mainForm.HW.quantities.Qs.Find(q => (PhysLoggerMath.Quantity.ClassIDs.Defined)q.ClassID == PhysLoggerMath.Quantity.ClassIDs.Defined.UIExtensionUnit), mainForm.Pages);
            mainForm.Pages.DefaultUIExtension.PageAdded(mainForm.Pages.AddNewPage(mainForm.Pages.DefaultUIExtension, false));
            // Waits on a background thread so the new page can settle before the extensions menu
            // is opened on its Widgets tab.
            new Thread(
                new ThreadStart(()=> {
                    Thread.Sleep(2000);
                    mainForm.ShowChoosePlotsMenu(null, null);
                    Thread.Sleep(300);
                    mainForm.QMenu.GotoTab("Widgets");
                })).Start();
        }
    }
}
