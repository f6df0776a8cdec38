using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaRex.Common
{
    /// <summary>
    /// The library init framework: runs each library's initializer, which registers the
    /// library's implementations in IoC.
    /// </summary>
    public static class UnityInitialization
    {
        /// <summary>
        /// Runs BravaRex.&lt;name&gt;.LibraryInitializer.Initialize for each name in order, with the
        /// parameters meant for that library or for every library.
        /// </summary>
        public static void Initialize(string[] libraries, List<ConfigurationParameter> config)
        {
            foreach (string library in libraries)
            {
                Type initializer = Type.GetType("BravaRex." + library + ".LibraryInitializer");
                if (initializer == null)
                {
                    throw new InvalidOperationException("Unknown library: " + library);
                }

                Log.LogInformation("Initializing library {0}", library);
                var parameters = config.Where(p => p.LibraryName == null || p.LibraryName == library).ToList();
                initializer.GetMethod("Initialize").Invoke(null, new object[] { parameters });
            }
        }
    }
}
