// Stand-in for the maker's BelsaTra.Utils library (logging, UI dispatcher, general helpers).
// Written from PrineVik's calls only; the logger hands on to log4net.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace BelsaTra.Utils
{
   public enum LogLevels
   {
      L_INFO,
      L_DEVEL,
      L_ERROR,
      logERROR,
      logWARNING,
   }

   public class Logger
   {
      private static readonly Logger instance = new Logger();
      private readonly log4net.ILog log = log4net.LogManager.GetLogger("PrineVik");

      public static Logger Instance()
      {
         return instance;
      }

      public void PrineVikLog(LogLevels level, string message)
      {
         switch (level)
         {
            case LogLevels.L_DEVEL:
               log.Debug(message);
               break;
            case LogLevels.L_ERROR:
            case LogLevels.logERROR:
               log.Error(message);
               break;
            case LogLevels.logWARNING:
               log.Warn(message);
               break;
            default:
               log.Info(message);
               break;
         }
      }
   }

   public class Win32Structures
   {
      [StructLayout(LayoutKind.Sequential)]
      public struct COPYDATASTRUCT
      {
         public IntPtr dwData;
         public int cbData;
         public IntPtr lpData;
      }
   }

   public class MainWndStatus
   {
      public static MainWndStatus Instance { get; } = new MainWndStatus();

      /// <summary>The main application's name as its window title and the GUI show it.</summary>
      public string AppNameForGui { get; } = "Tormera";
   }

   /// <summary>
   /// Runs delegates on the UI thread through a WinForms control made there by Initialize
   /// (under Mono a WPF Dispatcher never runs inside the WinForms message loop).
   /// </summary>
   public class UIDispatcher
   {
      private readonly Control control;

      private UIDispatcher(Control control)
      {
         this.control = control;
      }

      public static UIDispatcher Dispatcher { get; private set; } = new UIDispatcher(null);

      public static void Initialize()
      {
         Control control = new Control();
         control.CreateControl();
         IntPtr handle = control.Handle;
         Dispatcher = new UIDispatcher(control);
      }

      public static void BeginInvoke(Action action)
      {
         Dispatcher.BeginInvoke((Delegate)action);
      }

      public void BeginInvoke(Delegate method)
      {
         if (control == null)
            method.DynamicInvoke();
         else
            control.BeginInvoke(method);
      }

      public void Invoke(Delegate method)
      {
         if (control == null || !control.InvokeRequired)
            method.DynamicInvoke();
         else
            control.Invoke(method);
      }
   }

   public static class GenUtils
   {
      public static int GetTormeraAppGeneration()
      {
         return 1;
      }

      public static bool IsTouchDevice()
      {
         // No touch digitizer is reported on this platform.
         return false;
      }

      public static string GetSpecialFolder(Environment.SpecialFolder folder, bool create, string subFolder)
      {
         string path = Path.Combine(Environment.GetFolderPath(folder), subFolder);
         if (create)
         {
            try
            {
               Directory.CreateDirectory(path);
            }
            catch (Exception)
            {
            }
         }
         return path;
      }

      public static string GetFileHash(string filePath)
      {
         if (!File.Exists(filePath))
            return "";
         using (SHA256 sha = SHA256.Create())
         using (FileStream stream = File.OpenRead(filePath))
         {
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
         }
      }
   }

   public static class LanguageSupport
   {
      public static string CurrentLanguage { get; set; }
   }

   public static class GUIUtils
   {
      public static double sysDPI = 1.0;

      /// <summary>Plain stand-in: the maker's WPF resource dictionaries don't exist here.</summary>
      public static void LoadResourceDictionary(string assemblyName, string path)
      {
         Logger.Instance().PrineVikLog(LogLevels.L_DEVEL, "Resource dictionary " + assemblyName + "/" + path + " is not available");
      }
   }
}
