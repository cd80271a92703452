// Stand-in for the maker's TormeraComponents and AudialsComponents libraries: app info, the
// messaging test tool's licence manager, network status, events, server API and sign-in.
// Sign-in is a plain stand-in: no server is asked; a session is made for any account that has
// a user name and a password.
using System;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using ManagedConfig;
using ManagedInterfaces;

namespace TormeraComponents
{
   public class TormeraInfo
   {
      public static TormeraInfo Instance { get; } = new TormeraInfo();

      public string TormeraKind { get; set; }
      public string AppVersion { get; set; }
      public string Language { get; set; }
   }

   /// <summary>
   /// The messaging test tool's licence manager. It reports the same unlicensed state as the
   /// licence manager stand-in; loadFromRegistry rereads the values the test tool stored.
   /// </summary>
   public class MessagingTestToolLicenseManager : ILicenseManager
   {
      private readonly RSLicenseManager.RSManagedLicenseManager licenseManager = new RSLicenseManager.RSManagedLicenseManager(new AudialsConfig.AudialsConfig());

      public static MessagingTestToolLicenseManager Instance { get; } = new MessagingTestToolLicenseManager();

      public object PollNotifierFlag { get; private set; }

      public void loadFromRegistry()
      {
         PollNotifierFlag = Config.Instance.GetValue("Common", "MessagingTestTool_PollNotifierFlag");
      }

      public bool IsDemoLicense()
      {
         return licenseManager.IsDemoLicense();
      }

      public LicenseError CheckLicense(string license)
      {
         return licenseManager.CheckLicense(license);
      }

      public EnumBuyNowButtonStateType AdjustBuyNowStateByLicense(EnumBuyNowButtonStateType currentState)
      {
         return licenseManager.AdjustBuyNowStateByLicense(currentState);
      }

      public void ChangeView(int newView)
      {
         licenseManager.ChangeView(newView);
      }
   }
}

namespace AudialsComponents
{
   public class AudialsInfo
   {
      public static AudialsInfo Instance { get; } = new AudialsInfo();

      /// <summary>Set on PCs of the Stash edition; this machine is none.</summary>
      public bool IsStashPC { get; set; }
   }
}

namespace AudialsComponents.NotifierClient_Communication
{
   /// <summary>The namespace is imported by PrineVik; none of its types are used.</summary>
   internal static class NamespaceMarker
   {
   }
}

namespace TormeraComponents.TormeraObservation
{
   /// <summary>The namespace is imported by PrineVik; none of its types are used.</summary>
   internal static class NamespaceMarker
   {
   }
}

namespace TormeraComponents.TormeraNetworking
{
   public class NetworkStatusChangedEventArgs : EventArgs
   {
      public NetworkStatusChangedEventArgs(bool isNetworkAvailable)
      {
         IsNetworkAvailable = isNetworkAvailable;
      }

      public bool IsNetworkAvailable { get; private set; }
   }

   public class InternetStatus
   {
      public static InternetStatus Instance { get; } = new InternetStatus();

      public bool NoInternetAvailable { get; set; } = !NetworkInterface.GetIsNetworkAvailable();
   }
}

namespace TormeraComponents.TormeraEvents
{
   public static class TormeraEventsFacade
   {
      /// <summary>Plain stand-in: no events are sent anywhere.</summary>
      public static void InitInstance(ICommonConfig commonConfig, bool initAnonymousTormeraEvents)
      {
      }
   }
}

namespace TormeraComponents.TormeraServerAPI
{
   public static class TormeraServerBaseAPI
   {
      /// <summary>Plain stand-in: there is no server to talk to.</summary>
      public static void InitializeServerAPI(ITormeraConfig config, TormeraSessions.ITormeraLoginAccountProvider accountProvider)
      {
      }
   }
}

namespace TormeraComponents.TormeraSessions
{
   public interface ITormeraLoginAccount
   {
      string Username { get; }
      string Password { get; }
   }

   public interface ITormeraLoginAccountProvider
   {
      ITormeraLoginAccount getCurrentAccount();
      bool createNewNotifierSession();
   }

   public class TormeraLoginAccount : ITormeraLoginAccount
   {
      public TormeraLoginAccount(string username, string password, bool isAnonymous, ICommonConfig commonConfig)
      {
         Username = username;
         Password = password;
      }

      public string Username { get; private set; }
      public string Password { get; private set; }

      public static string getHashForUUID(string uuid)
      {
         using (SHA256 sha = SHA256.Create())
         {
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(uuid ?? ""))).Replace("-", "").ToLowerInvariant();
         }
      }
   }

   public class TormeraLoginDataModel
   {
      public static TormeraLoginDataModel Instance { get; } = new TormeraLoginDataModel();

      public string LoginedUsername { get; set; }
   }

   public class TormeraSession
   {
      public static TormeraSession Instance { get; } = new TormeraSession();

      public void InitializeTormeraSessionInstance(ITormeraConfig config)
      {
      }

      public void setDefaultAuthenticationData(string username, string password)
      {
      }

      public void CloseTormeraSessions()
      {
      }

      public bool createSessionForNewAccount(ITormeraLoginAccount account, bool isRetry)
      {
         return account != null && !string.IsNullOrEmpty(account.Username) && !string.IsNullOrEmpty(account.Password);
      }
   }
}
