using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ComponentModel;

using BGAPI2.Exceptions;
using BGAPI2.Constants;

namespace BGAPI2.Events
{
	/// <summary>
	/// Device-side counterpart of InterfaceEventControl. It fetches device events by polling
	/// GetDeviceEvent or through a background worker that calls the registered handlers.
	/// </summary>
	public class DeviceEventControl : EventControl
	{
		//P/Invoke
		[DllImport(Global.bgapi2_dll, CharSet = CharSet.Ansi)]
		static extern int BGAPI2_GetCurrentEvent(IntPtr pBaseModule, IntPtr pphEvent, UInt64 iTimeout);
		[DllImport(Global.bgapi2_dll, CharSet = CharSet.Ansi)]
		static extern int BGAPI2_Device_CancelGetDeviceEvent(IntPtr pDevice);

		BackgroundWorker backgroundWorker1 = new BackgroundWorker();


		/// <summary>
		/// sets the EventMode to one of the possibilities
		/// </summary>
		/// <param name="eventMode">EVENT_HANDLER, POLLING or UNREGISTERED</param>
		public void RegisterDeviceEvent(EventMode eventMode)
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
				ThrowBGAPI2Exception.start((int)ErrorList.BGAPI2_RETVAL.BGAPI2_RETVAL_INTERNAL_ERROR, "The event interface is not inizialized. Possibly the object is not opened", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}

			// Stored before registering, so UnregisterDeviceEvent knows whether a worker is
			// running; for UNREGISTERED it keeps the current mode, which UnregisterDeviceEvent needs.
			if (eventMode != EventMode.UNREGISTERED)
				this.EventMode = eventMode;

			if (eventMode == EventMode.POLLING)
			{
				RegisterEvent((int)ErrorList.BGAPI2_EVENTTYPE.BGAPI2_EVENTTYPE_DEVICE_EVENT);
			}
			else if (eventMode == EventMode.EVENT_HANDLER)
			{
				RegisterEvent((int)ErrorList.BGAPI2_EVENTTYPE.BGAPI2_EVENTTYPE_DEVICE_EVENT);
				backgroundWorker1.DoWork += new DoWorkEventHandler(backgroundWorker1_DoWork);
				backgroundWorker1.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker1_RunWorkerCompleted);
				backgroundWorker1.RunWorkerAsync();
				// Busy-waits until DoWork has set bIsWorking, so the loop is live when this
				// returns.
				while (bIsWorking == false)
					global::System.Threading.Thread.Sleep(0);
			}
			else if (eventMode == EventMode.UNREGISTERED)
			{
				UnregisterDeviceEvent();
			}
			else
			{
				ThrowBGAPI2Exception.start((int)ErrorList.BGAPI2_RETVAL.BGAPI2_RETVAL_ERROR_INVALIDPARAMETER, "The event mode "+eventMode+" is not implemented", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}
		}


		/// <summary>
		/// Stops a Device Event and unregisters it.
		/// </summary>
		public void UnregisterDeviceEvent()
		{

			if (!this.mIsOpen)
			{
				ThrowBGAPI2Exception.start((int)ErrorList.BGAPI2_RETVAL.BGAPI2_RETVAL_INTERNAL_ERROR, "The event interface is not inizialized. Possibly the object is not opened", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}

			// The worker is stopped and awaited before the event type is unregistered, so no fetch
			// overlaps the unregister.
			if (this.EventMode == EventMode.EVENT_HANDLER)
			{
				backgroundWorker1.CancelAsync();
				while (bIsWorking == true)
					global::System.Threading.Thread.Sleep(0);
				backgroundWorker1.DoWork -= new DoWorkEventHandler(backgroundWorker1_DoWork);
				backgroundWorker1.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(backgroundWorker1_RunWorkerCompleted);

				// Clears every attached handler. They must be attached again after re-registering.
				mDeviceEventCallback = null;
			}
			// The native unregister runs only when an event type is currently registered.
			if (this.EventMode != EventMode.UNREGISTERED)
			{
				UnregisterEvent((int)ErrorList.BGAPI2_EVENTTYPE.BGAPI2_EVENTTYPE_DEVICE_EVENT);
			}

			this.EventMode = EventMode.UNREGISTERED;
		}

        
		/// <summary>
		/// Aborts a Wait for a Device Event, which was issued by passing a timeout value != 0 to GetDeviceEvent.
		/// </summary>
		public void CancelGetDeviceEvent()
		{
			int returnValue = 0;

			// Only ends a wait started with a nonzero timeout in GetDeviceEvent.
			if ((returnValue = BGAPI2_Device_CancelGetDeviceEvent(mBgapiBaseObj)) != 0)
				ThrowBGAPI2Exception.start(returnValue, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
		}

		/// <summary>
		/// Returns a new Event from event message queue
		/// </summary>
		/// <param name="dEvent">A reference to some preallocated Device Event memory</param>
		/// <param name="iTimeout">A timeout in milliseconds for waiting for an event</param>
		/// <returns>true, if an event is available in queue</returns>
		public bool GetDeviceEvent(ref DeviceEvent dEvent, UInt64 iTimeout)
		{
			// NO_EVENT means the timeout ran out with an empty queue. It gives false rather than
			// an exception.
			int retVal = BGAPI2_GetCurrentEvent(mBgapiBaseObj, dEvent.getInternalPtr(), iTimeout);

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


		#region Device Event with callbackhandle implementation, internal to the API
		
		//##################################################################

		/**
		* Delegate plus event definition
		*/

		/// <summary>
		/// This delegate is the declaration of the DeviceEvent being invoked if the event occures. 
		/// Attach this delegate to an eventhandler and use the RegisterDeviceEventHandler(...) method
		/// to register the event.
		/// </summary>
		/// <param name="sender">event instanc, which raises the event</param>
		/// <param name="e">e contains the event parameters</param>
		public delegate void DeviceEventHandler(Object sender, DeviceEventArgs e);
		//
		//##################################################################
		//
		private DeviceEventHandler mDeviceEventCallback;
		
		/// <summary>
		/// The DeviceEvent informs about asynchronous occured events, like buffer problems or camera errors.
		/// It should only be used for information purpose, no heavy actions must be implemented, because
		/// the event thread is blocked during execution.
		/// </summary>
        public event DeviceEventHandler DeviceEvent
		{
			// Lock-free add. It retries until the CompareExchange sees the same delegate that was
			// combined.
			add
			{
				DeviceEventHandler devEventhandler;
				DeviceEventHandler tmp = mDeviceEventCallback;
				do
				{
					devEventhandler = tmp;
					DeviceEventHandler newHandler = (DeviceEventHandler)Delegate.Combine(devEventhandler, value);
					tmp = global::System.Threading.Interlocked.CompareExchange<DeviceEventHandler>(ref mDeviceEventCallback, newHandler, devEventhandler);
				} while (tmp != devEventhandler);
			}
			// Same retry pattern for removal.
			remove
			{
				DeviceEventHandler devEventhandler;
				DeviceEventHandler tmp = mDeviceEventCallback;
				do
				{
					devEventhandler = tmp;
					DeviceEventHandler newHandler = (DeviceEventHandler)Delegate.Remove(devEventhandler, value);
					tmp = global::System.Threading.Interlocked.CompareExchange<DeviceEventHandler>(ref mDeviceEventCallback, newHandler, devEventhandler);
				} while (tmp != devEventhandler);
			}
		}

		/// <summary>
		/// Registers the event handler method to be called when a new DEVICE Event occurs on this device.
		/// </summary>
		/// <param name="pDevEvenHandler">the handler method to be registerd</param>
		public void RegisterDeviceEventHandler(DeviceEventHandler pDevEvenHandler)
		{
			if (pDevEvenHandler == null)
			{
				ThrowBGAPI2Exception.start((int)ErrorList.BGAPI2_RETVAL.BGAPI2_RETVAL_ERROR_INVALIDPARAMETER, "Invalid EventHandler argument passed", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}
			// Replaces any handlers attached through the DeviceEvent event.
			mDeviceEventCallback = pDevEvenHandler;
		}

		#region private stuff

		//
		//##################################################################
		//
		/// <summary>
		/// Invokes the registered event handler with the received DEVICE Event.
        /// This method will take over the invocation and convert the Event to a "managed" one.
		/// </summary>
		/// <param name="devevent">the Event structure containig the information</param>
		protected virtual void RaiseDeviceEvent(ref DeviceEvent devevent)
		{
			// Runs on the worker thread. A slow handler delays the next fetch. The handler is read
			// once, since another thread may remove it meanwhile.
			DeviceEventHandler deviceEventCallback = mDeviceEventCallback;
			if (deviceEventCallback != null)
			{
				deviceEventCallback(this, new DeviceEventArgs(devevent.ID, devevent.Name, devevent.Timestamp));
			}
			else
			{
				global::System.Console.WriteLine("Fatal error: callback handler was deleted during operation! Event will be lost. ");
				// Without a handler the worker stops after this event.
				backgroundWorker1.CancelAsync();
			}
		}

		internal void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// This is the task finished:
			bIsWorking = false;
		}

		/// <summary>
		/// Each fetch waits at most 100 ms, which bounds how long cancellation takes to be noticed.
		/// SDK exceptions are logged and the loop continues.
		/// </summary>
		internal void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
		{
			// run all background tasks here

			bIsWorking = true;

			DeviceEvent thisDeviceEvent = new DeviceEvent();

			do
			{
				try
				{

					if (GetDeviceEvent(ref thisDeviceEvent, 100))
					{
						RaiseDeviceEvent(ref thisDeviceEvent);
					}

				}
				catch (Exceptions.IException ie)
				{
					global::System.Console.WriteLine("GetDeviceEvent; Exception occurred: " + ie.Message);
				}
			} while (!backgroundWorker1.CancellationPending);

			// Indicate that the task was canceled.
			e.Cancel = true;
			// Also cleared here so UnregisterDeviceEvent's wait ends as soon as the loop exits.
			bIsWorking = false;
		}

		#endregion

		//END of EVENT Wrapper

		#endregion
	}
} //end of namespace
