/*
 * Starts PrineVik.exe as separate processes and checks what can be seen from outside: the shared
 * log file, the autostart value in the registry Run key, the program's form window and its exit.
 * Log counts are taken before each start and compared afterwards, because the log also holds lines
 * from all earlier runs. These tests are not in the Tray collection, so the one that sets config
 * values registers the config keys in this process itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using ManagedConfig;
using Xunit;

namespace PrineVik.Tests
{
   /// <summary>PrineVik.exe started as a user starts it.</summary>
   public class ProgramStartTests
   {
      /// <summary>
      /// Counted by lines that end with it, so each logged start shows up as one more such line.
      /// </summary>
      private const string STARTING = "PrineVik starting...";
      /// <summary>
      /// The autostart value expected after a start: the full path of the executable in quotes.
      /// </summary>
      private static readonly string quotedExe = "\"" + Path.Combine(Helpers.BinDir, "PrineVik.exe") + "\"";

      [Fact]
      public void Start_LogsRepointsAutoStartShowsFormAndAnnouncesReady_CloseTrayEndsIt()
      {
         PrineVikUtils.EnableAutoStart();
         // Writes a stale path first, so the test can show that a start writes the current path
         // back.
         using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            key.SetValue("PrineVik", "\"/old/place/PrineVik.exe\"");
         int started = Helpers.LogCount(STARTING);
         int ready = Helpers.LogCount("Sending WM_PRINEVIK_READY message to Audials");
         Process prineVik = Helpers.Start("PrineVik.exe");
         try
         {
            IntPtr window = IntPtr.Zero;
            // Matches the window title together with the new process id, so another instance's
            // window does not count.
            Helpers.WaitFor(() => (window = Helpers.FindWindow("PrineVikForm1", prineVik.Id)) != IntPtr.Zero, "PrineVik's form");
            Helpers.WaitFor(() => Helpers.LogCount("Sending WM_PRINEVIK_READY message to Audials") == ready + 1, "ready");
            Assert.Equal(started + 1, Helpers.LogCount(STARTING));
            Assert.Equal(quotedExe, PrineVikUtils.GetAutoStartValue());

            // The close command must be answered with 1 and must end the process within 10
            // seconds.
            Assert.Equal(1, Helpers.SendCommand(window, "WM_CLOSE_AUDIALS_TRAY"));
            Assert.True(prineVik.WaitForExit(10000));
         }
         finally
         {
            // Kill ignores a process that has already exited; autostart is removed so it stays off
            // for other tests.
            Helpers.Kill(prineVik);
            PrineVikUtils.DisableAutoStart();
         }
      }

      [Fact]
      public void SecondStart_ExitsAtOnceBeforeLogging()
      {
         Process first = Helpers.Start("PrineVik.exe");
         try
         {
            Helpers.WaitFor(() => Helpers.FindWindow("PrineVikForm1", first.Id) != IntPtr.Zero, "the first PrineVik");
            int started = Helpers.LogCount(STARTING);
            Process second = Helpers.Start("PrineVik.exe");
            // The second instance must exit within 10 seconds without writing its start line, and
            // the first must keep running.
            Assert.True(second.WaitForExit(10000));
            Assert.Equal(started, Helpers.LogCount(STARTING));
            Assert.False(first.HasExited);
         }
         finally
         {
            Helpers.Kill(first);
         }
      }

      [Fact]
      public void InitializeAndRestore_SetAndRemoveAutoStart_AndExitWithoutTray()
      {
         int started = Helpers.LogCount(STARTING);
         // /initialize writes the autostart value and /restore removes it; neither shows the tray
         // nor writes the start line.
         Process initialize = Helpers.Start("PrineVik.exe", "/initialize");
         Assert.True(initialize.WaitForExit(15000));
         Assert.Equal(quotedExe, PrineVikUtils.GetAutoStartValue());

         Process restore = Helpers.Start("PrineVik.exe", "/restore");
         Assert.True(restore.WaitForExit(15000));
         Assert.Null(PrineVikUtils.GetAutoStartValue());
         Assert.Equal(started, Helpers.LogCount(STARTING));
      }

      [Fact]
      public void MessagingTestToolMode_InitialisesAtOnce_AndPollsTwiceOnEachPollFlagChange()
      {
         string serviceFile = Path.Combine(Path.GetTempPath(), "PrineVikTests-" + Guid.NewGuid().ToString("N"), "DialogService.xml");
         string reportLog = Path.Combine(Path.GetDirectoryName(serviceFile), "DialogService.report.log");
         Directory.CreateDirectory(Path.GetDirectoryName(serviceFile));
         Func<int> reports = () => File.Exists(reportLog) ? File.ReadAllLines(reportLog).Length : 0;
         // Registers the config keys in this process, since no tray fixture does it for this
         // class, so the values below can be set.
         typeof(Program).GetMethod("RegisterConfigKeys", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
         Config.Instance.SetValue("Update", "DialogServiceFile", serviceFile);
         // Set before the start so that the new process reads them.
         Config.Instance.SetValue("Common", "MessagingTestToolMode", 1);
         Process prineVik = Helpers.Start("PrineVik.exe");
         try
         {
            // In this mode the first poll happens right away rather than after a start-up delay.
            Helpers.WaitFor(() => reports() == 1, "the start-up poll at once");
            // Writing a new value to the flag is what triggers the two polls.
            Config.Instance.SetValue("Common", "MessagingTestTool_PollNotifierFlag", Environment.TickCount);
            Helpers.WaitFor(() => reports() == 3, "two polls after the flag changed");
            // The two polls after the change carry the notifier start-up reason and then the
            // periodic one.
            Assert.Contains("ciReason_NotifierStartup", File.ReadAllLines(reportLog)[1]);
            Assert.Contains("ciReason_PeriodicPolling", File.ReadAllLines(reportLog)[2]);
         }
         finally
         {
            Helpers.Kill(prineVik);
            Config.Instance.SetValue("Common", "MessagingTestToolMode", 0);
         }
      }

      [Fact]
      public void InitLogger_ReadsLogConfigBesideTheProgram_RejectsMissingAndReadOnlyFiles()
      {
         // The LogConfig folder sits in the parent of the bin folder.
         string logConfig = Path.Combine(Helpers.BinDir, "..", "LogConfig");
         // InitLogger takes a file name inside that folder and returns true for the shipped file
         // and false for a missing one.
         Assert.True(PrineVikLogger.InitLogger("PrineVik.xml"));
         Assert.False(PrineVikLogger.InitLogger("Missing.xml"));

         string readOnly = Path.Combine(logConfig, "ReadOnly.xml");
         File.Copy(Path.Combine(logConfig, "PrineVik.xml"), readOnly, true);
         // A read-only copy of the valid file must be rejected as well.
         File.SetAttributes(readOnly, FileAttributes.ReadOnly);
         try
         {
            Assert.False(PrineVikLogger.InitLogger("ReadOnly.xml"));
         }
         finally
         {
            // The read-only attribute is cleared first so that the copy can be deleted.
            File.SetAttributes(readOnly, FileAttributes.Normal);
            File.Delete(readOnly);
         }
      }
   }
}
