/*----- PROTECTED REGION ID(BGAPI2.Events.DataStreamEventControl.Cs) ENABLED START -----*/
using BGAPI2.Exceptions;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace BGAPI2.Events
{
    public class DataStreamEventControl : EventControl
    {
        internal DataStream mDataStream;
        private NewBufferEventHandler mEventTable_NewBuffer;
        private BackgroundWorker backgroundWorker1 = new BackgroundWorker();

        public delegate void NewBufferEventHandler(object sender, NewBufferEventArgs e);

        [DllImport("bgapi2_genicam.dll", EntryPoint = "BGAPI2_DataStream_GetFilledBuffer")]
        private static extern int BGAPI2_DataStream_GetFilledBuffer(IntPtr pStream, ref IntPtr phBuffer, ulong iTimeout);

        [DllImport("bgapi2_genicam.dll", EntryPoint = "BGAPI2_DataStream_CancelGetFilledBuffer")]
        private static extern int BGAPI2_DataStream_CancelGetFilledBuffer(IntPtr pStream);

        public DataStreamEventControl()
        {
        }

        internal void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            bIsWorking = false;
        }

        internal void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            bIsWorking = true;
            Buffer newBuffer = new Buffer();

            do
            {
                try
                {
                    newBuffer = GetFilledBuffer(100);
                    if (newBuffer != null)
                    {
                        RaiseNewBufferEvent(ref newBuffer);
                    }
                }
                catch (BGAPI2.Exceptions.IException ie)
                {
                    Console.WriteLine("GetFilledBuffer; Exception occurred: " + ie.Message);
                }
            }
            while (!backgroundWorker1.CancellationPending);
            e.Cancel = true;
            bIsWorking = false;
        }

        public void RegisterNewBufferEvent(EventMode eventMode)
        {

            if (eventMode < EventMode.UNREGISTERED || eventMode > EventMode.EVENT_HANDLER)
            {
                ThrowBGAPI2Exception.start(Result.INVALID_PARAMETER, "The input EventMode is out of range.", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            backgroundWorker1.WorkerSupportsCancellation = true;
            if (mIsOpen == false)
            {
                ThrowBGAPI2Exception.start(Result.NOT_INITIALIZED, "The event interface is not inizialized. Possibly the object is not opened", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
            // UNREGISTERED keeps the current mode, which UnregisterNewBufferEvent needs.
            if (eventMode != EventMode.UNREGISTERED)
                EventMode = eventMode;
            if (eventMode == EventMode.EVENT_HANDLER)
            {
                RegisterEvent(EventIds.NEW_BUFFER_EVENT);
                backgroundWorker1.DoWork += new DoWorkEventHandler(backgroundWorker1_DoWork);
                backgroundWorker1.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker1_RunWorkerCompleted);
                backgroundWorker1.RunWorkerAsync();
                while (!bIsWorking)
                {
                    Thread.Sleep(0);
                }
            }
            else if (eventMode == EventMode.POLLING)
            {
                RegisterEvent(EventIds.NEW_BUFFER_EVENT);
            }
            else if (eventMode == EventMode.UNREGISTERED)
            {
                UnregisterNewBufferEvent();
            }
            else
            {
                ThrowBGAPI2Exception.start(Result.INVALID_PARAMETER, "The event mode " + eventMode + " is not implemented", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
        }

        public void UnregisterNewBufferEvent()
        {
            if (mIsOpen == false)
            {
                ThrowBGAPI2Exception.start(Result.NOT_INITIALIZED, "The event interface is not inizialized. Possibly the object is not opened", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
            if (this.EventMode == EventMode.EVENT_HANDLER)
            {
                backgroundWorker1.CancelAsync();
                while (bIsWorking)
                {
                    Thread.Sleep(0);
                }
                backgroundWorker1.DoWork -= new DoWorkEventHandler(backgroundWorker1_DoWork);
                backgroundWorker1.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(backgroundWorker1_RunWorkerCompleted);
                mEventTable_NewBuffer = null; // remove event
            }
            if (this.EventMode != EventMode.UNREGISTERED)
            {
                UnregisterEvent(EventIds.NEW_BUFFER_EVENT);
            }
            this.EventMode = EventMode.UNREGISTERED;
        }

        /*------------------------- GETFILLEDBUFFER method ------------------------------------------*/

        public Buffer GetFilledBuffer(ulong iTimeout)
        {
            IntPtr hBuffer = new IntPtr(0);

            int retVal = BGAPI2_DataStream_GetFilledBuffer(mBgapiBaseObj, ref hBuffer, iTimeout);
            if (retVal != Result.SUCCESS && retVal != Result.TIMEOUT)
            {
                ThrowBGAPI2Exception.start(retVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
            if (hBuffer == IntPtr.Zero)
            {
                return null;
            }
            else
            {
                foreach (KeyValuePair<string, Buffer> bufferEntry in mDataStream.BufferList)
                {
                    if (bufferEntry.Value.getInternalPtr() == hBuffer)
                    {
                        return bufferEntry.Value;
                    }
                }
                ThrowBGAPI2Exception.start(Result.ERROR, "No object found, that matches the given index.", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
                return null;
            }
        }

        /*------------------------ CANCELGETFILLEDBUFFER method ---------------------------*/

        public void CancelGetFilledBuffer()
        {
            int returnValue = 0;
            if ((returnValue = BGAPI2_DataStream_CancelGetFilledBuffer(mBgapiBaseObj)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(returnValue, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
        }

        /*------------------------ IMPLEMENTATION OF EVENT SYSTEM ------------------------*/
        public event NewBufferEventHandler NewBufferEvent
        {
            add
            {
                NewBufferEventHandler newBufferEventHandler = mEventTable_NewBuffer;
                NewBufferEventHandler comparand;

                do
                {
                    comparand = newBufferEventHandler;
                    NewBufferEventHandler newHandler = (NewBufferEventHandler)Delegate.Combine(comparand, value);
                    newBufferEventHandler = global::System.Threading.Interlocked.CompareExchange(ref mEventTable_NewBuffer, newHandler, comparand);
                } while (newBufferEventHandler != comparand);
            }
            remove
            {
                NewBufferEventHandler newBufferEventHandler = mEventTable_NewBuffer;
                NewBufferEventHandler comparand;

                do
                {
                    comparand = newBufferEventHandler;
                    NewBufferEventHandler newHandler = (NewBufferEventHandler)Delegate.Remove(comparand, value);
                    newBufferEventHandler = global::System.Threading.Interlocked.CompareExchange(ref mEventTable_NewBuffer, newHandler, comparand);
                } while (newBufferEventHandler != comparand);
            }
        }

        public void RegisterNewBufferEventHandler(NewBufferEventHandler pEventHandler)
        {
            if (pEventHandler == null)
            {
                ThrowBGAPI2Exception.start(Result.INVALID_PARAMETER, "Invalid EventHandler argument passed", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
            mEventTable_NewBuffer = pEventHandler;
        }

        protected virtual void RaiseNewBufferEvent()
        {
            // Read once, since another thread may remove the handler meanwhile.
            NewBufferEventHandler newBufferEventHandler = mEventTable_NewBuffer;
            if (newBufferEventHandler != null)
            {
                newBufferEventHandler(this, new NewBufferEventArgs(null));
            }
            else
            {
                Console.WriteLine("Fatal error: callback handler was deleted during operation! Event will be lost. ");
                backgroundWorker1.CancelAsync(); // stop worker thread
            }
        }

        protected virtual void RaiseNewBufferEvent(ref Buffer newBuffer)
        {
            // Read once, since another thread may remove the handler meanwhile.
            NewBufferEventHandler newBufferEventHandler = mEventTable_NewBuffer;
            if (newBufferEventHandler != null)
            {
                newBufferEventHandler(this, new NewBufferEventArgs(newBuffer));
            }
            else
            {
                Console.WriteLine("Fatal error: callback handler was deleted during operation! Event will be lost. ");
                backgroundWorker1.CancelAsync(); // stop worker thread
            }
        }

    }
}
/*----- PROTECTED REGION END -----*/	//	BGAPI2.Events.DataStreamEventControl.Cs
