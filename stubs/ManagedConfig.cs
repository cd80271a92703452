// Stand-in for the maker's ManagedConfig and AudialsConfig libraries. Values live in the
// registry key named by Config.Init (HKCU\Software\<company>\<product>\<section>); Changed is
// raised for every value that changes, by this process or by another one.
using System;
using System.Collections.Generic;
using System.Threading;
using ManagedInterfaces;
using Microsoft.Win32;

namespace ManagedConfig
{
   public class ConfigChangeEventArgs : EventArgs
   {
      public Dictionary<string, object> NewValues { get; set; }
   }

   public class Config
   {
      private const int WATCH_INTERVAL = 500;
      private RegistryKey root;
      private string keyPath;
      private string scope;
      private readonly List<string> sections = new List<string>();
      private Dictionary<string, object> lastValues;

      public static Config Instance { get; } = new Config();

      public event EventHandler Changed;

      public void Init(string company, string product, bool isUser)
      {
         root = isUser ? Registry.CurrentUser : Registry.LocalMachine;
         scope = isUser ? "USER" : "MACHINE";
         keyPath = @"Software\" + company + @"\" + product;
         if (lastValues == null)
         {
            Thread watcher = new Thread(Watch);
            watcher.IsBackground = true;
            watcher.Start();
         }
         lastValues = ReadAll();
      }

      public object GetValue(string section, string name)
      {
         using (RegistryKey key = root.OpenSubKey(keyPath + @"\" + section))
         {
            return key == null ? null : key.GetValue(name);
         }
      }

      public void SetValue(string section, string name, object value)
      {
         using (RegistryKey key = root.CreateSubKey(keyPath + @"\" + section))
         {
            key.SetValue(name, value);
         }
      }

      internal void Register(string section, string name, object defaultValue)
      {
         lock (sections)
         {
            if (!sections.Contains(section))
               sections.Add(section);
         }
         if (GetValue(section, name) == null)
            SetValue(section, name, defaultValue);
         // a registered value is no change
         lastValues = ReadAll();
      }

      private Dictionary<string, object> ReadAll()
      {
         Dictionary<string, object> values = new Dictionary<string, object>();
         lock (sections)
         {
            foreach (string section in sections)
            {
               using (RegistryKey key = root.OpenSubKey(keyPath + @"\" + section))
               {
                  if (key == null)
                     continue;
                  foreach (string name in key.GetValueNames())
                     values[scope + "." + section + "." + name] = key.GetValue(name);
               }
            }
         }
         return values;
      }

      private void Watch()
      {
         while (true)
         {
            Thread.Sleep(WATCH_INTERVAL);
            Dictionary<string, object> values = ReadAll();
            Dictionary<string, object> changed = new Dictionary<string, object>();
            foreach (KeyValuePair<string, object> value in values)
            {
               object old;
               if (!lastValues.TryGetValue(value.Key, out old) || !Equals(old, value.Value))
                  changed[value.Key] = value.Value;
            }
            lastValues = values;
            if (changed.Count > 0 && Changed != null)
               Changed(this, new ConfigChangeEventArgs { NewValues = changed });
         }
      }
   }

   /// <summary>A section of config values with their defaults.</summary>
   public abstract class ConfigSection
   {
      private readonly string section;
      private readonly object[] defaults;

      protected ConfigSection(string section, params object[] namesAndDefaults)
      {
         this.section = section;
         defaults = namesAndDefaults;
      }

      public void RegisterConfigValues()
      {
         for (int i = 0; i + 1 < defaults.Length; i += 2)
            Config.Instance.Register(section, (string)defaults[i], defaults[i + 1]);
      }

      protected string GetString(string name)
      {
         object value = Config.Instance.GetValue(section, name);
         return value == null ? "" : value.ToString();
      }

      protected int GetInt(string name)
      {
         int value;
         return int.TryParse(GetString(name), out value) ? value : 0;
      }

      protected void Set(string name, object value)
      {
         Config.Instance.SetValue(section, name, value);
      }
   }

   public class ActionIDsConfig : ConfigSection
   {
      public static ActionIDsConfig Instance { get; } = new ActionIDsConfig();

      private ActionIDsConfig() : base("ActionIDs") { }
   }

   public class ConfigUpdate : ConfigSection
   {
      public static ConfigUpdate Instance { get; } = new ConfigUpdate();

      private ConfigUpdate() : base("Update", "DialogServiceFile", "") { }

      /// <summary>The Dialog API service answer file; empty means the default beside PrineVik.exe.</summary>
      public string DialogServiceFile
      {
         get { return GetString("DialogServiceFile"); }
      }
   }

   public class AnywhereConfig : ConfigSection
   {
      public static AnywhereConfig Instance { get; } = new AnywhereConfig();

      private AnywhereConfig() : base("Anywhere") { }
   }

   public class LicenseManagerConfig : ConfigSection
   {
      public static LicenseManagerConfig Instance { get; } = new LicenseManagerConfig();

      private LicenseManagerConfig() : base("LicenseManager", "StartupFlag", 0, "ExitFlag", 0) { }

      public void SetStartupAndExitFlags(int startup, int exit)
      {
         Set("StartupFlag", startup);
         Set("ExitFlag", exit);
      }
   }

   public class VisibleTabsConfig : ConfigSection
   {
      public static VisibleTabsConfig Instance { get; } = new VisibleTabsConfig();

      private VisibleTabsConfig() : base("VisibleTabs", "Tabs", "Default") { }

      public void ResetToDefaults()
      {
         Set("Tabs", "Default");
      }
   }

   public class CommonConfig : ConfigSection, ICommonConfig
   {
      public static CommonConfig Instance { get; } = new CommonConfig();

      private CommonConfig() : base("Common",
         "Language", "en",
         "LoginUsername", "",
         "LoginPassword", "",
         "MarketingPrineVik", 1,
         "AudialsView", 0,
         "ShowLoginDialogOnAppStart", 0,
         "MinimizeBehavior", 0,
         "MessagingTestToolMode", 0,
         "MessagingTestTool_PollNotifierFlag", 0) { }

      public bool IsInMessagingTestToolMode
      {
         get { return GetInt("MessagingTestToolMode") != 0; }
      }

      public int MinimizeBehavior
      {
         get { return GetInt("MinimizeBehavior"); }
      }

      public int AudialsView
      {
         get { return GetInt("AudialsView"); }
      }

      public string getLanguage()
      {
         return GetString("Language");
      }

      public string getLoginUsername()
      {
         return GetString("LoginUsername");
      }

      public string getLoginPassword()
      {
         return GetString("LoginPassword");
      }

      /// <summary>Made once (a new GUID) and kept.</summary>
      public string getAnonymousLoginUsername()
      {
         string username = GetString("AnonymousLoginUsername");
         if (username == "")
         {
            username = Guid.NewGuid().ToString();
            Set("AnonymousLoginUsername", username);
         }
         return username;
      }

      public bool getMarketingPrineVik()
      {
         return GetInt("MarketingPrineVik") != 0;
      }

      public void setAudialsView(int view)
      {
         Set("AudialsView", view);
      }

      public void setShowLoginDialogOnAppStart(bool show)
      {
         Set("ShowLoginDialogOnAppStart", show ? 1 : 0);
      }
   }
}

namespace AudialsConfig
{
   public class AudialsConfig : ITormeraConfig, IAudialsConfig
   {
      public void InitializeRSConfig()
      {
         ManagedConfig.CommonConfig.Instance.RegisterConfigValues();
      }

      public void getUnmanagedRSConfig()
      {
      }

      public ICommonConfig getCommonConfig()
      {
         return ManagedConfig.CommonConfig.Instance;
      }
   }
}
