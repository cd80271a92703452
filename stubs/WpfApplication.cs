// Stand-in for WPF's System.Windows.Application (PresentationFramework), which Mono lacks.
// Only the two members PrineVik's Main uses; nothing else of WPF runs here.
namespace System.Windows
{
   public enum ShutdownMode
   {
      OnLastWindowClose,
      OnMainWindowClose,
      OnExplicitShutdown,
   }

   public class Application
   {
      public ShutdownMode ShutdownMode { get; set; }
   }
}
