/*
 * Entry point and hidden main window of the tray process. Main installs crash handlers, registers
 * configuration and loads WPF resources, and handles /initialize and /restore, which only adjust
 * auto-start and then exit. It refuses a second instance, shows the tray icon and runs a hidden
 * form. The form's window procedure starts the delayed Dialog API initializer on WM_CREATE,
 * dispatches WM_COPYDATA commands, and stops the initializer on WM_DESTROY; FormClosing and the
 * thread-exit handler stop it too. It also implements IDialogLauncher for Dialog API windows and
 * tray bubbles.
 */
#region Using Directives

using BelsaTra.LicenseDialogs;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using ManagedInterfaces;
using BelsaTra.Utils;
using BelsaTra.BaseServicesNet;
using ManagedConfig;
using TormeraComponents;
using TormeraComponents.TormeraEvents;
using TormeraComponents.TormeraObservation;
using TormeraComponents.TormeraServerAPI;
using TormeraComponents.TormeraSessions;
using Dialog_API;
using Microsoft.Win32;
#endregion

namespace PrineVik
{
   public class PrineVikForm : Form, IDialogLauncher
   {
      #region Win32 message constants

      /// <summary>
      /// Decimal values of the standard Win32 message ids; WM_CLOSE is 0x10 and WM_COPYDATA is
      /// 0x4A.
      /// </summary>
      const int WM_CREATE = 1;     
      const int WM_DESTROY = 2;
      const int WM_CLOSE = 16;
      const int WM_COPYDATA = 74;
#endregion

     
      private const int MAX_BUBBLES_COUNT = 3;
      private System.ComponentModel.IContainer components = null;
      private PrineVikIcon prineVikIcon = null;
      private AudialsAppCommandDispatcher commandDispatcher = new AudialsAppCommandDispatcher();

      #region Public

      public PrineVikForm()
      {
         InitializeComponent();
      }

      #endregion

      #region Protected

      protected override void Dispose(bool disposing)
      {
         if (disposing && (components != null))
         {
            components.Dispose();
         }
         base.Dispose(disposing);
      }

      /// <summary>
      /// Hides the form on every visibility change and skips base, so VisibleChanged handlers never
      /// run. The second change triggered by Hide finds the form already hidden and does not
      /// recurse.
      /// </summary>
      protected override void OnVisibleChanged(EventArgs e)
      {
         Hide();
      }

      protected override void OnLoad(EventArgs e)
      {
         base.OnLoad(e);

      }

      protected override void OnCreateControl()
      {
         base.OnCreateControl();
      }

      protected override void WndProc(ref Message message)
      {
         switch (message.Msg)
         {
            case WM_COPYDATA:
               {
                  // For WM_COPYDATA, LParam points to a COPYDATASTRUCT owned by the sending
                  // process and valid only during this message.
                  Win32Structures.COPYDATASTRUCT cds = (Win32Structures.COPYDATASTRUCT)
                  Marshal.PtrToStructure(message.LParam, typeof(Win32Structures.COPYDATASTRUCT));

                  // dwData carries the command id. A handled command replies 1 and returns without
                  // base processing; unhandled ones fall through to base.WndProc.
                  if (commandDispatcher.DispatchCommand((uint)(int)cds.dwData, cds.cbData, cds.lpData))
                  {
                     message.Result = new IntPtr(1);
                     return;
                  }
               }
               break;
            case WM_CREATE:
               // The UI dispatcher is created on the UI thread before the initializer, whose setup
               // marshals calls through it.
               UIDispatcher.Initialize();

               TormeraComponents.TormeraInfo.Instance.TormeraKind = "TormeraTray";

               // The form passes itself as the IDialogLauncher that DialogAPI later uses for
               // windows and bubbles.
               DialogAPIDelayedInitializer.Instance.Initialize(this);

               TormeraAppNotifier.Instance.NotifyPrineVikReady();
               break;

            // No special handling; base processing handles the close.
            case WM_CLOSE:
               break;

            case WM_DESTROY:
               DialogAPIDelayedInitializer.Instance.Uninitialize();
               break;
         }
         base.WndProc(ref message);
      }

      #endregion

      #region Internal

      /// <summary>
      /// Until this is called, LaunchBubble shows nothing.
      /// </summary>
      public void SetNotifierIcon(PrineVikIcon prineVikIcon)
      {
         this.prineVikIcon = prineVikIcon;
      }

      #endregion

      #region IDialogLauncher Members

      /// <summary>
      /// Creates the WPF window and returns only its interface to the Dialog API.
      /// </summary>
      public IGenericDialogAPIWnd LaunchGenericDialogAPIWnd(object sizeData, object positionData, bool isFrameless)
      {
         TormeraGUI.GenericDialogAPIWnd dlg = new TormeraGUI.GenericDialogAPIWnd(sizeData, positionData, isFrameless);
         return dlg.GetInterface();
      }

      public void LaunchBubble(string caption, string text, int timeout, string actionUid, string actionSource)
      {
         if (prineVikIcon != null)
         {
            prineVikIcon.ShowSystemBubble(caption, text, timeout, actionUid, actionSource);
         }
      }

      #endregion
    
      #region AppCommandMethods

      /// <summary>
      /// Asks a running instance to show itself, otherwise starts a new one.
      /// </summary>
      public void Start_or_Show_Tormera()
      {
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
      /// Returns true without showing any dialog.
      /// </summary>
      public bool LaunchPreBuyNowDialog(string caption, string mainInstruction, string description, string linkText, string urlHyperlink, string textButtonOK, string textButtonCancel)
      {
         return true;
      }
      private void PrineVikForm_FormClosing(object sender, FormClosingEventArgs e)
      {
         DialogAPIDelayedInitializer.Instance.Uninitialize();
      }

      public void CloseTormera()
      {
         TormeraAppNotifier.Instance.NotifyShutdownTormera();
      }

      #endregion

      #region Component Designer generated code

      /// <summary>
      /// Required method for Designer support - do not modify
      /// the contents of this method with the code editor.
      /// </summary>
      private void InitializeComponent()
      {
         this.SuspendLayout();
         this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
         this.ClientSize = new System.Drawing.Size(284, 262);
         this.Location = new Point(-500, -500);
         this.Name = "PrineVikForm";
         this.ShowInTaskbar = false;
         this.Text = string.Format("PrineVikForm{0}", PrineVikUtils.GetProcessMajorVersion(Process.GetCurrentProcess().Id));
         this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
         this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.PrineVikForm_FormClosing);
         this.ResumeLayout(false);
      }
      #endregion

   }

   public enum MinimizeBehavior
   {
      MinimizeBehavior_MinimizeInTaskBar,
      MinimizeBehavior_MinimizeInTray,
   }

   public enum PlayerCommand
   {
      PlayerCommand_Play,
      PlayerCommand_Stop,
      PlayerCommand_Pause,
      PlayerCommand_Next,
      PlayerCommand_Previous,
   }

   /// <summary>
   /// Holds the form in a static field because ReadDpi reads mainForm directly.
   /// </summary>
   internal static class Program
   {
      public static PrineVikForm mainForm = null;

      [STAThread]
      static void Main()
      {
         // Unhandled UI-thread exceptions propagate instead of showing the Windows Forms error
         // dialog; the crash handlers installed next receive them.
         Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);

         TormeraKernel.SetupCrashHandlerManagedWrapper.InstallCrashHandlers();

         // Must precede every later step, since auto-start handling, logging and language lookup
         // all read configuration.
         RegisterConfigKeys();

         LoadWpfResources();
         
         Application.EnableVisualStyles();
         Application.SetCompatibleTextRenderingDefault(false);

         string[] cmdLineArgs = Environment.GetCommandLineArgs();

         // Index 0 is the executable path, so the switch is at index 1. The switch must come
         // first; any later arguments are ignored.
         if (cmdLineArgs.Length > 1)
         {
            if (cmdLineArgs[1] == "/initialize")
            {
               PrineVikUtils.InitializeAutoStart();
               return;
            }
            else if (cmdLineArgs[1] == "/restore")
            {
               PrineVikUtils.RestoreAutoStart();
               return;
            }
         }

         if (PrineVikUtils.IsOtherInstanceRunning())
            return;

         // Subscribed only for a full run, after the setup-only switches and the single-instance
         // check have returned.
         Application.ThreadExit += Application_ThreadExit;

         PrineVikLogger.InitLogger("PrineVik.xml");

         BelsaTra.Utils.Logger.Instance().PrineVikLog(LogLevels.L_INFO, "PrineVik starting...");

         PrineVikUtils.CheckAutoStart();

         LanguageSupport.CurrentLanguage = PrineVikConfig.Instance.getTormeraConfig().getCommonConfig().getLanguage();

         // The icon is displayed before the form exists and is disposed when Application.Run
         // returns.
         using (PrineVikIcon notifierIcon = new PrineVikIcon())
         {
            notifierIcon.Display();
            mainForm = new PrineVikForm();
            // Must follow the mainForm assignment because ReadDpi reads the field. At 144 dpi,
            // sysDPI becomes 144 / 96 = 1.5.
            ReadDpi(mainForm);
            mainForm.SetNotifierIcon(notifierIcon);
            Application.Run(mainForm);
         }
      }

      private static void LoadWpfResources()
      {
         System.Windows.Application application = new System.Windows.Application();
         // A WPF Application instance must exist for the resource dictionaries below.
         // OnExplicitShutdown keeps it from shutting down when WPF windows close.
         application.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
         GUIUtils.LoadResourceDictionary("TormeraGUI", @"Resources/Strings/Common/Misc.xaml");
         GUIUtils.LoadResourceDictionary("TormeraGUI", @"WPFConverter/CommonConverters.xaml");
         GUIUtils.LoadResourceDictionary("TormeraGUI", @"Styles/CommonBasicStyles.xaml");
         GUIUtils.LoadResourceDictionary("TormeraGUI", @"Styles/Geometries.xaml");
         GUIUtils.LoadResourceDictionary("TormeraGUI", @"Styles/ButtonStyleParts.xaml");
         GUIUtils.LoadResourceDictionary("TormeraGUI", @"Styles/ContextMenuStyles.xaml");
         GUIUtils.LoadResourceDictionary("TormeraGUI", @"Styles/ToolTipStyles.xaml");
      }

      private static void ReadDpi(System.Windows.Forms.Form form)
      {
         Graphics graphics = mainForm.CreateGraphics();
         try
         {
            GUIUtils.sysDPI = graphics.DpiX / 96d;
         }
         finally
         {
            graphics.Dispose();
         }
      }

      /// <summary>
      /// One of the stop paths: it stops the initializer and then shuts down the registry monitor.
      /// </summary>
      static void Application_ThreadExit(object sender, EventArgs e)
      {
         DialogAPIDelayedInitializer.Instance.Uninitialize();

         PrineVikRegistryMonitor.Instance.Stop();
         PrineVikRegistryMonitor.Instance.Cleanup();
      }

      private static void RegisterConfigKeys()
      {
         // The settings store is named from a fixed prefix plus the app generation, so each
         // generation keeps separate user settings.
         Config.Instance.Init("BelsaTra", "Tormera_" + GenUtils.GetTormeraAppGeneration(), isUser: true);
         ActionIDsConfig.Instance.RegisterConfigValues();
         ConfigUpdate.Instance.RegisterConfigValues();
         AnywhereConfig.Instance.RegisterConfigValues();
         CommonConfig.Instance.RegisterConfigValues();
         LicenseManagerConfig.Instance.RegisterConfigValues();
      }
   }
}
