/*
 * Keeps named string settings in memory and in a name=value text file, loading the file once at
 * construction and rewriting all of it on every change.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BravaRex.Common;

namespace BravaRex.XtuApplication
{
    /// <summary>
    /// Settings kept as name=value lines in a plain file in the application data folder.
    /// </summary>
    public class ApplicationPersistence : IApplicationPersistence
    {
        private readonly string settingsFile = Path.Combine(FileSystemCommon.IntelAppDataDirectory, "settings.txt");
        private readonly Dictionary<string, string> settings = new Dictionary<string, string>();

        public ApplicationPersistence()
        {
            if (File.Exists(this.settingsFile))
            {
                foreach (string line in File.ReadAllLines(this.settingsFile))
                {
                    int separator = line.IndexOf('=');
                    // Splitting at the first '=' keeps '=' in values, so a=b=c stores a with value
                    // b=c; lines without '=' or with an empty name are skipped, and a repeated
                    // name keeps its last value.
                    if (separator > 0)
                    {
                        this.settings[line.Substring(0, separator)] = line.Substring(separator + 1);
                    }
                }
            }
        }

        public string GetValue(string name)
        {
            lock (this.settings)
            {
                return this.settings.TryGetValue(name, out string value) ? value : null;
            }
        }

        public void SetValue(string name, string value)
        {
            lock (this.settings)
            {
                this.settings[name] = value;
                // The directory is created first so the first save also works when the folder does
                // not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(this.settingsFile));
                File.WriteAllLines(this.settingsFile, this.settings.Select(s => s.Key + "=" + s.Value));
            }
        }
    }
}
