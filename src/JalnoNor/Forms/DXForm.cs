/*
 * Runs a window whose whole interface is drawn controls, painted through one graphics object, and
 * routes mouse and key input to them itself. Plain controls sit in DXControls, modal layers in
 * Dialogs (the last is on top) and passing boxes in Notifications, alongside a help button,
 * consoles, a dragged ghost and tutorial highlights. OnPaintCommon draws these layers in a fixed
 * order, and the mouse handlers walk them roughly in reverse, so the topmost layer gets input
 * first. Timers started in DXForm_Load or RunInControl request redraws and fade the veil behind
 * dialogs. Paint and input meet at inPaint and PaintEventThread, and right-to-left languages
 * mirror x against Width.
 */
using JalnoNor.Controls;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.Help;
using JalnoNor.Wizard;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace JalnoNor.Forms
{
	/// <summary>
	/// Serves both as a top-level window and, through DXControlForm, as a form hosted inside a
	/// DXFormEmulator control, which RunInControl wires up.
	/// </summary>
	public class DXForm : Form, IDXContainer, IMultiDXForms, IDiagnosable
	{
		/// <summary>
		/// Kept outside DXControls: OnPaintCommon, the mouse handlers and FindTutorialControl each
		/// reach it through this field, drawn above dialogs and consoles.
		/// </summary>
		public Graphics.DXControl HelpButton;
		System.Timers.Timer dxgRefreshTimer;
		System.Windows.Forms.Timer gdigRefreshTimer;
		/// <summary>
		/// Set by BeginTutorial and cleared when that script raises TutorialFinished; while it is
		/// non-null, further BeginTutorial calls start nothing.
		/// </summary>
		TutorialScript CurrentTutorial = null;
		/// <summary>
		/// Polls the mouse into GhostPosition while a ghost is shown; CancelGhost ends it by
		/// interrupting its sleep.
		/// </summary>
		Thread ghostPostionThread;
		protected DXString consoleStr;
		SkiaSharp.SKRect snapShotROI;
		SkiaSharp.SKBitmap snapShot;
		PointF[] dummy;

		public bool HasBorder { get; set; } = false;

		public event EventHandler OnShowFormRequest;

		public List<string> RecentHelpTopics { get; private set; } = new List<string>();
		public bool d3DEnabled = false;
		public string StartingFormText = "";
		/// <summary>
		/// Both opacities stay within 0 to 1 and move by 0.1 per 30 ms tick of the background
		/// timer; dark sets the black veil's alpha (220 × value) and bright sets the blur behind
		/// dialogs (20 × value).
		/// </summary>
		private float darkBackgroundOpacity = 0;
		private float brightBackgroundOpacity = 0;
		private bool inRefresh = false;

		public List<RectangularPatch> Dialogs { get; private set; } = new List<RectangularPatch>();
		public List<DXMessageBox> Notifications { get; private set; } = new List<DXMessageBox>();
		/// <summary>
		/// Changed under lock(DXControls); readers that may run off the UI thread take copies
		/// through DXControl.CopyLocked.
		/// </summary>
		public List<DXControl> DXControls { get; set; } = new List<DXControl>();

		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Application.Run starts a message loop on the calling thread and does not return until
		/// this form closes.
		/// </summary>
		public void ShowThis()
		{
			Console.WriteLine($"ShowThis: {Width}x{Height}");
			System.Windows.Forms.Application.Run(this);
		}

		/// <summary>
		/// Disables whichever refresh timers exist; nothing here enables them again, and the 30 ms
		/// fade timer, held only as a local, keeps running.
		/// </summary>
		public void Pause()
		{
			if (dxgRefreshTimer != null) 
				dxgRefreshTimer.Enabled = false;
			if (gdigRefreshTimer != null) 
				gdigRefreshTimer.Enabled = false;
		}

		/// <summary>
		/// Declared without override, so this logging and timer shutdown run only when called
		/// through a DXForm reference. base.Close runs between the two log entries, and the timers
		/// stop after it.
		/// </summary>
		public void Close()
		{
			SharedResources.EventLogs.LogEvent(SharedResources.EventLogs.LogType.AppEvent, "StartFormClose", MultilingualText.DecodeUniversalText(ToString())[0]);
			base.Close();
			SharedResources.EventLogs.LogEvent(SharedResources.EventLogs.LogType.AppEvent, "FinishFormClose", MultilingualText.DecodeUniversalText(ToString())[0]);

			if (dxgRefreshTimer != null)
				dxgRefreshTimer.Enabled = false;
			if (gdigRefreshTimer != null)
				gdigRefreshTimer.Enabled = false;
		}

		/// <summary>
		/// Raises OnShowFormRequest with the given form as sender; a handler must be attached
		/// first, since the event is invoked without a null check.
		/// </summary>
		public void AddFormRequest(System.Windows.Forms.Form f)
		{
			OnShowFormRequest(f, new EventArgs());
		}

		/// <summary>
		/// InitializeComponent hooks Load to DXForm_Load, so a form that skips this method never
		/// gets its buttons or timers on Load. The theme handler copies the themed background to
		/// BackColor, and NotifyThemeChanged fires it once right away so the current theme applies
		/// before the first paint.
		/// </summary>
		public virtual void DXFormInit()
		{
			InitializeComponent();
			DoubleBuffered = true;
			if (SharedResources == null)
			{
				SharedResources = new SharedResources(this);
				SharedResources.BuildCache();
			}
			ThemedColor background = new ThemedColor(SharedResources, "background");
			SharedResources.OnThemeChanged += 
				(sender, e) => 
				{
					BackColor = background; 
				};
			SharedResources.NotifyThemeChanged();

			consoleStr = new DXString(SharedResources, "", 10, false) 
			{ 
				Color = Color.FromArgb(0, 255, 0), 
				DXFont = SharedResources.GetSharedFont(25, "CONSOLAS") 
			};
		}

		/// <summary>
		/// Passes dontInit = true, so DXFormInit does not run here and has to be called separately.
		/// </summary>
		public DXForm() : this(true, null) {}

		public PhysLoggerHW HW { get; set; }

		public SharedResources SharedResources { get; set; }

		/// <summary>
		/// A SharedResources passed in is taken over through TransferOwnership; otherwise a new one
		/// is made for this form. The click, Load and Shown handlers only write log entries.
		/// </summary>
		public DXForm(bool dontInit, SharedResources themedResources)
		{
			if (themedResources == null)
				themedResources = new SharedResources(this);
			else
				themedResources.TransferOwnership(this);
			SharedResources = themedResources;
			if (!dontInit)
			{
				DXFormInit();
			}
			MouseClick += (s, e) =>
			{
				SharedResources.EventLogs.LogEvent(SharedResources.EventLogs.LogType.Debug, "FormClick", MultilingualText.DecodeUniversalText(this.ToString())[0]);
			};
			Load += (s, e) =>
			{
				SharedResources.EventLogs.LogEvent(SharedResources.EventLogs.LogType.AppEvent, "formLoad", MultilingualText.DecodeUniversalText(this.ToString())[0]);
			};
			Shown += (s, e) =>
			{
				SharedResources.EventLogs.LogEvent(SharedResources.EventLogs.LogType.AppEvent, "formShown", MultilingualText.DecodeUniversalText(this.ToString())[0]);
			};
		}
		static string tag = "DXForm";
		public override bool NeedsToRedraw 
		{
			// True when any control, dialog, notification or the ghost wants a redraw; lists are
			// copied first so changes from other threads do not break the enumeration.
			get
			{
				if (DXControl.CopyLocked(DXControls).Any((c) => c.NeedsToRedraw)) return true;
				if (Dialogs.ToList().Any((d) => d.NeedsToRedraw)) return true;
				if (DXControl.CopyLocked(Notifications).Any((n) => n.NeedsToRedraw)) return true;
				if (GhostControl is DXControl ghost)
					if (ghost.NeedsToRedraw)
						return true;

				return false;
			}
			// Stores the value and clears the flag on every control, dialog, notification and the
			// ghost, whatever value is assigned.
			set
			{
				_needsToRedraw = value;
				foreach (DXControl c in DXControl.CopyLocked(DXControls))
					c.NeedsToRedraw = false;
				foreach (RectangularPatch d in Dialogs.ToList())
					d.NeedsToRedraw = false;
				foreach (DXMessageBox n in DXControl.CopyLocked(Notifications))
					n.NeedsToRedraw = false;
				if (GhostControl is DXControl ghost)
					ghost.NeedsToRedraw = false;
			}
		}

		private bool _needsToRedraw = false;

		/// <summary>
		/// Runs the Load work directly, for a form whose Load event is not wired to DXForm_Load.
		/// </summary>
		public void NotifyLoaded() { DXForm_Load(this, new EventArgs()); }

		/// <summary>
		/// Stops both refresh timers and polls every 30 ms until inRefresh is false before tearing
		/// down. Environment.Exit ends the process with code 0, so the watchdog is stopped just
		/// before and nothing after this call runs.
		/// </summary>
		public void Exit()
		{
			SharedResources.EventLogs.LogEvent(SharedResources.EventLogs.LogType.AppEvent, "AppExiting", MultilingualText.DecodeUniversalText(this.ToString())[0]);

			if (dxgRefreshTimer != null)
				dxgRefreshTimer.Enabled = false;
			if (gdigRefreshTimer != null)
				gdigRefreshTimer.Enabled = false;
			while (inRefresh)
				System.Threading.Thread.Sleep(30);

			HyG?.Dispose();
			Close();
			HyG?.Dispose();

			SharedResources.EventLogs.LogEvent(SharedResources.EventLogs.LogType.AppEvent, "FinishedExiting", MultilingualText.DecodeUniversalText(this.ToString())[0]);
			SharedResources.StopWatchDog();
			Environment.Exit(0);
		}

		public JalnoNor.Controls.ProgramMenu ProgramMenu { get; private set; }

		public virtual void ShowSettings()
		{ }
		public virtual void ShowWorkspaceOptions()
		{ }

		/// <summary>
		/// Reached through F8. Whether a console is open is read from
		/// PhysLoggerConsole.ActiveConsole, and the one to close is looked up in DXControls. A new
		/// console is 800 wide, as tall as the form, and one z-order step above the highest
		/// control; DXControls must not be empty here, since Max throws on an empty list.
		/// </summary>
		protected virtual void TogglePhysLoggerConsole()
		{
			if (Hardware.PhysLoggerConsole.ActiveConsole != null)
			{
				((PhysLoggerConsole)DXControls.Find(dxc => dxc is PhysLoggerConsole)).SafeExit();
			}
			else
			{
				var console = Hardware.PhysLoggerConsole.OpenOverlayConsole(Hardware.PhysLoggerConsole.Devices, Hardware.PhysLoggerConsole.ConnectedDevice, Hardware.PhysLoggerConsole.ConnectedHW, this);
				// OpenOverlayConsole can return null, and then nothing is added.
				if (console == null) return;
				console.VisualStates.SetWidth(800, true);
				console.VisualStates.SetHeight(Height, true);
				console.entryTB.Focus();
				console.ZOrder = DXControls.Max((dxc) => dxc.ZOrder) + 1;
				AddDXControl(console);
			}
		}

		/// <summary>
		/// Clicking the button builds a menu of tutorial titles from the controls on screen, one
		/// entry for each control that has a TutorialID, nested as the controls are nested.
		/// </summary>
		protected virtual void CreateHelpButton()
		{
			var helpButton = new Controls.FoldableButton(
				"help button", SharedResources, new PointF(2, 2), new SizeF(120, 30),
				Color.FromArgb(34, 177, 76),
				new DXString(SharedResources, "help button", 20, true) { Color = Color.White },
				JalnoNor.Controls.FoldableButton.FoldingStyle.FoldToLeft
			)
			{
				Cursor = Cursors.Hand,
				ZOrder = 1000
			};
			var form = this;
			HelpButton = helpButton;
			HelpButton.TutorialID = "GettingHelp";
			// Captured by the click handler and cleared when the menu closes, so clicks while the
			// menu is open do not stack a second menu.
			bool helpVisible = false;
			HelpButton.OnClick += (se, e2) =>
			{
				if (helpVisible)
					return;

				// An empty root script collects one child per control with a TutorialID; the help
				// button's own script is added last.
				TutorialScript hitScripts = TutorialScript.Empty(form.SharedResources);
				foreach (var dxcontrol in form.DXControls) form.GetTutorials(dxcontrol, hitScripts);
				form.GetTutorials(form.HelpButton, hitScripts);

				float w = 600;
				var msg =
					DXMessageBox.Build(form.SharedResources, DXMessageBox.Style.Normal, false)
					.SetTitle("help button", true);

				// Adds one clickable entry per script and recurses into inner scripts with 20 more
				// pixels of indent, so a grandchild sits at indent 40.
				void addScript(TutorialScript script, float indent)
				{
					msg.AddMessageBoxControl(
						createScriptCompoennt(script.Title, indent, () => form.BeginTutorial(script))
						);
					foreach (var t in script.InnerScripts) addScript(t, indent + 20);
				}

				foreach (var t in hitScripts.InnerScripts) addScript(t, 0);
				msg.AddButton(form.SharedResources.GetDXText("all help topics"), DXMessageBox.ButtonStyle.OK, () => { }, true);
				helpVisible = true;
				msg.OnDialogClosed += (s22, e22) => helpVisible = false;
				msg.ShowDialog((int)w);

				// Each entry is a 30-high container holding a 40-high button that starts its
				// tutorial. With w = 600 and indent 40 the button is 600 − 100 − 40 = 460 wide at
				// Left 60, and its 5 px bullet sits at Left 20 inside it, Top 17.5, centred
				// vertically.
				DXControl createScriptCompoennt(string key, float indent, Action click)
				{
					DXControl container = new(
						"space", form.SharedResources,
						new VisualState { Height = 30, Width = w - 100 }
					);
					var button = new RectangularPatch(
						key, form.SharedResources,
						new VisualState
						{
							Text = new DXString(form.SharedResources, key, 28, false) { DXFont = form.SharedResources.GetSharedFont(28, "Century Gothic") },
							Width =  w - 100 - indent, Left = 20 + indent, Height = 40
						}
					)
					{
						ImageAllignment = RectangularPatch.ContentAllignment.Left_ImageOnLeft,
						Cursor = Cursors.Hand
					};
					button.OnClick += (s3, e3) => click();
					button.AddDXControl(new RectangularPatch("bullet", form.SharedResources,
						new VisualState
						{
							Left = -20 + indent,
							Top = (button.Height / 2) - 2.5f,
							Width = 5 - indent,
							Height = 5,
							FaceColor = Color.LightGray
						}
					));
					container.AddDXControl(button);
					return container;
				}
			};
			// Setting both the normal and the current state makes the button start where it rests;
			// Left −Width/2 and Top −Height/2 leave half of it past the top-left corner, e.g. −60
			// and −15 for a 120 × 30 button.
			HelpButton.VisualStates.NormalVisualState.Left = -HelpButton.Width / 2;
			HelpButton.VisualStates.NormalVisualState.Top = -HelpButton.Height / 2;
			HelpButton.VisualStates.CurrentVisualState.Left = -HelpButton.Width / 2;
			HelpButton.VisualStates.CurrentVisualState.Top = -HelpButton.Height / 2;
		}

		/// <summary>
		/// Unlike the help button, this one is added to DXControls and routed like any control. Its
		/// menu holds four 100 × 150 tiles spread across a 700-wide row inside an 800-wide box.
		/// </summary>
		protected virtual void CreateOptionsButton()
		{
			var optionsButton =
				new Controls.FoldableButton(
					"options button", SharedResources, new PointF(Width - 32, 2), new(120, 30),
					Color.FromArgb(200, 150, 46),
					new DXString(SharedResources, "options button", 20, true) { Color = Color.White },
					JalnoNor.Controls.FoldableButton.FoldingStyle.FoldToRight)
				{
					Cursor = Cursors.Hand,
					ZOrder = 1000
				};
			AddDXControl(optionsButton);
			optionsButton.OnClick += (object se, MouseEventArgs e2) =>
			{
				var msg =
					DXMessageBox.Build(this.SharedResources, DXMessageBox.Style.Normal, false);
				var wo =
					new RectangularPatch(
						"settings", this.SharedResources,
						new VisualState
						{
							Width = 100,
							Height = 150,
							Text = new DXString(this.SharedResources, "File", 20, false),
							Image = this.SharedResources.GetDXImage("workspace options icon")
						}
					)
					{ ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnTop, ImageToTextPadding = 15, Cursor = Cursors.Hand };
				// Closes the menu before opening workspace options, so the two boxes are not
				// stacked.
				wo.OnClick += (s3, e3) =>
				{
					msg.CloseDialog();
					ShowWorkspaceOptions();
				};
				var close =
					new RectangularPatch(
						"close", this.SharedResources,
						new VisualState
						{
							Width = 100,
							Height = 150,
							Text = new DXString(this.SharedResources, "form close button", 20, true),
							Image = this.SharedResources.GetDXImage("close icon")
						}
					)
					{ ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnTop, ImageToTextPadding = 15, Cursor = Cursors.Hand };
				// Exit ends the process, so the menu is not closed first.
				close.OnClick += (s3, e3) =>
				{
					Exit();
				};
				var minimize =
					new RectangularPatch(
						"minimize", this.SharedResources,
						new VisualState
						{
							Width = 100,
							Height = 150,
							Text = new DXString(this.SharedResources, "form minimize button", 20, true),
							Image = this.SharedResources.GetDXImage("minimize icon")
						}
					)
					{ ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnTop, ImageToTextPadding = 15, Cursor = Cursors.Hand };
				// Calls SendToBack on the form rather than closing the menu.
				minimize.OnClick += (s3, e3) =>
				{
					SendToBack();
				};
				var settings =
					new RectangularPatch(
						"settings", this.SharedResources,
						new VisualState
						{
							Width = 100,
							Height = 150,
							Text = new DXString(this.SharedResources, "form settings button", 20, true),
							Image = this.SharedResources.GetDXImage("settings icon")
						}
					)
					{ ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnTop, ImageToTextPadding = 15, Cursor = Cursors.Hand };
				settings.OnClick += (s3, e3) =>
				{
					msg.CloseDialog();
					ShowSettings();
				};
				var container = new DXControl(
						"container", this.SharedResources,
						new VisualState(0, 0, 700, 100, 1)
					);
				container.AddDXControl(new[] { wo, settings, minimize, close });
				container.DistributeHorizontally(new[] { wo, settings, minimize, close });
				msg.AddMessageBoxControl(container);
				msg.ShowDialog(800);
			};
			// Width − buttonWidth/2 leaves half the button past the right edge; on a 1280-wide
			// form with a 120-wide button, Left is 1220.
			optionsButton.VisualStates.NormalVisualState.Left = Width - optionsButton.Width / 2;
			optionsButton.VisualStates.NormalVisualState.Top = -optionsButton.Height / 2;
			optionsButton.VisualStates.CurrentVisualState.Left = Width - optionsButton.Width / 2;
			optionsButton.VisualStates.CurrentVisualState.Top = -optionsButton.Height / 2;
		}

		/// <summary>
		/// Runs on Load or through NotifyLoaded. The graphics object goes to SharedResources before
		/// the buttons are made, and a hosted DXControlForm gets no options button. The 100 ms
		/// timer keeps assigning NeedsToRedraw, and the 30 ms timer fades the veil and the blur.
		/// </summary>
		protected void DXForm_Load(object sender, EventArgs e)
		{
			SharedResources.Graphics = HyG;
			if (this is not DXControlForm)
				CreateOptionsButton();
			CreateHelpButton();

			NeedsToRedraw = true;
			MouseMove += DXFromMouseMove;
			MouseClick += DXForm_MouseClick;
			MouseDown += DXForm_MouseDown;
			MouseWheel += DXForm_MouseWheel;
			MouseUp += DXForm_MouseUp;
			gdigRefreshTimer = new System.Windows.Forms.Timer();
			gdigRefreshTimer.Tick += (s2, e2) => NeedsToRedraw = true;
			gdigRefreshTimer.Interval = 100;
			gdigRefreshTimer.Enabled = true;
			
			// Each tick moves dark opacity 0.1 toward 1 while any open message box has a dark
			// background and toward 0 otherwise, so a full fade takes about ten ticks, 300 ms. The
			// clamps catch float overshoot after repeated 0.1 steps.
			System.Windows.Forms.Timer backgroundRefresh = new System.Windows.Forms.Timer();
			backgroundRefresh.Tick += (s2, e2) => {
				if (Dialogs.Count > 0)
				{
					if (Dialogs.FindAll((d) => d is DXMessageBox).Count((d) => ((DXMessageBox)d).BackgroundIsDark) >= 1)
					{
						if (darkBackgroundOpacity < 1)
						{
							darkBackgroundOpacity += 0.1f;
							NeedsToRedraw = true;
						}
						if (darkBackgroundOpacity >= 1) darkBackgroundOpacity = 1;
					} 
					else
					{
						if (darkBackgroundOpacity > 0)
						{
							darkBackgroundOpacity -= 0.1f;
							NeedsToRedraw = true;
						}
						if (darkBackgroundOpacity < 0) darkBackgroundOpacity = 0;
					}
				}
				else
				{
					if (darkBackgroundOpacity > 0)
					{
						darkBackgroundOpacity -= 0.1f;
						NeedsToRedraw = true;
					}
					if (darkBackgroundOpacity < 0) darkBackgroundOpacity = 0;
				}
				// Here bright opacity rises whenever any dialog is open; in RunInControl only a
				// message box with a light background raises it.
				if (Dialogs.Count > 0)
				{
					if (brightBackgroundOpacity < 1)
					{
						brightBackgroundOpacity += 0.1f;
						NeedsToRedraw = true;
					}
					if (brightBackgroundOpacity >= 1) brightBackgroundOpacity = 1;
				}
				else
				{
					if (brightBackgroundOpacity > 0)
					{
						brightBackgroundOpacity -= 0.1f;
						NeedsToRedraw = true;
					}
					if (brightBackgroundOpacity < 0) brightBackgroundOpacity = 0;
				}

				// Every tick assigns NeedsToRedraw, whether or not a fade step happened.
				NeedsToRedraw = true;
			};
			backgroundRefresh.Interval = 30;
			backgroundRefresh.Enabled = true;
		}

		/// <summary>
		/// Removing before adding keeps one subscription per script however often it is begun.
		/// While another tutorial runs, the call only subscribes and starts nothing; the running
		/// script must finish and clear CurrentTutorial first.
		/// </summary>
		public void BeginTutorial(TutorialScript script)
		{
			script.TutorialFinished -= Script_TutorialFinished;
			script.TutorialFinished += Script_TutorialFinished;
			if (CurrentTutorial != null) return;
			// Only message boxes close; a wizard the tutorial walks through stays.
			foreach (var dialog in Dialogs)
				if (dialog is DXMessageBox) dialog.CloseDialog();
			CurrentTutorial = script;
			script.Proceed("begin");
		}

		public virtual void ApplyUserTemplate(string title, bool reset, DataSaver session)
		{ }

		private void Script_TutorialFinished(object sender, EventArgs e)
		{
			CurrentTutorial = null;
		}

		public event DebugDataHandler OnGetDebugData;

		/// <summary>
		/// Returns the action registered under functionKey on the first control found, searching
		/// each top-level control's tree before the dialogs; null when none has it.
		/// </summary>
		public Action FindTutorialAciton(string functionKey)
		{
			foreach (var control in DXControls)
			{
				var actns = FindTutorialAciton(functionKey, control);
				if (actns != null) return actns;
			}
			// A wizard's steps are kept in a dialog, outside DXControls.
			foreach (var dialog in Dialogs.ToList())
			{
				var actns = FindTutorialAciton(functionKey, dialog);
				if (actns != null) return actns;
			}
			return null;
		}

		/// <summary>
		/// Searches by Name in the same order as FindTutorialAciton, then in the help button's
		/// tree; with duplicate names, the first control reached wins.
		/// </summary>
		internal DXControl FindTutorialControl(string controlName)
		{
			for (var i = 0; i < DXControls.Count; i++)
			{
				var control = DXControls[i];
				var c = FindTutorialControl(controlName, control);
				if (c != null) return c;
			}
			// A wizard's controls are kept in a dialog, outside DXControls.
			foreach (var dialog in Dialogs.ToList())
			{
				var c = FindTutorialControl(controlName, dialog);
				if (c != null) return c;
			}
			// The help button is kept outside DXControls, as in the help menu's GetTutorials.
			return FindTutorialControl(controlName, HelpButton);
		}

		/// <summary>
		/// Depth-first, each control before its children. Every control visited must implement
		/// IAssistedActivity, since the cast throws otherwise.
		/// </summary>
		public static Action FindTutorialAciton(string functionKey, DXControl control)
		{
			if (control != null)
				if (((IAssistedActivity)control).TutorialActions.ContainsKey(functionKey))
					return ((IAssistedActivity)control).TutorialActions[functionKey];
			foreach (var inner in control.DXControls)
			{
				var c = FindTutorialAciton(functionKey, inner);
				if (c != null) return c;
			}

			return null;
		}

		/// <summary>
		/// Depth-first by Name, each control's own name checked before any child's.
		/// </summary>
		public static DXControl FindTutorialControl(string name, DXControl control)
		{
			if (control.Name == name) return control;
			foreach (var inner in control.DXControls)
			{
				var c = FindTutorialControl(name, inner);
				if (c != null) return c;
			}
			return null;
		}

		/// <summary>
		/// Embeds a form in a DXFormEmulator. The emulator's mouse events go to the form's
		/// handlers, and a 30 ms timer invalidates the emulator whenever NeedsToRedraw reads true.
		/// The fade and invalidate timers are locals, so Pause, Close and Exit leave them running.
		/// </summary>
		public static DXControlForm RunInControl(DXFormEmulator mainControl)
		{
			DXControlForm dxForm = new DXControlForm(mainControl);
			dxForm.NeedsToRedraw = true;
			mainControl.MouseMove += dxForm.DXFromMouseMove;
			mainControl.MouseClick += dxForm.DXForm_MouseClick;
			mainControl.MouseDown += dxForm.DXForm_MouseDown;
			mainControl.MouseWheel += dxForm.DXForm_MouseWheel;
			mainControl.MouseUp += dxForm.DXForm_MouseUp;

			// Kept as the form's own timer, so that Pause, Close and Exit stop it.
			System.Windows.Forms.Timer refreshTimer = dxForm.gdigRefreshTimer = new System.Windows.Forms.Timer();
			refreshTimer.Tick += (s2, e2) => dxForm.NeedsToRedraw = true;
			refreshTimer.Interval = 100;
			refreshTimer.Enabled = true;

			System.Windows.Forms.Timer backgroundRefresh = new System.Windows.Forms.Timer();
			backgroundRefresh.Tick += (s2, e2) => {
				if (dxForm.Dialogs.Count > 0)
				{
					if (dxForm.Dialogs.FindAll((d) => d is DXMessageBox).Count((d) => ((DXMessageBox)d).BackgroundIsDark) >= 1)
					{
						if (dxForm.darkBackgroundOpacity < 1)
						{
							dxForm.darkBackgroundOpacity += 0.1f;
							dxForm.NeedsToRedraw = true;
						}
						if (dxForm.darkBackgroundOpacity >= 1) dxForm.darkBackgroundOpacity = 1;
					}
					else
					{
						if (dxForm.darkBackgroundOpacity > 0)
						{
							dxForm.darkBackgroundOpacity -= 0.1f;
							dxForm.NeedsToRedraw = true;
						}
						if (dxForm.darkBackgroundOpacity < 0) dxForm.darkBackgroundOpacity = 0;
					}
				}
				else
				{
					if (dxForm.darkBackgroundOpacity > 0)
					{
						dxForm.darkBackgroundOpacity -= 0.1f;
						dxForm.NeedsToRedraw = true;
					}
					if (dxForm.darkBackgroundOpacity < 0) dxForm.darkBackgroundOpacity = 0;
				}
				if (dxForm.Dialogs.Count > 0)
				{
					// Bright opacity rises only while some open message box has a light
					// background, so a dark box alone, or a dialog that is not a message box,
					// fades the blur out.
					if (dxForm.Dialogs.FindAll((d) => d is DXMessageBox).Count((d) => !((DXMessageBox)d).BackgroundIsDark) >= 1)
					{
						if (dxForm.brightBackgroundOpacity < 1)
						{
							dxForm.brightBackgroundOpacity += 0.1f;
							dxForm.NeedsToRedraw = true;
						}
						if (dxForm.brightBackgroundOpacity >= 1) dxForm.brightBackgroundOpacity = 1;
					}
					else
					{
						if (dxForm.brightBackgroundOpacity > 0)
						{
							dxForm.brightBackgroundOpacity -= 0.1f;
							dxForm.NeedsToRedraw = true;
						}
						if (dxForm.brightBackgroundOpacity < 0) dxForm.brightBackgroundOpacity = 0;
					}
				}
				else
				{
					if (dxForm.brightBackgroundOpacity > 0)
					{
						dxForm.brightBackgroundOpacity -= 0.1f;
						dxForm.NeedsToRedraw = true;
					}
					if (dxForm.brightBackgroundOpacity < 0) dxForm.brightBackgroundOpacity = 0;
				}

				dxForm.NeedsToRedraw = true;
			};
			backgroundRefresh.Interval = 30;
			backgroundRefresh.Enabled = true;
			System.Windows.Forms.Timer invalidateTimer = new System.Windows.Forms.Timer();
			invalidateTimer.Interval = 30;
			invalidateTimer.Enabled = true;
			// The getter ORs the children's flags, so the emulator repaints only when some
			// control, dialog, notification or the ghost asks.
			invalidateTimer.Tick += (object s, EventArgs e) =>
			{
				if (dxForm.NeedsToRedraw)
					mainControl.Invalidate();
			};
			return dxForm;
		}

		/// <summary>
		/// With HyG set, a redraw is requested through NeedsToRedraw rather than a WinForms paint
		/// message; without it, Invalidate is used.
		/// </summary>
		public void Invalidate2()
		{
			if (HyG != null)
			{
				NeedsToRedraw = true;
			}
			else
				Invalidate();
		}
		/// <summary>
		/// The graphics passed in is not used; the frame is drawn into HyG by OnPaintD3D.
		/// </summary>
		public override void OnPaint(HybridGraphics g)
		{
			OnPaintD3D();
		}

		/// <summary>
		/// Hides Control.BringToFront. Invoke runs the body on the UI thread and blocks the caller
		/// until it ends, including the 100 ms sleep before the window is raised and selected.
		/// </summary>
		new public void BringToFront()
		{
			Invoke(new Action(() =>
			{
				Thread.Sleep(100);
				base.BringToFront();
				Select();
			}));
		}

		/// <summary>
		/// A control already in the list is returned unchanged, so adding it twice neither
		/// duplicates it nor calls AddedToParent again.
		/// </summary>
		public virtual DXControl AddDXControl(DXControl control, DXForm parentDXForm)
		{
			if (DXControls.Contains(control)) return control;
			lock (DXControls) DXControls.Add(control);
			
			control.AddedToParent(parentDXForm, null);
			return control;
		}

		/// <summary>
		/// A control adds a script only if it has a TutorialID, and only then are its children
		/// visited, so a child under a control without an ID is never reached. A null control adds
		/// nothing.
		/// </summary>
		public void GetTutorials(DXControl control, TutorialScript parentScript)
		{
			if (control != null)
			{
				if (((IAssistedActivity)control).TutorialID != null)
				{
					TutorialScript script = TutorialScript.Create(SharedResources, ((IAssistedActivity)control).TutorialID);
					parentScript.InnerScripts.Add(script);
					foreach (var inner in control.DXControls) GetTutorials(inner, script);
				}
			}
		}

		/// <summary>
		/// Indices below zero or at least Count are ignored.
		/// </summary>
		public void RemoveDXControlAt(int i)
		{
			if (i < 0 || i >= DXControls.Count) return;
			var control = DXControls[i];
			RemoveDXControl(control);
		}

		/// <summary>
		/// A control not in the list is ignored; a removed one is told of its removal and has its
		/// images marked for disposal.
		/// </summary>
		public void RemoveDXControl(DXControl control)
		{
			if (!DXControls.Contains(control)) return;
			lock (DXControls) DXControls.Remove(control);
			control.NotifyOnRemoved();
			control.MarkImagesForDisposal();
		}

		/// <summary>
		/// Adds with this form as the parent form.
		/// </summary>
		public DXControl AddDXControl(DXControl control)
		{
			AddDXControl(control, this);
			return control;
		}

		/// <summary>
		/// Starts a drag: the ghost copy animates toward the control's hover state over 600 ms, and
		/// GhostLocationOffset keeps the grab point under the pointer. Mouse at 150,80 over a ghost
		/// whose top-left is 100,50 gives offset 50,30; with the mouse later at 300,200 the ghost
		/// is drawn at 250,170. Drop zones come from the top dialog when one is open, else from
		/// every control.
		/// </summary>
		public void ShowAsGhost(DXControl control)
		{
			// In RTL x is mirrored against Width; 100 on an 800-wide form becomes 700, matching
			// the mirrored canvas.
			var msp = MousePosition;
			if (SharedResources.SelectedLanguage.IsRTL)
				msp = new Point(Width - msp.X, msp.Y);
			GhostControl = control.CreateGhost();
			showingGhostOf = control;
			control.NotifyGhostStarted();
			GhostControl.VisualStates.AnimateInto(
				control.VisualStates.MouseHoverState, VisualState.MixType.EaseOut, 600
			);
			GhostLocationOffset = new PointF(msp.X - GhostControl.BoundsOnTopParent.Left, msp.Y - GhostControl.BoundsOnTopParent.Top);
			// Updates GhostPosition every 10 ms; CancelGhost's Interrupt raises
			// ThreadInterruptedException in Sleep, and the catch ends the loop.
			ghostPostionThread = new Thread(() => { 
				while (true)
				{
					try
					{
						var global = MousePosition;
						if (SharedResources.SelectedLanguage.IsRTL)
							global = new Point(Width - global.X, global.Y);
						GhostPosition = global;
						Thread.Sleep(10);
					}
					catch (ThreadInterruptedException)
					{
						return;
					}
				}
			});
			ghostPostionThread.Start();
			if (Dialogs.Count == 0)
			{
				foreach (var control2 in DXControls)
					control2.AdvertizeDropZones(control);
			}
			else
				Dialogs.Last().AdvertizeDropZones(control);
		}

		DXControl showingGhostOf = null;
		private PointF GhostPosition = new PointF();

		/// <summary>
		/// Needs a prior ShowAsGhost, which set the thread and showingGhostOf. The ghost is cleared
		/// on a new thread; the control under the mouse animates back to normal over 300 ms only if
		/// the pointer has left it, and is forgotten either way.
		/// </summary>
		public void CancelGhost()
		{
			ghostPostionThread.Interrupt();
			new Thread(new ParameterizedThreadStart((object o) => {

				GhostControl = null;
				showingGhostOf.NotifyGhostCancelled();
				if (currentControlUnderMouse != null)
				{
					var gmp = MousePosition;
					if (SharedResources.SelectedLanguage.IsRTL)
						gmp = new Point(Width - gmp.X, gmp.Y);
					if (!currentControlUnderMouse.TopParentBoundsContains(gmp))
						currentControlUnderMouse.VisualStates.AnimateInto(
							currentControlUnderMouse.VisualStates.NormalVisualState,
							VisualState.MixType.EaseIn, 300
						);
					currentControlUnderMouse = null;
				}
			})).Start();
		}
		public DXControl GhostControl { get; set; }
		private PointF GhostLocationOffset { get; set; }
		Random r = new Random();

		DateTime lastDrawAt = new DateTime();
		double fps = 0;

		/// <summary>
		/// Does nothing without HyG. The frame is drawn only when Clear returns true, and Flush
		/// follows it.
		/// </summary>
		public void OnPaintD3D()
		{
			if (HyG == null) return;

			if (HyG.Clear(BackColor))
			{
				OnPaintCommon(HyG);
				_needsToRedraw = false;
				HyG.Flush();
			}
		}

		long GraphicMemoryAtStartup = -1;

		#region Snapshot

		ManualResetEvent snapshotCompleteMRE = new ManualResetEvent(false);
		bool snapShotRequestFlag = false;

		/// <summary>
		/// Waits for the current frame, then claims inPaint, so OnPaintCommon draws nothing until
		/// ResumeScreenPaint clears it.
		/// </summary>
		public void PauseScreenPaint()
		{
			while (inPaint) Thread.Sleep(30);
			inPaint = true;
		}

		public void ResumeScreenPaint()
		{
			inPaint = false;
		}

		public SkiaSharp.SKBitmap TakeSnapShot()
		{
			return TakeSnapShot(new SkiaSharp.SKRect(0,0, Width, Height));
		}

		/// <summary>
		/// Raises a flag and blocks until the next full frame copies the surface and sets the
		/// event. Calling it on the thread that paints would wait forever, and a paused paint
		/// delays the return until ResumeScreenPaint.
		/// </summary>
		public SkiaSharp.SKBitmap TakeSnapShot(SkiaSharp.SKRect rect)
		{
			snapShotROI = rect;
			snapshotCompleteMRE.Reset();
			snapShotRequestFlag = true;
			snapshotCompleteMRE.WaitOne();
			return snapShot;
		}
		#endregion

		/// <summary>
		/// Reset while a frame draws and set when it ends; the mouse handlers and F3 wait on it, so
		/// input is handled between frames.
		/// </summary>
		ManualResetEvent PaintEventThread = new ManualResetEvent(true);
		bool inPaint = false;

		public bool ShowDebug { get; private set; } = false;

		/// <summary>
		/// Layers, bottom to top: z-ordered controls except consoles, the dark veil, dialogs (all
		/// but the top one blurred), consoles, notifications, the ghost, the help button,
		/// highlighted controls, the border, then the log and debug overlays drawn unmirrored. A
		/// call while inPaint is set only resets PaintEventThread. A full frame ends by serving any
		/// snapshot request, setting PaintEventThread and clearing inPaint.
		/// </summary>
		public void OnPaintCommon(HybridGraphics hyg)
		{
			if (inPaint) //draw is not complete and OnPaint Called again
			{
				PaintEventThread.Reset();
			}
			else
			{
				hyg.Canvas.ResetMatrix();
				PaintEventThread.Reset();
				GLFW.Glfw.GetFramebufferSize(hyg.Window, out int width1, out int height1);
				GLFW.Glfw.GetWindowSize(hyg.Window, out int width2, out int height2);
				// When the framebuffer is larger than the window, as on high-DPI screens, drawing
				// is scaled; 1600 over 800 scales both axes by 2, using the width ratio for both.
				if ((float)width1 / width2 != 1)
				{
					hyg.ScaleTransform(((float)width1 / width2), ((float)width1 / width2));
				}
			inPaint = true;
			hyg.RTL = SharedResources.SelectedLanguage.IsRTL;
			// Mirrors the canvas, x mapping to Width − 1 − x, so controls keep left-to-right
			// coordinates and appear flipped.
			if (SharedResources.SelectedLanguage.IsRTL)
			{
				hyg.TranslateTransform(Width - 1, 0);
				hyg.ScaleTransform(-1, 1);
			}
			SharedResources.NotifyAnimatorTick();

			hyg.ShowBoundaries = ShowBoundaries;
			var drawingStartedAt = DateTime.Now;
			var debugData = new StringBuilder();
			var drawControlStartedAt = DateTime.Now;
			List<DXControl> orderedControls = DXControl.GetDXControlsZOrdered(DXControls);
				for (var i = 0; i < orderedControls.Count; i++)
				{
					DXControl nxtControl;
					nxtControl = orderedControls[i];
					// The console is drawn after the dialogs below, so it shows above them.
					if (nxtControl == null || nxtControl is PhysLoggerConsole)
						continue;
					float nxtx = nxtControl.Left;
					float nxty = nxtControl.Top;
					// ClipDrawingOutsideBounds clips to the control's own rectangle and wins;
					// ClipDrawingOutsideParent alone clips to the form.
					if (nxtControl.ClipDrawingOutsideParent || nxtControl.ClipDrawingOutsideBounds)
					{
						if (nxtControl.ClipDrawingOutsideBounds)
							hyg.SetClippingRegion(nxtControl.Left, nxtControl.Top, nxtControl.Width, nxtControl.Height);
						else
							hyg.SetClippingRegion(0, 0, Width, Height);
					}
					hyg.TranslateTransform(nxtx, nxty);
					nxtControl.BasePaint(hyg, debugData);
					hyg.TranslateTransform(-nxtx, -nxty);
					if (nxtControl.ClipDrawingOutsideParent || nxtControl.ClipDrawingOutsideBounds)
						hyg.ResetClippingRegion();
				}
				var drawControlEndedAt = DateTime.Now;

				DrawStyles(hyg);

				debugData.AppendLine("Dialog count: " + Dialogs.Count);
				debugData.AppendLine("Notifications count: " + Notifications.Count);

			// The blur applies to everything drawn until it is changed; at full bright opacity it
			// is 20.
			hyg.CameraBlur = 20 * brightBackgroundOpacity;
			// Veil alpha is 220 × opacity, 110 halfway through a fade. It goes under all dialogs
			// here unless there are several dialogs and some highlights, when the dialog loop puts
			// it under the top one.
			if (darkBackgroundOpacity > 0 && (Dialogs.Count <= 1 || HighlightedControls.Count == 0))
				hyg.FillRectangle(Color.FromArgb((int)(220 * darkBackgroundOpacity), Color.Black), 0, 0,
				SharedResources.WindowSize.Width,
				SharedResources.WindowSize.Height
			);
			if (Dialogs.Count > 0)
			{
				// Dialogs draw in list order, so the last is on top and is the only one drawn
				// without blur; the saved blur is restored after each.
				for (int i = 0; i < Dialogs.Count; i++)
				{
					var _bb = hyg.CameraBlur;
					if (i == Dialogs.Count - 1)
						hyg.CameraBlur = 0;
					// Over lower dialogs (a wizard a tutorial describes) the veil goes under the top one.
					if (i == Dialogs.Count - 1 && i > 0 && darkBackgroundOpacity > 0 && HighlightedControls.Count > 0)
						hyg.FillRectangle(Color.FromArgb((int)(220 * darkBackgroundOpacity), Color.Black), 0, 0, SharedResources.WindowSize.Width, SharedResources.WindowSize.Height);
					var dxc = Dialogs[i].AsDXControl();
					var x = dxc.Left;
					var y = dxc.Top;
					hyg.TranslateTransform(x, y);
					dxc.BasePaint(hyg, debugData);
					hyg.TranslateTransform(-x, -y);
					hyg.CameraBlur = _bb;
				}
			}

			// Consoles are drawn without blur above the dialogs, matching the mouse handlers,
			// which keep giving them input while dialogs are open.
			foreach (var console in orderedControls.OfType<PhysLoggerConsole>())
			{
				var _bb = hyg.CameraBlur;
				hyg.CameraBlur = 0;
				hyg.TranslateTransform(console.Left, console.Top);
				console.BasePaint(hyg, debugData);
				hyg.TranslateTransform(-console.Left, -console.Top);
				hyg.CameraBlur = _bb;
			}

			if (Notifications.Count > 0)
			{
				var _bb = hyg.CameraBlur;
				hyg.CameraBlur = 0;
				List<DXMessageBox> notifications = DXControl.CopyLocked(Notifications);
				for (int i = 0; i < notifications.Count; i++)
				{
					var dxc = notifications[i].AsDXControl();
					var x = dxc.Left;
					var y = dxc.Top;
					hyg.TranslateTransform(x, y);
					dxc.BasePaint(hyg, debugData);
					hyg.TranslateTransform(-x, -y);
				}
				hyg.CameraBlur = _bb;
			}

			// Read once: CancelGhost clears GhostControl on another thread.
			if (GhostControl is DXControl ghost)
			{
				// GhostPosition minus the grab offset gives the ghost's top-left.
				var basePoint = new PointF(GhostPosition.X - GhostLocationOffset.X, GhostPosition.Y - GhostLocationOffset.Y);

				hyg.TranslateTransform(basePoint.X, basePoint.Y);
				ghost.DrawGhost(hyg, debugData);
				hyg.TranslateTransform(-basePoint.X, -basePoint.Y);
			}
			if (HelpButton != null)
			{
				var _bb = hyg.CameraBlur;
				hyg.CameraBlur = 0;
				var x = HelpButton.Left;
				var y = HelpButton.Top;
				hyg.TranslateTransform(x, y);
				HelpButton.BasePaint(hyg, debugData);
				hyg.TranslateTransform(-x, -y);
				hyg.CameraBlur = _bb;
			}
			if (HighlightedControls.Count > 0)
			{
				// Highlighted controls are redrawn above the dim and the dialogs, with blur off. Each
				// gets a 4 px outline 5 px outside its bounds over a background patch. For example,
				// a control at 100,50 sized 80×30 gets an outline at 95,45 sized 90×40.
				var _bb = hyg.CameraBlur;
				hyg.CameraBlur = 0;
				var highlighted = DXControl.GetDXControlsZOrdered(HighlightedControls);
				for (var i = 0; i < highlighted.Count; i++)
				{
					var control = highlighted[i];
					hyg.DrawRoundedRectangle(
						new Pen(Brushes.AliceBlue, 4),
						control.BoundsOnTopParent.X - 5,
						control.BoundsOnTopParent.Y - 5,
						control.Width + 10,
						control.Height + 10,
						control.CurrentVisualState.Radius + 5
					);
					hyg.TranslateTransform(control.BoundsOnTopParent.X, control.BoundsOnTopParent.Y);
					new RectangularPatch(
						"back", SharedResources,
						new VisualState(
							0, 0, control.BoundsOnTopParent.Width, control.BoundsOnTopParent.Height, 1
						)
						{ FaceColor = SharedResources.GetColor("background"), Radius = control.CurrentVisualState.Radius + 5 }
					).BasePaint(hyg, debugData);
					control.BasePaint(hyg, debugData);
					hyg.TranslateTransform(-control.BoundsOnTopParent.X, -control.BoundsOnTopParent.Y);
				}
				hyg.CameraBlur = _bb;
			}

			//overlay
			if (this is not DXControlForm)
				hyg.DrawRectangle(Pens.Black, 0, 0, Width - 1, Height - 1);

			// undo the RTL transform
			if (SharedResources.SelectedLanguage.IsRTL)
			{
				hyg.ScaleTransform(-1, 1);
				hyg.TranslateTransform(-(Width - 1), 0);
			}

				// An 800-wide strip on the right shows the newest log at the bottom and each older
				// one 20 px higher, skipping lines that would start more than 30 px above the top;
				// a 600-high form shows at most 31. It is drawn after the RTL flip is undone, so
				// it stays on the right.
				if (overlayLogsEnabled)
				{
					int overlayWidth = 800;
					hyg.FillRectangle(Color.FromArgb(200, 0, 0, 40), Width - overlayWidth, 0, overlayWidth, Height);
					var allLogs = SharedResources.EventLogs.LogListForDisplay.ToArray();
					for (int i = 0; i < allLogs.Length; i++)
					{
						if (Height - 20 * (i + 1) > -30)
						{
							hyg.DrawString(new DXString(SharedResources, allLogs[allLogs.Length - i - 1], 18, false) { Color = Color.White }, Width - overlayWidth + 5, Height - 20 * (i + 1), 0);
						}
					}
				}

				// Subscribers may append lines to the debug text before it is shown.
				OnGetDebugData?.Invoke(debugData);

				// An exponential average: each frame adds 5% of the momentary rate. Frames 0.02 s
				// apart give 50, so from 0 the value goes 2.5, 4.9, … toward 50. The first frame
				// is timed from DateTime's minimum and adds almost nothing.
				double vvv = (DateTime.Now - lastDrawAt).TotalSeconds;
				if (vvv > 0)
					fps = fps * 0.95 + 0.05 / vvv;
				lastDrawAt = DateTime.Now;

				// One 20 px line per entry, stacked up from the bottom-left over a 600-wide panel
				// 20 × line count high. "Drawing took" covers the control layer only.
				if (ShowDebug)
				{
					debugData.AppendLine(string.Format(
						"FrameBufferSize = {0}x{1}", width1, height1
					));
					debugData.AppendLine(string.Format(
						"WindowSize = {0}x{1}", width2, height2
					));
					debugData.AppendLine("FPS = " + Math.Round(fps));
					var gmp = MousePosition;
					
					if (SharedResources.SelectedLanguage.IsRTL)
						gmp = new Point(Width - gmp.X, gmp.Y);
					debugData.AppendLine(gmp.ToString());
					debugData.AppendLine("Measure: " + new SizeF(
						gmp.X - MeasureStartFrom.X,
						gmp.Y - MeasureStartFrom.Y
					));
					debugData.AppendLine("Drawing took: " + (drawControlEndedAt - drawingStartedAt).TotalMilliseconds + " ms");
					debugData.AppendLine("Image Load: " + (
						SharedResources.DXImageCache.ToList().Sum(dxi => dxi.Value.MinimumSizeOnRam) / 1024.0f / 1024.0f).ToString("F2") + " MB"
					);
					debugData.AppendLine("Thread = " + Process.GetCurrentProcess().Threads.Count);
					debugData.AppendLine("GC memory usage = " + Math.Round(GC.GetTotalMemory(false) / 1024.0 / 1024) + " MB");
					string[] debugDetails = debugData.ToString().Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

					var bb = hyg.CameraBlur;
					hyg.CameraBlur = 0;
					if (ShowDebug)
						hyg.FillRectangle(Color.FromArgb(180, BackColor), 0, Height - 20 * debugDetails.Length, 600, 20 * debugDetails.Length);
					for (int i = 0; i < debugDetails.Length; i++)
					{
						DXString s = new(SharedResources, debugDetails[i], 18, false);
						if (ShowDebug)
						{
							hyg.DrawString(s, 10, Height - 20 * (i + 1), 0);
						}
					}
					hyg.CameraBlur = bb;
				}

				// The surface is flushed first so pending draws reach the copy, then the thread
				// waiting in TakeSnapShot is released.
				if (snapShotRequestFlag)
				{
					hyg.SkiaSurface.Flush();
					snapShot = SkiaSharp.SKBitmap.FromImage(hyg.SkiaSurface.Snapshot());
					snapshotCompleteMRE.Set();
					snapShotRequestFlag = false;
				}
				PaintEventThread.Set();
				inPaint = false;
			}
		}

		/// <summary>
		/// Toggled by F7.
		/// </summary>
		bool overlayLogsEnabled = false;

		/// <summary>
		/// Toggled by F10 and copied into the graphics each frame.
		/// </summary>
		bool ShowBoundaries = false;
		/// <summary>
		/// Set by F12; the debug panel shows the size from here to the mouse, so start 100,100 and
		/// mouse 250,180 reads 150 × 80.
		/// </summary>
		PointF MeasureStartFrom = new PointF(0f, 0f);

		/// <summary>
		/// Controls a tutorial singles out: drawn above veil and dialogs, and while any exist, the
		/// mouse handlers also reach layers under the top dialog.
		/// </summary>
		List<DXControl> HighlightedControls { get; set; } = new List<DXControl>();

		/// <summary>
		/// When false, highlights are drawn, but mouse move and click stay with the top dialog and
		/// the console.
		/// </summary>
		public bool HighlightedControlsCanInteract { get; internal set; }

		private void DrawStyles(HybridGraphics g2)
		{
		}

		/// <summary>
		/// Null is ignored and any exception from the base setter is swallowed.
		/// </summary>
		public override Cursor Cursor
		{
			get
			{
				return base.Cursor;
			}
			set
			{
				if (value is null) return;
				try
				{
					base.Cursor = value;
				}
				catch { }
			}
		}

		#region Mouse events

		/// <summary>
		/// Order: form drag, help button, then while dialogs are open either drop-zone tracking on
		/// the top dialog (during a ghost drag) or the consoles and the top dialog; then
		/// notifications, up to the first that takes it, then controls topmost first. Without a
		/// ghost, the first control that takes the move ends the walk; with one, every control gets
		/// drop-zone tracking.
		/// </summary>
		private void DXFromMouseMove(object sender, MouseEventArgs e)
		{
			// Kept mirrored in RTL, like the events, since controls test it against their bounds.
			SharedResources.MousePosition = new PointF(SharedResources.SelectedLanguage.IsRTL ? Width - e.X : e.X, e.Y);
			if (SharedResources.SelectedLanguage.IsRTL)
				e = new MouseEventArgs(e.Button, e.Clicks, Width - e.X, e.Y, e.Delta);
			// Waits for any frame in progress, so the move lands between frames.
			PaintEventThread.WaitOne();
			if (movingFormStartedAt != null)
			{
				// Both points are mirrored in RTL, so the horizontal distance is turned back.
				Left = Left + (SharedResources.SelectedLanguage.IsRTL ? -1 : 1) * (e.X - ((Point)movingFormStartedAt).X);
				Top = Top + (e.Y - ((Point)movingFormStartedAt).Y);
				return;
			}
			if (HelpButton != null)
				if (HelpButton.ProcessMouseMove(this, e, currentControlUnderMouse)) return;
			// While dialogs are open, only the top one and the console drawn above it receive input.
			// Lower layers get it only when highlighted controls exist and may interact.
			if (Dialogs.Count > 0)
			{
				if(GhostControl!=null)
				{
					Dialogs.Last().ProcessMouseMove_DropZoneOnly(this, e);
					return;
				}
				foreach (var console in DXControls.OfType<PhysLoggerConsole>()) console.ProcessMouseMove(this, e, currentControlUnderMouse);
				Dialogs.Last().AsDXControl().ProcessMouseMove(this, e, currentControlUnderMouse);
				if (HighlightedControls.Count == 0 || !HighlightedControlsCanInteract) return;
			}
			if (Dialogs.Count == 0 || HighlightedControlsCanInteract)
				foreach (DXMessageBox n in DXControl.CopyLocked(Notifications))
					if (n.ProcessMouseMove(this, e, currentControlUnderMouse)) break;
			var orderedControls = DXControl.GetDXControlsZOrdered(DXControls);
			for (int i = orderedControls.Count - 1; i >= 0; i--)
				if (GhostControl == null)
				{
					if (orderedControls[i].ProcessMouseMove(this, e, currentControlUnderMouse)) return;
				}
				else
					orderedControls[i].ProcessMouseMove_DropZoneOnly(this, e);
		}

		/// <summary>
		/// Order: the caret-focus box, which loses focus if it ignores the click, then the help
		/// button, then the top dialog. A click the top dialog ignores closes it, unless it is a
		/// message box with CantCloseDialog; a closed message box is also reported cancelled.
		/// Notifications and controls are reached only with no dialog open, or with interactive
		/// highlights.
		/// </summary>
		private void DXForm_MouseClick(object sender, MouseEventArgs e)
		{
			if (SharedResources.SelectedLanguage.IsRTL)
				e = new MouseEventArgs(e.Button, e.Clicks, Width - e.X, e.Y, e.Delta);
			PaintEventThread.WaitOne();
			// The console is drawn above the dialogs (the help button above it), so a click on it is
			// its own and its entry line keeps the caret.
			var console = DXControls.OfType<PhysLoggerConsole>().FirstOrDefault(c => c.BoundsOnTopParent.Contains(e.Location) && HelpButton?.BoundsOnTopParent.Contains(e.Location) != true);
			if (console != null) { console.ProcessMouseClick(sender, e, currentControlUnderMouse); return; }

			if (CaretFocus!=null)
			{
				if (!CaretFocus.AsDXControl().ProcessMouseClick(sender, e, currentControlUnderMouse))
				{
					CaretFocus = null;
				}
			}
			else
			{
				if (HelpButton != null)
					if (HelpButton.ProcessMouseClick(sender, e, currentControlUnderMouse)) return;
				if (Dialogs.Count > 0)
				{
					if (GhostControl != null)
					{

					}
					else
					if (!Dialogs.Last().AsDXControl().ProcessMouseClick(sender, e, currentControlUnderMouse))
					{
						if (Dialogs.Last() == CaretFocus) CaretFocus = null;
						if (Dialogs.Last() is DXMessageBox)
						{
							if (!((DXMessageBox)Dialogs.Last()).CantCloseDialog)
							{
								Dialogs.Last().CloseDialog();
								Dialogs.Last().NotifyDialogCancelled();
							}
						}
						else
							Dialogs.Last().CloseDialog();
					}
					if (HighlightedControls.Count == 0 || !HighlightedControlsCanInteract) return;
				}
				if (GhostControl == null)
				{
					foreach (DXMessageBox n in DXControl.CopyLocked(Notifications))
						n.ProcessMouseClick(sender, e, currentControlUnderMouse);
					// Every control is offered the click, topmost first, with no stop at the first
					// that takes it; the lower dialogs appended below go first, since the walk
					// runs from the end.
					var orderedControls = DXControl.GetDXControlsZOrdered(DXControls);
					// A highlighted control may sit in a wizard below the top dialog; those dialogs come first.
					if (HighlightedControls.Count > 0) orderedControls.AddRange(Dialogs.ToList().SkipLast(1));
					for (int i = orderedControls.Count - 1; i >= 0; i--)
						orderedControls[i].ProcessMouseClick(sender, e, currentControlUnderMouse);
				}
			}
		}
		public DXControl currentControlUnderMouse = null;

		/// <summary>
		/// The first layer to return a control captures the press in currentControlUnderMouse,
		/// which later move, click and release calls receive. Order: help button, console under the
		/// pointer, top dialog, notifications, then controls topmost first, behind the lower
		/// dialogs when highlights exist. The press point becomes the form-drag origin whenever no
		/// branch returned.
		/// </summary>
		private void DXForm_MouseDown(object sender, MouseEventArgs e)
		{
			if (SharedResources.SelectedLanguage.IsRTL)
				e = new MouseEventArgs(e.Button, e.Clicks, Width - e.X, e.Y, e.Delta);
			PaintEventThread.WaitOne();
			bool mouseHown = false;
			if (HelpButton != null)
				currentControlUnderMouse = HelpButton.ProcessMouseDown(sender, e);
			if (currentControlUnderMouse != null) mouseHown = true;
			if (!mouseHown)
			{
				var console = DXControls.OfType<PhysLoggerConsole>().FirstOrDefault(c => c.BoundsOnTopParent.Contains(e.Location));
				if (console != null) { currentControlUnderMouse = console.ProcessMouseDown(sender, e); return; }
				if (Dialogs.Count > 0)
				{
					currentControlUnderMouse = Dialogs.Last().AsDXControl().ProcessMouseDown(sender, e);
					if (currentControlUnderMouse != null) { return; }
				}
				// With dialogs open, no highlights and no interaction allowed, the layers under
				// the top dialog are skipped.
				if (Dialogs.Count > 0 && HighlightedControls.Count == 0 && !HighlightedControlsCanInteract && currentControlUnderMouse == null) return;
				foreach (DXMessageBox n in DXControl.CopyLocked(Notifications))
				{
					currentControlUnderMouse = n.ProcessMouseDown(sender, e);
					if (currentControlUnderMouse != null) { return; }
				}
				var orderedControls = DXControl.GetDXControlsZOrdered(DXControls);
				if (HighlightedControls.Count > 0) orderedControls.AddRange(Dialogs.ToList().SkipLast(1));
				for (int i = orderedControls.Count - 1; i >= 0; i--)
				{
					currentControlUnderMouse = orderedControls[i].ProcessMouseDown(sender, e);
					if (currentControlUnderMouse != null) { return; }
				}
			}
			movingFormStartedAt = e.Location;
		}

		/// <summary>
		/// With dialogs open only the top dialog gets the wheel; otherwise, outside a ghost drag,
		/// notifications and then controls topmost first, up to the first that takes it.
		/// </summary>
		private void DXForm_MouseWheel(object sender, MouseEventArgs e)
		{
			if (SharedResources.SelectedLanguage.IsRTL)
				e = new MouseEventArgs(e.Button, e.Clicks, Width - e.X, e.Y, e.Delta);
			PaintEventThread.WaitOne();
			if (Dialogs.Count > 0)
			{
				Dialogs.Last().AsDXControl().ProcessMouseWheel(this, e, currentControlUnderMouse);
			}
			else
			if (GhostControl == null)
			{
				foreach (DXMessageBox n in DXControl.CopyLocked(Notifications))
				{
					if (n.ProcessMouseWheel(this, e, currentControlUnderMouse))
					{ break; }
				}
				var orderedControls = DXControl.GetDXControlsZOrdered(DXControls);
				for (int i = orderedControls.Count - 1; i >= 0; i--)
					if (orderedControls[i].ProcessMouseWheel(this, e, currentControlUnderMouse))
						break;
			}
		}

		/// <summary>
		/// DXForm_MouseUp mirrors the coordinates in RTL, as the other mouse handlers do.
		/// </summary>
		public void forceMouseUp()
		{
			// Builds a one-click left-button release at MousePosition with zero delta.
			var msp = MousePosition;
			var e2 = new MouseEventArgs(MouseButtons.Left, 1, msp.X, msp.Y, 0);
			DXForm_MouseUp(this, e2);
		}
		/// <summary>
		/// During a ghost drag the release ends every drop zone and cancels the ghost instead of
		/// reaching controls. Otherwise the capture is passed to each receiver and then cleared;
		/// controls get it in reverse list order, not z-order, and every one receives it.
		/// </summary>
		private void DXForm_MouseUp(object sender, MouseEventArgs e)
		{
			if (SharedResources.SelectedLanguage.IsRTL)
				e = new MouseEventArgs(e.Button, e.Clicks, Width - e.X, e.Y, e.Delta);
			if (HelpButton != null)
				HelpButton.ProcessMouseUp(sender, e, currentControlUnderMouse);
			if (GhostControl != null)
			{
				foreach (var control in DXControls)
					control.EndDropZones();
				if (Dialogs.Count > 0) Dialogs.Last().EndDropZones();
				CancelGhost();
			}
			else
			{
				// The console and the top dialog take the release. Lower layers see it only while
				// highlighted controls exist.
				if (Dialogs.Count > 0)
				{
					foreach (var console in DXControls.OfType<PhysLoggerConsole>()) console.ProcessMouseUp(sender, e, currentControlUnderMouse);
					Dialogs.Last().AsDXControl().ProcessMouseUp(sender, e, currentControlUnderMouse);
					currentControlUnderMouse = null;
					// Only with highlights does the release go on past the console and the top
					// dialog.
					if (HighlightedControls.Count == 0) return;
				}
				foreach (DXMessageBox n in DXControl.CopyLocked(Notifications))
					n.ProcessMouseUp(sender, e, currentControlUnderMouse);
				for (int i = DXControls.Count - 1; i >= 0; i--)
					DXControls[i].ProcessMouseUp(sender, e, currentControlUnderMouse);
				currentControlUnderMouse = null;
				movingFormStartedAt = null;
			}
		}

		/// <summary>
		/// Duplicates are skipped, so each control appears once however often it is passed.
		/// </summary>
		public void HighlightControl(params DXControl[] controls)
		{
			foreach(DXControl c in controls)
			{
				if (HighlightedControls.Contains(c))
				{
					continue;
				}
				HighlightedControls.Add(c);
			}
		}

		public void RemoveHighlight(DXControl control)
		{
			HighlightedControls.Remove(control);
		}

		public void RemoveAllHighlights()
		{
			HighlightedControls.Clear();
		}

		object movingFormStartedAt = null;
		#endregion

		private DXTextBoxWrapper _caretFocus = null;
		/// <summary>
		/// Switching clears HasCaretFocus on the old box before setting it on the new one;
		/// assigning null only clears the old one.
		/// </summary>
		public DXTextBoxWrapper CaretFocus
		{
			get
			{
				return _caretFocus;
			}
			set
			{
				if (_caretFocus == value) return;
				if (_caretFocus != null && value != _caretFocus)
					((DXTextBoxWrapper)_caretFocus.AsDXControl()).HasCaretFocus = false;
				_caretFocus = value;
				if (_caretFocus != null)
					_caretFocus.HasCaretFocus = true;
			}
		}
		/// <summary>
		/// Invoke marshals the key to the UI thread and blocks until OnKeyDown finishes.
		/// </summary>
		public void NotifyKeyDown(KeyEventArgs e)
		{
			Invoke(new MethodInvoker(new Action(() =>
			{
				OnKeyDown(e);
			})));
		}

		/// <summary>
		/// Escape and Enter act on the top dialog or caret focus; Tab moves caret focus, and F2 to
		/// F12 are tool keys listed by F2. The second chain is separate from the first, so Escape
		/// and Enter also reach the caret-focus box, or the base handler when none has focus.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.KeyCode==Keys.Escape)
			{ // escape key
				if (Dialogs.Count > 0 || CaretFocus != null)
				{
					// Pre-mirrored in RTL so DXForm_MouseClick's own mirroring returns it to 0,0;
					// on an 800-wide form, 800 − 800 = 0. The corner click closes the top dialog
					// unless something there takes it, and drops caret focus from a box that
					// ignores it.
					MouseEventArgs me = new(MouseButtons.Left, 1, 0, 0, 1);
					if (SharedResources.SelectedLanguage.IsRTL)
						me = new MouseEventArgs(me.Button, me.Clicks, Width - me.X, me.Y, me.Delta);
					DXForm_MouseClick(this, me);
				}
			}
			else if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.NumpadEnter)
			{ // enter key
				if (Dialogs.Count > 0 || CaretFocus != null)
				{
					// While the console is open, Enter is its own and never presses a dialog's OK.
					if (Dialogs.Count > 0 && Hardware.PhysLoggerConsole.ActiveConsole == null)
					{
						if (Dialogs.Last() is DXMessageBox)
						{
							DXMessageBox d = (DXMessageBox)Dialogs.Last();
							// A message box without a default OK button ignores Enter.
							d.DefaultOKButton?.NotifyClick();
						}
					}
					else if (CaretFocus != null)
					{
						try
						{
							// A fresh Enter goes to the focused box; unless the box sets
							// SuppressKeyPress, the caret is dropped from it. Any exception is
							// swallowed.
							KeyEventArgs kk = new KeyEventArgs(Keys.Enter);
							CaretFocus.AsDXControl().ProcessKeyDown(kk);
							if (!kk.SuppressKeyPress)
								((DXTextBoxWrapper)CaretFocus?.AsDXControl()).HasCaretFocus = false;
						}
						catch { }
					}
				}
			}

			// Cycles among text boxes under the focused box's parent control, or its form when it
			// has none: (index + 1) mod count, so the last of three wraps to the first. With one
			// candidate nothing changes. HasCaretFocus is set on the boxes directly, not through
			// CaretFocus.
			if (e.KeyCode == Keys.Tab && CaretFocus != null)
			{ // change caret focus
				List<DXTextBoxWrapper> allCaretControls = new List<DXTextBoxWrapper>();
				if (CaretFocus.AsDXControl().Parent != null)
					allCaretControls = CaretFocus.AsDXControl().Parent.DXControls.OfType<DXTextBoxWrapper>().ToList();
				else if (CaretFocus.AsDXControl().ParentForm != null)
					allCaretControls = CaretFocus.AsDXControl().ParentForm.DXControls.OfType<DXTextBoxWrapper>().ToList();
				if (allCaretControls.Count > 1)
				{
					var index = allCaretControls.IndexOf((DXTextBoxWrapper)CaretFocus.AsDXControl());
					((DXTextBoxWrapper)CaretFocus?.AsDXControl()).HasCaretFocus = false;
					allCaretControls[(index + 1) % allCaretControls.Count].HasCaretFocus = true;
				}
			}
			else if (e.KeyCode == Keys.F2)
			{ // help short menu
				DXMessageBox.Build(SharedResources, DXMessageBox.Style.Normal, false)
				.SetTitle("Short Keys", false)
				.SetMessage("F3 > Default theme\nF4 > Dark theme\nF5 > Screen shot\nF7 > App logs\nF8 > PhysLogger console\nF9 > Debug stats\nF10 > Control layout\nF11 > Toggle RTL\nF12 > On screen measure\n", false)
				.ShowDialog(800);
			}
			else if (e.KeyCode == Keys.F3)
			{ // default theme
				PaintEventThread.WaitOne();
				SharedResources.ChangeVisualTheme("default");
				NeedsToRedraw = true;
			}
			else if (e.KeyCode == Keys.F4)
			{ // dark theme
				// Alt+F4 exits; F4 alone switches to the dark theme. Modifiers are tested as GLFW
				// key flags.
				if (e.Modifiers.HasFlag(GLFW.ModifierKeys.Alt))
				{ // alt + f4
					Exit();
				}
				else
				{
					SharedResources.ChangeVisualTheme("dark");
					NeedsToRedraw = true;
				}
			}
			else if (e.KeyCode == Keys.F5)
			{ // screen shot
				// Runs on a worker thread, because TakeSnapShot waits for a frame to finish. The
				// capture becomes a full-window image, with a white flash on top at z-order 1000
				// fading out over 500 ms. When the fade ends, both are removed and the image is
				// written as PNG to an auto-named file, with a thumbnail notice on success.
				new Thread(new ThreadStart(() =>
				{
					SharedResources.EventLogs.LogEvent(SharedResources.EventLogs.LogType.AppEvent, DXForm.tag, "Screen shot requested");

					var snap = TakeSnapShot();
					var data = snap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);

					var captureBitmap = System.Drawing.Image2.FromStream(data.AsStream());
					var dxI = DXImage.FromImage(captureBitmap);

					var halt = AddDXControl(new RectangularPatch(
						"image halt", SharedResources,
						new VisualState(0, 0, Width, Height, 1)
						{
							Image = dxI
						}
					));
					var flash = AddDXControl(new RectangularPatch(
						"flash", SharedResources,
						new VisualState(0, 0, Width, Height, 1)
						{
							FaceColor = Color.White
						}
					)
					{
						ZOrder = 1000
					}
					);
					var s1 = flash.VisualStates.CurrentVisualState.Clone();
					s1.Opacity = 0;
					s1.OnAnimationComplete += (object sender, EventArgs e_) =>
					{
						RemoveDXControl(flash);
						RemoveDXControl(halt);
						Thread.Sleep(100);
						dxI.Dispose();

						void saveFile(string screenShotLoc, string defName)
						{
							SharedResources.GetAutoFileName(screenShotLoc, defName, ".jpg",
							fname =>
								{
									SharedResources.EventLogs.LogEvent(SharedResources.EventLogs.LogType.AppEvent, DXForm.tag, "Saving screen shot: " + fname);
									try
									{
										captureBitmap.Save(fname, SkiaSharp.SKEncodedImageFormat.Png);
										DXMessageBox.Build(SharedResources, DXMessageBox.Preset.ScreenShotSaved, fname, false)
										.SetImage(dxI.MakeThumbnail(200, 200)).ShowNotification();
									}
									catch (Exception e2)
									{
										SharedResources.EventLogs.LogEvent(SharedResources.EventLogs.LogType.Exception, DXForm.tag, "Saving screen shot failed");
									}
								}
							);
						}

						saveFile(SharedResources.GetScreenShotsLocation(), "PhysLogger");
					};
						flash.VisualStates.AnimateInto(s1, VisualState.MixType.EaseIn, 500);

				})).Start();
			}
			else if (e.KeyCode == Keys.F7)
			{
				overlayLogsEnabled = !overlayLogsEnabled;
			}
			else if (e.KeyCode == Keys.F8)
			{ // console
				TogglePhysLoggerConsole();
			}
			else if (e.KeyCode == Keys.F9)
			{ // debug info display
				ShowDebug = !ShowDebug;
			}
			else if (e.KeyCode == Keys.F10)
			{ // show control boundaries
				ShowBoundaries = !ShowBoundaries;
			}
			else if (e.KeyCode == Keys.F11)
			{
				// (index + 1) mod count, so the last language wraps to the first; a changed
				// direction flips the mirroring on the next frame.
				var currentIndx = SharedResources.SupportedLanguages.ToList().IndexOf(SharedResources.SelectedLanguage);
				var newLangNdx = (currentIndx + 1) % SharedResources.SupportedLanguages.Length;
				SharedResources.SelectedLanguage = SharedResources.SupportedLanguages[newLangNdx];
				DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform, false).SetMessage("Language changed to: " + SharedResources.SelectedLanguage.DisplayText, false).ShowDialog(800);
			}
			else if (e.KeyCode == Keys.F12)
			{ // measure tool
				// Stored mirrored in RTL, like mouse coordinates, so the debug Measure line
				// compares like with like.
				MeasureStartFrom = MousePosition;
				if (SharedResources.SelectedLanguage.IsRTL)
					MeasureStartFrom = new PointF(Width - MeasureStartFrom.X, MeasureStartFrom.Y);

			}
			else if (CaretFocus != null)
			{
				CaretFocus.AsDXControl().ProcessKeyDown(e);
			}
			else
				base.OnKeyDown(e);
		}

		/// <summary>
		/// Records memory, threads, ghost, capture, paint state and FPS as arguments, and the names
		/// of controls, dialogs and highlights as three child nodes, each keyed by a number that
		/// follows the count of entries already in that node.
		/// </summary>
		public void WriteDiagnosticData(DataSaver saver)
		{
			saver.Args["GC"] = "GC memory usage = " + Math.Round(GC.GetTotalMemory(false) / 1024.0 / 1024) + " MB";
			saver.Args["No. of thread"] = Process.GetCurrentProcess().Threads.Count.ToString();
			saver.Args["Ghost Control"] = GhostControl == null ? "null" : GhostControl.Name;
			DataSaver controlsSaver = new DataSaver("DXControls");
			foreach (var dxc in DXControls) controlsSaver.Args[(controlsSaver.Args.Count + 1).ToString()] = dxc.Name;
			saver.Nodes.Add(controlsSaver);
			DataSaver dialogsSaver = new DataSaver("Dialogues");
			foreach (var dialog in Dialogs) dialogsSaver.Args[(dialogsSaver.Args.Count + 1).ToString()] = dialog.Name;
			saver.Nodes.Add(dialogsSaver);
			DataSaver highlightCtrlsSaver = new DataSaver("Highlighted Controls");
			foreach (var c in HighlightedControls) highlightCtrlsSaver.Args[(highlightCtrlsSaver.Args.Count + 1).ToString()] = c.Name;
			saver.Nodes.Add(highlightCtrlsSaver);
			saver.Args["under mouse move"] = currentControlUnderMouse == null ? "null" : currentControlUnderMouse.Name;
			saver.Args["In Paint"] = inPaint.ToString();
			saver.Args["FPS"] = fps.ToString();
		}

		DXForm IMultiDXForms.AsDxForm() => this;

		/// <summary>
		/// Controls come first, then the non-null dialogs.
		/// </summary>
		public IDiagnosable[] GetInnerElements =>
			new List<IDiagnosable>(DXControls.Select((c) => c))
				.Concat(Dialogs.FindAll((c) => c != null)
				.Select((c) => c)).ToArray();

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Only hooks Load to DXForm_Load, so DXFormInit must run before the form loads for the
		/// buttons and timers to exist.
		/// </summary>
		private void InitializeComponent()
		{
			SuspendLayout();
			Load += DXForm_Load;
		}

		public delegate void DebugDataHandler(StringBuilder debugS);

		/// <summary>
		/// A double-buffered user control that stands in for a window when a form is hosted through
		/// RunInControl.
		/// </summary>
		public class DXFormEmulator : UserControl
		{
			public event PaintEventHandler dbPanelPaint;
			
			public DXFormEmulator()
			{
				DoubleBuffered = true;
			}
		}

		/// <summary>
		/// The hosted form: it gets no options button and no border, and its cursor is read and set
		/// on the host control.
		/// </summary>
		public class DXControlForm : DXForm
		{
			public DXFormEmulator ParentControl { get; private set; }

			/// <summary>
			/// Uses the parameterless base constructor, so DXFormInit does not run and Load is not
			/// hooked; RunInControl does the wiring instead.
			/// </summary>
			public DXControlForm(DXFormEmulator panel)
			{
				ParentControl = panel;
			}

			public override Cursor Cursor 
			{ 
				get => ParentControl.Cursor;
				set { ParentControl.Cursor = value; } 
			}
		}
	}
}
