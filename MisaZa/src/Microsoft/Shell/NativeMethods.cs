/*
 * Wraps the shell32 CommandLineToArgvW call so that a raw command line is split into arguments the
 * way Windows splits it. Each returned wide string is copied into a managed array, and the native
 * block is freed afterwards. The class also declares the window-message handler delegate
 * signature.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;

namespace Microsoft.Shell
{
    [SuppressUnmanagedCodeSecurity]
    internal static class NativeMethods
    {
        [DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", CharSet = CharSet.Unicode)]
        private static extern IntPtr _CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string cmdLine, out int numArgs);

        [DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
        private static extern IntPtr _LocalFree(IntPtr hMem);

        public static string[] CommandLineToArgvW(string cmdLine)
        {
            IntPtr argv = IntPtr.Zero;
            try
            {
                int count;
                argv = _CommandLineToArgvW(cmdLine, out count);
                // A null pointer means the split failed, which is reported as a Win32Exception.
                if (argv == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }

                var result = new string[count];
                // The native result is an array of pointers, so entry i sits at i times the
                // pointer size. In a 64-bit process the third argument is at offset 16.
                int pointerSize = Marshal.SizeOf(typeof(IntPtr));
                for (int i = 0; i < count; i++)
                {
                    IntPtr argument = Marshal.ReadIntPtr(argv, i * pointerSize);
                    result[i] = Marshal.PtrToStringUni(argument);
                }

                return result;
            }
            finally
            {
                // LocalFree runs in finally so the block is released on success or failure. argv
                // is still IntPtr.Zero if the call itself failed.
                _LocalFree(argv);
            }
        }

        public delegate IntPtr MessageHandler(WM uMsg, IntPtr wParam, IntPtr lParam, out bool handled);
    }
}
