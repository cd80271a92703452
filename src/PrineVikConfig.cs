/*
 * Holds one AudialsConfig object for the whole process, initialised and loaded from the unmanaged
 * configuration when the class is first used. Every caller gets this same object back.
 */
using AudialsConfig;

namespace PrineVik
{
	public class PrineVikConfig
	{
		static PrineVikConfig() 
		{
			Instance = new PrineVikConfig();
		}

		public static PrineVikConfig Instance { get; private set; }

		private AudialsConfig.AudialsConfig audialsConfig = new AudialsConfig.AudialsConfig();

		/// <summary>
		/// Initialisation runs before the unmanaged configuration is read, and both run once,
		/// inside the static constructor.
		/// </summary>
		private PrineVikConfig()
		{
			audialsConfig.InitializeRSConfig();
			audialsConfig.getUnmanagedRSConfig();
		}

		public AudialsConfig.AudialsConfig getTormeraConfig()
		{			
			return audialsConfig;
		}

	}
}
