/*
 * Adapts RSManagedLicenseManager to the ILicenseManager interface. Most members forward directly
 * to the wrapped manager. Changing the view and receiving a license change both write the
 * resulting view to the shared configuration, reset the visible tabs to defaults and start the
 * main application if it is not running. A license change can also set the configuration flag that
 * shows the login dialog on the next start.
 */
using System;
using System.Collections.Generic;
using ManagedInterfaces;
using RSLicenseManager;

namespace PrineVik
{
	public class PrineVikLicenseManager : ILicenseManager
	{
		private RSManagedLicenseManager licenseManager = null;
		private IAudialsConfig audialsConfig = null;

		/// <summary>
		/// The LicenseChanged subscription made here lasts for the lifetime of the wrapped manager.
		/// </summary>
		public PrineVikLicenseManager(IAudialsConfig audialsConfig)
		{
			this.audialsConfig = audialsConfig;
			licenseManager = new RSManagedLicenseManager(audialsConfig);
			licenseManager.LicenseChanged += new EventHandler<LicenseChangedEventArgs>(licenseManager_LicenseChanged);
		}

		public string CurrentLicenseKey
		{
			get
			{
				return licenseManager.CurrentLicenseKey;
			}
		}

		public void openEditLicenseDlg(LicenseEditDialogParams dialogParams)
		{
			licenseManager.openEditLicenseDlg(dialogParams);
		}

		public void removeLicense(int serialNumberIndex)
		{
			licenseManager.removeLicense(serialNumberIndex);
		}

		public List<LicenseData> getLicensesDisplayList()
		{
			return licenseManager.getLicensesDisplayList();
		}

		public List<LicenseDetailedInfo> getLicensesDetailedListSorted()
		{
			return licenseManager.getLicensesDetailedListSorted();
		}

		public LicenseError CheckLicense(string license)
		{
			return licenseManager.CheckLicense(license);
		}

		public void RegisterLicense(string license, EnumActionAfterLicenseOk managedAction, string productName)
		{
			licenseManager.RegisterLicense(license, managedAction, productName);
		}

		public bool IsLicenseContainingAbo()
		{
			return licenseManager.IsLicenseContainingAbo();
		}

		/// <summary>
		/// The view is stored in the configuration and the tabs are reset before the license
		/// manager and a newly started application see the change.
		/// </summary>
		public void ChangeView(int newView)
		{
			PrineVikConfig.Instance.getTormeraConfig().getCommonConfig().setAudialsView(newView);
			ManagedConfig.VisibleTabsConfig.Instance.ResetToDefaults();
			licenseManager.ChangeView(newView);
			if (!PrineVikUtils.IsTormeraRunning())
			{
				PrineVikUtils.StartTormera();
			}
		}

		public int GetBestFeatureLevel(int feature)
		{
			return licenseManager.GetBestFeatureLevel(feature);
		}

		public void OverrideStartupAndExitFlags(int overrideValueForStartup, int overrideValueForExit)
		{
			licenseManager.OverrideStartupAndExitFlags(overrideValueForStartup, overrideValueForExit);
		}

		public EnumBuyNowButtonStateType AdjustBuyNowStateByLicense(EnumBuyNowButtonStateType currentState)
		{
			return licenseManager.AdjustBuyNowStateByLicense(currentState);
		}

		public int GetPreferredView()
		{
			return licenseManager.GetPreferredView();
		}

		public string GetProductNameForLicense(string key)
		{
			return licenseManager.GetProductNameForLicense(key);
		}

		public string GetProductVersionForLicense(string key)
		{
			return licenseManager.GetProductVersionForLicense(key);
		}

		/// <summary>
		/// The view written is the manager's preferred view after the change, not the one passed to
		/// ChangeView. The login flag is only ever set to true here, never cleared.
		/// </summary>
		private void licenseManager_LicenseChanged(object sender, LicenseChangedEventArgs e)
		{
			if (e.Action == EnumActionAfterLicenseOk.ShowLoginDialog)
			{
				PrineVikConfig.Instance.getTormeraConfig().getCommonConfig().setShowLoginDialogOnAppStart(true);
			}
			PrineVikConfig.Instance.getTormeraConfig().getCommonConfig().setAudialsView(licenseManager.GetPreferredView());
			ManagedConfig.VisibleTabsConfig.Instance.ResetToDefaults();
			if (!PrineVikUtils.IsTormeraRunning())
			{
				PrineVikUtils.StartTormera();
			}
		}

		public bool IsDemoLicense()
		{
			return licenseManager.IsDemoLicense();
		}
	}
}
