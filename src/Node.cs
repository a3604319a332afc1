using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Reflection;


namespace BGAPI2
{
    /// <summary>
    /// The Node class can move between Node types, get the properties, and get/set the value of a node.
    /// </summary>
    public class Node
    {

        #region imported DLL functions

        // Blue Node functions
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getInterface(IntPtr node, global::System.Text.StringBuilder pInterface, ref UInt64 piStringLength);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getExtension(IntPtr node, global::System.Text.StringBuilder pExtension, ref UInt64 piStringLength);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getToolTip(IntPtr node, global::System.Text.StringBuilder pToolTip, ref UInt64 piStringLength);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getDescription(IntPtr node, global::System.Text.StringBuilder pDescription, ref UInt64 piStringLength);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getName(IntPtr node, global::System.Text.StringBuilder pName, ref UInt64 piStringLength);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getDisplayname(IntPtr node, global::System.Text.StringBuilder pDisplayname, ref UInt64 piStringLength);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getVisibility(IntPtr node, global::System.Text.StringBuilder pVisibility, ref UInt64 piStringLength);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getEventID(IntPtr node, ref Int64 pEventId);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getImplemented(IntPtr node, ref bool pImplemented);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getAvailable(IntPtr node, ref bool pAvailable);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getLocked(IntPtr node, ref bool pLocked);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getImposedAccessMode(IntPtr node, global::System.Text.StringBuilder pImposedAccessMode, ref UInt64 piStringLength);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getCurrentAccessMode(IntPtr node, global::System.Text.StringBuilder pCurrentAccessMode, ref UInt64 piStringLength);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getAlias(IntPtr node, global::System.Text.StringBuilder pAlias, ref UInt64 piStringLength);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getRepresentation(IntPtr node, global::System.Text.StringBuilder pRepresentation, ref UInt64 piStringLength);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_hasUnit(IntPtr node, ref bool pHasUnit);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getUnit(IntPtr node, global::System.Text.StringBuilder pUnit, ref UInt64 piStringLength);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getEnumNodeMap(IntPtr node, ref IntPtr myEnumNodeMap);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_execute(IntPtr node);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_isDone(IntPtr node, ref bool pDone);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getNodeMap(IntPtr node, ref IntPtr pNodemap);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getNodeMapFlat(IntPtr node, ref IntPtr pNodemap);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_isSelector(IntPtr node, ref bool pIsSelector);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getSelectedFeatures(IntPtr node, ref IntPtr pSelectedFeatures);
        [DllImport("bgapi2_genicam.dll")]
        static extern int BGAPI2_Node_hasInc(IntPtr node, ref bool pHasInc);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getInt(IntPtr node, ref Int64 pValue);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_setInt(IntPtr node, Int64 value);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getDouble(IntPtr node, ref double pValue);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_setDouble(IntPtr node, double value);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getString(IntPtr node, global::System.Text.StringBuilder pValue, ref UInt64 piStringLength);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_setString(IntPtr node, global::System.Text.StringBuilder value);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getBool(IntPtr node, ref bool pValue);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_setBool(IntPtr node, bool value);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getValue(IntPtr node, global::System.Text.StringBuilder pValue, ref UInt64 piStringLength);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_setValue(IntPtr node, global::System.Text.StringBuilder Value);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getIntMin(IntPtr node, ref Int64 pMin);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getDoubleMin(IntPtr node, ref double pMin);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getIntMax(IntPtr node, ref Int64 pMax);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getDoubleMax(IntPtr node, ref double pMax);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getIntInc(IntPtr node, ref Int64 pInc);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getDoubleInc(IntPtr node, ref double pInc);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getDoublePrecision(IntPtr node, ref Int64 pPrec);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getMaxStringLength(IntPtr node, ref Int64 pMaxStringLen);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getLength(IntPtr node, ref Int64 pLength);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_getAddress(IntPtr node, ref Int64 pAddress);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_get(IntPtr node, IntPtr pUserObj, UInt64 iLength);
        [DllImport("bgapi2_genicam.dll")]
		static extern int BGAPI2_Node_set(IntPtr node, IntPtr pUserObj, UInt64 iLength);

        #endregion


        #region methods and variables

        NodeMap mNodeTree;
        NodeMap mNodeList;
        NodeMap mEnumNodeList;
        NodeMap mSelectedNodeList;

        IntPtr mpNode = new IntPtr(0);

        #region methods

        /// <summary>
        /// Excutes Command node. 
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        public void Execute()
        {
            int status = 0;
            // Every native call in this class returns a status code where Result.SUCCESS
            // means success; any other code becomes an exception carrying the library's last error
            // text and this method's signature.
            if ((status = BGAPI2_Node_execute(mpNode)) != Result.SUCCESS)
                ThrowBGAPI2Exception.start(status, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
        }

        /// <summary>
        /// Read m_Nodemap from camera
        /// </summary>
        /// <param name="arrayBytes">byte array for custom node</param>
        /// <param name="uiLength">Length of buffer to be get.</param>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        public void get(ref byte[] arrayBytes, UInt64 uiLength)
        {
            // The unmanaged buffer is sized from uiLength rather than from arrayBytes, so the
            // caller must pass an arrayBytes at least uiLength long, or the copy below throws
            // after the native read has already succeeded. A uiLength above Int32.MaxValue wraps
            // negative in the cast.
            IntPtr udata = Marshal.AllocHGlobal((Int32)uiLength);

            int err = BGAPI2_Node_get(mpNode, udata, uiLength);
            try
            {
                if (err == 0)
                {
                    // Bytes are copied back only on success, so after a failed read arrayBytes keeps
                    // whatever it held before.
                    Marshal.Copy(udata, arrayBytes, 0, (Int32)uiLength);
                }
            }
            finally
            {
                // The buffer is freed before the status is checked, and also when Marshal.Copy
                // throws, so neither leaks it.
                Marshal.FreeHGlobal(udata);
            }
            if (err != 0)
                ThrowBGAPI2Exception.start(err, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
        }

        /// <summary>
        /// Write m_Nodemap to camera
        /// </summary>
        /// <param name="arrayBytes">byte array for custom node</param>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        public void set(byte[] arrayBytes)
        {
            // The whole array is written, so the register write length is always
            // arrayBytes.Length. A null array throws before any unmanaged memory is allocated.
            IntPtr udata = Marshal.AllocHGlobal(arrayBytes.Length);
            Marshal.Copy(arrayBytes, 0, udata, arrayBytes.Length);

            int err = BGAPI2_Node_set(mpNode, udata, (UInt64)arrayBytes.Length);

            // The free comes before the status check for the same reason as in get: the exception
            // must not leak the unmanaged copy.
            Marshal.FreeHGlobal(udata);

            if (err != 0)
                ThrowBGAPI2Exception.start(err, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
        }

        #endregion

        #region properties

        /// <summary>
        /// Retrieve the treenode of Transport Layer
        /// </summary>
        public NodeMap NodeTree
        {
            get
            {
                // The NodeMap is fetched from the native side once and then cached for the life of
                // this Node. Later calls never refresh it, and a failed first fetch throws and
                // leaves the field null, so the next access retries.
                if (mNodeTree == null)
                {
                    mNodeTree = this.GetNodeTree();
                }
                return mNodeTree;
            }
        }

        /// <summary>
        /// Get the Nodelist Tree node.
        /// </summary>
        public NodeMap NodeList
        {
            get
            {
                // The cache works the same way as NodeTree, but the map comes from the flat
                // variant of the native call.
                if (mNodeList == null)
                {
                    mNodeList = this.GetNodeList();
                }
                return mNodeList;
            }
        }

        /// <summary>
        /// Get the Interface string.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>Interface string.</returns>
        public string Interface
        {
            get
            {
                // Native strings are read in two passes. The first call, with a null buffer, only
                // reports the required length into iStringLength, and the second fills a
                // StringBuilder of that capacity. A failure of either throws, so Value, Min, Max
                // and Inc report the real error rather than an invalid interface.
                UInt64 iStringLength = 0;
                int status;
                // Passing null as the buffer is the length query. Reversing the two calls or
                // skipping this one would leave the builder with capacity 0.
                if ((status = BGAPI2_Node_getInterface(mpNode, null, ref iStringLength)) != Result.SUCCESS)
                    ThrowBGAPI2Exception.start(status, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
                global::System.Text.StringBuilder sb = new global::System.Text.StringBuilder((int)iStringLength);
                if ((status = BGAPI2_Node_getInterface(mpNode, sb, ref iStringLength)) != Result.SUCCESS)
                    ThrowBGAPI2Exception.start(status, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
                return sb.ToString();
            }
        }

        /// <summary>
        /// Get the Extension string.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>Extension string.</returns>
        public string Extension
        {
            get
            {
                UInt64 iStringLength = 0;
                BGAPI2_Node_getExtension(mpNode, null, ref iStringLength);
                global::System.Text.StringBuilder sb = new global::System.Text.StringBuilder((int)iStringLength);
                BGAPI2_Node_getExtension(mpNode, sb, ref iStringLength);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Get the ToolTip text.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>ToolTip text.</returns>
        public string ToolTip
        {
            get
            {
                UInt64 iStringLength = 0;
                BGAPI2_Node_getToolTip(mpNode, null, ref iStringLength);
                global::System.Text.StringBuilder sb = new global::System.Text.StringBuilder((int)iStringLength);
                BGAPI2_Node_getToolTip(mpNode, sb, ref iStringLength);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Get the description string.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>Description string.</returns>
        public string Description
        {
            get
            {
                UInt64 iStringLength = 0;
                BGAPI2_Node_getDescription(mpNode, null, ref iStringLength);
                global::System.Text.StringBuilder sb = new global::System.Text.StringBuilder((int)iStringLength);
                BGAPI2_Node_getDescription(mpNode, sb, ref iStringLength);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Get the Name property.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>node name string.</returns>
        public string Name
        {
            get
            {
                UInt64 iStringLength = 0;
                BGAPI2_Node_getName(mpNode, null, ref iStringLength);
                global::System.Text.StringBuilder sb = new global::System.Text.StringBuilder((int)iStringLength);
                BGAPI2_Node_getName(mpNode, sb, ref iStringLength);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Get the Displayname string.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>Displayname string.</returns>
        public string Displayname
        {
            get
            {
                UInt64 iStringLength = 0;
                BGAPI2_Node_getDisplayname(mpNode, null, ref iStringLength);
                global::System.Text.StringBuilder sb = new global::System.Text.StringBuilder((int)iStringLength);
                BGAPI2_Node_getDisplayname(mpNode, sb, ref iStringLength);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Get the Visibility string.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>Visibility string.</returns>
        public string Visibility
        {
            get
            {
                UInt64 iStringLength = 0;
                BGAPI2_Node_getVisibility(mpNode, null, ref iStringLength);
                global::System.Text.StringBuilder sb = new global::System.Text.StringBuilder((int)iStringLength);
                BGAPI2_Node_getVisibility(mpNode, sb, ref iStringLength);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Get the Event id of the node.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>Event id.</returns>
        public global::System.Int64 EventID
        {
            get
            {
                Int64 nEventId = 0;
                // The status is ignored, so a failed read returns 0 rather than throwing.
                BGAPI2_Node_getEventID(mpNode, ref nEventId);
                return nEventId;
            }
        }

        /// <summary>
        /// Get IsImplemented.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>Implementation status of the node.</returns>
        public bool IsImplemented
        {
            get
            {
                bool impl = false;
                // The status is ignored, so a failed query reports false, which looks the same as
                // "not implemented".
                BGAPI2_Node_getImplemented(mpNode, ref impl);
                return impl;
            }
        }

        /// <summary>
        /// Get IsAvailable.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>Availability of the Node.</returns>
        public bool IsAvailable
        {
            get
            {
                bool a = false;
                // A failed query is reported as false (not available) because the status is
                // ignored.
                BGAPI2_Node_getAvailable(mpNode, ref a);
                return a;
            }
        }

        /// <summary>
        ///  Get IsLocked.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>Locked state of the node.</returns>
        public bool IsLocked
        {
            get
            {
                bool l = false;
                // A failed query is reported as false (not locked) because the status is ignored.
                BGAPI2_Node_getLocked(mpNode, ref l);
                return l;
            }
        }

        /// <summary>
        /// Get the ImposedAccessMode string.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>ImposedAccessMode string.</returns>
        public string ImposedAccessMode
        {
            get
            {
                UInt64 iStringLength = 0;
                BGAPI2_Node_getImposedAccessMode(mpNode, null, ref iStringLength);
                global::System.Text.StringBuilder sb = new global::System.Text.StringBuilder((int)iStringLength);
                BGAPI2_Node_getImposedAccessMode(mpNode, sb, ref iStringLength);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Get the current AccessMode string.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>AccessMode string.</returns>
        public string CurrentAccessMode
        {
            get
            {
                UInt64 iStringLength = 0;
                BGAPI2_Node_getCurrentAccessMode(mpNode, null, ref iStringLength);
                global::System.Text.StringBuilder sb = new global::System.Text.StringBuilder((int)iStringLength);
                BGAPI2_Node_getCurrentAccessMode(mpNode, sb, ref iStringLength);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Get the Alias for this Node, it will return an empty string if the node has no Alias.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>Alias string.</returns>
        public string Alias
        {
            get
            {
                UInt64 iStringLength = 0;
                BGAPI2_Node_getAlias(mpNode, null, ref iStringLength);
                global::System.Text.StringBuilder sb = new global::System.Text.StringBuilder((int)iStringLength);
                BGAPI2_Node_getAlias(mpNode, sb, ref iStringLength);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Get the Representation type for this Node, it will return an empty string if the node has no Representation.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>Representation string.</returns>
        public string Representation
        {
            get
            {
                UInt64 iStringLength = 0;
                BGAPI2_Node_getRepresentation(mpNode, null, ref iStringLength);
                global::System.Text.StringBuilder sb = new global::System.Text.StringBuilder((int)iStringLength);
                BGAPI2_Node_getRepresentation(mpNode, sb, ref iStringLength);
                return sb.ToString();
            }
        }

        //property functions
        /// <summary>
        /// checks whether the unit exists.
        /// </summary>
        /// <returns>represents whether the node has the unit or not.</returns>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        public bool HasUnit
        {
            get
            {
                bool h = false;
                // The status is ignored, so a failed query returns false.
                BGAPI2_Node_hasUnit(mpNode, ref h);
                return h;
            }
        }
        
        /// <summary>
        /// Get the unit string.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>Unit string.</returns>
        public string Unit
        {
            get
            {
                UInt64 iStringLength = 0;
                BGAPI2_Node_getUnit(mpNode, null, ref iStringLength);
                global::System.Text.StringBuilder sb = new global::System.Text.StringBuilder((int)iStringLength);
                BGAPI2_Node_getUnit(mpNode, sb, ref iStringLength);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Get the EnumNode Tree node.
        /// </summary>
        public NodeMap EnumNodeList
        {
            get
            {
                // The enumeration entries are cached on first access. Only enumeration nodes are
                // expected to succeed in the native call; other node types throw here.
                if (mEnumNodeList == null)
                {
                    mEnumNodeList = this.GetEnumNodeList();
                }
                return mEnumNodeList;
            }
        }

        /// <summary>
        /// Get IsDone.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>Commands error state.</returns>
        public bool IsDone
        {
            get
            {
                bool d = false;
                // The status is ignored, so a failed query returns false.
                BGAPI2_Node_isDone(mpNode, ref d);
                return d;
            }
        }

        /// <summary>
        /// Get IsSelector.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>Selector type status.</returns>
        public bool IsSelector
        {
            get
            {
                bool s = false;
                // The status is ignored, so a failed query returns false.
                BGAPI2_Node_isSelector(mpNode, ref s);
                return s;
            }
        }

        /// <summary>
        /// Get the SelectorNode Tree node.
        /// </summary>
        public NodeMap SelectedNodeList
        {
            get
            {
                // The selected features are cached on first access, the same way as the other
                // NodeMap properties.
                if (mSelectedNodeList == null)
                {
                    mSelectedNodeList = this.GetSelectedNodeList();
                }
                return mSelectedNodeList;
            }
        }

        /// <summary>
        /// Generic method for getting and setting the value. The Node class must have a valid value. If the value type is incorrect, check.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>Value.</returns>
        public Object Value
        {
            get
            {
                // Each access to Interface is a two-pass native string read, so every Value get or
                // set costs two native calls before the real read or write.
                switch (this.Interface)
                {
                    case "IInteger":
                        return GetValueInt();
                    case "IFloat":
                        return GetValueDouble();
                    case "IString":
                        return GetValueString();
                    case "IBoolean":
                        return GetBoolValue();
                    // An enumeration is read as its entry's symbolic name, not its integer value.
                    // EnumerationValue gives the integer.
                    case "IEnumeration":
                        return GetValueString();
                    default:
                        // ThrowBGAPI2Exception.start is expected to throw, so the break and the
                        // return null below are reached only if it returns.
                        ThrowBGAPI2Exception.start(Result.INVALID_PARAMETER, "Node has invalid Interface. Valid Interfaces are IInteger, IFloat, IString and IBoolean.", "BGAPI2.Node.Value.get");
                        break;
                }
                return null;
            }
            set
            {
                switch (this.Interface)
                {
                    case "IInteger":
                        // The unboxing cast is exact: a boxed Int32 passed for an IInteger node
                        // throws InvalidCastException, and the value must be boxed as Int64. The
                        // same rule applies to double and bool in the cases below.
                        this.SetValueInt((Int64)value);
                        break;
                    case "IFloat":
                        this.SetValueDouble((double)value);
                        break;
                    case "IString":
                        this.SetValueString((string)value);
                        break;
                    case "IBoolean":
                        this.SetBoolValue((bool)value);
                        break;
                    case "IEnumeration":
                        // A string selects the entry by name; anything else must be a boxed Int64
                        // and selects it by integer value. A null value throws
                        // NullReferenceException here.
                        if (typeof(string) == value.GetType())
                            this.SetValueString((string)value);
                        else
                            this.SetValueInt((Int64)value);
                        break;
                    default:
                        ThrowBGAPI2Exception.start(Result.INVALID_PARAMETER,
                            "Node has invalid Interface. Valid Interfaces are IInteger, IFloat, IString and IBoolean.",
                            "BGAPI2.Node.Value.get");
                        break;
                }
            }
        }

        /// <summary>
        /// Generic method for getting the minimum value. The Node interface is checked inside the function to ensure that either Int64 or double types are returned.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>Minimum value.</returns>
        public Object Min
        {
            get
            {
                switch (this.Interface)
                {
                    case "IInteger":
                        return GetIntMin();
                    case "IFloat":
                        return GetDoubleMin();
                    default:
                        ThrowBGAPI2Exception.start(Result.INVALID_PARAMETER,
                            "Node has invalid Interface. Valid Interfaces are IInteger and IFloat.",
                            "BGAPI2.Node.Min.get");
                        break;
                }
                return null;
            }
        }

        /// <summary>
        /// Generic method for getting the maximum value. The Node interface is checked inside the function to ensure that either Int64 or double types are returned.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>Maximum value.</returns>
        public Object Max
        {
            get
            {
                switch (this.Interface)
                {
                    case "IInteger":
                        return GetIntMax();
                    case "IFloat":
                        return GetDoubleMax();
                    default:
                        ThrowBGAPI2Exception.start(Result.INVALID_PARAMETER,
                            "Node has invalid Interface. Valid Interfaces are IInteger and IFloat.",
                            "BGAPI2.Node.Max.get");
                        break;
                }
                return null;
            }
        }

        /// <summary>
        /// checks whether the Inc exists.
        /// </summary>
        /// <returns>represents whether the node has Inc.</returns>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        public bool HasInc
        {
            get
            {
                bool h = false;
                BGAPI2_Node_hasInc(mpNode, ref h);
                return h;
            }
        }

        /// <summary>
        /// Generic method for getting the increment value. The Node interface is checked inside the function to ensure that either Int64 or double types are returned.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>Increment value.</returns>
        public Object Inc
        {
            get
            {
                switch (this.Interface)
                {
                    case "IInteger":
                        return GetIntInc();
                    case "IFloat":
                        return GetDoubleInc();
                    default:
                        ThrowBGAPI2Exception.start(Result.INVALID_PARAMETER,
                            "Node has invalid Interface. Valid Interface is IInteger and IFloat.",
                            "BGAPI2.Node.Inc.get");
                        break;
                }
                return null;
            }
        }
        
        /// <summary>
        ///  Get an Enumeration node value.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>enumerator value.</returns>
        public Object EnumerationValue
        {
            get
            {
                switch (this.Interface)
                {
                    case "IEnumeration":
                        return GetValueInt();
                    default:
                        ThrowBGAPI2Exception.start(Result.INVALID_PARAMETER,
                            "Node has invalid Interface. Valid Interfaces are IEnumeration.",
                            "BGAPI2.Node.Value.get");
                        break;
                }
                return null;
            }
            set
            {
                switch (this.Interface)
                {
                    case "IEnumeration":
                        // Only Int32 and Int64 are accepted. Any other type, for example a string
                        // or a short, throws, so no write is lost without error. A null value
                        // throws NullReferenceException.
                        if ((typeof(Int64) == value.GetType()) || (typeof(Int32) == value.GetType()))
                        {
                            // Convert.ToInt64 widens an Int32 without loss, so 5 and 5L write the
                            // same entry.
                            SetValueInt(Convert.ToInt64(value));
                        }
                        else
                            ThrowBGAPI2Exception.start(Result.INVALID_PARAMETER,
                                "Invalid value type. Valid types are Int32 and Int64.",
                                "BGAPI2.Node.EnumerationValue.set");
                        break;
                    default:
                        ThrowBGAPI2Exception.start(Result.INVALID_PARAMETER,
                            "Node has invalid Interface. Valid Interfaces are IEnumeration.",
                            "BGAPI2.Node.Value.get");
                        break;
                }
            }
        }

        /// <summary>
        /// Get method for the length of the register.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>Length of register.</returns>
        public Object Length
        {
            get
            {
                switch (this.Interface)
                {
                    // Length and Address are only defined for register nodes; every other
                    // interface throws here.
                    case "IRegister":
                        return GetLength();
                    default:
                        ThrowBGAPI2Exception.start(Result.INVALID_PARAMETER,
                            "Node has invalid Interface. Valid Interface is IRegister.",
                            "BGAPI2.Node.Length.get");
                        break;
                }
                return null;
            }
        }

        /// <summary>
        /// Get method for the address of the register.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>Address of register.</returns>
        public Object Address
        {
            get
            {
                switch (this.Interface)
                {
                    case "IRegister":
                        return getAddress();
                    default:
                        ThrowBGAPI2Exception.start(Result.INVALID_PARAMETER,
                            "Node has invalid Interface. Valid Interface is IRegister.",
                            "BGAPI2.Node.Address.get");
                        break;
                }
                return null;
            }
        }

        #endregion

        #region internal methods


        /// <summary>
        /// Constructor that passes the memory address of the Node pointer to its member variable.
        /// </summary>
        /// <param name="pNode">pointer of the node.</param>
        internal Node(IntPtr pNode)
        {
            // The pointer is stored as given. No ownership or release is handled in this class, so
            // the native node must outlive this wrapper.
            mpNode = pNode;
        }

        // BGAPI2_Node functions
        /// <summary>
        /// Gets the internal pointer (do not use).
        /// </summary>
        /// <returns></returns>
        internal IntPtr getInternalPtr()
        {
            // This is the raw native handle for other wrappers in the assembly; it is valid only
            // while the native node exists.
            return mpNode;
        }

        /// <summary>
        /// Get the NodeMap (treenodes) of the Transport Layer.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>NodeMap object for Transport Layer.</returns>
        internal NodeMap GetNodeTree()
        {
            IntPtr pNodeMap = new IntPtr(0);
            int status = 0;
            if ((status = BGAPI2_Node_getNodeMap(mpNode, ref pNodeMap)) != Result.SUCCESS)
                ThrowBGAPI2Exception.start(status, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            // A new NodeMap wrapper is created on every call. The NodeTree property caches it.
            return new NodeMap(pNodeMap);
        }

        /// <summary>
        /// Get the NodeMap (Flat tree) of the camera for NodeList Tree.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>NodeMap object for camera.</returns>
        internal NodeMap GetNodeList()
        {
            IntPtr pNodeMap = new IntPtr(0);
            int status = 0;
            if ((status = BGAPI2_Node_getNodeMapFlat(mpNode, ref pNodeMap)) != Result.SUCCESS)
                ThrowBGAPI2Exception.start(status, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            return new NodeMap(pNodeMap);
        }

        /// <summary>
        /// Get the NodeMap (all Selected features) of the camera.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>NodeMap object for camera.</returns>
        internal NodeMap GetSelectedNodeList()
        {
            IntPtr pNodeMap = new IntPtr(0);
            int status = 0;
            if ((status = BGAPI2_Node_getSelectedFeatures(mpNode, ref pNodeMap)) != Result.SUCCESS)
                ThrowBGAPI2Exception.start(status, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            return new NodeMap(pNodeMap);
        }

        /// <summary>
        /// Get the NodeMap (enumeratots) of an Enumeration Node.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>NodeMap object of the Enumeration.</returns>
        internal NodeMap GetEnumNodeList()
        {
            IntPtr pEnumNodeMap = new IntPtr(0);
            int status = 0;
            if ((status = BGAPI2_Node_getEnumNodeMap(mpNode, ref pEnumNodeMap)) != Result.SUCCESS)
                ThrowBGAPI2Exception.start(status, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            return new NodeMap(pEnumNodeMap);
        }

        /// <summary>
        /// Get the Value property.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>Value.</returns>
        internal global::System.Int64 GetValueInt()
        {
            int status = 0;
            Int64 iValue = 0;
            if ((status = BGAPI2_Node_getInt(mpNode, ref iValue)) != Result.SUCCESS)
                ThrowBGAPI2Exception.start(status, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            return iValue;
        }

        /// <summary>
        /// Set the Value property.
        /// </summary>
        /// <param name="Value">Value to be set in int64.</param>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        internal void SetValueInt(Int64 Value)
        {
            int status = 0;
            if ((status = BGAPI2_Node_setInt(mpNode, Value)) != Result.SUCCESS)
                ThrowBGAPI2Exception.start(status, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
        }

        /// <summary>
        /// Get the value property.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>Value property.</returns>
        internal double GetValueDouble()
        {
            int status = 0;
            double dValue = 0;
            if ((status = BGAPI2_Node_getDouble(mpNode, ref dValue)) != Result.SUCCESS)
                ThrowBGAPI2Exception.start(status, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            return dValue;
        }

        /// <summary>
        /// Set the value property.
        /// </summary>
        /// <param name="Value">Value to be set.</param>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        internal void SetValueDouble(double Value)
        {
            int status = 0;
            if ((status = BGAPI2_Node_setDouble(mpNode, Value)) != Result.SUCCESS)
                ThrowBGAPI2Exception.start(status, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
        }

        /// <summary>
        /// Get the value property.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>Value property.</returns>
        internal string GetValueString()
        {
            int status = 0;
            UInt64 iBufferLength = 0;
            // Unlike the descriptive string properties, both passes here check the status, so a
            // failed read throws instead of returning an empty string.
            if ((status = BGAPI2_Node_getString(mpNode, null, ref iBufferLength)) != Result.SUCCESS)
                ThrowBGAPI2Exception.start(status, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            // The capacity comes from the first pass. If the value grows between the two calls,
            // the second call may fail or truncate.
            global::System.Text.StringBuilder sValue = new global::System.Text.StringBuilder((int)iBufferLength);
            if ((status = BGAPI2_Node_getString(mpNode, sValue, ref iBufferLength)) != Result.SUCCESS)
                ThrowBGAPI2Exception.start(status, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            return sValue.ToString();
        }

        /// <summary>
        /// Set the value property.
        /// </summary>
        /// <param name="Value">Value to be set,string.</param>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        internal void SetValueString(string Value)
        {
            int status = 0;
            // The string goes to native code through a StringBuilder. A null Value throws
            // ArgumentNullException-free here but ends as an empty builder, because new
            // StringBuilder(null) creates an empty one.
            if ((status = BGAPI2_Node_setString(mpNode, new global::System.Text.StringBuilder(Value))) != Result.SUCCESS)
                ThrowBGAPI2Exception.start(status, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
        }

        /// <summary>
        /// Get the Value property.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>Value.</returns>
        internal bool GetBoolValue()
        {
            int status = 0;
            bool bIsSet = false;
            if ((status = BGAPI2_Node_getBool(mpNode, ref bIsSet)) != Result.SUCCESS)
                ThrowBGAPI2Exception.start(status, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            return bIsSet;
        }

        /// <summary>
        /// Set the Value property.
        /// </summary>
        /// <param name="Value">bool value.</param>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        internal void SetBoolValue(bool Value)
        {
            int status = 0;
            if ((status = BGAPI2_Node_setBool(mpNode, Value)) != Result.SUCCESS)
                ThrowBGAPI2Exception.start(status, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
        }

        /// <summary>
        /// Get the value.
        /// </summary>
        internal string CommonValue
        {
            get
            {
                UInt64 iStringLength = 0;
                // This is the generic string form of the value. Neither pass's status is checked,
                // so a failure gives an empty string.
                BGAPI2_Node_getValue(mpNode, null, ref iStringLength);
                global::System.Text.StringBuilder sb = new global::System.Text.StringBuilder((int)iStringLength);
                BGAPI2_Node_getValue(mpNode, sb, ref iStringLength);
                return sb.ToString();
            }
            set
            {
                // The write status is discarded, so a rejected value is not reported to the
                // caller.
                BGAPI2_Node_setValue(mpNode, new global::System.Text.StringBuilder(value));
            }
        }

        /// <summary>
        /// Get the IntMin property.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>minimum value.</returns>
        internal Int64 GetIntMin()
        {
            int status = 0;
            Int64 iMin = 0;
            if ((status = BGAPI2_Node_getIntMin(mpNode, ref iMin)) != Result.SUCCESS)
                ThrowBGAPI2Exception.start(status, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            return iMin;
        }

        /// <summary>
        /// Get the DoubleMin property.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>minimum value.</returns>
        internal double GetDoubleMin()
        {
            int status = 0;
            double dMin = 0;
            if ((status = BGAPI2_Node_getDoubleMin(mpNode, ref dMin)) != Result.SUCCESS)
                ThrowBGAPI2Exception.start(status, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            return dMin;
        }

        /// <summary>
        /// Get the IntMax property.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>maximum value.</returns>
        internal Int64 GetIntMax()
        {
            int status = 0;
            Int64 iMax = 0;
            if ((status = BGAPI2_Node_getIntMax(mpNode, ref iMax)) != Result.SUCCESS)
                ThrowBGAPI2Exception.start(status, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            return iMax;
        }

        /// <summary>
        /// Get the getDoubleMax property.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>maximum value.</returns>
        internal double GetDoubleMax()
        {
            int status = 0;
            double dMax = 0;
            if ((status = BGAPI2_Node_getDoubleMax(mpNode, ref dMax)) != Result.SUCCESS)
                ThrowBGAPI2Exception.start(status, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            return dMax;
        }

        /// <summary>
        /// Get the IntInc property.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>Increment value.</returns>
        internal Int64 GetIntInc()
        {
            int status = 0;
            Int64 iInc = 0;
            if ((status = BGAPI2_Node_getIntInc(mpNode, ref iInc)) != Result.SUCCESS)
                ThrowBGAPI2Exception.start(status, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            return iInc;
        }

        /// <summary>
        /// Get the Precision property.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>Precision value.</returns>
        internal Int64 GetDoublePrecision()
        {
            int status = 0;
            Int64 pr = 0;
            if ((status = BGAPI2_Node_getDoublePrecision(mpNode, ref pr)) != Result.SUCCESS)
                ThrowBGAPI2Exception.start(status, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            return pr;
        }

        /// <summary>
        /// Get the DoubleInc property.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>Increment value.</returns>
        internal double GetDoubleInc()
        {
            int status = 0;
            double dInc = 0;
            if ((status = BGAPI2_Node_getDoubleInc(mpNode, ref dInc)) != Result.SUCCESS)
                ThrowBGAPI2Exception.start(status, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            return dInc;
        }

        /// <summary>
        /// Get MaxStringLength.
        /// </summary>
        internal Int64 MaxStringLength
        {
            get
            {
                Int64 iMaxStringLength = 0;
                // The status is ignored, so a failed query returns 0.
                BGAPI2_Node_getMaxStringLength(mpNode, ref iMaxStringLength);
                return iMaxStringLength;
            }
        }


        /// <summary>
        /// Get the length of the register.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>Length of register.</returns>
        internal Int64 GetLength()
        {
            int status = 0;
            Int64 iLength = 0;
            if ((status = BGAPI2_Node_getLength(mpNode, ref iLength)) != Result.SUCCESS)
                ThrowBGAPI2Exception.start(status, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            return iLength;
        }

        /// <summary>
        /// Get the address of the register.
        /// </summary>
        /// <exception cref="BGAPI2.ThrowBGAPI2Exception"></exception>
        /// <returns>address of register.</returns>
        internal Int64 getAddress()
        {
            int status = 0;
            Int64 iAddress = 0;
            if ((status = BGAPI2_Node_getAddress(mpNode, ref iAddress)) != Result.SUCCESS)
                ThrowBGAPI2Exception.start(status, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
            return iAddress;
        }


        #endregion // end internal methods

        #endregion //end methods and variables
    }
}
