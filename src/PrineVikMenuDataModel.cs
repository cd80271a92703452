/*
 * Holds the state the tray menu is drawn from and signals every stored change through one event
 * per class. The setters of PrineVikPlayerState and of the model compare before storing, and raise
 * their event only when the value differs. The model also raises DataModelChanged when the main
 * application's running state changes and when the registry monitor reports an auto-start change;
 * it subscribes to both in its constructor. Several availability and caption properties are not
 * stored but computed on each read from AudialsAppState, the config and the registry, so listeners
 * must read them again after the event. Service menu items arrive through
 * MergeMenuItemsFromServer, and clicks are passed back to DialogAPI by action uid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelsaTra.Utils;
using Dialog_API;
using ManagedConfig;

namespace PrineVik
{
   /// <summary>
   /// The player functions the main application reports; setters raise PlayerStateChanged on a
   /// real change.
   /// </summary>
   public class PrineVikPlayerState
   {
      private bool playEnabled, stopEnabled, pauseEnabled, nextEnabled, previousEnabled, isPaused;

      public event EventHandler PlayerStateChanged;

      public bool PlayEnabled { get { return playEnabled; } set { Set(ref playEnabled, value); } }
      public bool StopEnabled { get { return stopEnabled; } set { Set(ref stopEnabled, value); } }
      public bool PauseEnabled { get { return pauseEnabled; } set { Set(ref pauseEnabled, value); } }
      public bool NextEnabled { get { return nextEnabled; } set { Set(ref nextEnabled, value); } }
      public bool PreviousEnabled { get { return previousEnabled; } set { Set(ref previousEnabled, value); } }
      public bool IsPaused { get { return isPaused; } set { Set(ref isPaused, value); } }

      /// <summary>
      /// Raises PlayerStateChanged only on a real change, so setting PlayEnabled to true twice in a
      /// row raises it once; it runs synchronously on the setter's thread.
      /// </summary>
      private void Set(ref bool field, bool value)
      {
         if (field != value)
         {
            field = value;
            if (PlayerStateChanged != null)
               PlayerStateChanged(this, EventArgs.Empty);
         }
      }
   }

   /// <summary>
   /// What the tray menu shows: player state, items from the Dialog API and the main
   /// application's state. Setters raise DataModelChanged on a real change.
   /// </summary>
   public class PrineVikMenuDataModel
   {
      private bool stopAllAvailable;
      private bool buyNowButtonAvailable;
      private string buyNowButtonCaption;
      private string buyNowButtonToolTip;
      private bool updateButtonAvailable;
      private string updateButtonCaption;
      private string updateButtonToolTip;

      /// <summary>
      /// Instance is built once, on first use of the class; because the constructor subscribes to
      /// PrineVikRegistryMonitor.Instance, that first use also starts the monitor's polling thread.
      /// </summary>
      static PrineVikMenuDataModel()
      {
         Instance = new PrineVikMenuDataModel();
      }

      public static PrineVikMenuDataModel Instance { get; private set; }

      private PrineVikMenuDataModel()
      {
         PlayerState = new PrineVikPlayerState();
         MenuItemsFromServer = new List<UpdateBlockContextMenu>();
         // These events carry no data; they only make listeners re-read computed properties such
         // as StartOrShowAvailable and IsAutoStartEnabled.
         AudialsAppState.Instance.AudialsRunningStateChanged += (sender, e) => RaiseDataModelChanged();
         // AutoStartChanged is raised on the monitor's background thread, so DataModelChanged from
         // this source also arrives off the UI thread.
         PrineVikRegistryMonitor.Instance.AutoStartChanged += (sender, e) => RaiseDataModelChanged();
      }

      public event EventHandler DataModelChanged;

      public PrineVikPlayerState PlayerState { get; private set; }

      /// <summary>
      /// Starts empty and is replaced as a whole by MergeMenuItemsFromServer, not edited in place
      /// here.
      /// </summary>
      public List<UpdateBlockContextMenu> MenuItemsFromServer { get; private set; }

      public bool StopAllAvailable { get { return stopAllAvailable; } set { Set(ref stopAllAvailable, value); } }
      public bool BuyNowButtonAvailable { get { return buyNowButtonAvailable; } set { Set(ref buyNowButtonAvailable, value); } }
      public string BuyNowButtonCaption { get { return buyNowButtonCaption; } set { Set(ref buyNowButtonCaption, value); } }
      public string BuyNowButtonToolTip { get { return buyNowButtonToolTip; } set { Set(ref buyNowButtonToolTip, value); } }
      public bool UpdateButtonAvailable { get { return updateButtonAvailable; } set { Set(ref updateButtonAvailable, value); } }
      public string UpdateButtonCaption { get { return updateButtonCaption; } set { Set(ref updateButtonCaption, value); } }
      public string UpdateButtonToolTip { get { return updateButtonToolTip; } set { Set(ref updateButtonToolTip, value); } }

      public string StartOrShowCaption
      {
         get
         {
            // NotRunning picks the start caption and any other state the show caption; the
            // resource text is a format string whose {0} receives the application name.
            string id = AppState == AudialsAppState.AppState.AppState_NotRunning ? "IDS_START_TORMERA" : "IDS_SHOW_TORMERA";
            return string.Format(PrineVikResourceManager.Instance.GetString(id), MainWndStatus.Instance.AppNameForGui);
         }
      }

      /// <summary>Not while the main application starts up or shuts down.</summary>
      public bool StartOrShowAvailable
      {
         get { return AppState == AudialsAppState.AppState.AppState_NotRunning || AppState == AudialsAppState.AppState.AppState_Ready; }
      }

      public bool MinimizeBehaviorAvailable
      {
         get { return AppState == AudialsAppState.AppState.AppState_Ready; }
      }

      public bool MinimizeAvailable
      {
         get { return AppState == AudialsAppState.AppState.AppState_Ready; }
      }

      public bool CloseAvailable
      {
         get { return AppState == AudialsAppState.AppState.AppState_Ready; }
      }

      public MinimizeBehavior TormeraMinimizeBehavior
      {
         // The stored number is cast without a range check, so a value outside MinimizeBehavior
         // comes back as an undefined enum value.
         get { return (MinimizeBehavior)CommonConfig.Instance.MinimizeBehavior; }
      }

      public bool IsAutoStartEnabled
      {
         // Read from the registry on every access, not cached.
         get { return PrineVikUtils.IsAutoStartEnabled(); }
      }

      /// <summary>
      /// Takes the service's items in place of the current ones when they differ.
      /// </summary>
      public void MergeMenuItemsFromServer(List<UpdateBlockContextMenu> items)
      {
         // Items are compared by their Describe strings in order, so the same items in another
         // order count as a change, while new objects with equal text, boldness and action raise
         // nothing. A null list throws ArgumentNullException from Select.
         if (items.Select(Describe).SequenceEqual(MenuItemsFromServer.Select(Describe)))
            return;
         // The caller's list is stored, not copied, so later edits by the caller show up here
         // without an event.
         MenuItemsFromServer = items;
         RaiseDataModelChanged();
      }

      public void ItemClicked(string id)
      {
         // Items without an action never match, with two items of one uid the first wins, and an
         // unknown id does nothing.
         UpdateBlockContextMenu item = MenuItemsFromServer.FirstOrDefault(menuItem => menuItem.ActionID != null && menuItem.ActionID.uid == id);
         if (item != null)
            DialogAPI.Instance.GetAction(item.ActionID);
      }

      private static string Describe(UpdateBlockContextMenu item)
      {
         // Example: a bold item "Offers" with source ContextMenu and uid 42 gives
         // "True|Offers|ContextMenu|42"; the same item without an action gives "True|Offers|".
         return item.IsBold + "|" + item.MenuText1 + "|" + (item.ActionID == null ? "" : item.ActionID.source + "|" + item.ActionID.uid);
      }

      private AudialsAppState.AppState AppState
      {
         get { return AudialsAppState.Instance.AudialsRunningState; }
      }

      /// <summary>
      /// Uses object.Equals, so a new string with the same text, or null replacing null, counts as
      /// no change and raises nothing.
      /// </summary>
      private void Set<T>(ref T field, T value)
      {
         if (!Equals(field, value))
         {
            field = value;
            RaiseDataModelChanged();
         }
      }

      private void RaiseDataModelChanged()
      {
         if (DataModelChanged != null)
            DataModelChanged(this, EventArgs.Empty);
      }
   }
}
