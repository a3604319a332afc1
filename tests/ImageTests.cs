/*
 * Passes frames from the test camera through the image processor. It wraps buffer memory in an
 * Image, converts between Mono8, RGB8 and BGR8, makes Bitmaps, and checks that unknown formats and
 * too-small memory are refused. The pixel values are checked against the camera's pattern, which
 * depends on position and frame id.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using BGAPI2;
using BGAPI2.Exceptions;
using Xunit;

namespace Bgapi2Tests
{
    public class ImageTests
    {
        /// <summary>
        /// Sets a 64x32 picture in the given format, queues one buffer and returns the single
        /// frame. The result is null if no frame arrives within 1000 ms.
        /// </summary>
        static BGAPI2.Buffer OneFrame(Rig rig, string format)
        {
            rig.Image(64, 32, format);
            DataStream stream = rig.OpenStream(1);
            stream.StartAcquisition(1);
            rig.Feature("AcquisitionStart").Execute();
            return stream.GetFilledBuffer(1000);
        }

        [Fact]
        public void ConvertsAFrameDownToABitmap()
        {
            using (Rig rig = Rig.WithCamera())
            {
                BGAPI2.Buffer frame = OneFrame(rig, "Mono8");
                int id = (int)frame.FrameID;
                ImageProcessor processor = ImageProcessor.Instance;
                Assert.Same(processor, ImageProcessor.Instance);
                Assert.NotEmpty(processor.GetVersion());
                BGAPI2.Image image = processor.CreateImage((uint)frame.Width, (uint)frame.Height, frame.PixelFormat, frame.MemPtr, frame.MemSize);
                Assert.Equal(64u, image.Width);
                Assert.Equal(32u, image.Height);
                Assert.Equal("Mono8", image.PixelFormat);
                // The image points at the frame's own memory rather than a copy.
                Assert.Equal(frame.MemPtr, image.Buffer);
                Assert.Equal(64L, image.NodeList["Width"].Value);
                Assert.Equal("Mono8", image.NodeTree["PixelFormat"].Value);
                Assert.Equal(processor.NodeTree.Count, processor.NodeList.Count);
                Assert.True(processor.NodeList.Count > 0);

                BGAPI2.Image bgr = image.TransformImage("BGR8");
                Assert.Equal("BGR8", bgr.PixelFormat);
                // A Mono8 pixel at (x, y) holds x + y + frame id, truncated to a byte. With frame
                // id 1, the pixel at (10, 3) is 14.
                byte grey = (byte)(10 + 3 + id);
                // The offset (3*64 + 10)*3 = 606 is row 3 of 64 pixels, column 10, at 3 bytes per
                // pixel. All three channels hold the grey value.
                Assert.Equal(new[] { grey, grey, grey }, Bytes(bgr.Buffer, (3 * 64 + 10) * 3, 3));
                BGAPI2.Image back = bgr.TransformImage("Mono8");
                // Converting Mono8 to BGR8 and back reproduces all 64*32 = 2048 bytes.
                Assert.Equal(Bytes(image.Buffer, 0, 64 * 32), Bytes(back.Buffer, 0, 64 * 32));

                Bitmap colored = image.CreateBitmap(true);
                Assert.Equal(new Size(64, 32), colored.Size);
                Assert.Equal(Color.FromArgb(grey, grey, grey).ToArgb(), colored.GetPixel(10, 3).ToArgb());
                Bitmap mono = back.CreateBitmap(false);
                // CreateBitmap(false) on a Mono8 image gives an 8bpp indexed bitmap.
                Assert.Equal(System.Drawing.Imaging.PixelFormat.Format8bppIndexed, mono.PixelFormat);
                Assert.Equal(grey, mono.GetPixel(10, 3).R);

                back.Release();
                bgr.Release();
                image.Release();
                // After Release, properties throw InvalidHandleException. CreateBitmap still
                // returns the Bitmap made earlier, and its pixels are intact.
                Assert.Throws<InvalidHandleException>(() => image.Width);
                Assert.Same(colored, image.CreateBitmap(true));
                Assert.Equal(Color.FromArgb(grey, grey, grey).ToArgb(), colored.GetPixel(10, 3).ToArgb());

                // Dispose(true) drops the shared processor, and the next Instance call builds a
                // new one.
                processor.Dispose(true);
                Assert.NotSame(processor, ImageProcessor.Instance);
                Assert.NotEmpty(ImageProcessor.Instance.GetVersion());
            }
        }

        [Fact]
        public void ColourFramesTurnGreyByLuminance()
        {
            using (Rig rig = Rig.WithCamera())
            {
                BGAPI2.Buffer frame = OneFrame(rig, "RGB8");
                BGAPI2.Image rgb = ImageProcessor.Instance.CreateImage(64, 32, "RGB8", frame.MemPtr, frame.SizeFilled);
                byte[] pixel = Bytes(rgb.Buffer, (5 * 64 + 40) * 3, 3);
                // An RGB8 pixel at (x, y) holds x, y and the frame id. At (40, 5) with frame id 1
                // it is 40, 5, 1.
                Assert.Equal(new byte[] { 40, 5, (byte)frame.FrameID }, pixel);
                BGAPI2.Image mono = rgb.TransformImage("Mono8");
                // Grey uses weights of 299, 587 and 114 per thousand, with 500 added so the
                // division rounds. With frame id 1: (11960 + 2935 + 114 + 500) / 1000 = 15.
                Assert.Equal((byte)((299 * 40 + 587 * 5 + 114 * pixel[2] + 500) / 1000), Bytes(mono.Buffer, 5 * 64 + 40, 1)[0]);
                BGAPI2.Image bgr = rgb.TransformImage("BGR8");
                // The BGR8 conversion swaps the first and third bytes of each pixel.
                Assert.Equal(new byte[] { pixel[2], 5, 40 }, Bytes(bgr.Buffer, (5 * 64 + 40) * 3, 3));
            }
        }

        [Fact]
        public void RefusesAnUnknownFormatOrTooSmallAMemory()
        {
            IntPtr mem = Marshal.AllocHGlobal(100);
            try
            {
                ImageProcessor processor = ImageProcessor.Instance;
                // Mono12 is refused as a format. RGB8 at 10x10 needs 300 bytes, more than the 100
                // given, and the error cites "100 bytes". Mono8 at 10x10 needs exactly 100 bytes
                // and is accepted.
                Assert.Throws<InvalidParameterException>(() => processor.CreateImage(10, 10, "Mono12", mem, 100));
                InvalidParameterException e = Assert.Throws<InvalidParameterException>(() => processor.CreateImage(10, 10, "RGB8", mem, 100));
                Assert.Contains("100 bytes", e.GetErrorDescription());
                BGAPI2.Image image = processor.CreateImage(10, 10, "Mono8", mem, 100);
                Assert.Throws<InvalidParameterException>(() => image.TransformImage("YUV422"));
                image.Release();
            }
            finally
            {
                Marshal.FreeHGlobal(mem);
            }
        }

        /// <summary>
        /// Copies count bytes starting offset bytes past the pointer.
        /// </summary>
        static byte[] Bytes(IntPtr p, int offset, int count)
        {
            byte[] b = new byte[count];
            Marshal.Copy(p + offset, b, 0, count);
            return b;
        }
    }
}
