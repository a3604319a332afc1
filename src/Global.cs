/*
 * Gives the wrapper one shared way to fetch the native library's last error text, which fills the
 * description of exceptions thrown elsewhere. Both GetLastError overloads call the native function
 * twice, first with a null buffer to learn the size, then with a StringBuilder of that capacity.
 * One overload reports its own failure as a returned message, the other throws.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace BGAPI2
{
    internal class Global
    {
        /// <summary>
        /// The native library's name for the DllImport attributes.
        /// </summary>
        internal const string bgapi2_dll = common.DllName;

        static Global me = null;

        private Global()
        {
        }


        [DllImport("bgapi2_genicam.dll", EntryPoint = "bgapi2_GetLastError")]
        private static extern int bgapi2_GetLastError(ref int piErrorCode, StringBuilder sErrText, ref ulong piSize);

        /// <summary>
        /// Creates the one instance on first call; the class has no instance fields, so the
        /// instance only gives access to its methods.
        /// </summary>
        public static Global getInstance()
        {
            if (me == null)
            {
                me = new Global();
            }
            return me;
        }

        /// <summary>
        /// Reports failure as a returned message instead of throwing; errorcode receives the
        /// library's error code through ref.
        /// </summary>
        internal string GetLastError(ref int errorcode)
        {
            ulong bufferSize = 0;

            if (bgapi2_GetLastError(ref errorcode, null, ref bufferSize) != 0)
                return "Error in " + global::System.Reflection.MethodBase.GetCurrentMethod().ToString();

            // Capacity comes from the size the first call wrote into bufferSize.
            StringBuilder sb = new StringBuilder((int)bufferSize);

            if (bgapi2_GetLastError(ref errorcode, sb, ref bufferSize) != 0)
                return "Error in " + global::System.Reflection.MethodBase.GetCurrentMethod().ToString();

            return sb.ToString();
        }

        /// <summary>
        /// If the error query fails, the exception carries a fixed message, since asking this
        /// method again for one would repeat while the native call keeps failing.
        /// </summary>
        internal string GetLastError()
        {
            int errorcode = 0;
            ulong bufferSize = 0;
            int nRet;
            if ((nRet = bgapi2_GetLastError(ref errorcode, null, ref bufferSize)) != Result.SUCCESS)
                ThrowBGAPI2Exception.start(nRet, "Error in " + global::System.Reflection.MethodBase.GetCurrentMethod().ToString(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());
            StringBuilder sb = new StringBuilder((int)bufferSize);

            if ((nRet = bgapi2_GetLastError(ref errorcode, sb, ref bufferSize)) != Result.SUCCESS)
                ThrowBGAPI2Exception.start(nRet, "Error in " + global::System.Reflection.MethodBase.GetCurrentMethod().ToString(), global::System.Reflection.MethodBase.GetCurrentMethod().ToString());

            return sb.ToString();
        }

    }
}
