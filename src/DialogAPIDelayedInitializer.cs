/*
 * Runs the tray process's delayed startup and periodic server polling for the Dialog API.
 * Initialize either does the one-time setup at once (messaging test tool mode) or starts a thread
 * that waits 60 seconds, runs the setup, then loops on a timed wait over a stop event and a
 * force-polling event. When internet is available, each pass polls the Dialog API and refreshes
 * the menu model's buy-now, update and context-menu data. License changes and resume from suspend
 * set flags plus the force event, so the next pass adds the matching reason and restarts the
 * backoff; a lock makes the setup run once whichever path triggers it.
 */
#region Using Directives

using System;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using Dialog_API;

using ManagedInterfaces;
using ManagedConfig;
using BelsaTra.Utils;
using BelsaTra.BaseServicesNet;

using TormeraComponents.TormeraServerAPI;
using TormeraComponents.TormeraNetworking;
using TormeraComponents.TormeraSessions;
using TormeraComponents.TormeraEvents;
using TormeraComponents;
using Microsoft.Win32;
using TormeraKernel;
using TormeraGUI;
using System.Security.Cryptography;

#endregion Using

namespace PrineVik
{
   /// <summary>
   /// Used through the Instance singleton. Its flags are written by event handlers on other threads
   /// and read by the polling thread.
   /// </summary>
   public class DialogAPIDelayedInitializer
   {
      private Thread backgroundThread = null;
      /// <summary>
      /// Wait index 0. Setting it ends either the initial delay or the polling loop.
      /// </summary>
      private AutoResetEvent stopEvent = new AutoResetEvent(false);
      /// <summary>
      /// Wait index 1. It is auto-reset, so each Set wakes the thread for one early pass; license
      /// change and resume set it.
      /// </summary>
      private AutoResetEvent forcePollingEvent = new AutoResetEvent(false);
      private PrineVikLogin prineVikLogin = null;
      private ILicenseManager licenseManager = null;
      /// <summary>
      /// Becomes true only after a startup poll finishes while internet is still reported
      /// available.
      /// </summary>
      private bool dialogAPIInitialized = false;
      private bool systemResumedFromSuspendedState = false;
      private bool licenseChange = false;
      /// <summary>
      /// Together with nextPollingInterval this drives the backoff; resetCounters puts them back to
      /// 0 and 120000 ms.
      /// </summary>
      private int callCounter = 0;
      private int nextPollingInterval = POLLING_TIMER_INTERVAL;
      private const int DELAYED_INITIALIZATION_INTERVAL = 60000;
      private const int POLLING_TIMER_INTERVAL = 120000;
      private bool isUninitializing = false;
      private IDialogLauncher dialogLauncher;

      #region Public
      /// <summary>
      /// Creates the singleton and registers the license and activation dialog callbacks before any
      /// member is used.
      /// </summary>
      static DialogAPIDelayedInitializer()
      {
         Instance = new DialogAPIDelayedInitializer();
         TormeraGUICallbacks.Action_ShowLicenseEditDialog = BelsaTra.LicenseDialogs.LicenseEditDlg.ShowLicenseEditDialog;
         TormeraGUICallbacks.Action_ShowProductActivationDialog = BelsaTra.LicenseDialogs.ProductActivationDlg.ShowProductActivationDialog;
      }

      public static DialogAPIDelayedInitializer Instance
      {
         get;
         private set;
      }

      /// <summary>
      /// The launcher is stored before setup because setup hands it to DialogAPI. In test tool
      /// mode, setup runs synchronously on the caller's thread and no polling thread is started.
      /// </summary>
      public void Initialize(IDialogLauncher dialogLauncher)
      {
         this.dialogLauncher = dialogLauncher;

         if (CommonConfig.Instance.IsInMessagingTestToolMode)
         {
            performOneTimeInitialization();
         }
         else
         {
            StartBackgroundThread();
         }
      }
      /// <summary>
      /// The flag is set before stopping, so a pollDialogAPI already running skips its post-report
      /// calls.
      /// </summary>
      public void Uninitialize()
      {
         isUninitializing = true;
         StopBackgroundThread();
      }

      /// <summary>
      /// The guard also ensures prineVikLogin exists, because setup creates it before
      /// dialogAPIInitialized can become true.
      /// </summary>
      public void OnTormeraAccountChanged()
      {
         if (dialogAPIInitialized)
         {
            prineVikLogin.createNewNotifierSession();
         }
      }

      /// <summary>
      /// The flag is set before the event, so the woken loop sees it and adds
      /// ciReason_LicenseChange.
      /// </summary>
      public void OnTormeraLicenseChanged()
      {
         licenseChange = true;
         forcePollingEvent.Set();
      }
      #endregion
      #region Private

      private void backgroundThreadRun()
      {
         // Array order decides WaitAny's result: 0 means stop, 1 means force, and WaitTimeout
         // means the interval elapsed.
         WaitHandle[] waitEvents = new WaitHandle[] { stopEvent, forcePollingEvent };
         // A stop during the 60 s delay returns with no setup and no session cleanup. A force
         // signal during the delay starts setup early.
         if (WaitHandle.WaitAny(waitEvents, DELAYED_INITIALIZATION_INTERVAL) == 0)
            return;

         performOneTimeInitialization();

         while (true)
         {
            // Both a timeout and a forced wake fall through to a polling pass; only a stop leaves
            // the loop.
            int waitResult = WaitHandle.WaitAny(waitEvents, nextPollingInterval);

            if (0 == waitResult)
            {
               Logger.Instance().PrineVikLog(LogLevels.L_DEVEL, "Background thread stopped");
               break;
            }
            else if (1 == waitResult)
            {
               Logger.Instance().PrineVikLog(LogLevels.L_DEVEL, "Force Polling");
               // Pauses one second after a forced wake before polling.
               Thread.Sleep(1000);
            }

            // Offline passes skip polling and leave the counter and interval unchanged, so the
            // next wait uses the same interval.
            if (InternetStatus.Instance.NoInternetAvailable)
            {
               continue;
            }

            // Retries the startup poll on each online pass until it succeeds once; after that this
            // returns immediately.
            InitializeDialogAPI();

            // Reasons are flags and are OR-ed together, so a resume and a license change in one
            // pass are both reported.
            ciReason reason = ciReason.ciReason_PeriodicPolling;

            if (systemResumedFromSuspendedState)
            {
               resetCounters();
               systemResumedFromSuspendedState = false;
               reason |= ciReason.ciReason_ResumeFromSuspend;
            }

            if (licenseChange)
            {
               resetCounters();
               licenseChange = false;
               reason |= ciReason.ciReason_LicenseChange;
            }

            pollDialogAPI(reason);

            ++callCounter;

            // exponentially slower polling - after 30 calls the polling interval stays fixed until there are some new events
            if (callCounter <= 30)
            {
               // Starting from 120000 ms, calls 1 to 4 keep 120000; the 5th doubles it to 240000,
               // then 480000 after the 10th, and so on up to 7680000 ms (128 min) after the 30th.
               // Later calls leave the interval alone until a reset.
               if (callCounter % 5 == 0)
               {
                  nextPollingInterval *= 2;
               }

               string message = string.Format("CallCounter = {0}; PollingInterval = {1}", callCounter, nextPollingInterval);
               Logger.Instance().PrineVikLog(LogLevels.L_DEVEL, message);
            }
         }

         // Reached only through the stop event. Resets the backoff and closes the sessions opened
         // during setup.
         resetCounters();
         TormeraSession.Instance.CloseTormeraSessions();
      }

      private void resetCounters()
      {
         nextPollingInterval = POLLING_TIMER_INTERVAL;
         callCounter = 0;
      }

      /// <summary>
      /// A second call does nothing. The thread keeps default settings, so it is a foreground
      /// thread and can keep the process alive until stopEvent ends it.
      /// </summary>
      private void StartBackgroundThread()
      {
         if (backgroundThread == null)
         {
            backgroundThread = new Thread(backgroundThreadRun);
            backgroundThread.Start();
         }
      }
      /// <summary>
      /// Called on the UI thread from WM_DESTROY, FormClosing and ThreadExit, so it can run more
      /// than once. Aborting requests first keeps Join from waiting on a pending server call, and
      /// messages are handled while waiting, so a call the thread makes on the UI thread can end.
      /// </summary>
      private void StopBackgroundThread()
      {
         Logger.Instance().PrineVikLog(LogLevels.L_DEVEL, "Stopping backgound thread...");
         stopEvent.Set();

         DialogAPI.Instance.AbortAllRequests();

         if (backgroundThread != null)
         {
            while (!backgroundThread.Join(100))
               Application.DoEvents();
         }
      }

      /// <summary>
      /// Guarded by objLockInit so concurrent callers perform this setup once.
      /// </summary>
      private bool areInitedComponentsNotRequiringInternet = false;
      private object objLockInit = new object(); 
      /// <summary>
      /// Must run before InitializeComponentsRequiringInternetConnection, which uses prineVikLogin.
      /// Builds login, license manager, events, session defaults and the power-mode hook, then
      /// initializes DialogAPI with the launcher.
      /// </summary>
      public void InitializeComponentsNotRequiringInternetConnection()
      {
         lock(objLockInit)
         {
            if (!areInitedComponentsNotRequiringInternet)
            {
               prineVikLogin = new PrineVikLogin(PrineVikConfig.Instance.getTormeraConfig());
               TormeraInfo.Instance.AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

               TormeraInfo.Instance.Language = PrineVikConfig.Instance.getTormeraConfig().getCommonConfig().getLanguage();
               TormeraLoginDataModel.Instance.LoginedUsername = PrineVikConfig.Instance.getTormeraConfig().getCommonConfig().getLoginUsername();

               // Invoke blocks until the UI thread has created the license manager, so
               // licenseManager is set before DialogAPI receives it below. The stop path pumps
               // messages while joining, which lets a pending call like this finish.
               UIDispatcher.Dispatcher.Invoke((System.Action)(() =>
               {
                  if (CommonConfig.Instance.IsInMessagingTestToolMode)
                  {
                     licenseManager = MessagingTestToolLicenseManager.Instance;
                     // In test tool mode, configuration changes can trigger extra polls through
                     // ConfigKeysHaveChange.
                     Config.Instance.Changed += ConfigKeysHaveChange;
                  }
                  else
                  {
                     licenseManager = new PrineVikLicenseManager(PrineVikConfig.Instance.getTormeraConfig());
                  }
               }));

               TormeraEventsFacade.InitInstance(PrineVikConfig.Instance.getTormeraConfig().getCommonConfig(), initAnonymousTormeraEvents: true);

               TormeraSession.Instance.InitializeTormeraSessionInstance(PrineVikConfig.Instance.getTormeraConfig());
               // The anonymous account becomes the session's default credentials.
               TormeraSession.Instance.setDefaultAuthenticationData(prineVikLogin.getAnonymousAccount().Username, prineVikLogin.getAnonymousAccount().Password);

               SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;

               // Formatted as width x height of the primary screen, for example "1920x1080".
               string resolution = string.Format("{0}x{1}", Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height);

               DialogAPI.Instance.InitializeDialogAPI(0, PrineVikConfig.Instance.getTormeraConfig(),
                  licenseManager, PrineVikUtils.IsWin64(Process.GetCurrentProcess()), resolution, GetKernelHash(), dialogLauncher);

               areInitedComponentsNotRequiringInternet = true;
            }
         }  
      }
      /// <summary>
      /// An InvalidOperationException from server API or session setup is logged and swallowed, and
      /// the network hook is still attached. Other exceptions propagate to the caller.
      /// </summary>
      private void InitializeComponentsRequiringInternetConnection()
      {
         TormeraEventsFacade.InitInstance(PrineVikConfig.Instance.getTormeraConfig().getCommonConfig(), initAnonymousTormeraEvents: true);

         try
         {
            TormeraServerBaseAPI.InitializeServerAPI(PrineVikConfig.Instance.getTormeraConfig(), prineVikLogin);

            TormeraSession.Instance.InitializeTormeraSessionInstance(PrineVikConfig.Instance.getTormeraConfig());
            prineVikLogin.createNewNotifierSession();
         }
         catch (InvalidOperationException ex)
         {
            Logger.Instance().PrineVikLog(LogLevels.L_ERROR, "Error while initializing TormeraServerBaseAPI: " + ex.Message);
         }

         // Keeps InternetStatus current; the polling loop and InitializeDialogAPI read it.
         PrineVikNetworkStatus.NetworkStatusChanged += PrineVikNetworkStatus_NetworkStatusChanged;
      }

      /// <summary>
      /// Sends the startup poll. If internet was lost during the poll, the flag stays false and the
      /// next online pass retries.
      /// </summary>
      private void InitializeDialogAPI()
      {
         if (dialogAPIInitialized)
            return;

         if (false == InternetStatus.Instance.NoInternetAvailable)
         {
            pollDialogAPI(ciReason.ciReason_NotifierStartup);
            dialogAPIInitialized = !InternetStatus.Instance.NoInternetAvailable;
         }
      }

      /// <summary>
      /// The button is available unless the state is NotAvailable or Trial. An empty server caption
      /// falls back to the buy-now string for a demo license and to the upgrade-now string
      /// otherwise.
      /// </summary>
      private void refreshBuyNowButton()
      {
         BuyNowButtonData buyNowDataService = DialogAPI.Instance.GetBuyNowButtonData();
         PrineVikMenuDataModel.Instance.BuyNowButtonAvailable = buyNowDataService.state != BuyNowButtonState.BuyNowButtonState_NotAvailable && buyNowDataService.state != BuyNowButtonState.BuyNowButtonState_Trial;
         PrineVikMenuDataModel.Instance.BuyNowButtonToolTip = buyNowDataService.tooltip;

         string resBuyNowCaption = buyNowDataService.caption;
         if (string.IsNullOrEmpty(resBuyNowCaption))
         {
            resBuyNowCaption = licenseManager.IsDemoLicense() ? PrineVikResourceManager.Instance.GetString("IDS_BUY_NOW") : PrineVikResourceManager.Instance.GetString("IDS_UPGRADE_NOW");
         }
         PrineVikMenuDataModel.Instance.BuyNowButtonCaption = resBuyNowCaption;
      }
      /// <summary>
      /// Visibility and tooltip come straight from the server data; an empty caption falls back to
      /// the localized update-available string.
      /// </summary>
      private void refreshUpdateButton()
      {
         UpdateButtonData updateButtonData = DialogAPI.Instance.GetUpdateButtonData();
         PrineVikMenuDataModel.Instance.UpdateButtonAvailable = updateButtonData.IsVisible;
         PrineVikMenuDataModel.Instance.UpdateButtonCaption =
            string.IsNullOrEmpty(updateButtonData.Caption) ? PrineVikResourceManager.Instance.GetString("IDS_UPDATE_AVAILABLE") : updateButtonData.Caption;
         PrineVikMenuDataModel.Instance.UpdateButtonToolTip = updateButtonData.Tooltip;
      }

      /// <summary>
      /// Runs on the polling thread and also from test-tool config changes dispatched to the UI
      /// thread. Reporting starts first; results are applied to the menu model only if
      /// uninitializing has not begun.
      /// </summary>
      private void pollDialogAPI(ciReason reason)
      {
         Logger.Instance().PrineVikLog(LogLevels.L_DEVEL, "Polling Dialog API with reason " + reason + "...");

         // tell the Dialog API whether the main application is running
         DialogAPI.Instance.TraySeesClient(PrineVikUtils.IsTormeraRunning());

         DialogAPI.Instance.BeginReportingToServerAsync(reason);

         //check if it is uninitializing and do not call API methods during this time
         
         if (!isUninitializing)
         {
            DialogAPI.Instance.HandleAfterAsyncReporting();
            refreshBuyNowButton();
            refreshUpdateButton();
            PrineVikMenuDataModel.Instance.MergeMenuItemsFromServer(DialogAPI.Instance.GetContextMenu());

            // A marketing dialog is shown only when the marketing setting is enabled.
            bool showMarketingDialogs = PrineVikConfig.Instance.getTormeraConfig().getCommonConfig().getMarketingPrineVik();
            if (showMarketingDialogs)
               DialogAPI.Instance.ShowAdditionalDialog();
         }
      }

      /// <summary>
      /// Returns "" when the main module path is unavailable. Otherwise it hashes TormeraKernel.dll
      /// in the same folder, using GenUtils's hash format.
      /// </summary>
      private string GetKernelHash()
      {
         string mainPath = PrineVikUtils.GetMainModuleFileName();
         if(string.IsNullOrEmpty(mainPath))
            return "";
         string filePath = Path.Combine(Path.GetDirectoryName(mainPath), "TormeraKernel.dll");

         return GenUtils.GetFileHash(filePath);
      }

      /// <summary>
      /// Raised by SystemEvents on a thread other than the polling thread. Only Resume sets the
      /// flag and wakes the loop; other modes are only logged.
      /// </summary>
      private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
      {
         Logger.Instance().PrineVikLog(LogLevels.L_INFO, "System event - power mode changed " + e.Mode);

         if (e.Mode == PowerModes.Resume)
         {
            systemResumedFromSuspendedState = true;
            forcePollingEvent.Set();
         }
      }

      /// <summary>
      /// NoInternetAvailable is always the inverse of IsNetworkAvailable.
      /// </summary>
      private void PrineVikNetworkStatus_NetworkStatusChanged(object sender, NetworkStatusChangedEventArgs e)
      {
         if (e.IsNetworkAvailable)
         {
            InternetStatus.Instance.NoInternetAvailable = false;
         }
         else
         {
            InternetStatus.Instance.NoInternetAvailable = true;
         }
      }

      /// <summary>
      /// Once set, never cleared. The lock makes the read-and-set atomic, so only one caller wins.
      /// </summary>
      private volatile bool wasDialogAPICalled = false;
      private object dialogAPIcallLocker = new object();
      /// <summary>
      /// Returns true only to the caller that actually performed setup, and false to every later
      /// caller.
      /// </summary>
      private bool performOneTimeInitialization()
      {
         bool needCallDialogAPI;
         lock (dialogAPIcallLocker)
         {
            needCallDialogAPI = !wasDialogAPICalled;
            wasDialogAPICalled = true;
         }
         if (needCallDialogAPI)
         {
            InitializeComponentsNotRequiringInternetConnection();

            InitializeComponentsRequiringInternetConnection();
            InitializeDialogAPI();

            return true;
         }
         return false;
      }

      /// <summary>
      /// Public entry point. If this call performed setup and internet is available, a periodic
      /// poll follows the startup poll sent during setup.
      /// </summary>
      public void CallDialogAPIIfItWasNotCalledYet()
      {
         // allow only once call Dialog API
         if (performOneTimeInitialization())
         {
            if (!InternetStatus.Instance.NoInternetAvailable)
               // do normal pool after request a trial mode
               pollDialogAPI(ciReason.ciReason_PeriodicPolling);
         }
      }

      /// <summary>
      /// May be raised off the UI thread, so handling is queued asynchronously onto it.
      /// </summary>
      private void ConfigKeysHaveChange(object sender, EventArgs args)
      {
         UIDispatcher.BeginInvoke(() => ConfigKeysHaveChangeImpl(args as ConfigChangeEventArgs));
      }

      /// <summary>
      /// Reacts only when the test tool flag key is among the new values. It reloads the license
      /// state from the registry, then sends a startup poll and a periodic poll; break keeps it to
      /// once per change.
      /// </summary>
      private void ConfigKeysHaveChangeImpl(ConfigChangeEventArgs arg)
      {
         if (arg != null && arg.NewValues != null)
         {
            foreach (var item in arg.NewValues.Keys)
            {
               if (item == "USER.Common.MessagingTestTool_PollNotifierFlag")
               {
                  MessagingTestToolLicenseManager.Instance.loadFromRegistry();

                  pollDialogAPI(ciReason.ciReason_NotifierStartup);
                  pollDialogAPI(ciReason.ciReason_PeriodicPolling);
                  break;
               }
            }
         }
      }

      #endregion
   }
}
