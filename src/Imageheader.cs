/*
 * Reads a fixed image header from raw memory. FreeformatHeader2 copies each field in turn by
 * advancing a byte pointer by that field's size, so the order and widths of the reads in its
 * constructor define the layout. Imageheader supplies the expected start-pattern constant. The
 * header spans 256 bytes, and the stop pattern takes its last four.
 */
using System;
using System.Runtime.InteropServices;

namespace BGAPI2
{
  public class Imageheader
  {

    /***
    * @var STARTPATTERN_V2
    ***/
    public const Int32 STARTPATTERN_V2 = 0x1A2A3A4A;
  };

  /***
  * This structure is used for images containing all ASCII char information.
  ***/
  public class FreeformatHeader2
  {
    public UInt32 uiStartPattern;
    public UInt32 uiIdentifier;
    public UInt32 uiMaster0;
    public UInt32 uiMaster1;
    public UInt32 uiFormat0;
    public UInt32 uiFormat1;
    public UInt32 uiFormatConfig;
    public UInt32 uiBitMode;
    public UInt32 uiExposureValue;
    public UInt32 uiExposureControl;
    public UInt32 uiGain;
    public UInt32 uiOffset;
    public UInt32 uiDigitalIO;
    public UInt32 uiFlashDelay;
    public UInt32 uiTrigger;
    public UInt32 uiTriggerDelay;
    public UInt32 uiTestpattern;
    public UInt32 uiPixelGainRed;
    public UInt32 uiPixelGainBlue;
    public UInt32 uiPixelGainGreenRed;
    public UInt32 uiPixelGainGreenBlue;
    /// <summary>
    /// The 21 32-bit fields above fill offsets 0 to 83, so these four 16-bit fields sit at offsets
    /// 84, 86, 88 and 90.
    /// </summary>
    public UInt16 usFrameStartPositionX;
    public UInt16 usFrameStartPositionY;
    public UInt16 usFrameExtensionX;
    public UInt16 usFrameExtensionY;
    /// <summary>
    /// After the 16-bit fields the layout returns to 32-bit values, starting at offset 92;
    /// uiTimeStamp is read at offset 120.
    /// </summary>
    public UInt32 uiLineCounter;
    public UInt32 uiSubFrameLength;
    public UInt32 uiFrameCounter;
    public UInt32 uiUserDefined;
    public UInt32 uiTemperature;
    public UInt32 uiSequencer;
    public UInt32 uiDataFormat;
    public UInt32 uiTimeStamp;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public UInt32[] uiNotDefined;
    public UInt32 uiStopPattern;

    /// <summary>
    /// The caller must pass a pointer to at least 256 readable bytes, since the constructor reads
    /// them with no length or null check. Values come from plain pointer dereferences, so they take
    /// the machine's byte order, and the assembly must be compiled with unsafe code enabled.
    /// </summary>
    public unsafe FreeformatHeader2(IntPtr memptr)
    {
      Byte* ptr = (Byte*)(memptr.ToPointer());
      uiStartPattern = *((uint*)(ptr));
      ptr += 4;
      uiIdentifier = *((uint*)(ptr));
      ptr += 4;
      uiMaster0 = *((uint*)(ptr));
      ptr += 4;
      uiMaster1 = *((uint*)(ptr));
      ptr += 4;
      uiFormat0 = *((uint*)(ptr));
      ptr += 4;
      uiFormat1 = *((uint*)(ptr));
      ptr += 4;
      uiFormatConfig = *((uint*)(ptr));
      ptr += 4;
      uiBitMode = *((uint*)(ptr));
      ptr += 4;
      uiExposureValue = *((uint*)(ptr));
      ptr += 4;
      uiExposureControl = *((uint*)(ptr));
      ptr += 4;
      uiGain = *((uint*)(ptr));
      ptr += 4;
      uiOffset = *((uint*)(ptr));
      ptr += 4;
      uiDigitalIO = *((uint*)(ptr));
      ptr += 4;
      uiFlashDelay = *((uint*)(ptr));
      ptr += 4;
      uiTrigger = *((uint*)(ptr));
      ptr += 4;
      uiTriggerDelay = *((uint*)(ptr));
      ptr += 4;
      uiTestpattern = *((uint*)(ptr));
      ptr += 4;
      uiPixelGainRed = *((uint*)(ptr));
      ptr += 4;
      uiPixelGainBlue = *((uint*)(ptr));
      ptr += 4;
      uiPixelGainGreenRed = *((uint*)(ptr));
      ptr += 4;
      uiPixelGainGreenBlue = *((uint*)(ptr));
      ptr += 4;
      usFrameStartPositionX = *((ushort*)(ptr));
      ptr += 2;
      usFrameStartPositionY = *((ushort*)(ptr));
      ptr += 2;
      usFrameExtensionX = *((ushort*)(ptr));
      ptr += 2;
      usFrameExtensionY = *((ushort*)(ptr));
      ptr += 2;
      uiLineCounter = *((uint*)(ptr));
      ptr += 4;
      uiSubFrameLength = *((uint*)(ptr));
      ptr += 4;
      uiFrameCounter = *((uint*)(ptr));
      ptr += 4;
      uiUserDefined = *((uint*)(ptr));
      ptr += 4;
      uiTemperature = *((uint*)(ptr));
      ptr += 4;
      uiSequencer = *((uint*)(ptr));
      ptr += 4;
      uiDataFormat = *((uint*)(ptr));
      ptr += 4;
      uiTimeStamp = *((uint*)(ptr));
      ptr += 4;
      // Steps over the 32 reserved words (128 bytes), moving the pointer from offset 124 to 252.
      ptr += sizeof(UInt32) * 32;
      // Last field, read at offset 252, ending the 256-byte header.
      uiStopPattern = *((uint*)(ptr));
    }
  };
} // namespace BGAPI2
