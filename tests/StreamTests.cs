/*
 * Drives a camera rig through the stream and buffer API and checks what each call leaves behind.
 * Every test builds a disposable Rig, opens a data stream, moves buffers between the announced,
 * input (queued) and output pools, and runs acquisition on both the stream and the camera. Frames
 * are checked for size, pixel format, ordering, pixel contents and flags. Further tests cover
 * frame limits, triggers, underruns, timeouts and cancellation, and which features are locked
 * while the stream is acquiring.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using BGAPI2;
using BGAPI2.Exceptions;
using Xunit;

namespace Bgapi2Tests
{
    public class StreamTests
    {
        [Fact]
        public void StreamsImagesIntoEachKindOfBuffer()
        {
            using (Rig rig = Rig.WithCamera())
            {
                rig.Image(64, 32, "Mono8");
                rig.Device.DataStreams.Refresh();
                DataStream stream = rig.Device.DataStreams["Stream0"];
                stream.Open();
                rig.Device.DataStreams.Refresh();
                // Refreshing the stream list after Open must hand back the same DataStream object,
                // not a new wrapper for the same stream.
                Assert.Same(stream, rig.Device.DataStreams["Stream0"]);
                // The payload is one byte per Mono8 pixel, so 64 × 32 gives 2048 bytes.
                Assert.Equal(64UL * 32, stream.PayloadSize);
                IntPtr external = Marshal.AllocHGlobal(64 * 32);
                BufferList buffers = stream.BufferList;
                // One buffer of each kind is announced: one with library-allocated memory, one
                // carrying a user object, and one over the 2048 bytes allocated above.
                buffers.Add(new BGAPI2.Buffer());
                buffers.Add(new BGAPI2.Buffer("mine"));
                buffers.Add(new BGAPI2.Buffer(external, 64 * 32, IntPtr.Zero));
                // the refused buffer's finalizer must not take the process down
                Assert.Throws<InvalidParameterException>(() => new BGAPI2.Buffer(IntPtr.Zero, 0, IntPtr.Zero));
                // Collecting and waiting makes that finalizer run now, inside this test, so any
                // crash it causes is reported here.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                foreach (BGAPI2.Buffer b in buffers.Values)
                    b.QueueBuffer();
                // All three announced buffers must be queued before acquisition, or frames would
                // have no buffer to land in.
                Assert.Equal(3UL, buffers.AnnouncedCount);
                Assert.Equal(3UL, buffers.QueuedCount);

                stream.StartAcquisition();
                rig.Feature("AcquisitionStart").Execute();
                Assert.True(stream.IsGrabbing);
                // The starting values let the first frame pass: FrameID 0 is greater than −1, but
                // the first timestamp must be above zero.
                ulong lastTime = 0;
                long lastFrame = -1;
                for (int i = 0; i < 6; i++)
                {
                    BGAPI2.Buffer b = stream.GetFilledBuffer(1000);
                    Assert.True((long)b.FrameID > lastFrame);
                    lastFrame = (long)b.FrameID;
                    Assert.Equal(64UL, b.Width);
                    Assert.Equal(32UL, b.Height);
                    Assert.Equal("Mono8", b.PixelFormat);
                    Assert.Equal(64UL * 32, b.SizeFilled);
                    Assert.False(b.IsIncomplete);
                    Assert.True(b.NewData && b.ImagePresent);
                    Assert.True(b.Timestamp > lastTime);
                    lastTime = b.Timestamp;
                    // The test expects each pixel to hold x + y + FrameID, cut to a byte. For x =
                    // 5 and y = 7 the offset is 7 × 64 + 5 = 453, and at FrameID 3 the byte should
                    // be 15.
                    Assert.Equal((byte)(5 + 7 + b.FrameID), Marshal.ReadByte(b.MemPtr, 7 * 64 + 5));
                    // The buffer is requeued at once, so the three buffers keep cycling through
                    // all six frames.
                    b.QueueBuffer();
                }
                Assert.Equal("mine", buffers.Values.ElementAt(1).UserObject);
                Assert.Equal(external, buffers.Values.ElementAt(2).MemPtr);

                stream.StopAcquisition();
                rig.Feature("AcquisitionStop").Execute();
                Assert.False(stream.IsGrabbing);
                // This is a lower bound, because acquisition keeps running on the requeued buffers
                // until stop, so more than six frames may have been delivered.
                Assert.True(buffers.DeliveredCount >= 6);
                // The stream's node map must report the same announced count as the buffer list.
                Assert.Equal(3L, stream.NodeList["StreamAnnouncedBufferCount"].Value);
                Assert.True((long)stream.NodeTree["StreamDeliveredFrameCount"].Value >= 6);
                BGAPI2.Buffer any = buffers.Values.First();
                Assert.Equal((long)any.FrameID, any.NodeList["BufferFrameID"].Value);
                Assert.Equal(any.NodeList.Count, any.NodeTree.Count);
                Assert.Equal(0UL, any.ChunkNodeTree.Count);
                stream.Close();
                // Closing the stream empties its buffer list. The external memory is freed only
                // after this, so no announced buffer still points at it.
                Assert.Equal(0, buffers.Count);
                Marshal.FreeHGlobal(external);
            }
        }

        [Fact]
        public void PixelsFollowFormatAndReverseX()
        {
            using (Rig rig = Rig.WithCamera())
            {
                rig.Image(32, 8, "RGB8");
                rig.Feature("ReverseX").Value = true;
                DataStream stream = rig.OpenStream(1);
                stream.StartAcquisition(1);
                rig.Feature("AcquisitionStart").Execute();
                BGAPI2.Buffer b = stream.GetFilledBuffer(1000);
                // For RGB8 the offset is (y × width + x) × 3. At x = 2 and y = 3 that is (3 × 32 +
                // 2) × 3 = 294.
                int at = (3 * 32 + 2) * 3;
                // With ReverseX set, the first byte should hold the mirrored column, 32 − 1 − 2 =
                // 29. The second byte holds the row, 3, and the third holds the frame ID.
                Assert.Equal(new byte[] { 29, 3, (byte)b.FrameID }, new[] { Marshal.ReadByte(b.MemPtr, at), Marshal.ReadByte(b.MemPtr, at + 1), Marshal.ReadByte(b.MemPtr, at + 2) });
            }
        }

        [Fact]
        public void ABufferSmallerThanThePayloadIsMarkedIncomplete()
        {
            using (Rig rig = Rig.WithCamera())
            {
                rig.Image(64, 32, "Mono8");
                rig.Device.DataStreams.Refresh();
                DataStream stream = rig.Device.DataStreams["Stream0"];
                stream.Open();
                // Only 640 bytes are allocated, 10 rows of 64, against a 2048-byte payload.
                IntPtr small = Marshal.AllocHGlobal(64 * 10);
                BGAPI2.Buffer b = new BGAPI2.Buffer(small, 64 * 10, IntPtr.Zero);
                stream.BufferList.Add(b);
                b.QueueBuffer();
                stream.StartAcquisition(1);
                rig.Feature("AcquisitionStart").Execute();
                Assert.Same(b, stream.GetFilledBuffer(1000));
                // The frame is cut at the buffer's size: the buffer is flagged incomplete, holds
                // 640 bytes and reports a delivered height of 10 rows.
                Assert.True(b.IsIncomplete);
                Assert.Equal(64UL * 10, b.SizeFilled);
                Assert.Equal(10UL, b.DeliveredImageHeight);
                stream.Close();
                Marshal.FreeHGlobal(small);
            }
        }

        [Fact]
        public void StopsAfterTheFramesAskedFor()
        {
            using (Rig rig = Rig.WithCamera())
            {
                DataStream stream = rig.OpenStream(4);
                // Acquisition is limited to two frames even though more buffers are available.
                stream.StartAcquisition(2);
                rig.Feature("AcquisitionStart").Execute();
                Assert.NotNull(stream.GetFilledBuffer(1000));
                Assert.NotNull(stream.GetFilledBuffer(1000));
                // A timeout returns null rather than throwing. After the second frame the stream
                // stops grabbing by itself and leaves the unused buffers queued.
                Assert.Null(stream.GetFilledBuffer(50));
                Assert.False(stream.IsGrabbing);
                Assert.Equal(2UL, stream.BufferList.QueuedCount);
            }
        }

        [Fact]
        public void NoFrameComesBeforeBothStartsNorWithoutATrigger()
        {
            using (Rig rig = Rig.WithCamera())
            {
                DataStream stream = rig.OpenStream(2);
                stream.StartAcquisition();
                // A started stream delivers nothing until the camera's own AcquisitionStart has
                // run.
                Assert.Null(stream.GetFilledBuffer(30));
                rig.Feature("TriggerMode").Value = "On";
                rig.Feature("AcquisitionStart").Execute();
                // With TriggerMode on, starting the camera still gives no frame until a trigger
                // arrives.
                Assert.Null(stream.GetFilledBuffer(30));
                rig.Feature("TriggerSoftware").Execute();
                Assert.NotNull(stream.GetFilledBuffer(1000));
                // One software trigger yields exactly one frame, so no second frame follows and
                // StartedCount is 1.
                Assert.Null(stream.GetFilledBuffer(30));
                Assert.Equal(1UL, stream.BufferList.StartedCount);
            }
        }

        [Fact]
        public void AFrameWithoutAQueuedBufferIsLost()
        {
            using (Rig rig = Rig.WithCamera())
            {
                DataStream stream = rig.OpenStream(0);
                stream.StartAcquisition();
                rig.Feature("AcquisitionStart").Execute();
                // Underruns happen on the camera's timing, so the test polls every 5 ms for up to
                // two seconds instead of waiting a fixed time.
                DateTime end = DateTime.Now.AddSeconds(2);
                while (stream.BufferList.UnderrunCount == 0 && DateTime.Now < end)
                    System.Threading.Thread.Sleep(5);
                Assert.True(stream.BufferList.UnderrunCount > 0);
                Assert.Equal(0UL, stream.BufferList.DeliveredCount);
            }
        }

        [Fact]
        public void FlushAndDiscardMoveBuffersBetweenThePools()
        {
            using (Rig rig = Rig.WithCamera())
            {
                DataStream stream = rig.OpenStream(0);
                BufferList buffers = stream.BufferList;
                for (int i = 0; i < 3; i++)
                    buffers.Add(new BGAPI2.Buffer());
                buffers.Values.First().QueueBuffer();
                Assert.Equal(1UL, buffers.QueuedCount);
                // This moves the two announced but unqueued buffers into the input queue, joining
                // the one already queued.
                buffers.FlushUnqueuedToInputQueue();
                Assert.Equal(3UL, buffers.QueuedCount);
                Assert.True(buffers.Values.All(b => b.IsQueued));

                // All input buffers go straight to the output pool without being filled, so the
                // queued count drops to 0 and three await delivery.
                buffers.FlushInputToOutputQueue();
                Assert.Equal(0UL, buffers.QueuedCount);
                Assert.Equal(3UL, buffers.AwaitDeliveryCount);
                // A zero timeout returns at once with one of the flushed buffers. Its NewData is
                // false because the camera never wrote to it.
                BGAPI2.Buffer got = stream.GetFilledBuffer(0);
                Assert.False(got.NewData);
                Assert.Equal(2UL, buffers.AwaitDeliveryCount);
                // Discarding the output pool drops the two remaining buffers without delivering
                // them.
                buffers.DiscardOutputBuffers();
                Assert.Equal(0UL, buffers.AwaitDeliveryCount);

                buffers.FlushAllToInputQueue();
                Assert.Equal(3UL, buffers.QueuedCount);
                // A queued buffer cannot be revoked. The error text names the queued state.
                ResourceInUseException e = Assert.Throws<ResourceInUseException>(() => buffers.RevokeBuffer(got));
                Assert.Contains("queued", e.GetErrorDescription());
                buffers.DiscardAllBuffers();
                Assert.Equal(0UL, buffers.QueuedCount);
                // After DiscardAllBuffers empties the input queue, the same revoke succeeds and
                // two buffers remain announced.
                buffers.RevokeBuffer(got);
                Assert.Equal(2, buffers.Count);
                buffers.RemoveAll();
                Assert.Equal(0UL, buffers.AnnouncedCount);
            }
        }

        [Fact]
        public void WaitingForABufferTimesOutOrIsCancelled()
        {
            using (Rig rig = Rig.WithCamera())
            {
                DataStream stream = rig.OpenStream(1);
                Assert.Null(stream.GetFilledBuffer(20));
                // The long wait runs on another thread so this thread can cancel it.
                Task<BGAPI2.Buffer> wait = Task.Run(() => stream.GetFilledBuffer(10000));
                // The pause lets the worker enter GetFilledBuffer before the cancel, so the cancel
                // interrupts a wait already in progress.
                System.Threading.Thread.Sleep(100);
                stream.CancelGetFilledBuffer();
                // Task.Wait rethrows the worker's exception wrapped in an AggregateException. The
                // inner AbortException shows the wait was cancelled rather than timed out.
                AggregateException e = Assert.Throws<AggregateException>(() => wait.Wait(5000));
                Assert.IsType<AbortException>(e.InnerException);
            }
        }

        [Fact]
        public void TheImageFeaturesAreLockedWhileAcquiring()
        {
            using (Rig rig = Rig.WithCamera())
            {
                DataStream stream = rig.OpenStream(2);
                Node width = rig.Feature("Width");
                long before = (long)width.Value;
                stream.StartAcquisition();
                Assert.True(width.IsLocked);
                // Writing Width one increment above its current value is refused while the stream
                // is started, even before the camera starts.
                Assert.Throws<AccessDeniedException>(() => width.Value = before + (long)width.Inc);
                Assert.Throws<ResourceInUseException>(() => stream.StartAcquisition());
                // Aborting the acquisition unlocks the image features again. Starting a second
                // time while already started is refused.
                stream.AbortAcquisition();
                Assert.False(width.IsLocked);

                stream.StartAcquisition();
                rig.Feature("AcquisitionStart").Execute();
                Assert.NotNull(stream.GetFilledBuffer(1000));
                // Closing the device also closes its open data stream.
                rig.Device.Close();
                Assert.False(stream.IsOpen);
                Assert.False(rig.Device.IsOpen);
            }
        }
    }
}
