using BravaRex.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;

namespace BravaRex.Core.Server
{   
    /// <summary>
    /// Support for XTU service information.
    /// The class has an internal reference to the service information control which provides
    /// the hardware support for this functionality.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class XtuServiceInfoImpl : IXtuServiceInfo
    {
        /// <summary>
        /// With a null info, this and both maps stay null, and every method below that uses them
        /// throws NullReferenceException.
        /// </summary>
        private XtuApplication.IServiceInformation systemInfo;
        private Dictionary<string, string> items;
        private Dictionary<string, Func<string>> dynamicItems;

        /// Constructor builds XTU Service Information based on provided service information
        /// interface implementation.
        /// @param[in] info
        /// Service Information interface implementation to power this functionality
        public XtuServiceInfoImpl(XtuApplication.IServiceInformation info)
        {
            if (info != null)
            {
                systemInfo = info;
                items = systemInfo.GetServiceInformation();
                dynamicItems = systemInfo.GetDynamicServiceInformation();
            }
        }

        /// <summary>
        /// Check iso registry and update service items
        /// </summary>
        public void CheckForIsoSupportWithRegistryKey()
        {
            // Both maps are fetched again after the check, so later lookups see what the check
            // left.
            systemInfo.CheckForIsoSupportWithRegistryKey();
            items = systemInfo.GetServiceInformation();
            dynamicItems = systemInfo.GetDynamicServiceInformation();
        }

        /// <summary>
        /// Service information lookup interface implementation.
        /// Returns the current value for the service information item with the ID provided.
        /// \param[in] itemId
        ///  Item identifier to lookup the service information
        /// \returns
        ///  Current value for the service information requested
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification="Parameter is guaranteed not null by interface user.")]
        public string LookupItem(string itemId)
        {
            // Dynamic items win over static items with the same id and are computed afresh on each
            // lookup. An unknown id gives string.Empty. A null itemId makes ContainsKey throw
            // ArgumentNullException.
            string result = string.Empty;

            if (dynamicItems.ContainsKey(itemId))
            {
                result = dynamicItems[itemId]();
            }
            else if (items.ContainsKey(itemId))
            {
                result =  items[itemId];
            }

            return result;
        }

        /// <summary>
        /// Implementation of interface to connect to XTU Service Information interface.
        /// This is a stateless connection - only tracked to manage connection for specific clients.
        /// </summary>
        public bool Connect()
        {
            // Nothing is tracked, and this always returns true.
            return true;
        }

        /// <summary>
        /// Return state of Watchdog
        /// </summary>
        /// <returns></returns>
        public bool IsWatchdogRunning()
        {
            return systemInfo.IsWatchdogRunning();
        }

        /// <summary>
        /// Return list of features that are not supported
        /// </summary>
        /// <returns></returns>
        public List<string> GenerateFeatureIssueList()
        {
            return systemInfo.GenerateFeatureIssueList();
        }

        /// <summary>
        /// Get reboot settings
        /// </summary>
        /// <param name="rebootOption"></param>
        /// <returns></returns>
        public bool GetXtuRebootOption(XtuRebootOption rebootOption)
        {
            return systemInfo.GetXtuRebootOption(rebootOption);
        }

        /// <summary>
        /// Set reboot option
        /// </summary>
        /// <param name="rebootOption"></param>
        /// <param name="val"></param>
        public void SetXtuRebootOption(XtuRebootOption rebootOption, bool val)
        {
            systemInfo.SetXtuRebootOption(rebootOption, val);
        }

    }
}
