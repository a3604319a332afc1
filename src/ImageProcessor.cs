/*
 * Wraps the native image processor as a process-wide instance: Instance loads it on first access
 * under a lock, and its handle then serves version queries, image creation and the two node maps.
 * The node maps are fetched on first access and cached. Dispose(true) unloads the native processor
 * and clears the shared instance, so the next Instance read loads a fresh one. The finalizer takes
 * that same path but swallows library exceptions. Native failures throw the exception mapped from
 * their status with the library's last error text.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BGAPI2
{

    /// <summary>
    /// 
    /// This is a singleton class
    /// 
    /// </summary>

    public sealed class ImageProcessor
    {
        /// <summary>
        /// volatile so a thread reading me outside the lock in Instance sees a fully published
        /// reference; sync is the lock used for creation.
        /// </summary>
        static volatile ImageProcessor me = null;
        static object sync = new Object();
        /// <summary>
        /// Native processor handle; it stays zero unless the constructor's load succeeds, and
        /// GetNodeTree and GetNodeList refuse to run on zero.
        /// </summary>
        IntPtr mpImageProcessor = new IntPtr(0);
        /// <summary>
        /// Once true, further Dispose calls skip the unload.
        /// </summary>
        bool isDisposed;

        [DllImport("bgapi2_genicam.dll", EntryPoint = "bgapi2_LoadImgProcessor")]
        private static extern int bgapi2_LoadImgProcessor(ref IntPtr pImgProc);
        [DllImport("bgapi2_genicam.dll", EntryPoint = "bgapi2_UnloadImgProcessor")]
        private static extern int bgapi2_UnloadImgProcessor(IntPtr pImgProc);
        [DllImport("bgapi2_genicam.dll", EntryPoint = "BGAPI2_ImageProcessor_GetVersion")]
        private static extern int BGAPI2_ImageProcessor_GetVersion(IntPtr pImgProc, StringBuilder pVersion, ref ulong piSize);        
        [DllImport("bgapi2_genicam.dll", EntryPoint = "BGAPI2_ImageProcessor_CreateImage")]
        private static extern int BGAPI2_ImageProcessor_CreateImage(IntPtr pImgProc, UInt32 width, UInt32 height, StringBuilder pixelformat, IntPtr pBuffer, ulong uBufferSize, ref IntPtr ppImage);
        [DllImport("bgapi2_genicam.dll", EntryPoint = "BGAPI2_ImageProcessor_GetNodeMap")]
        private static extern int BGAPI2_ImageProcessor_GetNodeMap(IntPtr pSystem, ref IntPtr ppNodeMap);
        [DllImport("bgapi2_genicam.dll", EntryPoint = "BGAPI2_ImageProcessor_GetNodeMapFlat")]
        private static extern int BGAPI2_ImageProcessor_GetNodeMapFlat(IntPtr pSystem, ref IntPtr ppNodeMap);

        /// <summary>
        /// Filled on the first read of NodeTree and NodeList; Dispose does not reset them.
        /// </summary>
        NodeMap mNodeTree = null;
        NodeMap mNodeList = null;

        /// <summary>
        /// The finalizer passes true, so the native processor is unloaded from the finalizer thread
        /// as well; a failed unload is not thrown there, where it would end the process.
        /// </summary>
        ~ImageProcessor()
        {
            try
            {
                Dispose(true);
            }
            catch (BGAPI2.Exceptions.IException)
            {
            }
        }

        /// <summary>
        /// Private, so Instance is the only creator; a failed load throws before me is assigned, so
        /// nothing is stored and the next Instance read tries again.
        /// </summary>
        private ImageProcessor()
        {
            IntPtr pImgProc = new IntPtr(0);

            int nRet = 0;
            if ((nRet = bgapi2_LoadImgProcessor(ref pImgProc)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(nRet, Global.getInstance().GetLastError(),global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
            this.mpImageProcessor = pImgProc;
        }


        /// <summary>
        /// The first call, with a null builder, writes the needed length into bufferSize; the
        /// second fills a StringBuilder created with that capacity.
        /// </summary>
        public string GetVersion()
        {
            ulong bufferSize = 0;

            int nRet = 0;
            if ((nRet = BGAPI2_ImageProcessor_GetVersion(mpImageProcessor, null, ref bufferSize)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(nRet, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            StringBuilder sb = new StringBuilder((int)bufferSize);

            if ((nRet = BGAPI2_ImageProcessor_GetVersion(mpImageProcessor, sb, ref bufferSize)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(nRet, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
            return sb.ToString();
        }

        /// <summary>
        /// pixelformat is copied into a StringBuilder for marshalling, while pBuffer and
        /// uBufferSize pass straight through unchecked against width, height or format. The
        /// returned Image holds this processor and the native image handle.
        /// </summary>
        public Image CreateImage(UInt32 width, UInt32 height, string pixelformat, IntPtr pBuffer, UInt64 uBufferSize)
        {
            IntPtr ppImage = new IntPtr(0);

            StringBuilder sPixelFormat = new StringBuilder(pixelformat);

            int nRet = 0;
            if ((nRet = BGAPI2_ImageProcessor_CreateImage(mpImageProcessor, width, height, sPixelFormat, pBuffer, uBufferSize, ref ppImage)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(nRet, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            return new Image(this, ppImage);
        }

        /// <summary>
        /// The unlocked null test skips the lock once an instance exists; the second test inside
        /// the lock stops two threads that both saw null from each loading a processor.
        /// </summary>
        public static ImageProcessor Instance
        {
            get
            {
                if (me == null)
                {
                    lock (sync)
                    {
                        if (me == null)
                        {
                            me = new ImageProcessor();
                        }
                    }

                }
                return me;
            }
        }

        /// <summary>
        /// The first read calls GetNodeTree and later reads return the same NodeMap; if it throws,
        /// the cache stays null and the next read retries.
        /// </summary>
        public NodeMap NodeTree
        {
            get
            {
                if (this.mNodeTree == null)
                {
                    this.mNodeTree = this.GetNodeTree();
                }

                return this.mNodeTree;
            }
        }

        /// <summary>
        /// Same lazy caching as NodeTree, using the flat node map.
        /// </summary>
        public NodeMap NodeList
        {
            get
            {
                if (this.mNodeList == null)
                {
                    this.mNodeList = this.GetNodeList();
                }

                return this.mNodeList;
            }
        }

        internal IntPtr getInternalPtr()
        {
            return mpImageProcessor;
        }

        /// <summary>
        /// Unload runs only when isDisposing is true. NOT_INITIALIZED is accepted as already
        /// unloaded, and any other failure throws before isDisposed is set. After an unload,
        /// Instance loads a new processor.
        /// </summary>
        public void Dispose(bool isDisposing)
        {
            if (!isDisposed)
            {
                if (isDisposing)
                {
                    int nRet = bgapi2_UnloadImgProcessor(this.mpImageProcessor);
                    if (nRet != Result.SUCCESS && nRet != Result.NOT_INITIALIZED)
                    {
                        ThrowBGAPI2Exception.start(nRet, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
                    }
                    // Clears the shared reference only while it still points at this object, so
                    // disposing an older instance leaves a newer one in place.
                    if (me == this)
                        me = null;
                }
            }
            // Also reached when isDisposing is false, so such a call marks the object disposed
            // without unloading it.
            isDisposed = true;
        }

        /// <summary>
        /// GetNodeList below differs only in calling the flat native variant and in its message.
        /// </summary>
        internal NodeMap GetNodeTree()
        {
            IntPtr pNodeMap = new IntPtr(0);

            int nRet = 0;
            // A zero handle throws NOT_INITIALIZED with a fixed message instead of being passed to
            // the native call.
            if (this.mpImageProcessor == IntPtr.Zero)
            {
                ThrowBGAPI2Exception.start(Result.NOT_INITIALIZED, "Nodetree is not available, because the node interface is not inizialized.", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
            if ((nRet = BGAPI2_ImageProcessor_GetNodeMap(mpImageProcessor, ref pNodeMap)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(nRet, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            return new NodeMap(pNodeMap);
        }

        internal NodeMap GetNodeList()
        {
            IntPtr pNodeMap = new IntPtr(0);

            int nRet = 0;
            if (mpImageProcessor == IntPtr.Zero)
            {
                ThrowBGAPI2Exception.start(Result.NOT_INITIALIZED, "Nodelist is not available, because the node interface is not inizialized", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
            if ((nRet = BGAPI2_ImageProcessor_GetNodeMapFlat(mpImageProcessor, ref pNodeMap)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(nRet, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            return new NodeMap(pNodeMap);
        }
    }
}
