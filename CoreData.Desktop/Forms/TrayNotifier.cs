/*
 * Owns the notification-area icon and its menu, turns update-check results into balloon tips and
 * forwards user actions as the OnShowForm, OnShowSettings and OnExit events. The constructor
 * creates the icon and menu items, then Initialize wires them and makes the icon visible at once.
 * Writes to the icon run through SafeInvoke on the tray menu. ShowBalloonTip also stores the
 * balloon's click action, which the BalloonTipClicked handler runs; for update balloons that
 * action is PerformUpdate.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using CoreData.Common.Extensions;
using CoreData.Common.Reporters;
using CoreData.Common.Services;
using CoreData.Desktop.Properties;
using CoreData.Desktop.Services;
using log4net;

namespace CoreData.Desktop.Forms
{
	public class TrayNotifier : ITrayNotifier
	{
		private readonly IUpdateInfoProvider _updateInfoProvider;
		private readonly IUpdater _updater;

		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private readonly NotifyIcon _trayIcon;
		private readonly ContextMenuStrip _trayMenu;
		private readonly ToolStripMenuItem _exitToolStripMenuItem;
		private readonly ToolStripMenuItem _settingsToolStripMenuItem;
		private readonly ToolStripSeparator _toolStripSeparator;
		private readonly ToolStripMenuItem _toolStripMenuUpdate;
		/// <summary>
		/// Click action of the balloon shown last; null for balloons without one, and then a click
		/// does nothing.
		/// </summary>
		private Action _balloonTipClicked;

		public TrayNotifier(IUpdateInfoProvider updateInfoProvider, IUpdater updater)
		{
			_updateInfoProvider = updateInfoProvider;
			_updater = updater;

			_trayIcon = new NotifyIcon();
			_trayMenu = new ContextMenuStrip();
			_toolStripMenuUpdate = new ToolStripMenuItem();
			_settingsToolStripMenuItem = new ToolStripMenuItem();
			_toolStripSeparator = new ToolStripSeparator();
			_exitToolStripMenuItem = new ToolStripMenuItem();
			Initialize();
		}

		public bool Visible
		{
			get => _trayIcon.Visible;
			// Setters run through SafeInvoke; getters read the NotifyIcon directly.
			set => SafeInvoke(() => _trayIcon.Visible = value);
		}

		public Icon Icon
		{
			get => _trayIcon.Icon;
			set => SafeInvoke(() => _trayIcon.Icon = value);
		}

		public event EventHandler OnShowForm;
		public event EventHandler OnShowSettings;
		public event EventHandler OnExit;

		public void ShowUpdateCheckResults(bool interactive)
		{
			// Forces a fresh check, then reports it exactly as the overload below does.
			var result = _updateInfoProvider.ForceCheckForUpdates();
			ShowUpdateCheckResults(interactive, result);
		}

		/// <summary>
		/// Three outcomes: a null result warns only when interactive, an older version always gets
		/// an update balloon even when not interactive, and being current is reported only when
		/// interactive.
		/// </summary>
		public void ShowUpdateCheckResults(bool interactive, UpdateCheckResult result)
		{
			if (result == null)
			{
				Log.Error("Update result is NULL! - looks like versions.json is inaccessible");
				if (interactive)
				{
					const string title = "CoreData Desktop update";
					var balloon = new Balloon(title, "Cannot currently check for updates. Try it again later.", ToolTipIcon.Warning,
						null, 10*1000);
					ShowBalloonTip(balloon);
				}
				return;
			}

			Log.Info(result.DisplayInfo);
			if (!result.IsRunningLatestVersion)
			{
				// The updater keeps this URL for PerformUpdate, which a click on the balloon below
				// calls.
				_updater.UpdateUrl = result.UpdateUrl;

				string title = "CoreData Desktop update available";
				string message = (result.IsLatestImportant && result.IsLatestMinorGreater)
					? "Important CoreData Desktop upgrade is available, click here to update"
					: "CoreData Desktop upgrade is available, click here to update";

				// Only an update that is both important and minor-greater gets the warning icon
				// and text; the timeout is in milliseconds, so 30*1000 keeps it up for 30 s,
				// against 10 s for the other balloons.
				var balloon = new Balloon(title, message,
					(result.IsLatestImportant && result.IsLatestMinorGreater) ? ToolTipIcon.Warning : ToolTipIcon.Info,
					PerformUpdate, 30*1000);
				ShowBalloonTip(balloon);
				return;
			}

			if (interactive)
			{
				Balloon balloon = new Balloon("You are running the latest version CoreData Desktop", "CoreData Desktop is up to date", ToolTipIcon.Info, null, 10000);
				ShowBalloonTip(balloon);
			}
		}

		public void ShowBalloonTip(Balloon balloon)
		{
			Log.Info("Show balloon: " + balloon.DisplayInfo);
			SafeInvoke(() =>
				{
					// The click action is stored in the same marshaled call that shows the
					// balloon, so a click is matched to the balloon shown last.
					_balloonTipClicked = balloon.OnClick;
					_trayIcon.ShowBalloonTip(balloon.Timeout, balloon.Title, balloon.Message, balloon.Icon);
				});
		}

		private void SafeInvoke(Action action)
		{
			// Marshals through the tray menu control with its SafeInvoke extension.
			_trayMenu.SafeInvoke(action);
		}

		private void exitToolStripMenuItem_Click(object sender, EventArgs e)
		{
			OnExit?.Invoke(this, EventArgs.Empty);
		}

		private void trayIcon_BalloonClicked(object sender, EventArgs e)
		{
			_balloonTipClicked?.Invoke();
		}

		private void PerformUpdate()
		{
			// When CheckPerformUpdate returns true, the same OnExit event as the Exit menu item is
			// raised.
			if (_updater.CheckPerformUpdate())
			{
				OnExit?.Invoke(this, EventArgs.Empty);
			}
		}

		private void trayIcon_MouseClick(object sender, MouseEventArgs e)
		{
			// Only the left button raises OnShowForm; the right button opens the context menu.
			if (e.Button == MouseButtons.Left)
			{
				OnShowForm?.Invoke(this, EventArgs.Empty);
			}
		}

		private void trayIcon_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				OnShowForm?.Invoke(this, EventArgs.Empty);
			}
		}

		private void toolStripMenuUpdate_Click(object sender, EventArgs e)
		{
			var result = _updateInfoProvider.ForceCheckForUpdates();
			ShowUpdateCheckResults(true, result);
		}

		private void settingsToolStripMenuItem_Click(object sender, EventArgs e)
		{
			OnShowSettings?.Invoke(this, EventArgs.Empty);
		}

		private void Initialize()
		{
			// Layout is suspended while items and sizes are set and resumed at the end without
			// forcing a layout pass.
			_trayMenu.SuspendLayout();

			_trayIcon.ContextMenuStrip = _trayMenu;
			_trayIcon.Icon = Resources.trayIcon;
			_trayIcon.Text = @"Coredata";
			_trayIcon.Visible = true;
			_trayIcon.BalloonTipClicked += trayIcon_BalloonClicked;
			_trayIcon.MouseClick += trayIcon_MouseClick;
			_trayIcon.MouseDoubleClick += trayIcon_MouseDoubleClick;

			_trayMenu.ImageScalingSize = new Size(18, 18);
			_trayMenu.Items.AddRange(new ToolStripItem[] {
				_toolStripMenuUpdate,
				_settingsToolStripMenuItem,
				_toolStripSeparator,
				_exitToolStripMenuItem});
			_trayMenu.Name = @"trayMenu";
			_trayMenu.Size = new Size(184, 82);

			_toolStripMenuUpdate.Name = @"toolStripMenuUpdate";
			_toolStripMenuUpdate.Size = new Size(183, 24);
			_toolStripMenuUpdate.Text = @"Check for update";
			_toolStripMenuUpdate.Click += toolStripMenuUpdate_Click;

			_settingsToolStripMenuItem.Name = @"settingsToolStripMenuItem";
			_settingsToolStripMenuItem.Size = new Size(183, 24);
			_settingsToolStripMenuItem.Text = @"Settings";
			_settingsToolStripMenuItem.Click += settingsToolStripMenuItem_Click;

			_toolStripSeparator.Name = @"toolStripMenuItem1";
			_toolStripSeparator.Size = new Size(180, 6);

			_exitToolStripMenuItem.Name = @"exitToolStripMenuItem";
			_exitToolStripMenuItem.Size = new Size(183, 24);
			_exitToolStripMenuItem.Text = @"Exit";
			_exitToolStripMenuItem.Click += exitToolStripMenuItem_Click;
			_trayMenu.ResumeLayout(false);
		}
	}
}
