using Microsoft.Extensions.Logging;

namespace Microsoft.AzurePercept.Agents.Common.Observability
{
    /// <summary>
    /// Writes the agents' log lines to the console, with the calling type as the category, and
    /// only at or above the level in force.
    /// </summary>
    public static class AppLogging
    {
        private static readonly ILoggerFactory Factory = LoggerFactory.Create(builder => builder.AddConsole().SetMinimumLevel(LogLevel.Trace));

        /// <summary>
        /// The level in force; the observer sets it from the observability settings.
        /// </summary>
        public static LogLevel Level { get; set; } = LogLevel.Information;

        public static void LogInformation<T>(string message)
        {
            Log<T>(LogLevel.Information, message);
        }

        public static void LogError<T>(string message)
        {
            Log<T>(LogLevel.Error, message);
        }

        private static void Log<T>(LogLevel level, string message)
        {
            if (level >= Level)
            {
                Factory.CreateLogger<T>().Log(level, message);
            }
        }
    }
}
