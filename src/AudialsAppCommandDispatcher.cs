/*
 * Routes numbered window messages from the main application to the tray program's state holders.
 * The caller passes each incoming command id together with its parameter size and pointer.
 * DispatchCommand compares the id with the registered message ids below and calls the matching
 * handler. Player and stop-all messages update flags on the menu data model. Startup and shutdown
 * messages move AudialsAppState through its states, and account or license messages are handed to
 * DialogAPIDelayedInitializer. A close-tray message ends the tray application.
 */
using System;
using System.Runtime.InteropServices;

using BelsaTra.Utils;
using AudialsComponents;
using AudialsComponents.NotifierClient_Communication;

namespace PrineVik
{
	public class AudialsAppCommandDispatcher
	{
		/// <summary>
		/// RegisterWindowMessage returns the same id for the same string in every process of the
		/// session, so these ids match the sender's. They are resolved once at class load and are
		/// not compile-time constants, which is why DispatchCommand uses an if/else chain instead
		/// of a switch.
		/// </summary>
		private static uint WM_PLAYER_FUNCTION_AVAILABLE = User32.RegisterWindowMessage("WM_PLAYER_FUNCTION_AVAILABLE");
		private static uint WM_STOP_ALL_AVAILABLE = User32.RegisterWindowMessage("WM_STOP_ALL_AVAILABLE");
		private static uint WM_INITIATING_STARTUP = User32.RegisterWindowMessage("WM_INITIATING_STARTUP");
		private static uint WM_STARTUP_COMPLETE = User32.RegisterWindowMessage("WM_STARTUP_COMPLETE");
		private static uint WM_SHUTTING_DOWN = User32.RegisterWindowMessage("WM_SHUTTING_DOWN");
		private static uint WM_CLOSE_AUDIALS_TRAY = User32.RegisterWindowMessage("WM_CLOSE_AUDIALS_TRAY");
		private static uint WM_AUDIALS_ACCOUNT_CHANGED = User32.RegisterWindowMessage("WM_AUDIALS_ACCOUNT_CHANGED");
		private static uint WM_AUDIALS_LICENSE_CHANGED = User32.RegisterWindowMessage("WM_AUDIALS_LICENSE_CHANGED");


		/// <summary>
		/// Returns true when the command is one of the eight registered ids and its handler ran,
		/// and false otherwise, so the caller can handle unknown messages itself. Handlers run
		/// synchronously on the caller's thread.
		/// </summary>
		public bool DispatchCommand(uint command, int commandParamSize, IntPtr commandParams)
		{
            bool retval = true;
			if (WM_PLAYER_FUNCTION_AVAILABLE == command)
			{
				Logger.Instance().PrineVikLog(LogLevels.logERROR, "Received WM_PLAYER_FUNCTION_AVAILABLE message from Audials");
				OnPlayerFunctionAvailable(commandParamSize, commandParams);
			}
			else if (WM_STOP_ALL_AVAILABLE == command)
			{
				Logger.Instance().PrineVikLog(LogLevels.logERROR, "Received WM_STOP_ALL_AVAILABLE message from Audials");
				OnStopAllAvailable(commandParamSize, commandParams);
			}
			else if (WM_INITIATING_STARTUP == command)
			{
				Logger.Instance().PrineVikLog(LogLevels.logERROR, "Received WM_INITIATING_STARTUP message from Audials");
				OnInitiatingStartup();
			}
			else if (WM_STARTUP_COMPLETE == command)
			{
				Logger.Instance().PrineVikLog(LogLevels.logERROR, "Received WM_STARTUP_COMPLETE message from Audials");
				OnStartupComplete();
			}
			else if (WM_SHUTTING_DOWN == command)
			{
				Logger.Instance().PrineVikLog(LogLevels.logERROR, "Received WM_SHUTTING_DOWN message from Audials");
				OnShuttingDown();
			}
			else if (WM_CLOSE_AUDIALS_TRAY == command)
			{
				Logger.Instance().PrineVikLog(LogLevels.logERROR, "Received WM_CLOSE_AUDIALS_TRAY message from Audials");
				OnCloseAudialsTray();
			}
			else if (WM_AUDIALS_ACCOUNT_CHANGED == command)
			{
				Logger.Instance().PrineVikLog(LogLevels.logERROR, "Received WM_AUDIALS_ACCOUNT_CHANGED message from Audials");
				DialogAPIDelayedInitializer.Instance.OnTormeraAccountChanged();
			}
			else if (WM_AUDIALS_LICENSE_CHANGED == command)
			{
				Logger.Instance().PrineVikLog(LogLevels.logERROR, "Received WM_AUDIALS_LICENSE_CHANGED message from Audials");
				DialogAPIDelayedInitializer.Instance.OnTormeraLicenseChanged();
			}
			else
			{
                // Any other id, including unregistered values, falls through here without side
                // effects.
                retval = false;
			}
            return retval;
		}

		/// <summary>
		/// Reads six flag bytes in a fixed order: play, stop, pause, next, previous, paused. For
		/// example, bytes 1,1,0,1,0,0 enable play, stop and next, disable pause and previous, and
		/// mark the player as not paused.
		/// </summary>
		private void OnPlayerFunctionAvailable(int commandParamSize, IntPtr commandParams)
		{
			const int playerStateSize = 6;
			// A null pointer or fewer than six bytes leaves every player flag at its previous
			// value. Extra bytes beyond six are ignored.
			if (commandParams == IntPtr.Zero || commandParamSize < playerStateSize)
			{
				Logger.Instance().PrineVikLog(LogLevels.logWARNING, "WM_PLAYER_FUNCTION_AVAILABLE message has too few parameters");
				return;
			}

			byte[] paramArray = new byte[playerStateSize];
			Marshal.Copy(commandParams, paramArray, 0, playerStateSize);

			PrineVikMenuDataModel.Instance.PlayerState.PlayEnabled = paramArray[0] != 0;
			PrineVikMenuDataModel.Instance.PlayerState.StopEnabled = paramArray[1] != 0;
			PrineVikMenuDataModel.Instance.PlayerState.PauseEnabled = paramArray[2] != 0;
			PrineVikMenuDataModel.Instance.PlayerState.NextEnabled = paramArray[3] != 0;
			PrineVikMenuDataModel.Instance.PlayerState.PreviousEnabled = paramArray[4] != 0;
			PrineVikMenuDataModel.Instance.PlayerState.IsPaused = paramArray[5] != 0;
		}

		/// <summary>
		/// Only the size is used, as a flag: any nonzero size means stop-all is available, and the
		/// pointer is never read.
		/// </summary>
		private void OnStopAllAvailable(int commandParamSize, IntPtr commandParams)
		{
			PrineVikMenuDataModel.Instance.StopAllAvailable = commandParamSize != 0;
		}

		private void OnInitiatingStartup()
		{
			AudialsAppState.Instance.AudialsRunningState = AudialsAppState.AppState.AppState_InStartup;
		}

		private void OnStartupComplete()
		{
			AudialsAppState.Instance.AudialsRunningState = AudialsAppState.AppState.AppState_Ready;
		}

		private void OnShuttingDown()
		{
			AudialsAppState.Instance.AudialsRunningState = AudialsAppState.AppState.AppState_InShutdown;
		}

		/// <summary>
		/// Ends the tray process's message loops, so the tray closes at the main application's
		/// request.
		/// </summary>
		private void OnCloseAudialsTray()
		{
			System.Windows.Forms.Application.Exit();
		}

	}
}
