/*
 * Loads settings from appsettings.json and environment variables, then runs
 * SDMXReturnValidationService as a hosted service inside a generic host that can run as a Windows
 * service. A bootstrap Serilog logger is built from those settings first so startup can be logged.
 * The host then reconfigures Serilog from its own configuration. Any exception thrown while
 * building or running the host is logged as fatal and not rethrown.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace SDMXReturnValidationService
{
    public class Program
    {
        public static void Main(string[] args)
        {

            var configurationBuilder = new ConfigurationBuilder();
            configurationBuilder.AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                                .AddEnvironmentVariables();
            var configurationRoot = configurationBuilder.Build();
            // The bootstrap logger covers the time before the host exists; the ConfigureLogging
            // callback later replaces Log.Logger with one read from the host configuration.
            Log.Logger = new LoggerConfiguration()
                             .ReadFrom.Configuration(configurationRoot)
                             .CreateBootstrapLogger();
            try
            {

                IHostBuilder builder = Host.CreateDefaultBuilder(args)
                    .ConfigureServices((hostContext, services) => { services.AddHostedService<SDMXReturnValidationService>(); })
                    .ConfigureLogging((hostContext, builder) => { builder.ConfigureSerilog(hostContext.Configuration); })
                    .UseSerilog();
                // Under the Windows service control manager this ties the host lifetime to service
                // start and stop; otherwise the host runs as a console process.
                builder.UseWindowsService();
                Log.Information("Starting generation service.");
                var host = builder.Build();
                host.Run();
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Generation service failed initiation.");
            }
            finally
            {
                // Runs on both success and failure so buffered log events are written before the
                // process exits.
                Log.CloseAndFlush();
            }
        }
    }

}
