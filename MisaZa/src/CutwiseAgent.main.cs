/*
 * Entry point. It runs the application only if this process is the first to claim the Unique key,
 * and otherwise exits at once. Before Run it forces TLS 1.2 on OS version 6.1 (Windows 7), and
 * after Run returns it frees the single-instance resources.
 */
using System;
using Microsoft.Shell;
using System.Net;

namespace MisaZa
{
    class main
    {
        private const string Unique = "F64DD16C-46CF-4533-BE62-39EDE837F88B";
        [STAThread]
        public static void Main()
        {
            if (SingleInstance<MisaZa.App>.InitializeAsFirstInstance(Unique))
            {
                if (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 1)
                {
                    ServicePointManager.Expect100Continue = true;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }

                var application = new MisaZa.App();
                application.InitializeComponent();
                application.Run();

                // Allow single instance code to perform cleanup operations
                SingleInstance<MisaZa.App>.Cleanup();
            }

        }
    }
}
