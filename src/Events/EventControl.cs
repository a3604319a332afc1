using System;
using System.Runtime.InteropServices;

namespace BGAPI2.Events
{
    /// <summary>
    /// represents the events of the bgapi2
    /// </summary>
    public partial class EventControl
    {
        /// <summary>
        /// EventMode of the event.
        /// </summary>
        public EventMode EventMode { get; protected set; }

        /// <summary>
        /// Returns whether the event handling is working.
        /// </summary>
        /// <returns></returns>
        public Boolean isWorking()
        {
            return bIsWorking;
        }

        /// <summary>
        /// method can be used to register a custom event with custom_id in bgapi2
        /// </summary>
        /// <param name="custom_id">Custom ID identifier. Have to be greater or equal to 1000</param>
        public void RegisterCustomEvent(int custom_id)
        {
            if (!mIsOpen)
            {
                ThrowBGAPI2Exception.start(Result.NOT_INITIALIZED, "The event interface is not inizialized. Possibly the object is not opened", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            // Ids below 1000 are refused with error -1009, so custom events cannot use the range
            // below it.
            if (custom_id >= 1000)
            {
                RegisterEvent(custom_id);
            }
            else
            {
                ThrowBGAPI2Exception.start(Result.INVALID_PARAMETER,Global.getInstance().GetLastError(),global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
        }


        /// <summary>
        /// method can be used to unregister a custom event with custom_id in bgapi2.
        /// </summary>
        /// <param name="custom_id">Custom ID identifier. Have to be greater or equal to 1000</param>
        public void UnregisterCustomEvent(int custom_id)
        {
            if (!mIsOpen)
            {
                ThrowBGAPI2Exception.start(Result.NOT_INITIALIZED, "The event interface is not inizialized. Possibly the object is not opened", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            if (custom_id >= 1000)
            {
                UnregisterEvent(custom_id);
            }
            else
            {
                ThrowBGAPI2Exception.start(Result.INVALID_PARAMETER, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
        }

        /// <summary>
        /// registers a event
        /// </summary>
        /// <param name="id">event id</param>
        internal void RegisterEvent(int id)
        {
            IntPtr pphEvent = new IntPtr(0);
            int i_retval;

            if (!mIsOpen) 
            {
                ThrowBGAPI2Exception.start(Result.NOT_INITIALIZED, "The event interface is not inizialized. Possibly the object is not opened", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            // Events are always registered with the mode held in eventmode, which defaults to
            // EVENT_HANDLER.
            i_retval = BGAPI2_RegisterEvent(mBgapiBaseObj, id, ref pphEvent, eventmode);
            
            if (i_retval != 0) 
            {
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            // Only the last registered event handle is kept; registering several ids overwrites
            // it.
            mpEvent = pphEvent;
        }


        /// <summary>
        /// unregisters a event
        /// </summary>
        /// <param name="id">event id</param>
        internal void UnregisterEvent(int id)
        {
            int i_retval;

            if (!mIsOpen) 
            {
                ThrowBGAPI2Exception.start(Result.NOT_INITIALIZED, "The event interface is not inizialized. Possibly the object is not opened", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            i_retval = BGAPI2_UnregisterEvent(mBgapiBaseObj, id);
            
            if (i_retval != 0) 
            {
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            // The stored handle is cleared regardless of which id was unregistered.
            mpEvent = new IntPtr(0);
        }

        //for internal use only
        [DllImport("bgapi2_genicam.dll")]
        static extern int BGAPI2_RegisterEvent( IntPtr pBaseModule, int eventid, ref IntPtr pphEvent, IntPtr eventmode);

        [DllImport("bgapi2_genicam.dll")]
        static extern int BGAPI2_UnregisterEvent(IntPtr pBaseModule, int eventid);



        //attribute

        internal IntPtr mBgapiBaseObj;
        internal IntPtr mpEvent;
        internal IntPtr eventmode = (IntPtr)EventMode.EVENT_HANDLER;
        internal Boolean mIsOpen;
        protected bool bIsWorking;
  }
}
