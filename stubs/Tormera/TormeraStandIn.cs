// Stand-in for the main application (Tormera.exe), which can't be had. It only talks to
// PrineVik: a window titled MainWndStatus.AppNameForGui receives PrineVik's WM_COPYDATA commands
// and prints each one; at start it announces startup to PrineVik's window, on
// WM_SHUTDOWN_AUDIALS it announces shutdown and exits. Each line typed on standard input sends
// PrineVik one message: its registered name, then either one number (carried in cbData, no
// payload) or several bytes (the payload), e.g. "WM_PLAYER_FUNCTION_AVAILABLE 1 0 1 0 0 1".
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BelsaTra.Utils;

namespace TormeraStandIn
{
   public class MainWindow : Form
   {
      private const int WM_COPYDATA = 0x004A;

      private static readonly string[] commandNames =
      {
         "WM_PRINEVIK_READY", "WM_SHOW_AUDIALS", "WM_SHOW_BUY_NOW_DIALOG", "WM_SHOW_UPDATE_DIALOG", "WM_PLAYER_COMMAND",
         "WM_STOP_ALL", "WM_CHANGE_MINIMIZE_BEHAVIOR", "WM_MINIMIZE_AUDIALS", "WM_SHUTDOWN_AUDIALS",
      };

      public MainWindow()
      {
         Text = MainWndStatus.Instance.AppNameForGui;
      }

      [STAThread]
      public static void Main()
      {
         MainWindow window = new MainWindow();
         Thread input = new Thread(() =>
         {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
               if (line.Trim().Length > 0)
                  Console.WriteLine("Result=" + window.SendToPrineVik(line));
            }
         });
         input.IsBackground = true;
         input.Start();
         Application.Run(window);
      }

      protected override void OnShown(EventArgs e)
      {
         base.OnShown(e);
         SendToPrineVik("WM_INITIATING_STARTUP");
         SendToPrineVik("WM_STARTUP_COMPLETE");
      }

      protected override void WndProc(ref Message message)
      {
         if (message.Msg == WM_COPYDATA)
         {
            Win32Structures.COPYDATASTRUCT cds = (Win32Structures.COPYDATASTRUCT)Marshal.PtrToStructure(message.LParam, typeof(Win32Structures.COPYDATASTRUCT));
            string name = commandNames.FirstOrDefault(n => User32.RegisterWindowMessage(n) == (uint)cds.dwData.ToInt64()) ?? "unknown " + cds.dwData;
            string value = "";
            if (name == "WM_PLAYER_COMMAND")
               value = " " + (PrineVik.PlayerCommand)cds.cbData;
            else if (name == "WM_CHANGE_MINIMIZE_BEHAVIOR")
               value = " " + (PrineVik.MinimizeBehavior)cds.cbData;
            Console.WriteLine(name + " cbData=" + cds.cbData + value);
            message.Result = new IntPtr(1);
            if (name == "WM_SHUTDOWN_AUDIALS")
               BeginInvoke((MethodInvoker)(() =>
               {
                  SendToPrineVik("WM_SHUTTING_DOWN");
                  Application.Exit();
               }));
            return;
         }
         base.WndProc(ref message);
      }

      /// <summary>Sends "NAME [number | byte byte ...]" to PrineVik's window; returns its Result.</summary>
      private long SendToPrineVik(string line)
      {
         string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
         IntPtr prineVik = FindPrineVikWindow();
         if (prineVik == IntPtr.Zero)
         {
            Console.WriteLine("PrineVik window not found");
            return 0;
         }
         byte[] payload = parts.Skip(1).Select(byte.Parse).ToArray();
         Win32Structures.COPYDATASTRUCT cds = new Win32Structures.COPYDATASTRUCT();
         cds.dwData = new IntPtr(User32.RegisterWindowMessage(parts[0]));
         cds.cbData = payload.Length == 1 ? payload[0] : payload.Length;
         if (payload.Length > 1)
         {
            cds.lpData = Marshal.AllocHGlobal(payload.Length);
            Marshal.Copy(payload, 0, cds.lpData, payload.Length);
         }
         IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(cds));
         Marshal.StructureToPtr(cds, buffer, false);
         IntPtr handle = IsHandleCreated ? Handle : IntPtr.Zero;
         long result = User32.SendMessage(prineVik, WM_COPYDATA, handle, buffer).ToInt64();
         Marshal.FreeHGlobal(buffer);
         if (cds.lpData != IntPtr.Zero)
            Marshal.FreeHGlobal(cds.lpData);
         return result;
      }

      private static IntPtr FindPrineVikWindow()
      {
         string title = "PrineVikForm" + typeof(MainWindow).Assembly.GetName().Version.Major;
         IntPtr found = IntPtr.Zero;
         User32.EnumWindows((IntPtr hWnd, ref IntPtr lParam) =>
         {
            StringBuilder text = new StringBuilder(User32.GetWindowTextLength(hWnd) + 1);
            User32.GetWindowText(hWnd, text, text.Capacity);
            if (text.ToString() != title)
               return true;
            lParam = hWnd;
            return false;
         }, ref found);
         return found;
      }
   }
}
