using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;

namespace BGAPI2
{
    /// <summary>
    /// represents the image
    /// </summary>
    public class Image
    {
        /// <summary>
        /// represents the node tree of the image
        /// </summary>
        public NodeMap NodeTree
        {
            get
            {
                // The node map is fetched from the native library once and cached for the life of
                // this object; later reads reuse the same NodeMap.
                if (mNodeTree == null)
                {
                    mNodeTree = GetNodeTree();
                }
                return mNodeTree;
            }
        }


        /// <summary>
        /// represents the node list of the image
        /// </summary>
        public NodeMap NodeList
        {
            get
            {
                // Cached like NodeTree, but holds the flat node map rather than the tree.
                if (mNodeList == null)
                {
                    mNodeList = GetNodeList();
                }
                return mNodeList;
            }
        }


        /// <summary>
        /// releases the image
        /// </summary>
        public void Release()
        {
            // The lock together with the mbReleased flag makes Release idempotent, so an explicit
            // call followed by the finalizer releases the native image only once.
            lock (this)
            {
                if (!mbReleased)
                {
                    // The flag is set before the native call, so a failing release is not retried
                    // on a later call or by the finalizer.
                    mbReleased = true;

                    int i_retval;

                    // The transformed image backing the bitmap is released first, because it was
                    // created from this image and its buffer is still referenced by mBitmap.
                    DisposeBitmap();                 		

                    i_retval = BGAPI2_Image_Release(mpImage);

                    if (i_retval != 0)
                    {
                        ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
                    }

                }
            }
        }

        /*
         *  Bitmap methods
         */

        [Obsolete("This method is deprecated and will be removed by the next release.")]
        public Bitmap CreateBitmap()
        {
            return CreateBitmap(true);
        }

        /// <summary>
        /// Create colored bitmap per default. Create mono bitmap if Image pixel format is mono.
        /// A mono Image can not be transformed to a colored one.
        /// </summary>
        public Bitmap CreateBitmap(bool bColoredBitmap)
        {
            try
            {
                // The bitmap is built only once; later calls return the cached bitmap even if
                // bColoredBitmap differs from the first call.
                if (mBitmap == null)
                {
                    string sTransformType = bColoredBitmap ? "BGR8" : "Mono8";

                     // The original image buffer is transformed to the bitmap's pixel format.
                     // Transformation will take a while...
                    DisposeBitmap();
                    // The bitmap below gets a copy of the transformed image's rows; transformedImage
                    // is kept until the next DisposeBitmap.
                    transformedImage = TransformImage(sTransformType);

                    global::System.Drawing.Imaging.PixelFormat bitmapPixelFormat = bColoredBitmap ? global::System.Drawing.Imaging.PixelFormat.Format24bppRgb : global::System.Drawing.Imaging.PixelFormat.Format8bppIndexed;

                    // Bytes per pixel for the row size: 3 for BGR8 and 1 for Mono8, e.g. a 640 pixel
                    // wide BGR8 image gives rows of 1920 bytes, unpadded in the image.
                    UInt32 PixelSize = bColoredBitmap ? (UInt32)3 : (UInt32)1;
                    // The rows are copied into the bitmap's own memory rather than wrapped: libgdiplus
                    // reads a wrapped 24 bit buffer as 4 bytes a pixel, and GDI+ needs a stride that
                    // is a multiple of 4.
                    int width = (int)transformedImage.GetWidth(), height = (int)transformedImage.GetHeight(), rowSize = (int)(width * PixelSize);
                    mBitmap = new Bitmap(width, height, bitmapPixelFormat);
                    BitmapData bitmapData = mBitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmapPixelFormat);
                    byte[] row = new byte[rowSize];
                    for (int y = 0; y < height; y++)
                    {
                        Marshal.Copy(transformedImage.GetBuffer() + y * rowSize, row, 0, rowSize);
                        Marshal.Copy(row, 0, bitmapData.Scan0 + y * bitmapData.Stride, rowSize);
                    }
                    mBitmap.UnlockBits(bitmapData);

                    // Workaround for displaying mono 8 bit on Windows Forms PictureBox.
                    // Needed to gray scale. http://support.microsoft.com/kb/319061 .
                    ColorPalette pal = mBitmap.Palette;
                    int entriesCount = 256;
                    // Only indexed formats have a palette with 256 entries, so for the 24 bit
                    // colour bitmap this block is skipped.
                    if (pal.Entries.GetLength(0) >= entriesCount)
                    {
                        for (UInt32 i = 0; i < entriesCount; i++)
                        {
                            // Builds a linear grey ramp: entry i maps to grey level i, e.g. entry
                            // 128 gives (128*255)/255 = 128.
                            UInt32 col = (UInt32)(((i * 255) / (entriesCount - 1)) & 0xFF);
                            UInt32 alpha = 0xFF;  // opaque
                            pal.Entries[i] = Color.FromArgb((int)alpha, (int)col, (int)col, (int)col);
                        }
                        mBitmap.Palette = pal;
                    }
                }

                return mBitmap;
            }

            catch (Exception)
            {
                // Any failure while transforming or building the bitmap is reported as error -1001
                // with a fixed message; the original exception is dropped.
                ThrowBGAPI2Exception.start(Result.ERROR, "Could not create bitmap.", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
                return null;
            }
        }

        private void DisposeBitmap()
        {
            if (transformedImage != null)
            {
                transformedImage.Release();
                transformedImage = null;
            }
        }


        /// <summary>
        /// converts an image (image buffer) to the pixelformat defined in the parameter and saves it in a new imagebuffer, the original data remains unchanged.
        /// </summary>
        public Image TransformImage(String sPixelFormat)
        {
            // The target pixel format name is passed to the native call as a mutable character
            // buffer.
            StringBuilder _PixelFormat = new StringBuilder(sPixelFormat);
            IntPtr pOutputImage = new IntPtr(0);
            int i_retval;

            i_retval = BGAPI2_Image_TransformImage(mpImage, _PixelFormat, ref pOutputImage);

            if (i_retval != 0)
            {
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            // The new image shares the parent processor and must be released separately from this
            // one.
            return new Image(mParent, pOutputImage);
        }

        public UInt32 Width
        {
            get
            {
                return GetWidth();
            }
        }

        public UInt32 Height
        {
            get
            {
                return GetHeight();
            }
        }

        public String PixelFormat
        {
            get
            {
                return GetPixelformat();
            }
        }

        public IntPtr Buffer
        {
            get
            {
                return GetBuffer();
            }
        }

        /// <summary>
        /// releases the image
        /// </summary>
        [DllImport("bgapi2_genicam.dll")]
        static extern int BGAPI2_Image_Release(IntPtr pImage);
        
        [DllImport("bgapi2_genicam.dll")]
        static extern int BGAPI2_Image_GetWidth(IntPtr pImage, ref UInt32 piWidth);
        
        [DllImport("bgapi2_genicam.dll")]
        static extern int BGAPI2_Image_GetHeight(IntPtr pImage, ref UInt32 piHeight);
        
        [DllImport("bgapi2_genicam.dll")]
        static extern int BGAPI2_Image_GetPixelformat(IntPtr pImage, [Out] StringBuilder pPixelformat, ref UInt64 piSize);
        
        [DllImport("bgapi2_genicam.dll")]
        static extern int BGAPI2_Image_GetBuffer(IntPtr pImage, ref IntPtr ppBuffer);
        
        [DllImport("bgapi2_genicam.dll")]
        static extern int BGAPI2_Image_TransformImage(IntPtr pImage, StringBuilder sPixelFormat, ref IntPtr ppOutputImage);
        
        [DllImport("bgapi2_genicam.dll")]
        static extern int BGAPI2_Image_GetNodeMap(IntPtr pSystem, ref IntPtr ppNodeMap);
        
        [DllImport("bgapi2_genicam.dll")]
        static extern int BGAPI2_Image_GetNodeMapFlat(IntPtr pSystem, ref IntPtr ppNodeMap);

        //attributes
        private IntPtr mpImage = new IntPtr(0);

        //constructor
        internal Image(ImageProcessor imgproc, IntPtr pImage)
        {
            mpImage = pImage;
            mParent = imgproc;
        }

        //for internal use only
        internal IntPtr getInternalPtr()
        {
            return mpImage;
        }

        //destructor
        ~Image()
        {
            // The finalizer releases the native image if the user has not called Release. A failed
            // release is not thrown here, where it would end the process.
            lock (this) //for safety, we want to be sure that the user has done that by himself
            {
                try
                {
                    Release();
                }
                catch (BGAPI2.Exceptions.IException)
                {
                }
            }
        }

        //methods
        internal UInt32 GetWidth()
        {
            UInt32 width = 0;
            int i_retval;

            i_retval = BGAPI2_Image_GetWidth(mpImage, ref width);

            if (i_retval != 0)
            {
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            return width;
        }

        internal UInt32 GetHeight()
        {
            UInt32 height = 0;
            int i_retval;

            i_retval = BGAPI2_Image_GetHeight(mpImage, ref height);

            if (i_retval != 0)
            {
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            return height;
        }

        internal String GetPixelformat()
        {
            UInt64 size = 0;

            int i_retval;

            // Determine string length
            i_retval = BGAPI2_Image_GetPixelformat(mpImage, null, ref size);

            if (i_retval != 0)
            {
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            // The first call with a null buffer only reports the required length; the second call
            // fills a buffer of that size.
            StringBuilder sbPixelformat = new StringBuilder((int)size);

            i_retval = BGAPI2_Image_GetPixelformat(mpImage, sbPixelformat, ref size);

            if (i_retval != 0)
            {
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            return sbPixelformat.ToString();
        }

        internal IntPtr GetBuffer()
        {
            IntPtr pBuffer = new IntPtr(0);
            int i_retval;

            i_retval = BGAPI2_Image_GetBuffer(mpImage, ref pBuffer);

            if (i_retval != 0)
            {
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            return pBuffer;

        }

        internal NodeMap GetNodeTree()
        {
            IntPtr pNodeMap = new IntPtr(0);
            int i_retval;

            // A zero handle is rejected before calling into the native library.
            if (mpImage == IntPtr.Zero)
            {
                ThrowBGAPI2Exception.start(Result.NOT_INITIALIZED, "Nodetree is not available, because the node interface is not inizialized.", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            i_retval = BGAPI2_Image_GetNodeMap(mpImage, ref pNodeMap);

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

            if (mpImage == IntPtr.Zero)
            {
                ThrowBGAPI2Exception.start(Result.NOT_INITIALIZED, "Nodelist is not available, because the node interface is not inizialized", global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            i_retval = BGAPI2_Image_GetNodeMapFlat(mpImage, ref pNodeMap);

            if (i_retval != 0)
            {
                ThrowBGAPI2Exception.start(i_retval, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            return new NodeMap(pNodeMap);
        }



        //attributes
        private ImageProcessor mParent;
        private NodeMap mNodeTree;
        private NodeMap mNodeList;
        private Bitmap mBitmap;
        private bool mbReleased = false;
        private Image transformedImage = null;       
    }

}
