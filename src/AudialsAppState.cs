/*
 * Tracks whether the main application is not running, starting, ready or shutting down, and raises
 * an event on each real change. State comes from two sources: messages passed in by the command
 * dispatcher and the Exited event of the watched process, which is marshalled to the UI thread.
 * The single instance hooks its own change event, so every move into startup re-attaches the exit
 * watcher to the new process.
 */
using System;
using System.Diagnostics;

using AudialsComponents;
using BelsaTra.Utils;

namespace PrineVik
{
	public class AudialsAppState
	{
		public enum AppState
		{
			AppState_NotRunning = 0,
			AppState_InStartup,
			AppState_Ready,
			AppState_InShutdown
		}

		/// <summary>
		/// The initial state depends on whether the process is already running when the instance is
		/// built: Ready if it is, NotRunning otherwise.
		/// </summary>
		private AppState audialsRunningState = PrineVikUtils.IsTormeraRunning() ? AppState.AppState_Ready : AppState.AppState_NotRunning;


		/// <summary>
		/// Initialize runs right after construction, so the exit watcher and the internal handler
		/// are in place before any other class can reach Instance.
		/// </summary>
		static AudialsAppState()
		{
			Instance = new AudialsAppState();
			Instance.Initialize();
		}

		public static AudialsAppState Instance { get; private set; }

		// property AudialsRunningState
		public AppState AudialsRunningState
		{
			get
			{
				return audialsRunningState;
			}
			set
			{
				// Setting the current value again raises no event, so a repeated message of the
				// same kind does not notify subscribers twice.
				if (audialsRunningState != value)
				{
					audialsRunningState = value;
					raiseAppStateChangedEvent();
				}
			}
		}

		private void Initialize()
		{
			// The instance subscribes to its own event first, so the backing field is non-null
			// before any outside subscriber is added.
			AudialsRunningStateChangedEvent += new EventHandler(AudialsAppState_AudialsRunningStateChangedEvent);

			AddExitedEventHandlerToAudialsProcess();
		}

		void AudialsAppState_AudialsRunningStateChangedEvent(object sender, EventArgs e)
		{
			// A new startup means a new process, so the Exited handler has to be attached again.
			// Without this, a restarted application's exit would never reset the state to
			// NotRunning.
			if (AudialsRunningState == AppState.AppState_InStartup)
			{
				AddExitedEventHandlerToAudialsProcess();
			}
		}

		private void AddExitedEventHandlerToAudialsProcess()
		{
			Process audialsProcess = PrineVikUtils.GetTormeraProcess();
			if (audialsProcess != null)
			{
				// Any exception while enabling events or attaching the handler is ignored. In that
				// case only incoming messages change the state.
				try
				{
					audialsProcess.EnableRaisingEvents = true;
					audialsProcess.Exited += new System.EventHandler(audialsProcess_Exited);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Exited comes on a pool thread; the state is changed on the UI thread, where the messages
		/// of the main application change it too.
		/// </summary>
		void audialsProcess_Exited(object sender, EventArgs e)
		{
			UIDispatcher.BeginInvoke(() => AudialsRunningState = AppState.AppState_NotRunning);
		}


		// event AudialsRunningStateChanged
		event EventHandler AudialsRunningStateChangedEvent;

		public event EventHandler AudialsRunningStateChanged
		{
			add
			{
				if (this.AudialsRunningStateChangedEvent != null)
				{
					lock (AudialsRunningStateChangedEvent)
					{
						AudialsRunningStateChangedEvent += value;
					}
				}
				else
				{
					// This branch runs only while no handler is attached. Otherwise the new
					// handler is combined with the existing ones under a lock.
					AudialsRunningStateChangedEvent = new EventHandler(value);
				}
			}
			remove
			{
				if (AudialsRunningStateChangedEvent != null)
				{
					lock (AudialsRunningStateChangedEvent)
					{
						AudialsRunningStateChangedEvent -= value;
					}
				}
			}
		}

		private void raiseAppStateChangedEvent()
		{
			if (AudialsRunningStateChangedEvent != null)
				AudialsRunningStateChangedEvent(this, new EventArgs());
		}

	}
}
