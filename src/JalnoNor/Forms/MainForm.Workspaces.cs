/*
 * Applies a saved template or a wizard layout to the main form and re-registers hardware
 * quantities with the quantities holder. ApplyUserTemplate closes dialogs and loads the session.
 * It then fully resets the hardware or rescans the bus, and checks that the connected devices meet
 * the template's needs. On success it applies the template to the hardware, re-adds quantities and
 * rebuilds pages before firing resumes. Quantities at index 0–6 without a parent device go through
 * AddHWQuantity, and those at 7 and up through AddQuantity.
 */
using System.IO;
using System.Linq;
using System.Threading;
using JalnoNor.Controls;
using JalnoNor.Controls.Quantity;
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath.Quantity;
using static JalnoNor.SharedResources;
using JalnoNor.Widgets;
using JalnoNor.Widgets.Plotting;
using JalnoNor.Wizard;
// ReSharper disable InconsistentNaming

namespace JalnoNor.Forms
{
    public partial class MainForm : DXForm
    {
        /// <summary>
        /// When reset is true, the hardware is restarted under a new session ID; otherwise only the
        /// bus is rescanned. The same session is later checked against the connected devices.
        /// </summary>
        public override void ApplyUserTemplate(string title, bool reset, DataSaver session)
        {
            EventLogs.LogEvent(EventLogs.LogType.AppEvent, tag, "Applying user template");

            // Iterating a copy means the loop does not rely on Dialogs staying unchanged while
            // each dialog closes.
            foreach (RectangularPatch di in Dialogs.ToArray()) di.CloseDialog();

            SharedResources.ResumeSessionData(session);

            DXMessageBox waitMsg = DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy).ShowDialog();

            if (reset)
            {
                // Current quantities leave the holder before the reset, so the ones re-added
                // afterwards are not registered twice.
                foreach (LoggerTerminalQuantity q in HW.quantities.Qs)
                    quantitiesHolder.RemoveQuantity(q);

                EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Clear session for template");
                //на всякий случай очищаем сессию для того, чтобы загружался именно шаблон.
                string path = Path.Combine(SharedResources.GetDataLocationRoot(), "Sessions", "SessionID_" + HW.SessionID + ".plf"); //Ссылка на файл сессии.
                if (File.Exists(path)) File.Delete(path);
                HW.ClearSession();
                HW.HWReset(true);
                Pages.ClearAll();

                Thread.Sleep(1000);
                HW.begin(true);

                // Emptying the output and firing index lists keeps indices from the previous
                // session out of the template's setup.
                HW.quantities.OutputQIndices.Clear();
                HW.quantities.FiringQIndices.Clear();
                HW.SetNewSessionID();

                if (HW.Devices.Count == 0) HW.MarkLoggerAsFresh();

                // The filter keeps only quantities that have a real visual, no parent device and
                // an index below 7. For example, index 3 with a visual and no device is added, but
                // index 3 owned by a device is skipped.
                foreach (LoggerTerminalQuantity q in HW.quantities.Qs)
                {
                    if (q.Visual == null) continue;
                    if (q.Visual is NullQuantityVisualGenerator) continue;
                    if (q.ParentDevice != null) continue;
                    if (q.QIndex >= 7) continue;
                    quantitiesHolder.AddHWQuantity(q);
                }

                for (int i = 7; i < HW.quantities.Qs.Count; i++)
                    quantitiesHolder.AddQuantity(HW.quantities.Qs[i]);
            }
            else
                RescanTheBusWithUIUpdate();

            // missingDevices pairs each missing device with a required count; an empty result lets
            // the template apply.
            var missingDevices = HW.CheckTemplateCompatibleWithDevices(session);

            if (missingDevices.Count > 0)
            {
                foreach (RectangularPatch dialog in Dialogs.ToArray()) dialog.CloseDialog();

                // n totals the counts: two of one device and one of another give n = 3, so the
                // plural wording is used and the lines read like "2x …".
                int n = missingDevices.Sum((cp) => cp.Value);

                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error).SetTitle("Oops!")
                    .SetMessage(MultilingualText.Add("The template cannot be used because " + title + " requires " + (n > 1 ? "some devices which are" : "a device that is") + " not connected to the PhysLogger.\n", string.Join("\n", missingDevices.Select((cp) => cp.Value + "x " + cp.Key.ParseName())))).AddButton("OK", DXMessageBox.ButtonStyle.OK, true).ShowDialog();
                // The reset or the bus scan above stopped the logger; it runs again unchanged.
                HW.beginFire();
            }
            else
            {
                // Autosave stays off while the template rewrites hardware state and is switched
                // back on once the quantities are registered.
                HW.AutoSaveStateChanges = false;
                HW.stopFire();
                HW.ApplyUserTemplate(session);
                // Time is reset only after a full reset, so a rescanned session keeps its running
                // time.
                if (reset) HW.ResetTime();

                //add all HW-taken automatically named quantities
                for (int i = 0; i < 7; i++)
                {
                    var q = HW.quantities.Qs[i];
                    if (q.Visual == null) continue;
                    if (q.Visual is NullQuantityVisualGenerator) continue;
                    if (q.ParentDevice != null) continue;
                    if (q.QIndex >= 7) continue;
                    quantitiesHolder.AddHWQuantity(q);
                }

                //after that go on manually added quantities, because the quantities holder has not mentioned some of the custom quantities yet.
                for (int i = 7; i < HW.quantities.Qs.Count; i++)
                    quantitiesHolder.AddQuantity(HW.quantities.Qs[i]);

                HW.AutoSaveStateChanges = true;
                HW.NotifyUIStateChanged();


                Pages.ApplyUserTemplate(session, HW);
                // Live plots on the current page are cleared so they do not show data from before
                // the template was applied.
                if (Pages.Pages.Count > 0) foreach (var widget in Pages.CurrentPage.Widgets) if (widget is LivePlots) ((LivePlots)widget).ClearData();
                waitMsg.CloseDialog();
                foreach (RectangularPatch di in Dialogs.ToArray()) di.CloseDialog();
                // Firing resumes only after pages are built.
                HW.beginFire();
            }
        }

        public void ApplyLayoutAtWizardEnd(LayoutSetup selectedLayout)
        {
            EventLogs.LogEvent(EventLogs.LogType.AppEvent, tag, "Applying layout");
            HW.AutoSaveStateChanges = false;
            // With a null layout nothing is populated, but custom quantities are still added
            // below.
            if (selectedLayout != null) selectedLayout.Populate(this);

            for (int i = 0; i < HW.quantities.Qs.Count; i++)
            {
                LoggerTerminalQuantity q = HW.quantities.Qs[i];
                if (q.QIndex < 7) continue; //Internal quantities should already be added.
                if (q.ParentDevice != null) continue; //Quantities from devices should already be added
                quantitiesHolder.AddQuantity(q);
            }
            // Autosave is turned back on before the UI is told the state changed.
            HW.AutoSaveStateChanges = true;
            HW.NotifyUIStateChanged();
        }
    }
}
