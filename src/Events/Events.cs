using BGAPI2.Exceptions;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace BGAPI2.Events
{
  /**
  * @class PnPEvent
  * 
  * @brief A PnP Event.\n
  * After registering an event handler to a device.PnPEvent the event handler gets called with a PnPEvent object.\n
  * From within the event handler the device which emitted
  * the event can be found out by accessing the BGAPI2.Events.PnPEvent::SerialNumber
  * property and get the BGAPI2.Device::SerialNumber property, for instance.
  */
  public class PnPEvent
  {
    /// <summary>
    /// The same id is passed to both create and release so the native side frees the right kind
    /// of event.
    /// </summary>
    private const int ID_PNP_EVENT = EventIds.PNP_EVENT;

    [DllImport("bgapi2_genicam.dll")]
    private static extern Int32 BGAPI2_CreateEvent(
        Int32 id,
        ref IntPtr pphEvent);

    [DllImport("bgapi2_genicam.dll")]
    private static extern Int32 BGAPI2_ReleaseEvent(
        Int32 id,
        ref IntPtr pphEvent);

    [DllImport("bgapi2_genicam.dll")]
    private static extern Int32 BGAPI2_PnPEvent_GetSerialNumber(
        IntPtr pDeviceEvent,
        StringBuilder pSerialNumber,
        ref UInt64 piStringLength);

    [DllImport("bgapi2_genicam.dll")]
    private static extern Int32 BGAPI2_PnPEvent_GetPnPType(
      IntPtr pDeviceEvent,
        ref UInt64 pipnptype);

    [DllImport("bgapi2_genicam.dll")]
    private static extern Int32 BGAPI2_PnPEvent_GetId(
        IntPtr pDeviceEvent,
        StringBuilder pId,
        ref UInt64 piStringLength);

    internal IntPtr mpInternalEvent = new IntPtr(0);

    private bool isDisposed = false;

    public PnPEvent()
    {
      createPnPEvent();
    }

    /// <summary>
    /// The finalizer passes true, so releasePnPEvent runs on the finalizer thread; a native
    /// failure there is not thrown, as it would end the process.
    /// </summary>
    ~PnPEvent()
    {
      try
      {
        Dispose(true);
      }
      catch (BGAPI2.Exceptions.IException)
      {
      }
    }

    public String ID
    {
      get
      {
        return GetID();
      }
    }

    public String SerialNumber
    {
      get
      {
        return GetSerialNumber();
      }
    }

    public PnPType PnPType
    {
      get
      {
        return GetPnPType();
      }
    }

    /// <summary>
    /// The isDisposed flag makes a second call a no-op, so the native event is released at most
    /// once.
    /// </summary>
    protected virtual void Dispose(bool isDisposing)
    {
      if (!this.isDisposed)
      {
        if (isDisposing)
        {
          // This code releases the managed resource.    
          // if no class owning this object is handling Dispose then release
          // itself
          releasePnPEvent();
        }
        // Indicate that the instance has been disposed.   
        this.isDisposed = true;
      }
    }

    internal IntPtr getInternalPtr()
    {
      return mpInternalEvent;
    }

    /***
     * Calls API Function \c BGAPI2_PnPEvent_GetSerialNumber
     ***/
    internal String GetSerialNumber()
    {
      UInt64 i_len = 0;
      Int32 rc = 0;

      rc = BGAPI2_PnPEvent_GetSerialNumber(
          mpInternalEvent
          , null
          , ref i_len);

      if (rc != 0)
      {
        // A return code of -1014 is treated as no serial number and yields an empty string instead
        // of an exception.
        if (rc == Result.NOT_AVAILABLE)
        {
          return "";
        }
        ThrowBGAPI2Exception.start(rc, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
      }

      // The cast to int truncates lengths above Int32.MaxValue; StringBuilder throws on a negative
      // capacity.
      StringBuilder pSerialNumber = new StringBuilder((int)i_len);

      rc = BGAPI2_PnPEvent_GetSerialNumber(
          mpInternalEvent
          , pSerialNumber
          , ref i_len);

      if (rc != 0)
      {
        ThrowBGAPI2Exception.start(rc, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
      }

      return pSerialNumber.ToString();
    }

    /***
     * Calls API Function \c BGAPI2_PnPEvent_GetPnPType
     ***/
    internal PnPType GetPnPType()
    {
      UInt64 ui_value = 0;
      Int32 rc = 0;


      rc = BGAPI2_PnPEvent_GetPnPType(
          mpInternalEvent
         , ref ui_value);



      if (rc != 0)
      {
        ThrowBGAPI2Exception.start(rc, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
      }
      // The raw value is cast without range checks, so values other than 0 or 1 produce an unnamed
      // PnPType.
      return (PnPType)ui_value;
    }

    /***
     * Calls API Function \c BGAPI2_PnPEvent_GetId
     ***/
    internal String GetID()
    {
      UInt64 i_len = 0;
      Int32 rc = 0;

      rc = BGAPI2_PnPEvent_GetId(
          mpInternalEvent
          , null
          , ref i_len);
      if (rc != 0)
      {
        ThrowBGAPI2Exception.start(rc, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
      }

      StringBuilder pId = new StringBuilder((int)i_len);

      rc = BGAPI2_PnPEvent_GetId(
          mpInternalEvent
          , pId
          , ref i_len);
      if (rc != 0)
      {
        ThrowBGAPI2Exception.start(rc, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
      }

      return pId.ToString();

    }



    /***
     * Calls API Function \c BGAPI2_CreateEvent
     ***/
    internal void createPnPEvent()
    {

      IntPtr internalPtr = new IntPtr(0);

      Int32 rc = 0;

      rc = BGAPI2_CreateEvent(ID_PNP_EVENT, ref internalPtr);
      if (rc != 0)
      {
        ThrowBGAPI2Exception.start(rc, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
      }

      mpInternalEvent = internalPtr;
    }


    /***
     * Calls API Function \c BGAPI2_ReleaseEvent
     ***/
    internal void releasePnPEvent()
    {
      Int32 rc = 0;

      rc = BGAPI2_ReleaseEvent(ID_PNP_EVENT, ref this.mpInternalEvent);
      if (rc != 0)
      {
        ThrowBGAPI2Exception.start(rc, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
      }
    }
  };


  /// <summary>
  /// Immutable snapshot of a PnP event's values, so handlers can keep them after the native event
  /// is released.
  /// </summary>
  public class PnPEventArgs
  {

    public PnPEventArgs(
      String id
      , String serialnumber
      , PnPType pnpType
      )
    {
      this.ID = id;
      this.SerialNumber = serialnumber;
      this.PnPType = pnpType;
    }

    public String ID { get; private set; }
    public String SerialNumber { get; private set; }
    public PnPType PnPType { get; private set; }
  }


  /**
  * @class DeviceEvent
  * 
  * @brief A device Event.\n
  * After registering an event handler to a device.DeviceEvent the event handler gets called with a BGAPI2.Events.DeviceEvent object.\n
  * From within the event handler the device which emitted
  * the event can be found out by accessing the BGAPI2.Events.DeviceEvent::SerialNumber
  * property and get the BGAPI2.Device::SerialNumber property, for instance.
  */
  public class DeviceEvent
  {
    /// <summary>
    /// The id for create and release.
    /// </summary>
    private const int ID_DEVICE_EVENT = EventIds.DEVICE_EVENT;

    [DllImport("bgapi2_genicam.dll")]
    private static extern Int32 BGAPI2_CreateEvent(
        Int32 id,
        ref IntPtr pphEvent);

    [DllImport("bgapi2_genicam.dll")]
    private static extern Int32 BGAPI2_ReleaseEvent(
        Int32 id,
        ref IntPtr pphEvent);
    [DllImport("bgapi2_genicam.dll")]
    private static extern Int32 BGAPI2_DeviceEvent_GetName(
        IntPtr pDeviceEvent,
        StringBuilder pName,
        ref UInt64 piStringLength);

    [DllImport("bgapi2_genicam.dll")]
    private static extern Int32 BGAPI2_DeviceEvent_GetTimeStamp(
      IntPtr pDeviceEvent,
        ref UInt64 pTimeStamp);

    [DllImport("bgapi2_genicam.dll")]
    private static extern Int32 BGAPI2_DeviceEvent_GetId(
        IntPtr pDeviceEvent,
        StringBuilder pId,
        ref UInt64 piStringLength);

    internal IntPtr mpInternalEvent = new IntPtr(0);

    private bool isDisposed = false;

    public DeviceEvent()
    {
      createDeviceEvent();
    }

    /// <summary>
    /// Like PnPEvent, the finalizer releases the native handle and throws no release failure.
    /// </summary>
    ~DeviceEvent()
    {
      try
      {
        Dispose(true);
      }
      catch (BGAPI2.Exceptions.IException)
      {
      }
    }

    public String ID
    {
      get
      {
        return GetID();
      }
    }
    public String Name
    {
      get
      {
        return GetName();
      }
    }
    public UInt64 Timestamp
    {
      get
      {
        return GetTimeStamp();
      }
    }

    protected virtual void Dispose(bool isDisposing)
    {
      if (!this.isDisposed)
      {
        if (isDisposing)
        {
          // This code releases the managed resource.    
          // if no class owning this object is handling Dispose then release
          // itself
          releaseDeviceEvent();
        }
        // Indicate that the instance has been disposed.   
        this.isDisposed = true;
      }
    }

    internal IntPtr getInternalPtr()
    {
      return mpInternalEvent;
    }

    /***
     * Calls API Function \c BGAPI2_DeviceEvent_GetName
     ***/
    internal String GetName()
    {
      UInt64 i_len = 0;
      Int32 rc = 0;
      rc = BGAPI2_DeviceEvent_GetName(
          mpInternalEvent
          , null
          , ref i_len);
      if (rc != 0)
      {
        ThrowBGAPI2Exception.start(rc, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
      }

      StringBuilder name = new StringBuilder((int)i_len);

      rc = BGAPI2_DeviceEvent_GetName(
          mpInternalEvent
          , name
          , ref i_len);
      if (rc != 0)
      {
        ThrowBGAPI2Exception.start(rc, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
      }
      return name.ToString();

    }


    /***
     * Calls API Function \c BGAPI2_DeviceEvent_GetTimeStamp
     ***/
    internal UInt64 GetTimeStamp()
    {
      UInt64 timestamp = 0;
      Int32 rc = 0;
      rc = BGAPI2_DeviceEvent_GetTimeStamp(
          mpInternalEvent
          , ref timestamp);
      if (rc != 0)
      {
        ThrowBGAPI2Exception.start(rc, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
      }

      return timestamp;
    }

    /***
     * Calls API Function \c BGAPI2_DeviceEvent_GetId
     ***/
    internal String GetID()
    {
      UInt64 i_len = 0;
      Int32 rc = 0;

      rc = BGAPI2_DeviceEvent_GetId(
          mpInternalEvent
          , null
          , ref i_len);

      if (rc != 0)
      {
        ThrowBGAPI2Exception.start(rc, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
      }


      StringBuilder pId = new StringBuilder((int)i_len);

      rc = BGAPI2_DeviceEvent_GetId(
          mpInternalEvent
          , pId
          , ref i_len);

      if (rc != 0)
      {
        ThrowBGAPI2Exception.start(rc, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
      }

      return pId.ToString();
    }

    /***
     * Calls API Function \c BGAPI2_CreateEvent
     ***/
    internal void createDeviceEvent()
    {
      IntPtr internalPtr = new IntPtr(0);

      Int32 rc = 0;

      rc = BGAPI2_CreateEvent(ID_DEVICE_EVENT, ref internalPtr);
      if (rc != 0)
      {
        ThrowBGAPI2Exception.start(rc, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
      }
      mpInternalEvent = internalPtr;
    }

    /***
     * Calls API Function \c BGAPI2_ReleaseEvent
     ***/
    internal void releaseDeviceEvent()
    {
      Int32 rc = 0;
      rc = BGAPI2_ReleaseEvent(ID_DEVICE_EVENT, ref this.mpInternalEvent);
      if (rc != 0)
      {
        ThrowBGAPI2Exception.start(rc, Global.getInstance().GetLastError(), MethodBase.GetCurrentMethod().ToString());
      }
    }
  };

  public class DeviceEventArgs
  {
    /// <summary>
    /// Only this assembly can create these arguments; the values are copied out of a DeviceEvent.
    /// </summary>
    internal DeviceEventArgs(
      String id, String name, UInt64 timestamp)
    {
      ID = id;
      Name = name;
      Timestamp = timestamp;
    }
    public String ID { get; private set; }
    public String Name { get; private set; }
    public UInt64 Timestamp { get; private set; }
  }

  public class NewBufferEventArgs
  {
    public NewBufferEventArgs(Buffer buffer)
    {
      BufferObj = buffer;
    }

    public Buffer BufferObj
    {
      get;
      private set;
    }
  }

  /// <summary>
  /// Native event type ids passed to BGAPI2_CreateEvent and BGAPI2_ReleaseEvent; the PnPEvent and
  /// DeviceEvent constants repeat two of them.
  /// </summary>
  class EventIds
  {
    public const int ERROR_EVENT = 0;
    public const int NEW_BUFFER_EVENT = 1;
    public const int FEATURE_INVALIDATE_EVENT = 2;
    public const int FEATURE_CHANGE_EVENT = 3;
    public const int DEVICE_EVENT = 4;
    public const int PNP_EVENT = 1000;
  };

  /**
  * @enum EventMode
  * 
  * @brief Event mode.\n
  * Each event can be either handled using polling or callback functions,
  * which is represented by this enumeration.
  */
  public enum EventMode
  {
    UNREGISTERED = 0, /**< @brief not yet registered*/
    POLLING = 1, /**< @brief the event is handled using polling*/
    EVENT_HANDLER = 2 /**< @brief the event is handled with a callback function*/
  };


  /**
  * @enum PnPType
  * 
  * @brief Plug 'n' Play event type.
  */
  public enum PnPType
  {
    DEVICEREMOVED = 0, /**< @brief The device gets removed*/
    DEVICEADDED = 1 /**< @brief The device gets added*/
  };
}
