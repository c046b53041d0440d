using System.Reflection;

namespace ElsaNix.Web.API.Structure
{
    // The server's own release, read at runtime from the assembly's informational
    // version, falling back to the assembly version.
    // MinClientVersion is the oldest client version the API is compatible with.
    public static class AppVersion
    {
        public const string MinClientVersion = "1.0.0";

        private static string ReadServerVersion()
        {
            var assembly = typeof(AppVersion).Assembly;
            var informational = assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
            {
                // Drops build metadata after '+'
                return informational.Split('+')[0];
            }
            var version = assembly.GetName().Version;
            return version != null
                ? $"{version.Major}.{version.Minor}.{version.Build}"
                : "0.0.0";
        }

        /// <summary>
        /// Read once, when the type is first used.
        /// </summary>
        public static string Server { get; } = ReadServerVersion();
    }
}
