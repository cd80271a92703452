/*
 * Sends commands from the tray program to the main application's window as WM_COPYDATA messages.
 * Each Notify method fills a COPYDATASTRUCT whose dwData holds a registered message id, and whose
 * cbData is zero or carries an enum value, with no data pointer. SendMessage copies the structure
 * to unmanaged memory and looks up the target window through AudialsMainWindow. It sends
 * synchronously with this program's main form handle as sender, then frees the copy. The main
 * application's reply is returned, or zero if no window was found.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Interop;

using AudialsComponents;
using AudialsComponents.NotifierClient_Communication;
using BelsaTra.Utils;

namespace PrineVik
{
	public class TormeraAppNotifier
	{
		private const uint WM_COPYDATA = 0x004A;

		/// <summary>
		/// Read once when the singleton is built, so Program.mainForm must be set before Instance
		/// is first used.
		/// </summary>
		private IntPtr mainWindowHandle = Program.mainForm.Handle;

		/// <summary>
		/// These ids are registered by name, so the receiving process can resolve the same values
		/// with the same strings.
		/// </summary>
		private static uint WM_PRINEVIK_READY = User32.RegisterWindowMessage("WM_PRINEVIK_READY");
		private static uint WM_SHOW_AUDIALS = User32.RegisterWindowMessage("WM_SHOW_AUDIALS");
		private static uint WM_SHOW_BUY_NOW_DIALOG = User32.RegisterWindowMessage("WM_SHOW_BUY_NOW_DIALOG");
		private static uint WM_SHOW_UPDATE_DIALOG = User32.RegisterWindowMessage("WM_SHOW_UPDATE_DIALOG");
		private static uint WM_PLAYER_COMMAND = User32.RegisterWindowMessage("WM_PLAYER_COMMAND");
		private static uint WM_STOP_ALL = User32.RegisterWindowMessage("WM_STOP_ALL");
		private static uint WM_CHANGE_MINIMIZE_BEHAVIOR = User32.RegisterWindowMessage("WM_CHANGE_MINIMIZE_BEHAVIOR");
		private static uint WM_MINIMIZE_AUDIALS = User32.RegisterWindowMessage("WM_MINIMIZE_AUDIALS");
		private static uint WM_SHUTDOWN_AUDIALS = User32.RegisterWindowMessage("WM_SHUTDOWN_AUDIALS");

		public static TormeraAppNotifier Instance { get; private set; }


		static TormeraAppNotifier()
		{
			Instance = new TormeraAppNotifier();
		}

		/// <summary>
		/// Each Notify method returns the receiver's reply from SendMessage, or zero when the main
		/// window is not found.
		/// </summary>
		public IntPtr NotifyPrineVikReady()
		{
			Win32Structures.COPYDATASTRUCT copyDataStruct = new Win32Structures.COPYDATASTRUCT();
			copyDataStruct.dwData = new IntPtr(WM_PRINEVIK_READY);
			copyDataStruct.cbData = 0;
			copyDataStruct.lpData = IntPtr.Zero;

			Logger.Instance().PrineVikLog(LogLevels.logERROR, "Sending WM_PRINEVIK_READY message to Audials");
			return SendMessage(copyDataStruct);
		}

		public IntPtr NotifyShowTormera()
		{
			Win32Structures.COPYDATASTRUCT copyDataStruct = new Win32Structures.COPYDATASTRUCT();
			copyDataStruct.dwData = new IntPtr(WM_SHOW_AUDIALS);
			copyDataStruct.cbData = 0;
			copyDataStruct.lpData = IntPtr.Zero;

			Logger.Instance().PrineVikLog(LogLevels.logERROR, "Sending WM_SHOW_AUDIALS message to Audials");
			return SendMessage(copyDataStruct);
		}

		public IntPtr NotifyShowBuyNowDialog()
		{
			Win32Structures.COPYDATASTRUCT copyDataStruct = new Win32Structures.COPYDATASTRUCT();
			copyDataStruct.dwData = new IntPtr(WM_SHOW_BUY_NOW_DIALOG);
			copyDataStruct.cbData = 0;
			copyDataStruct.lpData = IntPtr.Zero;

			Logger.Instance().PrineVikLog(LogLevels.logERROR, "Sending WM_SHOW_BUY_NOW_DIALOG message to Audials");
			return SendMessage(copyDataStruct);
		}

		public IntPtr NotifyShowUpdateDialog()
		{
			Win32Structures.COPYDATASTRUCT copyDataStruct = new Win32Structures.COPYDATASTRUCT();
			copyDataStruct.dwData = new IntPtr(WM_SHOW_UPDATE_DIALOG);
			copyDataStruct.cbData = 0;
			copyDataStruct.lpData = IntPtr.Zero;

			Logger.Instance().PrineVikLog(LogLevels.logERROR, "Sending WM_SHOW_UPDATE_DIALOG message to Audials");
			return SendMessage(copyDataStruct);
		}

		/// <summary>
		/// The command value travels in cbData instead of a byte count, and lpData stays null, so
		/// the receiver reads no buffer. MinimizeBehavior is sent the same way below.
		/// </summary>
		public IntPtr NotifyPlayerCommand(PlayerCommand playerCommand)
		{
			Win32Structures.COPYDATASTRUCT copyDataStruct = new Win32Structures.COPYDATASTRUCT();
			copyDataStruct.dwData = new IntPtr(WM_PLAYER_COMMAND);
			copyDataStruct.cbData = (int) playerCommand;
			copyDataStruct.lpData = IntPtr.Zero;

			Logger.Instance().PrineVikLog(LogLevels.logERROR, "Sending WM_PLAYER_COMMAND message to Audials: " + playerCommand.ToString());
			return SendMessage(copyDataStruct);
		}

		public IntPtr NotifyStopAll()
		{
			Win32Structures.COPYDATASTRUCT copyDataStruct = new Win32Structures.COPYDATASTRUCT();
			copyDataStruct.dwData = new IntPtr(WM_STOP_ALL);
			copyDataStruct.cbData = 0;
			copyDataStruct.lpData = IntPtr.Zero;

			Logger.Instance().PrineVikLog(LogLevels.logERROR, "Sending WM_STOP_ALL message to Audials");
			return SendMessage(copyDataStruct);
		}

		public IntPtr NotifyChangeMinimizeBehavior(MinimizeBehavior minimizeBehavior)
		{
			Win32Structures.COPYDATASTRUCT copyDataStruct = new Win32Structures.COPYDATASTRUCT();
			copyDataStruct.dwData = new IntPtr(WM_CHANGE_MINIMIZE_BEHAVIOR);
			copyDataStruct.cbData = (int) minimizeBehavior;
			copyDataStruct.lpData = IntPtr.Zero;

			Logger.Instance().PrineVikLog(LogLevels.logERROR, "Sending WM_CHANGE_MINIMIZE_BEHAVIOR message to Audials");
			return SendMessage(copyDataStruct);
		}

		public IntPtr NotifyMinimizeTormera()
		{
			Win32Structures.COPYDATASTRUCT copyDataStruct = new Win32Structures.COPYDATASTRUCT();
			copyDataStruct.dwData = new IntPtr(WM_MINIMIZE_AUDIALS);
			copyDataStruct.cbData = 0;
			copyDataStruct.lpData = IntPtr.Zero;

			Logger.Instance().PrineVikLog(LogLevels.logERROR, "Sending WM_MINIMIZE_AUDIALS message to Audials");
			return SendMessage(copyDataStruct);
		}

		public IntPtr NotifyShutdownTormera()
		{
			Win32Structures.COPYDATASTRUCT copyDataStruct = new Win32Structures.COPYDATASTRUCT();
			copyDataStruct.dwData = new IntPtr(WM_SHUTDOWN_AUDIALS);
			copyDataStruct.cbData = 0;
			copyDataStruct.lpData = IntPtr.Zero;

			Logger.Instance().PrineVikLog(LogLevels.logERROR, "Sending WM_SHUTDOWN_AUDIALS message to Audials");
			return SendMessage(copyDataStruct);
		}

		/// <summary>
		/// SendMessage blocks until the receiver has handled the message, so the buffer may be
		/// freed right after it returns. Freeing it earlier would leave the receiver reading
		/// released memory.
		/// </summary>
		private IntPtr SendMessage(Win32Structures.COPYDATASTRUCT copyDataStruct)
		{
			IntPtr result = IntPtr.Zero;

			IntPtr copyDataBuffer = IntPtrAlloc(copyDataStruct);

			IntPtr audialsMainWindowHandle = AudialsMainWindow.Instance.GetHandle();
			if (IntPtr.Zero != audialsMainWindowHandle)
			{
				result = User32.SendMessage(audialsMainWindowHandle, WM_COPYDATA, mainWindowHandle, copyDataBuffer);
			}
			else
			{
				Logger.Instance().PrineVikLog(LogLevels.logWARNING, "Audials main window handle is NULL");
			}

			IntPtrFree(copyDataBuffer);

			return result;
		}

		/// <summary>
		/// Allocates unmanaged memory the size of the marshalled structure and copies the value
		/// into it. fDeleteOld is false because the memory is new. The caller owns the block and
		/// must release it with IntPtrFree.
		/// </summary>
		public static IntPtr IntPtrAlloc<T>(T param)
		{
			IntPtr retval = Marshal.AllocHGlobal(Marshal.SizeOf(param));
			Marshal.StructureToPtr(param, retval, false);
			return retval;
		}

		/// <summary>
		/// Throws on a zero pointer and otherwise releases memory from AllocHGlobal. Each allocated
		/// block must be freed exactly once.
		/// </summary>
		public static void IntPtrFree(IntPtr preAllocated)
		{
			if (IntPtr.Zero == preAllocated)
				throw new Exception("Go Home");
			Marshal.FreeHGlobal(preAllocated);
			preAllocated = IntPtr.Zero;
		}
		
	}
}
