using System;
using System.Globalization;
using BelsaTra.Utils;
using PrineVik.Properties;

namespace PrineVik
{
   /// <summary>
   /// Looks up PrineVik's strings in the language of LanguageSupport.CurrentLanguage, falling
   /// back to the neutral ones.
   /// </summary>
   public class PrineVikResourceManager
   {
      static PrineVikResourceManager()
      {
         Instance = new PrineVikResourceManager();
      }

      public static PrineVikResourceManager Instance { get; private set; }

      public string GetString(string id)
      {
         CultureInfo culture = string.IsNullOrEmpty(LanguageSupport.CurrentLanguage) ? CultureInfo.InvariantCulture : new CultureInfo(LanguageSupport.CurrentLanguage);
         return Resources.ResourceManager.GetString(id, culture);
      }
   }
}
