/*
 * Handles the main form's menu, button and hardware events: opening the main-menu wizard, adding
 * quantities to the workspace, building widgets, saving and timed recording of plotted data,
 * saving the session when the hardware state changes, and reacting to device notifications. Each
 * Add*Quantity handler runs the same steps: the hardware makes the quantity, its visual defaults
 * are set, quantitiesHolder adds it and returns its control, the quantity menu closes, and a
 * simulated click goes to the new control. The Make* factories return a ready widget, or null when
 * none can be made. Layout application and timed recording run on their own threads and share the
 * isRecording, isPaused and qsListIsShowing flags with the handlers. The alreadyShownNotification
 * collection stops a second dialog of the same kind from opening while one is up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using JalnoNor.Controls;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Wizard;
using JalnoNor.Widgets;
using JalnoNor.Widgets.Plotting;

namespace JalnoNor.Forms
{
	public partial class MainForm : DXForm
	{
		private static string tag = "MainForm";

		/// <summary>
		/// Calls CloseDialog on every patch in Dialogs; OpenMainMenu runs the same loop inline.
		/// </summary>
		private void CloseAllDialogs()
		{
			foreach (RectangularPatch dg in Dialogs)
				dg.CloseDialog();
		}

		/// <summary>
		/// Closes any open dialogs first, then shows the wizard host and only after that moves it
		/// to the main-menu step.
		/// </summary>
		private void OpenMainMenu(object s, MouseEventArgs e)
		{
			foreach (RectangularPatch dg in Dialogs)
				dg.CloseDialog();

			WizardHostControl wizard = new WizardHostControl(SharedResources);
			// The finished layout is applied on a new thread, so this handler returns at once
			// while the busy box stays up until ApplyLayoutAtWizardEnd returns.
			wizard.OnLayoutSetupCompleted += delegate (object s, WizardHostControl.UILayoutEventArgs e)
			{
				new Thread(
					new ThreadStart(
						delegate
						{
							DXMessageBox msg = DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy, "", false).ShowDialog(800);
							// When the quantities list is showing, its page icon gets a simulated
							// click before the new layout is applied.
							if (qsListIsShowing)
								qPageIcon.NotifyClick();
							ApplyLayoutAtWizardEnd(e.LayoutSetup);
							msg.CloseDialog();
						})).Start();
			};
			wizard.ShowDialog(false);
			wizard.GoToStep(new MainMenuWizardStep(SharedResources, HW));
		}


		// Widget Button Callback Methods - begin

		private void AddRunTimeQuantity(object si, MouseEventArgs ei)
		{
			// The control returned by AddQuantity is the one that gets the final simulated click,
			// so the new quantity is opened as if the user had clicked it.
			LoggerTerminalQuantity q = HW.MakeNewQuantity(ClassIDs.Defined.RunTime);
			q.Visual.SetDefaults();
			DXControl qdx = quantitiesHolder.AddQuantity(q);
			QMenu.CloseDialog(false);
			qdx.NotifyClick(this, null);
		}

		private void AddXQuantity(object si, MouseEventArgs ei)
		{
			LoggerTerminalQuantity q = HW.MakeNewQuantity(ClassIDs.Defined.X);
			q.Visual.SetDefaults();
			DXControl qdx = quantitiesHolder.AddQuantity(q);
			QMenu.CloseDialog(false);
			qdx.NotifyClick(this, null);
		}
		private void AddYQuantity(object si, MouseEventArgs ei)
		{
			LoggerTerminalQuantity q = HW.MakeNewQuantity(ClassIDs.Defined.Y);
			q.Visual.SetDefaults();
			DXControl qdx = quantitiesHolder.AddQuantity(q);
			QMenu.CloseDialog(false);
			qdx.NotifyClick(this, null);
		}
		private void AddZQuantity(object si, MouseEventArgs ei)
		{
			LoggerTerminalQuantity q = HW.MakeNewQuantity(ClassIDs.Defined.Z);
			q.Visual.SetDefaults();
			DXControl qdx = quantitiesHolder.AddQuantity(q);
			// Unlike the other Add handlers, the Z quantity also gets setDependency(1, 1). This is
			// called after it joins the holder and before the menu closes.
			q.setDependency (1, 1);
			QMenu.CloseDialog(false);
			qdx.NotifyClick(this, null);
		}
		private void AddLengthQuantity(object si, MouseEventArgs ei)
		{
			LoggerTerminalQuantity q = HW.MakeNewQuantity(ClassIDs.Defined.Length);
			q.Visual.SetDefaults();
			DXControl qdx = quantitiesHolder.AddQuantity(q);
			QMenu.CloseDialog(false);
			qdx.NotifyClick(this, null);
		}
		private void AddOutputQuantity(object si, MouseEventArgs ei)
		{
			LoggerTerminalQuantity q = HW.MakeNewQuantity(ClassIDs.Defined.Output);
			q.Visual.SetDefaults();
			DXControl qdx = quantitiesHolder.AddQuantity(q);
			QMenu.CloseDialog(false);
			qdx.NotifyClick(this, null);
		}
		private void AddReferenceQuantity(object si, MouseEventArgs ei)
		{
			LoggerTerminalQuantity q = HW.MakeNewQuantity(ClassIDs.Defined.Reference);
			q.Visual.SetDefaults();
			DXControl qdx = quantitiesHolder.AddQuantity(q);
			QMenu.CloseDialog(false);
			qdx.NotifyClick(this, null);
		}
		private void AddIPQuantity(object si, MouseEventArgs ei)
		{
			LoggerTerminalQuantity q = HW.MakeNewQuantity(ClassIDs.Defined.IP);
			q.Visual.SetDefaults();
			DXControl qdx = quantitiesHolder.AddQuantity(q);
			QMenu.CloseDialog(false);
			qdx.NotifyClick(this, null);
		}
		private void AddVeloPlusQuantity(object si, MouseEventArgs ei)
		{
			LoggerTerminalQuantity q = HW.MakeNewQuantity(ClassIDs.Defined.VeloPlus);
			q.Visual.SetDefaults();
			DXControl qdx = quantitiesHolder.AddQuantity(q);
			QMenu.CloseDialog(false);
			qdx.NotifyClick(this, null);
		}
		private void AddVeloMinusQuantity(object si, MouseEventArgs ei)
		{
			LoggerTerminalQuantity q = HW.MakeNewQuantity(ClassIDs.Defined.VeloMinus);
			q.Visual.SetDefaults();
			DXControl qdx = quantitiesHolder.AddQuantity(q);
			QMenu.CloseDialog(false);
			qdx.NotifyClick(this, null);
		}
		private void AddVelocityQuantity(object si, MouseEventArgs ei)
		{
			LoggerTerminalQuantity q = HW.MakeNewQuantity(ClassIDs.Defined.Velocity);
			q.Visual.SetDefaults();
			DXControl qdx = quantitiesHolder.AddQuantity(q);
			QMenu.CloseDialog(false);
			qdx.NotifyClick(this, null);
		}
		private void AddAcceleroPlusQuantity(object si, MouseEventArgs ei)
		{
			LoggerTerminalQuantity q = HW.MakeNewQuantity(ClassIDs.Defined.AcceleroPlus);
			q.Visual.SetDefaults();
			DXControl qdx = quantitiesHolder.AddQuantity(q);
			QMenu.CloseDialog(false);
			qdx.NotifyClick(this, null);
		}
		private void AddAcceleroMinusQuantity(object si, MouseEventArgs ei)
		{
			LoggerTerminalQuantity q = HW.MakeNewQuantity(ClassIDs.Defined.AcceleroMinus);
			q.Visual.SetDefaults();
			DXControl qdx = quantitiesHolder.AddQuantity(q);
			QMenu.CloseDialog(false);
			qdx.NotifyClick(this, null);
		}
		private void AddAcceleroQuantity(object si, MouseEventArgs ei)
		{
			LoggerTerminalQuantity q = HW.MakeNewQuantity(ClassIDs.Defined.Accelero);
			q.Visual.SetDefaults();
			DXControl qdx = quantitiesHolder.AddQuantity(q);
			QMenu.CloseDialog(false);
			qdx.NotifyClick(this, null);
		}
		private void AddTemperatureQuantity(object si, MouseEventArgs ei)
		{
			LoggerTerminalQuantity q = HW.MakeNewQuantity(ClassIDs.Defined.Temperature);
			q.Visual.SetDefaults();
			DXControl qdx = quantitiesHolder.AddQuantity(q);
			QMenu.CloseDialog(false);
			qdx.NotifyClick(this, null);
		}
		/// <summary>
		/// Makes the same Output class with the same steps as AddOutputQuantity, so both entries
		/// give an identical result.
		/// </summary>
		private void AddOutputQuantity2(object si, MouseEventArgs ei)
		{
			LoggerTerminalQuantity q = HW.MakeNewQuantity(ClassIDs.Defined.Output);
			q.Visual.SetDefaults();
			DXControl qdx = quantitiesHolder.AddQuantity(q);
			QMenu.CloseDialog(false);
			qdx.NotifyClick(this, null);
		}
		private void AddReferenceQuantity2(object si, MouseEventArgs ei)
		{
			LoggerTerminalQuantity q = HW.MakeNewQuantity(ClassIDs.Defined.Reference);
			q.Visual.SetDefaults();
			DXControl qdx = quantitiesHolder.AddQuantity(q);
			QMenu.CloseDialog(false);
			qdx.NotifyClick(this, null);
		}
		private void AddLightQuantity(object si, MouseEventArgs ei)
		{
			LoggerTerminalQuantity q = HW.MakeNewQuantity(ClassIDs.Defined.Light);
			q.Visual.SetDefaults();
			DXControl qdx = quantitiesHolder.AddQuantity(q);
			QMenu.CloseDialog(false);
			qdx.NotifyClick(this, null);
		}
		private void AddAudioLevelQuantity(object si, MouseEventArgs ei)
		{
			LoggerTerminalQuantity q = HW.MakeNewQuantity(ClassIDs.Defined.AudioLevel);
			q.Visual.SetDefaults();
			DXControl qdx = quantitiesHolder.AddQuantity(q);
			QMenu.CloseDialog(false);
			qdx.NotifyClick(this, null);
		}
		private void AddSoundAmplitudeQuantity(object si, MouseEventArgs ei)
		{
			LoggerTerminalQuantity q = HW.MakeNewQuantity(ClassIDs.Defined.SoundAmplitude);
			q.Visual.SetDefaults();
			DXControl qdx = quantitiesHolder.AddQuantity(q);
			QMenu.CloseDialog(false);
			qdx.NotifyClick(this, null);
		}
		/// <summary>
		/// Fills the window less a margin: a 1280x800 window gives a 1255x710 group. It starts with
		/// one plotter already added.
		/// </summary>
		private IPhysLoggerWidget MakeLivePlots()
		{
			LivePlots tplot = new LivePlots("xy plot group", SharedResources, HW, 0, 0, SharedResources.WindowSize.Width - 25, SharedResources.WindowSize.Height - 90);
			tplot.AddNewPlotter();
			return tplot;
		}
		private IPhysLoggerWidget MakeManualDataTable()
		{
			// Fixed at 500x600; begin is called before the table is handed back.
			Widgets.ManualQuantityValue.ManualDataTable rr = new Widgets.ManualQuantityValue.ManualDataTable("ManualDataTable", SharedResources, HW, 0, 0, 500, 600);
			rr.begin();
			return rr;
		}
		/// <summary>
		/// Returns null in two cases, so callers must handle it. The first is when no device
		/// reports the CloudHeader class. The second is when the cloud's manager quantity already
		/// has usages. Otherwise a new CloudWidget2 is built at the largest size a WidgetHolder
		/// allows.
		/// </summary>
		private IPhysLoggerWidget MakeCloudWidget()
		{
			if (!HW.Devices.Any(d => d.TryGetClassID() == ClassIDs.Defined.CloudHeader))
			{
				DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform)
					.SetTitle("Something is missing...")
					.SetMessage("You need to attach a PhysCloud to use this widget")
					.AddButton(
						"OK",
						DXMessageBox.ButtonStyle.OK)
					.ShowDialog(800);
				return null;
			}

			// Find returns the first matching device; the Any check above ensures at least one
			// exists.
			PhysInstrumentDevice myCloud = HW.Devices.Find(d => d.TryGetClassID() == ClassIDs.Defined.CloudHeader);

			LoggerTerminalQuantity m = myCloud.TryGetManager ();
			// A manager that is already in use gets no second widget; instead the page whose
			// widgets include a CloudSetupWidget is shown.
			if (m.Usages.Count > 0)
			{
				Pages.GotoPage(Pages.Pages.Find(p => p.Widgets.Any(w => w.ClassID == WidgetClass.CloudSetupWidget)));
				return null;
			}


			// The busy box covers only the widget's begin call and is closed once it returns.
			DXMessageBox msg = DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy, "", false).ShowDialog(800);
			Widgets.Cloud.CloudWidget2 theWidget = new Widgets.Cloud.CloudWidget2("PhysCloud", SharedResources, HW, 0, 0, 
				WidgetHolder.MaximumWidgetWidth(SharedResources), WidgetHolder.MaximumWidgetHeight(SharedResources));
			theWidget.begin(myCloud);
			msg.CloseDialog();
			return theWidget;
		}
		private IPhysLoggerWidget MakeNumericIndicator()
		{
			// Built with no begin call and no quantity added to the holder, unlike the input
			// widgets below.
			Extrema n = new Extrema("numeric indicator", SharedResources, HW, 0, 0, 400, 300);
			return n;
		}

		private IPhysLoggerWidget MakeAnalogGauge()
		{
			AnalogGauge n = new AnalogGauge("analog gauge", SharedResources, HW, 0, 0, 400, 300);
			return n;
		}

		/// <summary>
		/// After begin(null), the widget's TargetQuantity is added to quantitiesHolder, as the
		/// Add*Quantity handlers do, but with no simulated click.
		/// </summary>
		private IPhysLoggerWidget MakeManualTextEntry()
		{
			ManualTextEntryWidget mew = new ManualTextEntryWidget("manual text entry widget", SharedResources, HW, 0, 0, 350, 60);
			mew.begin(null);
			quantitiesHolder.AddQuantity(mew.TargetQuantity);
			return mew;
		}

		private IPhysLoggerWidget MakePushButton()
		{
			PushButton mew = new PushButton("push button", SharedResources, HW, 0, 0, 350, 30);
			mew.begin(null);
			quantitiesHolder.AddQuantity(mew.TargetQuantity);
			return mew;
		}
		private IPhysLoggerWidget MakeToggleSwitch()
		{
			ToggleSwitch mew = new ToggleSwitch("toggle switch", SharedResources, HW, 0, 0, 350, 80);
			mew.begin(null);
			quantitiesHolder.AddQuantity(mew.TargetQuantity);
			return mew;
		}
		private IPhysLoggerWidget MakeHorizontalSlider()
		{
			HorizontalSlider mew = new HorizontalSlider("horizontal slider", SharedResources, HW, 0, 0, 300, 75);
			mew.begin(null);
			quantitiesHolder.AddQuantity(mew.TargetQuantity);
			return mew;
		}
		private IPhysLoggerWidget MakeVerticalSlider()
		{
			VerticalSlider mew = new VerticalSlider("vertical slider", SharedResources, HW, 0, 0, 75, 300);
			mew.begin(null);
			quantitiesHolder.AddQuantity(mew.TargetQuantity);
			return mew;
		}

		/// <summary>
		/// Calls beginQuantities rather than begin and adds two quantities, XSource and YSource, to
		/// the holder.
		/// </summary>
		private IPhysLoggerWidget MakeXYJoyPad()
		{
			XYJoyPad mew = new XYJoyPad("xyjoypad", SharedResources, HW, 0, 0, 300, 300);
			mew.beginQuantities(null);
			quantitiesHolder.AddQuantity(mew.XSource);
			quantitiesHolder.AddQuantity(mew.YSource);
			return mew;
		}

		// Widget button callbacks - end


		private void SaveDataClicked(object s, MouseEventArgs e)
		{
			// Ignored while recording. Save targets are gathered from every LivePlots and
			// ManualDataTable on every page as pairs of DataSeries.
			if (isRecording) return;
			List<KeyValuePair<DataSeries, DataSeries>> saveTargets = new List<KeyValuePair<DataSeries, DataSeries>>();
			foreach (WidgetHolder page in Pages.Pages)
				foreach (IPhysLoggerWidget widget in page.Widgets)
				{
					if (widget is LivePlots)
						saveTargets.AddRange(((LivePlots)widget).GetSaveTargets());
					if (widget is Widgets.ManualQuantityValue.ManualDataTable)
						saveTargets.AddRange(((Widgets.ManualQuantityValue.ManualDataTable)widget).GetSaveTargets());
				}
			// With no targets an error box is shown and nothing is saved.
			if (saveTargets.Count == 0)
				DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error).SetTitle("Oh oh...")
					.SetMessage("You need to plot at least one quantity in a LivePlot before you can save data using this option.")
					.AddButton("OK", DXMessageBox.ButtonStyle.OK).ShowDialog(800);
			else
			{
				// A running acquisition gets a simulated play/pause click, so it is paused before
				// SaveData runs.
				if (!isPaused)
					playPauseB.NotifyClick();
				SaveData();
			}
		}

		private void RecordClicked(object s, MouseEventArgs e)
		{
			// A click during a recording ends it early. Otherwise a recording starts only if some
			// LivePlots has save targets; ManualDataTable is not counted here.
			if (isRecording)
				EndRecording();
			else
			{
				bool plotterisUp = false;
				foreach (WidgetHolder page in Pages.Pages)
				{
					foreach (IPhysLoggerWidget widget in page.Widgets)
						if (widget is LivePlots)
						{
							if (((LivePlots)widget).GetSaveTargets().Count > 0) {
								plotterisUp = true;
								// The break leaves only the inner loop; the outer loop still
								// visits the remaining pages, but the flag is already set.
								break;
							}
						}
				}
				if (!plotterisUp)
				{
					DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error).SetTitle("Oh oh...")
						.SetMessage("You need to plot at least one quantity in a LivePlot before you can save data using this option.")
						.AddButton("OK", DXMessageBox.ButtonStyle.OK).ShowDialog(800);
					return;
				}
				// The duration picker takes whole seconds ("F0") from 3 to 300, starting at 30.
				DXNumericUpdown recordTime = new DXNumericUpdown("record time", SharedResources, new VisualState
				{
					Width = 400,
					Height = 100,
					Text = new DXString(SharedResources, "")
					{
						DXFont = SharedResources.GetSharedFont(60),
						Color = System.Drawing.Color.Black,
						Text = ""
					}
				});
				recordTime.Suffix = " s";
				recordTime.Format = "F0";
				recordTime.Maximum = 300;
				recordTime.Minimum = 3;
				recordTime.Value = 30;

				// The Cancel button leaves everything unchanged. "Begin recording" clears the
				// data, sets isRecording, switches the button image and starts the timer thread.
				DXMessageBox msg = DXMessageBox.Build(SharedResources, DXMessageBox.Style.Warn)
					.SetTitle("Record")
					.SetMessage("The existing plots will reset and data will be recorded for the selected period")
					.AddMessageBoxControl(recordTime)
					.AddButton("Begin recording", DXMessageBox.ButtonStyle.OK,
						delegate
						{
							// Data is cleared before isRecording is set, so the clear runs while
							// the form is not yet in recording state.
							clearDataB.NotifyClick();

							isRecording = true;
							recordB.VisualStates.SetImage(SharedResources.GetDXImage("record_live"));
							recordThread = new Thread(new ThreadStart(delegate
							{
								// The thread sleeps Value times 1000 ms: 30 s gives 30000 ms, then
								// EndRecording runs. An interrupt during the sleep ends the thread
								// without calling EndRecording.
								try { Thread.Sleep((int)(recordTime.Value * 1000)); } catch (ThreadInterruptedException) { return; }
								EndRecording();
							}));
							recordThread.Start();
						}).AddButton("Cancel", DXMessageBox.ButtonStyle.Cancel).ShowDialog(800);
			}
		}

		private void HW_OnStateChanged(object sender, EventArgs e)
		{
			// The Stopwatch readings below time the three stages of the save and are not used
			// further.
			var ttt = Stopwatch.StartNew();

			// The DataSaver collects state from SharedResources, the hardware and the page layout,
			// in that order.
			Wizard.DataSaver d = new Wizard.DataSaver("session");
			SharedResources.SaveStateData(d);
			HW.SaveStateData(d);
			Pages.SaveLayoutData(d);
			var tttA = ttt.ElapsedMilliseconds;

			// The path is <data root>/Sessions/SessionID_<id>.plf, so every save for one session
			// targets the same file. The folder is created on the first save.
			string fpath = Path.Combine(SharedResources.GetDataLocationRoot(), "Sessions", "SessionID_" + HW.SessionID.ToString() + ".plf");
			if (!Directory.Exists(Path.GetDirectoryName(fpath)))
				Directory.CreateDirectory(Path.GetDirectoryName(fpath));
			var tttB = ttt.ElapsedMilliseconds;

			d.Save(fpath);

			var tttC = ttt.ElapsedMilliseconds;
		}
		/// <summary>
		/// The "msg" argument picks the case. A "critical error" with "state write fail" data stops
		/// firing and shows its box. Its key is never removed here, so that box appears only once.
		/// A "device health" message names a device by index in "data".
		/// </summary>
		private void HW_OnNotificationReceived(string notification)
		{
			String msg = CommModule.GetArg(notification, "msg");
			if (msg == "critical error")
			{
				if (CommModule.GetArg(notification, "data") == "state write fail")
				{
					if (!alreadyShownNotification.Contains(msg))
					{
						alreadyShownNotification.Add(msg);
						// Firing is stopped before the error box opens, so acquisition stays
						// halted while it is shown.
						bool wasRunning = HW.CanFire;
						if (HW.CanFire)
							HW.stopFire(false);
						DXMessageBox mm = DXMessageBox.Build(SharedResources,
							DXMessageBox.Style.Error, false)
							.SetTitle("Something went wrong...")
							.SetMessage("PhysLogger cannot keep on working anymore because you have added too many quantitites. It is recommended that you clear the workspace and start from scratch")
							.AddButton("OK", DXMessageBox.ButtonStyle.OK)
							.ShowDialog();
					}
				}
			}
			else if (msg == "device health")
			{
				if (!alreadyShownNotification.Contains(msg))
				{
					alreadyShownNotification.Add(msg);
					// An index past the end of HW.Devices removes the key again and returns, so a
					// later health notification can still raise a dialog.
					int idx = int.Parse(CommModule.GetArg(notification, "data"));
					if (idx >= HW.Devices.Count)
					{
						alreadyShownNotification.Remove(msg);
						return;
					}
					PhysInstrumentDevice dev = HW.Devices[idx];
					// wasRunning is taken before stopFire, so the button delegates know whether to
					// call beginFire again.
					bool wasRunning = HW.CanFire;
					if (HW.CanFire)
						HW.stopFire(false);
					// Declared before it is assigned so the button delegates can close their own
					// box; they run only after the assignment is done.
					DXMessageBox mainQuestion = null;
					mainQuestion = DXMessageBox.Build(SharedResources,
							DXMessageBox.Style.Error, false)
							.SetTitle("Something went wrong...")
							.SetMessage((string)MultilingualText.Add(MultilingualText.Parse(SharedResources, dev.ParseName()), MultilingualText.Parse(SharedResources, " is not behaving as it should. It is ok if you have plugged it out from PhysLogger but to continue working, we must remove it from the workspace. ")))
							.AddButton("Contunue without " + dev.ParseName(), DXMessageBox.ButtonStyle.OK,
							delegate
							{
								// Both buttons remove the key before closing, which lets a later
								// health notification open a new dialog.
								alreadyShownNotification.Remove(msg);
								mainQuestion.CloseDialog();
								// The device's quantities leave the logger, the holder and every widget,
								// and the remaining devices move up on the bus.
								HW.RemoveDevice(dev);
								if (wasRunning)
									HW.beginFire();
							})
							.AddButton("Retry", DXMessageBox.ButtonStyle.Extra,
							delegate
							{
								// A false result from RescanDeviceHealth is turned into an
								// exception. Failures and thrown errors then show the same box
								// with the message. Either way the dialog closes and firing
								// resumes if it was running.
								try
								{
									if (!HW.RescanDeviceHealth(dev))
										throw new Exception(dev.ParseName() + " is still not responding.");
								}
								catch (Exception e2)
								{
									DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error).SetTitle("That didn't work...")
									.SetMessage(e2.Message).AddButton("OK", DXMessageBox.ButtonStyle.OK).ShowDialog(800);
								}
								alreadyShownNotification.Remove(msg);
								mainQuestion.CloseDialog();
								if (wasRunning)
									HW.beginFire();
							}, false)
							.ShowDialog();
				}
			}
		}


		protected override void Dispose(bool disposing)
		{
			// The designer container is disposed only on an explicit dispose, not from a
			// finalizer.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Sets up a borderless 800x450 form at the origin and hooks MainForm_Load to the Load
		/// event.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
			this.components = new System.ComponentModel.Container ();
			this.SuspendLayout();
			// 
			// MainForm
			// 
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.AutoScaleDimensions = new System.Drawing.SizeF (6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size (800, 450);
			this.Location = new System.Drawing.Point(0, 0);
			this.Name = "MainForm";
			this.Text = "MainForm";
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.ResumeLayout(false);

		}

		private void HW_QuantitiesUpdated(object sender, EventArgs e)
		{
			// Pages get the current dataID and only then is it incremented. With dataID at 7, this
			// call feeds 7 and the next call feeds 8. The redraw flag is set for every update.
			Pages.FeedData(dataID);
			NeedsToRedraw = true;
			dataID++;
		}
	}
}
