/*
 * Runs the core server in a console until it is stopped, handing every library the
 * runningAsService flag through a parameter with no library name.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BravaRex.Common;

namespace BravaRex.Core.Server
{
    /// <summary>
    /// Console host of the service: runs the core server until a stop is requested or Ctrl+C.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            using (var server = new CoreServer())
            {
                var stopRequested = new ManualResetEvent(false);
                server.ServiceStopRequested += () => stopRequested.Set();
                Console.CancelKeyPress += (sender, e) =>
                {
                    // Cancelling the default Ctrl+C handling keeps the process alive, so Stop and
                    // Dispose still run.
                    e.Cancel = true;
                    stopRequested.Set();
                };

                server.Initialize(new List<ConfigurationParameter>
                {
                    new ConfigurationParameter { ParameterName = "runningAsService", ParameterValue = true },
                });
                // A stop requested while Initialize ran skips Start but still reaches Stop below.
                if (!stopRequested.WaitOne(0))
                {
                    server.Start();
                }

                // Blocks until either the server or Ctrl+C sets the event.
                stopRequested.WaitOne();
                server.Stop();
            }
        }
    }
}
