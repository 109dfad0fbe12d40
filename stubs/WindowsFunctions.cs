// Stand-in for the Windows host, which these machines lack: it answers the calls that EducateMe
// makes into Windows. It is compiled into EducateMeCommon.
namespace EducateMeCommon
{
    public enum OS { WinXP, Win7 }

    public static class WindowsFunctions
    {
        /// <summary>
        /// The stand-in host reports itself as Windows 7.
        /// </summary>
        public static OS GetOSVersion()
        {
            return OS.Win7;
        }
    }
}
