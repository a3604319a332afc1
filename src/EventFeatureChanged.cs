/*
 * Keeps a native feature-changed event handle given to the internal constructor, beside an import
 * that reads a feature name from such a handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BGAPI2
{
  public class EventFeatureChanged
  {
    [DllImport("bgapi2_genicam.dll")]
    static extern Int32 BGAPI2_EventFeatureChanged_GetFeatureName(
          IntPtr pEventFeatureChanged,
          StringBuilder pFeatureName,
          ref UInt64 piStringLength);

    private IntPtr mpEvent = new IntPtr(0);

    internal EventFeatureChanged(global::System.IntPtr pEvent)
    {
      mpEvent = pEvent;
    }

  }
} // BGAPI2
