/*
 * Registers this library's implementations as container singletons and records whether it runs
 * inside the service.
 */
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;

namespace BravaRex.XtuApplication
{
    public static class LibraryInitializer
    {
        /// <summary>
        /// Only a service restores the user's settings at start.
        /// </summary>
        internal static bool RunningAsService { get; private set; }

        public static void Initialize(List<ConfigurationParameter> parameters)
        {
            // Only a boxed true counts; a missing parameter, false or the string "true" leave it
            // false.
            RunningAsService = Equals(parameters.FirstOrDefault(p => p.ParameterName == "runningAsService")?.ParameterValue, true);

            IoC.RegisterSingleton<IApplicationPersistence, ApplicationPersistence>();
            // Tuning's constructor reads RunningAsService, so it must be set before the first
            // resolve.
            IoC.RegisterSingleton<ITuning, Tuning>();
            IoC.RegisterSingleton<IMonitoring, Monitoring>();
            IoC.RegisterSingleton<IServiceInformation, ServiceInformation>();
        }
    }
}
