using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BelsaTra.Utils;
using Xunit;

namespace PrineVik.Tests
{
   /// <summary>Starting the programs as processes, waiting, and finding windows.</summary>
   public static class Helpers
   {
      /// <summary>
      /// The folder that holds the test binaries and PrineVik.exe, found from the assembly that
      /// defines PrineVikForm.
      /// </summary>
      public static readonly string BinDir = Path.GetDirectoryName(typeof(PrineVikForm).Assembly.Location);

      public static string LogFile
      {
         get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelsaTra", "Logs", "PrineVik.log"); }
      }

      public static Process Start(string exe, params string[] args)
      {
         // a path relative to another folder than PrineVik's, as typed in a shell there
         ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Path.GetFileName(BinDir), exe) + "\" " + string.Join(" ", args));
         // Standard input and output are redirected so TormeraProcess can send lines and read
         // output, which requires shell execute to be off.
         info.UseShellExecute = false;
         info.RedirectStandardInput = true;
         info.RedirectStandardOutput = true;
         // Lets Mono map Windows-style paths, with backslashes or a different letter case, onto
         // the files on disk.
         info.EnvironmentVariables["MONO_IOMAP"] = "all";
         // The relative program path starts from this parent folder; the arguments are joined with
         // spaces and not quoted, so none may contain a space.
         info.WorkingDirectory = Path.GetDirectoryName(BinDir);
         return Process.Start(info);
      }

      /// <summary>
      /// Checks the condition every 100 ms and fails the test with the given description once the
      /// timeout, 15 s by default, has passed; a condition that is already true returns at once.
      /// </summary>
      public static void WaitFor(Func<bool> condition, string what, int timeout = 15000)
      {
         Stopwatch watch = Stopwatch.StartNew();
         while (!condition())
         {
            Assert.True(watch.ElapsedMilliseconds < timeout, "timed out waiting for " + what);
            Thread.Sleep(100);
         }
      }

      public static IntPtr FindWindow(string title, int pid)
      {
         IntPtr found = IntPtr.Zero;
         // Goes through the top-level windows; the callback returns true to continue and false to
         // stop once a match has been stored through lParam.
         User32.EnumWindows((IntPtr hWnd, ref IntPtr lParam) =>
         {
            // One extra character for the terminating null that GetWindowText writes.
            StringBuilder text = new StringBuilder(User32.GetWindowTextLength(hWnd) + 1);
            User32.GetWindowText(hWnd, text, text.Capacity);
            uint windowPid = 0;
            User32.GetWindowThreadProcessId(hWnd, ref windowPid);
            if (text.ToString() != title || windowPid != pid)
               return true;
            lParam = hWnd;
            return false;
         }, ref found);
         // Zero when no window matched.
         return found;
      }

      /// <summary>Sends a registered command as the main application does, with cbData as its value.</summary>
      public static long SendCommand(IntPtr window, string name, int cbData = 0)
      {
         // Only dwData, holding the registered message id, and cbData, holding the value, are set;
         // no data pointer is passed.
         Win32Structures.COPYDATASTRUCT cds = new Win32Structures.COPYDATASTRUCT();
         cds.dwData = new IntPtr(User32.RegisterWindowMessage(name));
         cds.cbData = cbData;
         // Copied into unmanaged memory because WM_COPYDATA carries a pointer to it in lParam; it
         // can be freed right after SendMessage, which returns only once the window has handled
         // the message.
         IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(cds));
         Marshal.StructureToPtr(cds, buffer, false);
         // 0x004A is WM_COPYDATA; the window's return value is passed back, for example 1 for a
         // handled close command.
         long result = User32.SendMessage(window, 0x004A, IntPtr.Zero, buffer).ToInt64();
         Marshal.FreeHGlobal(buffer);
         return result;
      }

      public static int LogCount(string line)
      {
         // EndsWith ignores any prefix written before each message; a missing log counts as zero.
         return File.Exists(LogFile) ? File.ReadAllLines(LogFile).Count(l => l.EndsWith(line)) : 0;
      }

      public static void Kill(Process process)
      {
         if (process != null && !process.HasExited)
            process.Kill();
      }

      public static T Field<T>(object target, string name)
      {
         // Searches the object's runtime type, so private fields declared in a base class are not
         // found.
         return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
      }
   }

   /// <summary>The main application stand-in as a second process, its output collected.</summary>
   public sealed class TormeraProcess : IDisposable
   {
      /// <summary>
      /// Filled from the output-reading thread and read by Expect, so both lock it.
      /// </summary>
      private readonly List<string> lines = new List<string>();

      public TormeraProcess()
      {
         Process = Helpers.Start("Tormera.exe");
         // Null data marks the end of the output and is skipped.
         Process.OutputDataReceived += (sender, e) => { lock (lines) { if (e.Data != null) lines.Add(e.Data); } };
         Process.BeginOutputReadLine();
      }

      public Process Process { get; private set; }

      public void Send(string line)
      {
         Process.StandardInput.WriteLine(line);
      }

      public void Expect(string line)
      {
         // Matches a whole line anywhere in the collected output, including lines printed before
         // this call.
         Helpers.WaitFor(() => { lock (lines) return lines.Contains(line); }, "Tormera to print " + line);
      }

      public void Dispose()
      {
         Helpers.Kill(Process);
         Process.WaitForExit();
      }
   }

   /// <summary>
   /// The tray as Main builds it (icon, menu, hidden form) on a UI thread of the test process.
   /// </summary>
   public class TrayFixture : IDisposable
   {
      private readonly Thread uiThread;

      public TrayFixture()
      {
         // Registers the config keys through Program's private method before anything reads the
         // config.
         typeof(Program).GetMethod("RegisterConfigKeys", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
         PrineVikLogger.InitLogger("PrineVik.xml");
         ManualResetEvent ready = new ManualResetEvent(false);
         // The tray objects are created on the same thread that runs their message loop, since
         // WinForms controls must be used from the thread that created them.
         uiThread = new Thread(() =>
         {
            Icon = new PrineVikIcon();
            Icon.Display();
            Program.mainForm = new PrineVikForm();
            Program.mainForm.SetNotifierIcon(Icon);
            Program.mainForm.Load += (sender, e) => ready.Set();
            Application.Run(Program.mainForm);
         });
         // STA, as WinForms needs; as a background thread it does not keep the test run alive if
         // Dispose is never reached.
         uiThread.SetApartmentState(ApartmentState.STA);
         uiThread.IsBackground = true;
         uiThread.Start();
         // the first WinForms start on a new machine can take long
         if (!ready.WaitOne(TimeSpan.FromMinutes(5)))
            throw new TimeoutException("the tray's form was not loaded within 5 minutes");
         // Read only after Load has fired, by which point Icon has been assigned on the UI thread.
         Menu = Helpers.Field<NotifyIcon>(Icon, "notifyIcon").ContextMenuStrip;
      }

      public PrineVikIcon Icon { get; private set; }
      public ContextMenuStrip Menu { get; private set; }

      public ToolStripMenuItem Item(string text)
      {
         // Separators are skipped by OfType, and First throws if no item has exactly this text.
         return OnUi(() => Menu.Items.OfType<ToolStripMenuItem>().First(item => item.Text == text));
      }

      /// <summary>Runs on the UI thread after the updates queued before it.</summary>
      public T OnUi<T>(Func<T> func)
      {
         T result = default(T);
         // Invoke blocks until the delegate has run on the UI thread, and the result is passed out
         // through the closure.
         UIDispatcher.Dispatcher.Invoke((Action)(() => result = func()));
         return result;
      }

      public void Click(string text)
      {
         ToolStripMenuItem item = Item(text);
         // Runs on the UI thread; like a user click, it does nothing if the item is disabled.
         OnUi(() => { item.PerformClick(); return 0; });
      }

      /// <summary>Closing the form stops the Dialog API thread, as when the tray exits.</summary>
      public void Dispose()
      {
         // Closing the main form ends Application.Run on the UI thread; Join waits up to 10 s for
         // that.
         OnUi(() => { Program.mainForm.Close(); return 0; });
         uiThread.Join(10000);
      }
   }

   /// <summary>
   /// All classes marked Tray share one TrayFixture, and xUnit runs their tests one at a time,
   /// which the shared singletons and menu require.
   /// </summary>
   [CollectionDefinition("Tray")]
   public class TrayCollection : ICollectionFixture<TrayFixture>
   {
   }
}
