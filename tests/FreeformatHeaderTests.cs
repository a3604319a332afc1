/*
 * Fills a zeroed 256-byte unmanaged block with a start pattern, a few fields and a stop pattern at
 * fixed offsets, then checks that FreeformatHeader2 reads each field from its offset.
 */
using System;
using System.Runtime.InteropServices;
using BGAPI2;
using Xunit;

namespace Bgapi2Tests
{
    public class FreeformatHeaderTests
    {
        [Fact]
        public void ReadsTheFieldsOfA256ByteHeader()
        {
            IntPtr mem = Marshal.AllocHGlobal(256);
            try
            {
                // AllocHGlobal does not clear memory, so the block is zeroed first. This keeps
                // every field not written here at zero.
                for (int i = 0; i < 256; i++)
                    Marshal.WriteByte(mem, i, 0);
                Marshal.WriteInt32(mem, 0, Imageheader.STARTPATTERN_V2);
                Marshal.WriteInt32(mem, 80, 21);            // last of the 21 leading words
                Marshal.WriteInt16(mem, 84, 0x1234);        // first 16-bit field
                Marshal.WriteInt16(mem, 90, 0x0567);        // fourth 16-bit field
                Marshal.WriteInt32(mem, 100, 4711);         // frame counter
                Marshal.WriteInt32(mem, 252, 0x4A3A2A1A);   // stop pattern

                // The header reads its fields from the pointer, so the block must stay allocated
                // until the asserts are done. It is freed in finally.
                FreeformatHeader2 header = new FreeformatHeader2(mem);

                Assert.Equal((uint)Imageheader.STARTPATTERN_V2, header.uiStartPattern);
                Assert.Equal(21u, header.uiPixelGainGreenBlue);
                Assert.Equal((ushort)0x1234, header.usFrameStartPositionX);
                Assert.Equal((ushort)0x0567, header.usFrameExtensionY);
                Assert.Equal(4711u, header.uiFrameCounter);
                Assert.Equal(0x4A3A2A1Au, header.uiStopPattern);
                // uiNotDefined stays null after reading the block.
                Assert.Null(header.uiNotDefined);
            }
            finally
            {
                Marshal.FreeHGlobal(mem);
            }
        }
    }
}
