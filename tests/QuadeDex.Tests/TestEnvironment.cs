using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

// The program's singletons share the settings, the databases and the spool folders, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace QuadeDex.Tests
{
    /// <summary>
    /// Points the user's folders (application data, local application data) at a new temporary folder before
    /// any test runs, and starts the stand-in services as their own processes.
    /// </summary>
    public static class TestEnvironment
    {
        public static string Root { get; private set; }

        [ModuleInitializer]
        public static void Init()
        {
            Root = Path.Combine(Path.GetTempPath(), "QuadeDexTests-" + Guid.NewGuid().ToString("N"));
            string config = Path.Combine(Root, "config");
            string data = Path.Combine(Root, "data");
            Directory.CreateDirectory(config);
            Directory.CreateDirectory(data);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts a stand-in (its dll is copied beside the tests) on a free loopback port and waits for the line it
        /// prints once it listens.
        /// </summary>
        public static Process StartStandIn(string dllName, out int port, params string[] args)
        {
            port = FreePort();
            ProcessStartInfo info = new ProcessStartInfo("dotnet");
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dllName));
            info.ArgumentList.Add(port.ToString());
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            info.RedirectStandardOutput = true;
            Process process = Process.Start(info);
            if (!process.StandardOutput.ReadLineAsync().Wait(20000))
            {
                process.Kill();
                throw new InvalidOperationException(dllName + " did not start");
            }
            return process;
        }
    }
}
