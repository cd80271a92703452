/*
 * Finds processes by program file name, starts the main application from this assembly's folder,
 * reads file versions, and maintains the per-user Run registry value that starts PrineVik at
 * logon. Process matching goes through GetProgramPath, which on systems with /proc reads the
 * command line and, for a mono launcher, takes the first .exe argument; elsewhere it uses the main
 * module's path. The auto-start value is this assembly's path in quotes, and CheckAutoStart
 * rewrites it only when an entry already exists with another path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace PrineVik
{
   /// <summary>
   /// Process lookups of the main application and PrineVik, and the auto-start entry.
   /// </summary>
   public static class PrineVikUtils
   {
      private const string TORMERA_EXE = "Tormera.exe";
      private const string PRINEVIK_EXE = "PrineVik.exe";
      private const string RUN_KEY = @"Software\Microsoft\Windows\CurrentVersion\Run";
      private const string AUTO_START_VALUE = "PrineVik";

      public static string GetMainModuleFileName()
      {
         // Assembly.Location is this assembly's full path, so StartTormera expects Tormera.exe in
         // the same folder.
         return typeof(PrineVikUtils).Assembly.Location;
      }

      public static bool IsTormeraRunning()
      {
         return GetTormeraProcess() != null;
      }

      public static Process GetTormeraProcess()
      {
         // With several matches the first enumerated process is returned; null when there is none.
         return FindProcesses(TORMERA_EXE).FirstOrDefault();
      }

      public static void StartTormera()
      {
         Process.Start(Path.Combine(Path.GetDirectoryName(GetMainModuleFileName()), TORMERA_EXE));
      }

      /// <summary>
      /// The file major version of the process's program; 0 when it can't be read.
      /// </summary>
      public static int GetProcessMajorVersion(int pid)
      {
         try
         {
            // The own process is resolved through the assembly path; a pid that no longer exists
            // throws in GetProcessById, and a null program path throws in GetVersionInfo, and both
            // give 0.
            string program = pid == Process.GetCurrentProcess().Id ? GetMainModuleFileName() : GetProgramPath(Process.GetProcessById(pid));
            return FileVersionInfo.GetVersionInfo(program).FileMajorPart;
         }
         catch (Exception)
         {
            return 0;
         }
      }

      public static bool IsOtherInstanceRunning()
      {
         int ownId = Process.GetCurrentProcess().Id;
         // Matching is by file name only, so a PrineVik.exe from any folder counts.
         return FindProcesses(PRINEVIK_EXE).Any(process => process.Id != ownId);
      }

      public static bool IsWin64(Process process)
      {
         return Environment.Is64BitProcess;
      }

      #region Auto-start

      public static void InitializeAutoStart()
      {
         EnableAutoStart();
      }

      public static void RestoreAutoStart()
      {
         DisableAutoStart();
      }

      /// <summary>
      /// Points an existing entry at this PrineVik.exe when it names another path.
      /// </summary>
      public static void CheckAutoStart()
      {
         string value = GetAutoStartValue();
         // A missing entry stays missing; only an entry naming another path, such as an older
         // install folder, is rewritten.
         if (value != null && value != AutoStartCommand())
            EnableAutoStart();
      }

      public static bool IsAutoStartEnabled()
      {
         return GetAutoStartValue() != null;
      }

      public static string GetAutoStartValue()
      {
         using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RUN_KEY))
         {
            // A missing key gives null, as does a value of a non-string registry type through the
            // "as string" cast, which IsAutoStartEnabled then reports as disabled.
            return key == null ? null : key.GetValue(AUTO_START_VALUE) as string;
         }
      }

      public static void EnableAutoStart()
      {
         // CreateSubKey opens the key writable, creating it if absent; OpenSubKey with one
         // argument would be read-only.
         using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RUN_KEY))
         {
            key.SetValue(AUTO_START_VALUE, AutoStartCommand());
         }
      }

      public static void DisableAutoStart()
      {
         using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RUN_KEY))
         {
            // false makes deleting a value that doesn't exist a no-op instead of an error.
            key.DeleteValue(AUTO_START_VALUE, false);
         }
      }

      private static string AutoStartCommand()
      {
         // Quotes keep a path with spaces as one command, e.g. "C:\Apps\My Tools\PrineVik.exe".
         return "\"" + GetMainModuleFileName() + "\"";
      }

      #endregion

      /// <summary>
      /// Processes whose program is the given file. Under Mono a managed program runs in the
      /// runtime's process, so its .exe is read from the command line.
      /// </summary>
      private static System.Collections.Generic.IEnumerable<Process> FindProcesses(string exeName)
      {
         // Processes are checked lazily as the caller enumerates, so FirstOrDefault stops at the
         // first match.
         foreach (Process process in Process.GetProcesses())
         {
            string program = GetProgramPath(process);
            // Processes whose path can't be read are skipped, and the name compare ignores case.
            if (program != null && string.Equals(Path.GetFileName(program), exeName, StringComparison.OrdinalIgnoreCase))
               yield return process;
         }
      }

      private static string GetProgramPath(Process process)
      {
         try
         {
            string cmdline = "/proc/" + process.Id + "/cmdline";
            if (File.Exists(cmdline))
            {
               // Arguments are NUL-separated: "mono\0/opt/app/Tormera.exe\0" gives args[0] "mono"
               // and the .exe argument "/opt/app/Tormera.exe". An empty cmdline gives "", which
               // later matches no name. Path.Combine returns an absolute program path unchanged,
               // so only relative ones get the cwd prefix.
               string[] args = File.ReadAllText(cmdline).Split('\0');
               string program = args[0];
               // Any launcher whose file name starts with mono is replaced by its first .exe
               // argument; without one the launcher path stays.
               if (Path.GetFileName(program).StartsWith("mono", StringComparison.Ordinal))
                  program = args.FirstOrDefault(arg => arg.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) ?? program;
               // a relative path is relative to that process's working directory
               return Path.Combine("/proc/" + process.Id + "/cwd", program);
            }
            // Without /proc the main module's path is used; processes that exited or deny access
            // throw here and give null.
            return process.MainModule.FileName;
         }
         catch (Exception)
         {
            return null;
         }
      }
   }
}
