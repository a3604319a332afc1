/*
 * Wraps a native node-map handle from bgapi2_genicam.dll and offers node lookup by name or index,
 * a node count and a presence check. Each method calls the matching native export with the stored
 * handle and a ref output; a nonzero return code is passed, with the global last error and the
 * calling method's description, to ThrowBGAPI2Exception.start, otherwise the output is returned or
 * wrapped in a new Node. The indexers and Count only forward to these methods.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;

namespace BGAPI2
{
    public class NodeMap
    {
        /// <summary>
        /// Native handle that every call passes to the native functions; it is only set in the
        /// constructor.
        /// </summary>
        private IntPtr mpNodeMap = IntPtr.Zero;

        internal NodeMap(IntPtr pNodeMap)
        {
            mpNodeMap = pNodeMap;
        }

        internal IntPtr getInternalPtr()
        {
            return mpNodeMap;
        }

        internal Node GetNode(string name)
        {
            IntPtr node = IntPtr.Zero;
            int retVal = 0;
            // The name is passed as a StringBuilder so interop marshals it as a native string.
            if ((retVal = BGAPI2_NodeMap_getNode(mpNodeMap, new StringBuilder(name), ref node)) != 0)
            {
                ThrowBGAPI2Exception.start( retVal, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return new Node(node);
        }

        internal Node GetNode(UInt64 index)
        {
            IntPtr node = IntPtr.Zero;
            int retVal = 0;
            // Together with GetNodeCount this allows enumerating the map by position.
            if ((retVal = BGAPI2_NodeMap_getNodeByIndex(mpNodeMap, index, ref node)) != 0)
            {
                ThrowBGAPI2Exception.start( retVal, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return new Node(node);
        }

        internal UInt64 GetNodeCount()
        {
            UInt64 count = 0;
            int retVal = 0;
            if ((retVal = BGAPI2_NodeMap_getNodeCount(mpNodeMap, ref count)) != 0)
            {
                ThrowBGAPI2Exception.start( retVal, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return count;
        }

        public bool GetNodePresent(string name)
        {
            // The ref bool uses default interop marshalling, a 4-byte Win32 BOOL.
            bool nodePresent = false;
            int retVal = 0;
            if ((retVal = BGAPI2_NodeMap_getNodePresent(mpNodeMap, new StringBuilder(name), ref nodePresent)) != 0)
            {
                ThrowBGAPI2Exception.start(retVal, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            }
            return nodePresent;
        }
        /// <summary>
        /// Every read calls into native code, so loops over the indexer should cache Count.
        /// </summary>
        public UInt64 Count
        {
            get { return GetNodeCount(); }
        }
        public Node this[string name]
        {
            get { return GetNode(name); }
        }
        public Node this[UInt64 i]
        {
            get { return GetNode(i); }
        }
        /// <summary>
        /// Each native function returns 0 on success; the wrappers treat any other value as an
        /// error.
        /// </summary>
        [DllImport("bgapi2_genicam.dll", EntryPoint = "BGAPI2_NodeMap_getNode")]
        private static extern Int32 BGAPI2_NodeMap_getNode(IntPtr nodemap, StringBuilder name, ref IntPtr cur);

        [DllImport("bgapi2_genicam.dll", EntryPoint = "BGAPI2_NodeMap_getNodeByIndex")]
        private static extern Int32 BGAPI2_NodeMap_getNodeByIndex(IntPtr nodemap, UInt64 iIndex, ref IntPtr cur);

        [DllImport("bgapi2_genicam.dll", EntryPoint = "BGAPI2_NodeMap_getNodeCount")]
        private static extern Int32 BGAPI2_NodeMap_getNodeCount(IntPtr nodemap, ref UInt64 pCount);

        [DllImport("bgapi2_genicam.dll", EntryPoint = "BGAPI2_NodeMap_getNodePresent")]
        private static extern Int32 BGAPI2_NodeMap_getNodePresent(IntPtr nodemap, StringBuilder name, ref bool bNodePresent);

    }
}
