/*
 * Checks which account the notifier session logs in with: the configured username and password, or
 * the shared anonymous account once the password is empty.
 */
using ManagedConfig;
using TormeraComponents.TormeraSessions;
using Xunit;

namespace PrineVik.Tests
{
   [Collection("Tray")]
   public class LicenceAndLoginTests
   {
      /// <summary>
      /// The fixture is not used, but requesting it means the config keys are registered and the
      /// logger started before the test runs.
      /// </summary>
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

            // With an empty password the same login object switches to the anonymous account
            // instance, whose username comes from the common config.
            Config.Instance.SetValue("Common", "LoginPassword", "");
            Assert.True(login.createNewNotifierSession());
            Assert.Same(login.getAnonymousAccount(), ((ITormeraLoginAccountProvider)login).getCurrentAccount());
            Assert.Equal(common.getAnonymousLoginUsername(), login.getAnonymousAccount().Username);
         }
         finally
         {
            // Only the username is reset here; the password was already emptied above.
            Config.Instance.SetValue("Common", "LoginUsername", "");
         }
      }
   }
}
