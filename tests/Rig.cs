using System;
using System.IO;
using System.Linq;
using BGAPI2;
using Xunit;

// The library and the stand-in keep their state in singletons: no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bgapi2Tests
{
    /// <summary>
    /// A folder of producer files of its own, made the search path, with the first camera of the
    /// first producer reached step by step as a user's program does.
    /// </summary>
    internal sealed class Rig : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "bgapi2-" + Guid.NewGuid().ToString("N"));
        public BGAPI2.System System;
        public Interface Interface;
        public Device Device;

        public Rig()
        {
            Directory.CreateDirectory(Folder);
        }

        public string Producer(string name, params string[] cameraLines)
        {
            string path = Path.Combine(Folder, name + ".cti");
            File.WriteAllLines(path, cameraLines);
            return path;
        }

        public SystemList Systems()
        {
            SystemList list = SystemList.CreateInstanceFromPath(Folder);
            list.Refresh();
            return list;
        }

        /// <summary>A producer with the given cameras, its system and interface open.</summary>
        public static Rig WithInterface(params string[] cameraLines)
        {
            // System ids are file names: each rig's producer has a name of its own.
            Rig rig = new Rig();
            string name = "cams-" + Path.GetFileName(rig.Folder);
            rig.Producer(name, cameraLines);
            rig.System = rig.Systems()[name + ".cti"];
            rig.System.Open();
            rig.System.Interfaces.Refresh(100);
            rig.Interface = rig.System.Interfaces.Values.First();
            rig.Interface.Open();
            rig.Interface.Devices.Refresh(100);
            return rig;
        }

        /// <summary>One camera, opened for reading and writing.</summary>
        public static Rig WithCamera(string cameraLine = "SN100 TestCam")
        {
            Rig rig = WithInterface(cameraLine);
            rig.Device = rig.Interface.Devices.Values.First();
            rig.Device.Open();
            return rig;
        }

        /// <summary>The camera's stream, open, with the given number of buffers queued.</summary>
        public DataStream OpenStream(int buffers)
        {
            Device.DataStreams.Refresh();
            DataStream stream = Device.DataStreams.Values.First();
            stream.Open();
            for (int i = 0; i < buffers; i++)
            {
                BGAPI2.Buffer buffer = new BGAPI2.Buffer();
                stream.BufferList.Add(buffer);
                buffer.QueueBuffer();
            }
            return stream;
        }

        /// <summary>Sets the image the camera sends.</summary>
        public void Image(long width, long height, string format)
        {
            Feature("Width").Value = width;
            Feature("Height").Value = height;
            Feature("PixelFormat").Value = format;
        }

        public Node Feature(string name)
        {
            return Device.RemoteNodeList[name];
        }

        public void Dispose()
        {
            if (System != null && System.IsOpen)
                System.Close();
            Directory.Delete(Folder, true);
        }
    }
}
