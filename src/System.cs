/*
 * Wraps one native system handle from bgapi2_genicam.dll, which is either loaded from a producer
 * file by the public constructor or passed in with an id by the internal one. Open and Close
 * change the native state and the mIsOpen flag. Close also closes every open interface in the list
 * and empties it before closing the system itself. Dispose unloads the producer once and zeroes
 * the handle. The handle is also stored as mBgapiBaseObj, so the event methods inherited from
 * EventControl register against this system and are gated by the same mIsOpen flag. Each string
 * getter calls the native function twice: once to learn the size and once to fill a buffer of that
 * size.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using BGAPI2.Events;

namespace BGAPI2
{
    /// <summary>
    /// represents the grabber device
    /// </summary>
    public class System : EventControl
    {
        /// <summary>
        /// returns the list of interfaces
        /// </summary>
        public InterfaceList Interfaces
        {
            get
            {
                // The list is created with the object and never replaced; Close empties this same
                // instance with Clear, so callers holding a reference see it become empty.
                return myInterfaceList;
            }
        }

        /// <summary>
        /// represents the transport layer device-module
        /// </summary>
        public NodeMap NodeTree
        {
            get
            {
                // The node map is fetched on first use and cached. Close resets the cache to null,
                // so the first access after Close fetches a fresh map. GetNodeTree reports
                // NOT_INITIALIZED if the handle has already been zeroed by Dispose.
                if (mNodeTree == null)
                {
                    mNodeTree = GetNodeTree();
                }
                return mNodeTree;
            }
        }

        /// <summary>
        /// represents the transport layer device-module
        /// </summary>
        public NodeMap NodeList
        {
            get
            {
                // The flat node list is cached the same way as NodeTree and is also dropped by
                // Close.
                if (mNodeList == null)
                {
                    mNodeList = GetNodeList();
                }
                return mNodeList;
            }
        }

        /// <summary>
        /// gets the grabber device id
        /// </summary>
        public String Id
        {
            get
            {
                // mSystemId is set only by the internal constructor; for a System built from a
                // file path this stays null.
                return mSystemId;
            }
        }

        /// <summary>
        /// gets the grabbers device vendor
        /// </summary>
        public String Vendor
        {
            get
            {
                // There is no caching here: every read goes to the native library through the
                // two-call size-then-fill pattern in GetVendor.
                return GetVendor();
            }
        }

        /// <summary>
        /// returns model-name of device
        /// </summary>
        public String Model
        {
            get
            {
                return GetModel();
            }
        }

        /// <summary>
        /// returns version of device
        /// </summary>
        public String Version
        {
            get
            {
                return GetVersion();
            }
        }

        /// <summary>
        /// returns transport layer type of device
        /// </summary>
        public String TLType
        {
            get
            {
                return GetTLType();
            }
        }

        /// <summary>
        /// returns file name of device
        /// </summary>
        public String FileName
        {
            get
            {
                return GetFileName();
            }
        }

        /// <summary>
        /// returns the pathname of device
        /// </summary>
        public String PathName
        {
            get
            {
                return GetPathName();
            }
        }

        /// <summary>
        /// returns the display name of device
        /// </summary>
        public String DisplayName
        {
            get
            {
                return GetDisplayName();
            }
        }

        /// <summary>
        /// checks whether the device is open or closed
        /// </summary>
        public bool IsOpen
        {
            get
            {
                // mIsOpen is the flag inherited from EventControl, so RegisterCustomEvent and
                // UnregisterCustomEvent refuse to run until Open has succeeded.
                return mIsOpen;
            }
        }


        /// <summary>
        /// initialize and opens the grabber device
        /// </summary>
        public void Open()
        {
            int i_retval;

            // A non-zero result goes to ThrowBGAPI2Exception.start before mIsOpen is touched, so
            // the flag is only set once the error check has passed.
            i_retval = BGAPI2_System_Open(mpSystem);

            if (i_retval != 0)
            {
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            mIsOpen = true;
        }

        /// <summary>
        /// closes the grabber device
        /// </summary>
        public void Close()
        {
            // Interfaces are closed before the system. Only entries whose IsOpen is true get
            // Close, so an interface that is already closed is not closed a second time.
            foreach (KeyValuePair<string, Interface> interfaceitem in myInterfaceList)
            {

                if (interfaceitem.Value.IsOpen)
                {
                    interfaceitem.Value.Close();
                }
            }

            // Once the interfaces are closed they are removed from the list, so nothing is left
            // pointing at handles under a closed system; on the next enumeration the list has to
            // be filled again.
            myInterfaceList.Clear();
 
            int i_retval;

            // The native system close runs only after every interface has been handled above; a
            // failure here is reported before mIsOpen is reset and the caches are dropped.
            i_retval = BGAPI2_System_Close(mpSystem);

            if (i_retval != 0)
            {
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            // The handle is kept, so the system can be opened again and Dispose still unloads the
            // producer; the cached node maps are dropped.
            mIsOpen = false;
            mNodeList = null;
            mNodeTree = null;

        }


        /// <summary>
        /// Providing a custom string overide.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The display name is read from the native library on each call, using the same
            // two-call pattern as the other string getters.
            return GetDisplayName();

        }
        /*
         *  Methods
         */
        /// <summary>
        /// constructor
        /// </summary>
        public System(String filepath)
        {
            int i_retval;
            IntPtr pphsystem = new IntPtr(0);


            // The path is passed as a StringBuilder, and the new handle comes back through
            // pphsystem; on failure the error is reported before the handle is stored.
            i_retval = bgapi2_LoadTLProducer(new StringBuilder(filepath), ref pphsystem);
            if (i_retval != 0)
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());


            mpSystem = pphsystem;

            // mAddedByUser separates systems loaded from a path here from those wrapped by the
            // internal constructor, where it is false.
            mAddedByUser = true;

            // The list gets a back-reference to this System so that it can work with the owning
            // system.
            myInterfaceList.mpSystem = this;
            // EventControl's RegisterEvent and UnregisterEvent pass mBgapiBaseObj to the native
            // calls, so events are registered on this system handle.
            mBgapiBaseObj = mpSystem;
            mIsOpen = false;
        }


        //for internal use only
        internal System(String systemid, IntPtr pSystem)
        {
            // Wraps a handle that already exists, together with its id. mIsOpen is not assigned
            // and keeps its default of false, so Open must still be called before events can be
            // used.
            mpSystem = pSystem;
            mSystemId = systemid;
            mAddedByUser = false;

            myInterfaceList.mpSystem = this;
            mBgapiBaseObj = mpSystem;
        }

        //destructor
        ~System()
        {
            // Dispose is called with true, so the finalizer also unloads the producer. Any
            // exception is written to the console with its type only and is not rethrown, because
            // an exception escaping a finalizer would end the process.
            try
            {
                Dispose(true);
            }
            catch (Exception exception)
            {
                Console.WriteLine(Environment.NewLine + Environment.NewLine + " Unexpected exception occurred in dtor global::System. ");
                Console.WriteLine(Environment.NewLine + "Exception type: " + exception.GetType());

            }
        }
        /// <summary>
        /// Runs its body only once, guarded by isDisposed. The producer is unloaded only when
        /// isDisposing is true and the handle is non-zero. In every case the handle is then set to
        /// zero, so node map getters report NOT_INITIALIZED afterwards.
        /// </summary>
        protected internal virtual void Dispose(Boolean isDisposing)
        {
            if (!isDisposed)
            {
                // A zero handle means nothing is unloaded here.
                if (mpSystem != IntPtr.Zero)
                {
                    if (isDisposing)
                    {
                        int i_retval = bgapi2_UnloadTLProducer(mpSystem);

                        // NOT_INITIALIZED from the unload counts as success, as does zero; any
                        // other non-zero code is reported.
                        if (i_retval != 0 && i_retval != Result.NOT_INITIALIZED)
                        {
                            ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
                        }
                    }
                }

                isDisposed = true;
                // Zeroing the handle makes this object unusable for native calls; a second Dispose
                // skips everything because of isDisposed.
                mpSystem = IntPtr.Zero;
            }
        }

        //for internal use only
        internal IntPtr getInternalPtr()
        {
            return mpSystem;
        }


        //for internal use only
        internal NodeMap GetNodeTree()
        {
            IntPtr pNodeMap = new IntPtr(0);
            int i_retval;

            // Node maps need a live handle, which is zero after Dispose.
            if (mpSystem == IntPtr.Zero)
            {
                ThrowBGAPI2Exception.start(Result.NOT_INITIALIZED, "Nodetree is not available, because the node interface is not inizialized. Possibly the object is not opened", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            // Each call produces a new NodeMap wrapper; caching is left to the NodeTree property.
            i_retval = BGAPI2_System_GetNodeMap(mpSystem, ref pNodeMap);

            if (i_retval != 0)
            {
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            return new NodeMap(pNodeMap);
        }


        //for internal use only
        internal NodeMap GetNodeList()
        {
            IntPtr pNodeMap = new IntPtr(0);
            int i_retval;

            // Same zero-handle guard as GetNodeTree, so a disposed System cannot hand out a node
            // list.
            if (mpSystem == IntPtr.Zero)
            {
                ThrowBGAPI2Exception.start(Result.NOT_INITIALIZED, "Nodelist is not available, because the node interface is not inizialized. Possibly the object is not opened", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            // Uses the flat variant of the native node map call, which backs the NodeList
            // property.
            i_retval = BGAPI2_System_GetNodeMapFlat(mpSystem, ref pNodeMap);

            if (i_retval != 0)
            {
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            return new NodeMap(pNodeMap);
        }


        /// <summary>
        /// returns the device vendor
        /// </summary>
        /// <returns>device vendor</returns>
        internal String GetVendor()
        {
            UInt64 size = 0;

            int i_retval;

            // Determine string length
            i_retval = BGAPI2_System_GetVendor(mpSystem, null, ref size);

            if (i_retval != 0)
            {
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            // The size from the first call sets the builder capacity; each call's result is
            // checked, and an error is reported before the buffer is used.
            StringBuilder sbVendor = new StringBuilder((int)size);

            i_retval = BGAPI2_System_GetVendor(mpSystem, sbVendor, ref size);

            if (i_retval != 0)
            {
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }


            return sbVendor.ToString();
        }


        /// <summary>
        /// returns the devivce model-name
        /// </summary>
        /// <returns>device model name</returns>
        internal String GetModel()
        {
            UInt64 size = 0;
            int i_retval;

            // Determine string length
            i_retval = BGAPI2_System_GetModel(mpSystem, null, ref size);

            if (i_retval != 0)
            {
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            StringBuilder sbModel = new StringBuilder((int)size);

            i_retval = BGAPI2_System_GetModel(mpSystem, sbModel, ref size);

            if (i_retval != 0)
            {
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            return sbModel.ToString();
        }


        /// <summary>
        /// returns the version of the device
        /// </summary>
        /// <returns>device version</returns>
        internal String GetVersion()
        {
            
            UInt64 size = 0;
            int i_retval;

            // Determine string length
            i_retval = BGAPI2_System_GetVersion(mpSystem, null, ref size);

            if (i_retval != 0)
            {
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            StringBuilder sbVersion = new StringBuilder((int)size);

            i_retval = BGAPI2_System_GetVersion(mpSystem, sbVersion, ref size);

            if (i_retval != 0)
            {
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            return sbVersion.ToString();


        }

        /// <summary>
        /// returns the transport layer type of the device
        /// </summary>
        /// <returns>device transportlayer type</returns>
        internal String GetTLType()
        {
            UInt64 size = 0;
            int i_retval;

            // Determine string length
            i_retval = BGAPI2_System_GetTLType(mpSystem, null, ref size);

            if (i_retval != 0)
            {
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            StringBuilder sbTLType = new StringBuilder((int)size);
            i_retval = BGAPI2_System_GetTLType(mpSystem, sbTLType, ref size);

            if (i_retval != 0)
            {
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            return sbTLType.ToString();
        }

        /// <summary>
        /// returns the file name  of the device
        /// </summary>
        /// <returns>device file name</returns>
        internal String GetFileName()
        {
            UInt64 size = 0;
            int i_retval;

            // Determine string length
            i_retval = BGAPI2_System_GetFileName(mpSystem, null, ref size);

            if (i_retval != 0)
            {
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            StringBuilder sbFilename = new StringBuilder((int)size);
            i_retval = BGAPI2_System_GetFileName(mpSystem, sbFilename, ref size);

            if (i_retval != 0)
            {
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            return sbFilename.ToString();
        }

        /// <summary>
        /// returns the path name of the device
        /// </summary>
        /// <returns>device path name</returns>
        internal String GetPathName()
        {
            UInt64 size = 0;
            int i_retval;

            // Determine string length
            i_retval = BGAPI2_System_GetPathName(mpSystem, null, ref size);

            if (i_retval != 0)
            {
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            StringBuilder sbPathname = new StringBuilder((int)size);
            i_retval = BGAPI2_System_GetPathName(mpSystem, sbPathname, ref size);

            if (i_retval != 0)
            {
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            return sbPathname.ToString();
        }

        /// <summary>
        /// returns the display name of the device
        /// </summary>
        /// <returns></returns>
        internal String GetDisplayName()
        {
            UInt64 size = 0;
            int i_retval;

            // Determine string length
            i_retval = BGAPI2_System_GetDisplayName(mpSystem, null, ref size);

            if (i_retval != 0)
            {
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            StringBuilder sbDisplayname = new StringBuilder((int)size);
            i_retval = BGAPI2_System_GetDisplayName(mpSystem, sbDisplayname, ref size);

            if (i_retval != 0)
            {
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            return sbDisplayname.ToString();
        }

        /// <summary>
        /// returns the number of interfaces
        /// </summary>
        /// <returns>number of interfaces</returns>
        internal UInt32 GetNumInterfaces()
        {
            UInt32 numIfaces = 0;
            int i_retval;

            // The count comes straight from the native library and does not depend on how many
            // entries the managed interface list holds.
            i_retval = BGAPI2_System_GetNumInterfaces(mpSystem, ref numIfaces);

            if (i_retval != 0)
            {
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            return numIfaces;
        }

        /// <summary>
        /// Asks the native library to refresh its interface list, waiting up to iTimeout, and
        /// returns whether anything changed. The managed list in myInterfaceList is not touched
        /// here.
        /// </summary>
        internal Boolean UpdateInterfaceList(UInt64 iTimeout)
        {
            Boolean bChanged = false;
            int i_retval;

            i_retval = BGAPI2_System_UpdateInterfaceList(mpSystem, ref bChanged, iTimeout);
            if (i_retval != 0)
            {
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            return bChanged;
        }

        /*
         * methods
         */


        [DllImport("bgapi2_genicam.dll")]
        static extern int BGAPI2_System_GetNodeMap(IntPtr pSystem, ref IntPtr ppNodeMap);

        /// <summary>
        /// Loads a producer library from a file path and returns the system handle; used only by
        /// the public constructor and paired with bgapi2_UnloadTLProducer in Dispose.
        /// </summary>
        [DllImport("bgapi2_genicam.dll")]
        static extern int bgapi2_LoadTLProducer(StringBuilder filepath, ref IntPtr psystem);

        /// <summary>
        /// Called only from Dispose, and only when the handle is non-zero.
        /// </summary>
        [DllImport("bgapi2_genicam.dll")]
        static extern int bgapi2_UnloadTLProducer(IntPtr psystem);

        [DllImport("bgapi2_genicam.dll")]
        static extern int BGAPI2_System_GetNodeMapFlat(IntPtr pSystem, ref IntPtr ppNodeMap);


        //event
        [DllImport("bgapi2_genicam.dll")]
        static extern int BGAPI2_System_RegisterFeatureChangedEvent(IntPtr pSystem, ref IntPtr pphEvent);

        [DllImport("bgapi2_genicam.dll")]
        static extern int BGAPI2_System_UnregisterFeatureChangedEvent(IntPtr pSystem);

        [DllImport("bgapi2_genicam.dll")]
        static extern int BGAPI2_System_Open(IntPtr pSystem);
        
        
        [DllImport("bgapi2_genicam.dll")]
        static extern int BGAPI2_System_Close(IntPtr pSystem);
        
        [DllImport("bgapi2_genicam.dll")]
        static extern int BGAPI2_System_GetID(IntPtr pSystem, [Out] StringBuilder pId, ref UInt64 piSize);
        
        [DllImport("bgapi2_genicam.dll")]
        static extern int BGAPI2_System_GetVendor(IntPtr pSystem, [Out] StringBuilder pVendor, ref UInt64 piSize);
        
        [DllImport("bgapi2_genicam.dll")]
        static extern int BGAPI2_System_GetModel(IntPtr pSystem, [Out] StringBuilder pModel, ref UInt64 piSize);
        
        [DllImport("bgapi2_genicam.dll")]
        static extern int BGAPI2_System_GetVersion(IntPtr pSystem, [Out] StringBuilder pVersion, ref UInt64 piSize);
        
        [DllImport("bgapi2_genicam.dll")]
        static extern int BGAPI2_System_GetTLType(IntPtr pSystem, [Out] StringBuilder pTLType, ref UInt64 piSize);
        
        [DllImport("bgapi2_genicam.dll")]
        static extern int BGAPI2_System_GetFileName(IntPtr pSystem, [Out] StringBuilder pName, ref UInt64 piSize);

        [DllImport("bgapi2_genicam.dll")]
        static extern int BGAPI2_System_GetPathName(IntPtr pSystem, [Out] StringBuilder pPathName, ref UInt64 piSize);
      
        [DllImport("bgapi2_genicam.dll")]
        static extern int BGAPI2_System_GetDisplayName(IntPtr pSystem, [Out] StringBuilder pDisplayName, ref UInt64 piSize);
   
        [DllImport("bgapi2_genicam.dll")]
        static extern int BGAPI2_System_GetNumInterfaces(IntPtr pSystem, ref UInt32 piNumIfaces);
        
        /// <summary>
        /// pbChanged is passed by reference, so the native side can report whether the interface
        /// list changed during the update.
        /// </summary>
        [DllImport("bgapi2_genicam.dll")]
        static extern int BGAPI2_System_UpdateInterfaceList(IntPtr pSystem, ref Boolean pbChanged, UInt64 iTimeout);

        // attributes
        private InterfaceList myInterfaceList = new InterfaceList();
        /// <summary>
        /// The handle stays zero until a constructor assigns it and is set back to zero by Dispose;
        /// the zero checks in the node map getters and Dispose depend on this.
        /// </summary>
        private IntPtr mpSystem = new IntPtr(0);
        private NodeMap mNodeTree;
        private NodeMap mNodeList;
        /// <summary>
        /// Set only by the internal constructor and read by the Id property.
        /// </summary>
        private String mSystemId;
        /// <summary>
        /// Set by Dispose so that the unload runs at most once, even when both an explicit Dispose
        /// and the finalizer run.
        /// </summary>
        private Boolean isDisposed;

        /// <summary>
        /// Whether class was loaded by user or not.
        /// </summary>
        internal Boolean mAddedByUser;
    }
}
