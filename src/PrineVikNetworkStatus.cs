/*
 * Forwards the framework's network availability changes as NetworkStatusChanged with a null
 * sender; the static constructor subscribes, so forwarding starts on first access to the class.
 */
using System;
using System.Net.NetworkInformation;
using TormeraComponents.TormeraNetworking;

namespace PrineVik
{
   /// <summary>
   /// Passes the framework's network availability changes on.
   /// </summary>
   public static class PrineVikNetworkStatus
   {
      public static event EventHandler<NetworkStatusChangedEventArgs> NetworkStatusChanged;

      static PrineVikNetworkStatus()
      {
         NetworkChange.NetworkAvailabilityChanged += (sender, e) =>
         {
            EventHandler<NetworkStatusChangedEventArgs> handler = NetworkStatusChanged;
            if (handler != null)
               handler(null, new NetworkStatusChangedEventArgs(e.IsAvailable));
         };
      }
   }
}
