using System;

namespace BGAPI2
{
    /// <summary>
    /// Native return codes; any value not listed here becomes a generic IException.
    /// </summary>
    internal class Result
    {
        public const int SUCCESS = 0;                 // Successful call.
        public const int ERROR = -1001;               // No specification.
        public const int NOT_INITIALIZED = -1002;     // Call requires initialization, which is not completed.
        public const int NOT_IMPLEMENTED = -1003;     // Function not implemented.
        public const int RESOURCE_IN_USE = -1004;     // Device is in use or no more resources available.
        public const int ACCESS_DENIED = -1005;       // No access to the resource.
        public const int INVALID_HANDLE = -1006;      // The "Handle" is wrong.
        public const int NO_DATA = -1008;             // No data is available.
        public const int INVALID_PARAMETER = -1009;   // One or more parameters are incorrect.
        /// <summary>
        /// TIMEOUT has no dedicated exception in ThrowBGAPI2Exception and falls through to
        /// IException.
        /// </summary>
        public const int TIMEOUT = -1011;        
        public const int ABORT = -1012;
        public const int INVALID_BUFFER = -1013;      // Buffer is not valid
        public const int NOT_AVAILABLE = -1014;       // Value is not available
        public const int OBJECT_INVALID = -1098;      // instance is not valid anymore
        public const int LOWLEVEL_ERROR = -1099;      // a lowlevel error occured
    }
}
