/*
 * Reacts to device changes after a bus rescan, builds the save-data dialogs from plotted and
 * manually entered data series, ends recordings and adds user-chosen widgets to the pages.
 * UpdateDevicesAfterBusRescan compares the device list from before the rescan with the new one,
 * then removes the quantities of devices that vanished or failed a health check and adds those of
 * new devices. SaveData gathers series pairs from the current page's widgets, groups them by the
 * key series' binding quantity and shows one group per quantity in a message box. EndRecording
 * resets the record button and then opens that save dialog. Widget menu entries send their clicks
 * to AddSelectedWidget, which places the new widget according to its display style.
 */
using System;
using JalnoNor.Hardware;
using JalnoNor.Graphics;
using System.Linq;
using static System.Windows.Forms.AnchorStyles;
using JalnoNor.PhysLoggerMath;
using JalnoNor.Widgets.Plotting;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using JalnoNor.Controls;
using System.Windows.Forms;
using System.Threading;
using JalnoNor.Widgets.ManualQuantityValue;
using JalnoNor.Controls.Quantity;
using JalnoNor.PhysLoggerMath.Quantity;
using System.Text;
namespace JalnoNor.Forms
{
	public partial class MainForm : DXForm
	{
		#region Public Override
		void UpdateDevicesAfterBusRescan()
		{
			// Called once the bus has been rescanned; HW.Devices still holds the previous device
			// set, so the diff below compares it with the freshly reported one.
			var oldList = HW.Devices.ToList();

			var qs = HW.GetHWQuantities();
			var dvs = HW.GetHWDevices();
			// oldList was copied before this call, so the comparisons below run against the device
			// set from before the rescan.
			HW.PopulateDevices(qs, dvs);

			List<PhysInstrumentDevice> newDevs = new(), removedDevs = new();

			foreach (var dev in dvs)
			{
				// Matching uses Is rather than reference equality; a reported device counts as new
				// only when no old device matches it.
				if (oldList.Any(d => d.Is(dev)))
				{

				}
				else
					newDevs.Add(dev);

			}

			// The article follows the name's first letter, case-insensitively: "Amplifier" gives
			// 'An "Amplifier" has been added…', while "Sensor" gives 'A "Sensor"…'.
			foreach (var nDev in newDevs)
				DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform, true).SetTitle("New Device").SetMessage("A"+ (nDev.ParseName().ToLower().StartsWith("a") ? "n \"" : " \"") + nDev.ParseName() + "\" has been added to the workspace.").ShowNotification(600);

			// Old devices that the rescan no longer reports are marked for removal.
			foreach (var dev in oldList)
			{
				if (dvs.Any(d => d.Is(dev)))
				{

				}
				else
					removedDevs.Add(dev);
			}

			// Old devices that were still reported get a health rescan, and any that fail it are
			// removed as well; devices already marked are skipped, so none is checked or listed
			// twice.
			foreach (var dev in oldList)
			{
				if (removedDevs.Any(d => d.Is(dev)))
				{

				}
				else
				{
					if (!HW.RescanDeviceHealth(dev))
						removedDevs.Add(dev);
				}
			}

			foreach (var dev in removedDevs)
				HW.RemoveDevice(dev);

			// Each removed device's quantities are also taken out of quantitiesHolder, and each
			// new device's quantities are added before the device itself is registered with HW.
			foreach (var dev in removedDevs)
				foreach (var q in dev.Quantities)
					quantitiesHolder.RemoveQuantity(q);
			foreach (var dev in newDevs)
			{
				foreach (var q in dev.Quantities)
					quantitiesHolder.AddQuantity(q);
				HW.AddNewDevice(dev);
			}

		}
		#endregion
		void SaveData()
		{
			// Each pair holds a key series, whose binding quantity groups the pairs, and a value
			// series, whose quantity supplies the icon row.
			List<KeyValuePair<DataSeries, DataSeries>> stuff = new();
			foreach (var p in this.Pages.CurrentPage.Widgets)
			{
				if (p is LivePlots lp)
					stuff.AddRange(lp.GetSaveTargets());
				if (p is ManualDataTable mdt)
					stuff.AddRange(mdt.GetSaveTargets());
			}
			// With no LivePlots or ManualDataTable targets on the current page, the user is told
			// so and no dialog is built.
			if (stuff.Count == 0)
			{
				DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform).SetTitle("Oh oh...").SetMessage("You need to plot at least one quantity in a LivePlot or a Manual Data Entry Table before you can save data using this option.").AddButton("OK", DXMessageBox.ButtonStyle.OK, true).ShowDialog();
				return;
			}
			var mg = DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform).SetTitle("Save Data").SetMessage("Drag and drop the desired quantities on the table columns");
			// qts keeps the first series seen for each distinct key quantity, in order: pairs
			// (t,v1), (t,v2), (x,v3) give [t, x].
			List<DataSeries> qts = new();
			foreach (var pair in stuff)
				if (qts.Find(pp => pp.BindingQuantity == pair.Key.BindingQuantity) == null)
					qts.Add(pair.Key);
			

			var quantityPatch = new RectangularPatch("icon holder", SharedResources, new VisualState
			{
				Width = mg.Width,
				Height = 50
			})
			{
				Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top
			};

			// Each distinct value quantity contributes one labelled icon to the patch at the top
			// of the box.
			var qpas = stuff.Select(dsp => dsp.Value.BindingQuantity).Distinct().Select(dsp => dsp.Visual.MakeMainIconWithLabel()).ToArray();

			quantityPatch.AddDXControl(qpas);
			
			mg.AddMessageBoxControl(quantityPatch);

			foreach (var x in qts)
			{
				// Every pair sharing this key quantity goes into one saver group, bordered in that
				// quantity's colour.
				var list = stuff.FindAll(ds => ds.Key.BindingQuantity == x.BindingQuantity);

				var dataContainerPatch = new PlottingDataSaverGroup((x?.ToString() + "group"), SharedResources, new VisualState
				{
					Width = 700,
					Height = 290,
					BorderColor = x.BindingQuantity.Color,
					BorderThickness = 2,
					Radius = 8
				}, list);
				mg.AddMessageBoxControl(dataContainerPatch);
			}

			// A failure to open the saved-data location is logged as a handled exception instead
			// of propagating.
			mg.AddButton("View saved data", DXMessageBox.ButtonStyle.Extra, () => { try { SharedResources.OpenSavedData(); } catch (Exception e) { SharedResources.EventLogs.LogEvent(SharedResources.EventLogs.LogType.Exception_Handled, "explorer", e.Message); } }, false);

			mg.ShowDialog();
			// ShowDialog returns at once, so this lays out the icons in the open box.
			quantityPatch.DistributeHorizontally(qpas);
		}
		/// <summary>
		/// Releasing any key clears the stored key, even if another key is still held.
		/// </summary>
		void MainForm_KeyUp(object sender, KeyEventArgs e)
		{
			CurrentlyDownKey = null;
		}

		void MainForm_KeyDown(object sender, KeyEventArgs e)
		{
			CurrentlyDownKey = e;
		}

		/// <summary>
		/// An older save dialog: it gathers LivePlots from every page and gives each key quantity a
		/// panel with per-pair Include toggles and save buttons.
		/// </summary>
		void SaveDataOld()
		{
			List<KeyValuePair<DataSeries, DataSeries>> stuff = new();
			foreach (var page in Pages.Pages)
				foreach (var x in page.Widgets)
					if (x is LivePlots lp)
						stuff.AddRange(lp.GetSaveTargets());
			if (stuff.Count == 0)
			{
				DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform).SetTitle("Oh oh...").SetMessage("You need to plot at least one quantity in a LivePlot before you can save data using this option.").AddButton("OK", DXMessageBox.ButtonStyle.OK, true).ShowDialog();
				return;
			}
			DXMessageBox mg = DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform).SetTitle("Save Data").SetMessage("Select a dataset to be saved");
			List<DataSeries> qts = new();
			foreach (var pair in stuff)
				if (qts.Find(pp => pp.BindingQuantity == pair.Key.BindingQuantity) == null)
					qts.Add(pair.Key);
			foreach (var x in qts)
			{

				var mp = new RectangularPatch((x?.ToString() + "group"), SharedResources, new VisualState()
				{
					Width = 400,
					BorderColor = x.BindingQuantity.Color,
					BorderThickness = 3,
					Radius = 8
				});
				// selectedPairs starts with every pair of this group; the Include button adds or
				// removes a pair from it.
				var selectedPairs = stuff.FindAll(ds => ds.Key.BindingQuantity == x.BindingQuantity).ToList();
				foreach (var pair in stuff.FindAll(ds => ds.Key.BindingQuantity == x.BindingQuantity))
				{
					// Rows stack downward: the first starts at 5, and each later row starts at the
					// previous control's Bottom, so 32-high rows sit at 5, 37 and 69.
					float tpt = 5;
					if (mp.DXControls.Count > 0)
						tpt = mp.DXControls.Last().Bottom;
					var con = new DXControl(pair.ToString(), SharedResources, new VisualState
					{
						Left = 5,
						Top = tpt,
						Width = mp.Width - 10,
						Height = 32,
					});
					var lb = new RectangularPatch("t", SharedResources, new VisualState
					{
						Width = 350,
						Height = con.Height,
						Text = new DXString(SharedResources, pair.Key.Title + " vs " + pair.Value.Title, 22)
						{
							Color = pair.Value.BindingQuantity.Color
						}
					});
					lb.ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnRight;

					FoldableButton indSave = new("b", SharedResources, new PointF(con.Width - (con.Height - 4), 2), new SizeF(160, con.Height - 4 - 3), SharedResources.GetColor("messagebox ok text"), new DXString(SharedResources, "Save Individually", 22), FoldableButton.FoldingStyle.FoldToLeft, 5);
					var dsc = new FoldableButton("b", SharedResources, new PointF(con.Width - 50-(con.Height-4)/2, 4), new SizeF(120, con.Height - 4 -6), Color.Gray, new DXString(SharedResources, "Include", 22), FoldableButton.FoldingStyle.FoldToRight, 5);

					// The button's first face colour is kept so that re-including a pair restores
					// it.
					var oladColr = (Color)dsc.CurrentVisualState.FaceColor;
					dsc.VisualStates.SetBorderThickness(3);
					dsc.VisualStates.SetBorderColor(oladColr);
					dsc.OnClick += delegate
					{
						// Toggle: a selected pair is greyed out and dropped, and an unselected one
						// gets its colour back and is added.
						if (selectedPairs.Contains(pair))
						{
							dsc.VisualStates.SetFaceColor(Color.Gray);
							selectedPairs.Remove(pair);
						}
						else
						{
							dsc.VisualStates.SetFaceColor(oladColr);
							selectedPairs.Add(pair);
						}
					};


					// Saves only this pair: its key series against its value series.
					indSave.OnClick += delegate { pair.Key.SaveAgainst(SharedResources, SharedResources.GetSavedDataLocation(), pair.Value); };

					dsc.NotifyClick();
					dsc.VisualStates.CurrentVisualState.Text.Text = "";
					con.AddDXControl(lb);
					con.AddDXControl(indSave);
					con.AddDXControl(dsc);

					mp.AddDXControl(con);
				}
				// The "Save all" bar sits 8 below the last row and leaves 36 on the right for the
				// fold-out button.
				var msb = new RectangularPatch("b", SharedResources, new VisualState
				{
					Left = 5,
					Width = mp.Width - 10 - 36,
					Height = 32,
					Top = mp.DXControls.Last().Bottom + 8,
					Text = new DXString(SharedResources, "Save all", 22),
					Radius = 6
				});
				msb.VisualStates.SetupMouseHover(VisualPresets.EnlargeWithBorder);
				msb.VisualStates.SetupMouseClick(VisualPresets.EnlargeWithBorder);

				msb.OnClick += delegate
				{
					// Saves the key series against all selected values in one call; EndRecording
					// then also opens the newer SaveData dialog.
					x.SaveAgainst(SharedResources, SharedResources.GetSavedDataLocation(), selectedPairs.Select(ds => ds.Value).ToArray());
					EndRecording();
					SharedResources.EventLogs.LogEvent(SharedResources.EventLogs.LogType.AppEvent, tag, "Data has been recorded");
					DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform).SetTitle("Data Saved").SetMessage("The chosen datasets has been saved to the specified file location in csv format. You may now view or edit the data-set in an external spread-sheet viewer").AddButton("View Data", DXMessageBox.ButtonStyle.Extra, () => SharedResources.OpenSavedData()).ShowDialog();

				};
				FoldableButton fbi = new FoldableButton("indSave", SharedResources, new PointF(msb.Right + 8, msb.Top - 3), new SizeF(150, msb.Height - 7), Color.White, new DXString(SharedResources, "Save individually", 22), FoldableButton.FoldingStyle.FoldToRight, 6);
				// Saves each selected value in its own call against the same key series.
				fbi.OnClick += delegate { foreach (var sp in selectedPairs) x.SaveAgainst(SharedResources, SharedResources.GetSavedDataLocation(), sp.Value); };
				mp.AddDXControl(fbi);
				mp.AddDXControl(msb);
				// The panel height fits its last control plus a margin of 5.
				mp.VisualStates.SetHeight(mp.DXControls.Last().Bottom + 5);
				mg.AddMessageBoxControl(mp);
			}
			mg.ShowDialog();
		}
		#region Recordings
		/// <summary>
		/// Clears the recording flag and toggles play/pause, resets the record button's images,
		/// opens the save dialog and only then stops the recording thread.
		/// </summary>
		void EndRecording()
		{
			isRecording = false;
			playPauseB.NotifyClick();
			recordB.VisualStates.SetImage(SharedResources.GetDXImage("record"));
			recordB.VisualStates.MouseHoverState.Image = SharedResources.GetDXImage("record_active");
			recordB.VisualStates.MouseDownState.Image = SharedResources.GetDXImage("record_active");
			SaveData();
			// If recordThread is already null, Interrupt throws a NullReferenceException, which
			// the empty catch absorbs.
			try
			{
				// Wakes the timer thread from its sleep, so it ends without ending the recording
				// again.
				recordThread.Interrupt();
				recordThread = null;
			}
			catch { }
		}

		#endregion
		#region Control Making Methods

		/// <summary>
		/// When the quantity list is showing, the generator is marshalled to the UI thread from a
		/// worker thread with Invoke. It can run only after this handler, including the page-icon
		/// click, has returned. Otherwise it runs at once and the menu closes.
		/// </summary>
		public void AddSelectedWidget(string iconSeed, Func<JalnoNor.Widgets.IPhysLoggerWidget> maker)
		{
			if (qsListIsShowing)
			{
				Thread th = new(new ThreadStart(delegate
				{
					Invoke(runWidgetGenerator);
				}));
				th.Start();
				qPageIcon.NotifyClick();
			}
			else
			{
				runWidgetGenerator();
				QMenu.CloseDialog();
			}
			void runWidgetGenerator()
			{
				var gwdg = maker();
				// A maker that returns null cancels the addition.
				if (gwdg == null) return;

				// The "editor" seed always goes to the COMPILE tab, whatever its display style.
				if (iconSeed == "editor")
					Pages.AddWidgetTab("COMPILE", gwdg, false);
				else
					switch (gwdg.MatchingDisplayStyle)
					{
						// Display styles not listed here are treated as MainView.
						default:
						case ThemedPages.DisplayStyles.MainView:
							Pages.AddWidgetByUser(gwdg);
							break;
						case ThemedPages.DisplayStyles.AdditionalMainView:
							Pages.AddWidgetTab(iconSeed, gwdg);
							break;
						case ThemedPages.DisplayStyles.CompilationView:
							Pages.AddWidgetTab("COMPILE", gwdg, false);
							break;
					}
			}
		}


		/// <summary>
		/// The entry's image is "MenuIcon_" plus the seed, on a patch 30 wider and taller than the
		/// icon, so a 64×64 icon gives 94×94.
		/// </summary>
		void MakeWidgetEntry(DXScrollingContainer widgetsList, DXVerticalTabsControl qMenu, string iconSeed, Func<JalnoNor.Widgets.IPhysLoggerWidget> maker)
		{
			var icon = this.SharedResources.GetDXImage("MenuIcon_" + iconSeed);
			var cont = widgetsList.AddItem(new RectangularPatch("add " + iconSeed, SharedResources, new VisualState(0, 0, icon.Width + 30, icon.Height + 30)
			{
				Image = icon,
				FaceColor = Color.White,
				Radius = 10
			})
			{
				Cursor = Cursors.Hand
			});
			cont.VisualStates.SetupMouseHover(VisualPresets.Levitate);
			cont.VisualStates.SetupMouseClick(VisualPresets.Levitate);

			// If a "_detail" image exists, it replaces the icon while the entry is hovered or
			// pressed.
			var dImg = this.SharedResources.TryGetDXImage("MenuIcon_" + iconSeed + "_detail");
			if (dImg != null)
			{
				cont.VisualStates.MouseDownState.Image = dImg;
				cont.VisualStates.MouseHoverState.Image = dImg;
			}
			cont.OnClick += (si, ei) => AddSelectedWidget(iconSeed, maker);
		}

		
		#endregion

		/// <summary>
		/// Adds nothing without hardware. Buffer lag appears only for a SerialPortStream2 stream.
		/// Rates of 1000 or more are shown in kHz, so 2500 gives "2.5kHz" and 999.94 gives
		/// "999.9Hz". The minimum and maximum rates are always shown in Hz.
		/// </summary>
		private void MainForm_OnGetDebugData(StringBuilder debugS)
		{
			if (HW == null)
				return;
			if (HW.CommModule.Stream is SerialPortStream2)
				debugS.AppendLine("Data buffer lag: " + ((SerialPortStream2)HW.CommModule.Stream).Buffer.CurrentLength.ToString() + " Bytes");
			if (HW.ActualSamplingRate < 1000)
				debugS.AppendLine("Avg Sampling Rate: " + Math.Round(HW.ActualSamplingRate, 1).ToString() + "Hz");
			else
				debugS.AppendLine("Avg Sampling Rate: " + Math.Round(HW.ActualSamplingRate / 1000, 1).ToString() + "kHz");
			debugS.AppendLine("Minimum Sampling Rate: " + Math.Round(HW.MinimumSamplingRate, 1).ToString() + "Hz");
			debugS.AppendLine("Maximum Sampling Rate: " + Math.Round(HW.MaximumSamplingRate, 1).ToString() + "Hz");
		}

		private void MainForm_MouseMove(object sender, MouseEventArgs e)
		{

		}
	}
}
