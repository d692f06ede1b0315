using System.Globalization;
using Microsoft.Extensions.Configuration;
using Serilog;
using Validator;
using WebiDEAL.Models;

// Checks one element instance with the element validator and prints whether it passed.
// Usage: <instanceLogId> <elementId> <elementName> <yyyy-MM-dd> [validationVersion]
if (args.Length < 4 || !int.TryParse(args[1], out var elementId)
    || !DateTime.TryParseExact(args[3], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var reportingDate))
{
    Console.Error.WriteLine("Usage: Validator.Example <instanceLogId> <elementId> <elementName> <yyyy-MM-dd> [validationVersion]");
    return 2;
}

// The service's settings (copied beside the program), overridden by environment variables.
var configuration = new ConfigurationBuilder()
    .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: false)
    .AddEnvironmentVariables()
    .Build();
Log.Logger = new LoggerConfiguration().MinimumLevel.Information().WriteTo.Console().CreateLogger();

var instanceLog = new ClsInstanceLog(configuration)
{
    Id = args[0],
    FormId = elementId,
    ElementName = args[2],
    ReportingDate = reportingDate,
    ValidationVersion = args.Length > 4 ? args[4] : null
};
bool passed = await new SDMXValidator(configuration).DimIdsValidator(instanceLog);
Console.WriteLine($"Instance {instanceLog.Id} (element {elementId}, {reportingDate:yyyy-MM-dd}): {(passed ? "passed" : "failed")}");
await Log.CloseAndFlushAsync();
return passed ? 0 : 1;
