/*
 * Exercises the camera's feature nodes: the list and tree views, and typed reads and writes for
 * integer, float, string, boolean, enumeration, command and register nodes. It also covers
 * selectors, access modes, and the range and increment checks that refuse a write and leave the
 * value unchanged. Other tests cover stacked writes that apply only at WriteStack, read-only
 * opening, and an update mode with its own node maps.
 */
using System;
using System.Linq;
using BGAPI2;
using BGAPI2.Exceptions;
using Xunit;

namespace Bgapi2Tests
{
    public class FeatureTests
    {
        [Fact]
        public void ReadsAndWritesCameraFeatures()
        {
            using (Rig rig = Rig.WithCamera("SN9 FeatureCam"))
            {
                // The tree and list views hold the same number of nodes, as does
                // GetRemoteNodeList.
                NodeMap tree = rig.Device.RemoteNodeTree, list = rig.Device.RemoteNodeList;
                Assert.Equal(tree.Count, list.Count);
                Assert.Equal(list.Count, rig.Device.GetRemoteNodeList().Count);
                Assert.True(list.GetNodePresent("Width"));
                Assert.False(list.GetNodePresent("NoSuchFeature"));
                // A ulong index selects a node by position and a string selects it by name.
                // Position 0 is DeviceVendorName.
                Assert.Equal("DeviceVendorName", list[0UL].Name);
                // The serial and model nodes take their values from the camera line "SN9
                // FeatureCam".
                Assert.Equal("SN9", tree["DeviceSerialNumber"].Value);
                Assert.Equal("FeatureCam", tree["DeviceModelName"].Value);

                Node width = list["Width"];
                Assert.Equal("IInteger", width.Interface);
                Assert.True(width.HasInc);
                // Value, Min, Max and Inc come back as objects and are cast to long for an
                // IInteger node.
                long min = (long)width.Min, max = (long)width.Max, inc = (long)width.Inc;
                Assert.True(min < max && inc > 1);
                // min + 2*inc lies on the increment grid. With, for example, min 16 and inc 8,
                // Width becomes 32, and PayloadSize follows as Width times Height.
                width.Value = min + 2 * inc;
                Assert.Equal(min + 2 * inc, (long)width.Value);
                Assert.Equal((min + 2 * inc) * (long)list["Height"].Value, (long)list["PayloadSize"].Value);

                Node exposure = list["ExposureTime"];
                exposure.Value = 2500.5;
                Assert.Equal(2500.5, (double)exposure.Value);
                Assert.Equal("us", exposure.Unit);
                Assert.True(exposure.HasUnit);
                // The float node has a unit but no increment.
                Assert.False(exposure.HasInc);
                Assert.True((double)exposure.Min < (double)exposure.Max);

                list["DeviceUserID"].Value = "left";
                Assert.Equal("left", list["DeviceUserID"].Value);
                list["ReverseX"].Value = true;
                Assert.Equal(true, list["ReverseX"].Value);

                Node format = list["PixelFormat"];
                // Entries are listed in the order Mono8, RGB8, BGR8. Value uses the entry name and
                // EnumerationValue its number, so writing the saved number back restores RGB8
                // without knowing what that number is.
                Assert.Equal(new[] { "Mono8", "RGB8", "BGR8" }, Enumerable.Range(0, (int)format.EnumNodeList.Count).Select(i => format.EnumNodeList[(ulong)i].Name));
                format.Value = "RGB8";
                Assert.Equal("RGB8", format.Value);
                long rgb = (long)format.EnumerationValue;
                format.Value = "Mono8";
                format.EnumerationValue = rgb;
                Assert.Equal("RGB8", format.Value);

                Node start = list["AcquisitionStart"];
                Assert.Equal("ICommand", start.Interface);
                start.Execute();
                Assert.True(start.IsDone);
                list["AcquisitionStop"].Execute();

                Node selector = list["GainSelector"];
                // Gain keeps a value per selector entry. 6 is written under the starting selection
                // and 12 under Red, and switching to All reads 6, so the 12 stayed with Red.
                Assert.True(selector.IsSelector);
                Node gain = selector.SelectedNodeList["Gain"];
                gain.Value = 6.0;
                selector.Value = "Red";
                gain.Value = 12.0;
                Assert.Equal("dB", gain.Unit);
                selector.Value = "All";
                Assert.Equal(6.0, (double)list["Gain"].Value);

                Node user = list["UserData"];
                // A register node spans Length bytes at Address. Here the bytes 1 to Length are
                // written with set, read back through get into a ref array, and must round-trip
                // exactly.
                long length = (long)user.Length;
                Assert.True((long)user.Address > 0);
                byte[] written = Enumerable.Range(1, (int)length).Select(i => (byte)i).ToArray();
                user.set(written);
                byte[] read = new byte[length];
                user.get(ref read, (ulong)length);
                Assert.Equal(written, read);

                Assert.Equal("Width", width.Name);
                Assert.NotEmpty(width.Displayname);
                Assert.NotEmpty(width.ToolTip);
                Assert.NotEmpty(width.Description);
                Assert.NotEmpty(width.Visibility);
                // Width is imposed RW, while PayloadSize, which follows from other features, is
                // imposed RO.
                Assert.Equal("RW", width.ImposedAccessMode);
                Assert.Equal("RW", width.CurrentAccessMode);
                Assert.Equal("RO", list["PayloadSize"].ImposedAccessMode);
                Assert.True(width.IsImplemented && width.IsAvailable);
                Assert.False(width.IsLocked);
                Assert.Equal("Linear", width.Representation);
            }
        }

        [Fact]
        public void RefusesValuesOutsideTheRangeOrIncrement()
        {
            using (Rig rig = Rig.WithCamera())
            {
                Node width = rig.Feature("Width");
                long before = (long)width.Value, max = (long)width.Max, inc = (long)width.Inc;
                // max + inc is out of range and before + 1 is off the grid. Both are refused, the
                // value stays at before, and the error names the feature.
                InvalidParameterException e = Assert.Throws<InvalidParameterException>(() => width.Value = max + inc);
                Assert.Contains("Width", e.GetErrorDescription());
                Assert.Throws<InvalidParameterException>(() => width.Value = before + 1);
                Assert.Equal(before, (long)width.Value);
                Assert.Throws<InvalidParameterException>(() => rig.Feature("ExposureTime").Value = -1.0);
                Assert.Throws<InvalidParameterException>(() => rig.Feature("PixelFormat").Value = "Mono16");
                // A 100-character string is longer than DeviceUserID accepts.
                Assert.Throws<InvalidParameterException>(() => rig.Feature("DeviceUserID").Value = new string('x', 100));
                // Writing the read-only PayloadSize throws AccessDeniedException, not
                // InvalidParameterException.
                Assert.Throws<AccessDeniedException>(() => rig.Feature("PayloadSize").Value = 4L);
            }
        }

        [Fact]
        public void ANodeOfAnotherInterfaceRefusesValueAccess()
        {
            using (Rig rig = Rig.WithCamera())
            {
                Node command = rig.Feature("AcquisitionStart");
                // Reading a property that the node's interface lacks throws
                // InvalidParameterException, as does indexing an unknown name. GetNodePresent is
                // the check that does not throw.
                Assert.Throws<InvalidParameterException>(() => command.Value);
                Assert.Throws<InvalidParameterException>(() => command.Min);
                Assert.Throws<InvalidParameterException>(() => rig.Feature("Width").Length);
                Assert.Throws<InvalidParameterException>(() => rig.Feature("Width").EnumerationValue);
                Assert.Throws<InvalidParameterException>(() => rig.Device.RemoteNodeList["NoSuchFeature"]);
            }
        }

        [Fact]
        public void AReadOnlyCameraRefusesWrites()
        {
            using (Rig rig = Rig.WithInterface("SN1"))
            {
                Device device = rig.Interface.Devices.Values.Single();
                // A read-only open turns Width's current mode into RO. Writing even the same
                // value, or executing a command, then throws AccessDeniedException.
                device.OpenReadOnly();
                Node width = device.RemoteNodeList["Width"];
                long value = (long)width.Value;
                Assert.Equal("RO", width.CurrentAccessMode);
                Assert.Throws<AccessDeniedException>(() => width.Value = value);
                Assert.Throws<AccessDeniedException>(() => device.RemoteNodeList["AcquisitionStart"].Execute());
            }
        }

        [Fact]
        public void StacksWritesUntilWriteStack()
        {
            using (Rig rig = Rig.WithCamera())
            {
                Node width = rig.Feature("Width"), exposure = rig.Feature("ExposureTime");
                long before = (long)width.Value, inc = (long)width.Inc;
                // While stacking is on, writes are held and reads return the old values.
                // WriteStack applies the last write per node, so Width ends at before + 2*inc.
                rig.Device.StartStacking(true);
                width.Value = before + inc;
                width.Value = before + 2 * inc;
                exposure.Value = 3000.0;
                Assert.Equal(before, (long)width.Value);
                Assert.NotEqual(3000.0, (double)exposure.Value);
                rig.Device.WriteStack();
                Assert.Equal(before + 2 * inc, (long)width.Value);
                Assert.Equal(3000.0, (double)exposure.Value);
                // A second WriteStack throws NotInitializedException, because stacking ended with
                // the first one.
                Assert.Throws<NotInitializedException>(() => rig.Device.WriteStack());
            }
        }

        [Fact]
        public void UpdateModeShowsTheUpdateNodes()
        {
            using (Rig rig = Rig.WithCamera("SN1 UpCam"))
            {
                Device device = rig.Device;
                Assert.True(device.IsUpdateModeAvailable);
                Assert.False(device.IsUpdateModeActive);
                // UpdateNodeTree is unavailable until update mode is on. Both configuration file
                // names are built from the model "UpCam".
                Assert.Throws<NotAvailableException>(() => device.UpdateNodeTree);
                Assert.Equal("UpCam.xml", device.RemoteConfigurationFile);
                Assert.Equal("UpCam_Update.xml", device.UpdateConfigurationFile);

                device.SetUpdateMode(true, "");
                Assert.True(device.IsUpdateModeActive);
                Assert.NotEmpty((string)device.UpdateNodeList["DeviceFirmwareVersion"].Value);
                Assert.Equal(device.UpdateNodeList.Count, device.UpdateNodeTree.Count);
                device.SetUpdateMode(false, "");
                Assert.False(device.IsUpdateModeActive);
            }
        }
    }
}
