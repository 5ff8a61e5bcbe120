/*
 * Stand-in for the ProcessExtensions library, as the service calls it. GetSessionUserToken gives
 * the token of the user logged on at the console session, so that file operations run as that
 * user. It returns false where no such token can be had: without a console user, without the
 * LocalSystem rights the call needs, and always off Windows.
 */
using System;
using System.Runtime.InteropServices;

namespace murrayju.ProcessExtensions
{
    public static class ProcessExtensions
    {
        private const uint NoSession = 0xFFFFFFFF;

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        public static bool GetSessionUserToken(ref IntPtr phUserToken)
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }
            var sessionId = WTSGetActiveConsoleSessionId();
            return sessionId != NoSession && WTSQueryUserToken(sessionId, out phUserToken);
        }
    }
}
