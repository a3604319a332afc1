/*
 * Checks that an interface's devices follow the lines of its producer file: the first word of a
 * line is the serial number and an optional second word is the model. Opening sets the access
 * status, a second open fails, and closing the interface closes its devices and empties the list.
 * Editing the file and refreshing adds and removes devices, and a device still listed keeps the
 * same object.
 */
using System;
using System.IO;
using System.Linq;
using BGAPI2;
using BGAPI2.Exceptions;
using Xunit;

namespace Bgapi2Tests
{
    public class DeviceTests
    {
        [Fact]
        public void ListsTheCamerasOfTheProducerAndOpensThem()
        {
            // "SN1 CamA" gives serial SN1 with model CamA. "SN2" has no model word, yet its Model
            // is still not empty.
            using (Rig rig = Rig.WithInterface("SN1 CamA", "SN2"))
            {
                DeviceList devices = rig.Interface.Devices;
                Assert.Equal(2, devices.Count);
                Device a = devices.Values.Single(d => d.SerialNumber == "SN1");
                Device b = devices.Values.Single(d => d.SerialNumber == "SN2");
                // The indexer and find both return the same listed object for an Id.
                Assert.Same(a, devices[a.Id]);
                Assert.Same(a, devices.find(a.Id).Value);
                Assert.Same(rig.Interface, a.Parent);
                Assert.Equal("CamA", a.Model);
                Assert.NotEmpty(b.Model);
                Assert.NotEmpty(a.Vendor);
                Assert.NotEmpty(a.TLType);
                Assert.Contains("SN1", a.DisplayName);
                // Before opening, the status reads "ReadWrite"; after Open it reads
                // "OpenReadWrite".
                Assert.Equal("ReadWrite", a.AccessStatus);
                Assert.False(a.IsOpen);

                a.Open();
                Assert.True(a.IsOpen);
                Assert.Equal("OpenReadWrite", a.AccessStatus);
                Assert.Equal("SN1", a.SerialNumber);
                // Opening a device that is already open throws ResourceInUseException rather than
                // being ignored.
                Assert.Throws<ResourceInUseException>(() => a.Open());
                a.Close();
                Assert.False(a.IsOpen);

                a.OpenExclusive();
                Assert.Equal("OpenReadWrite", a.AccessStatus);
                a.Close();
                a.OpenReadOnly();
                Assert.True(a.IsOpen);
                Assert.Equal("OpenReadOnly", a.AccessStatus);

                // Closing the parent interface closes the device and leaves the interface's device
                // list empty.
                rig.Interface.Close();
                Assert.False(a.IsOpen);
                Assert.Equal(0, devices.Count);
            }
        }

        [Fact]
        public void TheDeviceListFollowsTheProducerFile()
        {
            using (Rig rig = Rig.WithInterface("SN1"))
            {
                Device first = rig.Interface.Devices.Values.Single();
                first.Open();
                // The appended SN2 shows up after Refresh. The open SN1 keeps its object and stays
                // open.
                File.AppendAllLines(rig.System.PathName, new[] { "SN2" });
                rig.Interface.Devices.Refresh(100);
                Assert.Equal(new[] { "SN1", "SN2" }, rig.Interface.Devices.Values.Select(d => d.SerialNumber).OrderBy(s => s));
                Assert.Same(first, rig.Interface.Devices[first.Id]);
                Assert.True(first.IsOpen);
                first.Close();

                // Rewriting the file without SN1 drops it on refresh. The old object then fails to
                // open, and the error names its Id.
                File.WriteAllLines(rig.System.PathName, new[] { "SN2" });
                rig.Interface.Devices.Refresh(100);
                Assert.Equal("SN2", rig.Interface.Devices.Values.Single().SerialNumber);
                NotAvailableException e = Assert.Throws<NotAvailableException>(() => first.Open());
                Assert.Contains(first.Id, e.GetErrorDescription());
            }
        }
    }
}
