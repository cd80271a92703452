/*
 * Shows and drives the tray icon. Display wires the click and balloon handlers, sets the tooltip
 * and context menu, and picks an icon from the number of bold server menu items. It then redraws
 * the icon on the UI thread whenever the menu data model changes. On touch devices, a single left
 * tap starts a short timer that opens the context menu unless a double-click cancels it first. A
 * double-click shows or starts the main application, and clicking a balloon runs its stored action
 * once.
 */
using System;
using System.Drawing;
using System.Resources;
using System.Timers;
using System.Windows;
using System.Windows.Forms;
using AudialsComponents;
using Dialog_API;

using BelsaTra.Utils;
using PrineVik.Properties;

namespace PrineVik
{
	public class PrineVikIcon : IDisposable 
	{
		private const int SM_CXSMICON = 49;
		private const int SM_CYSMICON = 50;

		private const int POPUP_HINT_REPEAT_INTERVAL = 30000;
		/// <summary>
		/// Milliseconds a single tap waits before the menu opens; a double-click within this time
		/// cancels the menu.
		/// </summary>
		private const int MOUSE_CLICK_INTERVAL = 300;
		/// <summary>
		/// Used when ShowSystemBubble is given a timeout of zero or less.
		/// </summary>
		private const int DEFAULT_BALLOON_TIMEOUT = 25000;

		private NotifyIcon notifyIcon = null;
		private System.Timers.Timer mouseClickTimer = null;
		private readonly object mouseClickTimerLock = new object();
		private Icon lastUsedAppIcon = null;

		private string actionSource = null;
		private string actionUid = null;
		
		public PrineVikIcon()
		{
			notifyIcon = new NotifyIcon();
		}
		
		/// <summary>
		/// Each call adds the event handlers again, so this is meant to run once per instance.
		/// </summary>
		public void Display()
		{
			/* Add an event handler on click on the notification area icon */
			notifyIcon.MouseClick +=new MouseEventHandler(notifyIcon_MouseClick);
			notifyIcon.MouseDoubleClick +=new MouseEventHandler(notifyIcon_MouseDoubleClick);
			notifyIcon.BalloonTipClicked += new EventHandler(notifyIcon_BalloonTipClicked);

			notifyIcon.Text = string.Format(PrineVikResourceManager.Instance.GetString("IDS_PRINEVIK"),
				MainWndStatus.Instance.AppNameForGui);
			SetApplicationIconByBoldMenuItems();
			notifyIcon.Visible = true;

			/* Attach a context menu to the notification area icon */
			notifyIcon.ContextMenuStrip = new PrineVikMenu().Create();

			/* Attach to dataModelChanged event*/
			PrineVikMenuDataModel.Instance.DataModelChanged += Instance_DataModelChanged;
		}

		/// <summary>
		/// Counts bold items and picks the matching icon set: for example, two bold items give
		/// Icon2, or stash2 on a stash PC. Four or more bold items share the "More" icon.
		/// </summary>
		private void SetApplicationIconByBoldMenuItems()
		{
			int numberOfBoldItems = 0;
			foreach (UpdateBlockContextMenu menuItem in PrineVikMenuDataModel.Instance.MenuItemsFromServer)
			{
				if (menuItem.IsBold)
					++numberOfBoldItems;
			}

			Icon appIcon = null;
			switch (numberOfBoldItems)
			{
				case 0:
                    if (AudialsComponents.AudialsInfo.Instance.IsStashPC)
					appIcon = Resources.stash;
                    else appIcon = Resources.Tormera;
					break;
				case 1:
                    if (AudialsComponents.AudialsInfo.Instance.IsStashPC)
                        appIcon = Resources.stash1;
                    else appIcon = Resources.Icon1;
					break;
				case 2:
                    if (AudialsComponents.AudialsInfo.Instance.IsStashPC)
                        appIcon = Resources.stash2;
                    else appIcon = Resources.Icon2;
					break;
				case 3:
                    if (AudialsComponents.AudialsInfo.Instance.IsStashPC)
                        appIcon = Resources.stash3;
                    else appIcon = Resources.Icon3;
					break;
				default:
                    if (AudialsComponents.AudialsInfo.Instance.IsStashPC)
                        appIcon = Resources.stashMore;
                    else appIcon = Resources.IconMore;
					break;
			}

			// Rebuilds the icon only when the chosen resource changes, scaled to the system
			// small-icon size; the resource and the scaled icon shown before are released.
			if (appIcon != lastUsedAppIcon)
			{
				Icon lastScaledIcon = notifyIcon.Icon;
				if (lastUsedAppIcon != null)
					lastUsedAppIcon.Dispose();
				lastUsedAppIcon = appIcon;
				notifyIcon.Icon = new Icon(lastUsedAppIcon, 
				User32.GetSystemMetrics(SM_CXSMICON), User32.GetSystemMetrics(SM_CYSMICON));
				if (lastScaledIcon != null)
					lastScaledIcon.Dispose();
			}
		}

		void Instance_DataModelChanged(object sender, EventArgs e)
		{
			// The model changes on background threads too; the icon may only change on the UI thread.
			UIDispatcher.Dispatcher.BeginInvoke(new Action(SetApplicationIconByBoldMenuItems));
		}

		public void Dispose()
		{
			notifyIcon.Dispose();
		}

		/// <summary>
		/// Stores the action id and source only while a notify icon exists. They are kept until the
		/// balloon is clicked, and a later bubble overwrites them.
		/// </summary>
		public void ShowSystemBubble(string caption, string text, int timeout, string actionUid, string actionSource)
		{
			if (notifyIcon != null)
			{
				notifyIcon.BalloonTipTitle = caption;
				notifyIcon.BalloonTipText = text;
				notifyIcon.ShowBalloonTip(timeout > 0 ? timeout : DEFAULT_BALLOON_TIMEOUT);
				this.actionUid = actionUid;
				this.actionSource = actionSource;
			}
		}


		/// <summary>
		/// Ordinary mouse clicks are ignored here; only touch input opens the menu through the
		/// timer.
		/// </summary>
		private void notifyIcon_MouseClick(object sender, MouseEventArgs e)
		{
			if (!GenUtils.IsTouchDevice())
				return;

			if (e.Button == MouseButtons.Left)
			{
				StartMouseClickTimer();
			}
		}

		/// <summary>
		/// Cancels any pending single-tap menu, then brings the application forward if it is
		/// running or starts it if not. This handler is not limited to touch devices.
		/// </summary>
		private void notifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			StopMouseClickTimer();

			if (PrineVikUtils.IsTormeraRunning())
			{
				TormeraAppNotifier.Instance.NotifyShowTormera();
			}
			else
			{
				PrineVikUtils.StartTormera();
			}
		}


		/// <summary>
		/// Clearing the uid after the call makes a second click on the same balloon do nothing.
		/// </summary>
		private void notifyIcon_BalloonTipClicked(object sender, EventArgs e)
		{
			if (!string.IsNullOrEmpty(actionUid))
			{
				ActionIDObject actionId = new ActionIDObject();
				actionId.source = actionSource;
				actionId.uid = actionUid;
				DialogAPI.Instance.GetAction(actionId);
				actionUid = null;
			}
		}


		private void StartMouseClickTimer()
		{
			lock (mouseClickTimerLock)
			{
				if (mouseClickTimer == null)
				{
					mouseClickTimer = new System.Timers.Timer();
					mouseClickTimer.Interval = MOUSE_CLICK_INTERVAL;
					mouseClickTimer.Elapsed += new ElapsedEventHandler(mouseClickTimer_Elapsed);
				}

				mouseClickTimer.Start();
			}
		}

		private void StopMouseClickTimer()
		{
			lock (mouseClickTimerLock)
			{
				if (mouseClickTimer != null)
				{
					mouseClickTimer.Stop();
					mouseClickTimer.Dispose();
					mouseClickTimer = null;
				}
			}
		}

		/// <summary>
		/// Runs on a timer thread, so the menu is opened through the UI dispatcher. NotifyIcon
		/// offers no public way to show its context menu, so its non-public ShowContextMenu method
		/// is called by reflection.
		/// </summary>
		private void mouseClickTimer_Elapsed(object source, ElapsedEventArgs e)
		{
			StopMouseClickTimer();
			UIDispatcher.Dispatcher.BeginInvoke(new Action(() =>
			{
				System.Reflection.MethodInfo mi = typeof(NotifyIcon).GetMethod("ShowContextMenu",
					System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
				mi.Invoke(notifyIcon, null);
			}));
		}
	}
}
