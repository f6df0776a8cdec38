/*
 * Reads the product's on/off switches from the machine-wide registry key, falling back to a
 * per-switch default when the key or value is absent.
 */
using Microsoft.Win32;

namespace BravaRex.Common
{
    public interface IRegistryAbstraction
    {
        bool ShortIpfTimeout { get; }

        bool IsoSupported { get; }
    }

    /// <summary>
    /// The product's settings under HKLM\SOFTWARE: DWORD values, non-zero meaning true.
    /// </summary>
    public class RegistryAbstraction : IRegistryAbstraction
    {
        public const string KeyPath = @"SOFTWARE\BravaRex\Xtu";

        public bool ShortIpfTimeout
        {
            // A missing value reads as true; only an explicit zero turns it off.
            get { return ReadFlag("ShortIpfTimeout", true); }
        }

        public bool IsoSupported
        {
            get { return ReadFlag("IsoSupported", false); }
        }

        private static bool ReadFlag(string name, bool missingValue)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath))
            {
                object value = key?.GetValue(name);
                // A stored 2 reads as true and a stored 0 as false.
                return value == null ? missingValue : System.Convert.ToInt32(value) != 0;
            }
        }
    }
}
