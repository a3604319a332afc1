/*
 * Keeps the managed side of a data stream's buffer pool: a dictionary of Buffer objects keyed by
 * Id, plus native calls that move, discard, revoke and count buffers on the stream that
 * mpDataStream points to. Add announces a buffer natively before storing it, and RevokeBuffer
 * revokes it natively before removing it, so within this class the dictionary changes only through
 * those two methods. Every native call passes mpDataStream's internal pointer, so that field must
 * be set before anything beyond Count, Keys, Values, find or enumeration is used. A non-success
 * status becomes a typed exception that carries the library's last error text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BGAPI2
{
    /// <summary>
    /// Enumeration goes through BufferListEnumeration, which is handed the live dictionary; no copy
    /// is made here.
    /// </summary>
    public class BufferList : IEnumerable
    {
        /// <summary>
        /// Keyed by Buffer.Id as read after announcing; in this class only Add inserts entries and
        /// only RevokeBuffer removes them.
        /// </summary>
        private Dictionary<string, Buffer> mBufferList = new Dictionary<string, Buffer>();
        /// <summary>
        /// Parent stream, assigned from outside this class; its internal pointer is the handle for
        /// every native stream call here, and Add copies this reference onto each buffer.
        /// </summary>
        internal DataStream mpDataStream;

        /// <summary>
        /// Each native function returns an int status where 0 (Result.SUCCESS) means success; the
        /// counter functions write their value through the ref argument.
        /// </summary>
        [DllImport("bgapi2_genicam.dll", EntryPoint="BGAPI2_DataStream_GetNumDelivered")]
        private static extern int BGAPI2_DataStream_GetNumDelivered(IntPtr pSream, ref ulong pNumDelivered);
        [DllImport("bgapi2_genicam.dll", EntryPoint="BGAPI2_DataStream_GetNumUnderrun")]
        private static extern int BGAPI2_DataStream_GetNumUnderrun(IntPtr pSream, ref ulong pNumUnderrun);
        [DllImport("bgapi2_genicam.dll", EntryPoint="BGAPI2_DataStream_GetNumAnnounced")]
        private static extern int BGAPI2_DataStream_GetNumAnnounced(IntPtr pSream, ref ulong pNumAnnounced);
        [DllImport("bgapi2_genicam.dll", EntryPoint="BGAPI2_DataStream_GetNumQueued")]
        private static extern int BGAPI2_DataStream_GetNumQueued(IntPtr pSream, ref ulong pNumQueued);
        [DllImport("bgapi2_genicam.dll", EntryPoint="BGAPI2_DataStream_GetNumAwaitDelivery")]
        private static extern int BGAPI2_DataStream_GetNumAwaitDelivery(IntPtr pSream, ref ulong pNumAwaitDelivery);
        [DllImport("bgapi2_genicam.dll", EntryPoint="BGAPI2_DataStream_GetNumStarted")]
        private static extern int BGAPI2_DataStream_GetNumStarted(IntPtr pSream, ref ulong pNumStarted);
        [DllImport("bgapi2_genicam.dll", EntryPoint="BGAPI2_DataStream_FlushInputToOutputQueue")]
        private static extern int BGAPI2_DataStream_FlushInputToOutputQueue(IntPtr pStream);
        [DllImport("bgapi2_genicam.dll", EntryPoint="BGAPI2_DataStream_FlushAllToInputQueue")]
        private static extern int BGAPI2_DataStream_FlushAllToInputQueue(IntPtr pStream);
        [DllImport("bgapi2_genicam.dll", EntryPoint="BGAPI2_DataStream_FlushUnqueuedToInputQueue")]
        private static extern int BGAPI2_DataStream_FlushUnqueuedToInputQueue(IntPtr pStream);
        [DllImport("bgapi2_genicam.dll", EntryPoint="BGAPI2_DataStream_DiscardOutputBuffers")]
        private static extern int BGAPI2_DataStream_DiscardOutputBuffers(IntPtr pStream);
        [DllImport("bgapi2_genicam.dll", EntryPoint="BGAPI2_DataStream_DiscardAllBuffers")]
        private static extern int BGAPI2_DataStream_DiscardAllBuffers(IntPtr pStream);
        [DllImport("bgapi2_genicam.dll", EntryPoint="BGAPI2_DataStream_RevokeBuffer")]
        private static extern int BGAPI2_DataStream_RevokeBuffer(IntPtr pSream, IntPtr phBuffer, ref IntPtr ppPrivate);

        /// <summary>
        /// Forwards to the typed GetEnumerator, so foreach over a BufferList uses
        /// BufferListEnumeration.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        internal BufferListEnumeration GetEnumerator()
        {
            return new BufferListEnumeration(this.mBufferList);
        }

        /// <summary>
        /// Counts managed entries only; unlike AnnouncedCount it makes no native call.
        /// </summary>
        public int Count
        {
            get
            {
                return this.mBufferList.Count;
            }
        }

        /// <summary>
        /// Keys and Values are live dictionary views, so they change as Add and RevokeBuffer run,
        /// and enumerating one across those calls throws InvalidOperationException.
        /// </summary>
        public Dictionary<string, Buffer>.KeyCollection Keys
        {
            get
            {
                return this.mBufferList.Keys;
            }
        }

        public Dictionary<string, Buffer>.ValueCollection Values
        {
            get
            {
                return this.mBufferList.Values;
            }
        }

        /// <summary>
        /// A missing id returns a default pair whose Key and Value are both null, so callers test
        /// Value; a null id makes TryGetValue throw ArgumentNullException, which is turned into the
        /// library's InvalidParameterException.
        /// </summary>
        public KeyValuePair<string, Buffer> find(string id)
        {
            KeyValuePair<string, Buffer> kvp = new KeyValuePair<string, Buffer>();

            try
            {
                Buffer buffer = null;
                if (this.mBufferList.TryGetValue(id, out buffer)) 
                {
                    kvp = new KeyValuePair<string, Buffer>(id, buffer);
                }
            }
            catch (ArgumentNullException)
            {
                // Exception auszuloesen
                ThrowBGAPI2Exception.start(Result.INVALID_PARAMETER, "Null value was passed", "BufferList.find");
            }

            return kvp;
        }

        /// <summary>
        /// The flush and discard methods each forward one native stream operation and leave the
        /// dictionary untouched; a failure throws the exception mapped from the returned status.
        /// </summary>
        public void FlushInputToOutputQueue()
        {
		    int nRet = 0;
            if ((nRet = BGAPI2_DataStream_FlushInputToOutputQueue(mpDataStream.getInternalPtr())) != Result.SUCCESS)
			{
				ThrowBGAPI2Exception.start(nRet, Global.getInstance().GetLastError(),global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}
        }

        public void FlushAllToInputQueue()
        {
			int nRet = 0;
			if ((nRet = BGAPI2_DataStream_FlushAllToInputQueue(mpDataStream.getInternalPtr())) != Result.SUCCESS)
			{
				ThrowBGAPI2Exception.start(nRet, Global.getInstance().GetLastError(),global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}
        }
        
        public void FlushUnqueuedToInputQueue()
        {
            int nRet = 0;
            if ((nRet = BGAPI2_DataStream_FlushUnqueuedToInputQueue(mpDataStream.getInternalPtr())) != Result.SUCCESS)
			{
				ThrowBGAPI2Exception.start(nRet, Global.getInstance().GetLastError(),global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
			}
        }

        public void DiscardOutputBuffers()
        {
            int nRet = 0;
            if ((nRet = BGAPI2_DataStream_DiscardOutputBuffers(mpDataStream.getInternalPtr())) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(nRet, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
        }

        public void DiscardAllBuffers()
        {
            int nRet = 0;
            if ((nRet = BGAPI2_DataStream_DiscardAllBuffers(mpDataStream.getInternalPtr())) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(nRet, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
        }

        /// <summary>
        /// A fresh enumerator is taken on each pass because RevokeBuffer removes an entry, which
        /// would invalidate an enumerator kept across passes. The loop ends as Count reaches 0, or
        /// by exception on a failed revoke, with the remaining buffers still listed.
        /// </summary>
        public void RemoveAll()
        {
            while (this.mBufferList.Count > 0)
            {
                Dictionary<string, Buffer>.Enumerator itr = this.mBufferList.GetEnumerator();
                if (itr.MoveNext())
                {
                    this.RevokeBuffer(itr.Current.Value);
                }
            }
        }

        /// <summary>
        /// Revokes natively first and removes the managed entry only after success, so a failed
        /// revoke leaves the buffer listed; a null buffer is sent as a zero pointer. Returns the
        /// buffer's UserObject to the caller.
        /// </summary>
        public object RevokeBuffer(Buffer buffer)
        {
            IntPtr phUserData = new IntPtr(0);
            int nRet = 0;
            IntPtr buffer_ptr = new IntPtr(0);
            if (buffer != null)
            {
                buffer_ptr = buffer.getInternalPtr();
            }
            if ((nRet = BGAPI2_DataStream_RevokeBuffer(this.mpDataStream.getInternalPtr(), buffer_ptr, ref phUserData)) != Result.SUCCESS)
            {
                ThrowBGAPI2Exception.start(nRet, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            // Buffer aus Liste entfernen
            string key = buffer.Id;
            if (this.mBufferList.ContainsKey(key))
            {
                this.mBufferList.Remove(key);
            }

            return buffer.UserObject;
        }

        /// <summary>
        /// The stream reference is copied onto the buffer before AnnounceBuffer runs, and the key
        /// is read from buffer.Id only after announcing. A duplicate Id makes Dictionary.Add throw
        /// ArgumentException after the announce has already happened.
        /// </summary>
        public void Add(Buffer buffer)
        {
            // set parent datastream
            buffer.mpDataStream = this.mpDataStream;

            // announce buffer
            buffer.AnnounceBuffer("");
            this.mBufferList.Add(buffer.Id, buffer);
        }

        /// <summary>
        /// Same as Add(Buffer) but passes id to AnnounceBuffer; the dictionary key is still
        /// buffer.Id as it stands after the announce.
        /// </summary>
        public void Add(string id, Buffer buffer)
        {
            // set parent datastream
            buffer.mpDataStream = mpDataStream;

            // announce buffer
            buffer.AnnounceBuffer(id);

            this.mBufferList.Add(buffer.Id, buffer);
        }

        /// <summary>
        /// The count properties cache nothing, so each read makes a fresh native query through the
        /// matching GetNum helper.
        /// </summary>
        public UInt64 DeliveredCount
        {
            get
            {
                return this.GetNumDelivered();
            }
        }

        public UInt64 UnderrunCount
        {
            get
            {
                return this.GetNumUnderrun();
            }
        }

        public UInt64 AnnouncedCount
        {
            get
            {
                return this.GetNumAnnounced();
            }
        }

        public UInt64 QueuedCount
        {
            get
            {
                return this.GetNumQueued();
            }
        }

        public UInt64 AwaitDeliveryCount
        {
            get
            {
                return this.GetNumAwaitDelivery();
            }
        }

        public UInt64 StartedCount
        {
            get
            {
                return this.GetNumStarted();
            }
        }


        /// <summary>
        /// The counter helpers share one pattern: num starts at 0, the native call fills it through
        /// ref, and any nonzero status (0 equals Result.SUCCESS) throws before num is returned.
        /// </summary>
        internal UInt64 GetNumDelivered()
        {
            UInt64 num = 0;
            int nRet = 0;
            if ((nRet = BGAPI2_DataStream_GetNumDelivered(this.mpDataStream.getInternalPtr(), ref num)) != 0)
            {
                ThrowBGAPI2Exception.start(nRet, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
            return num;
        }

        internal UInt64 GetNumUnderrun()
        {
            UInt64 num = 0;
            int nRet = 0;
            if ((nRet = BGAPI2_DataStream_GetNumUnderrun(this.mpDataStream.getInternalPtr(), ref num)) != 0)
            {
                ThrowBGAPI2Exception.start(nRet, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
            return num;
        }

        internal UInt64 GetNumAnnounced()
        {
            UInt64 num = 0;
            int nRet = 0;
            if ((nRet = BGAPI2_DataStream_GetNumAnnounced(this.mpDataStream.getInternalPtr(), ref num)) != 0)
            {
                ThrowBGAPI2Exception.start(nRet, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
            return num;
        }

        internal UInt64 GetNumQueued()
        {
            UInt64 num = 0;
            int nRet = 0;
            if ((nRet = BGAPI2_DataStream_GetNumQueued(this.mpDataStream.getInternalPtr(), ref num)) != 0)
            {
                ThrowBGAPI2Exception.start(nRet, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
            return num;
        }

        internal UInt64 GetNumAwaitDelivery()
        {
            UInt64 num = 0;
            int nRet = 0;
            if ((nRet = BGAPI2_DataStream_GetNumAwaitDelivery(this.mpDataStream.getInternalPtr(), ref num)) != 0)
            {
                ThrowBGAPI2Exception.start(nRet, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
            return num;
        }

        internal UInt64 GetNumStarted()
        {
            UInt64 num = 0;
            int nRet = 0;
            if ((nRet = BGAPI2_DataStream_GetNumStarted(this.mpDataStream.getInternalPtr(), ref num)) != 0)
            {
                ThrowBGAPI2Exception.start(nRet, Global.getInstance().GetLastError(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
            return num;
        }
    }
}
