/*
 * Wraps one device handle from the native bgapi2_genicam library: the handle is created through
 * the parent Interface, opened and closed in one of three access modes, and used to reach node
 * maps, configuration files, update-mode state and descriptive strings. Each operation calls a
 * native function and passes any nonzero status to ThrowBGAPI2Exception.start along with the
 * library's last-error text. Node maps are fetched on first use and cached in fields; Close
 * discards the local and remote ones. String queries use a length-then-fill pattern, and while the
 * device is closed they go through the interface using the device id instead of the device handle.
 * The finalizer and Dispose only set a flag and call no native function.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BGAPI2.Events;

namespace BGAPI2
{
	/// <summary>
	/// mBgapiBaseObj and mIsOpen, used below, are inherited from DeviceEventControl; the Open
	/// methods set them from the opened handle and Close clears them.
	/// </summary>
	public class Device : DeviceEventControl
	{
		#region DllImports
		
		/// <summary>
		/// Every native entry point below returns an int status that this class treats as success
		/// only when it is zero.
		/// </summary>
		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Interface_OpenDevice(IntPtr pInterface, global::System.Text.StringBuilder sDeviceID, ref IntPtr pphDevice);
		
		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Interface_OpenDeviceExclusive(IntPtr pInterface, global::System.Text.StringBuilder sDeviceID, ref IntPtr pphDevice);
		
		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Interface_OpenDeviceReadOnly(IntPtr pInterface, global::System.Text.StringBuilder sDeviceID, ref IntPtr pphDevice);
		
		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Interface_CloseDevice(IntPtr pInterface, IntPtr phDevice);
		
		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Device_GetNode(IntPtr pDevice, global::System.Text.StringBuilder name, ref IntPtr ppCurNode);

		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Device_GetNodeMap(IntPtr pDevice, ref IntPtr ppNodeMap);

		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Device_GetNodeMapFlat(IntPtr pDevice, ref IntPtr ppNodeMap);
		
		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Device_GetRemoteNode(IntPtr pDevice, global::System.Text.StringBuilder name, ref IntPtr ppCurNode);

		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Device_GetRemoteNodeMap(IntPtr pDevice, ref IntPtr ppNodeMap);
		
		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Device_GetRemoteNodeMapFlat(IntPtr pDevice, ref IntPtr ppNodeMap);
		
		/// <summary>
		/// String getters of this shape take a buffer and a length by reference; passing a null
		/// buffer is used to learn the required length before a second, filling call.
		/// </summary>
		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Device_GetRemoteConfigurationFile(IntPtr pDevice, global::System.Text.StringBuilder pConfigFile, ref UInt64 piStringLength);
		
		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Device_GetNumDataStreams(IntPtr pDevice, ref UInt32 piNumDataStreams);
		
		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Device_GetVendor(IntPtr pDevice, global::System.Text.StringBuilder pVendor, ref UInt64 piStringLength);
		
		/// <summary>
		/// The Interface_GetDevice* variants take the interface pointer and the device id instead
		/// of a device handle, which lets them answer while the device is not open.
		/// </summary>
		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Interface_GetDeviceVendor(IntPtr pInterface, global::System.Text.StringBuilder sDeviceID, global::System.Text.StringBuilder pVendor, ref UInt64 piStringLength);

		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Device_GetModel(IntPtr pDevice, global::System.Text.StringBuilder pModel, ref UInt64 piStringLength);

		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Interface_GetDeviceModel(IntPtr pInterface, global::System.Text.StringBuilder sDeviceID, global::System.Text.StringBuilder pModel, ref UInt64 piStringLength);

		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Device_GetSerialNumber(IntPtr pDevice, global::System.Text.StringBuilder pSerialNumber, ref UInt64 piStringLength);
		
		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Interface_GetDeviceSerialNumber(IntPtr pInterface, global::System.Text.StringBuilder sDeviceID, global::System.Text.StringBuilder pSerialNumber, ref UInt64 piStringLength);

		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Device_GetTLType(IntPtr pDevice, global::System.Text.StringBuilder pTLType, ref UInt64 piStringLength);
		
		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Interface_GetDeviceTLType(IntPtr pInterface, global::System.Text.StringBuilder sDeviceID, global::System.Text.StringBuilder pTLType, ref UInt64 piStringLength);
		
		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Device_GetDisplayName(IntPtr pDevice, global::System.Text.StringBuilder pDisplayname, ref UInt64 piStringLength);
		
		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Interface_GetDeviceDisplayName(IntPtr pInterface, global::System.Text.StringBuilder sDeviceID, global::System.Text.StringBuilder pDisplayname, ref UInt64 piStringLength);

		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Device_GetAccessStatus(IntPtr pDevice, global::System.Text.StringBuilder pAccessStatus, ref UInt64 piStringLength);
		
		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Interface_GetDeviceAccessStatus(IntPtr pInterface, global::System.Text.StringBuilder sDeviceID, global::System.Text.StringBuilder pAccessStatus, ref UInt64 piStringLength);
		
		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Device_IsOpen(IntPtr pDevice, ref Boolean bIsOpen);
		
		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Device_StartStacking(IntPtr pDevice, Boolean bReplaceMode);
		
		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Device_WriteStack(IntPtr pDevice);
		
		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Device_IsUpdateModeAvailable(IntPtr pDevice, ref Boolean pIsAvailable);
		
		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Device_IsUpdateModeActive(IntPtr pDevice, ref Boolean pIsActive);
				
		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Device_SetUpdateMode(IntPtr pDevice, Boolean bUpdateMode, global::System.Text.StringBuilder sCustomKey);
		
		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Device_GetUpdateNodeMap(IntPtr pDevice, ref IntPtr ppNodeMap);
		
		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Device_GetUpdateNodeMapFlat(IntPtr pDevice, ref IntPtr ppNodeMap);
		
		[DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Device_GetUpdateConfigurationFile(IntPtr pDevice, global::System.Text.StringBuilder pConfigFile, ref UInt64 piStringLength);

		#endregion
				
		/// <summary>
		/// Owned list of data streams; the first constructor gives it a back-reference to this
		/// device, and Close closes and empties it.
		/// </summary>
		DataStreamList myDataStreamList = new DataStreamList();
		
		/// <summary>
		/// Lazily filled node-map caches; null means not fetched yet, which the properties below
		/// use as the signal to call the native getter.
		/// </summary>
		NodeMap mNodeTree;
		NodeMap mNodeList;
		NodeMap mRemoteNodeTree;
		NodeMap mRemoteNodeList;
		
		/// <summary>
		/// Native device handle, zero until createDevice or a constructor supplies one; each Open
		/// method replaces it with the handle it returns.
		/// </summary>
		internal IntPtr mpDevice = new IntPtr(0);
		
		string mDeviceId;
		
		NodeMap mUpdateNodeTree;
		NodeMap mUpdateNodeList;
		
		/// <summary>
		/// Parent interface whose pointer the open, close and closed-state string calls need; it
		/// stays null when the raw-handle constructor is used.
		/// </summary>
		Interface mpInterface;
		#region IDisposable Members
		bool isDisposed;
		#endregion


		/// <summary>
		/// Dispose(true) only sets isDisposed, so finalization releases no native resource; Close
		/// has to be called to close the device.
		/// </summary>
		~Device()
		{
		    Dispose(true);
		}
		
		/// <summary>
		/// Builds a not-yet-opened device for the given id and asks the interface for its handle.
		/// </summary>
		internal Device(global::System.String deviceid, Interface pInterface)
		{
			this.EventMode = BGAPI2.Events.EventMode.POLLING;
			
			mDeviceId = deviceid;
			
			mpInterface = pInterface;
			// Back-reference that lets the data-stream list reach this device.
			myDataStreamList.mpDevice = this;
			IntPtr newDevice = new IntPtr(0);
			// createDevice fills newDevice by reference; holding a handle before Open lets
			// IsOpenFunc ask the library about a closed device.
			mpInterface.createDevice(mDeviceId, ref newDevice);
			mpDevice = newDevice;
			mIsOpen = false;
		}
		
		/// <summary>
		/// Wraps an existing native handle only; mDeviceId, mpInterface and the data-stream list's
		/// back-reference stay unset, so Id and Parent return null.
		/// </summary>
		internal Device(global::System.IntPtr pDevice)
		{
			mpDevice = pDevice;
			mIsOpen = false;
		}
		
		internal global::System.IntPtr getInternalPtr()
		{
			return mpDevice;
		}
		
		/// <summary>
		/// The status is checked before any field is written, so the new handle, mBgapiBaseObj and
		/// mIsOpen are updated only after a zero result.
		/// </summary>
		public void Open()
		{
			IntPtr newDevice = new IntPtr(0);
			int pRetVal = 0;
			if((pRetVal = BGAPI2_Interface_OpenDevice(mpInterface.getInternalPtr(), new global::System.Text.StringBuilder(mDeviceId), ref newDevice)) != 0)
			{
				ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}
			
			// The opened handle goes both into mpDevice, used by all queries here, and into the
			// inherited mBgapiBaseObj used by the event-control base.
			mpDevice = newDevice;
			mBgapiBaseObj = mpDevice;
			mIsOpen = true;
		}
		
		/// <summary>
		/// Same flow as Open, using the library's exclusive-open call.
		/// </summary>
		public void OpenExclusive()
		{
			IntPtr newDevice = new IntPtr(0);
			int pRetVal = 0;
			if((pRetVal = BGAPI2_Interface_OpenDeviceExclusive(mpInterface.getInternalPtr(), new global::System.Text.StringBuilder(mDeviceId), ref newDevice)) != 0)
			{
				ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}
			
			mpDevice = newDevice;
			mBgapiBaseObj = mpDevice;
			mIsOpen = true;
		}
		
		/// <summary>
		/// Same flow as Open, using the library's read-only open call.
		/// </summary>
		public void OpenReadOnly()
		{
			IntPtr newDevice = new IntPtr(0);
			int pRetVal = 0;
			if((pRetVal = BGAPI2_Interface_OpenDeviceReadOnly(mpInterface.getInternalPtr(), new global::System.Text.StringBuilder(mDeviceId), ref newDevice)) != 0)
			{
				ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}
			
			mpDevice = newDevice;
			mBgapiBaseObj = mpDevice;
			mIsOpen = true;
		}
		
		/// <summary>
		/// Order matters: open data streams are closed and the list emptied first, then device
		/// events are unregistered, and only then is the device closed.
		/// </summary>
		public void Close()
		{
			foreach(KeyValuePair<global::System.String, DataStream> de in myDataStreamList)
			{
				if(de.Value.IsOpen == true)
				{
					de.Value.Close();
				}
			}
			
			myDataStreamList.Clear();
					
			int pRetVal = 0;
									
			//Device Event Schedular Unregister
			try
			{
				// Unregistering runs only for an event mode whose enum value is above zero; a
				// library exception here is written to the console and swallowed so the close
				// still happens.
				if(this.EventMode > 0)
				{
					this.UnregisterDeviceEvent();
				}
			}
			catch(BGAPI2.Exceptions.IException ex)
			{
				global::System.Console.WriteLine("Unexpected exception of type: " + ex.GetType() + global::System.Environment.NewLine
                        + "Description: " + ex.GetErrorDescription() + global::System.Environment.NewLine
                        + "In Function: " + ex.GetFunctionName());
			}
			
			// The device is closed through its parent interface with the current handle; a failure
			// here leaves mIsOpen and the caches unchanged.
			if((pRetVal = BGAPI2_Interface_CloseDevice(mpInterface.getInternalPtr(), mpDevice)) != 0)
			{
				ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}

			// The base-class handle is cleared, but mpDevice keeps its value, so IsOpenFunc still
			// asks the library rather than returning false early.
			mBgapiBaseObj = IntPtr.Zero;
			mIsOpen = false;
			
			// Dropping the local and remote map caches makes the next property access fetch fresh
			// maps; the update-map caches are not reset here.
			mNodeList = null;
			mNodeTree = null;
			mRemoteNodeList = null;
			mRemoteNodeTree = null;
		}
		
		public DataStreamList DataStreams
		{
			get { return myDataStreamList; }
		}
		
		/// <summary>
		/// Fetched once through GetNodeTree and then returned from the cache until Close clears it.
		/// </summary>
		public NodeMap NodeTree
		{
			get
			{
				if(mNodeTree == null)
				{
					mNodeTree = this.GetNodeTree();
				}		
				return mNodeTree;
			}
		}
		
		/// <summary>
		/// Flat counterpart of NodeTree, cached the same way.
		/// </summary>
		public NodeMap NodeList
		{
			get
			{
				if(mNodeList == null)
				{
					mNodeList = this.GetNodeList();
				}
				return mNodeList;
			}
		}
		
		/// <summary>
		/// Remote tree, fetched once and cached until Close.
		/// </summary>
		public NodeMap RemoteNodeTree
		{
			get
			{
				if(mRemoteNodeTree == null)
				{
					mRemoteNodeTree = this.GetRemoteNodeTree();
				}
				return mRemoteNodeTree;
			}
		}
		
		/// <summary>
		/// Remote flat list, fetched once and cached until Close.
		/// </summary>
		public NodeMap RemoteNodeList
		{
			get
			{
				if(mRemoteNodeList == null)
				{
					mRemoteNodeList = this.GetRemoteNodeList();
				}
				return mRemoteNodeList;
			}
		}

		/// <summary>
		/// Not cached: every read repeats both native calls of GetRemoteConfigurationFile.
		/// </summary>
		public string RemoteConfigurationFile
		{
			get{
				return GetRemoteConfigurationFile();
			}
		}
		
		/// <summary>
		/// Returns the id given to the first constructor; no native call.
		/// </summary>
		public string Id
		{
			get {return mDeviceId;}
		}
		
		/// <summary>
		/// This and the following string properties are not cached and call the native library on
		/// every read, switching source by open state.
		/// </summary>
		public string Vendor
		{
			get {return GetVendor();}
		}
		
		public string Model
		{
			get {return GetModel();}
		}
		
		public string SerialNumber
		{
			get {return GetSerialNumber();}
		}
		
		public string TLType
		{
			get {return GetTLType();}
		}
		
		public string DisplayName
		{
			get {return GetDisplayName();}
		}
		
		public string AccessStatus
		{
			get {return GetAccessStatus();}
		}
		
		/// <summary>
		/// Asks the native library through IsOpenFunc instead of reading the inherited mIsOpen
		/// flag.
		/// </summary>
		public bool IsOpen
		{
			get { return IsOpenFunc(); }
		}
		
		/// <summary>
		/// With a zero handle this returns false without calling the library.
		/// </summary>
		public bool IsUpdateModeAvailable
		{
			get
			{
				Boolean result = false;
				int pRetVal = 0;
				
				if(mpDevice != IntPtr.Zero)
				{
					if((pRetVal = BGAPI2_Device_IsUpdateModeAvailable(mpDevice, ref result)) != 0)
					{
						ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
					}	
				}
				return result;
			}
		}
		
		/// <summary>
		/// With a zero handle this returns false without calling the library.
		/// </summary>
		public bool IsUpdateModeActive
		{
			get
			{
				Boolean result = false;
				int pRetVal = 0;
				
				if(mpDevice != IntPtr.Zero)
				{
					if((pRetVal = BGAPI2_Device_IsUpdateModeActive(mpDevice, ref result)) != 0)
					{
						ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
					}	
				}
				return result;
			}
		}
		
		/// <summary>
		/// Cached on first read; Close does not clear this cache, so the same map is returned
		/// across close and reopen.
		/// </summary>
		public NodeMap UpdateNodeTree
		{
			get
			{
				if(mUpdateNodeTree == null)
				{
					mUpdateNodeTree = this.GetUpdateNodeTree();
				}		
				return mUpdateNodeTree;
			}
		}
		
		/// <summary>
		/// Flat update map, cached like UpdateNodeTree and also kept across Close.
		/// </summary>
		public NodeMap UpdateNodeList
		{
			get
			{
				if(mUpdateNodeList == null)
				{
					mUpdateNodeList = this.GetUpdateNodeList();
				}
				return mUpdateNodeList;
			}
		}

		/// <summary>
		/// Not cached; each read repeats both native calls of GetUpdateConfigurationFile.
		/// </summary>
		public string UpdateConfigurationFile
		{
			get{
				return GetUpdateConfigurationFile();
			}
		}
		
		/// <summary>
		/// The interface passed to the first constructor, or null with the raw-handle constructor.
		/// </summary>
		public Interface Parent
		{
			get {return mpInterface;}
		}
		
		
		/// <summary>
		/// Passes the replace-mode flag straight to the library with the current handle; nonzero
		/// status raises through ThrowBGAPI2Exception.start.
		/// </summary>
		public void StartStacking(Boolean bReplaceMode)
		{
			int pRetVal = 0;
			if((pRetVal = BGAPI2_Device_StartStacking(mpDevice, bReplaceMode)) != 0)
			{
				ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}
		}
		
		/// <summary>
		/// Single native call on the current handle, checked like every other call here.
		/// </summary>
		public void WriteStack()
		{
			int pRetVal = 0;
			if((pRetVal = BGAPI2_Device_WriteStack(mpDevice)) != 0)
			{
				ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}
		}
		
		/// <summary>
		/// A null key becomes an empty StringBuilder, since that constructor accepts null.
		/// </summary>
		public void SetUpdateMode(Boolean bEnable, global::System.String sCustomKey)
		{
			int pRetVal = 0;
			if((pRetVal = BGAPI2_Device_SetUpdateMode(mpDevice, bEnable, new global::System.Text.StringBuilder(sCustomKey))) != 0)
			{
				ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}
		}

		/// <summary>
		/// Uses GetDisplayName, so each ToString call makes native calls and can raise a library
		/// error.
		/// </summary>
		public override string ToString(){
			return this.GetDisplayName();
		}

		#region IDisposable Members
		/// <summary>
		/// Only records that disposal happened; no handle is closed and no field besides isDisposed
		/// changes.
		/// </summary>
		protected virtual void Dispose(bool isDisposing) 
		{
		    if (!isDisposed) 
		    {
		        isDisposed = true;
		    }
		}
		#endregion
		
		/// <summary>
		/// A zero handle is rejected with NOT_INITIALIZED before the lookup; otherwise the node is
		/// found by name and wrapped in a new Node on every call, with no caching.
		/// </summary>
		internal Node GetNode(string name)
		{
			IntPtr newNode = new IntPtr(0);
			int pRetVal = 0;
			if(mpDevice == IntPtr.Zero)
			{
				ThrowBGAPI2Exception.start(Result.NOT_INITIALIZED, "Node '" + name + "' is not available, because the node interface is not inizialized. Possibly the object is not opened.", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}
			
			if((pRetVal = BGAPI2_Device_GetNode(mpDevice, new global::System.Text.StringBuilder(name), ref newNode)) != 0)
			{
				ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}
			
			return new Node(newNode);
		}
		
		/// <summary>
		/// Same zero-handle guard as GetNode; returns a new NodeMap over the tree-form map, cached
		/// by the NodeTree property.
		/// </summary>
		internal NodeMap GetNodeTree()
		{
			IntPtr newNodeMap = new IntPtr(0);
			int pRetVal = 0;
			if(mpDevice == IntPtr.Zero)
			{
				ThrowBGAPI2Exception.start(Result.NOT_INITIALIZED, "Nodetree is not available, because the node interface is not inizialized. Possibly the object is not opened", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}
			
			if((pRetVal = BGAPI2_Device_GetNodeMap(mpDevice, ref newNodeMap)) != 0)
			{
				ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}
			
			return new NodeMap(newNodeMap);
		}
		
		/// <summary>
		/// Same guard; uses the flat map call, so the result lists nodes without the tree structure
		/// used by GetNodeTree.
		/// </summary>
		internal NodeMap GetNodeList()
		{
			IntPtr newNodeMap = new IntPtr(0);
			int pRetVal = 0;
			if(mpDevice == IntPtr.Zero)
			{
				ThrowBGAPI2Exception.start(Result.NOT_INITIALIZED, "Nodelist is not available, because the node interface is not inizialized. Possibly the object is not opened", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}
			
			if((pRetVal = BGAPI2_Device_GetNodeMapFlat(mpDevice, ref newNodeMap)) != 0)
			{
				ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}
			
			return new NodeMap(newNodeMap);
		}
		
		/// <summary>
		/// Unlike GetNode there is no zero-handle guard, so a zero handle is passed to the native
		/// call and any error comes back as its status.
		/// </summary>
		internal Node GetRemoteNode(string name)
		{
			IntPtr newNode = new IntPtr(0);
			int pRetVal = 0;
			if((pRetVal = BGAPI2_Device_GetRemoteNode(mpDevice, new global::System.Text.StringBuilder(name), ref newNode)) != 0)
			{
				ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}
			
			return new Node(newNode);
		}
		
		/// <summary>
		/// No zero-handle guard; the native status decides success.
		/// </summary>
		internal NodeMap GetRemoteNodeTree()
		{
			IntPtr newNodeMap = new IntPtr(0);
			int pRetVal = 0;
			if((pRetVal = BGAPI2_Device_GetRemoteNodeMap(mpDevice, ref newNodeMap)) != 0)
			{
				ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}
			
			return new NodeMap(newNodeMap);
		}
		
		/// <summary>
		/// No zero-handle guard; flat counterpart of GetRemoteNodeTree.
		/// </summary>
		public NodeMap GetRemoteNodeList()
		{
			IntPtr newNodeMap = new IntPtr(0);
			int pRetVal = 0;
			if((pRetVal = BGAPI2_Device_GetRemoteNodeMapFlat(mpDevice, ref newNodeMap)) != 0)
			{
				ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}
			
			return new NodeMap(newNodeMap);
		}
		
		/// <summary>
		/// First call passes a null buffer so the library writes the needed length into required; a
		/// StringBuilder of that capacity is then filled by the second call. For example, a
		/// reported length of 4096 gives a 4096-character buffer.
		/// </summary>
		internal string GetRemoteConfigurationFile()
		{
			UInt64 required = 0;
			int pRetVal = 0;
			if((pRetVal = BGAPI2_Device_GetRemoteConfigurationFile(mpDevice, null, ref required)) != 0)
			{
				ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}
			// The cast assumes the reported length fits in an int.
			global::System.Text.StringBuilder pStrb = new global::System.Text.StringBuilder((int)required);
			if((pRetVal = BGAPI2_Device_GetRemoteConfigurationFile(mpDevice, pStrb, ref required)) != 0)
			{
				ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}

			return pStrb.ToString();		
		}
		
		/// <summary>
		/// No zero-handle guard; the map is wrapped in a new NodeMap, cached by UpdateNodeTree.
		/// </summary>
		internal NodeMap GetUpdateNodeTree()
		{
			IntPtr newNodeMap = new IntPtr(0);
			int pRetVal = 0;
			if((pRetVal = BGAPI2_Device_GetUpdateNodeMap(mpDevice, ref newNodeMap)) != 0)
			{
				ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}
			
			return new NodeMap(newNodeMap);
		}
		
		/// <summary>
		/// Flat counterpart of GetUpdateNodeTree, cached by UpdateNodeList.
		/// </summary>
		internal NodeMap GetUpdateNodeList()
		{
			IntPtr newNodeMap = new IntPtr(0);
			int pRetVal = 0;
			if((pRetVal = BGAPI2_Device_GetUpdateNodeMapFlat(mpDevice, ref newNodeMap)) != 0)
			{
				ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}
			
			return new NodeMap(newNodeMap);
		}
		
		/// <summary>
		/// Same two-pass length-then-fill pattern as GetRemoteConfigurationFile, using the
		/// update-file call.
		/// </summary>
		internal string GetUpdateConfigurationFile()
		{
			UInt64 required = 0;
			int pRetVal = 0;
			if((pRetVal = BGAPI2_Device_GetUpdateConfigurationFile(mpDevice, null, ref required)) != 0)
			{
				ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}
			global::System.Text.StringBuilder pStrb = new global::System.Text.StringBuilder((int)required);
			if((pRetVal = BGAPI2_Device_GetUpdateConfigurationFile(mpDevice, pStrb, ref required)) != 0)
			{
				ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}

			return pStrb.ToString();		
		}

		/// <summary>
		/// Reads the stream count from the device handle; no zero-handle guard and no caching.
		/// </summary>
		internal uint GetNumDataStreams()
		{
			uint retval = 0;
			int pRetVal = 0;
			
			if((pRetVal = BGAPI2_Device_GetNumDataStreams(mpDevice, ref retval)) != 0)
			{
				ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}
			
			return retval;
		}
		
		/// <summary>
		/// When the device is not open, the vendor is read through the interface by device id; when
		/// it is open, it is read from the device handle. Both branches use the two-pass pattern.
		/// </summary>
		internal  string GetVendor()
		{
			if(IsOpenFunc() == false)
			{
				UInt64 required = 0;
				int pRetVal = 0;
				// Null buffer on this pass only fetches the length into required; the id
				// StringBuilder is rebuilt for each call.
				if((pRetVal = BGAPI2_Interface_GetDeviceVendor(mpInterface.getInternalPtr(), new global::System.Text.StringBuilder(mDeviceId), null, ref required)) != 0)
				{
					ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
				}
				global::System.Text.StringBuilder pStrb = new global::System.Text.StringBuilder((int)required);
				if((pRetVal = BGAPI2_Interface_GetDeviceVendor(mpInterface.getInternalPtr(), new global::System.Text.StringBuilder( mDeviceId), pStrb, ref required)) != 0)
				{
					ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
				}

				return pStrb.ToString();
			}
			else
			{
				UInt64 required = 0;
				int pRetVal = 0;
				// Open-device branch: same two passes, now against mpDevice.
				if((pRetVal = BGAPI2_Device_GetVendor(mpDevice, null, ref required)) != 0)
				{
					ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
				}
				global::System.Text.StringBuilder pStrb = new global::System.Text.StringBuilder((int)required);
				if((pRetVal = BGAPI2_Device_GetVendor(mpDevice, pStrb, ref required)) != 0)
				{
					ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
				}

				return pStrb.ToString();
			}
		}
		
		/// <summary>
		/// Same structure as GetVendor, using the model calls.
		/// </summary>
		internal  string GetModel()
		{
			if(IsOpenFunc() == false)
			{
				UInt64 required = 0;
				int pRetVal = 0;
				if((pRetVal = BGAPI2_Interface_GetDeviceModel(mpInterface.getInternalPtr(), new global::System.Text.StringBuilder(mDeviceId), null, ref required)) != 0)
				{
					ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
				}
				global::System.Text.StringBuilder pStrb = new global::System.Text.StringBuilder((int)required);
				if((pRetVal = BGAPI2_Interface_GetDeviceModel(mpInterface.getInternalPtr(), new global::System.Text.StringBuilder(mDeviceId), pStrb, ref required)) != 0)
				{
					ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
				}

				return pStrb.ToString();
			}
			else
			{
				UInt64 required = 0;
				int pRetVal = 0;
				if((pRetVal = BGAPI2_Device_GetModel(mpDevice, null, ref required)) != 0)
				{
					ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
				}
				global::System.Text.StringBuilder pStrb = new global::System.Text.StringBuilder((int)required);
				if((pRetVal = BGAPI2_Device_GetModel(mpDevice, pStrb, ref required)) != 0)
				{
					ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
				}

				return pStrb.ToString();
			}
		}
		
		/// <summary>
		/// Same structure as GetVendor, using the serial-number calls.
		/// </summary>
		internal  string GetSerialNumber()
		{
			if(IsOpenFunc() == false)
			{
				UInt64 required = 0;
				int pRetVal = 0;
				if((pRetVal = BGAPI2_Interface_GetDeviceSerialNumber(mpInterface.getInternalPtr(), new global::System.Text.StringBuilder(mDeviceId), null, ref required)) != 0)
				{
					ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
				}
				global::System.Text.StringBuilder pStrb = new global::System.Text.StringBuilder((int)required);
				if((pRetVal = BGAPI2_Interface_GetDeviceSerialNumber(mpInterface.getInternalPtr(), new global::System.Text.StringBuilder(mDeviceId), pStrb, ref required)) != 0)
				{
					ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
				}

				return pStrb.ToString();
			}
			else 
			{
				UInt64 required = 0;
				int pRetVal = 0;
				if((pRetVal = BGAPI2_Device_GetSerialNumber(mpDevice, null, ref required)) != 0)
				{
					ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
				}
				global::System.Text.StringBuilder pStrb = new global::System.Text.StringBuilder((int)required);
				if((pRetVal = BGAPI2_Device_GetSerialNumber(mpDevice, pStrb, ref required)) != 0)
				{
					ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
				}

				return pStrb.ToString();
			}
		}
		
		/// <summary>
		/// Same structure as GetVendor, using the transport-layer-type calls.
		/// </summary>
		internal  string GetTLType()
		{
			if(IsOpenFunc() == false)
			{
				UInt64 required = 0;
				int pRetVal = 0;
				if((pRetVal = BGAPI2_Interface_GetDeviceTLType(mpInterface.getInternalPtr(), new global::System.Text.StringBuilder(mDeviceId), null, ref required)) != 0)
				{
					ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
				}
				global::System.Text.StringBuilder pStrb = new global::System.Text.StringBuilder((int)required);
				if((pRetVal = BGAPI2_Interface_GetDeviceTLType(mpInterface.getInternalPtr(), new global::System.Text.StringBuilder(mDeviceId), pStrb, ref required)) != 0)
				{
					ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
				}

				return pStrb.ToString();
			}
			else
			{
				UInt64 required = 0;
				int pRetVal = 0;
				if((pRetVal = BGAPI2_Device_GetTLType(mpDevice, null, ref required)) != 0)
				{
					ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
				}
				global::System.Text.StringBuilder pStrb = new global::System.Text.StringBuilder((int)required);
				if((pRetVal = BGAPI2_Device_GetTLType(mpDevice, pStrb, ref required)) != 0)
				{
					ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
				}

				return pStrb.ToString();
			}
		}
		
		/// <summary>
		/// Same structure as GetVendor, using the display-name calls; ToString relies on it.
		/// </summary>
		internal  string GetDisplayName()
		{
			if(IsOpenFunc() == false)
			{
				UInt64 required = 0;
				int pRetVal = 0;
				if((pRetVal = BGAPI2_Interface_GetDeviceDisplayName(mpInterface.getInternalPtr(), new global::System.Text.StringBuilder(mDeviceId), null, ref required)) != 0)
				{
					ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
				}
				global::System.Text.StringBuilder pStrb = new global::System.Text.StringBuilder((int)required);
				if((pRetVal = BGAPI2_Interface_GetDeviceDisplayName(mpInterface.getInternalPtr(), new global::System.Text.StringBuilder(mDeviceId), pStrb, ref required)) != 0)
				{
					ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
				}

				return pStrb.ToString();
			}
			else
			{
				UInt64 required = 0;
				int pRetVal = 0;
				if((pRetVal = BGAPI2_Device_GetDisplayName(mpDevice, null, ref required)) != 0)
				{
					ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
				}
				global::System.Text.StringBuilder pStrb = new global::System.Text.StringBuilder((int)required);
				if((pRetVal = BGAPI2_Device_GetDisplayName(mpDevice, pStrb, ref required)) != 0)
				{
					ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
				}

				return pStrb.ToString();
			}
		}
		
		/// <summary>
		/// Same structure as GetVendor, using the access-status calls, so the status can be read
		/// before opening.
		/// </summary>
		internal  string GetAccessStatus()
		{
			if(IsOpenFunc() == false)
			{
				UInt64 required = 0;
				int pRetVal = 0;
				if((pRetVal = BGAPI2_Interface_GetDeviceAccessStatus(mpInterface.getInternalPtr(), new global::System.Text.StringBuilder(mDeviceId), null, ref required)) != 0)
				{
					ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
				}
				global::System.Text.StringBuilder pStrb = new global::System.Text.StringBuilder((int)required);
				if((pRetVal = BGAPI2_Interface_GetDeviceAccessStatus(mpInterface.getInternalPtr(), new global::System.Text.StringBuilder(mDeviceId), pStrb, ref required)) != 0)
				{
					ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
				}

				return pStrb.ToString();
			}
			else
			{
				UInt64 required = 0;
				int pRetVal = 0;
				if((pRetVal = BGAPI2_Device_GetAccessStatus(mpDevice, null, ref required)) != 0)
				{
					ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
				}
				global::System.Text.StringBuilder pStrb = new global::System.Text.StringBuilder((int)required);
				if((pRetVal = BGAPI2_Device_GetAccessStatus(mpDevice, pStrb, ref required)) != 0)
				{
					ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
				}

				return pStrb.ToString();
			}
		}
		
		/// <summary>
		/// Source of truth for the open state used by IsOpen and all string getters: a zero handle
		/// yields false with no native call, otherwise the library reports the state.
		/// </summary>
		internal  bool IsOpenFunc()
		{
			Boolean retval = false;
			int pRetVal = 0;
			
			if(mpDevice != IntPtr.Zero)
			{
				if((pRetVal = BGAPI2_Device_IsOpen(mpDevice, ref retval)) != 0)
				{
					ThrowBGAPI2Exception.start(pRetVal, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
				}	
			}

			return retval;
		}
	}
}
