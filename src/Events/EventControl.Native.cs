using System;
using System.Runtime.InteropServices;

using BGAPI2.Exceptions;


namespace BGAPI2.Events
{
	/// <summary>
	/// This Event Manager Class enablas asynchronous messages from the SDK, so any resulting 
	/// act should not be done within the event handler.
	/// The Event has its own containerclass which the user provides to receive data. 
	/// 
	/// Possible event modes are EventMode.EVENT_HANDLER using background thread
	/// EventMode.POLLING, storing events in a queue, needs regular dispatching
	/// </summary>
	public partial class EventControl
	{
		[DllImport(Global.bgapi2_dll, CharSet = CharSet.Ansi)]
		static extern int BGAPI2_EventQueue_Length(IntPtr pEventQueue, out UInt32 pLength);

      
		[DllImport(Global.bgapi2_dll, CharSet = CharSet.Ansi)]
		static extern int BGAPI2_Device_CancelGetDeviceEvent(IntPtr pDevice);

		[DllImport(Global.bgapi2_dll, CharSet = CharSet.Ansi)]
		static extern int BGAPI2_Interface_CancelGetPnPEvent(IntPtr pInterface);

        [DllImport(Global.bgapi2_dll, CharSet = CharSet.Ansi)]
        static extern int BGAPI2_Remote_GetResponsePacket(IntPtr pBaseModule, IntPtr hPacket, ref UInt32 piStatus, [In, Out] byte[] pBuffer, ref UInt32 piLength);

		/// <summary>
		/// default constructor
		/// </summary>
		public EventControl()
		{
		
	
		}


	}
} //end of namespace
