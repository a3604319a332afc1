using BGAPI2;
using BGAPI2.Events;
using BGAPI2.Exceptions;
using System;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;

namespace BGAPI2
{
    /// <summary>This is the DataStream class. It provides the functions to open and close the stream and establish the buffer queue.</summary>
    public class DataStream : Events.DataStreamEventControl
    {
        /*------------------ private members -----------------------------------------------*/

        private BufferList myBufferList = new BufferList();

        private NodeMap mNodeTree;
        private NodeMap mNodeList;

        private string mDataStreamId;
        private Device mpDevice;
        private IntPtr mpDataStream = new IntPtr(0);

        private bool isDisposed = false;

        /*------------------ native functions -----------------------------------------------*/

        [DllImport("bgapi2_genicam.dll", EntryPoint = "BGAPI2_Device_OpenDataStream")]
        private static extern int BGAPI2_Device_OpenDataStream(IntPtr pDevice, StringBuilder sDataStreamID, ref IntPtr pphDataStream);

        [DllImport("bgapi2_genicam.dll", EntryPoint = "BGAPI2_Device_CloseDataStream")]
        private static extern int BGAPI2_Device_CloseDataStream(IntPtr pDevice, IntPtr phDataStream);

        [DllImport("bgapi2_genicam.dll", EntryPoint = "BGAPI2_DataStream_GetNode")]
        private static extern int BGAPI2_DataStream_GetNode(IntPtr pSream, StringBuilder name, ref IntPtr ppCurNode);

        [DllImport("bgapi2_genicam.dll", EntryPoint = "BGAPI2_DataStream_GetNodeMap")]
        private static extern int BGAPI2_DataStream_GetNodeMap(IntPtr pSream, ref IntPtr ppNodeMap);

        [DllImport("bgapi2_genicam.dll", EntryPoint = "BGAPI2_DataStream_GetNodeMapFlat")]
        private static extern int BGAPI2_DataStream_GetNodeMapFlat(IntPtr pSream, ref IntPtr ppNodeMap);

        [DllImport("bgapi2_genicam.dll", EntryPoint = "BGAPI2_DataStream_RegisterFeatureChangedEvent")]
        private static extern int BGAPI2_DataStream_RegisterFeatureChangedEvent(IntPtr pStream, ref IntPtr pphEvent);

        [DllImport("bgapi2_genicam.dll", EntryPoint = "BGAPI2_DataStream_UnregisterFeatureChangedEvent")]
        private static extern int BGAPI2_DataStream_UnregisterFeatureChangedEvent(IntPtr pStream);

        [DllImport("bgapi2_genicam.dll", EntryPoint = "BGAPI2_DataStream_GetPayloadSize")]
        private static extern int BGAPI2_DataStream_GetPayloadSize(IntPtr pStream, ref ulong pPayloadsize);

        [DllImport("bgapi2_genicam.dll", EntryPoint = "BGAPI2_DataStream_GetIsGrabbing")]
        private static extern int BGAPI2_DataStream_GetIsGrabbing(IntPtr pStream, ref bool pIsGrabbing);

        [DllImport("bgapi2_genicam.dll", EntryPoint = "BGAPI2_DataStream_GetDefinesPayloadSize")]
        private static extern int BGAPI2_DataStream_GetDefinesPayloadSize(IntPtr pStream, ref bool pDefiniesPayloadSize);

        [DllImport("bgapi2_genicam.dll", EntryPoint = "BGAPI2_DataStream_GetTLType")]
        private static extern int BGAPI2_DataStream_GetTLType(IntPtr pStream, StringBuilder pTLType, ref ulong piStringLength);

        [DllImport("bgapi2_genicam.dll", EntryPoint = "BGAPI2_DataStream_StartAcquisition")]
        private static extern int BGAPI2_DataStream_StartAcquisition(IntPtr pStream, ulong iNumToAcquire);

        [DllImport("bgapi2_genicam.dll", EntryPoint = "BGAPI2_DataStream_StartAcquisitionContinuous")]
        private static extern int BGAPI2_DataStream_StartAcquisitionContinuous(IntPtr pStream);

        [DllImport("bgapi2_genicam.dll", EntryPoint = "BGAPI2_DataStream_StopAcquisition")]
        private static extern int BGAPI2_DataStream_StopAcquisition(IntPtr pStream);

        [DllImport("bgapi2_genicam.dll", EntryPoint = "BGAPI2_DataStream_AbortAcquisition")]
        private static extern int BGAPI2_DataStream_AbortAcquisition(IntPtr pStream);


        /*-------------------- constructors and destructors ---------------------------------------*/

        internal DataStream(string streamid, Device pDevice)
        {
            EventMode = EventMode.POLLING;
            mDataStreamId = streamid;
            mpDevice = pDevice;
            myBufferList.mpDataStream = this;
            mIsOpen = false;
        }

        internal DataStream(IntPtr pDataStream)
        {
            EventMode = EventMode.POLLING;
            mpDataStream = pDataStream;
            mIsOpen = false;
        }

        ~DataStream()
        {
            Dispose(true);
        }


        /*------------ public methods ----------------------------------------------------------*/
        /// <summary>This function opens the stream object</summary>
        public void Open()
        {
            IntPtr hDataStream = new IntPtr(0);
            int err = Result.SUCCESS;

            if ((err = BGAPI2_Device_OpenDataStream(mpDevice.getInternalPtr(),
                new StringBuilder(mDataStreamId),
                ref hDataStream)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(err, Global.getInstance().GetLastError(), MethodInfo.GetCurrentMethod().ToString());
            }
            mpDataStream = hDataStream;
            mBgapiBaseObj = mpDataStream;
            mDataStream = this;
            mIsOpen = true;
        }

        /// <summary>This function closes the stream object</summary>
        public void Close()
        {
            int err;
            try
            {
                StopAcquisition();
            }
            catch (BGAPI2.Exceptions.IException ex)
            {
                Console.WriteLine("Unexpected exception of type: " + ex.GetType() + Environment.NewLine +
                    "Description: " + ex.GetErrorDescription() + Environment.NewLine +
                    "In Function: " + ex.GetFunctionName());
            }
            if (myBufferList.Count > 0)
            {
                myBufferList.DiscardAllBuffers();
                myBufferList.RemoveAll();
            }
            try
            {
                if (EventMode > EventMode.UNREGISTERED)
                {
                    UnregisterNewBufferEvent();
                }
            }
            catch (BGAPI2.Exceptions.IException ex)
            {
                Console.WriteLine("Unexpected exception of type: " + ex.GetType() + Environment.NewLine +
                    "Description: " + ex.GetErrorDescription() + Environment.NewLine +
                    "In Function: " + ex.GetFunctionName());
            }
            err = Result.SUCCESS;

            if ((err = BGAPI2_Device_CloseDataStream(mpDevice.getInternalPtr(), mpDataStream)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(err, Global.getInstance().GetLastError(), MethodInfo.GetCurrentMethod().ToString());
            }
            mIsOpen = false;
            mNodeList = null;
            mNodeTree = null;
        }


        /*------------------------ STARTACQUISITION -------------------------------------*/
        /// <summary>This function starts the acquisition of iNumToAcquire buffers. This method is to be called before a call to image acquisition.</summary>
        public void StartAcquisition(ulong iNumToAcquire)
        {
            int err = Result.SUCCESS;

            if ((err = BGAPI2_DataStream_StartAcquisition(mpDataStream, iNumToAcquire)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(err, Global.getInstance().GetLastError(), MethodInfo.GetCurrentMethod().ToString());
            }
        }

        /// <summary>This function starts the acquisition infinitely. This method is to be called before a call to image acquisitio.</summary>
        public void StartAcquisition()
        {
            int err = Result.SUCCESS;

            if ((err = BGAPI2_DataStream_StartAcquisitionContinuous(mpDataStream)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(err, Global.getInstance().GetLastError(), MethodInfo.GetCurrentMethod().ToString());
            }
        }

        /*------------------------ STOPACQUISITION ---------------------------------------*/
        /// <summary>This function stops the acquisition of the stream</summary>
        public void StopAcquisition()
        {
            int err = Result.SUCCESS;

            if ((err = BGAPI2_DataStream_StopAcquisition(mpDataStream)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(err, Global.getInstance().GetLastError(), MethodInfo.GetCurrentMethod().ToString());
            }
        }

        /*------------------------ ABORTACQUISITION ---------------------------------------*/
        /// <summary>This function aborts the acquisition of the stream</summary>
        public void AbortAcquisition()
        {
            int err = Result.SUCCESS;

            if ((err = BGAPI2_DataStream_AbortAcquisition(mpDataStream)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(err, Global.getInstance().GetLastError(), MethodInfo.GetCurrentMethod().ToString());
            }
        }

        /// <summary>This function returns the id of the stream</summary>
        public override string ToString()
        {
            return mDataStreamId;
        }

        /*---------------------- properties --------------------------------------------------------*/

        /// <summary>This property can be used to get the buffer list object that holds the buffer objects.</summary>
        public BufferList BufferList
        {
            get { return myBufferList; }
        }

        /// <summary>NodeTree property: This property can be used to get the featurelist object of the stream in the NodeTree representation.</summary>
        public NodeMap NodeTree
        {
            get
            {
                if (mNodeTree == null)
                {
                    mNodeTree = GetNodeTree();
                }
                return mNodeTree;
            }
        }

        /// <summary>NodeList property; This property can be used to get the featurelist object of the stream in the NodeList representation.</summary>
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

        /// <summary>This read-only property can be used to get the id of a data stream.</summary>
        public string Id
        {
            get { return mDataStreamId; }
        }

        /// <summary>This read-only property can be used in order to get the payload size of an buffer object.</summary>
        public ulong PayloadSize
        {
            get { return GetPayloadSize(); }
        }

        /// <summary>This read-only property can be used in order to query whether the stream is currently grabbing.</summary>
        public bool IsGrabbing
        {
            get { return GetIsGrabbing(); }
        }

        /// <summary>This read-only property can be used in order to get the type of the stream.</summary>
        public string TLType
        {
            get { return GetTLType(); }
        }

        /// <summary>This read-only property can be used in order to query whether the stream defines a payload size.</summary>
        public bool IsDefinedPayloadSize
        {
            get { return GetDefinesPayloadSize(); }
        }

        /// <summary>This read-only property can be used to query whether the stream interface is opened or not.</summary>
        public bool IsOpen
        {
            get { return mIsOpen; }
        }

        /// <summary>This read-only property can be used to get the handle to the parent device of the stream</summary>
        public Device Parent
        {
            get { return mpDevice; }
        }

        /*--------------------- internal getters and setters ----------------------*/
        protected virtual void Dispose(bool isDisposing)
        {
            if (isDisposed == false)
            {
                isDisposed = true;
            }
        }

        internal IntPtr getInternalPtr()
        {
            return mpDataStream;
        }

        internal Node GetNode(string name)
        {
            IntPtr nodePtr = new IntPtr(0);
            int err = Result.SUCCESS;

            if (mpDataStream == IntPtr.Zero)
            {
                ThrowBGAPI2Exception.start(Result.NOT_INITIALIZED, "Node '" + name + "' is not available, because the node interface is not inizialized. Possibly the object is not opened", MethodInfo.GetCurrentMethod().ToString());
            }

            if ((err = BGAPI2_DataStream_GetNode(mpDataStream, new StringBuilder(name), ref nodePtr)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(err, Global.getInstance().GetLastError(), MethodInfo.GetCurrentMethod().ToString());
            }

            return new Node(nodePtr);
        }

        internal NodeMap GetNodeTree()
        {
            IntPtr nodemapPtr = new IntPtr(0);
            int err = Result.SUCCESS;

            if (mpDataStream == IntPtr.Zero)
            {
                ThrowBGAPI2Exception.start(Result.NOT_INITIALIZED, "Nodetree is not available, because the node interface is not inizialized. Possibly the object is not opened", MethodInfo.GetCurrentMethod().ToString());
            }

            if ((err = BGAPI2_DataStream_GetNodeMap(mpDataStream, ref nodemapPtr)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(err, Global.getInstance().GetLastError(), MethodInfo.GetCurrentMethod().ToString());
            }

            return new NodeMap(nodemapPtr);
        }

        internal NodeMap GetNodeList()
        {
            IntPtr nodelistPtr = new IntPtr(0);
            int err = Result.SUCCESS;

            if (mpDataStream == IntPtr.Zero)
            {
                ThrowBGAPI2Exception.start(Result.NOT_INITIALIZED, "Nodelist is not available, because the node interface is not inizialized. Possibly the object is not opened", MethodInfo.GetCurrentMethod().ToString());
            }

            if ((err = BGAPI2_DataStream_GetNodeMapFlat(mpDataStream, ref nodelistPtr)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(err, Global.getInstance().GetLastError(), MethodInfo.GetCurrentMethod().ToString());
            }

            return new NodeMap(nodelistPtr);
        }

        internal ulong GetPayloadSize()
        {
            ulong psize = 0;
            int err = Result.SUCCESS;

            if ((err = BGAPI2_DataStream_GetPayloadSize(mpDataStream, ref psize)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(err, Global.getInstance().GetLastError(), MethodInfo.GetCurrentMethod().ToString());
            }
            return psize;
        }

        internal bool GetIsGrabbing()
        {
            bool isgrabbing = false;
            int err = Result.SUCCESS;

            if ((err = BGAPI2_DataStream_GetIsGrabbing(mpDataStream, ref isgrabbing)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(err, Global.getInstance().GetLastError(), MethodInfo.GetCurrentMethod().ToString());
            }
            return isgrabbing;
        }

        internal bool GetDefinesPayloadSize()
        {
            bool definesPayload = false;
            int err = Result.SUCCESS;

            if ((err = BGAPI2_DataStream_GetDefinesPayloadSize(mpDataStream, ref definesPayload)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(err, Global.getInstance().GetLastError(), MethodInfo.GetCurrentMethod().ToString());
            }
            return definesPayload;
        }

        internal string GetTLType()
        {
            ulong tlTypeSize = 0;
            int err = Result.SUCCESS;

            if ((err = BGAPI2_DataStream_GetTLType(mpDataStream, null, ref tlTypeSize)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(err, Global.getInstance().GetLastError(), MethodInfo.GetCurrentMethod().ToString());
            }
            StringBuilder tmp = new StringBuilder((int)tlTypeSize);

            if ((err = BGAPI2_DataStream_GetTLType(mpDataStream, tmp, ref tlTypeSize)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(err, Global.getInstance().GetLastError(), MethodInfo.GetCurrentMethod().ToString());
            }
            return tmp.ToString();
        }
    }
}
