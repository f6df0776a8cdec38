/*
 * Calls the native IPF function that registers this executable's directory under the key XtuDir,
 * and retries until it succeeds, reports that a restart is needed, runs out of attempts or a
 * pre-shutdown notification arrives. It records the outcome in Status. CoreServer.Init calls
 * ActivateXTURoleInIPF(30, 1000) before the library init framework runs, so service startup waits
 * on this loop.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using System.Threading;
using BravaRex.Common;
using BravaRex.HardwareServices;
using System.Management;

namespace BravaRex.Core.Server
{
    public class IpfRegistryInjection : IIpfRegistryInjection
    {
        /// <summary>
        /// These two return codes end the retry loop; any other value counts as a failure and is
        /// retried.
        /// </summary>
        private const UInt32 CR_SUCCESS = 0;

        private const UInt32 CR_NEED_RESTART = 34;

        private IServiceStateNotification _serviceNotification;

        [DllImport("NativeServiceUtilities.dll", SetLastError = false, BestFitMapping = false)]
        static extern UInt32 IpfCore_SetAppDir(string keyName, string dirpath);

        private bool _stopRequested = false;
        /// <summary>
        /// Read once from the registry abstraction. When it is true, the loop checks after the
        /// third failed attempt whether the IPF driver is present, and gives up if it is not.
        /// </summary>
        private bool _fastTimeout = true;

        public IpfRegistryInjection(IServiceStateNotification serviceNotification, IRegistryAbstraction registry)
        {
            this._serviceNotification = serviceNotification;
            this._serviceNotification.OnServicePreShutDown += this.OnServicePreShutDown;
            this._fastTimeout = registry.ShortIpfTimeout;
        }

        /// <summary>
        /// The retry loop checks this flag at the top of each pass, so a shutdown ends the retries
        /// once the current sleep and call have finished.
        /// </summary>
        private void OnServicePreShutDown(object sender, EventArgs e)
        {
            this._stopRequested = true;
        }

        /// <summary>
        /// Gets status of writing the paths to the registry that ipf uses as a workaround for a bug in ipf where it causes a delay login if it's
        /// out of date or missing.  This status can be queried by the hardware services layer to know if it is safe to access the drivers.
        /// </summary>
        public IpfRegistryInjectionStatus Status
        {
            get;
            private set;
        }

        public void ActivateXTURoleInIPF(int retries, int retryInterval)
        {
            // Starts at a value that is neither CR_SUCCESS nor CR_NEED_RESTART, so the loop runs
            // at least once. Counting from 0 up to retries allows retries + 1 calls: 30 and 1000
            // give up to 31 calls, with a one-second sleep before each call after the first.
            var returnCode = (UInt32)1;
            int currentRetryCount = 0;

            while (returnCode != CR_SUCCESS &&
                   returnCode != CR_NEED_RESTART &&
                   currentRetryCount <= retries &&
                   this._stopRequested == false)
            {
                if (currentRetryCount > 0)
                {
                    Log.LogWarning("Failed to activate XTU role in IPF ({0}). Retrying...", returnCode);
                    Thread.Sleep(retryInterval);
                }

                // This runs before the fourth call, after three failures; returning here leaves
                // the switch below unreached.
                if (this._fastTimeout == true && currentRetryCount == 3)
                {
                    if (this.CheckIfIpfIsInstalled() == false)
                    {
                        Log.LogError("IPF is not installed and fast timeout is enabled. XTU role activation in IPF will not be attempted.");
                        this.Status = IpfRegistryInjectionStatus.FailedOther;
                        return;
                    }
                }

                // wrap calls to code that may be compiled out.
                try
                {
                    // If this throws, returnCode keeps its previous value, which still counts as a
                    // failure and is retried.
                    returnCode = IpfCore_SetAppDir("XtuDir", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                }
                catch (Exception e)
                {
                    Log.LogWarning(e.Message);
                    Log.LogWarning(e.StackTrace);
                }

                currentRetryCount++;
            }

            // Also reached when the stop flag ended the loop, in which case the last returned code
            // decides; if no call was made, the initial value of 1 gives FailedOther.
            switch (returnCode)
            {
                case CR_SUCCESS:
                    this.Status = IpfRegistryInjectionStatus.Success;
                    Log.LogInformation("XTU role activated in IPF");
                    break;

                case CR_NEED_RESTART:
                    this.Status = IpfRegistryInjectionStatus.FailedOld;
                    Log.LogError("A system restart is required to activate XTU role in IPF.");
                    break;

                default:
                    this.Status = IpfRegistryInjectionStatus.FailedOther;
                    Log.LogError("Failed to activate XTU role in IPF.");
                    break;
            }
        }

        private bool CheckIfIpfIsInstalled()
        {
            try
            {
                // Any matching system driver row counts as installed.
                var query = "SELECT * FROM Win32_SystemDriver WHERE Name = 'ipf_cpu'";

                using (var worker = new ManagementObjectSearcher(query))
                {
                    using (var col = worker.Get())
                    {
                        return col.Count > 0;
                    }
                }
            }
            catch (Exception e)
            {
                // Returning true when the query fails keeps ActivateXTURoleInIPF retrying instead
                // of stopping early.
                Log.LogError("Got exception when checking if IPF is installed: " + e.Message);

                // Cannot tell if it is installed, so assume that it is
                return true;
            }
        }
    }
}
