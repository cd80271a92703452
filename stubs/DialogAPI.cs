// Stand-in for the maker's Dialog API client, which reports to the dialog/marketing service and
// fetches its answer. That service can't be had: the answer is read from a local XML file that
// the user edits (setting ConfigUpdate.DialogServiceFile, default DialogService.xml beside
// PrineVik.exe; format in README.md, sample in stubs/DialogService.sample.xml), and each report
// is appended to DialogService.report.log beside that file. The buy-now and update windows are
// plain stand-ins: nothing can be bought or downloaded there.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using BelsaTra.Utils;
using ManagedConfig;
using ManagedInterfaces;
using TormeraComponents;
using TormeraGUI;

namespace Dialog_API
{
   [Flags]
   public enum ciReason
   {
      ciReason_PeriodicPolling = 1,
      ciReason_ResumeFromSuspend = 2,
      ciReason_LicenseChange = 4,
      ciReason_NotifierStartup = 8,
   }

   public enum BuyNowButtonState
   {
      BuyNowButtonState_NotAvailable,
      BuyNowButtonState_Trial,
      BuyNowButtonState_BuyNow,
      BuyNowButtonState_Upgrade,
   }

   public class BuyNowButtonData
   {
      public BuyNowButtonState state;
      public string tooltip;
      public string caption;
   }

   public class UpdateButtonData
   {
      public bool IsVisible;
      public string Caption;
      public string Tooltip;
   }

   public class ActionIDObject
   {
      public string source;
      public string uid;
   }

   public class UpdateBlockContextMenu
   {
      public bool IsBold;
      public string MenuText1;
      public ActionIDObject ActionID;
   }

   public interface IGenericDialogAPIWnd
   {
      void ShowContent(string text);
   }

   public interface IDialogLauncher
   {
      IGenericDialogAPIWnd LaunchGenericDialogAPIWnd(object sizeData, object positionData, bool isFrameless);
      void LaunchBubble(string caption, string text, int timeout, string actionUid, string actionSource);
   }

   public class DialogAPI
   {
      private ILicenseManager licenseManager;
      private IDialogLauncher dialogLauncher;
      private bool traySeesClient;
      private XElement answer = new XElement("DialogService");
      private XElement pendingAnswer;
      private Thread reportingThread;
      private volatile bool abortRequested;
      private readonly HashSet<string> shownIds = new HashSet<string>();

      public static DialogAPI Instance { get; } = new DialogAPI();

      public static string ServiceFile
      {
         get
         {
            string file = ConfigUpdate.Instance.DialogServiceFile;
            return string.IsNullOrEmpty(file) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DialogService.xml") : file;
         }
      }

      public void InitializeDialogAPI(int appKind, ITormeraConfig config, ILicenseManager licenseManager, bool isWin64,
         string resolution, string kernelHash, IDialogLauncher dialogLauncher)
      {
         this.licenseManager = licenseManager;
         this.dialogLauncher = dialogLauncher;
      }

      public void TraySeesClient(bool seesClient)
      {
         traySeesClient = seesClient;
      }

      /// <summary>Writes the report and reads the service's answer on a worker thread.</summary>
      public void BeginReportingToServerAsync(ciReason reason)
      {
         abortRequested = false;
         string report = string.Format("{0:u} reason={1}; traySeesClient={2}; demoLicense={3}; language={4}; version={5}",
            DateTime.Now, reason, traySeesClient, licenseManager != null && licenseManager.IsDemoLicense(),
            TormeraInfo.Instance.Language, TormeraInfo.Instance.AppVersion);
         reportingThread = new Thread(() =>
         {
            string file = ServiceFile;
            XElement read = null;
            try
            {
               File.AppendAllText(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)), "DialogService.report.log"), report + Environment.NewLine);
               read = File.Exists(file) ? XElement.Load(file) : new XElement("DialogService");
            }
            catch (Exception ex)
            {
               Logger.Instance().PrineVikLog(LogLevels.L_ERROR, "Dialog service not reached: " + ex.Message);
            }
            if (!abortRequested)
               pendingAnswer = read;
         });
         reportingThread.IsBackground = true;
         reportingThread.Start();
      }

      public void HandleAfterAsyncReporting()
      {
         if (reportingThread != null)
            reportingThread.Join();
         if (pendingAnswer != null)
            answer = pendingAnswer;
         pendingAnswer = null;
      }

      public void AbortAllRequests()
      {
         abortRequested = true;
      }

      public BuyNowButtonData GetBuyNowButtonData()
      {
         XElement buyNow = answer.Element("BuyNow");
         BuyNowButtonData data = new BuyNowButtonData { state = BuyNowButtonState.BuyNowButtonState_NotAvailable };
         if (buyNow == null)
            return data;
         EnumBuyNowButtonStateType state;
         Enum.TryParse((string)buyNow.Attribute("state"), out state);
         if (licenseManager != null)
            state = licenseManager.AdjustBuyNowStateByLicense(state);
         data.state = (BuyNowButtonState)(int)state;
         data.caption = (string)buyNow.Attribute("caption");
         data.tooltip = (string)buyNow.Attribute("tooltip");
         return data;
      }

      /// <summary>Visible when the service names a version newer than this one.</summary>
      public UpdateButtonData GetUpdateButtonData()
      {
         XElement update = answer.Element("Update");
         Version latest, current;
         UpdateButtonData data = new UpdateButtonData();
         if (update == null || !Version.TryParse((string)update.Attribute("version"), out latest))
            return data;
         data.IsVisible = !Version.TryParse(TormeraInfo.Instance.AppVersion, out current) || latest > current;
         data.Caption = (string)update.Attribute("caption");
         data.Tooltip = (string)update.Attribute("tooltip");
         return data;
      }

      public List<UpdateBlockContextMenu> GetContextMenu()
      {
         return answer.Elements("MenuItem").Select(item => new UpdateBlockContextMenu
         {
            MenuText1 = (string)item.Attribute("text"),
            IsBold = (bool?)item.Attribute("bold") ?? false,
            ActionID = item.Attribute("action") == null ? null : new ActionIDObject { source = "ContextMenu", uid = (string)item.Attribute("action") },
         }).ToList();
      }

      /// <summary>Shows each bubble and dialog of the answer that was not shown before.</summary>
      public void ShowAdditionalDialog()
      {
         foreach (XElement element in answer.Elements().Where(e => e.Name == "Bubble" || e.Name == "Dialog"))
         {
            string id = element.Name + ":" + (string)element.Attribute("id");
            lock (shownIds)
            {
               if (!shownIds.Add(id))
                  continue;
            }
            if (element.Name == "Bubble")
               UIDispatcher.Dispatcher.Invoke((Action)(() => dialogLauncher.LaunchBubble((string)element.Attribute("caption"),
                  (string)element.Attribute("text"), (int?)element.Attribute("timeout") ?? 0,
                  (string)element.Attribute("action"), (string)element.Attribute("source"))));
            else
               LaunchDialog(element);
         }
      }

      /// <summary>Carries out the action that the service gives this uid.</summary>
      public void GetAction(ActionIDObject actionId)
      {
         XElement action = answer.Elements("Action").FirstOrDefault(a => (string)a.Attribute("uid") == actionId.uid);
         if (action == null)
            return;
         string target = (string)action.Attribute("target");
         Logger.Instance().PrineVikLog(LogLevels.L_INFO, "Dialog API action " + actionId.uid + " from " + actionId.source + ": " + (string)action.Attribute("do"));
         switch ((string)action.Attribute("do"))
         {
            case "BuyNow":
               openBuyNowDialog(false);
               break;
            case "Update":
               ShowUpdateDialog();
               break;
            case "LicenseEdit":
               UIDispatcher.Dispatcher.Invoke((Action)(() =>
                  TormeraGUICallbacks.Action_ShowLicenseEditDialog(new LicenseEditDialogParams { LicenseManager = licenseManager })));
               break;
            case "Dialog":
               XElement dialog = answer.Elements("Dialog").FirstOrDefault(d => (string)d.Attribute("id") == target);
               if (dialog != null)
                  LaunchDialog(dialog);
               break;
            case "View":
               licenseManager.ChangeView(int.Parse(target));
               break;
            case "Link":
               Logger.Instance().PrineVikLog(LogLevels.L_INFO, "Dialog API link: " + target);
               break;
         }
      }

      public void openBuyNowDialog(bool fromApp)
      {
         BuyNowButtonData data = GetBuyNowButtonData();
         ShowWindow("Buy now", data.caption + Environment.NewLine + data.tooltip + Environment.NewLine + "Purchases are not available in this build.");
      }

      public void ShowUpdateDialog()
      {
         UpdateButtonData data = GetUpdateButtonData();
         ShowWindow("Update", data.Caption + Environment.NewLine + data.Tooltip + Environment.NewLine + "Downloads are not available in this build.");
      }

      private void LaunchDialog(XElement dialog)
      {
         UIDispatcher.Dispatcher.Invoke((Action)(() => dialogLauncher.LaunchGenericDialogAPIWnd(
            new Size((int?)dialog.Attribute("width") ?? 300, (int?)dialog.Attribute("height") ?? 200),
            dialog.Attribute("x") == null ? null : (object)new Point((int)dialog.Attribute("x"), (int?)dialog.Attribute("y") ?? 0),
            (bool?)dialog.Attribute("frameless") ?? false).ShowContent((string)dialog.Attribute("text"))));
      }

      private static void ShowWindow(string title, string text)
      {
         UIDispatcher.Dispatcher.Invoke((Action)(() =>
         {
            Form window = new Form { Text = title, ClientSize = new Size(320, 120) };
            window.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill });
            window.Show();
         }));
      }
   }
}
