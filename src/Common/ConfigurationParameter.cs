namespace BravaRex.Common
{
    /// <summary>
    /// A parameter handed to a library's initializer; a null LibraryName goes to every library.
    /// </summary>
    public class ConfigurationParameter
    {
        public string LibraryName { get; set; }

        public string ParameterName { get; set; }

        public object ParameterValue { get; set; }
    }
}
