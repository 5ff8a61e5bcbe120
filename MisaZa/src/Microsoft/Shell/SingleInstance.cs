/*
 * Keeps one instance of the application per user. The first process owns a named mutex and
 * listens on a named pipe of the same name. A later process sends its command line, split with
 * CommandLineToArgvW, down that pipe and is told to exit; the first process hands the arguments
 * to its application's SignalExternalCommandLineArgs on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Microsoft.Shell
{
    public interface ISingleInstanceApp
    {
        bool SignalExternalCommandLineArgs(IList<string> args);
    }

    /// <summary>
    /// Window message numbers, as NativeMethods.MessageHandler takes them.
    /// </summary>
    public enum WM
    {
        NULL = 0x0000
    }

    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private static Mutex singleInstanceMutex;
        private static CancellationTokenSource listening;

        /// <summary>
        /// True for the first instance, which then listens for later ones; false for a later
        /// instance, after it has passed its arguments on.
        /// </summary>
        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            string name = uniqueName + Environment.UserName;
            bool firstInstance;
            singleInstanceMutex = new Mutex(true, name, out firstInstance);
            if (firstInstance)
            {
                listening = new CancellationTokenSource();
                _ = ListenAsync(name, listening.Token);
            }
            else
            {
                SignalFirstInstance(name, NativeMethods.CommandLineToArgvW(Environment.CommandLine));
            }
            return firstInstance;
        }

        public static void Cleanup()
        {
            if (listening != null)
            {
                listening.Cancel();
                singleInstanceMutex.ReleaseMutex();
            }
            singleInstanceMutex?.Dispose();
        }

        private static async Task ListenAsync(string name, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    using (var server = new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        await server.WaitForConnectionAsync(token);
                        var reader = new BinaryReader(server);
                        var args = new List<string>();
                        for (int count = reader.ReadInt32(); count > 0; count--)
                        {
                            args.Add(reader.ReadString());
                        }
                        var app = Application.Current as TApplication;
                        app?.Dispatcher.BeginInvoke(new Action(() => app.SignalExternalCommandLineArgs(args)));
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (IOException)
                {
                    // the later instance went away mid-message; wait for the next one
                }
            }
        }

        private static void SignalFirstInstance(string name, IList<string> args)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", name, PipeDirection.Out))
                {
                    client.Connect(5000);
                    using (var writer = new BinaryWriter(client))
                    {
                        writer.Write(args.Count);
                        foreach (var arg in args)
                        {
                            writer.Write(arg);
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is TimeoutException)
            {
                // the first instance is closing; this one exits all the same
            }
        }
    }
}
