/*
 * Polls the auto-start registry value every 500 ms on a background thread and raises
 * AutoStartChanged, on that thread, whenever the value differs from the last one read. The thread
 * starts on first access to Instance. Stop signals the event and waits for the thread to end;
 * Cleanup closes the event and has to come after Stop, since the loop waits on it.
 */
using System;
using System.Threading;

namespace PrineVik
{
   /// <summary>
   /// Watches the auto-start entry on a background thread, started on first use, and tells the
   /// menu data model when it changes, so the menu follows changes made elsewhere.
   /// </summary>
   public class PrineVikRegistryMonitor
   {
      private const int POLL_INTERVAL = 500;
      private ManualResetEvent stopEvent = new ManualResetEvent(false);
      private Thread monitorThread;

      static PrineVikRegistryMonitor()
      {
         Instance = new PrineVikRegistryMonitor();
      }

      public static PrineVikRegistryMonitor Instance { get; private set; }

      public event EventHandler AutoStartChanged;

      private PrineVikRegistryMonitor()
      {
         monitorThread = new Thread(monitorThreadRun);
         monitorThread.IsBackground = true;
         monitorThread.Start();
      }

      public void Stop()
      {
         if (stopEvent != null)
            stopEvent.Set();
         if (monitorThread != null)
            monitorThread.Join();
         monitorThread = null;
      }

      public void Cleanup()
      {
         if (stopEvent != null)
            stopEvent.Close();
         stopEvent = null;
      }

      private void monitorThreadRun()
      {
         // The first read is only the baseline, so an entry that exists at start raises no event.
         string lastValue = PrineVikUtils.GetAutoStartValue();
         // WaitOne returns false after each timeout and true once Stop sets the event, which ends
         // the loop.
         while (!stopEvent.WaitOne(POLL_INTERVAL))
         {
            string value = PrineVikUtils.GetAutoStartValue();
            if (value != lastValue)
            {
               lastValue = value;
               if (AutoStartChanged != null)
                  AutoStartChanged(this, EventArgs.Empty);
            }
         }
      }
   }
}
