using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Reflection;

namespace BGAPI2
{
    /// <summary>
    /// The class Buffer provides memory and information about transfers. It contains the Nodemaps TL_Buffer and TL_Buffer_Flat for 
    /// the Buffer specific features of the TL (Transport Layer)
    /// </summary>
    public class Buffer : BGAPI2.Events.EventControl
    {
        #region Variables

        private global::System.String mBufferId;                // The id of a buffer
        private BGAPI2.NodeMap mNodeTree = null;        // The nodemap of the buffer node tree
        private BGAPI2.NodeMap mNodeList = null;        // Flat list of nodes
        private BGAPI2.NodeMap mChunkNodeTree = null;   // Nodemap of nodes inside image payload
        private object mUserObj;                        // A user object

        internal BGAPI2.DataStream mpDataStream;        // A pointer to the datastream instance

        private IntPtr mpBuffer = new IntPtr(0);        // The pointer to the BGAPI2 instance
        private bool isDisposed = false;

        #endregion

        #region Function Includes

        /// <summary>
        /// Creates a buffer.
        /// </summary>
        /// <param name="pBuffer">Handle of the buffer to be created.</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_CreateBuffer(ref IntPtr pBuffer);

        /// <summary>
        /// Creates a buffer.
        /// </summary>
        /// <param name="pBuffer">Handle of the buffer to be created.</param>
        /// <param name="pUserObj">A user defined object</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_CreateBufferWithUserPtr(ref IntPtr pBuffer, IntPtr pUserObj);

        /// <summary>
        /// Creates a buffer with a user specific memory 
        /// Warning: In this socket mode the buffer doesn't use internal memory, please use announcebuffer routines!
        /// </summary>
        /// <param name="pBuffer">Handle of the buffer to be created.</param>
        /// <param name="pUserBuffer">The pointer to the buffer containing the user defined memory</param>
        /// <param name="iSize">The size of the user defined memory</param>
        /// <param name="pPrivate">A pointer to a private member for special uses</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_CreateBufferWithExternalMemory(ref IntPtr pBuffer, IntPtr pUserBuffer, UInt64 iSize, IntPtr pPrivate);

        /// <summary>
        /// Deletes a buffer.
        /// </summary>
        /// <param name="phBuffer">Handle of the buffer to be deleted.</param>
        /// <param name="ppUserObj">A pointer to the users object handed over at creation time. You must delete it manually in order to avoid memory leaks</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_DeleteBuffer(IntPtr phBuffer, ref IntPtr ppUserObj);


        /// <summary>
        /// Attaches an item of data for transfer to the database of a buffer.
        /// </summary>
        /// <param name="pSream">Pointer to the BGAPI2 stream.</param>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer.</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_DataStream_AnnounceBuffer(IntPtr pSream, IntPtr pBuffer);

        /// <summary>
        /// Queue a buffer to the input pool of a data stream.
        /// </summary>
        /// <param name="pSream">Pointer to the BGAPI2 stream.</param>
        /// <param name="phBuffer">Pointer to the BGAPI2 buffer.</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_DataStream_QueueBuffer(IntPtr pSream, IntPtr phBuffer);

        /// <summary>
        /// Get a pointer to a node inside the buffer node tree (TL_Buffer) by node name
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="name">A node name</param>
        /// <param name="ppCurNode">Pointer to the found node</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_GetNode(IntPtr pBuffer, StringBuilder name, ref IntPtr ppCurNode);

        /// <summary>
        /// Get a pointer to the node tree of a buffer
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="NodeMap">Pointer to the nodemap</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_GetNodeMap(IntPtr pBuffer, ref IntPtr ppNodeMap);

        /// <summary>
        /// Get a pointer to a node list of a buffer
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="NodeMap">Pointer to a node list</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_GetNodeMapFlat(IntPtr pBuffer, ref IntPtr ppNodeMap);

        /// <summary>
        /// Get a pointer to a node list of a chunk inside the buffer
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="NodeMap">Pointer to a node list</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_GetChunkNodeMapFlat(IntPtr pBuffer, ref IntPtr ppNodeMap);

        /// <summary>
        /// Get a pointer to an internal allocated buffer
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="Buffer">Pointer to the buffer</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_GetMemPtr(IntPtr phBuffer, ref IntPtr pBuffer);

        /// <summary>
        /// Get an  internal allocated buffer
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="MemSize">The memory size of the buffer</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_GetMemSize(IntPtr phBuffer, ref UInt64 pBufferSize);

        /// <summary>
        /// Returns the (optional) user defined object being handed over when the buffer was created.
        /// </summary>
        /// <param name="phBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="pUser">A Pointer to the user defined object</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_GetUserPtr(IntPtr phBuffer, ref IntPtr pUser);

        /// <summary>
        /// Get the timestamp of a buffer
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="Timestamp">The timestamp of the buffer</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_GetTimestamp(IntPtr phBuffer, ref UInt64 pTimestamp);

        /// <summary>
        /// Get the information when data was transferred to a buffer
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="NewData">Indicates the transfer of a buffer: False = not transferred, true= transferred</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_GetNewData(IntPtr phBuffer, ref bool pNewData);

        /// <summary>
        /// Get the information when a buffer input pool of a data stream.
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="IsQueued">Indicates if the buffer is queued.:False=is not queued, true=is queued</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_GetIsQueued(IntPtr phBuffer, ref bool pIsQueued);

        /// <summary>
        /// Returns true as long as a buffer is filled by the device
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="IsAcquiring">Indcates wheter the buffer is filled</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_GetIsAcquiring(IntPtr phBuffer, ref bool pIsAcquiring);

        /// <summary>
        /// Returns true if the transfer is incomplete
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="IsIncomplete">Indicates if transfer is complete or not</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_GetIsIncomplete(IntPtr phBuffer, ref bool pIsIncomplete);

        /// <summary>
        /// Returns the transport layer type of the buffer (GEV, CL, U3V)
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="pTLType">The Transport Layer Type</param>
        /// <param name="piStringLength">The string length</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_GetTLType(IntPtr phBuffer, StringBuilder pTLType, ref UInt64 piStringLength);

        /// <summary>
        /// Returns the number of bytes currently written into the buffer. The value remains 0 until NEW_BUFFER is generated.
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="SizeFilled">The number of bytes currently written into the buffer</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_GetSizeFilled(IntPtr phBuffer, ref UInt64 pSizeFilled);

        /// <summary>
        /// Returns the width in pixel of the image in the next buffer.
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="Width">The width in pixel of the image in the next buffer.</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_GetWidth(IntPtr phBuffer,  ref UInt64 pWidth);

        /// <summary>
        /// Returns the height in pixel of the image in the next  buffer.
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="Height">The height in pixel of the image in the buffer</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_GetHeight(IntPtr phBuffer, ref UInt64 pHeight);

        /// <summary>
        /// Get the x-offset of the image in the next buffer.
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="XOffset">The x-offset in pixel of the image in the next buffer</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_GetXOffset(IntPtr phBuffer, ref UInt64 pXOffset);

        /// <summary>
        /// Get the y-offset of the image in the next buffer.
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="YOffset">Return the y-offset in pixel of the image in the buffer</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_GetYOffset(IntPtr phBuffer, ref UInt64 pYOffset);

        /// <summary>
        /// Get the horizontal padding of the image in the next buffer.
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="XPadding">Returns the horitonal paddignin bytes</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_GetXPadding(IntPtr phBuffer, ref UInt64 pXPadding);

        /// <summary>
        /// Get the vertical padding of the image in the next buffer.
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="PArgs">Returns the vertical padding bytes</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_GetYPadding(IntPtr phBuffer, ref UInt64 pYPadding);

        /// <summary>
        /// Get the frame id of the image in the next buffer.
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="FrameID">Returns the frame id</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_GetFrameID(IntPtr phBuffer, ref UInt64 pFrameID);

        /// <summary>
        /// Returns true if the buffer contains a valid image
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="ImagePresent">Returns true if the buffer contains a valid image</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_GetImagePresent(IntPtr phBuffer, ref bool pImagePresent);

        /// <summary>
        /// Returns the offset of the leader, this function is optional for all devices which can not deliver that feature and is always 0
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="ImageOffset"> Returns the offset of the leader</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_GetImageOffset(IntPtr phBuffer, ref UInt64 pImageOffset);

        /// <summary>
        /// Returns the type of the buffers payload type: Image, RawData, File, ChunkData, Extended
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="pPayloadType">Returns the payload type</param>
        /// <param name="piStringLength">Returns the string length</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_GetPayloadType(IntPtr phBuffer, StringBuilder pPayloadType, ref UInt64 piStringLength);

        /// <summary>
        /// Return the pixelformat of the image in the next buffer.
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="pPixelformat">Returns the pixelformat</param>
        /// <param name="piStringLength">Returns the string length</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_GetPixelFormat(IntPtr phBuffer, StringBuilder pPixelformat, ref UInt64 piStringLength);

        /// <summary>
        /// Return the delivered height of the image of the next buffer
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="pDeliveredPayloadsize">Returns the delivered height</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_GetDeliveredImageHeight(IntPtr phBuffer, ref UInt64 pDeliveredPayloadsize);

        /// <summary>
        /// Returns the amount of chunk data in a buffer as maximum in bytes
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="pDeliveredPayloadsize">Returns the delivered chunk payload size</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_GetDeliveredChunkPayloadSize(IntPtr phBuffer, ref UInt64 pDeliveredChunkPayloadsize);

        /// <summary>
        /// Returns the ChunkLayoutID
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="pDeliveredPayloadsize">Returns the ChunkLayoutID</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_GetChunkLayoutID(IntPtr phBuffer, ref UInt64 pChunkLayoutID);

        /// <summary>
        /// Returns the filename of a saved image
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="pFileName">Returns the filename</param>
        /// <param name="piStringLength">Returns the string length</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_GetFileName(IntPtr phBuffer, StringBuilder pFileName, ref UInt64 piStringLength);

        /// <summary>
        /// Register for events when a feature state is changed in a nodemap of a buffer
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <param name="pphEvent">Pointer to the event</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_RegisterFeatureChangedEvent(IntPtr pBuffer, ref IntPtr pphEvent);

        /// <summary>
        /// Unregister for events when a feature state is changed in a nodemap of a buffer
        /// </summary>
        /// <param name="pBuffer">Pointer to the BGAPI2 buffer</param>
        /// <returns>BGAPI2 status code.</returns>
        [DllImport("bgapi2_genicam.dll")]
        static extern Int32 BGAPI2_Buffer_UnregisterFeatureChangedEvent(IntPtr pBuffer);


        #endregion

        #region Constructors and Destructor

        /// <summary>
        /// Constructor of a buffer
        /// </summary>
        public Buffer()
        {
            mUserObj = null;
            // The id holds the plain text "Buffer" until the native handle is known, and is
            // replaced a few lines below.
            mBufferId = "Buffer";
            Int32 ret = 0;
            // The native library writes the new handle into mpBuffer through the ref parameter.
            // Any status other than OK goes to ThrowBGAPI2Exception together with the library's
            // last error text and the name of this constructor.
            if ((ret = BGAPI2_CreateBuffer(ref mpBuffer)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            // mIsOpen is not declared in this class and comes from EventControl. It is set only
            // after the native create call has returned OK.
            mIsOpen = true;

            // The id is rebuilt from the numeric value of the native handle once creation has
            // returned. IntPtr.ToString prints that value in decimal, so a handle of 0x1A2B0 gives
            // "Buffer_107184". Buffers with distinct handles therefore get distinct default ids.
            mBufferId = "Buffer_" + mpBuffer.ToString();

            // The same native handle is stored in the base-class field mBgapiBaseObj, so
            // EventControl works on this buffer's native object. Both fields must refer to the
            // same handle.
            mBgapiBaseObj = mpBuffer;
        }

        /// <summary>
        /// Constructor of a buffer
        /// </summary>
        /// <param name="UserObj">A user defined object</param>
        public Buffer(object UserObj)
        {
            // The user object is kept only on the managed side. This constructor calls
            // BGAPI2_CreateBuffer, not BGAPI2_CreateBufferWithUserPtr, so the native buffer
            // receives no user pointer from it. UserObject returns this field.
            mUserObj = UserObj;
            mBufferId = "Buffer";

            Int32 ret = 0;
            // Creation here is identical to the parameterless constructor. Only mUserObj differs.
            if ((ret = BGAPI2_CreateBuffer(ref mpBuffer)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            mIsOpen = true;

            mBufferId = "Buffer_" + mpBuffer.ToString();

            mBgapiBaseObj = mpBuffer;
        }

        /// <summary>
        /// Constructor of a buffer with a user allocated memory pointer. 
        /// Warning: In this socket mode the buffer doesn't use internal memory, please use announcebuffer routines!
        /// </summary>
        /// <param name="pUserBuffer">The pointer to the buffer containing the user defined memory</param>
        /// <param name="iSize">The size of the user defined memory</param>
        /// <param name="pPrivate">A pointer to a private member for special uses</param>
        public Buffer(IntPtr pUserBuffer, UInt64 iSize, IntPtr pPrivate)
        {
            // In this constructor mUserObj is never assigned, so UserObject returns null for
            // buffers built on caller memory.
            mBufferId = "Buffer";
            Int32 ret = 0;

            // The caller's memory pointer, its size in bytes and the private pointer are passed
            // through unchanged to the native create call. The memory itself is allocated by the
            // caller, not by this class.
            if ((ret = BGAPI2_CreateBufferWithExternalMemory(ref mpBuffer, pUserBuffer, iSize, pPrivate)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            mIsOpen = true;

            // The default id is derived from the handle the same way as in the other constructors.
            mBufferId = "Buffer_" + mpBuffer.ToString();

            mBgapiBaseObj = mpBuffer;
        }


        /// <summary>
        /// Destructor of a buffer
        /// </summary>
        ~Buffer()
        {

            Int32 ret = 0;
            // The native delete call writes back the user pointer that was handed over at
            // creation. It is received here into a local and not used afterwards.
            IntPtr pUserObj = default(global::System.IntPtr);
            // The finalizer releases the native buffer through the handle stored at construction.
            // A failed delete, as after a failed construction, is not thrown: an exception on the
            // finalizer thread would end the process.
            try
            {
                if ((ret = BGAPI2_DeleteBuffer(mpBuffer, ref pUserObj)) != Result.SUCCESS)
                {
                    ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
                }
            }
            catch (BGAPI2.Exceptions.IException)
            {
            }
            // Dispose(true) runs after the native delete. In this class it only sets the
            // isDisposed flag.
            Dispose(true);
        }

        #endregion

        #region Functions

        /// <summary>
        /// Queue a buffer to the input pool of a data stream.
        /// </summary>
        public void QueueBuffer()
        {

            Int32 ret = 0;
            // This call uses mpDataStream, so the buffer must already be attached to a data stream
            // before it is queued. If the field is null, .NET raises a NullReferenceException on
            // this line before the native call is reached.
            if ((ret = BGAPI2_DataStream_QueueBuffer(mpDataStream.getInternalPtr(), mpBuffer)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
        }

        /// <summary>
        /// Returns buffer id
        /// </summary>
        /// <returns>The buffer id.</returns>
        public override string ToString()
        {
            return mBufferId;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the buffer id
        /// </summary>
        public string Id
        {
            get
            {
                return mBufferId;
            }
            set
            {
                // Setting the id changes what ToString returns. No native call is made.
                mBufferId = value;
            }
        }

        /// <summary>
        /// Gets the node tree
        /// </summary>
        public NodeMap NodeTree
        {
            get
            {
                // The node tree is fetched from the native side on first access only. Later reads
                // return the same cached NodeMap instance.
                if (mNodeTree == null)
                {
                    mNodeTree = GetNodeTree();
                }
                return mNodeTree;
            }
        }

        /// <summary>
        /// Gets the node list
        /// </summary>
        public NodeMap NodeList
        {
            get
            {
                // The node list is cached on first access in the same way as NodeTree.
                if (mNodeList == null)
                {
                    mNodeList = GetNodeList();
                }
                return mNodeList;
            }
        }

        /// <summary>
        /// Gets the chunk node tree
        /// </summary>
        public NodeMap ChunkNodeTree
        {
            get
            {
                // The chunk nodemap is cached on first access. Chunk nodes describe data inside
                // the image payload.
                if (mChunkNodeTree == null)
                {
                    mChunkNodeTree = GetChunkNodeTree();
                }
                return mChunkNodeTree;
            }
        }

        /// <summary>
        /// Gets the buffers user object
        /// </summary>
        public object UserObject
        {
            get
            {
                return mUserObj;
            }
        }

        /// <summary>
        /// Get the memory pointer
        /// </summary>
        public IntPtr MemPtr
        {
            get
            {
                // This value is not cached. Each read calls the native library again and may
                // report a failure.
                return GetBufferMemPtr();
            }
        }

        /// <summary>
        /// Get the memory size
        /// </summary>
        public UInt64 MemSize
        {
            get
            {
                // This value is not cached. Each read queries the native size in bytes.
                return this.GetBufferMemSize();
            }
        }

        /// <summary>
        /// Get the timestamp
        /// </summary>
        public UInt64 Timestamp
        {
            get
            {
                // Each read calls the native library. The value reflects the buffer at the time of
                // the read.
                return GetBufferTimestamp();
            }
        }

        /// <summary>
        /// Get the new data flag
        /// </summary>
        public bool NewData
        {
            get
            {
                // Each read queries the native flag again. The property is not a stored copy.
                return GetBufferNewData();
            }
        }

        /// <summary>
        /// Get the is queued flag
        /// </summary>
        public bool IsQueued
        {
            get
            {
                // Each read queries the native flag again, so the result can change between reads
                // while the buffer moves through the stream.
                return GetBufferIsQueued();
            }
        }

        /// <summary>
        /// Get the aqcuring flag
        /// </summary>
        public bool IsAcquiring
        {
            get
            {
                // Each read queries the native flag again.
                return GetBufferIsAcquiring();
            }
        }

        /// <summary>
        /// Get the incomplete flag
        /// </summary>
        public bool IsIncomplete
        {
            get
            {
                // Each read queries the native flag again.
                return GetBufferIsIncomplete();
            }
        }

        /// <summary>
        /// Get the transport layer type
        /// </summary>
        public string TLType
        {
            get
            {
                // Each read performs the two-call string query in GetBufferTLType.
                return GetBufferTLType();
            }
        }

        /// <summary>
        /// Get the sizeo filled
        /// </summary>
        public UInt64 SizeFilled
        {
            get
            {
                // Each read queries the native value again. The native comment states it stays 0
                // until NEW_BUFFER is generated.
                return GetBufferSizeFilled();
            }
        }

        /// <summary>
        /// Get the width
        /// </summary>
        public UInt64 Width
        {
            get
            {
                // Each read calls the native library, so the value is not kept between reads.
                return GetBufferWidth();
            }
        }

        /// <summary>
        /// Get the height
        /// </summary>
        public UInt64 Height
        {
            get
            {
                return GetBufferHeight();
            }
        }

        /// <summary>
        /// Get the x-offset
        /// </summary>
        public UInt64 XOffset
        {
            get
            {
                return GetBufferXOffset();
            }
        }

        /// <summary>
        /// Get the y-offset
        /// </summary>
        public UInt64 YOffset
        {
            get
            {
                return GetBufferYOffset();
            }
        }

        /// <summary>
        /// Get the x-padding
        /// </summary>
        public UInt64 XPadding
        {
            get
            {
                return GetBufferXPadding();
            }
        }

        /// <summary>
        /// Get the y-padding
        /// </summary>
        public UInt64 YPadding
        {
            get
            {
                return GetBufferYPadding();
            }
        }

        /// <summary>
        /// Get the framde-id
        /// </summary>
        public UInt64 FrameID
        {
            get
            {
                return GetBufferFrameID();
            }
        }

        /// <summary>
        /// Get presents of an image
        /// </summary>
        public bool ImagePresent
        {
            get
            {
                return GetBufferImagePresent();
            }
        }

        /// <summary>
        /// Get the image-offset
        /// </summary>
        public UInt64 ImageOffset
        {
            get
            {
                return GetBufferImageOffset();
            }
        }

        /// <summary>
        /// Get the payload-type
        /// </summary>
        public string PayloadType
        {
            get
            {
                // Each read performs the two-call string query.
                return GetBufferPayloadType();
            }
        }

        /// <summary>
        /// Get the pixelformat
        /// </summary>
        public string PixelFormat
        {
            get
            {
                // Each read performs the two-call string query.
                return GetBufferPixelFormat();
            }
        }

        /// <summary>
        /// Get the delivered image height
        /// </summary>
        public UInt64 DeliveredImageHeight
        {
            get
            {
                return GetBufferDeliveredImageHeight();
            }
        }

        /// <summary>
        /// Get the delivered chunk payload size
        /// </summary>
        public UInt64 DeliveredChunkPayloadSize
        {
            get
            {
                return GetBufferDeliveredChunkPayloadsize();
            }
        }


        /// <summary>
        /// Get the chunk layout id
        /// </summary>
        public UInt64 ChunkLayoutID
        {
            get
            {
                return GetBufferChunkLayoutID();
            }
        }

        /// <summary>
        /// Returns the ParentDataStream of this buffer
        /// </summary>
        public BGAPI2.DataStream Parent
        {
            get
            {
                // This returns the stream set through the internal mpDataStream field. It is null
                // until the buffer has been attached to a stream.
                return mpDataStream;
            }
        }
        #endregion

        protected virtual void Dispose(bool isDisposing)
        {
            // Only the isDisposed flag is set here, and only on the first call. Later calls do
            // nothing.
            if (!this.isDisposed)
            {
                this.isDisposed = true;
            }
        }

        #region Internal Functions
        //================================================
        //	Internal Functions  
        //================================================

        /// <summary>
        /// Announce a buffer
        /// </summary>
        /// <param name="buf_id">The buffer id</param>
        internal void AnnounceBuffer(string buf_id)
        {
            Int32 ret = 0;

            // Announcing requires the owning data stream to be set first. When it is null, the
            // failure is reported before any native call, so ret still holds its initial 0.
            if ( mpDataStream == null )
            {
                ThrowBGAPI2Exception.start(
                       ret,
                       Global.getInstance().GetLastError(),
                       MethodBase.GetCurrentMethod().ToString());
            }
            else if ((ret = BGAPI2_DataStream_AnnounceBuffer(mpDataStream.getInternalPtr(), mpBuffer)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            // An empty buf_id keeps the current id, which is the handle-based default unless Id
            // was set. A non-empty buf_id replaces the id, and ToString follows it. Reading Length
            // on a null buf_id raises a NullReferenceException in .NET.
            if (buf_id.Length > 0)
            {
                mBufferId = buf_id;
            }
        }

        /// <summary>
        /// Gets the internal pointer
        /// </summary>
        /// <returns>The pointer</returns>
        internal IntPtr getInternalPtr()
        {
            return mpBuffer;
        }

        /// <summary>
        /// Get a Node
        /// </summary>
        /// <param name="name">The node name</param>
        /// <returns>A node</returns>
        internal BGAPI2.Node GetNode( string name )
        {
            IntPtr pNode = new IntPtr(0);
            Int32 ret = 0;
            // A zero handle is rejected with the status -1002 and a message naming the node,
            // before the native lookup is called.
            if (mpBuffer == global::System.IntPtr.Zero)
            {
                ThrowBGAPI2Exception.start(
                    Result.NOT_INITIALIZED,
                    "Node '" + name + "' is not available, because the node interface is not inizialized. Possibly the object is not valid",
                    MethodBase.GetCurrentMethod().ToString());
            }
            // The node name is passed as a new StringBuilder built from the string. The found
            // node's pointer is written into pNode and wrapped in a new Node on every call.
            if ((ret = BGAPI2_Buffer_GetNode(mpBuffer, new StringBuilder(name), ref pNode)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return new Node(pNode);
        }

        /// <summary>
        /// Get a nodemap
        /// </summary>
        /// <returns>The nodemap</returns>
        internal BGAPI2.NodeMap GetNodeTree()
        {
            IntPtr pNodeMap = new IntPtr(0);
            Int32 ret = 0;
            // A zero handle is rejected with -1002 before the native call, as in GetNode.
            if (mpBuffer == global::System.IntPtr.Zero)
            {
                ThrowBGAPI2Exception.start(
                    Result.NOT_INITIALIZED,
                    "Nodetree is not available, because the node interface is not inizialized. Possibly the object is not valid",
                    MethodBase.GetCurrentMethod().ToString());
            }
            if ((ret = BGAPI2_Buffer_GetNodeMap(mpBuffer, ref pNodeMap)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }

            // A new NodeMap wrapper is created on every call. NodeTree calls this only once and
            // caches the result.
            return new NodeMap(pNodeMap);
        }

        /// <summary>
        /// Get a nodemap list
        /// </summary>
        /// <returns>The nodemap</returns>
        internal BGAPI2.NodeMap GetNodeList()
        {
            IntPtr pNodeMap = new IntPtr(0);
            Int32 ret = 0;
            // A zero handle is rejected with -1002 before the native call.
            if (mpBuffer == global::System.IntPtr.Zero)
            {
                ThrowBGAPI2Exception.start(
                    Result.NOT_INITIALIZED,
                    "Nodelist is not available, because the node interface is not inizialized. Possibly the object is not valid",
                    MethodBase.GetCurrentMethod().ToString());
            }
            // The flat list is read through BGAPI2_Buffer_GetNodeMapFlat, while GetNodeTree uses
            // BGAPI2_Buffer_GetNodeMap.
            if ((ret = BGAPI2_Buffer_GetNodeMapFlat(mpBuffer, ref pNodeMap)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }

            return new NodeMap(pNodeMap);
        }

        /// <summary>
        /// Get a chunk nodemap list
        /// </summary>
        /// <returns>The chunk nodemap</returns>
        internal BGAPI2.NodeMap GetChunkNodeTree()
        {
            IntPtr pNodeMap = new IntPtr(0);
            Int32 ret = 0;
            // No zero-handle check comes first here, so the handle goes to the native call as it
            // is. Any error comes back only through the returned status.
            if ((ret = BGAPI2_Buffer_GetChunkNodeMapFlat(mpBuffer, ref pNodeMap)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }

            return new NodeMap(pNodeMap);
        }


        /// <summary>
        /// Get the memory pointer
        /// </summary>
        /// <returns>The memory pointer</returns>
        internal IntPtr GetBufferMemPtr()
        {
            IntPtr pBuffer = new IntPtr(0);
            Int32 ret = 0;
            if ((ret = BGAPI2_Buffer_GetMemPtr(mpBuffer, ref pBuffer)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }

            return pBuffer;
        }

        /// <summary>
        /// Get the memory size
        /// </summary>
        /// <returns>The memory size</returns>
        internal ulong GetBufferMemSize()
        {
            UInt64 iMemSize = 0;
            Int32 ret = 0;
            if ((ret = BGAPI2_Buffer_GetMemSize(mpBuffer, ref iMemSize)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }

            return iMemSize;
        }

        /// <summary>
        /// Get a user object
        /// </summary>
        /// <returns>The user object</returns>
        internal object GetBufferUserObject()
        {
            // The native user pointer is read into an IntPtr and returned boxed as object. This is
            // a separate value from the managed mUserObj returned by UserObject.
            IntPtr pUserObject = new IntPtr(0);
            Int32 ret = 0;

            if ((ret = BGAPI2_Buffer_GetUserPtr(mpBuffer, ref pUserObject)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return pUserObject;

        }

        /// <summary>
        /// Get the timestamp
        /// </summary>
        /// <returns>The timastamp</returns>
        internal ulong GetBufferTimestamp()
        {
            // The timestamp starts at 0 and is overwritten by the native call through ref.
            ulong timestamp = 0;
            int ret = 0;

            if ((ret = BGAPI2_Buffer_GetTimestamp(mpBuffer, ref timestamp)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }

            return timestamp;
        }

        /// <summary>
        /// Get the new data flag
        /// </summary>
        /// <returns>True = new data</returns>
        internal bool GetBufferNewData()
        {
            bool newData = false;
            int ret = 0;

            if ((ret = BGAPI2_Buffer_GetNewData(mpBuffer, ref newData)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return newData;
        }

        /// <summary>
        /// Gets the isQueued indictor
        /// </summary>
        /// <returns>True = buffer is queued</returns>
        internal bool GetBufferIsQueued()
        {
            bool isQueued = false;
            int ret = 0;

            if ((ret = BGAPI2_Buffer_GetIsQueued(mpBuffer, ref isQueued)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return isQueued;
        }

        /// <summary>
        /// Gets the is-acquiring indicator
        /// </summary>
        /// <returns>True = is acquirung</returns>
        internal bool GetBufferIsAcquiring()
        {
            bool isAcquiring = false;
            int ret = 0;

            if ((ret = BGAPI2_Buffer_GetIsAcquiring(mpBuffer, ref isAcquiring)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return isAcquiring;
        }

        /// <summary>
        /// Gets the is-incomplete indicator
        /// </summary>
        /// <returns>True = is incomplete</returns>
        internal bool GetBufferIsIncomplete()
        {
            bool isIncomplete = false;
            int ret = 0;

            if ((ret = BGAPI2_Buffer_GetIsIncomplete(mpBuffer, ref isIncomplete)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return isIncomplete;
        }

        /// <summary>
        /// Gets the transport layer type
        /// </summary>
        /// <returns>The type string</returns>
        internal string GetBufferTLType()
        {
            // The length starts at 0 before the first call reports the real value.
            UInt64 isize = 0;
            int ret = 0;
            // Strings come back from the native side in two calls. This first call passes a null
            // builder so that only the required length is written into isize. The second call then
            // fills a builder of that capacity. For example, if the first call reports 4, a
            // builder with capacity 4 is allocated and handed over. Both calls must check the
            // status, because a failed first call leaves isize at 0.
            if ((ret = BGAPI2_Buffer_GetTLType( mpBuffer, null, ref isize)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }

            // The capacity comes straight from the length reported by the first call and is
            // narrowed to Int32 for the StringBuilder constructor. The same isize is passed again
            // by reference, so the native side can update it on the second call.
            StringBuilder pTLType = new StringBuilder((Int32)isize);
            if ((ret = BGAPI2_Buffer_GetTLType( mpBuffer, pTLType, ref isize)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }

            return pTLType.ToString();
        }

        /// <summary>
        /// Get the size filled
        /// </summary>
        /// <returns>The size filled in bytes</returns>
        internal ulong GetBufferSizeFilled()
        {
            // The local starts at 0, and the native call overwrites it with the byte count.
            UInt64 iSize = 0;
            int ret = 0;

            if ((ret = BGAPI2_Buffer_GetSizeFilled( mpBuffer, ref iSize)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return iSize;
        }

        /// <summary>
        /// Get the image width
        /// </summary>
        /// <returns>The image width</returns>
        internal ulong GetBufferWidth()
        {
            UInt64 iWidth = 0;
            int ret = 0;

            if ((ret = BGAPI2_Buffer_GetWidth( mpBuffer, ref iWidth)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return iWidth;
        }

        /// <summary>
        /// Get theh image height
        /// </summary>
        /// <returns>The image height</returns>
        internal ulong GetBufferHeight()
        {
            UInt64 iHeight = 0;
            int ret = 0;

            if ((ret = BGAPI2_Buffer_GetHeight( mpBuffer, ref iHeight)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return iHeight;
        }

        /// <summary>
        /// Get the x-offset
        /// </summary>
        /// <returns>The x-offset</returns>
        internal ulong GetBufferXOffset()
        {
            UInt64 iXOffset = 0;
            int ret = 0;

            if ((ret = BGAPI2_Buffer_GetXOffset( mpBuffer, ref iXOffset)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return iXOffset;
        }

        /// <summary>
        /// Get the y-offset
        /// </summary>
        /// <returns>The y-offset</returns>
        internal ulong GetBufferYOffset()
        {
            UInt64 iYOffset = 0;
            int ret = 0;

            if ((ret = BGAPI2_Buffer_GetYOffset( mpBuffer, ref iYOffset)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return iYOffset;
        }

        /// <summary>
        /// Get the x-padding
        /// </summary>
        /// <returns>The x-padding</returns>
        internal ulong GetBufferXPadding()
        {
            UInt64 iXPadding = 0;
            int ret = 0;

            if ((ret = BGAPI2_Buffer_GetXPadding( mpBuffer, ref iXPadding)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return iXPadding;
        }

        /// <summary>
        /// Get the y-padding
        /// </summary>
        /// <returns>The y-padding</returns>
        internal ulong GetBufferYPadding()
        {
            UInt64 iYPadding = 0;
            int ret = 0;

            if ((ret = BGAPI2_Buffer_GetYPadding( mpBuffer, ref iYPadding)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return iYPadding;
        }

        /// <summary>
        /// Get the frame-id
        /// </summary>
        /// <returns>The frame-id</returns>
        internal ulong GetBufferFrameID()
        {
            UInt64 iFrameID = 0;
            int ret = 0;

            if ((ret = BGAPI2_Buffer_GetFrameID( mpBuffer, ref iFrameID)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return iFrameID;
        }

        /// <summary>
        /// Gets the image-present indicator
        /// </summary>
        /// <returns>True = image is present</returns>
        internal bool GetBufferImagePresent()
        {
            bool bImagePresent = false;
            int ret = 0;

            if ((ret = BGAPI2_Buffer_GetImagePresent( mpBuffer, ref bImagePresent)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return bImagePresent;
        }

        /// <summary>
        /// Get the image-offset
        /// </summary>
        /// <returns>The offset in bytes</returns>
        internal ulong GetBufferImageOffset()
        {
            UInt64 iImageOffset = 0;
            int ret = 0;

            if ((ret = BGAPI2_Buffer_GetImageOffset( mpBuffer, ref iImageOffset)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return iImageOffset;
        }

        /// <summary>
        /// Get the payload type
        /// </summary>
        /// <returns>The payload tyoe</returns>
        internal string GetBufferPayloadType()
        {
            UInt64 isize = 0;
            int ret = 0;

            // This follows the same two-call pattern as GetBufferTLType. The first call, with a
            // null builder, only asks for the length of the payload type string.
            if ((ret = BGAPI2_Buffer_GetPayloadType( mpBuffer, null, ref isize)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }

            StringBuilder pPayloadType = new StringBuilder((Int32)isize);

            if ((ret = BGAPI2_Buffer_GetPayloadType( mpBuffer, pPayloadType, ref isize)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }

            return pPayloadType.ToString();
        }

        /// <summary>
        /// Get the pixelformat
        /// </summary>
        /// <returns>The pixelformat</returns>
        internal string GetBufferPixelFormat()
        {
            UInt64 isize = 0;
            int ret = 0;

            // This follows the same two-call pattern. The length is queried first with a null
            // builder, then the pixel format text is read into a builder sized from it.
            if ((ret = BGAPI2_Buffer_GetPixelFormat( mpBuffer, null, ref isize)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }

            StringBuilder pPixelFormat = new StringBuilder((Int32)isize);
            if ((ret = BGAPI2_Buffer_GetPixelFormat( mpBuffer, pPixelFormat, ref isize)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }

            return pPixelFormat.ToString();
        }

        /// <summary>
        /// Get the delivered image height
        /// </summary>
        /// <returns>The height</returns>
        internal ulong GetBufferDeliveredImageHeight()
        {
            UInt64 iDeliveredImageHeight = 0;
            int ret = 0;

            if ((ret = BGAPI2_Buffer_GetDeliveredImageHeight( mpBuffer, ref iDeliveredImageHeight)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return iDeliveredImageHeight;
        }

        /// <summary>
        /// Get the delivered chunk payload size
        /// </summary>
        /// <returns>The chunk payload size</returns>
        internal ulong GetBufferDeliveredChunkPayloadsize()
        {
            UInt64 iDeliveredChunkPayloadSize = 0;
            int ret = 0;

            // The native call writes the delivered chunk payload size in bytes into this local.
            if ((ret = BGAPI2_Buffer_GetDeliveredChunkPayloadSize( mpBuffer, ref iDeliveredChunkPayloadSize)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return iDeliveredChunkPayloadSize;
        }

        /// <summary>
        /// Get the chunk layout id
        /// </summary>
        /// <returns>The chunk layout id</returns>
        internal ulong GetBufferChunkLayoutID()
        {
            UInt64 iChunkLayoutID = 0;
            int ret = 0;

            if ((ret = BGAPI2_Buffer_GetChunkLayoutID( mpBuffer, ref iChunkLayoutID)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return iChunkLayoutID;
        }

        /// <summary>
        /// Get the filename
        /// </summary>
        /// <returns>The filename</returns>
        internal string GetBufferFileName()
        {
            UInt64 isize = 0;
            int ret = 0;

            // This follows the same two-call pattern. The filename length is queried first, then
            // the text is read into a builder of that capacity.
            if ((ret = BGAPI2_Buffer_GetFileName( mpBuffer, null, ref isize)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }

            StringBuilder pFileName = new StringBuilder((Int32)isize);

            if ((ret = BGAPI2_Buffer_GetFileName( mpBuffer, pFileName, ref isize)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(ret, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            
             return pFileName.ToString();
        }
        #endregion
    }
}
