using System.Data;
using CommonClass;
using Microsoft.Extensions.Configuration;
using Serilog;
using Validator;
using WebiDEAL.Models;

// Checks one element instance with the element validator and prints whether it passed.
// Usage: <instanceLogId>; the element, reporting date and version come from its SDMX instance log row.
if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: Validator.Example <instanceLogId>");
    return 2;
}

// The service's settings (copied beside the program), overridden by environment variables.
var configuration = new ConfigurationBuilder()
    .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: false)
    .AddEnvironmentVariables()
    .Build();
Log.Logger = new LoggerConfiguration().MinimumLevel.Information().WriteTo.Console().CreateLogger();

var row = new ClsSqlQuerys(configuration).SelectWithParameters(0,
    $"SELECT {ClsInstanceLog.Columns} FROM SDMX_INSTANCE_LOG WHERE ID = @id", ("id", args[0])).Rows.Cast<DataRow>().FirstOrDefault();
if (row == null)
{
    Console.Error.WriteLine($"No SDMX instance log row has id {args[0]}.");
    return 2;
}

var instanceLog = ClsInstanceLog.FromRow(configuration, row);
bool passed = await new SDMXValidator(configuration).DimIdsValidator(instanceLog);
Console.WriteLine($"Instance {instanceLog.Id} (element {instanceLog.FormId}, {instanceLog.ReportingDate:yyyy-MM-dd}): {(passed ? "passed" : "failed")}");
await Log.CloseAndFlushAsync();
return passed ? 0 : 1;
