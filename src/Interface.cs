/*
 * Wraps one native transport-layer interface handle that belongs to a parent System, and gives
 * access to its device list, node maps, display name, transport layer type and PnP events. A new
 * instance starts closed with EventMode set to POLLING. Open gets the handle from the System and
 * stores it both in mpInterface and in the base class's mBgapiBaseObj, which the inherited PnP
 * event calls use. Close tears things down in a fixed order: open devices, the device list, the
 * PnP registration, the native handle and then the cached node maps. Name and type queries go
 * through the System by id while no handle is held, so they work before Open.
 */
using System;
using System.Collections.Generic;


using System.Runtime.InteropServices;
using BGAPI2.Exceptions;
using BGAPI2;
using BGAPI2.Events;
using BGAPI2.Constants;

namespace BGAPI2
{


	/// <summary>
	/// Native calls report failure as a nonzero int, which is passed with the library's last error
	/// text to ThrowBGAPI2Exception.start.
	/// </summary>
	public class Interface : InterfaceEventControl
	{
		/// <summary>
		/// Created once per instance and linked back to this interface in the constructor; Close
		/// clears its entries but keeps the object.
		/// </summary>
		private DeviceList myDeviceList = new DeviceList();
		/// <summary>
		/// Lazily filled by NodeTree and reset to null by Close, so a reopened interface fetches a
		/// map from its new handle.
		/// </summary>
		private NodeMap mNodeTree;
		private NodeMap mNodeList;
		private String mInterfaceId;
		/// <summary>
		/// Parent System whose handle is needed to open and close this interface and to query its
		/// name and type while it is closed.
		/// </summary>
		private System mpSystem;
		/// <summary>
		/// Set by Dispose so that the native close there runs at most once per instance.
		/// </summary>
		private bool isDisposed;
	

		//P/Invoke imported unmanaged functions from driver dll
		[DllImport(Global.bgapi2_dll, CharSet = CharSet.Ansi)]
		static extern int BGAPI2_System_OpenInterface(IntPtr pSystem, global::System.Text.StringBuilder sIfaceID, ref IntPtr pphIface);
		[DllImport(Global.bgapi2_dll, CharSet = CharSet.Ansi)]
		static extern int BGAPI2_System_CloseInterface(IntPtr pSystem, IntPtr pInterface);
		[DllImport(Global.bgapi2_dll, CharSet = CharSet.Ansi)]
		static extern int BGAPI2_Interface_GetNode(IntPtr pInterface, global::System.Text.StringBuilder name, ref IntPtr ppCurNode);
		[DllImport(Global.bgapi2_dll, CharSet = CharSet.Ansi)]
		static extern int BGAPI2_Interface_GetNodeMapFlat(IntPtr pInterface, ref IntPtr ppNodeMap);
		[DllImport(Global.bgapi2_dll, CharSet = CharSet.Ansi)]
		static extern int BGAPI2_Interface_GetNodeMap(IntPtr pInterface, ref IntPtr ppNodeMap);
		[DllImport(Global.bgapi2_dll, CharSet = CharSet.Ansi)]
		static extern int BGAPI2_Interface_GetDisplayName(IntPtr pInterface, global::System.Text.StringBuilder pDisplayName, ref UInt64 piStringLength);
		[DllImport(Global.bgapi2_dll, CharSet = CharSet.Ansi)]
		static extern int BGAPI2_System_GetInterfaceDisplayName(IntPtr pSystem, global::System.Text.StringBuilder sIfaceID, global::System.Text.StringBuilder pDisplayName, ref UInt64 piStringLength);
		[DllImport(Global.bgapi2_dll, CharSet = CharSet.Ansi)]
		static extern int BGAPI2_Interface_GetTLType(IntPtr pInterface, global::System.Text.StringBuilder pTLType, ref UInt64 piStringLength);
		[DllImport(Global.bgapi2_dll, CharSet = CharSet.Ansi)]
		static extern int BGAPI2_System_GetInterfaceTLType(IntPtr pSystem, global::System.Text.StringBuilder sIfaceID, global::System.Text.StringBuilder pTLType, ref UInt64 piStringLength);
		[DllImport(Global.bgapi2_dll, CharSet = CharSet.Ansi)]
		static extern int BGAPI2_Interface_GetNumDevices(IntPtr pInterface, ref UInt32 piNumDevices);
		[DllImport(Global.bgapi2_dll, CharSet = CharSet.Ansi)]
		static extern int BGAPI2_Interface_UpdateDeviceList(IntPtr pInterface, ref bool pbChanged, UInt64 iTimeout);

		[DllImport(Global.bgapi2_dll, CharSet = CharSet.Ansi)]
		static extern int BGAPI2_Interface_CreateDevice(IntPtr pInterface, global::System.Text.StringBuilder sDeviceID, ref IntPtr ppDevice);


        //all the naked but unsafe pointers
        IntPtr mpInterface = new IntPtr(0);



        /// <summary>
        /// Constructor should only be called within a "System" instance
        /// </summary>
        /// <param name="interfaceid">the unique id of the Interface</param>
		internal Interface(String interfaceid, System pSystem)
		{
            // Only the mode value is set here; no native registration happens, yet Close treats
            // any mode other than UNREGISTERED as registered and calls UnregisterPnPEvent.
            EventMode = EventMode.POLLING;  // always have polling for PNP events and update state.

			mInterfaceId = interfaceid;
			mpSystem = pSystem;

			// Back reference so the device list can reach this interface.
			myDeviceList.mpInterface = this;


			mIsOpen = false;
		}


		~Interface()
		{
			// Passes true, so the native close inside Dispose runs from the finalizer whenever a
			// handle is still held.
			Dispose(true);
		}

		/// <summary>
		/// Opens a GenTL Interface. 
		/// </summary>
		public void Open()
		{
			int returnValue = 0;
			IntPtr pIface = new IntPtr(0);


			// The id is copied into a StringBuilder for the ANSI string marshaling; on failure the
			// exception leaves mpInterface and mIsOpen unchanged.
			if ((returnValue = BGAPI2_System_OpenInterface(mpSystem.getInternalPtr(), new global::System.Text.StringBuilder(mInterfaceId), ref pIface)) != 0)
				ThrowBGAPI2Exception.start(returnValue, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());

			mpInterface = pIface;
			// The event base class reads mBgapiBaseObj in GetPnPEvent and CancelGetPnPEvent, so
			// events only work after this assignment.
			mBgapiBaseObj = mpInterface;

			mIsOpen = true;
		}
      
		/// <summary>
		/// Closes a GenTL Interface. This method will also close every child object  from this interface 
		/// previously opened.
		/// </summary>
		public void Close()
		{
			//make sure the devices are closed ...
			foreach (KeyValuePair<string, Device> entry in myDeviceList)
			{
				// Devices are closed before the interface, so none of them is left open on a
				// closed parent.
				if (entry.Value.IsOpen == true)
				{
					entry.Value.Close();
				}
			}
			//flush device list
			myDeviceList.Clear();

			// A failed unregistration is printed rather than rethrown, so the native interface is
			// still closed below; UnregisterPnPEvent also throws when the interface was never
			// opened.
			try
			{
				if (this.EventMode != EventMode.UNREGISTERED)
					this.UnregisterPnPEvent();
			}
			catch (BGAPI2.Exceptions.IException e){
					Console.WriteLine("Unexpected exception of type: " + e.GetType() + Environment.NewLine +
					"Description: " + e.GetErrorDescription() + Environment.NewLine +
					"In Function: " + e.GetFunctionName());
				}

			int returnValue = 0;

			// Uses the handle stored by Open; if this call fails the exception leaves mpInterface
			// and mIsOpen unchanged.
			if ((returnValue = BGAPI2_System_CloseInterface(mpSystem.getInternalPtr(), mpInterface)) != 0)
				ThrowBGAPI2Exception.start(returnValue, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());

			// Zeroing the handle makes GetNode, GetNodeTree and GetNodeList refuse to run, and
			// makes GetDisplayName and GetTLType switch to the System lookup by id.
			mpInterface = new IntPtr(0);
			mIsOpen = false;
			mNodeList = null;
			mNodeTree = null;
		}

		/// <summary>
		/// Returns the display name of the Interface
		/// </summary>
		/// <returns></returns>
		public override String ToString()
		{
			// Since GetDisplayName works with or without a handle, ToString works on both open and
			// closed interfaces.
			return GetDisplayName();
		}

		/// <summary>
		/// This returns the List of Devices, available on this Interface.
		/// </summary>
		public DeviceList Devices
		{
			get
			{
				return this.myDeviceList;
			}
		}

		/// <summary>
		/// This returns the NodeMap Tree object
		/// </summary>
		public NodeMap NodeTree
		{
			get
			{
				// Fetched once per open session; repeated reads return the same NodeMap until
				// Close drops it.
				if (mNodeTree == null)
				{
					mNodeTree = GetNodeTree();
				}
				return mNodeTree;
			}
		}

		/// <summary>
		/// This returns the NodeMap List object
		/// </summary>
		public NodeMap NodeList
		{
			get
			{
				if (mNodeList == null)
				{
					mNodeList = GetNodeList();
				}
				return mNodeList;
			}
		}

		/// <summary>
		/// This returns the unique id of the interface, currently ANSI encoded
		/// </summary>
		public String Id
		{
			get
			{
				return mInterfaceId;
			}
		}
		/// <summary>
		/// This returns the display name of the interface
		/// </summary>
		public String DisplayName
		{
			get
			{
				// Not cached, so each read makes two native calls.
				return this.GetDisplayName();
			}
		}

		/// <summary>
		/// This returns the transport layer type of the interface
		/// </summary>
		public String TLType
		{
			get
			{
				return this.GetTLType();
			}
		}

		/// <summary>
		/// true if the interface is open
		/// </summary>
		public bool IsOpen
		{
			get
			{
				// Set true by Open and false by Close; the constructor starts it at false.
				return mIsOpen;
			}
		}




		/// <summary>
		/// the parent object, the System.
		/// </summary>
		public System Parent
		{
			get
			{
				return mpSystem;
			}
		}



		//END of ANSI layer

		#region Functions not needing IDisposable
		protected virtual void Dispose(bool isDisposing)
		{
			// Guarded by isDisposed, so the finalizer and any later call close the handle at most
			// once.
			if (!isDisposed)
			{
				if (mpInterface != IntPtr.Zero)
				{
					if (isDisposing)
					{
						// The return value is ignored here, unlike in Close, because this also
						// runs from the finalizer.
						BGAPI2_System_CloseInterface(mpSystem.getInternalPtr(), mpInterface);
					}
				}
				// Cleared even when isDisposing is false, so the handle is then dropped without a
				// native close.
				mpInterface = IntPtr.Zero;
				isDisposed = true;
			}
		}

		internal IntPtr getInternalPtr()
		{
			return mpInterface;
		}

		/// <summary>
		/// returns a node object
		/// </summary>
		internal Node GetNode(String name)
		{
			IntPtr pNodeInt = new IntPtr(0);

			int returnValue = 0;


			// A zero handle means Open has not succeeded or Close has run.
			if (mpInterface == IntPtr.Zero)
				ThrowBGAPI2Exception.start((int)ErrorList.BGAPI2_RETVAL.BGAPI2_RETVAL_INTERNAL_ERROR, "Node '"+name+"' is not available, because the node interface is not inizialized. Possibly the object is not opened.", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());

			if ((returnValue = BGAPI2_Interface_GetNode(mpInterface, new global::System.Text.StringBuilder(name), ref pNodeInt)) != 0)
				ThrowBGAPI2Exception.start(returnValue, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());

			
			// The returned Node wraps the native pointer; no reference to it is kept here.
			return new Node(pNodeInt);
		}

		/// <summary>
		/// returns a NodeMap tree object of the Interface
		/// </summary>
		internal NodeMap GetNodeTree()
		{
			IntPtr pNTree = new IntPtr(0);

			int returnValue = 0;

			if (mpInterface == IntPtr.Zero)
				ThrowBGAPI2Exception.start((int)ErrorList.BGAPI2_RETVAL.BGAPI2_RETVAL_INTERNAL_ERROR, "Nodetree is not available, because the node interface is not inizialized. Possibly the object is not opened", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			

			// GetNodeMap yields the tree form, whereas GetNodeList below uses GetNodeMapFlat for
			// the flat form.
			if ((returnValue = BGAPI2_Interface_GetNodeMap(mpInterface, ref pNTree)) != 0)
				ThrowBGAPI2Exception.start(returnValue, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			
			return new NodeMap(pNTree);
		}

		/// <summary>
		/// returns a NodeMap list object of the Interface
		/// </summary>
		internal NodeMap GetNodeList()
		{
			IntPtr pNList = new IntPtr(0);
    
			int returnValue = 0;

			if (mpInterface == IntPtr.Zero)
				ThrowBGAPI2Exception.start((int)ErrorList.BGAPI2_RETVAL.BGAPI2_RETVAL_INTERNAL_ERROR, "Nodelist is not available, because the node interface is not inizialized. Possibly the object is not opened", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			
			if ((returnValue = BGAPI2_Interface_GetNodeMapFlat(mpInterface, ref pNList)) != 0)
				ThrowBGAPI2Exception.start(returnValue, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());

			return new NodeMap(pNList);
		}


		/// <summary>
		/// returns the display name of an interface
		/// </summary>
		internal String GetDisplayName()
		{

			int returnValue = 0;
			// While closed, the name is looked up through the System by interface id; once open,
			// through the interface handle.
			if (mpInterface == IntPtr.Zero)
			{
				UInt64 stringLength = 0;
				returnValue = 0;

				// First pass with a null buffer only reports the needed length into stringLength.
				if ((returnValue = BGAPI2_System_GetInterfaceDisplayName(mpSystem.getInternalPtr(), new global::System.Text.StringBuilder(mInterfaceId), null, ref stringLength)) != 0)
					ThrowBGAPI2Exception.start(returnValue, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());

				// The buffer is sized from the reported length; for example, a reported 12 gives a
				// StringBuilder of capacity 12 for the second call to fill.
				global::System.Text.StringBuilder tmpDisplayName = new global::System.Text.StringBuilder((int)stringLength);

				if ((returnValue = BGAPI2_System_GetInterfaceDisplayName(mpSystem.getInternalPtr(), new global::System.Text.StringBuilder(mInterfaceId), tmpDisplayName, ref stringLength)) != 0)
					ThrowBGAPI2Exception.start(returnValue, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());

				return tmpDisplayName.ToString();
			}
			else
			{

				UInt64 stringLength = 0;
				returnValue = 0;

				// Same two-pass pattern on the open handle: query the length first, then fill a
				// buffer of that size.
				if ((returnValue = BGAPI2_Interface_GetDisplayName(mpInterface, null, ref stringLength)) != 0)
					ThrowBGAPI2Exception.start(returnValue, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());

				global::System.Text.StringBuilder tmpDisplayName = new global::System.Text.StringBuilder((int)stringLength);

				if ((returnValue = BGAPI2_Interface_GetDisplayName(mpInterface, tmpDisplayName, ref stringLength)) != 0)
					ThrowBGAPI2Exception.start(returnValue, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());

				return tmpDisplayName.ToString();
			}

		}

		/// <summary>
		/// returns the transport layer type of an interface
		/// </summary>
		internal String GetTLType()
		{

			int returnValue = 0;
			// Mirrors GetDisplayName: uses the System lookup by id while no handle is held, and
			// the interface handle once open.
			if (mpInterface == IntPtr.Zero)
			{
				UInt64 stringLength = 0;
				returnValue = 0;

				if ((returnValue = BGAPI2_System_GetInterfaceTLType(mpSystem.getInternalPtr(), new global::System.Text.StringBuilder(mInterfaceId), null, ref stringLength)) != 0)
					ThrowBGAPI2Exception.start(returnValue, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());

				global::System.Text.StringBuilder tmpTLType = new global::System.Text.StringBuilder((int)stringLength);

				if ((returnValue = BGAPI2_System_GetInterfaceTLType(mpSystem.getInternalPtr(), new global::System.Text.StringBuilder(mInterfaceId), tmpTLType, ref stringLength)) != 0)
					ThrowBGAPI2Exception.start(returnValue, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());

				return tmpTLType.ToString();
			}
			else
			{

				UInt64 stringLength = 0;
				returnValue = 0;

				if ((returnValue = BGAPI2_Interface_GetTLType(mpInterface, null, ref stringLength)) != 0)
					ThrowBGAPI2Exception.start(returnValue, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());

				global::System.Text.StringBuilder tmpTLType = new global::System.Text.StringBuilder((int)stringLength);

				if ((returnValue = BGAPI2_Interface_GetTLType(mpInterface, tmpTLType, ref stringLength)) != 0)
					ThrowBGAPI2Exception.start(returnValue, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());

				return tmpTLType.ToString();
			}

		}



		internal UInt32 GetNumDevices()
		{
			UInt32 numDevices = 0;
			int returnValue = 0;
   
			// Uses mpInterface without the zero check that GetNode makes, so the native return
			// code alone decides success.
			if ((returnValue = BGAPI2_Interface_GetNumDevices(mpInterface, ref numDevices)) != 0)
				ThrowBGAPI2Exception.start(returnValue, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			
			return numDevices;
		}



		internal bool UpdateDeviceList(UInt64 iTimeout)
		{
			bool changed = false;

			int returnValue = 0;

			// The timeout goes unchanged to the native call; the return value only says whether
			// the device set changed, not what changed.
			if ((returnValue = BGAPI2_Interface_UpdateDeviceList(mpInterface, ref changed, iTimeout)) != 0)
				ThrowBGAPI2Exception.start(returnValue, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());

			return changed;
		}

	

		#endregion

		internal void createDevice(String device_id, ref IntPtr pDevice)
		{
			IntPtr pDev = new IntPtr(0);
			int returnValue = 0;
   
			// Device creation goes through this interface's handle, so it needs the interface to
			// be open.
			if ((returnValue = BGAPI2_Interface_CreateDevice(mpInterface, new global::System.Text.StringBuilder(device_id), ref pDev)) != 0)
				ThrowBGAPI2Exception.start(returnValue, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());

			// Only reached on success, since failure throws first, so the caller's pointer changes
			// only when a device was created.
			pDevice = pDev;
		}
	}
}
