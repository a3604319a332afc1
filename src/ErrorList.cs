namespace BGAPI2.Constants
{
    /// <summary>
    /// Native return codes and event types under the names the event controls use; the values
    /// are those of Result and EventIds.
    /// </summary>
    internal class ErrorList
    {
        internal enum BGAPI2_RETVAL
        {
            BGAPI2_RETVAL_ERROR_INVALIDPARAMETER = Result.INVALID_PARAMETER,
            BGAPI2_RETVAL_INTERNAL_ERROR = Result.NOT_INITIALIZED,    // not initialized, possibly not opened
            BGAPI2_RETVAL_NO_EVENT = Result.TIMEOUT                  // an event wait ran out of time
        }

        internal enum BGAPI2_EVENTTYPE
        {
            BGAPI2_EVENTTYPE_DEVICE_EVENT = Events.EventIds.DEVICE_EVENT,
            BGAPI2_EVENTTYPE_INTERFACE_PNP_EVENT = Events.EventIds.PNP_EVENT
        }
    }
}
