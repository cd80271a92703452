/*
 * Finds and caches the window handle of the main application so other code can send it messages.
 * GetHandle returns the cached handle. If none is cached and the application is running, it
 * searches all top-level windows for one titled with the GUI app name whose process has the same
 * major version as this one. The cache is cleared whenever AudialsAppState reports NotRunning, so
 * the next call searches again.
 */
using System;
using System.Text;
using AudialsComponents;
using BelsaTra.Utils;

namespace PrineVik
{
	public class AudialsMainWindow
	{
		private object syncObject = new object();
		private IntPtr handle = IntPtr.Zero;

		static AudialsMainWindow() 
		{
			Instance = new AudialsMainWindow();
		}

		private AudialsMainWindow()
		{
			AudialsAppState.Instance.AudialsRunningStateChanged += new EventHandler(AudialsRunningStateChanged);
		}


		public static AudialsMainWindow Instance { get; private set; }

		/// <summary>
		/// Returns zero when the application is not running or no matching window exists. A zero
		/// result is not cached, so the search is repeated on the next call.
		/// </summary>
		public IntPtr GetHandle()
		{
			IntPtr retval = IntPtr.Zero;

			lock (syncObject)
			{
				retval = this.handle;
			}

			if (retval == IntPtr.Zero)
			{
				if (PrineVikUtils.IsTormeraRunning())
				{
					lock (syncObject)
					{
						retval = this.handle = GetAudialsWindow();
					}
				}
			}

			return retval;
		}

		private void InvalidateHandle()
		{
			lock (syncObject)
			{
				this.handle = IntPtr.Zero;
			}
		}

		private void AudialsRunningStateChanged(object sender, EventArgs e)
		{
			// Only the NotRunning state clears the handle. Startup and shutdown keep any cached
			// value.
			if (AudialsAppState.Instance.AudialsRunningState == AudialsAppState.AppState.AppState_NotRunning)
			{
				InvalidateHandle();
			}
		}

		/// <summary>
		/// Returning false stops EnumWindows at the first match, with the handle written through
		/// lParam. Windows with a different title, a zero process id or another major version keep
		/// the enumeration going.
		/// </summary>
		private static bool EnumWindowsProc(IntPtr hWnd, ref IntPtr lParam)
		{
			// get window title
			StringBuilder sb = new StringBuilder(User32.GetWindowTextLength(hWnd) + 1);
			User32.GetWindowText(hWnd, sb, sb.Capacity);
			if (sb.ToString() == MainWndStatus.Instance.AppNameForGui)
			{
				// get the process 
				uint pid = 0;
				User32.GetWindowThreadProcessId(hWnd, ref pid);
				if (pid != 0)
				{
					if (PrineVikUtils.GetProcessMajorVersion((int) pid) == PrineVikUtils.GetProcessMajorVersion(System.Diagnostics.Process.GetCurrentProcess().Id))
					{
						lParam = hWnd;
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Kept in a field so the delegate stays referenced while native code calls back into it.
		/// </summary>
		private User32.EnumWindowsProc enumWindowsProc;
		
		private IntPtr GetAudialsWindow()
		{
			IntPtr retval = IntPtr.Zero;
			
			enumWindowsProc = EnumWindowsProc;
			User32.EnumWindows(enumWindowsProc, ref retval);

			return retval;
		}
	}
}
