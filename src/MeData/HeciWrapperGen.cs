using System;
using System.Runtime.InteropServices;

namespace RalvaVik.DataAccess.MeData
{
    /// <summary>
    /// P/Invoke declarations of the native HECI driver library (HeciWrapper.dll on Windows,
    /// libHeciWrapper.so elsewhere).
    /// </summary>
    static class HeciWrapperGen
    {
        const string Library = "HeciWrapper";

        [DllImport(Library)]
        public static extern int HECI_Init(byte[] guid);

        [DllImport(Library)]
        public static extern int HECI_doIoctl(int code, IntPtr inBuf, int inLen, IntPtr outBuf, int outLen);

        [DllImport(Library)]
        public static extern int HECI_SendMessage(IntPtr buf, int len, int timeout);

        [DllImport(Library)]
        public static extern int HECI_ReceiveMessage(IntPtr buf, int len, int timeout);

        [DllImport(Library)]
        public static extern void HECI_Deinit();
    }
}
