using System.IO;
using System.Text.Json;

namespace Microsoft.AzurePercept.Agents.Common.Observability
{
    /// <summary>
    /// Keeps the observability settings in force, and puts those of the settings file in force
    /// when they change.
    /// </summary>
    public class Observer
    {
        private static readonly Observer Instance = new Observer();
        private ExporterConfig config;

        private Observer()
        {
        }

        public static Observer GetInstance()
        {
            return Instance;
        }

        public void Init(ExporterConfig config)
        {
            this.config = config;
            AppLogging.Level = config.LogLevel;
        }

        /// <summary>
        /// Reads the settings file; a missing or unreadable file throws.
        /// </summary>
        /// <returns>what changed, or that nothing did.</returns>
        public string CheckConfigForUpdate()
        {
            var update = JsonSerializer.Deserialize<ExporterConfig>(File.ReadAllText(this.config.ConfigFile));
            if (update.LogLevel == this.config.LogLevel)
            {
                return $"no change: logLevel is {this.config.LogLevel}";
            }

            var change = $"logLevel changed from {this.config.LogLevel} to {update.LogLevel}";
            this.config.LogLevel = update.LogLevel;
            AppLogging.Level = update.LogLevel;
            return change;
        }
    }
}
