/*
 * Turns a native status code into the matching typed library exception, carrying the caller's
 * description and function name.
 */
using System;

namespace BGAPI2
{
    internal class ThrowBGAPI2Exception
    {
        /// <summary>
        /// Always throws and never returns, so callers use it only in their failure branch. Codes
        /// are tested in turn against Result constants; a code without a branch here, such as
        /// TIMEOUT, OBJECT_INVALID or even SUCCESS, falls through to the base IException. For
        /// example, start(-1009, text, name) throws InvalidParameterException.
        /// </summary>
        public static void start(int errorcode, string description, string funcname)
        {
            if (errorcode == Result.ERROR)
            {
                throw new Exceptions.ErrorException(description, funcname);
            }
            if (errorcode == Result.NOT_INITIALIZED)
            {
                throw new Exceptions.NotInitializedException(description, funcname);
            }
            if (errorcode == Result.NOT_IMPLEMENTED)
            {
                throw new Exceptions.NotImplementedException(description, funcname);
            }
            if (errorcode == Result.RESOURCE_IN_USE)
            {
                throw new Exceptions.ResourceInUseException(description, funcname);
            }
            if (errorcode == Result.ACCESS_DENIED)
            {
                throw new Exceptions.AccessDeniedException(description, funcname);
            }
            if (errorcode == Result.INVALID_HANDLE)
            {
                throw new Exceptions.InvalidHandleException(description, funcname);
            }
            if (errorcode == Result.NO_DATA)
            {
                throw new Exceptions.NoDataException(description, funcname);
            }
            if (errorcode == Result.INVALID_PARAMETER)
            {
                throw new Exceptions.InvalidParameterException(description, funcname);
            }
            if (errorcode == Result.ABORT)
            {
                throw new Exceptions.AbortException(description, funcname);
            }
            if (errorcode == Result.INVALID_BUFFER)
            {
                throw new Exceptions.InvalidBufferException(description, funcname);
            }
            if (errorcode == Result.NOT_AVAILABLE)
            {
                throw new Exceptions.NotAvailableException(description, funcname);
            }
            if (errorcode == Result.LOWLEVEL_ERROR)
            {
                throw new Exceptions.LowLevelException(description, funcname);
            }
            // Reached for every status not matched above.
            throw new Exceptions.IException(description, funcname);
        }
    }
}
