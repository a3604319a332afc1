/*
 * Enumerates the producer files in a folder, opening each system and interface to print their
 * cameras, and keeps the first camera found for the grab. That camera is opened and set to 320x240
 * RGB8 with a 5000 exposure, four buffers are queued, and the requested number of frames is
 * fetched one at a time. Each buffer is requeued only when the next frame is requested, so the
 * last frame stays held and can be saved as a PNG after acquisition stops. Library errors arrive
 * as IException and are printed with their description and function name. The finally block closes
 * every system still open, on every return path.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BGAPI2;
using BGAPI2.Exceptions;

namespace Example
{
    /// <summary>
    /// Lists the systems, interfaces and cameras of a producer folder, grabs a few images from the
    /// first camera and saves the last one as a picture.
    /// Arguments: [producer folder] [number of images] [output image file]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // When arguments are missing, the folder defaults to "producers" beside the
            // executable, the count to 5 and the output to image.png.
            string folder = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "producers");
            // A non-numeric count makes int.Parse throw a FormatException. That is not an
            // IException, so the catch below does not handle it.
            int images = args.Length > 1 ? int.Parse(args[1]) : 5;
            string output = args.Length > 2 ? args[2] : "image.png";
            // This is declared outside the try so the finally block can see it. It is still null
            // there if CreateInstanceFromPath threw.
            SystemList systems = null;
            try
            {
                systems = SystemList.CreateInstanceFromPath(folder);
                systems.Refresh();
                // Refresh fills the list from the folder's producer files, so a count of zero
                // means no producer was found.
                if (systems.Count == 0)
                {
                    Console.WriteLine("No producer file (*.cti) found in " + folder);
                    return 1;
                }

                Device camera = null;
                foreach (BGAPI2.System system in systems.Values)
                {
                    Console.WriteLine("System " + system.Id + ": " + system.Model + " " + system.Version + ", " + system.PathName);
                    // Each system stays open after listing because the chosen camera hangs below
                    // it. The finally block closes them.
                    system.Open();
                    system.Interfaces.Refresh(100);
                    foreach (Interface ifc in system.Interfaces.Values)
                    {
                        Console.WriteLine("  Interface " + ifc.Id + ": " + ifc.DisplayName);
                        ifc.Open();
                        ifc.Devices.Refresh(100);
                        foreach (Device device in ifc.Devices.Values)
                        {
                            Console.WriteLine("    Camera " + device.Id + ": " + device.Model + ", serial number " + device.SerialNumber);
                            // The ?? operator keeps the first device seen across all systems and
                            // interfaces, while the loops still print every device.
                            camera = camera ?? device;
                        }
                    }
                }
                if (camera == null)
                {
                    Console.WriteLine("No camera found in " + folder);
                    return 1;
                }

                // The camera must be open before its remote nodes accept writes. Integer features
                // take long values, ExposureTime takes a double and PixelFormat takes an entry
                // name.
                camera.Open();
                NodeMap features = camera.RemoteNodeList;
                features["Width"].Value = 320L;
                features["Height"].Value = 240L;
                features["PixelFormat"].Value = "RGB8";
                features["ExposureTime"].Value = 5000.0;
                Console.WriteLine("Camera " + camera.SerialNumber + " opened: " + features["Width"].Value + "x" + features["Height"].Value + " " + features["PixelFormat"].Value);

                camera.DataStreams.Refresh();
                DataStream stream = camera.DataStreams.Values.First();
                stream.Open();
                // Four buffers are queued so that the stream has memory to fill before the loop
                // starts taking frames.
                for (int i = 0; i < 4; i++)
                {
                    BGAPI2.Buffer buffer = new BGAPI2.Buffer();
                    stream.BufferList.Add(buffer);
                    buffer.QueueBuffer();
                }
                // The stream starts accepting frames before the camera's AcquisitionStart command
                // is executed.
                stream.StartAcquisition();
                features["AcquisitionStart"].Execute();

                BGAPI2.Buffer last = null;
                for (int i = 0; i < images; i++)
                {
                    // The previous frame goes back to the queue only now. The buffer returned last
                    // is therefore never requeued, and its memory still holds that frame when it
                    // is saved below.
                    last?.QueueBuffer();
                    // The wait is 1000 ms. A null result returns 1 with acquisition still running,
                    // and only the systems are closed in finally.
                    last = stream.GetFilledBuffer(1000);
                    if (last == null)
                    {
                        Console.WriteLine("No image within 1000 ms");
                        return 1;
                    }
                    byte[] first = new byte[4];
                    // Copies the first four bytes of the frame memory for printing, which assumes
                    // the frame holds at least four bytes.
                    Marshal.Copy(last.MemPtr, first, 0, first.Length);
                    Console.WriteLine("Image " + last.FrameID + ": " + last.Width + "x" + last.Height + " " + last.PixelFormat
                        + ", " + last.SizeFilled + " bytes, first bytes " + string.Join(" ", first));
                }
                stream.StopAcquisition();
                features["AcquisitionStop"].Execute();

                // With a count of zero or less, the loop never runs and last stays null. No file
                // is written, yet Main still returns 0.
                if (last != null)
                {
                    // The image wraps the buffer's own memory, sized by MemSize rather than
                    // SizeFilled. The buffer must therefore not be requeued before the bitmap is
                    // saved.
                    BGAPI2.Image image = ImageProcessor.Instance.CreateImage((uint)last.Width, (uint)last.Height, last.PixelFormat, last.MemPtr, last.MemSize);
                    // PNG is always used, whatever extension the output name has.
                    // CreateBitmap(true) asks for a colour bitmap.
                    image.CreateBitmap(true).Save(output, ImageFormat.Png);
                    Console.WriteLine("Saved image " + last.FrameID + " (" + image.Width + "x" + image.Height + ") to " + Path.GetFullPath(output));
                    image.Release();
                }
                return 0;
            }
            catch (IException e)
            {
                Console.WriteLine("Error " + e.GetType().Name + ": " + e.GetErrorDescription() + " in " + e.GetFunctionName());
                return 1;
            }
            finally
            {
                // Only systems reported open are closed. The ToList snapshot is taken before any
                // Close call runs.
                if (systems != null)
                    foreach (BGAPI2.System system in systems.Values.Where(s => s.IsOpen).ToList())
                        system.Close();
            }
        }
    }
}
