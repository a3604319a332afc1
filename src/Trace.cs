/*
 * Exposes the native library's trace switches through one lazily created instance. Each method
 * forwards its flag straight to a native setter that returns nothing, so no status is checked and
 * no exception is raised here. The switches cover output targets, message-kind masks and
 * line-format options.
 */
using BGAPI2;
using System.Runtime.InteropServices;
using System.Text;

namespace BGAPI2
{
#pragma warning disable 591
    public class Trace
    {
        private static Trace me = null;

        /// <summary>
        /// Private, so Instance is the only way to get a Trace.
        /// </summary>
        private Trace()
        { }

        /// <summary>
        /// Declared void, so the native side gives no status to test.
        /// </summary>
        [DllImport("bgapi2_genicam.dll", EntryPoint = "bgapi2_TraceEnable")]
        private static extern void bgapi2_TraceEnable(bool benable);
        [DllImport("bgapi2_genicam.dll", EntryPoint = "bgapi2_TraceActivateOutputToFile")]
        private static extern void bgapi2_TraceActivateOutputToFile(bool bactive, StringBuilder tracefilename);
        [DllImport("bgapi2_genicam.dll", EntryPoint = "bgapi2_TraceActivateOutputToDebugger")]
        private static extern void bgapi2_TraceActivateOutputToDebugger(bool bactive);
        [DllImport("bgapi2_genicam.dll", EntryPoint = "bgapi2_TraceActivateMaskError")]
        private static extern void bgapi2_TraceActivateMaskError(bool bactive);
        [DllImport("bgapi2_genicam.dll", EntryPoint = "bgapi2_TraceActivateMaskWarning")]
        private static extern void bgapi2_TraceActivateMaskWarning(bool bactive);
        [DllImport("bgapi2_genicam.dll", EntryPoint = "bgapi2_TraceActivateMaskInformation")]
        private static extern void bgapi2_TraceActivateMaskInformation(bool bactive);
        [DllImport("bgapi2_genicam.dll", EntryPoint = "bgapi2_TraceActivateOutputOptionTimestamp")]
        private static extern void bgapi2_TraceActivateOutputOptionTimestamp(bool bactive);
        [DllImport("bgapi2_genicam.dll", EntryPoint = "bgapi2_TraceActivateOutputOptionTimestampDiff")]
        private static extern void bgapi2_TraceActivateOutputOptionTimestampDiff(bool bactive);
        [DllImport("bgapi2_genicam.dll", EntryPoint = "bgapi2_TraceActivateOutputOptionPrefix")]
        private static extern void bgapi2_TraceActivateOutputOptionPrefix(bool bactive);

        public void Enable(bool benable)
        {
            bgapi2_TraceEnable(benable);
        }
        /// <summary>
        /// The file name is wrapped in a StringBuilder for marshalling; a null name yields an empty
        /// builder rather than a null argument.
        /// </summary>
        public void ActivateOutputToFile(bool bactive, string tracefilename)
        {
            bgapi2_TraceActivateOutputToFile(bactive, new StringBuilder(tracefilename));
        }
        public void ActivateOutputToDebugger(bool bactive)
        {
            bgapi2_TraceActivateOutputToDebugger(bactive);
        }
        public void ActivateMaskError(bool bactive)
        {
            bgapi2_TraceActivateMaskError(bactive);
        }
        public void ActivateMaskWarning(bool bactive)
        {
            bgapi2_TraceActivateMaskWarning(bactive);
        }
        public void ActivateMaskInformation(bool bactive)
        {
            bgapi2_TraceActivateMaskInformation(bactive);
        }
        public void ActivateOutputOptionTimestamp(bool bactive)
        {
            bgapi2_TraceActivateOutputOptionTimestamp(bactive);
        }
        public void ActivateOutputOptionTimestampDiff(bool bactive)
        {
            bgapi2_TraceActivateOutputOptionTimestampDiff(bactive);
        }
        public void ActivateOutputOptionPrefix(bool bactive)
        {
            bgapi2_TraceActivateOutputOptionPrefix(bactive);
        }

        /// <summary>
        /// Created on the first read and reused afterwards; the instance holds no state, since
        /// every method forwards to static native functions.
        /// </summary>
        public static Trace Instance 
        { 
            get
            {
                if (me == null)
                {
                    me = new Trace();
                }
                return me;
            }
        }

    }
#pragma warning restore 591
}
