// Stand-in for the maker's licence manager (RSLicenseManager), which asks a licence server.
// That server can't be had: this stand-in refuses every key, stores no licence and lists none,
// so the program always runs as a demo. Only the view and the startup/exit flags it is given
// are kept, in config.
using System;
using System.Collections.Generic;
using ManagedConfig;
using ManagedInterfaces;

namespace RSLicenseManager
{
   public class LicenseChangedEventArgs : EventArgs
   {
      public EnumActionAfterLicenseOk Action { get; set; }
   }

   public class RSManagedLicenseManager : ILicenseManager
   {
      private readonly IAudialsConfig config;

      public RSManagedLicenseManager(IAudialsConfig config)
      {
         this.config = config;
      }

      public event EventHandler<LicenseChangedEventArgs> LicenseChanged;

      public string CurrentLicenseKey
      {
         get { return ""; }
      }

      public void openEditLicenseDlg(LicenseEditDialogParams dialogParams)
      {
         dialogParams.LicenseManager = this;
         BelsaTra.LicenseDialogs.LicenseEditDlg.ShowLicenseEditDialog(dialogParams);
      }

      public void removeLicense(int serialNumberIndex)
      {
      }

      public List<LicenseData> getLicensesDisplayList()
      {
         return new List<LicenseData>();
      }

      public List<LicenseDetailedInfo> getLicensesDetailedListSorted()
      {
         return new List<LicenseDetailedInfo>();
      }

      public LicenseError CheckLicense(string license)
      {
         return LicenseError.LicenseError_InvalidKey;
      }

      /// <summary>Refused keys are not stored, so LicenseChanged is never raised.</summary>
      public void RegisterLicense(string license, EnumActionAfterLicenseOk managedAction, string productName)
      {
         if (CheckLicense(license) == LicenseError.LicenseError_OK && LicenseChanged != null)
            LicenseChanged(this, new LicenseChangedEventArgs { Action = managedAction });
      }

      public bool IsLicenseContainingAbo()
      {
         return false;
      }

      public void ChangeView(int newView)
      {
         config.getCommonConfig().setAudialsView(newView);
      }

      public int GetBestFeatureLevel(int feature)
      {
         return 0;
      }

      public void OverrideStartupAndExitFlags(int overrideValueForStartup, int overrideValueForExit)
      {
         LicenseManagerConfig.Instance.SetStartupAndExitFlags(overrideValueForStartup, overrideValueForExit);
      }

      /// <summary>Without a licence there is nothing to upgrade: an upgrade offer becomes buy-now.</summary>
      public EnumBuyNowButtonStateType AdjustBuyNowStateByLicense(EnumBuyNowButtonStateType currentState)
      {
         return IsDemoLicense() && currentState == EnumBuyNowButtonStateType.Upgrade ? EnumBuyNowButtonStateType.BuyNow : currentState;
      }

      public int GetPreferredView()
      {
         return CommonConfig.Instance.AudialsView;
      }

      public string GetProductNameForLicense(string key)
      {
         return "";
      }

      public string GetProductVersionForLicense(string key)
      {
         return "";
      }

      public bool IsDemoLicense()
      {
         return getLicensesDisplayList().Count == 0;
      }
   }
}
