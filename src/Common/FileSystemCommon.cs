using System;
using System.IO;

namespace BravaRex.Common
{
    public static class FileSystemCommon
    {
        /// <summary>
        /// The product's folder under the common application data folder.
        /// </summary>
        public static string IntelAppDataDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BravaRex", "Xtu"); }
        }

        public static string XtuLogDataDirectory
        {
            get { return Path.Combine(IntelAppDataDirectory, "Logs"); }
        }
    }
}
