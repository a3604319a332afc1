using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ComponentModel;

using BGAPI2.Exceptions;
using BGAPI2.Constants;

namespace BGAPI2.Events
{



	/// <summary>
	/// Adds plug-and-play event handling to an interface handle. Events are either polled with
	/// GetPnPEvent or fetched by a background worker that passes them to the registered handlers.
	/// </summary>
	public class InterfaceEventControl : EventControl
	{
		//P/Invoke imported unmanaged functions from driver dll
		[DllImport(Global.bgapi2_dll, CharSet = CharSet.Ansi)]
		static extern int BGAPI2_GetCurrentEvent(IntPtr pBaseModule, IntPtr pphEvent, UInt64 iTimeout);
		[DllImport(Global.bgapi2_dll, CharSet = CharSet.Ansi)]
		static extern int BGAPI2_Interface_CancelGetPnPEvent(IntPtr pInterface);


		// Background worker that can handle asynchronous event processing
		BackgroundWorker backgroundWorker1 = new BackgroundWorker();



		/// <summary>
		/// sets the EventMode to one of the possibilities
		/// </summary>
		/// <param name="eventMode">EVENT_HANDLER, POLLING or UNREGISTERED</param>
		public void RegisterPnPEvent(EventMode eventMode)
		{
			// Values below zero or above EVENT_HANDLER are rejected before any state changes.
			if (eventMode < 0 || eventMode > EventMode.EVENT_HANDLER)
			{
				ThrowBGAPI2Exception.start((int)ErrorList.BGAPI2_RETVAL.BGAPI2_RETVAL_ERROR_INVALIDPARAMETER, "The input EventMode is out of range.", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}

			// configure the background worker thread and make it react on RunWorkerCompleted and DoWork
			backgroundWorker1.WorkerSupportsCancellation = true;

			if (!mIsOpen)
			{
				ThrowBGAPI2Exception.start((int)ErrorList.BGAPI2_RETVAL.BGAPI2_RETVAL_INTERNAL_ERROR, "The event interface is not initialized. Possibly the object is not opened", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}

			// The mode is stored before registering, so UnregisterPnPEvent can later tell whether
			// a worker has to be stopped; UNREGISTERED keeps the current mode for it.
			if (eventMode != EventMode.UNREGISTERED)
				this.EventMode = eventMode;
		   
			if (eventMode == EventMode.POLLING)
			{
				RegisterEvent((int)ErrorList.BGAPI2_EVENTTYPE.BGAPI2_EVENTTYPE_INTERFACE_PNP_EVENT);
			}
			else if (eventMode == EventMode.EVENT_HANDLER)
			{
				RegisterEvent((int)ErrorList.BGAPI2_EVENTTYPE.BGAPI2_EVENTTYPE_INTERFACE_PNP_EVENT);
				backgroundWorker1.DoWork += new DoWorkEventHandler(backgroundWorker1_DoWork);
				backgroundWorker1.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker1_RunWorkerCompleted);
				// Busy-waits until DoWork has set bIsWorking, so this method returns only once the
				// worker loop is running.
				backgroundWorker1.RunWorkerAsync();
				while (bIsWorking == false)
					global::System.Threading.Thread.Sleep(0);
			}
			else if (eventMode == EventMode.UNREGISTERED)
			{
				UnregisterPnPEvent();
			}
			else
			{
				ThrowBGAPI2Exception.start((int)ErrorList.BGAPI2_RETVAL.BGAPI2_RETVAL_ERROR_INVALIDPARAMETER, "The event mode " + eventMode + " is not implemented", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}
		}

		internal void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// This is the task finished:
			bIsWorking = false;
		}

		/// <summary>
		/// Each fetch waits at most 100 ms, so cancellation is checked at least that often. SDK
		/// exceptions are logged and the loop keeps going.
		/// </summary>
		internal void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
		{
			// run all background tasks here

			bIsWorking = true;

			PnPEvent thisPnPEvent = new PnPEvent();

			do
			{
				try
				{

					if (GetPnPEvent(ref thisPnPEvent, 100))
					{
						RaisePnPEvent(ref thisPnPEvent);
					}

				}
				catch (Exceptions.IException ie)
				{
					global::System.Console.WriteLine("GetPnPEvent; Exception occurred: " + ie.Message);
				}
			} while (!backgroundWorker1.CancellationPending);

			// Indicate that the task was canceled.
			e.Cancel = true;
			// Cleared here as well as in RunWorkerCompleted, so the wait in UnregisterPnPEvent
			// ends as soon as the loop has left.
			bIsWorking = false;
		}


		/// <summary>
		/// Stops the PNP event and unregisters it.
		/// </summary>
		public void UnregisterPnPEvent()
		{
			if (!mIsOpen)
			{
				ThrowBGAPI2Exception.start((int)ErrorList.BGAPI2_RETVAL.BGAPI2_RETVAL_INTERNAL_ERROR, "The event interface is not inizialized. Possibly the object is not opened", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}

			// The worker is stopped and awaited first, so no GetPnPEvent call is running once the
			// event type is unregistered.
			if (this.EventMode == EventMode.EVENT_HANDLER)
			{
				backgroundWorker1.CancelAsync();
				while (bIsWorking == true)
					global::System.Threading.Thread.Sleep(0);
				backgroundWorker1.DoWork -= new DoWorkEventHandler(backgroundWorker1_DoWork);
				backgroundWorker1.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(backgroundWorker1_RunWorkerCompleted);

				// Drops every attached handler, so handlers must be attached again after a later
				// EVENT_HANDLER registration.
				mPnPEventCallback = null;
			}
			// Skipped when nothing is registered, so the native unregister runs only for a
			// registered event type.
			if (this.EventMode != EventMode.UNREGISTERED)
			{
				UnregisterEvent((int)ErrorList.BGAPI2_EVENTTYPE.BGAPI2_EVENTTYPE_INTERFACE_PNP_EVENT);
			}

			this.EventMode = EventMode.UNREGISTERED;
		}




		/// <summary>
		/// Aborts a Wait for a Interface event (PnPEvent)
		/// </summary>
		public void CancelGetPnPEvent()
		{
			int returnValue = 0;

			if ((returnValue = BGAPI2_Interface_CancelGetPnPEvent(mBgapiBaseObj)) != 0)
			{
				ThrowBGAPI2Exception.start(returnValue, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}
		}
    

		/// <summary>
		/// Gets a PnPEvent object.
		/// </summary>
		/// <param name="pnpEvent">pointer to the PnPEvent object to be filled with the information</param>
		/// <param name="iTimeout">time to wait for a new event. If no timeout is given the operation should return </param>
		/// <returns>true, if an event was received</returns>
		public bool GetPnPEvent(ref PnPEvent pnpEvent, UInt64 iTimeout)
		{
			// NO_EVENT means the timeout ran out with nothing queued. That case returns false
			// instead of throwing.
			int retVal = BGAPI2_GetCurrentEvent(mBgapiBaseObj, pnpEvent.getInternalPtr(), iTimeout);

			if ((int)ErrorList.BGAPI2_RETVAL.BGAPI2_RETVAL_NO_EVENT == retVal)
			{
				return false;
			}
			else if (retVal != 0)
			{
				ThrowBGAPI2Exception.start(retVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}

			return true;
		}



		//
		//############################################################################################################
		//

		#region Events with userhandler functions
		// The user can register a handler function which gets executed when the event happens.



		//##################################################################

		/**
		* Delegate plus event definition
		*/

		/// <summary>
		/// This delegate is the declaration of the PNP Event being invoked if the event occures. 
		/// Attach this delegate to an eventhandler and use the RegisterPnPEventHandler(...) method
		/// to register the event.
		/// </summary>
		/// <param name="sender">event instanc, which raises the event</param>
		/// <param name="e">e contains the event parameters</param>
		public delegate void PnPEventHandler(object sender, PnPEventArgs e);

		//
		//##################################################################
		//

		private PnPEventHandler mPnPEventCallback;
    
		/// <summary>
		/// The PnPEvent informs about devices attached to or missing from the interface. 
		/// </summary>
		public event PnPEventHandler PnPEvent
		{
			// Lock-free add. It retries until no other thread has swapped the delegate between the
			// read and the CompareExchange.
			add
			{
				PnPEventHandler pnpEventHandler;
				PnPEventHandler tmp = mPnPEventCallback;
				do
				{
					pnpEventHandler = tmp;
					PnPEventHandler newHandler = (PnPEventHandler)Delegate.Combine(pnpEventHandler, value);
					tmp = global::System.Threading.Interlocked.CompareExchange<PnPEventHandler>(ref mPnPEventCallback, newHandler, pnpEventHandler);
				} while (tmp != pnpEventHandler);
			}
			// Same retry pattern as add. Removing a handler that is not attached leaves the list
			// unchanged.
			remove
			{
				PnPEventHandler pnpEventHandler;
				PnPEventHandler tmp = mPnPEventCallback;
				do
				{
					pnpEventHandler = tmp;
					PnPEventHandler newHandler = (PnPEventHandler)Delegate.Remove(pnpEventHandler, value);
					tmp = global::System.Threading.Interlocked.CompareExchange<PnPEventHandler>(ref mPnPEventCallback, newHandler, pnpEventHandler);
				} while (tmp != pnpEventHandler);
			}
		}

		/// <summary>
		/// Registers the event handler method to be called when a new PNP Event occurs on this interface while
		/// listening. This method only needs to be used if EventMode.EVENT_HANDLER is used.
		/// </summary>
		public void RegisterPnPEventHandler(PnPEventHandler pEventHandler)
		{
			if (pEventHandler == null)
			{
				ThrowBGAPI2Exception.start((int)ErrorList.BGAPI2_RETVAL.BGAPI2_RETVAL_ERROR_INVALIDPARAMETER, "Invalid EventHandler argument passed", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}

			// Replaces, rather than adds to, any handlers attached through the PnPEvent event.
			mPnPEventCallback = pEventHandler;
		}





		//
		//##################################################################
		//
		/// <summary>
		/// wraps the native event to the managed PnPEvent event. Only used in Events of EventMode.EVENT_HANDLER
		/// </summary>
		/// <param name="newPnPEvent">the received pnp event</param>
		protected virtual void RaisePnPEvent(ref PnPEvent newPnPEvent)
		{
			// Runs on the worker thread. No further event is fetched until the handlers return. The
			// handler is read once, since another thread may remove it meanwhile.
			PnPEventHandler pnpEventCallback = mPnPEventCallback;
			if (pnpEventCallback != null)
			{
				pnpEventCallback(this, new PnPEventArgs(newPnPEvent.ID, newPnPEvent.SerialNumber, newPnPEvent.GetPnPType()));
			}
			else
			{
				global::System.Console.WriteLine("Fatal error: callback handler was deleted during operation! Event will be lost. ");
				// With no handler left, the worker stops itself after this event.
				backgroundWorker1.CancelAsync();
			}
		}

		//END of EVENT Wrapper







}

		#endregion
} //end of namespace
