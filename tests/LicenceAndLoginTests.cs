using System;
using ManagedConfig;
using ManagedInterfaces;
using RSLicenseManager;
using TormeraComponents.TormeraSessions;
using Xunit;

namespace PrineVik.Tests
{
   [Collection("Tray")]
   public class LicenceAndLoginTests
   {
      public LicenceAndLoginTests(TrayFixture tray)
      {
      }

      [Fact]
      public void NotifierSession_UsesTheConfiguredLogin_FallsBackToTheAnonymousAccountOnce()
      {
         CommonConfig common = CommonConfig.Instance;
         try
         {
            Config.Instance.SetValue("Common", "LoginUsername", "listener");
            Config.Instance.SetValue("Common", "LoginPassword", "secret");
            PrineVikLogin login = new PrineVikLogin(PrineVikConfig.Instance.getTormeraConfig());
            Assert.True(login.createNewNotifierSession());
            Assert.Equal("listener", ((ITormeraLoginAccountProvider)login).getCurrentAccount().Username);

            Config.Instance.SetValue("Common", "LoginPassword", "");
            Assert.True(login.createNewNotifierSession());
            Assert.Same(login.getAnonymousAccount(), ((ITormeraLoginAccountProvider)login).getCurrentAccount());
            Assert.Same(login.getAnonymousAccount(), TormeraSession.Instance.CurrentAccount);
            Assert.Equal(common.getAnonymousLoginUsername(), login.getAnonymousAccount().Username);
            Assert.Equal(TormeraLoginAccount.getHashForUUID(common.getAnonymousLoginUsername()), login.getAnonymousAccount().Password);
         }
         finally
         {
            Config.Instance.SetValue("Common", "LoginUsername", "");
         }
      }

      [Fact]
      public void LicenceManager_ChangeViewAndLicenceChange_StoreTheView_ResetTabs_StartTormera()
      {
         PrineVikLicenseManager licenseManager = new PrineVikLicenseManager(PrineVikConfig.Instance.getTormeraConfig());
         Assert.True(licenseManager.IsDemoLicense());
         Assert.Equal(LicenseError.LicenseError_InvalidKey, licenseManager.CheckLicense("ANY-KEY-AT-ALL"));
         try
         {
            Config.Instance.SetValue("VisibleTabs", "Tabs", "Custom");
            licenseManager.ChangeView(3);
            Assert.Equal(3, CommonConfig.Instance.AudialsView);
            Assert.Equal("Default", Config.Instance.GetValue("VisibleTabs", "Tabs"));
            Helpers.WaitFor(PrineVikUtils.IsTormeraRunning, "Tormera to start");
            Helpers.WaitFor(() => AudialsAppState.Instance.AudialsRunningState == AudialsAppState.AppState.AppState_Ready, "startup");
            Helpers.Kill(PrineVikUtils.GetTormeraProcess());
            Helpers.WaitFor(() => !PrineVikUtils.IsTormeraRunning(), "Tormera to end");

            // as the licence manager raises it after a licence was registered
            Config.Instance.SetValue("VisibleTabs", "Tabs", "Custom");
            Config.Instance.SetValue("Common", "ShowLoginDialogOnAppStart", 0);
            RSManagedLicenseManager inner = Helpers.Field<RSManagedLicenseManager>(licenseManager, "licenseManager");
            EventHandler<LicenseChangedEventArgs> licenseChanged = Helpers.Field<EventHandler<LicenseChangedEventArgs>>(inner, "LicenseChanged");
            licenseChanged(inner, new LicenseChangedEventArgs { Action = EnumActionAfterLicenseOk.ShowLoginDialog });
            Assert.Equal("1", Config.Instance.GetValue("Common", "ShowLoginDialogOnAppStart").ToString());
            Assert.Equal("Default", Config.Instance.GetValue("VisibleTabs", "Tabs"));
            Assert.Equal(3, CommonConfig.Instance.AudialsView);
            Helpers.WaitFor(PrineVikUtils.IsTormeraRunning, "Tormera to start again");
         }
         finally
         {
            Helpers.WaitFor(() => AudialsAppState.Instance.AudialsRunningState == AudialsAppState.AppState.AppState_Ready, "startup");
            Helpers.Kill(PrineVikUtils.GetTormeraProcess());
            Helpers.WaitFor(() => AudialsAppState.Instance.AudialsRunningState == AudialsAppState.AppState.AppState_NotRunning, "NotRunning");
         }
      }
   }
}
