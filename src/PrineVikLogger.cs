using System;
using System.IO;

using BelsaTra.Utils;

namespace PrineVik
{
	public class PrineVikLogger
	{
		/// <summary>
		/// Tries the config file in the common application data LogConfig folder first, then
		/// LogConfig one level above the module directory; returns false if neither can be used.
		/// </summary>
		public static bool InitLogger(string logConfigFileName)
		{
			// based on the location of this dll we need to find the config file for logger
			// settings - we first start in the current program data folder and then
			// in the installation dir
			string filePath = Path.Combine(GenUtils.GetSpecialFolder(Environment.SpecialFolder.CommonApplicationData, true, "LogConfig"), 
				logConfigFileName);
			if (!ConfigureLogger(filePath))
			{
				string modulePath = PrineVikUtils.GetMainModuleFileName();
				if (string.IsNullOrEmpty(modulePath))
					return false;
				filePath = Path.Combine(Path.Combine(System.IO.Path.GetDirectoryName(modulePath), @"..\LogConfig"), logConfigFileName);
				return ConfigureLogger(filePath);
			}
			return true;
		}

		/// <summary>
		/// A missing or read-only file is rejected and log4net is left unconfigured.
		/// </summary>
		static bool ConfigureLogger(string logConfigFilePath)
		{
			FileInfo fileInfo = new FileInfo(logConfigFilePath);
			if (!fileInfo.Exists)
				return false;
			if (fileInfo.IsReadOnly)
				return false;

			log4net.Config.XmlConfigurator.Configure(fileInfo);
			return true;
		}
	}
}
