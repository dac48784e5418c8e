/*
 * Bottom-pane actions and directive-area events for the main form: pausing and resuming playback,
 * clearing live plots, resetting the whole session, rescanning the device bus, animating the
 * bottom pane, and reading and writing logger EEPROM in chunks. The clear paths share one order:
 * stop hardware firing with HW.stopFire(false), clear widget data, optionally call HW.ResetTime,
 * then restart with HW.beginFire. The isPaused and isRecording flags gate these handlers, and
 * Pages supplies the widgets they act on. Long work runs on new threads so busy dialogs can show
 * while the hardware resets or rescans.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using SkiaSharp;
using JalnoNor.PhysLoggerMath;
using JalnoNor.Widgets;
using JalnoNor.Widgets.Plotting;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath.Quantity;
using static JalnoNor.SharedResources;
using JalnoNor.Controls;
using JalnoNor.Controls.Quantity;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Windows.Forms;
using System.Net.Sockets;

namespace JalnoNor.Forms;

public partial class MainForm : DXForm
{
    /// <summary>
    /// Toggles between paused and playing. It flips isPaused, pauses or resumes every LivePlots
    /// widget on every page, swaps the play/pause button images, and pauses or resumes the
    /// hardware. It does nothing while recording.
    /// </summary>
    void clearAction(object s, MouseEventArgs e)
    {
        if (isRecording) return;

        if (isPaused)
        {
            isPaused = false;

            foreach (var page in Pages.Pages)
            {
                foreach (IPhysLoggerWidget widget in page.Widgets)
                {
                    if (widget is LivePlots)
                    {
                        ((LivePlots)widget).ResumePlayback();
                    }
                }
            }

            // Images show the action the button will take next: "pause" images once playback
            // resumes, "play" images once it is paused.
            playPauseB.VisualStates.SetImage(SharedResources.GetDXImage("pause_active"));
            playPauseB.VisualStates.NormalVisualState.Image = SharedResources.GetDXImage("pause");

            HW.Resume();
        }
        else
        {
            isPaused = true;

            foreach (var page in Pages.Pages)
            {
                foreach (IPhysLoggerWidget widget in page.Widgets)
                {
                    if (widget is LivePlots)
                    {
                        ((LivePlots)widget).PausePlayback();
                    }
                }
            }

            playPauseB.VisualStates.SetImage(SharedResources.GetDXImage("play_active"));
            playPauseB.VisualStates.NormalVisualState.Image = SharedResources.GetDXImage("play");

            HW.Pause();
        }
    }

    /// <summary>
    /// Clears live plot data and restarts hardware firing, with choices that depend on how many
    /// LivePlots widgets exist across all pages. With none, nothing happens. With exactly one, the
    /// current page is cleared and time is reset without asking. With more than one, a dialog
    /// offers the current page, all pages, or cancel.
    /// </summary>
    void recordAction(object s, MouseEventArgs e)
    {
        if (isRecording) return;

        int nLivePlots = 0;

        foreach (var page in Pages.Pages)
        {
            foreach (IPhysLoggerWidget widget in page.Widgets)
            {
                if (widget is LivePlots) nLivePlots++;
            }
        }

        // Each dialog button's action runs only when that button is chosen. No hardware or plot
        // state changes until then.
        if (nLivePlots > 1)
        {
            DXMessageBox.Build(SharedResources, DXMessageBox.Style.Warn)
               .SetTitle("Clear the Live Plots")
               .SetMessage($"There are multiple live plots setup on different pages of the work spaces. " +
               $"I want to clear plots on ")

               .AddButton("current page only", DXMessageBox.ButtonStyle.OK,
               () =>
               {
                   //pause if playing
                   if (isPaused)
                   {
                       // When paused, the play/pause button is clicked through NotifyClick before
                       // firing stops, so clearing never leaves the form in the paused state.
                       playPauseB.NotifyClick();
                   }

                   HW.stopFire(false);

                   // True if any live plot on the current page binds ClockTime as its X series or
                   // as any Y series.
                   bool hasTimeAxes = Pages.CurrentPage.Widgets.OfType<LivePlots>().Any(
                       lp => lp.xYPlotters.Any(
                       xyp => xyp.XSeries.BindingQuantity.ClassID.ID == ClassIDs.Defined.ClockTime ||
                       xyp.YAxis.DataSeries.Any(
                       ys => ys.BindingQuantity.ClassID.ID == ClassIDs.Defined.ClockTime))
                       );

                   // True if any live plot on another page also binds ClockTime. Resetting time
                   // would then affect those pages too, which is why the extra question follows.
                   bool hasTimeAssociations = Pages.Pages.FindAll(p => p != Pages.CurrentPage).Any(
                       p => p.Widgets.OfType<LivePlots>().Any(
                       lp => lp.xYPlotters.Any(
                       xyp => xyp.XSeries.BindingQuantity.ClassID.ID == ClassIDs.Defined.ClockTime ||
                       xyp.YAxis.DataSeries.Any(
                       ys => ys.BindingQuantity.ClassID.ID == ClassIDs.Defined.ClockTime))
                       ));

                   // The second dialog appears only when both conditions hold. Otherwise only the
                   // current page is cleared.
                   if (hasTimeAxes & hasTimeAssociations)
                   {
                       DXMessageBox.Build(SharedResources, DXMessageBox.Style.Question)
                           .SetTitle("Clearing Data With Time Quantity")
                           .SetMessage("Clearing data on this page will also reset PhysLogger time quantity. " +
                            "This means that it will also clear data on all the live plots where time is used even if its on a different page." +
                            " I want to")

                           .AddButton("clear all of those live plots", DXMessageBox.ButtonStyle.OK,
                           () =>
                           {
                               //clear the data
                               foreach (var page in Pages.Pages)
                               {
                                   foreach (IPhysLoggerWidget widget in page.Widgets)
                                   {
                                       if (widget is LivePlots)
                                       {
                                           // The test covers the whole page, not just this widget.
                                           // If one live plot on a page uses time, every live plot
                                           // on that page is cleared. For example, a page with a
                                           // time plot and a non-time plot loses data from both.
                                           bool localHasTime = page.Widgets.OfType<LivePlots>().Any(
                                               lp => lp.xYPlotters.Any(
                                               xyp => xyp.XSeries.BindingQuantity.ClassID.ID == ClassIDs.Defined.ClockTime ||
                                               xyp.YAxis.DataSeries.Any(
                                               ys => ys.BindingQuantity.ClassID.ID == ClassIDs.Defined.ClockTime))
                                               );

                                           if (localHasTime)
                                               ((LivePlots)widget).ClearData();
                                       }
                                   }
                               }

                               // Time is reset only after all time-using pages are cleared, so no
                               // plot keeps samples stamped against the old clock.
                               HW.ResetTime();

                               HW.beginFire();
                           }, true)
                           .AddButton("go back and recheck", DXMessageBox.ButtonStyle.Cancel,
                           () =>
                           {
                               // Firing was stopped before this dialog, so going back must restart
                               // it.
                               HW.beginFire();
                           }, true)
                           .ShowDialog(800);
                   }
                   else
                   {
                       //clear the data
                       foreach (IPhysLoggerWidget widget in Pages.CurrentPage.Widgets)
                       {
                           if (widget is LivePlots)
                           {
                               ((LivePlots)widget).ClearData();
                           }
                       }

                       // Extrema min/max values are reset only on this current-page path.
                       foreach (IPhysLoggerWidget widget in Pages.CurrentPage.Widgets)
                       {
                           if (widget is Extrema)
                           {
                               ((Extrema)widget).ResetMinMax();
                           }
                       }

                       // The time quantity is reset only if this page's plots use it. Non-time
                       // plots elsewhere keep their data running against the same clock.
                       if (hasTimeAxes) HW.ResetTime();

                       HW.beginFire();
                   }
               }, true)
               .AddButton("all the pages", DXMessageBox.ButtonStyle.Extra,
               () =>
               {
                   //pause if playing
                   if (isPaused)
                   {
                       playPauseB.NotifyClick();
                   }

                   HW.stopFire(false);

                   // Every page is cleared, so resetting time here cannot leave any plot out of
                   // step.
                   foreach (var page in Pages.Pages)
                   {
                       foreach (IPhysLoggerWidget widget in page.Widgets)
                       {
                           if (widget is LivePlots)
                           {
                               ((LivePlots)widget).ClearData();
                           }
                       }
                   }

                   HW.ResetTime();

                   HW.beginFire();
               }, true)
               .AddButton("Cancel", DXMessageBox.ButtonStyle.Cancel, true)

               .ShowDialog(800);
        }
        else if (nLivePlots == 1)
        {
            //pause if playing
            if (isPaused) playPauseB.NotifyClick();

            // Only the current page's widgets are searched for the single live plot.
            HW.stopFire(false);

            //clear the data
            foreach (IPhysLoggerWidget widget in Pages.CurrentPage.Widgets)
            {
                if (widget is LivePlots)
                {
                    ((LivePlots)widget).ClearData();
                }
            }

            HW.ResetTime();

            HW.beginFire();
            return;
        }
    }

    /// <summary>
    /// After confirmation, fully resets the session. A background thread closes docked dialogs,
    /// removes the hardware quantities from quantitiesHolder, deletes the session file, and clears
    /// the session. It then asks the user to unplug unused instruments. Once that prompt closes, a
    /// second thread resets the hardware, clears pages, restarts, and rebuilds the quantity list.
    /// </summary>
    private void rebootAction(object s, MouseEventArgs e)
    {
        DXMessageBox.Build(SharedResources, DXMessageBox.Style.Warn)
               .SetTitle("choose an option", true)
               .SetMessage($"This will clear all the changes you" +
               $" have applied to PhysLogger and make it just like new.")
               .AddButton("I want to clear everything", DXMessageBox.ButtonStyle.OK,
               () =>
               {
                   new Thread(() =>
                   {
                       //close all the docked dialog
                       foreach (var item in Dialogs)
                       {
                           item.CloseDialog();
                       }

                       // Shown from the worker thread, so the UI thread is not blocked while the
                       // one-second wait and the teardown run.
                       DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy).ShowDialog(800);
                       Thread.Sleep(1000);

                       foreach (var quantity in HW.quantities.Qs)
                           quantitiesHolder.RemoveQuantity(quantity);

                       EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "On demand clear session");
                       // The file sits under the data root as Sessions/SessionID_<id>.plf. It is
                       // deleted only if it exists.
                       string sessionFile = Path.Combine(SharedResources.GetDataLocationRoot(), "Sessions",
                           "SessionID_" + HW.SessionID.ToString() + ".plf");
                       if (File.Exists(sessionFile)) File.Delete(sessionFile);

                       HW.ClearSession();
                       var ip = DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform)
                       .SetTitle("Unplug instruments")
                       .SetMessage($"If there are any unused PhysInstruments connected to PhysLogger, " +
                       $"kindly remove them now.")

                       .AddButton("Continue", DXMessageBox.ButtonStyle.OK,
                       () =>
                       {
                       }, true);

                       //close all the docked dialog
                       foreach (var item in Dialogs)
                       {
                           item.CloseDialog();
                       }

                       // The handler is attached before ip.ShowDialog, so the hardware reset
                       // starts only after the user dismisses the unplug prompt.
                       ip.OnDialogClosed += (sd, ed) =>
                       {
                           new Thread(() =>
                           {
                               DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy).ShowDialog(800);
                               // The order matters: reset the hardware and clear pages, wait, call
                               // begin(true) to restart, then assign a new session ID before the
                               // fresh-or-notify choice.
                               HW.HWReset(true);


                               Pages.ClearAll();
                               Thread.Sleep(1000);


                               HW.begin(true);
                               HW.SetNewSessionID();
                               // With no devices found after restart, the logger is marked fresh;
                               // with devices, the session file is written for the next start.
                               if (HW.Devices.Count == 0) HW.MarkLoggerAsFresh(); else HW.NotifyUIStateChanged();


                               // Quantities at QIndex 0–6 come back as hardware quantities only if
                               // they have a visual, the visual is not a
                               // NullQuantityVisualGenerator, and they have no parent device.
                               foreach (var q in HW.quantities.Qs)
                               {
                                   if (q.Visual == null) continue;
                                   if (q.Visual is NullQuantityVisualGenerator) continue;
                                   if (q.ParentDevice != null) continue;
                                   if (q.QIndex >= 7) continue;

                                   quantitiesHolder.AddHWQuantity(q);
                               }

                               // Here the cut is by list position, not QIndex. With 10 quantities
                               // in Qs, positions 7, 8 and 9 are added through AddQuantity.
                               for (int i = 7; i < HW.quantities.Qs.Count; i++)
                                   quantitiesHolder.AddQuantity(HW.quantities.Qs[i]);


                               //close all the docked dialog
                               foreach (var item in Dialogs)
                               {
                                   item.CloseDialog();
                               }

                               // Firing restarts only after quantities are re-registered and
                               // dialogs are closed.
                               HW.beginFire();
                           }).Start();
                       };
                       ip.ShowDialog(800);
                   }).Start();

               }, true)
               .AddButton("No, take me back", DXMessageBox.ButtonStyle.Cancel, true)

               .ShowDialog(true);
    }

    /// <summary>
    /// Rescans the bus on a background thread behind a busy dialog, restarts firing, then closes
    /// the dialog.
    /// </summary>
    void fastListAction(object s, MouseEventArgs e)
    {
        new Thread(() =>
        {
            DXMessageBox busyD = DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy).ShowDialog(true);
            RescanTheBusWithUIUpdate();
            HW.beginFire();
            busyD.CloseDialog();
        }).Start();
    }

    private void debugArea_RequestResize(object sender, EventArgs e)
    {
        // After a one-second delay, animates the bottom pane to a 60-pixel strip whose top is 66
        // pixels above the window's bottom, leaving a 6-pixel gap. For a window 800 high: top 734,
        // bottom edge 794.
        new Thread(() =>
        {
            Thread.Sleep(1000);
            VisualState toS = BottomPaneContainer.VisualStates.NormalVisualState.Clone();
            toS.Height = 60;
            toS.Top = SharedResources.WindowSize.Height - 66;

            BottomPaneContainer.VisualStates
            .AnimateInto(toS, VisualState.MixType.EaseInEaseOut, 500);
        }).Start();
    }

    private void debugArea_BeginSizeAnimation(object sender, EventArgs e)
    {
        // Moves the top to 0 and adds the old top to the height, so the bottom edge stays put
        // while the pane grows upward. For example, top 734 and height 60 become top 0 and height
        // 794.
        new Thread(() =>
        {
            Thread.Sleep(1000);
            VisualState toS = BottomPaneContainer.VisualStates.NormalVisualState.Clone();
            toS.Height += toS.Top;
            toS.Top = 0;

            BottomPaneContainer.VisualStates
            .AnimateInto(toS, VisualState.MixType.EaseInEaseOut, 500);
        }).Start();
    }

    private void _directiveArea_FullyLoaded(object sender, EventArgs e)
    {
        //after building a new session, hardware might not have loaded properly
        //thereofre update the UI as soon as we load
        HW?.NotifyUIStateChanged();
    }

    /// <summary>
    /// While this is false, hardware state changes are not auto-saved until the EnableSaving event
    /// sets it back.
    /// </summary>
    private void _directiveArea_DisableSaving(object sender, EventArgs e)
    {
        HW.AutoSaveStateChanges = false;
    }

    private void _directiveArea_EnableSaving(object sender, EventArgs e)
    {
        HW.AutoSaveStateChanges = true;
    }

    private void _directiveArea_OnShutdown(object sender, EventArgs e)
    {
        HW?.ShutDown();
    }

    /// <summary>
    /// If the rescan fails, offers two choices. "Try again" calls this method again, which can show
    /// the dialog again each time it fails. "Clear everything" clears the session, resets the
    /// hardware and exits. On success, the device list is updated.
    /// </summary>
    void RescanTheBusWithUIUpdate()
    {
        if (!HW.RescanTheBus())
        {
            DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform)
                    .SetTitle("Oh oh...")
                    .SetMessage($"PhysLogger cannot continue because of a faulty wire or malfunctioning PhysInstrument. " +
                    $"It is recomended that you unplug any recently plugged digital PhysInstruments and try again. \n" +
                    $"If the problem persists, try clearing the session and starting from scratch.")

                    .AddButton("Try again", DXMessageBox.ButtonStyle.OK,
                    () =>
                    {
                        RescanTheBusWithUIUpdate();
                    }, true)

                    .AddButton("Clear everything and try again", DXMessageBox.ButtonStyle.Extra,
                    () =>
                    {
                        var busyDialog = DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy).ShowDialog(true);
                        HW.ClearSession();
                        HW.HWReset(true);
                        busyDialog.CloseDialog();

                        // The application exits after the reset rather than continuing with the
                        // cleared hardware.
                        Exit();
                    }, true)
                    .ShowDialog(true);
        }
        else
            UpdateDevicesAfterBusRescan();
    }

    /// <summary>
    /// Reads len8 bytes starting at EEPROM address start, in requests of at most 50 bytes. If any
    /// response is null, has null data, or is empty, the whole read returns null and bytes already
    /// gathered are dropped. A len8 of 0 returns an empty array.
    /// </summary>
    private byte[] ReadEEPROMData(ushort start, ushort len8)
    {
        Console.WriteLine("Reading EEPROMM Data");
        List<byte> eepData = new List<byte>();

        for (ushort chunk = 50, offset = 0; offset < len8; offset += chunk)
        {
            // When a chunk of 50 would run past len8, it shrinks to what is left of len8. The
            // loop still steps offset by the chunk size, so the last request is the shorter one.
            if (offset + chunk > len8)
                chunk = (ushort)(len8 - offset);

            // Each request is little-endian: a 2-byte address, then a 2-byte length. For len8 =
            // 120 the requests are (0,50), (50,50) and (100,20), after which offset reaches 120
            // and the loop ends.
            byte[] request = new byte[]
            {
                (byte)(offset + start),
                (byte)((offset + start) >> 8),
                (byte)chunk,
                (byte)(chunk >> 8)
            };

            MultiSerialResponse response = HW.CommModule.getCommResponse(LoggerCommands.readEEPROM, request, 4000, 5, null);

            if (response == null)
            {
                Console.WriteLine("Logger didn't send the eep data (1)");
                return null;
            }
            if (response.Data == null)
            {
                Console.WriteLine("Logger didn't send the eep data (2)");
                return null;
            }
            if (response.Data.Count == 0)
            {
                Console.WriteLine("Logger didn't send the eep data (3)");
                return null;
            }

            // Whatever comes back is appended as is. The total length is not checked against len8.
            eepData.AddRange(response.Data);
        }

        return eepData.ToArray();
    }

    /// <summary>
    /// Writes 16-bit words in requests of at most 10 words. Each request holds a 4-byte header
    /// (little-endian address and word count) followed by two little-endian bytes per word. The
    /// address advances by one per word. For 25 words the chunks are 10, 10 and 5, and the last
    /// request is 14 bytes.
    /// </summary>
    private bool WriteEEPROMData(ushort startAddress, ushort[] data16)
    {
        for (ushort chunk = 10, offset = 0; offset < data16.Length; offset += chunk)
        {
            if (chunk > data16.Length - offset)
                chunk = (ushort)(data16.Length - offset);

            byte[] request = new byte[4 + chunk * 2];
            request[0] = (byte)(offset + startAddress);
            request[1] = (byte)((offset + startAddress) >> 8);
            request[2] = (byte)chunk;
            request[3] = (byte)(chunk >> 8);

            for (int i = 0; i < chunk; i++)
            {
                request[4 + i * 2] = (byte)data16[offset + i];
                request[4 + i * 2 + 1] = (byte)(data16[offset + i] >> 8);
            }

            MultiSerialResponse response = HW.CommModule.getCommResponse(LoggerCommands.writeEEPROM, request, 4000, 5, null);

            // Only a null response or null data counts as failure, so empty data is accepted.
            // Chunks sent before a failure stay written.
            if (response == null)
            {
                Console.WriteLine("Logger didn't write the eep data (1)");
                return false;
            }
            if (response.Data == null)
            {
                Console.WriteLine("Logger didn't write the eep data (2)");
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Packs bytes into words, low byte first: {0x34, 0x12} becomes 0x1234. data8 must have an even
    /// length because each step reads data8[i + 1]. startAddress is passed on unchanged, so it is
    /// in the word overload's per-word addressing.
    /// </summary>
    private bool WriteEEPROMData(ushort startAddress, byte[] data8)
    {
        List<ushort> words = new List<ushort>();

        for (int i = 0; i < data8.Length; i += 2)
            words.Add((ushort)(data8[i] + (data8[i + 1] << 8)));

        return WriteEEPROMData(startAddress, words.ToArray());
    }
}
