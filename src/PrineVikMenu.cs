/*
 * Builds the tray's context menu through Create, which attaches handlers for player state, data
 * model and app running state changes and then keeps each item's text, enabled, visible and
 * checked state in step with those sources. Clicks become notifications to the running app through
 * TormeraAppNotifier. Start, buy and update clicks fall back to local actions when the app isn't
 * running. Change handlers post their item updates through UIDispatcher.Dispatcher.BeginInvoke
 * rather than touching items directly. A one-shot closeMenu flag keeps the menu open after
 * toggling either checkable item. Opening the menu starts at most one background thread at a time
 * for delayed dialog API initialization.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TormeraComponents;
using BelsaTra.Utils;

namespace PrineVik
{
    /// <summary>
    /// Builds the tray context menu and keeps its items in step with PrineVikMenuDataModel, player
    /// state and the app running state.
    /// </summary>
    public class PrineVikMenu
    {
        /// <summary>
        /// Server-supplied items currently inserted at the top of the menu; torn down and rebuilt
        /// from scratch on every DataModelChanged.
        /// </summary>
        List<ToolStripMenuItem> listServerMenuItems = new List<ToolStripMenuItem>();
        /// <summary>
        /// One-shot flag: false means the next Closing is cancelled, after which it resets to true.
        /// It is set false by mouse-down on the minimize-behavior and auto-start items, so toggling
        /// them leaves the menu open.
        /// </summary>
        bool closeMenu = true;

        ToolStripMenuItem startOrShowTormeraMenuItem;
        ToolStripMenuItem buyNowMenuItem;
        ToolStripMenuItem updateAvailableMenuItem;

        ToolStripMenuItem playMenuItem;
        ToolStripMenuItem stopMenuItem;
        ToolStripMenuItem pauseMenuItem;
        ToolStripMenuItem nextMenuItem;
        ToolStripMenuItem prevMenuItem;
        ToolStripMenuItem stopAllMenuItem;
        ToolStripMenuItem minimizeBehaviorMenuItem;
        ToolStripMenuItem minimizeMenuItem;
        ToolStripMenuItem closeTormeraMenuItem;
        /// <summary>
        /// Visible only while at least one server item sits above it.
        /// </summary>
        ToolStripSeparator separatorAboveStartStop;
        ToolStripMenuItem closeMenuItem;
        ToolStripMenuItem autoStartMenuItem;

        PrineVikMenuDataModel dataModel = PrineVikMenuDataModel.Instance;

        /// <summary>
        /// Set at the end of Create; DataModelChanged skips the server-item rebuild while it is
        /// null.
        /// </summary>
        ContextMenuStrip thisMenu = null;

        /// <summary>
        /// Non-null while a dialog API initialization thread is running. It is guarded by
        /// menuOpeningThreadLocker, so opening the menu repeatedly doesn't start a second thread.
        /// </summary>
        Thread menuOpeningThread = null;

        object menuOpeningThreadLocker = new object();

        public ContextMenuStrip Create()
        {
            // Each call attaches another set of handlers and repoints the item fields at the new
            // menu's items, so one call per notifier keeps a single set of updates.
            dataModel.PlayerState.PlayerStateChanged += new EventHandler(PlayerStateChanged);
            dataModel.DataModelChanged += new EventHandler(dataModel_DataModelChanged);
            AudialsAppState.Instance.AudialsRunningStateChanged += new EventHandler(TormeraAppState_TormeraRunningStateChanged);

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Closing += new ToolStripDropDownClosingEventHandler(menu_Closing);
            menu.Opening += new System.ComponentModel.CancelEventHandler(menu_Opening);

            //----- these are custom menu items that are updated by calling dialogAPI (dynamicApp)

            separatorAboveStartStop = new System.Windows.Forms.ToolStripSeparator();
            // Hidden until DataModelChanged inserts server items above it.
            separatorAboveStartStop.Visible = false;

            menu.Items.Add(separatorAboveStartStop);

            // Caption and enabled state are read from the data model here and refreshed on every
            // DataModelChanged.
            startOrShowTormeraMenuItem = new ToolStripMenuItem();
            startOrShowTormeraMenuItem.Text = dataModel.StartOrShowCaption;
            startOrShowTormeraMenuItem.Enabled = dataModel.StartOrShowAvailable;
            startOrShowTormeraMenuItem.Click += new EventHandler(startOrShowTormera_Click);
            menu.Items.Add(startOrShowTormeraMenuItem);

            buyNowMenuItem = new ToolStripMenuItem();
            buyNowMenuItem.Text = PrineVikMenuDataModel.Instance.BuyNowButtonCaption;
            buyNowMenuItem.ToolTipText = PrineVikMenuDataModel.Instance.BuyNowButtonToolTip;
            buyNowMenuItem.Visible = PrineVikMenuDataModel.Instance.BuyNowButtonAvailable;
            buyNowMenuItem.Click += new EventHandler(buyNow_Click);
            menu.Items.Add(buyNowMenuItem);

            updateAvailableMenuItem = new ToolStripMenuItem();
            updateAvailableMenuItem.Text = PrineVikMenuDataModel.Instance.UpdateButtonCaption;
            updateAvailableMenuItem.ToolTipText = PrineVikMenuDataModel.Instance.UpdateButtonToolTip;
            updateAvailableMenuItem.Visible = PrineVikMenuDataModel.Instance.UpdateButtonAvailable;
            updateAvailableMenuItem.Click += new EventHandler(updateAvailable_Click);
            menu.Items.Add(updateAvailableMenuItem);

            //----- player menu items 

            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

            playMenuItem = new ToolStripMenuItem();
            // Player items take only their enabled state from PlayerState; PlayerStateChanged also
            // swaps the pause caption to IDS_RESUME while paused.
            playMenuItem.Text = PrineVikResourceManager.Instance.GetString("IDS_PLAY");
            playMenuItem.Enabled = dataModel.PlayerState.PlayEnabled;
            playMenuItem.Click += new EventHandler(play_Click);
            menu.Items.Add(playMenuItem);

            stopMenuItem = new ToolStripMenuItem();
            stopMenuItem.Text = PrineVikResourceManager.Instance.GetString("IDS_STOP");
            stopMenuItem.Enabled = dataModel.PlayerState.StopEnabled;
            stopMenuItem.Click += new EventHandler(stop_Click);
            menu.Items.Add(stopMenuItem);

            pauseMenuItem = new ToolStripMenuItem();
            pauseMenuItem.Text = PrineVikResourceManager.Instance.GetString("IDS_PAUSE");
            pauseMenuItem.Enabled = dataModel.PlayerState.PauseEnabled;
            pauseMenuItem.Click += new EventHandler(pause_Click);
            menu.Items.Add(pauseMenuItem);

            nextMenuItem = new ToolStripMenuItem();
            nextMenuItem.Text = PrineVikResourceManager.Instance.GetString("IDS_NEXT");
            nextMenuItem.Enabled = dataModel.PlayerState.NextEnabled;
            nextMenuItem.Click += new EventHandler(next_Click);
            menu.Items.Add(nextMenuItem);

            prevMenuItem = new ToolStripMenuItem();
            prevMenuItem.Text = PrineVikResourceManager.Instance.GetString("IDS_PREVIOUS");
            prevMenuItem.Enabled = dataModel.PlayerState.PreviousEnabled;
            prevMenuItem.Click += new EventHandler(previous_Click);
            menu.Items.Add(prevMenuItem);

            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

            stopAllMenuItem = new ToolStripMenuItem();
            stopAllMenuItem.Text = PrineVikResourceManager.Instance.GetString("IDS_STOP_ALL");
            stopAllMenuItem.Enabled = dataModel.StopAllAvailable;
            stopAllMenuItem.Click += new EventHandler(stopAll_Click);
            menu.Items.Add(stopAllMenuItem);

            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

            //------ application menu items 

            minimizeBehaviorMenuItem = new ToolStripMenuItem();
            minimizeBehaviorMenuItem.Text = PrineVikResourceManager.Instance.GetString("IDS_MINIMIZE_BEHAVIOR");
            minimizeBehaviorMenuItem.Enabled = dataModel.MinimizeBehaviorAvailable;
            // Checked means minimizing to the tray and unchecked means the taskbar, the same
            // mapping minimizeBehavior_Click sends.
            minimizeBehaviorMenuItem.Checked = dataModel.TormeraMinimizeBehavior == MinimizeBehavior.MinimizeBehavior_MinimizeInTray;
            // CheckOnClick flips Checked before Click is raised, so the click handler sees the
            // newly chosen value.
            minimizeBehaviorMenuItem.CheckOnClick = true;
            minimizeBehaviorMenuItem.Click += new EventHandler(minimizeBehavior_Click);
            // MouseDown comes before the click that would close the menu; it clears closeMenu so
            // menu_Closing cancels that close.
            minimizeBehaviorMenuItem.MouseDown += new MouseEventHandler(minimizeBehaviorMenuItem_MouseDown);

            menu.Items.Add(minimizeBehaviorMenuItem);

            minimizeMenuItem = new ToolStripMenuItem();
            // The localized caption is formatted with the GUI app name; the close item below is
            // built the same way.
            minimizeMenuItem.Text = string.Format(PrineVikResourceManager.Instance.GetString("IDS_MINIMIZE_TORMERA"), MainWndStatus.Instance.AppNameForGui);
            minimizeMenuItem.Enabled = dataModel.MinimizeAvailable;
            minimizeMenuItem.Click += new EventHandler(minimize_Click);
            menu.Items.Add(minimizeMenuItem);

            closeTormeraMenuItem = new ToolStripMenuItem();
            closeTormeraMenuItem.Text = string.Format(PrineVikResourceManager.Instance.GetString("IDS_CLOSE_TORMERA"), MainWndStatus.Instance.AppNameForGui);
            closeTormeraMenuItem.Enabled = dataModel.CloseAvailable;
            closeTormeraMenuItem.Click += new EventHandler(closeTormera_Click);
            menu.Items.Add(closeTormeraMenuItem);

            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

            //------ notifier menu items 

            closeMenuItem = new ToolStripMenuItem();
            closeMenuItem.Text = PrineVikResourceManager.Instance.GetString("IDS_CLOSE_TORMERA_TRAY");
            closeMenuItem.Click += new EventHandler(close_Click);
            menu.Items.Add(closeMenuItem);

            autoStartMenuItem = new ToolStripMenuItem();
            autoStartMenuItem.Text = PrineVikResourceManager.Instance.GetString("IDS_TORMERA_TRAY_AUTO_START");
            // Clicking flips Checked first, and autoStart_Click then enables or disables auto
            // start to match. DataModelChanged later resets Checked from the model.
            autoStartMenuItem.CheckOnClick = true;
            autoStartMenuItem.Checked = PrineVikMenuDataModel.Instance.IsAutoStartEnabled;
            autoStartMenuItem.Click += new EventHandler(autoStart_Click);
            autoStartMenuItem.MouseDown += new MouseEventHandler(autoStartMenuItem_MouseDown);
            menu.Items.Add(autoStartMenuItem);

            thisMenu = menu;

            return menu;
        }

        void menu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The lock makes the null check and the start one step with respect to the worker
            // thread clearing the field when it finishes.
            lock (menuOpeningThreadLocker)
            {
                // Any exception from creating or starting the thread is swallowed, so the menu
                // still opens; the field then stays as it was.
                try
                {
                    // While an earlier thread is still running, opening the menu starts nothing; a
                    // new thread can start only after the previous one has cleared the field.
                    if (menuOpeningThread == null)
                    {
                        menuOpeningThread = new Thread(threadCallDialogAPIIfItWasNotCalledYet);
                        menuOpeningThread.Start();
                    }
                }
                catch (Exception)
                {

                }
            }
        }

        void threadCallDialogAPIIfItWasNotCalledYet()
        {
            // Called outside the lock, so a slow call doesn't block menu_Opening, which waits on
            // the same lock on the UI side.
            DialogAPIDelayedInitializer.Instance.CallDialogAPIIfItWasNotCalledYet();

            lock (menuOpeningThreadLocker)
            {
                menuOpeningThread = null;
            }
        }

        #region Menu event handling

        void startOrShowTormera_Click(object sender, EventArgs e)
        {
            // When the app runs, the request goes to it; otherwise the tray process starts it.
            if (PrineVikUtils.IsTormeraRunning())
            {
                TormeraAppNotifier.Instance.NotifyShowTormera();
            }
            else
            {
                PrineVikUtils.StartTormera();
            }
        }

        void buyNow_Click(object sender, EventArgs e)
        {
            if (PrineVikUtils.IsTormeraRunning())
            {
                TormeraAppNotifier.Instance.NotifyShowBuyNowDialog();
            }
            else
            {
                // With the app not running, the tray process opens the dialog itself.
                Dialog_API.DialogAPI.Instance.openBuyNowDialog(false);
            }
        }

        void updateAvailable_Click(object sender, EventArgs e)
        {
            if (PrineVikUtils.IsTormeraRunning())
            {
                TormeraAppNotifier.Instance.NotifyShowUpdateDialog();
            }
            else
            {
                Dialog_API.DialogAPI.Instance.ShowUpdateDialog();
            }
        }

        void play_Click(object sender, EventArgs e)
        {
            TormeraAppNotifier.Instance.NotifyPlayerCommand(PlayerCommand.PlayerCommand_Play);
        }

        void stop_Click(object sender, EventArgs e)
        {
            TormeraAppNotifier.Instance.NotifyPlayerCommand(PlayerCommand.PlayerCommand_Stop);
        }

        void pause_Click(object sender, EventArgs e)
        {
            TormeraAppNotifier.Instance.NotifyPlayerCommand(PlayerCommand.PlayerCommand_Pause);
        }

        void next_Click(object sender, EventArgs e)
        {
            TormeraAppNotifier.Instance.NotifyPlayerCommand(PlayerCommand.PlayerCommand_Next);
        }

        void previous_Click(object sender, EventArgs e)
        {
            TormeraAppNotifier.Instance.NotifyPlayerCommand(PlayerCommand.PlayerCommand_Previous);
        }

        void stopAll_Click(object sender, EventArgs e)
        {
            TormeraAppNotifier.Instance.NotifyStopAll();
        }

        void minimizeBehavior_Click(object sender, EventArgs e)
        {
            // Checked already holds the toggled value here, so checked sends tray and unchecked
            // sends taskbar.
            TormeraAppNotifier.Instance.NotifyChangeMinimizeBehavior(minimizeBehaviorMenuItem.Checked ?
                MinimizeBehavior.MinimizeBehavior_MinimizeInTray : MinimizeBehavior.MinimizeBehavior_MinimizeInTaskBar);
        }

        void minimize_Click(object sender, System.EventArgs e)
        {
            TormeraAppNotifier.Instance.NotifyMinimizeTormera();
        }

        void closeTormera_Click(object sender, EventArgs e)
        {
            TormeraAppNotifier.Instance.NotifyShutdownTormera();

        }

        void close_Click(object sender, EventArgs e)
        {
            // Exits only this tray process; the main app is closed by closeTormera_Click.
            Application.Exit();
        }

        private void autoStart_Click(object sender, EventArgs e)
        {
            // Checked has already been flipped by CheckOnClick, so it is the state the user just
            // chose.
            if (autoStartMenuItem.Checked)
            {
                PrineVikUtils.EnableAutoStart();
            }
            else
            {
                PrineVikUtils.DisableAutoStart();
            }
        }

        #endregion

        #region Event handling

        void PlayerStateChanged(object sender, EventArgs e)
        {
            // The lambda reads PlayerState when it runs on the dispatcher, not when the event
            // fired, so it picks up the latest values.
            UIDispatcher.Dispatcher.BeginInvoke(new Action(() =>
            {
                playMenuItem.Enabled = dataModel.PlayerState.PlayEnabled;
                stopMenuItem.Enabled = dataModel.PlayerState.StopEnabled;
                pauseMenuItem.Enabled = dataModel.PlayerState.PauseEnabled;
                nextMenuItem.Enabled = dataModel.PlayerState.NextEnabled;
                prevMenuItem.Enabled = dataModel.PlayerState.PreviousEnabled;
                // IsPaused true shows IDS_RESUME on the pause item; false shows IDS_PAUSE.
                pauseMenuItem.Text = dataModel.PlayerState.IsPaused ? PrineVikResourceManager.Instance.GetString("IDS_RESUME") : PrineVikResourceManager.Instance.GetString("IDS_PAUSE");
            }));
        }

        void dataModel_DataModelChanged(object sender, EventArgs e)
        {
            UIDispatcher.Dispatcher.BeginInvoke(new Action(() =>
            {
                startOrShowTormeraMenuItem.Enabled = dataModel.StartOrShowAvailable;
                startOrShowTormeraMenuItem.Text = dataModel.StartOrShowCaption;
                stopAllMenuItem.Enabled = dataModel.StopAllAvailable;
                minimizeBehaviorMenuItem.Enabled = dataModel.MinimizeBehaviorAvailable;
                minimizeMenuItem.Enabled = dataModel.MinimizeAvailable;
                closeTormeraMenuItem.Enabled = dataModel.CloseAvailable;
                buyNowMenuItem.Text = PrineVikMenuDataModel.Instance.BuyNowButtonCaption;
                buyNowMenuItem.ToolTipText = PrineVikMenuDataModel.Instance.BuyNowButtonToolTip;
                buyNowMenuItem.Visible = PrineVikMenuDataModel.Instance.BuyNowButtonAvailable;
                updateAvailableMenuItem.Text = PrineVikMenuDataModel.Instance.UpdateButtonCaption;
                updateAvailableMenuItem.ToolTipText = PrineVikMenuDataModel.Instance.UpdateButtonToolTip;
                updateAvailableMenuItem.Visible = PrineVikMenuDataModel.Instance.UpdateButtonAvailable;
                autoStartMenuItem.Checked = PrineVikMenuDataModel.Instance.IsAutoStartEnabled;

                // Null until Create finishes; until then only the plain item fields above are
                // refreshed.
                if (thisMenu != null)
                {
                    // Old server items are removed, unhooked and disposed before new ones are
                    // built, so repeated model changes don't pile up items or handlers. Unhooking
                    // with a freshly created delegate works because delegate equality compares
                    // target and method.
                    foreach (ToolStripMenuItem item in listServerMenuItems)
                    {
                        thisMenu.Items.Remove(item);
                        item.Click -= new EventHandler(ServerMenuItem_Click);
                        // A bold item has a font of its own (see below), released with the item.
                        Font itemFont = item.Font;
                        item.Dispose();
                        if (itemFont.Bold)
                            itemFont.Dispose();
                    }

                    listServerMenuItems.Clear();
                    separatorAboveStartStop.Visible = false;

                    // Walks the server list backwards and inserts each item at index 0, so the
                    // menu shows them in list order. For items A, B, C: C goes in first, then B
                    // above it, then A on top, giving A, B, C above the separator.
                    for (int i = dataModel.MenuItemsFromServer.Count - 1; i >= 0; i--)
                    {
                        Dialog_API.UpdateBlockContextMenu menuItem = dataModel.MenuItemsFromServer[i];
                        ToolStripMenuItem newItem = new ToolStripMenuItem();
                        newItem.Text = menuItem.MenuText1;
                        if (menuItem.IsBold)
                        {
                            newItem.Font = new Font(newItem.Font, FontStyle.Bold);
                        }
                        newItem.Click += new EventHandler(ServerMenuItem_Click);
                        // Items without an ActionID keep a null Tag, so ServerMenuItem_Click does
                        // nothing for them beyond initialization.
                        if (menuItem.ActionID != null)
                            newItem.Tag = menuItem.ActionID.uid;
                        thisMenu.Items.Insert(0, newItem);
                        listServerMenuItems.Add(newItem);
                        // Set on each pass, so the separator shows only when at least one server
                        // item was inserted; an empty list leaves it hidden.
                        separatorAboveStartStop.Visible = true;
                    }
                }
            }));
        }

        void ServerMenuItem_Click(object sender, EventArgs e)
        {
            // Runs before the sender and Tag checks, so initialization happens even when the click
            // is then ignored.
            DialogAPIDelayedInitializer.Instance.InitializeComponentsNotRequiringInternetConnection();
            ToolStripMenuItem toolStripMenuItem = sender as ToolStripMenuItem;
            if (toolStripMenuItem == null)
                return;
            string id = toolStripMenuItem.Tag as string;
            if (id == null)
                return;
            // The Tag holds the ActionID uid stored when the item was built.
            dataModel.ItemClicked(id);
        }

        void TormeraAppState_TormeraRunningStateChanged(object sender, EventArgs e)
        {
            // Not running, starting up or shutting down all disable the five player commands; any
            // other state leaves them unchanged.
            if (AudialsAppState.Instance.AudialsRunningState == AudialsAppState.AppState.AppState_NotRunning ||
                AudialsAppState.Instance.AudialsRunningState == AudialsAppState.AppState.AppState_InStartup ||
                AudialsAppState.Instance.AudialsRunningState == AudialsAppState.AppState.AppState_InShutdown)
            {
                //Note: this event will eventually be handled by tormera itself, 
                // but in case the app crashed, this will be useful..
                dataModel.PlayerState.PlayEnabled = false;
                dataModel.PlayerState.StopEnabled = false;
                dataModel.PlayerState.PauseEnabled = false;
                dataModel.PlayerState.NextEnabled = false;
                dataModel.PlayerState.PreviousEnabled = false;
            }
        }

        #endregion
        void menu_Closing(object sender, ToolStripDropDownClosingEventArgs e)
        {
            // Cancels exactly one close after a mouse-down on a checkable item, then re-arms. For
            // example, a mouse-down on auto start clears the flag, the click toggles the item and
            // the menu tries to close, this cancels that close and resets the flag, and a later
            // click elsewhere closes the menu as usual.
            e.Cancel = !closeMenu;
            closeMenu = true;
        }

        void minimizeBehaviorMenuItem_MouseDown(object sender, MouseEventArgs e)
        {
            // Keeps the menu open for the close that follows this click.
            closeMenu = false;
        }

        void autoStartMenuItem_MouseDown(object sender, MouseEventArgs e)
        {
            // Same as the minimize-behavior item: the menu stays open while toggling auto start.
            closeMenu = false;
        }

    }
}
