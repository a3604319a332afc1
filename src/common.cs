/*
 * Holds the native library file name as one shared constant.
 */
namespace BGAPI2
{
    internal class common
    {
        internal const string DllName = "bgapi2_genicam.dll";

        private common()
        {
        }
    }
}
