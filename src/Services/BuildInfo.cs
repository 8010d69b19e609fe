using System.Reflection;

namespace VisualNavigator.Services
{
    /// <summary>
    /// Exposes build/version information stamped onto the executing assembly.
    /// BuildTimestampUtc is read from the "BuildTimestampUtc" assembly metadata
    /// entry; ProductVersion is the assembly version (major.minor.build).
    /// </summary>
    public static class BuildInfo
    {
        /// <summary>
        /// Falls back to a fixed text when the metadata entry is missing or blank, so the property
        /// is never empty.
        /// </summary>
        private static string ReadBuildTimestamp()
        {
            var assemblyValue = Assembly.GetExecutingAssembly()
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "BuildTimestampUtc")?.Value;
            if (!string.IsNullOrWhiteSpace(assemblyValue))
                return assemblyValue;

            return "unknown build time";
        }

        /// <summary>
        /// Both values are read once, when the class is first used.
        /// </summary>
        public static string BuildTimestampUtc { get; } = ReadBuildTimestamp();

        public static string ProductVersion { get; } = Assembly.GetExecutingAssembly()
            .GetName().Version?.ToString(3) ?? "unknown";
    }
}
