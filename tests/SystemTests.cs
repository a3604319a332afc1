/*
 * Checks how producer files are found and loaded as systems, and how systems and their interfaces
 * open and close. SystemList is a singleton keyed by file name. Refresh keeps the existing System
 * objects, drops systems whose file has gone, and Clear closes what it removes. The last test
 * checks that the system, interface and device each expose their own node map whose values match
 * the matching properties.
 */
using System;
using System.IO;
using System.Linq;
using BGAPI2;
using BGAPI2.Exceptions;
using Xunit;

namespace Bgapi2Tests
{
    public class SystemTests
    {
        [Fact]
        public void FindsTheProducersOfTheSearchPath()
        {
            using (Rig rig = new Rig())
            {
                // Rig.Producer returns the path of the producer file it writes. The extra strings
                // are its listed entries.
                string first = rig.Producer("first", "SN1 CamA", "SN2 CamB");
                rig.Producer("second", "# a comment", "", "SN3");
                SystemList list = rig.Systems();

                Assert.Same(SystemList.Instance, list);
                Assert.Equal(2, list.Count);
                Assert.Equal(new[] { "first.cti", "second.cti" }, list.Keys.OrderBy(k => k));
                // find wraps its result: Value is the same object as the indexer returns, or null
                // when no key matches.
                BGAPI2.System sys = list.find("first.cti").Value;
                Assert.Same(sys, list["first.cti"]);
                Assert.Null(list.find("none.cti").Value);
                Assert.Equal("first.cti", sys.Id);
                Assert.Equal("first.cti", sys.FileName);
                Assert.Equal(Path.GetFullPath(first), sys.PathName);
                Assert.NotEmpty(sys.Vendor);
                Assert.NotEmpty(sys.Model);
                Assert.NotEmpty(sys.Version);
                Assert.Equal("Custom", sys.TLType);
                Assert.Equal(sys.DisplayName, sys.ToString());

                // A refresh with the files unchanged must keep the same System instance.
                list.Refresh();
                Assert.Same(sys, list["first.cti"]);

                File.Delete(first);
                // Once its file is deleted, the producer drops out of the list on the next
                // refresh.
                list.Refresh();
                Assert.Equal(new[] { "second.cti" }, list.Keys);

                // after Clear, the system found again is not unloaded by the one cleared
                list.Clear();
                list.Refresh();
                // Forcing the cleared System objects to finalize before opening the refound one
                // shows their cleanup does not unload it.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                list["second.cti"].Open();
                list["second.cti"].Close();
            }
        }

        [Fact]
        public void LoadsAProducerByPathAndAddsIt()
        {
            using (Rig rig = new Rig())
            {
                SystemList list = rig.Systems();
                BGAPI2.System sys = new BGAPI2.System(rig.Producer("byhand", "SN7"));
                // A system loaded by hand is keyed by its file name, just like one found on the
                // search path.
                list.Add(sys);
                Assert.Same(sys, list["byhand.cti"]);
                Assert.Equal("byhand.cti", sys.FileName);

                sys.Open();
                // Clear also closes a system that was open when it was removed.
                list.Clear();
                Assert.Equal(0, list.Count);
                Assert.False(sys.IsOpen);

                // A path that does not exist fails in the constructor, and the error text names
                // the file.
                ErrorException e = Assert.Throws<ErrorException>(() => new BGAPI2.System(Path.Combine(rig.Folder, "missing.cti")));
                Assert.Contains("missing.cti", e.GetErrorDescription());
            }
        }

        [Fact]
        public void OpensASystemAndListsItsInterface()
        {
            using (Rig rig = new Rig())
            {
                rig.Producer("opened", "SN1");
                BGAPI2.System sys = rig.Systems()["opened.cti"];
                // Interfaces cannot be listed until the system is open.
                Assert.Throws<NotInitializedException>(() => sys.Interfaces.Refresh(100));

                sys.Open();
                Assert.True(sys.IsOpen);
                sys.Interfaces.Refresh(100);
                Assert.Equal(1, sys.Interfaces.Count);
                string id = sys.Interfaces.Keys.First();
                Interface ifc = sys.Interfaces.find(id).Value;
                Assert.Same(sys, ifc.Parent);
                Assert.Equal(id, ifc.Id);
                string name = ifc.DisplayName, type = ifc.TLType;
                Assert.NotEmpty(name);

                ifc.Open();
                Assert.True(ifc.IsOpen);
                // The name and type read before Open must match those read after it.
                Assert.Equal(name, ifc.DisplayName);
                Assert.Equal(type, ifc.TLType);
                Assert.Throws<ResourceInUseException>(() => ifc.Open());
                ifc.Close();
                Assert.False(ifc.IsOpen);

                sys.Interfaces.Clear();
                Assert.Equal(0, sys.Interfaces.Count);
                sys.Close();
                Assert.False(sys.IsOpen);
                // A closed system can be opened again.
                sys.Open();
                Assert.True(sys.IsOpen);
                sys.Close();
            }
        }

        [Fact]
        public void EachModuleHasItsOwnNodesReadLive()
        {
            using (Rig rig = Rig.WithCamera("SN5 Model5"))
            {
                // TLFileName and TLPath on the system's node maps must equal its FileName and
                // PathName properties.
                Assert.Equal(rig.System.FileName, rig.System.NodeTree["TLFileName"].Value);
                Assert.Equal(rig.System.PathName, rig.System.NodeList["TLPath"].Value);
                Assert.Equal(rig.Interface.Id, rig.Interface.NodeList["InterfaceID"].Value);
                Assert.Equal(1L, rig.Interface.NodeTree["NumDevices"].Value);
                NodeMap dev = rig.Device.NodeList;
                Assert.Equal("SN5", dev["DeviceSerialNumber"].Value);
                Assert.Equal("OpenReadWrite", dev["DeviceAccessStatus"].Value);
                // DeviceID is read-only on an opened device.
                Assert.Equal("RO", dev["DeviceID"].CurrentAccessMode);
                // NodeList returns the same NodeMap instance on each access.
                Assert.Same(dev, rig.Device.NodeList);
                Assert.True(rig.Device.NodeTree.GetNodePresent("DeviceModelName"));
            }
        }
    }
}
