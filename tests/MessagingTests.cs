using System;
using System.Runtime.InteropServices;
using BelsaTra.Utils;
using Xunit;

namespace PrineVik.Tests
{
   /// <summary>The tray and the main application stand-in (a second process) talking by WM_COPYDATA.</summary>
   [Collection("Tray")]
   public class MessagingTests
   {
      private readonly TrayFixture tray;

      public MessagingTests(TrayFixture tray)
      {
         this.tray = tray;
      }

      /// <summary>
      /// Read from the test thread and polled through WaitFor.
      /// </summary>
      private static AudialsAppState.AppState State
      {
         get { return AudialsAppState.Instance.AudialsRunningState; }
      }

      [Fact]
      public void StartItem_StartsTormeraBesidePrineVik_AndTurnsToShow()
      {
         // While Tormera is not running, index 1 is the start item; once Tormera reports ready,
         // the same item is renamed Show Tormera.
         tray.Click("Start Tormera");
         try
         {
            Helpers.WaitFor(() => State == AudialsAppState.AppState.AppState_Ready, "the started Tormera to report startup");
            Assert.True(PrineVikUtils.IsTormeraRunning());
            Assert.Equal("Show Tormera", tray.OnUi(() => tray.Menu.Items[1].Text));
         }
         finally
         {
            // Killed in finally and waited on, so the next test starts with Tormera not running.
            Helpers.Kill(PrineVikUtils.GetTormeraProcess());
            Helpers.WaitFor(() => State == AudialsAppState.AppState.AppState_NotRunning, "Tormera's exit");
         }
      }

      [Fact]
      public void MenuCommands_ArriveWithTheirValues_AndTormerasExitIsNoticed()
      {
         using (TormeraProcess tormera = new TormeraProcess())
         {
            Helpers.WaitFor(() => State == AudialsAppState.AppState.AppState_Ready, "startup");
            // Enables the player and stop-all items first, because PerformClick on a disabled item
            // raises no click.
            tormera.Send("WM_PLAYER_FUNCTION_AVAILABLE 1 1 1 1 1 0");
            tormera.Send("WM_STOP_ALL_AVAILABLE 1");
            Helpers.WaitFor(() => tray.Item("Previous").Enabled && tray.Item("Stop all").Enabled, "the items to be enabled");

            tray.Click("Show Tormera");
            tormera.Expect("WM_SHOW_AUDIALS cbData=0");
            tray.Click("Play");
            tormera.Expect("WM_PLAYER_COMMAND cbData=0 PlayerCommand_Play");
            tray.Click("Next");
            tormera.Expect("WM_PLAYER_COMMAND cbData=3 PlayerCommand_Next");
            tray.Click("Stop all");
            tormera.Expect("WM_STOP_ALL cbData=0");
            // The item toggles, so the expected command depends on whether it was checked before
            // the click.
            bool toTray = !tray.Item("Minimize to tray").Checked;
            tray.Click("Minimize to tray");
            tormera.Expect(toTray ? "WM_CHANGE_MINIMIZE_BEHAVIOR cbData=1 MinimizeBehavior_MinimizeInTray" : "WM_CHANGE_MINIMIZE_BEHAVIOR cbData=0 MinimizeBehavior_MinimizeInTaskBar");
            tray.Click("Minimize Tormera");
            tormera.Expect("WM_MINIMIZE_AUDIALS cbData=0");

            tray.Click("Close Tormera");
            tormera.Expect("WM_SHUTDOWN_AUDIALS cbData=0");
            Assert.True(tormera.Process.WaitForExit(10000));
            Helpers.WaitFor(() => State == AudialsAppState.AppState.AppState_NotRunning, "NotRunning");
            Assert.Equal(IntPtr.Zero, Helpers.Field<IntPtr>(AudialsMainWindow.Instance, "handle"));
            Helpers.WaitFor(() => !tray.Item("Play").Enabled && !tray.Item("Previous").Enabled, "player items to grey out");
         }
      }

      [Fact]
      public void MessagesFromTormera_DriveAppStateAndPlayerItems_UnknownIdsStayUnhandled()
      {
         using (TormeraProcess tormera = new TormeraProcess())
         {
            Helpers.WaitFor(() => State == AudialsAppState.AppState.AppState_Ready, "startup");

            tormera.Send("WM_PLAYER_FUNCTION_AVAILABLE 1 0 1 0 0 1");
            // Items[7] is the pause item, which reads Resume while playback is paused.
            Helpers.WaitFor(() => tray.OnUi(() => tray.Menu.Items[7].Text) == "Resume", "Pause to read Resume");
            Assert.True(tray.Item("Play").Enabled && tray.Item("Resume").Enabled);
            Assert.False(tray.Item("Stop").Enabled || tray.Item("Next").Enabled || tray.Item("Previous").Enabled);

            // five bytes are too few: the state stays as it was
            IntPtr shortBuffer = Marshal.AllocHGlobal(5);
            Marshal.Copy(new byte[5], 0, shortBuffer, 5);
            // Called directly with cbData 5; the dispatcher reports the message as handled, yet
            // the state below keeps the values from the earlier message.
            Assert.True(new AudialsAppCommandDispatcher().DispatchCommand(User32.RegisterWindowMessage("WM_PLAYER_FUNCTION_AVAILABLE"), 5, shortBuffer));
            Marshal.FreeHGlobal(shortBuffer);
            Assert.True(PrineVikMenuDataModel.Instance.PlayerState.PlayEnabled && PrineVikMenuDataModel.Instance.PlayerState.IsPaused);

            tormera.Send("WM_SOMETHING_ELSE");
            tormera.Expect("Result=0");

            // Shutting down sets InShutdown and disables the start item and the player items.
            tormera.Send("WM_SHUTTING_DOWN");
            Helpers.WaitFor(() => State == AudialsAppState.AppState.AppState_InShutdown, "InShutdown");
            Assert.False(tray.OnUi(() => tray.Menu.Items[1].Enabled));
            Assert.False(tray.Item("Play").Enabled);
         }
         Helpers.WaitFor(() => State == AudialsAppState.AppState.AppState_NotRunning, "NotRunning");
      }
   }
}
