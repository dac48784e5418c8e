/*
 * Lays out the widgets of every configured step that is an output step across the main form's
 * pages. It first opens and shows one new page, and each time a widget doesn't fit on the current
 * page it adds a new page.
 */
using JalnoNor.Controls.Quantity;
using JalnoNor.Forms;
using System.Collections.Generic;
using System.Linq;

namespace JalnoNor.Wizard
{
    public class AllWidgetsLayoutSetup : LayoutSetup
    {
        /// <summary>
        /// Every step must implement IQuantityConfigurationInfo, because ToList runs the casts in
        /// the constructor and a step that doesn't implement it throws InvalidCastException here.
        /// </summary>
        public AllWidgetsLayoutSetup(List<WizardQuantityConfigurationStep> steps) : base(steps.Select(s => (IQuantityConfigurationInfo)s).ToList())
        {

        }

        public override void Populate(MainForm mainForm)
        {
            var widgetHolder = mainForm.Pages.AddNewPage();
            mainForm.Pages.GotoPage(widgetHolder);
            foreach (var step in QuantityConfigurationSets)
                if (step is IOutputConfigurationInfo)
                {
                    foreach(var widget in ((IOutputConfigurationInfo)step).GetWidgets())
                    {
                        if (widget == null) continue;
                        // Only the first page is navigated to; pages added later for overflow are
                        // not shown by this loop.
                        var success = widgetHolder.MakeSpaceForNewWidget(widget);
                        if (!success)
                        {
                            // The widget goes onto the fresh page without a second space check,
                            // and later widgets keep filling this page.
                            widgetHolder = mainForm.Pages.AddNewPage();
                        }
                        widgetHolder.AddWidget(widget);
                    }
                    
                }
        }
    }
}
