using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog;

namespace SDMXReturnValidationService
{
    public static class LoggingBuilderExtensions
    {
        /// <summary>
        /// Configures the Serilog logger from the configuration file.
        /// </summary>
        /// <param name="loggingBuilder">The logging builder.</param>
        /// <param name="configuration">The configuration.</param>
        /// <returns></returns>
        public static ILoggingBuilder ConfigureSerilog(this ILoggingBuilder loggingBuilder,
            IConfiguration configuration)
        {
            // Replaces the global bootstrap logger with one built from host configuration;
            // UseSerilog sends host logging to Log.Logger.
            Log.Logger = new LoggerConfiguration()
                .ReadFrom.Configuration(configuration)
                .CreateLogger();
            // The builder is returned unchanged so the call can be chained.
            return loggingBuilder;
        }
    }
}
