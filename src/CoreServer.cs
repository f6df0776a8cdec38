using BravaRex.Common;
using BravaRex.Core.Server.AppMutex;
using BravaRex.XtuApplication;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Security.Principal;

namespace BravaRex.Core.Server
{
    /// <summary>
    /// Server initialization flow:
    /// 1. Register interface type
    /// 2. Register instance of interface
    /// 3. UnityInitialize runs which tries to resolve dependencies in the constructors
    /// </summary>
    public class CoreServer : ICoreServer, IDisposable
    {
        /// <summary>
        /// Shared singleton; Stop and Dispose both dispose it, so it is not reusable after either
        /// runs.
        /// </summary>
        private ServiceStateNotification stateNotifier = ServiceStateNotification.Instance;

        #region supported feature tracking

        /// <summary>
        /// Stays QueryFailed when service info carries no compatibility entry, which Start treats
        /// like Ok and so still opens every endpoint.
        /// </summary>
        private SystemCompatibility systemCompatibilityFlags = SystemCompatibility.QueryFailed;

        #endregion

        #region remoting services

        /// <summary>
        /// Null until Init resolves it, and it stays null when Init returns early on the mutex or
        /// compatibility checks.
        /// </summary>
        private ITuning tuningInterface = null;
        private IMonitoring monitoringInterface = null;
        private IServiceInformation serviceInfoInterface = null;
        /// <summary>
        /// The remoted wrappers also stay null on an early Init return; Start would then build
        /// hosts around null instances.
        /// </summary>
        private IXtuTuning remotedTuningInterface = null;
        private IXtuMonitoring remotedMonitoringInterface = null;
        private IXtuServiceInfo remotedServiceInfoInterface = null;
        private IXtuEvents remotedXtuResetEventsInterface = null;
        private ServiceHost tuningServiceHost = null;
        private ServiceHost monitoringServiceHost = null;
        private ServiceHost serviceInfoServiceHost = null;
        private ServiceHost xtuEventServiceHost = null;

        #endregion

        #region Init/Teardown/Disposal of the service object

        /// <summary>
        /// Object instance locking option
        /// </summary>
        private object _initLock = new object();

        /// <summary>
        /// Guards Dispose(bool) so managed cleanup runs at most once.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Default destructor
        /// </summary>
        ~CoreServer() //-V3509
        {
            // Finalizer path passes false, so no managed objects are touched from the finalizer
            // thread.
            Dispose(false);
        }

        #endregion

        /// <summary>
        /// List of libraries to load via Unity Container library init framework
        /// </summary>
        private string[] libraryInitializer =
        {
            "HardwareServices",
            "HardwareAccess",
            "XtuApplication"
        };

        /// <summary>
        /// Gets the instance of Object that implements Tuning
        /// </summary>
        public IXtuTuning Tuning
        {
            get
            {
                return this.remotedTuningInterface;
            }
        }

        /// <summary>
        /// Gets the instance of Object that implements Monitoring
        /// </summary>
        public IXtuMonitoring Monitoring
        {
            get
            {
                return this.remotedMonitoringInterface;
            }
        }

        /// <summary>
        /// Gets the instance of Object that implements Service Information
        /// </summary>
        public IXtuServiceInfo ServiceInformation
        {
            get
            {
                return this.remotedServiceInfoInterface;
            }
        }

        /// <summary>
        /// Gets the instance of Object that implements the XTU events
        /// </summary>
        public IXtuEvents XtuResetEvents
        {
            get
            {
                return this.remotedXtuResetEventsInterface;
            }
        }

        /// <summary>
        /// Register system for all interfaces displayed as properties.
        /// Then execute the initialization framework for all registered libraries to construct and initialize all registered interfaces
        /// </summary>
        /// <param name="libraryName">library that has the simulator file parameter</param>
        /// <param name="simulatorFile">name of the simulator file parameter</param>
        /// <param name="simulationFilePath">file path to the simulation config file</param>
        public void DirectInitialize(string libraryName, string simulatorFile, string simulationFilePath)
        {
            // Initialize passes this parameter on in place of the default of the same library and name.
            var config = new List<ConfigurationParameter>
            {
                new ConfigurationParameter
                {
                    LibraryName = libraryName,
                    ParameterName = simulatorFile,
                    ParameterValue = simulationFilePath,
                }
            };

            this.Initialize(config);
        }

        public event Action ServiceStopRequested = delegate { };

        /// <summary>
        /// Static and shared by every instance; Initialize overwrites its runningAsService value in
        /// place, so a later instance inherits the last caller's setting.
        /// </summary>
        private static List<ConfigurationParameter> defaultLibraryConfiguration = new List<ConfigurationParameter>
        {
            new ConfigurationParameter
            {
                LibraryName = null, // don't require a library since it doens't have any parameters
                ParameterName = "runningAsService",
                ParameterValue = false,
            },

           new ConfigurationParameter
            {
                LibraryName = "HardwareServices",
                ParameterName = "enableHardwareRecording",
                ParameterValue = true,
            },

           new ConfigurationParameter
            {
                LibraryName = "HardwareServices",
                ParameterName = "simulatorFile",
                ParameterValue = System.IO.Path.Combine(FileSystemCommon.IntelAppDataDirectory, "system.txt")
            },
        };

        /// <summary>
        /// A null list or one without "runningAsService" leaves the default of false in place.
        /// </summary>
        public void Initialize(List<ConfigurationParameter> configList)
        {
            lock (this._initLock)
            {
                Log.LogImportant("Initializing Core Server");
                var config = new List<ConfigurationParameter>(defaultLibraryConfiguration);

                if (configList != null)
                {
                    // runningAsService is copied into the shared defaults; every other entry of
                    // configList takes the place of the default of the same library and name.
                    foreach (var entry in configList.Where(p => p.ParameterName != "runningAsService"))
                    {
                        config.RemoveAll(p => p.LibraryName == entry.LibraryName && p.ParameterName == entry.ParameterName);
                        config.Add(entry);
                    }
                    var configParam = configList.FirstOrDefault(p => p.ParameterName == "runningAsService");
                    if (configParam != null)
                    {
                        var param = defaultLibraryConfiguration.FirstOrDefault(p => p.ParameterName == "runningAsService");
                        if (param != null)
                        {
                            param.ParameterValue = configParam.ParameterValue;
                        }
                    }
                }

                // Init may return early after raising ServiceStopRequested, so "Core Server
                // Initialized" is logged even then.
                Init(config);

                Log.LogImportant("Core Server Initialized");
            }
        }

        /// <summary>
        /// Releases all resources used by the server
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Finalizer suppressed because Dispose(true) already released the managed resources.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Bring the service host online to service requests
        /// </summary>
        public void Start()
        {
            lock (this._initLock)
            {
                // One binding instance serves all four endpoints, so all of them accept only the
                // administrators group added below.
                var binding = new CustomNamedPipeBinding();
                binding.AddUserOrGroup(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
                // Named pipe channels stay open indefinitely while clients are idle.
                binding.ReceiveTimeout = TimeSpan.MaxValue;

                // Null checks make repeated Start calls open each host only once.
                if (this.serviceInfoServiceHost == null)
                {
                    Log.LogImportant("Starting Service Info Remoting Service");

                    this.serviceInfoServiceHost = new ServiceHost(this.remotedServiceInfoInterface);
                    this.serviceInfoServiceHost.AddServiceEndpoint(typeof(IXtuServiceInfo),
                                                                 binding,
                                                                 "net.pipe://localhost/ExtremeTuningUtility/ServiceInfo");
                    this.serviceInfoServiceHost.Open();
                }

                // Tuning, monitoring and event hosts open only on Ok or QueryFailed; on other
                // flags only the service info endpoint is served. They are created together, so
                // the tuning host alone stands for all three.
                if (this.tuningServiceHost == null && (this.systemCompatibilityFlags == SystemCompatibility.Ok || this.systemCompatibilityFlags == SystemCompatibility.QueryFailed))
                {
                    Log.LogImportant("Starting Tuning Remoting Service");

                    this.tuningServiceHost = new ServiceHost(this.remotedTuningInterface);
                    this.tuningServiceHost.AddServiceEndpoint(typeof(IXtuTuning),
                                                                 binding,
                                                                 "net.pipe://localhost/ExtremeTuningUtility/Tuning");
                    this.tuningServiceHost.Open();

                    Log.LogImportant("Starting Monitoring Remoting Service");
                    this.monitoringServiceHost = new ServiceHost(this.remotedMonitoringInterface);
                    this.monitoringServiceHost.AddServiceEndpoint(typeof(IXtuMonitoring),
                                                                 binding,
                                                                 "net.pipe://localhost/ExtremeTuningUtility/Monitoring");
                    this.monitoringServiceHost.Open();

                    Log.LogImportant("Starting XTU Events Remoting Service");
                    this.xtuEventServiceHost = new ServiceHost(this.remotedXtuResetEventsInterface);
                    this.xtuEventServiceHost.AddServiceEndpoint(typeof(IXtuEvents),
                                                                 binding,
                                                                 "net.pipe://localhost/ExtremeTuningUtility/Event");
                    this.xtuEventServiceHost.Open();
                }
            }
        }

        public void Stop()
        {
            lock (this._initLock)
            {
                // Monitoring stops before hosts are torn down so it is no longer producing data
                // for endpoints being aborted.
                if (monitoringInterface != null && monitoringInterface.IsRunning)
                    monitoringInterface.Stop();

                if (this.tuningServiceHost != null)
                {
                    Log.LogImportant("Aborting Tuning Service Host");

                    // Abort drops connections immediately instead of waiting for in-flight calls
                    // as Close would.
                    this.tuningServiceHost.Abort();
                }

                if (this.monitoringServiceHost != null)
                {
                    Log.LogImportant("Aborting Monitoring Service Host");

                    this.monitoringServiceHost.Abort();
                }

                if (this.serviceInfoServiceHost != null)
                {
                    Log.LogImportant("Aborting Service Information host");

                    this.serviceInfoServiceHost.Abort();
                }

                if (this.xtuEventServiceHost != null)
                {
                    Log.LogImportant("Aborting Service Information host");

                    this.xtuEventServiceHost.Abort();
                }

                // tell other services that service is ending 
                this.stateNotifier.NotifyServiceShutDown();
                // Disposed here and again in Dispose(true), so Stop followed by Dispose calls it
                // twice.
                this.stateNotifier.Dispose();

            }
        }

        /// <summary>
        /// Order matters: logging, then the app mutex check, then IPF role activation before
        /// library init, then resolving interfaces that library init registers.
        /// </summary>
        private void Init(List<ConfigurationParameter> config)
        {
            Log.Initialize("XtuCore", FileSystemCommon.XtuLogDataDirectory);

            #region Server Mutex related Code

            // register the app mutex interface connect to this process
            IoC.RegisterSingleton<IAppMutex, PerformanceTuningAppMutex>();
            // Resolved as a singleton so the same instance is later given to XtuMonitoringImpl.
            IAppMutex appMutex = IoC.Resolve<IAppMutex>();
            // Subscribed before the lock query so an acquisition by another process after the
            // check still triggers shutdown.
            appMutex.AppMutexAcquired += this.OnAppMutexAcquired;
            // Another process holding the mutex stops the service before any hardware library
            // starts.
            if (appMutex.Supported && appMutex.QueryLockState() == true)
            {
                Log.LogWarning("Performance tuning application mutex has already been acquired - service is shutting down");
                this.ServiceStopRequested();
                return; // don't continue with service initialization.
            }
            

            #endregion

            // this is needed to keep track of when the system is going to sleep/restarting/etc
            // This class will then update any services in their message pumps that may need to do something based on the current change
            IoC.RegisterInstance<IServiceStateNotification>(this.stateNotifier);


            #region Common Library Configuration 

            // register security interface and register the data level for with the instance with an explicit to catch registration errors early instead of failing later during service initialization.
            IoC.RegisterSingleton<ISecurityCheck, SecurityCheck>();
            IoC.RegisterSingleton<Common.Privileges.IPrivilege, Common.Privileges.Privilege>();
            IoC.RegisterSingleton<IRegistryAbstraction, RegistryAbstraction>();

            IoC.RegisterSingleton<HardwareServices.IIpfRegistryInjection, IpfRegistryInjection>();

            var ipfInjector = IoC.Resolve<HardwareServices.IIpfRegistryInjection>();
            // Blocks for up to 31 attempts 1000 ms apart, about 30 seconds, unless stopped early
            // or cut short by the fast timeout check.
            ipfInjector.ActivateXTURoleInIPF(30, 1000);

            #endregion

            // initialize library init framework
            UnityInitialization.Initialize(this.libraryInitializer, config);

            #region Server Initialization

            var runningAsServiceParam = config.FirstOrDefault((x) => x.ParameterName == "runningAsService");
            // Always holds, as Initialize always passes the entry of defaultLibraryConfiguration.
            Contract.Assert(runningAsServiceParam != null, "ConfigurationParameter 'runningAsService' cannot be null.");

            this.serviceInfoInterface = IoC.Resolve<IServiceInformation>();

            Contract.Assert(this.serviceInfoInterface != null, "Resolved system info interface must not be null");

            // setup remote interfaces so clients can query service info.
            this.remotedServiceInfoInterface = new XtuServiceInfoImpl(this.serviceInfoInterface);

            // Compatibility is read from the service info dictionary; the value must parse as an
            // unsigned integer or Convert throws.
            Dictionary<string, string> serviceInfo = this.serviceInfoInterface.GetServiceInformation();

            // check if there are system compatibility problems
            string compatibilityValue = string.Empty;
            if (serviceInfo.TryGetValue("SystemCompatibilityFlags", out compatibilityValue))
            {
                // An entry of 0 maps to whatever SystemCompatibility value 0 is; a missing entry
                // keeps QueryFailed.
                this.systemCompatibilityFlags = (SystemCompatibility)Convert.ToUInt64(compatibilityValue);
            }

            // ensure we are running on a platform we support
            if ((this.systemCompatibilityFlags != SystemCompatibility.Ok) &&
               (this.systemCompatibilityFlags != SystemCompatibility.QueryFailed))
            {
                // Service info stays usable, but tuning, monitoring and events are never created,
                // and Start will not host them.
                string logString = "Platform compatibility check failure - service is limited due to incompatible windows feature";
                List<string> compatFeatures = this.serviceInfoInterface.GenerateFeatureIssueList();
                // Plural suffix when more than one feature is listed, e.g. "features: A, B"
                // against "feature: A".
                logString += (compatFeatures.Count() > 1) ? "s: " : ": ";

                logString += string.Join(", ", compatFeatures.ToArray());
                Log.LogError(logString);
                return;
            }

            // Query failure is logged but tuning still proceeds as if compatible.
            if (SystemCompatibility.QueryFailed == this.systemCompatibilityFlags)
            {
                Log.LogError("Platform compatibility check error - Unable to contact driver to check platform settings");
            }


            // instantiate the system interfaces and wire up to remote interfaces.
            this.tuningInterface = IoC.Resolve<ITuning>();
            this.monitoringInterface = IoC.Resolve<IMonitoring>();
            var appPersistence = IoC.Resolve<IApplicationPersistence>();

            // initialize these to catch interface initialization errors early.
            Contract.Assert(this.tuningInterface != null, "Resolved tuning interface must not be null");
            Contract.Assert(this.monitoringInterface != null, "Resolved monitoring interface must not be null");

            // The events wrapper is built first and subscribes to tuning and monitoring events in
            // its constructor.
            this.remotedXtuResetEventsInterface = new XtuEventsImpl(this.tuningInterface, this.monitoringInterface, stateNotifier);
            this.remotedTuningInterface = new XtuTuningImpl(this.tuningInterface, IoC.Resolve<ISecurityCheck>());
            this.remotedMonitoringInterface = new XtuMonitoringImpl(this.monitoringInterface, appMutex);

            #endregion
        }

        /// <summary>
        /// Event handler for when the app mutex has been acquired.  
        /// </summary>
        /// <param name="thisProcess">This process has aquired the mutex if true.  Another process has aquired it if false.</param>
        private void OnAppMutexAcquired(bool thisProcess)
        {
            // Shutdown only when another process wins; acquisition by this process needs no
            // action.
            if (thisProcess == false)
            {
                Log.LogCritical("Another process has acquired the performance tuning application mutex - shutting down service");
                ServiceStopRequested();
            }
        }

        /// <summary>
        /// IDisposable pattern in C# 2.0 - See Effective C#, Item 19 
        /// </summary>
        /// <param name="disposing">Indicates if managed object need disposal in addition to the internal state.</param>
        private void Dispose(bool disposing)
        {
            // Shares the init lock so disposal cannot interleave with Initialize, Start or Stop.
            lock (this._initLock)
            {
                if (!this.disposed)
                {
                    if (disposing)
                    {
                        // clean up all managed objects 
                        // Note: xtu framework may throw when disposing of the object!
                        ((IDisposable)this.tuningServiceHost)?.Dispose();
                        ((IDisposable)this.monitoringServiceHost)?.Dispose();
                        ((IDisposable)this.serviceInfoServiceHost)?.Dispose();
                        ((IDisposable)this.xtuEventServiceHost)?.Dispose();
                        ((IDisposable)this.remotedMonitoringInterface)?.Dispose();
                        // The remoted tuning, service info and event wrappers are not disposed
                        // here.
                        this.stateNotifier?.Dispose();
                    }

                    disposed = true;
                }
            }
        }
    }
}
