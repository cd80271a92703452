// Stand-in for the maker's ManagedInterfaces library: the interfaces and licence types that
// PrineVik and the other stand-ins use.
using System;

namespace ManagedInterfaces
{
   public interface ILicenseManager
   {
      bool IsDemoLicense();
      LicenseError CheckLicense(string license);
      EnumBuyNowButtonStateType AdjustBuyNowStateByLicense(EnumBuyNowButtonStateType currentState);
      void ChangeView(int newView);
   }

   public interface ICommonConfig
   {
      string getLanguage();
      string getLoginUsername();
      string getLoginPassword();
      string getAnonymousLoginUsername();
      bool getMarketingPrineVik();
      void setAudialsView(int view);
      void setShowLoginDialogOnAppStart(bool show);
   }

   public interface ITormeraConfig
   {
      ICommonConfig getCommonConfig();
   }

   public interface IAudialsConfig
   {
      ICommonConfig getCommonConfig();
   }

   public class LicenseEditDialogParams
   {
      public ILicenseManager LicenseManager { get; set; }
   }

   public class LicenseData
   {
      public string Key { get; set; }
   }

   public class LicenseDetailedInfo
   {
      public string Key { get; set; }
      public string ProductName { get; set; }
   }

   public enum LicenseError
   {
      LicenseError_OK,
      LicenseError_InvalidKey,
   }

   public enum EnumBuyNowButtonStateType
   {
      NotAvailable,
      Trial,
      BuyNow,
      Upgrade,
   }

   public enum EnumActionAfterLicenseOk
   {
      None,
      ShowLoginDialog,
   }
}
