/*
 * Tests the tray menu through a shared fixture that clicks items by their text and reads menu
 * properties on the UI thread. The tests set the registry or the app state singleton, then check
 * that the menu items and data model match.
 */
using System;
using Xunit;

namespace PrineVik.Tests
{
   /// <summary>The tray menu and its data model, built as Main builds them.</summary>
   [Collection("Tray")]
   public class TrayMenuTests
   {
      private readonly TrayFixture tray;

      public TrayMenuTests(TrayFixture tray)
      {
         this.tray = tray;
      }

      [Fact]
      public void AutoStartItem_WritesAndRemovesRunEntry_AndFollowsTheRegistry()
      {
         // Starting from a known off state means the first click below turns auto-start on.
         PrineVikUtils.DisableAutoStart();
         Helpers.WaitFor(() => !tray.Item("Start tray at logon").Checked, "the check mark to clear");

         // Each click toggles, so the run entry appears and then disappears.
         tray.Click("Start tray at logon");
         Assert.NotNull(PrineVikUtils.GetAutoStartValue());
         tray.Click("Start tray at logon");
         Assert.Null(PrineVikUtils.GetAutoStartValue());

         // changed elsewhere, e.g. by PrineVik.exe /initialize
         PrineVikUtils.EnableAutoStart();
         Helpers.WaitFor(() => tray.Item("Start tray at logon").Checked, "the check mark to follow the registry");
         PrineVikUtils.DisableAutoStart();
      }

      [Fact]
      public void StartShowCaptionAndAppItems_FollowTheAppState()
      {
         PrineVikMenuDataModel model = PrineVikMenuDataModel.Instance;
         try
         {
            AudialsAppState.Instance.AudialsRunningState = AudialsAppState.AppState.AppState_NotRunning;
            // Item 1 is read by index because its text changes with the state.
            Assert.Equal("Start Tormera", tray.OnUi(() => tray.Menu.Items[1].Text));
            Assert.True(model.StartOrShowAvailable);
            Assert.False(model.MinimizeAvailable || model.CloseAvailable || model.MinimizeBehaviorAvailable);

            AudialsAppState.Instance.AudialsRunningState = AudialsAppState.AppState.AppState_InStartup;
            Assert.Equal("Show Tormera", model.StartOrShowCaption);
            Assert.False(tray.OnUi(() => tray.Menu.Items[1].Enabled));
            Assert.False(tray.Item("Close Tormera").Enabled);

            AudialsAppState.Instance.AudialsRunningState = AudialsAppState.AppState.AppState_Ready;
            Assert.True(tray.OnUi(() => tray.Menu.Items[1].Enabled));
            Assert.True(tray.Item("Minimize Tormera").Enabled && tray.Item("Close Tormera").Enabled && tray.Item("Minimize to tray").Enabled);
         }
         finally
         {
            // Resets the shared singleton so later tests in the collection start from not running.
            AudialsAppState.Instance.AudialsRunningState = AudialsAppState.AppState.AppState_NotRunning;
         }
      }
   }
}
