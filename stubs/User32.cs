// Stand-in for the Win32 user32.dll calls of the maker's BelsaTra.Utils.User32 wrapper.
// A window here is a top-level WinForms window (an open Form) of any process on this display
// that uses this class. Each such process listens on a loopback port that it announces in a
// folder under the temp dir; EnumWindows asks every announced process for its windows, and
// SendMessage delivers a message into the target window's WndProc on that window's UI thread,
// copying a WM_COPYDATA payload across, and returns the window's Result.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace BelsaTra.Utils
{
   public static class User32
   {
      public delegate bool EnumWindowsProc(IntPtr hWnd, ref IntPtr lParam);

      private const uint WM_COPYDATA = 0x004A;
      private const int SM_CXSMICON = 49;
      private const int SM_CYSMICON = 50;

      private class WindowInfo
      {
         public int Pid;
         public string Title;
      }

      /// <summary>
      /// Windows lists windows across the whole desktop. Here a window is seen only by processes
      /// that announce in this folder, which is keyed by the DISPLAY variable, so processes on
      /// another display never see each other.
      /// </summary>
      private static readonly string announceFolder = Path.Combine(Path.GetTempPath(), "user32-windows",
         (Environment.GetEnvironmentVariable("DISPLAY") ?? "none").Replace(':', '_').Replace('/', '_'));
      private static readonly int ownPid = Process.GetCurrentProcess().Id;
      private static readonly Dictionary<long, WindowInfo> remoteWindows = new Dictionary<long, WindowInfo>();
      private static readonly MethodInfo wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
      private static TcpListener listener;

      static User32()
      {
         listener = new TcpListener(IPAddress.Loopback, 0);
         listener.Start();
         Directory.CreateDirectory(announceFolder);
         string announceFile = Path.Combine(announceFolder, ownPid.ToString());
         File.WriteAllText(announceFile, ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
         AppDomain.CurrentDomain.ProcessExit += (sender, e) => File.Delete(announceFile);
         Thread thread = new Thread(ListenerRun);
         thread.IsBackground = true;
         thread.Start();
      }

      /// <summary>The same name gives the same id in every process, in the range Windows uses.</summary>
      public static uint RegisterWindowMessage(string name)
      {
         // Windows keeps a session-wide table of registered names. Here the id is an FNV-1a style
         // hash over the upper-cased name's characters, taken modulo 0x4000 and added to 0xC000.
         // Every process gets the same id from the name alone, in the 0xC000–0xFFFF range, and
         // case is ignored as it is in Windows.
         uint hash = 2166136261;
         foreach (char c in name.ToUpperInvariant())
         {
            hash = (hash ^ c) * 16777619;
         }
         return 0xC000 + hash % 0x4000;
      }

      public static int GetSystemMetrics(int index)
      {
         // Only the small-icon width and height are answered here. Every other index gives 0,
         // whereas Windows answers each defined metric.
         switch (index)
         {
            case SM_CXSMICON:
               return SystemInformation.SmallIconSize.Width;
            case SM_CYSMICON:
               return SystemInformation.SmallIconSize.Height;
            default:
               return 0;
         }
      }

      public static bool EnumWindows(EnumWindowsProc enumProc, ref IntPtr lParam)
      {
         // Only open WinForms forms with a created handle are listed: this process's own first,
         // then those of announced processes. Windows lists every top-level window. The result
         // here is true even when the callback stops the walk, where Windows gives zero.
         List<IntPtr> handles = new List<IntPtr>();
         foreach (Form form in LocalWindows())
         {
            handles.Add(form.Handle);
         }
         foreach (KeyValuePair<long, WindowInfo> window in ListRemoteWindows())
         {
            handles.Add(new IntPtr(window.Key));
         }
         foreach (IntPtr hWnd in handles)
         {
            if (!enumProc(hWnd, ref lParam))
               break;
         }
         return true;
      }

      public static int GetWindowTextLength(IntPtr hWnd)
      {
         return GetTitle(hWnd).Length;
      }

      public static int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount)
      {
         string title = GetTitle(hWnd);
         if (title.Length >= maxCount)
            title = title.Substring(0, Math.Max(0, maxCount - 1));
         text.Clear().Append(title);
         return title.Length;
      }

      public static uint GetWindowThreadProcessId(IntPtr hWnd, ref uint processId)
      {
         WindowInfo remote;
         if (Control.FromHandle(hWnd) != null)
            processId = (uint)ownPid;
         else if ((remote = FindRemote(hWnd)) != null)
            processId = (uint)remote.Pid;
         else
            return 0;
         // The result is a fixed 1 rather than the id of the thread that created the window, which
         // is what Windows returns.
         return 1;
      }

      public static IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
      {
         if (Control.FromHandle(hWnd) != null)
            return Deliver(hWnd, msg, wParam, lParam);

         WindowInfo remote = FindRemote(hWnd);
         if (remote == null)
            return IntPtr.Zero;
         try
         {
            using (TcpClient client = Connect(remote.Pid))
            {
               BinaryWriter writer = new BinaryWriter(client.GetStream());
               writer.Write("send");
               writer.Write(hWnd.ToInt64());
               writer.Write(msg);
               writer.Write(wParam.ToInt64());
               if (msg == WM_COPYDATA && lParam != IntPtr.Zero)
               {
                  Win32Structures.COPYDATASTRUCT cds = (Win32Structures.COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(Win32Structures.COPYDATASTRUCT));
                  writer.Write(true);
                  writer.Write(cds.dwData.ToInt64());
                  writer.Write(cds.cbData);
                  byte[] data = new byte[cds.lpData == IntPtr.Zero ? 0 : cds.cbData];
                  if (data.Length > 0)
                     Marshal.Copy(cds.lpData, data, 0, data.Length);
                  writer.Write(cds.lpData != IntPtr.Zero);
                  writer.Write(data.Length);
                  writer.Write(data);
               }
               else
               {
                  writer.Write(false);
                  writer.Write(lParam.ToInt64());
               }
               writer.Flush();
               return new IntPtr(new BinaryReader(client.GetStream()).ReadInt64());
            }
         }
         catch (Exception)
         {
            return IntPtr.Zero;
         }
      }

      private static IntPtr Deliver(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
      {
         Control control = Control.FromHandle(hWnd);
         if (control == null || control.IsDisposed)
            return IntPtr.Zero;
         IntPtr result = IntPtr.Zero;
         MethodInvoker call = () =>
         {
            object[] args = new object[] { Message.Create(hWnd, (int)msg, wParam, lParam) };
            wndProc.Invoke(control, args);
            result = ((Message)args[0]).Result;
         };
         if (control.InvokeRequired)
            control.Invoke(call);
         else
            call();
         return result;
      }

      private static List<Form> LocalWindows()
      {
         List<Form> forms = new List<Form>();
         foreach (Form form in Application.OpenForms)
         {
            if (form.IsHandleCreated && !form.IsDisposed)
               forms.Add(form);
         }
         return forms;
      }

      private static string GetTitle(IntPtr hWnd)
      {
         Control control = Control.FromHandle(hWnd);
         if (control != null)
            return control.Text ?? "";
         WindowInfo remote = FindRemote(hWnd);
         return remote == null ? "" : remote.Title;
      }

      private static WindowInfo FindRemote(IntPtr hWnd)
      {
         WindowInfo info;
         lock (remoteWindows)
         {
            if (remoteWindows.TryGetValue(hWnd.ToInt64(), out info))
               return info;
         }
         ListRemoteWindows().TryGetValue(hWnd.ToInt64(), out info);
         return info;
      }

      private static Dictionary<long, WindowInfo> ListRemoteWindows()
      {
         Dictionary<long, WindowInfo> windows = new Dictionary<long, WindowInfo>();
         foreach (string file in Directory.GetFiles(announceFolder))
         {
            int pid;
            if (!int.TryParse(Path.GetFileName(file), out pid) || pid == ownPid)
               continue;
            try
            {
               using (TcpClient client = Connect(pid))
               {
                  BinaryWriter writer = new BinaryWriter(client.GetStream());
                  writer.Write("list");
                  writer.Flush();
                  BinaryReader reader = new BinaryReader(client.GetStream());
                  // a stale announcement whose port another process took over
                  if (reader.ReadInt32() != pid)
                  {
                     File.Delete(file);
                     continue;
                  }
                  for (int count = reader.ReadInt32(); count > 0; count--)
                  {
                     long handle = reader.ReadInt64();
                     windows[handle] = new WindowInfo { Pid = pid, Title = reader.ReadString() };
                  }
               }
            }
            catch (Exception)
            {
               if (!IsProcessAlive(pid))
                  File.Delete(file);
            }
         }
         lock (remoteWindows)
         {
            remoteWindows.Clear();
            foreach (KeyValuePair<long, WindowInfo> window in windows)
               remoteWindows[window.Key] = window.Value;
         }
         return windows;
      }

      private static bool IsProcessAlive(int pid)
      {
         try
         {
            return !Process.GetProcessById(pid).HasExited;
         }
         catch (Exception)
         {
            return false;
         }
      }

      private static TcpClient Connect(int pid)
      {
         int port = int.Parse(File.ReadAllText(Path.Combine(announceFolder, pid.ToString())));
         TcpClient client = new TcpClient();
         client.Connect(IPAddress.Loopback, port);
         client.ReceiveTimeout = 10000;
         return client;
      }

      private static void ListenerRun()
      {
         while (true)
         {
            TcpClient client = listener.AcceptTcpClient();
            ThreadPool.QueueUserWorkItem(state => Serve(client));
         }
      }

      private static void Serve(TcpClient client)
      {
         using (client)
         {
            try
            {
               BinaryReader reader = new BinaryReader(client.GetStream());
               BinaryWriter writer = new BinaryWriter(client.GetStream());
               if (reader.ReadString() == "list")
               {
                  List<Form> forms = LocalWindows();
                  writer.Write(ownPid);
                  writer.Write(forms.Count);
                  foreach (Form form in forms)
                  {
                     writer.Write(form.Handle.ToInt64());
                     writer.Write(form.Text ?? "");
                  }
               }
               else
               {
                  writer.Write(ServeSend(reader).ToInt64());
               }
               writer.Flush();
            }
            catch (Exception)
            {
            }
         }
      }

      private static IntPtr ServeSend(BinaryReader reader)
      {
         IntPtr hWnd = new IntPtr(reader.ReadInt64());
         uint msg = reader.ReadUInt32();
         IntPtr wParam = new IntPtr(reader.ReadInt64());
         if (!reader.ReadBoolean())
            return Deliver(hWnd, msg, wParam, new IntPtr(reader.ReadInt64()));

         Win32Structures.COPYDATASTRUCT cds = new Win32Structures.COPYDATASTRUCT();
         cds.dwData = new IntPtr(reader.ReadInt64());
         cds.cbData = reader.ReadInt32();
         bool hasData = reader.ReadBoolean();
         byte[] data = reader.ReadBytes(reader.ReadInt32());
         IntPtr cdsBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(cds));
         try
         {
            if (hasData)
            {
               cds.lpData = Marshal.AllocHGlobal(Math.Max(1, data.Length));
               Marshal.Copy(data, 0, cds.lpData, data.Length);
            }
            Marshal.StructureToPtr(cds, cdsBuffer, false);
            return Deliver(hWnd, msg, wParam, cdsBuffer);
         }
         finally
         {
            if (cds.lpData != IntPtr.Zero)
               Marshal.FreeHGlobal(cds.lpData);
            Marshal.FreeHGlobal(cdsBuffer);
         }
      }
   }
}
