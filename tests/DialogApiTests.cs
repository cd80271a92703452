/*
 * Drives the tray's Dialog API by writing answers into a service file for this run, then checks
 * the menu, the tray icon, bubble and dialog actions, the polling schedule and stopping. Most
 * tests call Poll, which writes the answer, calls the private poll method directly and then waits
 * for the UI updates it queued. The polling tests instead wake the real background thread and
 * treat each new line in the report log beside the service file as one poll. The initializer is a
 * singleton shared by every test in the collection, so its counters, interval and menu contents
 * carry over from one test to the next.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BelsaTra.Utils;
using Dialog_API;
using ManagedConfig;
using ManagedInterfaces;
using RSLicenseManager;
using TormeraComponents.TormeraNetworking;
using Xunit;

namespace PrineVik.Tests
{
   /// <summary>The Dialog API polling against the service stand-in's answer file.</summary>
   [Collection("Tray")]
   public class DialogApiTests
   {
      /// <summary>
      /// Static, so all tests in this run share one folder under the temp directory; the GUID keeps
      /// separate runs from reading each other's answers.
      /// </summary>
      private static readonly string serviceFile = Path.Combine(Path.GetTempPath(), "PrineVikTests-" + Guid.NewGuid().ToString("N"), "DialogService.xml");
      /// <summary>
      /// Reports counts the lines in this log, so a rise in the count is how a test sees that a
      /// poll happened.
      /// </summary>
      private static readonly string reportLog = Path.Combine(Path.GetDirectoryName(serviceFile), "DialogService.report.log");
      private readonly TrayFixture tray;
      /// <summary>
      /// The shared singleton rather than a fresh instance, so callCounter, the interval and the
      /// setup flags persist across tests.
      /// </summary>
      private readonly DialogAPIDelayedInitializer initializer = DialogAPIDelayedInitializer.Instance;

      /// <summary>
      /// xUnit builds a new instance for each test, so the folder and the config key are set again
      /// each time; CreateDirectory does nothing if the folder already exists.
      /// </summary>
      public DialogApiTests(TrayFixture tray)
      {
         this.tray = tray;
         Directory.CreateDirectory(Path.GetDirectoryName(serviceFile));
         Config.Instance.SetValue("Update", "DialogServiceFile", serviceFile);
      }

      private void Answer(string body)
      {
         // Wraps the body in the root element; an empty body gives an answer with no items, which
         // clears whatever earlier polls added.
         File.WriteAllText(serviceFile, "<DialogService>" + body + "</DialogService>");
      }

      /// <summary>One poll as the background thread makes it, after the one-time setup the menu starts.</summary>
      private void Poll(string body)
      {
         Answer(body);
         // Called before every direct poll, so the setup has been started whichever test runs
         // first.
         initializer.CallDialogAPIIfItWasNotCalledYet();
         // Calls the private poll through reflection on the test thread, with the periodic reason,
         // instead of waiting for the background thread's schedule.
         typeof(DialogAPIDelayedInitializer).GetMethod("pollDialogAPI", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(initializer, new object[] { ciReason.ciReason_PeriodicPolling });
         // An empty call on the UI thread returns only after the menu and icon updates queued by
         // the poll have run, so the assertions that follow see them.
         tray.OnUi(() => 0);
      }

      private static int Reports()
      {
         // Zero while no poll has written the log.
         return File.Exists(reportLog) ? File.ReadAllLines(reportLog).Length : 0;
      }

      private T Private<T>(string name)
      {
         return Helpers.Field<T>(initializer, name);
      }

      private void SetPrivate(string name, object value)
      {
         // Lets a test move the singleton's poll counter or interval straight to the value it
         // needs.
         typeof(DialogAPIDelayedInitializer).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(initializer, value);
      }

      /// <summary>Forces a poll of the background thread and waits for its report.</summary>
      private void ForcePoll()
      {
         // Taken before signalling, so any later rise belongs to this forced poll.
         int before = Reports();
         // the first signal may only end the start-up delay
         for (int attempt = 0; attempt < 3 && Reports() == before; attempt++)
         {
            // At most three signals, each followed by up to 40 waits of 100 ms, so the helper
            // gives up after about 12 seconds with a failed assertion.
            Private<AutoResetEvent>("forcePollingEvent").Set();
            for (int i = 0; i < 40 && Reports() == before; i++)
               Thread.Sleep(100);
         }
         Assert.True(Reports() > before, "no forced poll");
      }

      [Fact]
      public void BuyNowItem_HiddenWhenNotAvailableOrTrial_EmptyCaptionFallsBackByLicence()
      {
         // Fetched once before polling; index 2 is this item only while no server items have been
         // inserted above it.
         ToolStripItem buyNow = tray.OnUi(() => tray.Menu.Items[2]);
         // NotAvailable and Trial both hide the item, whatever the caption.
         Poll("<BuyNow state='NotAvailable' caption='Offer' />");
         Assert.False(tray.OnUi(() => buyNow.Available));
         Poll("<BuyNow state='Trial' caption='Offer' />");
         Assert.False(tray.OnUi(() => buyNow.Available));

         // An empty caption makes the item show the local text "Buy now", while the tooltip still
         // comes from the answer.
         Poll("<BuyNow state='Upgrade' caption='' tooltip='Tip' />");
         Assert.True(tray.OnUi(() => buyNow.Available));
         Assert.Equal("Buy now", tray.OnUi(() => buyNow.Text));
         Assert.Equal("Tip", tray.OnUi(() => buyNow.ToolTipText));
         Poll("<BuyNow state='BuyNow' caption='Half price' />");
         Assert.Equal("Half price", tray.OnUi(() => buyNow.Text));
      }

      [Fact]
      public void UpdateItem_ShownOnlyForANewerVersion_WithTheLocalCaptionAsFallback()
      {
         ToolStripItem update = tray.OnUi(() => tray.Menu.Items[3]);
         // The test expects 0.9.0 to count as not newer than the running version and 2.0.0 to
         // count as newer.
         Poll("<Update version='0.9.0' caption='Old' />");
         Assert.False(tray.OnUi(() => update.Available));
         Poll("<Update version='2.0.0' caption='' />");
         Assert.True(tray.OnUi(() => update.Available));
         Assert.Equal("Update available", tray.OnUi(() => update.Text));
      }

      [Fact]
      public void ServerItems_InsertedAtTopInServiceOrder_BoldOnesBold_IconFollowsTheBoldCount()
      {
         // Both items are inserted at the top in the order of the answer, and a visible separator
         // at index 2 divides them from the tray's own items.
         Poll("<MenuItem text='First' bold='true' action='a' /><MenuItem text='Second' action='b' />");
         Assert.Equal(new[] { "First", "Second" }, tray.OnUi(() => new[] { tray.Menu.Items[0].Text, tray.Menu.Items[1].Text }));
         Assert.True(tray.OnUi(() => tray.Menu.Items[0].Font.Bold && !tray.Menu.Items[1].Font.Bold));
         Assert.True(tray.OnUi(() => tray.Menu.Items[2] is ToolStripSeparator && tray.Menu.Items[2].Available));
         // The icon width follows the number of bold server items: one bold item gives 20, four
         // give 48 and none give 16.
         Assert.Equal(20, tray.OnUi(() => Helpers.Field<Icon>(tray.Icon, "lastUsedAppIcon").Width));

         Poll("<MenuItem text='A' bold='true' /><MenuItem text='B' bold='true' /><MenuItem text='C' bold='true' /><MenuItem text='D' bold='true' />");
         Assert.Equal(48, tray.OnUi(() => Helpers.Field<Icon>(tray.Icon, "lastUsedAppIcon").Width));

         // An empty answer removes the server items, so the start item is back at index 1 and the
         // item at index 0 is hidden.
         Poll("");
         Assert.Equal("Start Tormera", tray.OnUi(() => tray.Menu.Items[1].Text));
         Assert.False(tray.OnUi(() => tray.Menu.Items[0].Available));
         Assert.Equal(16, tray.OnUi(() => Helpers.Field<Icon>(tray.Icon, "lastUsedAppIcon").Width));
      }

      [Fact]
      public void BubbleAndServerItemClicks_RunTheirActions_ABubbleOnlyOnce_DialogsOpenTheirWindow()
      {
         // A random target makes the logged link line unique, so lines from earlier runs do not
         // affect the count.
         string target = "http://localhost/" + Guid.NewGuid().ToString("N");
         string link = "Dialog API link: " + target;
         string dialogText = "Dialog " + Guid.NewGuid().ToString("N");
         // One answer carries a menu item and a bubble that share the action visit, a dialog, and
         // the Link action that logs its target.
         Poll("<MenuItem text='Visit' action='visit' />" +
            "<Bubble id='" + Guid.NewGuid() + "' caption='Hello' text='Click me' timeout='0' action='visit' source='bubble' />" +
            "<Dialog id='" + Guid.NewGuid() + "' width='200' height='80' text='" + dialogText + "' />" +
            "<Action uid='visit' do='Link' target='" + target + "' />");
         // The dialog window is already open once Poll returns, and its first control shows the
         // text from the answer.
         Assert.True(tray.OnUi(() => Application.OpenForms.OfType<TormeraGUI.GenericDialogAPIWnd>().Any(w => w.Controls[0].Text == dialogText)));

         MethodInfo balloonClicked = typeof(PrineVikIcon).GetMethod("notifyIcon_BalloonTipClicked", BindingFlags.NonPublic | BindingFlags.Instance);
         // The private balloon click handler is invoked twice, but the bubble's action runs only
         // once, so the link is logged a single time.
         tray.OnUi(() => balloonClicked.Invoke(tray.Icon, new object[] { null, EventArgs.Empty }));
         tray.OnUi(() => balloonClicked.Invoke(tray.Icon, new object[] { null, EventArgs.Empty }));
         Assert.Equal(1, Helpers.LogCount(link));

         // The menu item runs the same action again, which adds a second log line.
         tray.Click("Visit");
         Assert.Equal(2, Helpers.LogCount(link));
      }

      [Fact]
      public void Polling_BacksOffEveryFivePolls_StaysAfterThirty_SkipsOffline_LicenceChangeResets()
      {
         Answer("");
         initializer.CallDialogAPIIfItWasNotCalledYet();
         // Ensures the background thread is running and has polled at least once before its fields
         // are changed.
         ForcePoll();

         // With the counter at 4 the next poll is the fifth, which doubles 120000 ms to 240000.
         SetPrivate("callCounter", 4);
         SetPrivate("nextPollingInterval", 120000);
         ForcePoll();
         // the poll is counted after its report is written
         Helpers.WaitFor(() => Private<int>("nextPollingInterval") == 240000, "the interval to double");

         // Past 30 polls the interval stops changing: the counter goes from 30 to 31 and the
         // interval stays at 240000.
         SetPrivate("callCounter", 30);
         ForcePoll();
         Helpers.WaitFor(() => Private<int>("callCounter") == 31, "the poll to be counted");
         Assert.Equal(240000, Private<int>("nextPollingInterval"));

         // While offline, a signal makes no poll: after 2.5 seconds neither the report count nor
         // the counter has changed.
         InternetStatus.Instance.NoInternetAvailable = true;
         try
         {
            int before = Reports();
            Private<AutoResetEvent>("forcePollingEvent").Set();
            Thread.Sleep(2500);
            Assert.Equal(before, Reports());
            Assert.Equal(31, Private<int>("callCounter"));
         }
         finally
         {
            // Restored in finally so that a failed assertion does not leave later tests offline.
            InternetStatus.Instance.NoInternetAvailable = false;
         }

         int reports = Reports();
         // A licence change polls with its own reason, which the last report line names, and
         // resets the interval to 120000 ms.
         initializer.OnTormeraLicenseChanged();
         Helpers.WaitFor(() => Reports() > reports, "the licence-change poll", 6000);
         Assert.Contains("ciReason_LicenseChange", File.ReadAllLines(reportLog).Last());
         Assert.Equal(120000, Private<int>("nextPollingInterval"));
      }

      [Fact]
      public void Stop_OnTheUiThreadWhileALicenceChangeRunsTheSetup_LetsTheSetupFinishAndEnds()
      {
         // A separate instance, so stopping it leaves the shared singleton running.
         DialogAPIDelayedInitializer other = new DialogAPIDelayedInitializer();
         // gate keeps the queued UI-thread work blocked until the setup has begun; stopped is set
         // once Uninitialize has returned there.
         ManualResetEvent gate = new ManualResetEvent(false);
         ManualResetEvent stopped = new ManualResetEvent(false);
         // the UI thread is busy until the setup has begun, then the tray closes there
         UIDispatcher.BeginInvoke(() => { gate.WaitOne(); other.Uninitialize(); stopped.Set(); });
         other.Initialize(Program.mainForm);
         other.OnTormeraLicenseChanged();
         // Releasing the gate only after this point makes Uninitialize run on the UI thread while
         // the setup may still be in progress.
         Helpers.WaitFor(() => Helpers.Field<bool>(other, "wasDialogAPICalled"), "the setup to begin");
         gate.Set();
         try
         {
            // Within 15 seconds Uninitialize must have returned and the setup must have finished,
            // even though both needed the UI thread.
            Assert.True(stopped.WaitOne(15000), "closing waited for the setup, and the setup for the UI thread");
            Assert.True(Helpers.Field<bool>(other, "dialogAPIInitialized"));
         }
         finally
         {
            // If the wait timed out, the thread is aborted so it does not keep running into later
            // tests.
            if (!stopped.WaitOne(0))
               Helpers.Field<Thread>(other, "backgroundThread").Abort();
         }
      }

      [Fact]
      public void ViewActionAndLicenceChange_StoreTheView_ResetTabs_StartTormera()
      {
         try
         {
            // Set to Custom first so that the reset to Default can be seen.
            Config.Instance.SetValue("VisibleTabs", "Tabs", "Custom");
            Poll("<MenuItem text='Radio view' action='view' /><Action uid='view' do='View' target='3' />");
            // The click stores view 3, resets the visible tabs to Default and starts Tormera.
            tray.Click("Radio view");
            Assert.Equal(3, CommonConfig.Instance.AudialsView);
            Assert.Equal("Default", Config.Instance.GetValue("VisibleTabs", "Tabs"));
            Helpers.WaitFor(PrineVikUtils.IsTormeraRunning, "Tormera to start");
            Helpers.WaitFor(() => AudialsAppState.Instance.AudialsRunningState == AudialsAppState.AppState.AppState_Ready, "startup");
            // Tormera is killed once it is ready, so the licence change below has to start it
            // again.
            Helpers.Kill(PrineVikUtils.GetTormeraProcess());
            Helpers.WaitFor(() => !PrineVikUtils.IsTormeraRunning(), "Tormera to end");

            // as the licence manager raises it after a licence was registered
            Config.Instance.SetValue("VisibleTabs", "Tabs", "Custom");
            // Cleared so the ShowLoginDialog action can be seen setting it back to 1.
            Config.Instance.SetValue("Common", "ShowLoginDialogOnAppStart", 0);
            // The event is raised directly through the delegate field of the inner manager, which
            // is reached through two private fields.
            RSManagedLicenseManager inner = Helpers.Field<RSManagedLicenseManager>(Private<PrineVikLicenseManager>("licenseManager"), "licenseManager");
            EventHandler<LicenseChangedEventArgs> licenseChanged = Helpers.Field<EventHandler<LicenseChangedEventArgs>>(inner, "LicenseChanged");
            licenseChanged(inner, new LicenseChangedEventArgs { Action = EnumActionAfterLicenseOk.ShowLoginDialog });
            Assert.Equal("1", Config.Instance.GetValue("Common", "ShowLoginDialogOnAppStart").ToString());
            Assert.Equal("Default", Config.Instance.GetValue("VisibleTabs", "Tabs"));
            Assert.Equal(3, CommonConfig.Instance.AudialsView);
            Helpers.WaitFor(PrineVikUtils.IsTormeraRunning, "Tormera to start again");
         }
         finally
         {
            // Waits for the second start to become ready before killing it, then for NotRunning,
            // so the next test begins with Tormera stopped.
            Helpers.WaitFor(() => AudialsAppState.Instance.AudialsRunningState == AudialsAppState.AppState.AppState_Ready, "startup");
            Helpers.Kill(PrineVikUtils.GetTormeraProcess());
            Helpers.WaitFor(() => AudialsAppState.Instance.AudialsRunningState == AudialsAppState.AppState.AppState_NotRunning, "NotRunning");
         }
      }
   }
}
