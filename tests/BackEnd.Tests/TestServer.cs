/*
 * Sets up a core server for back-end tests the way the program would, over a copy of the simulated
 * machine file in the shared data directory. The constructor seeds that directory before the
 * server initializes, and it records the current end of the log so that Log returns only what this
 * server wrote. Eventually, PowerModeChanged and Client let tests wait on the server, raise power
 * events and call its endpoints. Dispose stops the server, ends any spawned processes and releases
 * the application mutex. Every instance uses the same static paths, so test parallelization is
 * turned off for the assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using BravaRex.Common;
using BravaRex.Core.Server;
using BravaRex.Core.Server.AppMutex;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
    /// <summary>
    /// A core server set going as the program does, over a simulator file and fresh settings.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        public static readonly string DataDirectory = FileSystemCommon.IntelAppDataDirectory;
        private static readonly string LogFile = Path.Combine(FileSystemCommon.XtuLogDataDirectory, "XtuCore.log");
        private readonly long logStart;
        private readonly List<Process> processes = new List<Process>();

        public TestServer(Func<string, string> simulator = null, bool start = false, bool keepSettings = false)
        {
            Directory.CreateDirectory(DataDirectory);
            string system = File.ReadAllText("system.txt");
            // The simulator gets the text of the system.txt in the working directory and returns
            // the text the server will read; with no simulator the file is copied unchanged.
            File.WriteAllText(Path.Combine(DataDirectory, "system.txt"), simulator == null ? system : simulator(system));
            if (!keepSettings)
            {
                // File.Delete does not throw when the file is missing, so a first run with no
                // earlier settings or manifest still works.
                File.Delete(Path.Combine(DataDirectory, "settings.txt"));
                File.Delete(Path.Combine(DataDirectory, "manifest.txt"));
            }

            // For example, if the log already holds 1200 bytes, Log skips them and returns only
            // what is written after this point; a missing log counts as length 0.
            this.logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
            // The handler is attached before Initialize and Start, so a stop request raised during
            // those calls still sets StopRequested.
            this.Core.ServiceStopRequested += () => this.StopRequested = true;
            this.Core.Initialize(new List<ConfigurationParameter>
            {
                new ConfigurationParameter { ParameterName = "runningAsService", ParameterValue = true },
            });
            if (start)
            {
                this.Core.Start();
            }
        }

        public CoreServer Core { get; } = new CoreServer();

        public bool StopRequested { get; private set; }

        /// <summary>What the server logged since it was made.</summary>
        public string Log
        {
            get
            {
                // ReadWrite sharing lets the test read the log while the running server still
                // holds it open for writing.
                using (var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    stream.Position = this.logStart;
                    return new StreamReader(stream).ReadToEnd();
                }
            }
        }

        public static bool Eventually(Func<bool> condition, int milliseconds = 5000)
        {
            // Polls every 50 ms until the deadline passes.
            for (var watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < milliseconds; Thread.Sleep(50))
            {
                if (condition())
                {
                    return true;
                }
            }
            // A last check after the deadline counts a condition that became true during the final
            // sleep.
            return condition();
        }

        /// <summary>Raises the operating system's power mode event, which can't be raised here.</summary>
        public static void PowerModeChanged(PowerModes mode)
        {
            // The private handler is found by name, and it is invoked with a null sender as the
            // event would pass it.
            MethodInfo handler = typeof(ServiceStateNotification).GetMethod("OnPowerModeChanged", BindingFlags.NonPublic | BindingFlags.Instance);
            handler.Invoke(ServiceStateNotification.Instance, new object[] { null, new PowerModeChangedEventArgs(mode) });
        }

        /// <summary>A client of one of the server's endpoints, named by the field of its host.</summary>
        public T Client<T>(string hostField)
        {
            // hostField must name a private instance field of CoreServer that holds a ServiceHost;
            // the client connects to that host's first endpoint.
            var host = (ServiceHost)typeof(CoreServer).GetField(hostField, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this.Core);
            return new ChannelFactory<T>(new CustomNamedPipeBinding(), host.Description.Endpoints[0].Address).CreateChannel();
        }

        /// <summary>Another live process, ended with the server.</summary>
        public Process Spawn(string file, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            this.processes.Add(process);
            return process;
        }

        public void Dispose()
        {
            this.Core.Stop();
            this.Core.Dispose();
            // Only processes still running are killed, but the code waits on every spawned process
            // so none outlives the server.
            this.processes.ForEach(p => { if (!p.HasExited) p.Kill(); p.WaitForExit(); });
            IoC.Resolve<IAppMutex>().ReleaseLock();
        }
    }
}
