/*
 * Wraps the native bgapi2_genicam library's lists of producers, interfaces, devices and data
 * streams in dictionaries keyed by the string ID that the library reports. SystemList is a
 * process-wide singleton. Its Refresh loads every transport-layer producer and reads each
 * producer's ID with a two-call pattern: first ask for the size, then fill a buffer. It keeps a
 * handle list and a handle-to-ID map so that producers gone since the last Refresh are dropped.
 * InterfaceList, DeviceList and DataStreamList each hold a parent object whose native handle goes
 * into every library call, and their Refresh methods read child IDs by index and wrap them in
 * objects. A nonzero native return code is normally handed to ThrowBGAPI2Exception.start with the
 * library's last error text and the calling method's name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime;


namespace BGAPI2
{
    /// <summary>
    /// Shared enumerator over a live dictionary. The typed Current yields the value, while the
    /// non-generic Current yields the whole key-value pair, so callers going through the
    /// non-generic IEnumerable see KeyValuePair objects.
    /// </summary>
    internal class Bgapi2Enumerations<TValue> : IEnumerator
    {
        /// <summary>
        /// The dictionary being walked; subclasses assign it in their constructors, and it is the
        /// owning list's own dictionary, not a copy.
        /// </summary>
        public Dictionary<string, TValue> _enum;
        /// <summary>
        /// A struct enumerator kept in a mutable field, so each MoveNext advances this stored copy.
        /// If the dictionary is changed after this enumerator was taken, MoveNext throws
        /// InvalidOperationException, as Dictionary enumerators do.
        /// </summary>
        public Dictionary<string, TValue>.Enumerator it_enum;
        /// <summary>
        /// Delegates straight to the dictionary enumerator; false once every entry has been
        /// visited, or at once for an empty list.
        /// </summary>
        public bool MoveNext()
        {
            return it_enum.MoveNext();
        }
        /// <summary>
        /// Restarts by taking a fresh enumerator from the dictionary, since Dictionary's enumerator
        /// cannot rewind itself.
        /// </summary>
        public void Reset()
        {
            it_enum = _enum.GetEnumerator();
        }
        /// <summary>
        /// Returns the boxed KeyValuePair of the current entry, not just the value.
        /// </summary>
        object global::System.Collections.IEnumerator.Current
        {
            get { return it_enum.Current; }
        }
        /// <summary>
        /// Returns the value for the current key by looking the key up again in the dictionary
        /// rather than reading the pair's Value directly.
        /// </summary>
        public TValue Current
        {
            get
            {
                TValue t;
                try
                {
                    // Indexer lookup of a key that the enumerator itself just produced, so it
                    // resolves as long as the dictionary has not been changed in between.
                    t = _enum[it_enum.Current.Key];
                }
                catch (IndexOutOfRangeException)
                {
                    t = default(TValue);
                }
                return t;
            }
        }
    }

    /// <summary>
    /// Enumerator over the SystemList dictionary, positioned before the first entry as soon as it
    /// is built.
    /// </summary>
    internal sealed class SystemListEnumeration : Bgapi2Enumerations<System>
    {
        internal SystemListEnumeration(Dictionary<string, System> _collection)
        {
            _enum = _collection;
            it_enum = _enum.GetEnumerator();
        }
    }


    /// <summary>
    /// A lists of all systems that are currently found by the producer.
    /// </summary>
    public sealed class SystemList : global::System.Collections.IEnumerable
    {

        #region singleton

        /// <summary>
        /// Marked volatile so the unlocked null check in Instance does not observe a half-published
        /// instance from another thread.
        /// </summary>
        private static volatile SystemList instance;
        /// <summary>
        /// Lock object used only to serialize the first creation of the singleton.
        /// </summary>
        private static object sync = new Object();

        /// <summary>
        /// Singleton access to the SystemList instance
        /// </summary>
        /// <returns>SystemList instance</returns>
        public static SystemList Instance
        {
            get
            {
                // Double-checked locking: the outer check avoids taking the lock once the instance
                // exists, and the inner check stops two threads that both saw null from each
                // creating a list.
                if (instance == null)
                {
                    lock (sync)
                    {
                        // Only the first thread to enter the lock builds the list; later ones find
                        // it already set and return it.
                        if (instance == null)
                            instance = new SystemList();
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Singleton access to the SystemList instance
        /// </summary>
        /// <param name="producerpath">Path to search for the GenTL producer library files</param>
        /// <returns>SystemList instance</returns>
        public static SystemList CreateInstanceFromPath(string producerpath)
        {
            // Same double-checked creation as Instance, so whichever of the two accessors runs
            // first creates the single shared list.
            if (instance == null)
            {
                lock (sync)
                {
                    if (instance == null)
                        instance = new SystemList();
                }
            }
            // Runs on every call, even when the instance already existed, so each call passes its
            // path to the native library again before the list is returned.
            setEnviromentPath(producerpath);
            return instance;
        }

        #endregion

        #region bgapi2 library methods

        [DllImport("bgapi2_genicam.dll")]
        private static extern int bgapi2_SetEnv(global::System.Text.StringBuilder producerpath);

        /// <summary>
        /// Passes the producer search path to the native library; a nonzero return code is handed
        /// to ThrowBGAPI2Exception.start with the library's last error text.
        /// </summary>
        internal static void setEnviromentPath(string env)
        {
            int ret = 0;
            global::System.Text.StringBuilder input = new global::System.Text.StringBuilder(env);
            // The path is wrapped in a StringBuilder to match the native signature, and its
            // content is the given string unchanged.
            if ((ret = bgapi2_SetEnv(input)) != 0)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError() , MethodBase.GetCurrentMethod().ToString());
            }
        }

        [DllImport("bgapi2_genicam.dll")]
        private static extern int bgapi2_UpdateTLProducerList();

        /// <summary>
        /// Writes the number of producers currently known to the library into num; Refresh reads it
        /// after updating the producer list.
        /// </summary>
        [DllImport("bgapi2_genicam.dll")]
        private static extern int bgapi2_GetNumTLProducer(ref uint num);

        /// <summary>
        /// Loads the producer at the given index and writes its native handle into psystem; Refresh
        /// uses that handle both as the System's pointer and as the identity of the producer across
        /// refreshes.
        /// </summary>
        [DllImport("bgapi2_genicam.dll")]
        private static extern int bgapi2_LoadTLProducerByIndex(uint index, ref IntPtr  psystem);

        [DllImport("bgapi2_genicam.dll")]
        private static extern int BGAPI2_System_GetID(IntPtr pSystem, global::System.Text.StringBuilder pId, ref ulong piSize);

        [DllImport("bgapi2_genicam.dll")]
        private static extern int bgapi2_UnloadTLProducer(IntPtr psystem);

        #endregion

        #region public methods

        /// <summary>
        /// Get the system by its id from the list of systems
        /// </summary>
        /// <param name="id">id of the system</param>
        /// <returns>the system</returns>
        public KeyValuePair<string, System> find(string id)
        {
            // Starts as the default pair, with a null key and a null value, which is what callers
            // get back when no system has this ID.
            KeyValuePair<string, System> Result = new KeyValuePair<string, System>();
            try
            {
                System sys = null;
                // TryGetValue throws ArgumentNullException for a null id, which the catch below
                // turns into an INVALID_PARAMETER report; a missing id just leaves Result at its
                // default.
                if (mSystemList.TryGetValue(id, out sys))
                    Result = new KeyValuePair<string, System>(id, sys);
            }
            catch (ArgumentNullException e)
            {
                ThrowBGAPI2Exception.start(BGAPI2.Result.INVALID_PARAMETER, "Null value was passed", "SystemList.find");
            }
            return Result;
        }

        /// <summary>
        /// Get the system by its id from the list of systems
        /// </summary>
        /// <param name="id">id of the system</param>
        /// <returns>the system</returns>
        public System this[string SystemId]
        {
            get
            {
                // Plain dictionary indexer, so an unknown ID throws KeyNotFoundException instead
                // of returning null as find does.
                return mSystemList[SystemId];
            }
        }

        /// <summary>
        /// Get the key of systems as collection
        /// </summary>
        public Dictionary<string, System>.KeyCollection Keys
        {
            get
            {
                return mSystemList.Keys;
            }
        }

        /// <summary>
        /// Get the values of systems as collection
        /// </summary>
        public Dictionary<string, System>.ValueCollection Values
        {
            get
            {
                return mSystemList.Values;
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Private so that instances come only from Instance or CreateInstanceFromPath. The three
        /// collections start empty, and the list stays empty until Refresh or Add fills it.
        /// </summary>
        private SystemList()
        {
            ProducerObjPointers = new List<IntPtr>();
            PointerProducerMap = new Dictionary<IntPtr, string>();
            mSystemList = new Dictionary<string, System>();
        }

        /// <summary>
        /// Explicit non-generic implementation that forwards to the internal typed GetEnumerator,
        /// so outside code enumerating the list receives KeyValuePair objects.
        /// </summary>
        global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region readonly properties

        /// <summary>
        /// Get the number of systems in the collection
        /// </summary>
        public int Count
        {
            get
            {
                return mSystemList.Count;
            }
        }

        #endregion

        #region enumerator

        /// <summary>
        /// Each call builds a new enumerator over the live dictionary, so calling Refresh, Clear or
        /// Add during enumeration invalidates it.
        /// </summary>
        internal SystemListEnumeration GetEnumerator()
        {
            return new SystemListEnumeration(mSystemList);
        }
        #endregion

        /// <summary>
        /// release all open systems and remove it from the system list
        /// </summary>
        public void Clear()
        {
            // Every system is disposed, and an open one is closed first, before the dictionary is
            // emptied, so no System object from before the Clear is left holding a loaded
            // producer.
            foreach (KeyValuePair<string, System> element in mSystemList)
            {
                if (element.Value.IsOpen)
                {
                    element.Value.Close();
                }
                // The producer is unloaded too, so the next Refresh loads it anew instead of giving
                // its handle to a second System that this one's finalizer would unload.
                element.Value.Dispose(true);
            }
            // All three collections are emptied together, so the next Refresh treats every
            // producer handle it finds as new and creates a fresh System for it.
            mSystemList.Clear();
            PointerProducerMap.Clear();
            ProducerObjPointers.Clear();
        }

        /// <summary>
        /// update the system list with newly found systems by the producer
        /// </summary>
        public void Refresh()
        {
            // Handles found in this pass. They are compared with ProducerObjPointers from the
            // previous pass to tell new producers from vanished ones, and then they replace that
            // list.
            List<IntPtr> FoundProducerObjPointers = new List<IntPtr>();
            int ret = 0;
            int err = 0;
            // The result of updating the producer list is kept in err and reported only at the
            // very end, so the dictionary is still brought up to date from whatever producers the
            // library reports.
            err = bgapi2_UpdateTLProducerList();
            uint producerNum = 0;
            if ((ret = bgapi2_GetNumTLProducer(ref producerNum)) != 0)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
            for (uint producerIndex = 0; producerIndex < producerNum; producerIndex++)
            {
                IntPtr pSys = new IntPtr();
                // A RESOURCE_IN_USE result does not stop the loop; the handle left in pSys is
                // recorded like any other, and any other nonzero code is passed to
                // ThrowBGAPI2Exception.start.
                if ((0 != (ret = bgapi2_LoadTLProducerByIndex(producerIndex, ref pSys))) && (ret != Result.RESOURCE_IN_USE))
                {
                    ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
                }
                // Every index contributes one entry, so with producerNum = 3 this list holds three
                // handles, in index order.
                FoundProducerObjPointers.Add(pSys);
            }
            foreach (IntPtr pSys in FoundProducerObjPointers)
            {
                // Only handles not seen in the previous pass get a new System. A handle found
                // again keeps its existing System object and whatever open state that object has.
                if (!ProducerObjPointers.Contains(pSys))
                {
                        ProducerObjPointers.Add(pSys);
                        ulong size = 0;
                        // First call with a null buffer only writes the required length of the ID
                        // into size; the second call fills a buffer of that capacity.
                        if ((ret = BGAPI2_System_GetID(pSys, null, ref size)) != 0)
                        {
                            ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
                        }
                        // The ulong length is narrowed to int for the StringBuilder capacity,
                        // which assumes IDs far shorter than int.MaxValue characters.
                        StringBuilder idBuf = new StringBuilder((int)size);
                        if ((ret = BGAPI2_System_GetID(pSys, idBuf, ref size)) != 0)
                        {
                            ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
                        }
                        string id = idBuf.ToString();
                        System sys = new System(id , pSys);
                        mSystemList[id] = sys;
                        PointerProducerMap[pSys] = id;
                }
            }
            // Removal pass: a handle recorded last time but not found now has its System looked up
            // by ID through PointerProducerMap and removed. For example, previous handles {p1, p2}
            // and found handles {p2, p3} give a new System for p3, remove the ID mapped to p1, and
            // leave p2's System untouched.
            foreach (IntPtr pSys in ProducerObjPointers)
            {
                if (!FoundProducerObjPointers.Contains(pSys))
                {
                    // Removes the entry only from the dictionary, found by the ID saved for that
                    // handle when it was added.
                    mSystemList.Remove(PointerProducerMap[pSys]);
                }
            }
            // The old list is emptied and then replaced by this pass's list, so the next Refresh
            // compares against exactly the handles found now.
            ProducerObjPointers.Clear();
            ProducerObjPointers = FoundProducerObjPointers;

            // The deferred error from updating the producer list is raised only after the
            // dictionary and the handle list agree with each other.
            if (err != 0)
            {
                ThrowBGAPI2Exception.start(err, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
        }

        /// <summary>
        /// add a new system to the systemlist
        /// </summary>
        /// <param name="system">system to be added</param>
        public void Add(System system)
        {
            int err = 0;
            ulong size = 0;
            // The ID is read from the system's own native handle with the same size-then-fill pair
            // of calls that Refresh uses.
            if ((err = BGAPI2_System_GetID( system.getInternalPtr(), null, ref size))!=0)
            {
                ThrowBGAPI2Exception.start(err, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
            // Buffer capacity is taken from the length returned by the first call.
            StringBuilder idBuf = new StringBuilder((int)size);
            if ((err = BGAPI2_System_GetID(system.getInternalPtr(), idBuf, ref size)) != 0)
            {
                ThrowBGAPI2Exception.start(err, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
            string id = idBuf.ToString();
            // Stored by ID, so this replaces any system already listed under the same ID. The
            // handle lists are not touched, so Refresh's removal pass, which walks only handles it
            // recorded itself, never drops this entry, although a later Refresh that finds a new
            // handle with the same ID overwrites it.
            mSystemList[id] = system;
        }

        private bool addedByUser(System obj)
        {
            return obj.mAddedByUser;
        }

        /// <summary>
        /// Systems keyed by the ID string read from the native library; all lookups, Count and
        /// enumeration read this dictionary.
        /// </summary>
        private Dictionary<string, System> mSystemList;
        /// <summary>
        /// Native producer handles recorded by the last Refresh; Refresh compares the handles it
        /// finds against this list to detect new and vanished producers.
        /// </summary>
        private List<IntPtr> ProducerObjPointers;
        /// <summary>
        /// Maps each producer handle to the ID it was stored under, so that a vanished handle can
        /// be removed from mSystemList by key.
        /// </summary>
        private Dictionary<IntPtr, string> PointerProducerMap;
    }





    //####################################

    internal sealed class InterfaceListEnumeration : Bgapi2Enumerations<Interface>
    {
        internal InterfaceListEnumeration(Dictionary<string, Interface> _collection)
        {
            _enum = _collection;
            it_enum = _enum.GetEnumerator();
        }
    }

    /// <summary>
    /// Contains methods and properties to manage all the interfaces of a particular system.
    /// </summary>
    public class InterfaceList : global::System.Collections.IEnumerable
    {

        /// <summary>
        /// Parent system whose native handle every call in this class passes to the library; it
        /// must be set before Refresh, or getInternalPtr is called on null.
        /// </summary>
        internal System mpSystem;

        #region dll methods

        [DllImport("bgapi2_genicam.dll")]
        private static extern int BGAPI2_System_UpdateInterfaceList(IntPtr pSystem, ref bool pbChanged, ulong iTimeout);

        [DllImport("bgapi2_genicam.dll")]
        private static extern int BGAPI2_System_GetNumInterfaces(IntPtr pSystem, ref uint piNumIfaces);

        [DllImport("bgapi2_genicam.dll")]
        private static extern int BGAPI2_System_GetInterfaceID(IntPtr pSystem, uint iIndex, global::System.Text.StringBuilder sIfaceID, ref ulong piStringLength);

        #endregion

        /// <summary>
        /// Get the interface by its id from the list of interfaces
        /// </summary>
        /// <param name="id">id of the interface</param>
        /// <returns>the interface</returns>
        public Interface this[string InterfaceId]
        {
            get
            {
                return mInterfaceList[InterfaceId];
            }
        }

        /// <summary>
        /// Get the key of Interfaces as collection
        /// </summary>
        public Dictionary<string, Interface>.KeyCollection Keys
        {
            get
            {
                return mInterfaceList.Keys;
            }
        }

        /// <summary>
        /// Get the values of interfaces as collection
        /// </summary>
        public Dictionary<string, Interface>.ValueCollection Values
        {
            get
            {
                return mInterfaceList.Values;
            }
        }

        /// <summary>
        /// Refresh the interfaceList
        /// </summary>
        /// <param name="iTimeout"></param>
        public void Refresh(ulong iTimeout)
        {
            // Nothing is re-read unless the library reports that the interface list changed within
            // the timeout, so an unchanged list keeps all its objects as they are.
            if (UpdateBgapiObjects(iTimeout))
            {
                //fill buffer with new elements
                Dictionary<string, Interface> tmpBuffer = new Dictionary<string, Interface>();
                // The count is read once, so the loop below asks for IDs at indices 0 through
                // count - 1.
                uint numberOfBgapiObjects = NumberOfBgapiObjects();
                string id;

                for (uint i = 0; i < numberOfBgapiObjects; i++)
                {
                    id = GetId(i);
                    tmpBuffer[id] = createBgapi2Object(id);
                }

                // Vanished IDs are collected first and removed in a second loop, because removing
                // entries from mInterfaceList while enumerating it would make the enumerator
                // throw.
                Dictionary<string, Interface> missingIfcs = new Dictionary<string, Interface>();
                foreach (KeyValuePair<string, Interface> element in mInterfaceList)
                {
                    if (!tmpBuffer.ContainsKey(element.Key))
                        missingIfcs[element.Key] = element.Value;
                }
                // Interfaces no longer reported are removed from the list without being closed
                // here.
                foreach (KeyValuePair<string, Interface> element in missingIfcs)
                {
                    mInterfaceList.Remove(element.Key);
                }
                // copy new ifcs from tmpBuffer
                foreach (KeyValuePair<string, Interface> element in tmpBuffer)
                {
                    // An ID already present keeps its existing Interface object, so an interface
                    // that stays open across a Refresh keeps its state; the fresh object built in
                    // tmpBuffer for it is dropped. For example, an old list {A, B} and reported
                    // IDs {B, C} leave B's old object, add a new C, and remove A.
                    if (!mInterfaceList.ContainsKey(element.Key))
                        mInterfaceList[element.Key] = element.Value;
                }
            }
        }

        /// <summary>
        /// Same lookup contract as SystemList.find: a default pair for an unknown ID, and an
        /// INVALID_PARAMETER report through ThrowBGAPI2Exception.start for a null ID.
        /// </summary>
        public KeyValuePair<string, Interface> find(string id)
        {
            KeyValuePair<string, Interface> Result = new KeyValuePair<string, Interface>();
            try
            {
                Interface ifc = null;
                if (mInterfaceList.TryGetValue(id, out ifc))
                    Result = new KeyValuePair<string, Interface>(id, ifc);
            }
            catch (ArgumentNullException e)
            {
                ThrowBGAPI2Exception.start(BGAPI2.Result.INVALID_PARAMETER, "Null value was passed", "InterfaceList.find");
            }
            return Result;
        }

        /// <summary>
        /// Constructor of the InterfaceList class
        /// Do not call this constructor. Interfacelist is automatically obatains through the system class after calling UpdateInterfaceList
        /// </summary>
        public InterfaceList()
        {
        }

        global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Get the number of interfaces in the collection
        /// </summary>
        public int Count
        {
            get
            {
                return mInterfaceList.Count;
            }
        }

        internal InterfaceListEnumeration GetEnumerator()
        {
            return new InterfaceListEnumeration(mInterfaceList);
        }

        /// <summary>
        /// release all open interfaces and remove them from the interface list
        /// </summary>
        public void Clear()
        {
            // Only interfaces that report IsOpen are closed before the dictionary is emptied;
            // unlike SystemList.Clear, nothing is disposed here.
            foreach (KeyValuePair<string, Interface> element in mInterfaceList)
            {
                if (element.Value.IsOpen)
                {
                    element.Value.Close();
                }
            }
            mInterfaceList.Clear();
        }

        #region private methods

        /// <summary>
        /// Asks the library to rescan the parent system's interfaces within iTimeout and returns
        /// whether it reports any change; a nonzero result code goes to ThrowBGAPI2Exception.start
        /// instead.
        /// </summary>
        private bool UpdateBgapiObjects(ulong iTimeout)
        {
            bool bChanged = false;
            int ret = 0;
            if ((ret = BGAPI2_System_UpdateInterfaceList(mpSystem.getInternalPtr(), ref bChanged, iTimeout)) != 0)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            // The flag as written by the native call; it stays false if the library leaves it
            // untouched.
            return bChanged;
        }

        private uint NumberOfBgapiObjects()
        {
            uint numberOfInterfaces = 0;
            int ret = 0;
            if ((ret = BGAPI2_System_GetNumInterfaces(mpSystem.getInternalPtr(), ref numberOfInterfaces)) != 0)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return numberOfInterfaces;
        }

        /// <summary>
        /// Reads the interface ID at one index by the two-call size-then-fill pattern; the index is
        /// expected to be below the count from NumberOfBgapiObjects.
        /// </summary>
        private string GetId(uint index)
        {
            ulong length = 0;
            int ret = 0;
            // A null buffer makes this first call report only the needed length into length.
            if ((ret = BGAPI2_System_GetInterfaceID(mpSystem.getInternalPtr(), index, null, ref length)) != 0)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            // The second call writes into a buffer whose capacity is that length.
            StringBuilder idBuf = new StringBuilder((int)length);
            if ((ret = BGAPI2_System_GetInterfaceID(mpSystem.getInternalPtr(), index, idBuf, ref length)) != 0)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return idBuf.ToString();
        }

        /// <summary>
        /// Every new Interface gets this list's parent system, so it shares the same native system
        /// handle.
        /// </summary>
        private Interface createBgapi2Object(string id)
        {
            return new Interface(id, mpSystem);
        }

        #endregion

        /// <summary>
        /// Interfaces keyed by ID; it starts empty and is filled only by Refresh.
        /// </summary>
        private Dictionary<string, Interface> mInterfaceList = new Dictionary<string, Interface>();

    }

    internal sealed class DeviceListEnumeration : Bgapi2Enumerations<Device>
    {
        internal DeviceListEnumeration(Dictionary<string, Device> _collection)
        {
            _enum = _collection;
            it_enum = _enum.GetEnumerator();
        }
    }

    /// <summary>
    /// Contains methods and properties to manage all the devices of a particular interface.
    /// </summary>
    public class DeviceList : global::System.Collections.IEnumerable
    {

        /// <summary>
        /// Parent interface whose native handle every device call in this class uses; it must be
        /// set before Refresh.
        /// </summary>
        internal Interface mpInterface;

        #region dll methods

        [DllImport("bgapi2_genicam.dll")]
        private static extern int BGAPI2_Interface_UpdateDeviceList(IntPtr pInterface, ref bool pbChanged, ulong iTimeout);

        [DllImport("bgapi2_genicam.dll")]
        private static extern int BGAPI2_Interface_GetNumDevices(IntPtr pInterface, ref uint piNumDevices);

        [DllImport("bgapi2_genicam.dll")]
        private static extern int BGAPI2_Interface_GetDeviceID(IntPtr pInterface, uint iIndex, global::System.Text.StringBuilder sIDeviceID, ref ulong piStringLength);

        #endregion

        /// <summary>
        /// Get the device by its id from the list of devices
        /// </summary>
        /// <param name="id">id of the device</param>
        /// <returns>the device</returns>
        public Device this[string DeviceId]
        {
            get
            {
                return mDeviceList[DeviceId];
            }
        }

        /// <summary>
        /// Get the key of Devices as collection
        /// </summary>
        public Dictionary<string, Device>.KeyCollection Keys
        {
            get
            {
                return mDeviceList.Keys;
            }
        }

        /// <summary>
        /// Get the values of devices as collection
        /// </summary>
        public Dictionary<string, Device>.ValueCollection Values
        {
            get
            {
                return mDeviceList.Values;
            }
        }

        /// <summary>
        /// Refresh the deviceList
        /// </summary>
        /// <param name="iTimeout"></param>
        public void Refresh(ulong iTimeout)
        {
            // As in InterfaceList, the device list is rebuilt only when the library reports a
            // change within iTimeout.
            if (UpdateBgapiObjects(iTimeout))
            {
                // A copy of the old entries is taken before the dictionary is cleared, so that
                // their objects can be put back after the rebuild.
                Dictionary<string, Device> oldDeviceList = new Dictionary<string, Device>(mDeviceList);
                // After clearing, only the IDs the library reports now make it back into the list.
                // For example, an old list {A, B} and reported IDs {B, C} end as B with its old
                // object and C with a new one, while A is dropped without being closed.
                mDeviceList.Clear();
                uint numberOfBgapiObjects = NumberOfBgapiObjects();
                string id;
                for (uint i = 0; i < numberOfBgapiObjects; i++)
                {
                    id = GetId(i);
                    // A new Device is created for each reported ID here and is then replaced below
                    // when an older object exists for that ID.
                    mDeviceList[id] = createBgapi2Object(id);
                }
                // A device still listed keeps its object, and with it whether it is open.
                foreach (KeyValuePair<string, Device> element in oldDeviceList)
                {
                    if (mDeviceList.ContainsKey(element.Key))
                    {
                        mDeviceList[element.Key] = element.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Get the device by its id from the list of devices
        /// </summary>
        /// <param name="id">id of the device</param>
        /// <returns>the device</returns>
        public KeyValuePair<string, Device> find(string id)
        {
            KeyValuePair<string, Device> Result = new KeyValuePair<string, Device>();
            try
            {
                Device dev = null;
                if (mDeviceList.TryGetValue(id, out dev))
                    Result = new KeyValuePair<string, Device>(id, dev);
            }
            catch (ArgumentNullException e)
            {
                ThrowBGAPI2Exception.start(BGAPI2.Result.INVALID_PARAMETER, "Null value was passed", "DeviceList.find");
            }
            return Result;
        }

        /// <summary>
        /// Do not call this constructor. DeviceList is automatically obtained through the parent interface class after calling interface.UpdateDeviceList
        /// </summary>
        public DeviceList()
        {
        }

        global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Get the number of devices in the collection
        /// </summary>
        public int Count
        {
            get
            {
                return mDeviceList.Count;
            }
        }

        /// <summary>
        /// New enumerator over the live device dictionary; changing the list during enumeration
        /// invalidates it.
        /// </summary>
        internal DeviceListEnumeration GetEnumerator()
        {
            return new DeviceListEnumeration(mDeviceList);
        }

        /// <summary>
        /// release all open devices and remove them from the device list
        /// </summary>
        public void Clear()
        {
            // Closes each open device and then empties the list; the Device objects are not
            // disposed here.
            foreach (KeyValuePair<string, Device> element in mDeviceList)
            {
                if (element.Value.IsOpen)
                {
                    element.Value.Close();
                }
            }
            mDeviceList.Clear();
        }

        #region private methods

        /// <summary>
        /// Rescans the parent interface's devices within iTimeout and returns the library's changed
        /// flag; a nonzero result code goes to ThrowBGAPI2Exception.start.
        /// </summary>
        private bool UpdateBgapiObjects(ulong iTimeout)
        {
            bool bChanged = false;
            int ret = 0;
            if ((ret = BGAPI2_Interface_UpdateDeviceList(mpInterface.getInternalPtr(), ref bChanged, iTimeout)) != 0)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return bChanged;
        }

        private uint NumberOfBgapiObjects()
        {
            uint numberOfDevices = 0;
            int ret = 0;
            if ((ret = BGAPI2_Interface_GetNumDevices(mpInterface.getInternalPtr(), ref numberOfDevices)) != 0)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return numberOfDevices;
        }

        private string GetId(uint index)
        {
            ulong length = 0;
            int ret = 0;
            if ((ret = BGAPI2_Interface_GetDeviceID(mpInterface.getInternalPtr(), index, null, ref length)) != 0)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            StringBuilder idBuf = new StringBuilder((int)length);
            if ((ret = BGAPI2_Interface_GetDeviceID(mpInterface.getInternalPtr(), index, idBuf, ref length)) != 0)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return idBuf.ToString();
        }

        private Device createBgapi2Object(string id)
        {
            return new Device(id, mpInterface);
        }

        private void initBgapi2Object(Device dst, Device src)
        {
            dst.mpDevice = src.mpDevice;
        }

        #endregion

        private Dictionary<string, Device> mDeviceList = new Dictionary<string, Device>();

    }

    internal sealed class DatastreamListEnumeration : Bgapi2Enumerations<DataStream>
    {
        internal DatastreamListEnumeration(Dictionary<string, DataStream> _collection)
        {
            _enum = _collection;
            it_enum = _enum.GetEnumerator();
        }
    }

    public class DataStreamList : global::System.Collections.IEnumerable
    {

        /// <summary>
        /// Parent device whose native handle the data stream calls in this class use; it must be
        /// set before Refresh.
        /// </summary>
        internal Device mpDevice;

        #region dll methods

        [DllImport("bgapi2_genicam.dll")]
        private static extern int BGAPI2_Device_GetNumDataStreams(IntPtr pDevice, ref uint piNumDataStreams);

        [DllImport("bgapi2_genicam.dll")]
        private static extern int BGAPI2_Device_GetDataStreamID(IntPtr pDevice, uint iIndex, global::System.Text.StringBuilder sDataStreamID, ref ulong piStringLength);

        #endregion

        /// <summary>
        /// Refresh the DatastreamList
        /// </summary>
        public void Refresh()
        {
            // UpdateBgapiObjects here always returns true, so every Refresh re-reads the data
            // stream count and IDs.
            if (UpdateBgapiObjects(0))
            {
                uint numberOfBgapiObjects = NumberOfBgapiObjects();
                string id;
                for (uint i = 0; i < numberOfBgapiObjects; i++)
                {
                    // IDs are read in index order, and only IDs not yet listed get a new
                    // DataStream, so repeated Refresh calls do not duplicate or replace entries.
                    id = GetId(i);
                    // A data stream already listed keeps its object, and with it whether it is open.
                    if (!mDatastreamList.ContainsKey(id))
                        mDatastreamList[id] = createBgapi2Object(id);
                }
                foreach (KeyValuePair<string, DataStream> element in mDatastreamList)
                {
                    if (!mDatastreamList.ContainsKey(element.Key))
                    {
                        mDatastreamList[element.Key] = mDatastreamList[element.Key];
                    }
                }

                bool bContinue;
                do
                {
                    bContinue = false;
                    foreach (KeyValuePair<string, DataStream> element in mDatastreamList)
                    {
                        if (!mDatastreamList.ContainsKey(element.Key))
                        {
                            mDatastreamList.Remove(element.Key);
                            bContinue = true;
                            break;
                        }
                    }
                } while (bContinue);

            }
        }

        /// <summary>
        /// Get the devicestream by its id from the list of datastreams
        /// </summary>
        /// <param name="id">id of the datastream</param>
        /// <returns>the datastream</returns>
        public DataStream this[string DataStreamId]
        {
            get
            {
                return mDatastreamList[DataStreamId];
            }
        }

        /// <summary>
        /// Get the key of datastreams as collection
        /// </summary>
        public Dictionary<string, DataStream>.KeyCollection Keys
        {
            get
            {
                return mDatastreamList.Keys;
            }
        }

        /// <summary>
        /// Get the values of datastreams as collection
        /// </summary>
        public Dictionary<string, DataStream>.ValueCollection Values
        {
            get
            {
                return mDatastreamList.Values;
            }
        }

        /// <summary>
        /// Get the datastream by his id from the list of datastreams
        /// </summary>
        /// <param name="id">id of the datastream</param>
        /// <returns>the datastream</returns>
        public KeyValuePair<string, DataStream> find(string id)
        {
            KeyValuePair<string, DataStream> returnVal = new KeyValuePair<string, DataStream>();
            try
            {
                DataStream ds = null;
                if (mDatastreamList.TryGetValue(id, out ds))
                    returnVal = new KeyValuePair<string, DataStream>(id, ds);
            }
            catch (ArgumentNullException e)
            {
                ThrowBGAPI2Exception.start(BGAPI2.Result.INVALID_PARAMETER, "Null value was passed", "DataStreamList.find");
            }
            return returnVal;
        }

        /// <summary>
        /// Constructor of the DataStreamList class
        /// </summary>
        public DataStreamList()
        {
        }

        global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Get the number of datastreams in the collection
        /// </summary>
        public int Count
        {
            get
            {
                return mDatastreamList.Count;
            }
        }

        /// <summary>
        /// New enumerator over the live data stream dictionary each time it is called.
        /// </summary>
        internal DatastreamListEnumeration GetEnumerator()
        {
            return new DatastreamListEnumeration(mDatastreamList);
        }

        /// <summary>
        /// release all open datastreams and remove them from the datastream list
        /// </summary>
        public void Clear()
        {
            foreach (KeyValuePair<string, DataStream> element in mDatastreamList)
            {
                if (element.Value.IsOpen)
                {
                    element.Value.Close();
                }
            }
            mDatastreamList.Clear();
        }

        #region private methods

        /// <summary>
        /// Makes no library call and always reports a change; the timeout argument is ignored.
        /// </summary>
        private bool UpdateBgapiObjects(ulong iTimeout)
        {
            return true;
        }

        private uint NumberOfBgapiObjects()
        {
            uint numberOfDatastreams = 0;
            int ret = 0;
            if ((ret = BGAPI2_Device_GetNumDataStreams(mpDevice.getInternalPtr(), ref numberOfDatastreams)) != 0)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return numberOfDatastreams;
        }

        /// <summary>
        /// Reads the data stream ID at one index by the same size-then-fill pattern, with a null
        /// buffer first and then a buffer of the reported length.
        /// </summary>
        private string GetId(uint index)
        {
            ulong length = 0;
            int ret = 0;
            if ((ret = BGAPI2_Device_GetDataStreamID(mpDevice.getInternalPtr(), index, null, ref length)) != 0)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            StringBuilder idBuf = new StringBuilder((int)length);
            if ((ret = BGAPI2_Device_GetDataStreamID(mpDevice.getInternalPtr(), index, idBuf, ref length)) != 0)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return idBuf.ToString();
        }

        /// <summary>
        /// Every new DataStream gets this list's parent device.
        /// </summary>
        private DataStream createBgapi2Object(string id)
        {
            return new DataStream(id, mpDevice);
        }

        #endregion

        /// <summary>
        /// Data streams keyed by ID, filled by Refresh and emptied by Clear.
        /// </summary>
        private Dictionary<string, DataStream> mDatastreamList = new Dictionary<string, DataStream>();

    }

    /// <summary>
    /// Enumerator over a dictionary of Buffer objects keyed by string, positioned before the first
    /// entry as soon as it is built.
    /// </summary>
    internal sealed class BufferListEnumeration : Bgapi2Enumerations<Buffer>
    {
        internal BufferListEnumeration(Dictionary<string, Buffer> _collection)
        {
            _enum = _collection;
            it_enum = _enum.GetEnumerator();
        }
    }

}
