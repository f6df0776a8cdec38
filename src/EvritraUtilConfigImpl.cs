/*
 * Exposes an IEvritraApp's overclocking settings and status through a single WCF service, passing
 * each call straight to the app. The constructor subscribes to the app's OcStateChanged event, and
 * each time it fires the service signals a named global event so other processes waiting on it
 * learn the configuration changed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;
using System.Threading;

using BravaRex.Common;
using BravaRex.XtuApplication.EvritraUtility;
using System.Security.AccessControl;
using BravaRex.XtuInterface;

namespace BravaRex.Core.Server
{
    /// <summary>
    /// One service instance handles all calls, so the constructor subscribes to OcStateChanged only
    /// once.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class EvritraUtilConfigImpl : IEvritraUtilConfig
    {
        private readonly IEvritraApp evritraApp;
        /// <summary>
        /// The Global\ prefix puts the event in the machine-wide kernel namespace, so processes in
        /// other sessions can open it.
        /// </summary>
        private const string ConfigChangeEventName = @"Global\EvritraAppConfigChangeEvent";

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Validation handled by assertion")]
        public EvritraUtilConfigImpl(IEvritraApp evritraApp)
        {
            Contract.Assert(evritraApp != null, "evritraApp must not be null");
            this.evritraApp = evritraApp;
            this.evritraApp.OcStateChanged += OnOcStateChanged;
        }

        public bool GetWatchdogRecoveryFlag()
        {
            return evritraApp.WatchdogRecovery;
        }

        public int GetSelectedProfileLevel()
        {
            return evritraApp.OcProfileLevel;
        }

        public void SetSelectedProfileLevel(int profileLevel)
        {
            evritraApp.OcProfileLevel = profileLevel;
        }

        public bool GetEvritraUtilitySupported()
        {
            return evritraApp.EvritraUtilitySupported;
        }

        public bool GetOverclockingEnabled()
        {
            return evritraApp.OverclockingEnabled;
        }

        public int GetMaximumProfileLevel()
        {
            return evritraApp.MaximumProfileLevel;
        }

        public decimal GetCurrentCpuFrequency()
        {
            return evritraApp.CpuFrequency;
        }

        private void OnOcStateChanged()
        {
            try
            {
                // OpenExisting never creates the event, so it can be signalled only after a
                // listener has created it. Modify is the right that Set requires.
                using (var configChangedEvent = EventWaitHandle.OpenExisting(ConfigChangeEventName, EventWaitHandleRights.Modify))
                {
                    configChangedEvent.Set();
                }
            }
            catch (WaitHandleCannotBeOpenedException) { } // This means there's no-one who cares about the event
            catch (Exception e)
            {
                // Other failures are logged and swallowed so they do not propagate out of the
                // app's event raise.
                Log.LogError($"{e}Exception caught attempting to propagate config change event across remoting boundary");
            }
        }
    }
}
