/*
 * Covers three event sources in polling and handler modes: new-buffer events of a stream,
 * plug-and-play events of an interface, and device events of a camera. Plug-and-play events are
 * raised when the producer file's camera lines change, and device events are raised for each
 * delivered frame. Handlers run on other threads, so their results pass through
 * BlockingCollections read with timeouts. Blocked polls are released by the Cancel calls, which
 * end them with AbortException. The last test checks the id range and open-state rules for custom
 * events.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BGAPI2;
using BGAPI2.Events;
using BGAPI2.Exceptions;
using Xunit;

namespace Bgapi2Tests
{
    public class EventTests
    {
        [Fact]
        public void AHandlerReceivesEachNewBuffer()
        {
            using (Rig rig = Rig.WithCamera())
            {
                // Only two buffers are queued but three frames are requested. The third frame can
                // arrive only because the handler requeues each buffer it receives.
                DataStream stream = rig.OpenStream(2);
                BlockingCollection<ulong> frames = new BlockingCollection<ulong>(), seen = new BlockingCollection<ulong>();
                // A delegate registered through RegisterNewBufferEventHandler and a NewBufferEvent
                // subscriber are both attached. The loop checks that each gets the same frame ids
                // in the same order.
                stream.RegisterNewBufferEventHandler((sender, e) => seen.Add(e.BufferObj.FrameID));
                stream.NewBufferEvent += (sender, e) =>
                {
                    frames.Add(e.BufferObj.FrameID);
                    e.BufferObj.QueueBuffer();
                };
                // Handlers fire only once the mode is EVENT_HANDLER, and isWorking then reports
                // true.
                stream.RegisterNewBufferEvent(EventMode.EVENT_HANDLER);
                Assert.True(stream.isWorking());
                stream.StartAcquisition(3);
                rig.Feature("AcquisitionStart").Execute();
                for (int i = 0; i < 3; i++)
                {
                    Assert.True(frames.TryTake(out ulong frame, 2000));
                    Assert.True(seen.TryTake(out ulong same, 2000));
                    Assert.Equal(frame, same);
                }

                // Switching the mode to UNREGISTERED stops delivery, makes isWorking false and
                // records the mode.
                stream.RegisterNewBufferEvent(EventMode.UNREGISTERED);
                Assert.False(stream.isWorking());
                Assert.Equal(EventMode.UNREGISTERED, stream.EventMode);

            }
        }

        [Fact]
        public void PnPEventsTellOfCamerasAddedAndRemoved()
        {
            using (Rig rig = Rig.WithInterface("SN1"))
            {
                Interface ifc = rig.Interface;
                // In POLLING mode, GetPnPEvent waits up to its timeout and returns false when
                // nothing happened. On success it fills the event passed by ref.
                ifc.RegisterPnPEvent(EventMode.POLLING);
                PnPEvent pnp = new PnPEvent();
                Assert.False(ifc.GetPnPEvent(ref pnp, 30));

                // Appending "SN2 NewCam" produces a DEVICEADDED event whose ID is "DEV_" followed
                // by the serial.
                File.AppendAllLines(rig.System.PathName, new[] { "SN2 NewCam" });
                Assert.True(ifc.GetPnPEvent(ref pnp, 2000));
                Assert.Equal("SN2", pnp.SerialNumber);
                Assert.Equal(PnPType.DEVICEADDED, pnp.PnPType);
                Assert.Equal("DEV_SN2", pnp.ID);

                // Rewriting the file with only SN1 produces a DEVICEREMOVED event for SN2.
                File.WriteAllLines(rig.System.PathName, new[] { "SN1" });
                Assert.True(ifc.GetPnPEvent(ref pnp, 2000));
                Assert.Equal(PnPType.DEVICEREMOVED, pnp.PnPType);
                Assert.Equal("SN2", pnp.SerialNumber);

                // The 100 ms sleep lets the background poll start waiting before the cancel. The
                // cancel makes it throw AbortException, which the task wraps in an
                // AggregateException.
                Task<bool> wait = Task.Run(() => ifc.GetPnPEvent(ref pnp, 10000));
                Thread.Sleep(100);
                ifc.CancelGetPnPEvent();
                Assert.IsType<AbortException>(Assert.Throws<AggregateException>(() => wait.Wait(5000)).InnerException);
                // After unregistering, polling throws NotInitializedException even with a zero
                // timeout.
                ifc.UnregisterPnPEvent();
                Assert.Throws<NotInitializedException>(() => ifc.GetPnPEvent(ref pnp, 0));

                BlockingCollection<PnPEventArgs> seen = new BlockingCollection<PnPEventArgs>();
                ifc.RegisterPnPEventHandler((sender, e) => seen.Add(e));
                // The handler is registered before the mode switches to EVENT_HANDLER.
                ifc.RegisterPnPEvent(EventMode.EVENT_HANDLER);
                File.AppendAllLines(rig.System.PathName, new[] { "SN3" });
                Assert.True(seen.TryTake(out PnPEventArgs added, 2000));
                Assert.Equal("SN3", added.SerialNumber);
                Assert.Equal(PnPType.DEVICEADDED, added.PnPType);
                ifc.RegisterPnPEvent(EventMode.UNREGISTERED);
                Assert.False(ifc.isWorking());
                Assert.Equal(EventMode.UNREGISTERED, ifc.EventMode);
            }
        }

        [Fact]
        public void EachDeliveredFrameGivesADeviceEvent()
        {
            using (Rig rig = Rig.WithCamera())
            {
                Device device = rig.Device;
                device.RegisterDeviceEvent(EventMode.POLLING);
                DeviceEvent ev = new DeviceEvent();
                // No device event exists before a frame is delivered.
                Assert.False(device.GetDeviceEvent(ref ev, 20));
                DataStream stream = rig.OpenStream(2);
                stream.StartAcquisition(1);
                rig.Feature("AcquisitionStart").Execute();
                BGAPI2.Buffer frame = stream.GetFilledBuffer(1000);
                // Each frame raises one ExposureEnd event carrying the frame buffer's timestamp.
                // The next poll finds nothing, which shows there is only one event per frame.
                Assert.True(device.GetDeviceEvent(ref ev, 1000));
                Assert.Equal("ExposureEnd", ev.Name);
                Assert.NotEmpty(ev.ID);
                Assert.Equal(frame.Timestamp, ev.Timestamp);
                Assert.False(device.GetDeviceEvent(ref ev, 20));

                Task<bool> wait = Task.Run(() => device.GetDeviceEvent(ref ev, 10000));
                Thread.Sleep(100);
                device.CancelGetDeviceEvent();
                Assert.IsType<AbortException>(Assert.Throws<AggregateException>(() => wait.Wait(5000)).InnerException);
                device.UnregisterDeviceEvent();

                BlockingCollection<DeviceEventArgs> seen = new BlockingCollection<DeviceEventArgs>();
                device.RegisterDeviceEventHandler((sender, e) => seen.Add(e));
                device.RegisterDeviceEvent(EventMode.EVENT_HANDLER);
                Assert.True(device.isWorking());
                // The first frame's buffer goes back to the queue. The second one-frame
                // acquisition then delivers without AcquisitionStart being executed again.
                frame.QueueBuffer();
                stream.StartAcquisition(1);
                BGAPI2.Buffer second = stream.GetFilledBuffer(1000);
                Assert.True(seen.TryTake(out DeviceEventArgs args, 2000));
                Assert.Equal("ExposureEnd", args.Name);
                Assert.Equal(second.Timestamp, args.Timestamp);
                device.RegisterDeviceEvent(EventMode.UNREGISTERED);
                Assert.False(device.isWorking());
            }
        }

        [Fact]
        public void CustomEventsNeedAnOpenModuleAndAnIdFrom1000()
        {
            using (Rig rig = Rig.WithCamera())
            {
                Device device = rig.Device;
                // Ids of 1000 and above register (1000 and 4711), while 999 is refused.
                // Unregistering id 5 is refused for its range, not for never having been
                // registered.
                device.RegisterCustomEvent(1000);
                device.RegisterCustomEvent(4711);
                device.UnregisterCustomEvent(4711);
                Assert.Throws<InvalidParameterException>(() => device.RegisterCustomEvent(999));
                Assert.Throws<InvalidParameterException>(() => device.UnregisterCustomEvent(5));
                // Once the device is closed, registration throws NotInitializedException. A cast
                // mode of 3 still throws InvalidParameterException, so the mode is checked before
                // the open state.
                device.Close();
                Assert.Throws<NotInitializedException>(() => device.RegisterCustomEvent(1000));
                Assert.Throws<NotInitializedException>(() => device.RegisterDeviceEvent(EventMode.POLLING));
                Assert.Throws<InvalidParameterException>(() => device.RegisterDeviceEvent((EventMode)3));
            }
        }
    }
}
