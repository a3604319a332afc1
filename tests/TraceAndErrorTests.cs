/*
 * Checks the process-wide Trace singleton and the typed exceptions raised by failing calls. The
 * first test sends trace output to a file, triggers a failing second Open, and checks the format
 * of the ERROR line and that turning the error mask off stops such lines. Because Trace is shared
 * by every test, its finally block resets each setting it touched. The second test reads the
 * description and function name carried by several exception types.
 */
using System;
using System.IO;
using System.Linq;
using BGAPI2;
using BGAPI2.Exceptions;
using Xunit;

namespace Bgapi2Tests
{
    public class TraceAndErrorTests
    {
        [Fact]
        public void TracesFailingCallsToAFileWhileTheErrorMaskIsOn()
        {
            using (Rig rig = Rig.WithInterface("SN1"))
            {
                string file = Path.Combine(rig.Folder, "trace.log");
                Device device = rig.Interface.Devices.Values.Single();
                Trace trace = Trace.Instance;
                try
                {
                    trace.ActivateOutputToFile(true, file);
                    trace.ActivateMaskError(true);
                    trace.ActivateMaskInformation(true);
                    trace.ActivateOutputOptionPrefix(true);
                    trace.ActivateOutputOptionTimestamp(true);
                    trace.Enable(true);
                    device.Open();
                    // Opening an already open device fails, and the test expects that failure to
                    // be written to the trace file.
                    Assert.Throws<ResourceInUseException>(() => device.Open());
                    string[] lines = File.ReadAllLines(file);
                    Assert.Contains(lines, l => l.Contains("INFO") && l.Contains("opened"));
                    string error = lines.Single(l => l.Contains("ERROR") && l.Contains(device.Id));
                    Assert.Contains("is already open", error);
                    // With the prefix and timestamp options on, an error line starts with
                    // "[bgapi2] ", then the date and time to the millisecond, then "ERROR: ".
                    Assert.Matches(@"^\[bgapi2\] \d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} ERROR: ", error);

                    trace.ActivateMaskError(false);
                    Assert.Throws<ResourceInUseException>(() => device.Open());
                    // With the error mask off, the repeated failure adds no line, so exactly one
                    // ERROR line for the device remains.
                    Assert.Single(File.ReadAllLines(file), l => l.Contains("ERROR") && l.Contains(device.Id));
                }
                finally
                {
                    // Trace is one shared instance, so its settings are reset here even when an
                    // assertion fails, to keep later tests unaffected. File output is switched off
                    // and the error mask set back on.
                    trace.Enable(false);
                    trace.ActivateOutputToFile(false, "");
                    trace.ActivateMaskError(true);
                    trace.ActivateOutputOptionPrefix(false);
                    trace.ActivateOutputOptionTimestamp(false);
                }
            }
        }

        [Fact]
        public void AFailingCallRaisesTheTypedExceptionWithTheStandInsText()
        {
            using (Rig rig = Rig.WithInterface("SN1"))
            {
                Device device = rig.Interface.Devices.Values.Single();
                device.Open();
                ResourceInUseException inUse = Assert.Throws<ResourceInUseException>(() => device.Open());
                Assert.Contains(device.Id + "' is already open", inUse.GetErrorDescription());
                // The function name is reported as a return type plus method signature.
                Assert.Equal("Void Open()", inUse.GetFunctionName());

                device.Close();
                // Reading RemoteNodeTree on a closed device throws, and the function name
                // identifies the getter.
                NotInitializedException closed = Assert.Throws<NotInitializedException>(() => device.RemoteNodeTree);
                Assert.Contains("is not open", closed.GetErrorDescription());
                Assert.Contains("GetRemoteNodeTree", closed.GetFunctionName());
                Assert.IsAssignableFrom<IException>(closed);

                ErrorException missing = Assert.Throws<ErrorException>(() => new BGAPI2.System("/nonexistent/x.cti"));
                // A load failure names the underlying producer-loading call in its description,
                // and ToString includes the "not found" text.
                Assert.Contains("bgapi2_LoadTLProducer", missing.GetErrorDescription());
                Assert.Contains("not found", missing.ToString());
            }
        }
    }
}
