/*
 * Validates one reporting instance end to end and returns true when it passes, including when only
 * warnings are found. DimIdsValidator builds a rule folder from configuration and the instance,
 * loads formula and error-message JSON, and fetches the instance's records through DimProducer. It
 * then runs the calculation engine, the DimId regex checks, and, at the same time, formula
 * evaluation and open-field checks, all over one shared dimValues dictionary. Findings are written
 * to an HTML report, and the outcome is recorded in the SDMX log and, for ControlToTable sources,
 * in the control table. Records are handled in one of two shapes: for type-dim forms, listed under
 * the TypeDimElements setting, records stay grouped by line item, and for other forms they are
 * grouped by dimension id.
 */
using CommonClass;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Serilog;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Validator.Data;
using Validator.Evaluator;
using Validator.ValidationWriter;
using WebiDEAL.Models;

namespace Validator
{
    /// <summary>
    /// Apart from the configuration and the isUpdated flag, the class holds no state between calls;
    /// database factories, log writers and evaluators are created fresh inside each method.
    /// </summary>
    public class SDMXValidator
    {
        /// <summary>
        /// Supplies the RepositoryPath, XmlDataBasePath and TypeDimElements settings, and is passed
        /// on to every helper object this class creates.
        /// </summary>
        private readonly IConfiguration _config;
        /// <summary>
        /// One contextual logger, passed to DimProducer, FormulaCalculation, ValidationReporter and
        /// FormulaEvaluator, so all their messages share the ClsInstanceLog context.
        /// </summary>
        readonly Serilog.ILogger logger = Log.ForContext<ClsInstanceLog>();

        /// <summary>
        /// Set to true at the start of the catch block of DimIdsValidator and changed there only by
        /// the control-table update, so the control-table error is logged only after an attempted
        /// update returned false in that call.
        /// </summary>
        bool isUpdated = true;

        /// <summary>
        /// Keeps the configuration only; no file or database is touched until a method is called.
        /// </summary>
        public SDMXValidator(IConfiguration configuration)
        {
            _config = configuration;
        }

        /// <summary>
        /// Returns false on validation errors or on any exception, and true otherwise. For example,
        /// 0 errors and 2 warnings still return true, after a report is written.
        /// </summary>
        public async Task<bool> DimIdsValidator(ClsInstanceLog instanceLog)
        {
            // The stopwatch started on the next line is only stopped on the report paths; its
            // elapsed time is never logged.
            logger.Information("=== Processing Instance: {InstanceId} ===", instanceLog.Id);
            var sw = Stopwatch.StartNew();

            var clsSdmxLog = new ClsSDMXLog(_config);

            try
            {
                // ----------------------------------------------------
                // Paths & setup
                // ----------------------------------------------------
                var swJsonRead = Stopwatch.StartNew();

                // A missing key becomes an empty string, so Path.Combine yields a shorter relative
                // path; ValidateDimIdsWithRegex returns early when either of these two values is
                // blank.
                string repositoryPath = _config["RepositoryPath"] ?? string.Empty;
                string databasePath = _config["XmlDataBasePath"] ?? string.Empty;
                // The form id as text serves as the element folder name under the database path
                // and as the output subfolder under SDMXOutput.
                string elementId = instanceLog?.FormId.ToString() ?? string.Empty;
                // FolderVersion location + fallback to 1.0.0
                var folderVersion = instanceLog?.ValidationVersion ?? "1.0.0";

                string validationsJsonPath;
                // With a selected version the folder is, for example,
                // Repo/Db/123/v2/ValidationRules/1.0.0; without one it is
                // Repo/Db/123/ValidationRules/1.0.0.
                if (!string.IsNullOrWhiteSpace(instanceLog?.VersionSelected))
                {
                    validationsJsonPath = Path.Combine(
                        repositoryPath,
                        databasePath,
                        elementId,
                        instanceLog.VersionSelected,
                        "ValidationRules",
                        folderVersion
                    );
                }
                else
                {
                    validationsJsonPath = Path.Combine(
                        repositoryPath,
                        databasePath,
                        elementId,
                        "ValidationRules",
                        folderVersion
                    );
                }

                // All three rule files share one folder, so changing the version parts above moves
                // all of them together.
                string independentFile = Path.Combine(validationsJsonPath, "Independent.json");
                string dependentFile = Path.Combine(validationsJsonPath, "Dependent.json");
                string errorMappingFile = Path.Combine(validationsJsonPath, "ErrorMessage.json");

                // These flags are passed on to the evaluators; a missing file turns off that whole
                // phase rather than raising an error.
                bool isIndependentCheck = File.Exists(independentFile);
                bool isDependentCheck = File.Exists(dependentFile);

                // A file whose content deserializes to null, such as the literal null, is treated
                // like a missing one and gives an empty list.
                List<Formula> independentEvalFormulas = isIndependentCheck
                    ? JsonConvert.DeserializeObject<List<Formula>>(File.ReadAllText(independentFile))
                      ?? new List<Formula>()
                    : new List<Formula>();

                // Dependent formulas feed two places: the calculation engine, and the evaluators,
                // which skip formulas of type CALCULATION.
                List<Formula> dependentFormulas = isDependentCheck
                    ? JsonConvert.DeserializeObject<List<Formula>>(File.ReadAllText(dependentFile))
                      ?? new List<Formula>()
                    : new List<Formula>();

                // Error mappings are optional; without the file an empty dictionary is handed to
                // FormulaEvaluator.
                Dictionary<string, string> errorMappings = File.Exists(errorMappingFile)
                    ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(errorMappingFile))
                      ?? new Dictionary<string, string>()
                    : new Dictionary<string, string>();

                swJsonRead.Stop();
                logger.Information("JSON reading completed in {Time} ms", swJsonRead.ElapsedMilliseconds);

                // ----------------------------------------------------
                // Fetch Data from DB
                // ----------------------------------------------------
                var swDbFetch = Stopwatch.StartNew();

                string elementName = instanceLog?.ElementName ?? string.Empty;
                // The element name is appended to a fixed table prefix; with an empty element name
                // the prefix alone is used as the table name.
                string elementNameDBT = "LND_FACT_EBR_" + elementName;

                // A setting of "101|205" gives [101, 205]. A non-numeric entry makes int.Parse
                // throw, which lands in the catch below and marks the instance XF.
                var typeDimElements = (_config.GetValue<string>("TypeDimElements") ?? "")
                    .Split('|', StringSplitOptions.RemoveEmptyEntries)
                    .Select(int.Parse)
                    .ToList();

                DimProducer dimProducer = new DimProducer(_config, logger);
                // Decides the record shape for everything that follows: the DB method used, the
                // evaluator overload, and how keys are read in the regex and open-field checks.
                var isTypeDim = typeDimElements.Contains(instanceLog.FormId);

                // For type-dim forms the keys are line-item keys, which TypeDimKey turns into
                // display text; for other forms the keys are dimension ids, which the regex checks
                // look up directly.
                System.Collections.Concurrent.ConcurrentDictionary<string, List<Dictionary<string, object>>> dimValues = !isTypeDim
                    ? dimProducer.ProduceDimsFromDb(elementNameDBT, instanceLog.ReportingDate, instanceLog.FormId.ToString(),instanceLog.VersionSelected)
                    : dimProducer.ProduceTypeDims(elementNameDBT, instanceLog.ReportingDate, instanceLog.FormId.ToString(), instanceLog.VersionSelected);

                swDbFetch.Stop();
                logger.Information("DB fetch completed in {Time} ms ({Type})",
                    swDbFetch.ElapsedMilliseconds,
                    isTypeDim ? "TypeDim" : "Non-TypeDim");

                // The engine receives the same dimValues instance that every later check reads, so
                // it has to finish before any of them starts.
                if (isDependentCheck && dependentFormulas is not null && dependentFormulas.Any())
                {
                    logger.Information("Calculation engine started...");
                    var calcEngine = new FormulaCalculation(_config, logger);
                    calcEngine.ExecuteCalculations(dependentFormulas, dimValues, isTypeDim, elementNameDBT, instanceLog.ReportingDate, elementId, instanceLog.VersionSelected);
                    logger.Information("Calculation engine completed.");
                }

                // ----------------------------------------------------
                // Regex Validation (Sequential - depends on calc engine)
                // ----------------------------------------------------
                logger.Information("Regex validation started after calculation engine...");
                var swRegex = Stopwatch.StartNew();
                // Runs on the calling thread before the two tasks are started, so
                // regexFailedRecords is complete before reporting.
                var regexFailedRecords = ValidateDimIdsWithRegex(dimValues, repositoryPath, databasePath, elementId, isTypeDim);
                swRegex.Stop();
                logger.Information("Regex validation completed in {Time} ms. Count: {Count}", swRegex.ElapsedMilliseconds, regexFailedRecords.Count);

                // ----------------------------------------------------
                // Run dimension & open-field validation in parallel
                // ----------------------------------------------------
                // Wrapped in Task.Run so they execute on background threads.
                // This allows us to log the exact execution time of each task separately,
                // rather than just logging the total time of Task.WhenAll.
                logger.Information("Starting formula and open field validation tasks in parallel...");

                // Type-dim data goes to the evaluator as the keyed dictionary, so aggregates can
                // see line items; normal data goes as one flat list.
                Task<List<ValidationResult>> formulaTask = Task.Run(() =>
                {
                    logger.Information("Formula validation started...");
                    var sw = Stopwatch.StartNew();
                    List<ValidationResult> dimResults;
                    if (isTypeDim)
                    {
                        logger.Information("TypeDim evaluation - using COMPLETE structure for aggregates");
                        dimResults = EvaluateTypeDimFormulas(dimValues, independentEvalFormulas, dependentFormulas, errorMappings, isIndependentCheck, isDependentCheck);
                    }
                    else
                    {
                        logger.Information("Normal evaluation - flattening to complete records list");
                        // Keys A with 2 records and B with 3 records give one list of 5 records;
                        // the key grouping is lost here.
                        var formulasRecords = dimValues.SelectMany(kvp => kvp.Value).ToList();

                        dimResults = EvaluateDimFormulas(formulasRecords, independentEvalFormulas, dependentFormulas, errorMappings, isIndependentCheck, isDependentCheck);
                    }
                    sw.Stop();
                    logger.Information("Formula validation completed in {Time} ms. Failures: {Count}",
                        sw.ElapsedMilliseconds, dimResults?.Count ?? 0);

                    // Guarantees a non-null list, so the Any and Count calls in result handling
                    // need no null check.
                    return dimResults ?? new List<ValidationResult>();
                });

                Task<List<RegexValidationResult>> openFieldTask = Task.Run(() =>
                {
                    logger.Information("OpenField validation started...");
                    var sw = Stopwatch.StartNew();
                    // Reads the same dimValues as the formula task while that task is running.
                    var result = ValidateOpenFields(repositoryPath, databasePath, elementId, dimValues, isTypeDim);
                    sw.Stop();
                    logger.Information("OpenField validation completed in {Time} ms. Count: {Count}", sw.ElapsedMilliseconds, result.Count);
                    return result;
                });

                // If either task throws, WhenAll rethrows here and control goes to the catch
                // block, which marks the instance XF.
                await Task.WhenAll(formulaTask, openFieldTask);

                // Both tasks have already completed at this point, so these awaits only unwrap
                // their results.
                var dimFailedRecords = await formulaTask;
                var openFieldFailedRecords = await openFieldTask;

                logger.Information("All validation tasks finished successfully.");


                // ----------------------------------------------------
                // Result handling
                // ----------------------------------------------------
                string errorFileName;

                // Reports go to Repo/SDMXOutput/123; CreateDirectory does nothing if the folder
                // already exists.
                string outputPath = Path.Combine(repositoryPath, Path.Combine("SDMXOutput", elementId));
                Directory.CreateDirectory(outputPath);
                var validationReporter = new ValidationReporter(outputPath, _config, logger);

                // Only ErrorType "E" and "W" are counted; a formula result with any other type
                // affects neither the outcome nor the totals.
                bool hasFormulaErrors = dimFailedRecords.Any(v => v.ErrorType == "E");
                bool hasFormulaWarnings = dimFailedRecords.Any(v => v.ErrorType == "W");
                bool hasRegexErrors = regexFailedRecords.Any();
                bool hasOpenFieldErrors = openFieldFailedRecords.Any();
                // Regex and open-field results always count as errors; only formula results can be
                // mere warnings.
                bool hasAnyIssues = hasFormulaErrors || hasRegexErrors || hasOpenFieldErrors;
                bool hasAnyWarnings = hasFormulaWarnings;

                if (hasAnyIssues || hasAnyWarnings)
                {
                    // With 3 formula errors, 2 regex failures and 1 open-field failure,
                    // totalErrorCount is 6; with 4 formula warnings, totalWarningCount is 4.
                    int totalErrorCount = dimFailedRecords.Count(v => v.ErrorType == "E")
                                        + regexFailedRecords.Count
                                        + openFieldFailedRecords.Count;
                    int totalWarningCount = dimFailedRecords.Count(v => v.ErrorType == "W");

                    // The returned file name is stored in both the control table and the SDMX log
                    // entry, so both point to the same report.
                    errorFileName = validationReporter.ConvertValidationsToHtml(
                        elementId, elementName, instanceLog.ReportingDate,
                        dimFailedRecords, regexFailedRecords, openFieldFailedRecords,
                        totalErrorCount, totalWarningCount,
                        isTypeDim,instanceLog.VersionSelected);

                    logger.Information("Exported HTML report successfully for {ElementId}", elementId);

                    if (hasAnyIssues)
                    {
                        // Only instances whose source is ControlToTable touch the control table; a
                        // failed update is logged but does not change the return value.
                        if (instanceLog?.SourceLocation?.ToString() == "ControlToTable")
                        {
                            logger.Warning("SP-level validation failed for {TableName}", instanceLog.ElementName);
                            // The report name is passed as ValidationFile, while fileName and
                            // RenderFile stay empty.
                            if (!UpdateStatusAndFNameInControlTable("XF", "", instanceLog.CT_SrNo, instanceLog.FormId.ToString(), errorFileName,""))
                            {
                                logger.Error("UpdateControlTable(XF): Unable to update status in control table.");
                            }
                        }

                        // A new ClsSDMXLog is built for this update; the entry is found by the
                        // instance id, and the lambda sets only the listed fields.
                        new ClsSDMXLog(_config).UpdateLogEntryById(instanceLog.Id,
                            entry =>
                            {
                                entry.Status = (int)Status.XF;
                                entry.SDMXErrorFilePath = errorFileName;
                                entry.Comment = "Validation Errors";
                                entry.ReportEndDT = DateTime.Now;
                            }
                        );

                        sw.Stop();
                        return false; // Overall failure
                    }
                    else
                    {
                        // For warnings only, the entry's status and comment are left as they are;
                        // only the report path and end time are recorded.
                        new ClsSDMXLog(_config).UpdateLogEntryById(instanceLog.Id,
                            entry =>
                            {
                                entry.SDMXErrorFilePath = errorFileName;
                                entry.ReportEndDT = DateTime.Now;
                            }
                        );

                        sw.Stop();
                        return true; // Overall success
                    }
                }
                else
                {
                    // No report is written and the SDMX log entry is not updated on this path, and
                    // the Finished line below is not logged.
                    logger.Information("No validation errors found for {ElementId}.", elementId);
                    return true;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, " Error occurred while processing instance {InstanceId}", instanceLog.Id);
                // Reset at the start of error handling, so that for sources other than
                // ControlToTable no control-table error is logged.
                isUpdated = true;

                // Unlike the report path, this compares SourceLocation without a null-conditional
                // operator.
                if (instanceLog != null && instanceLog.SourceLocation.ToString() == "ControlToTable")
                {
                    isUpdated = UpdateStatusInControlTable("XF", instanceLog.CT_SrNo, instanceLog.FormId.ToString());
                }

                if (!isUpdated)
                {
                    logger.Error("UpdateControlTable(XF): Unable to update status in control table.");
                }

                // Stores the exception message as the comment, so the log entry shows why
                // processing stopped rather than the generic validation text.
                new ClsSDMXLog(_config).UpdateLogEntryById(
                            instanceLog.Id,
                            entry =>
                            {
                                entry.Status = (int)Status.XF;
                                entry.Comment = ex.Message;
                                entry.ReportEndDT = DateTime.Now;
                            });

            }

            // Reached only after the catch block, since every path through the try returns
            // earlier; the method therefore reports failure.
            logger.Information("=== Finished Instance: {InstanceId} ===", instanceLog.Id);
            return false;
        }

        /// <summary>
        /// Returns true only if UpdateStatusEBR returned without throwing; any exception is logged
        /// with its parameters and turned into false, so callers never see it.
        /// </summary>
        public bool UpdateStatusInControlTable(string status, int srNo, string returnId)
        {
            bool isUpdated = false;
            try
            {
                ClsDBFactory clsDBFactory = new ClsDBFactory(_config);

                clsDBFactory.UpdateStatusEBR(status, srNo, returnId);

                isUpdated = true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error while updating status to EBR control table. status={Status} srNo={SrNo} returnId={ReturnId}",
                    status, srNo, returnId);
            }

            return isUpdated;
        }
        /// <summary>
        /// Same pattern as UpdateStatusInControlTable. The success line is logged only after the
        /// database call has returned, and on an exception the method returns false instead of
        /// rethrowing.
        /// </summary>
        public bool UpdateStatusAndFNameInControlTable(string status, string fileName, int srNo, string returnId, string ValidationFile = "", string RenderFile = "")
        {
            bool isUpdated = false;
            try
            {
                ClsDBFactory clsDBFactory = new ClsDBFactory(_config);

                clsDBFactory.UpdateStatusAndFileNameEBR(status, fileName, srNo, returnId, ValidationFile, RenderFile);

                isUpdated = true;
                logger.Information("Updating SP_UPDATE_STATUS_AND_FILENAME_EBR  status and fileName to control table. status={Status} fileName={Fname} srNo={SrNo} returnId={ReturnId}",
                   status, fileName, srNo, returnId);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error while updating status and fileName to EBR control table. status={Status} fileName={Fname} srNo={SrNo} returnId={ReturnId}",
                    status, fileName, srNo, returnId);
            }

            return isUpdated;
        }

        /// <summary>
        /// Checks each OBS_VALUE against the rule for its dimension id from the shared
        /// RegexRules.ndjson. A blank path or a missing rule file returns an empty list, meaning no
        /// failures.
        /// </summary>
        private List<RegexValidationResult> ValidateDimIdsWithRegex(
                                    System.Collections.Concurrent.ConcurrentDictionary<string, List<Dictionary<string, object>>> dimValues,
                                    string repositoryPath, string databasePath, string formId, bool isTypeDim)
        {
            var failedRecords = new List<RegexValidationResult>();

            // Both parts are needed to locate the shared rule file; without them the check is
            // skipped and a warning is logged.
            if (string.IsNullOrWhiteSpace(repositoryPath) || string.IsNullOrWhiteSpace(databasePath))
            {
                logger.Warning("Repository or Database path is missing.");
                return failedRecords;
            }

            // Unified rule file - no language differentiation
            string rulesFilePath = Path.Combine(repositoryPath, databasePath, "RegexRules", "RegexRules.ndjson");

            // A missing rule file counts as no regex failures, so the instance can still pass.
            if (!File.Exists(rulesFilePath))
            {
                logger.Warning("Required file missing: {RulesFile}", rulesFilePath);
                return failedRecords;
            }

            // Any exception in the block below is logged, and the failures collected up to that
            // point are still returned.
            try
            {
                // Measure time for Regex validation
                var sw = Stopwatch.StartNew();
                // Rules are reloaded from disk on every call; nothing is cached between instances.
                logger.Information("Starting Regex validation ({Type})...", isTypeDim ? "TypeDim" : "NormalDim");

                // Load regex rules from NDJSON
                var regexRules = File.ReadAllLines(rulesFilePath)
                    .Where(line => !string.IsNullOrWhiteSpace(line))
                    .Select(line =>
                    {
                        try
                        {
                            // Lines that fail to parse or deserialize to null are dropped, as are
                            // rules without DimId or Regex. A DimId that appears twice makes
                            // ToDictionary throw, which the catch below logs, so an empty list is
                            // returned.
                            return JsonConvert.DeserializeObject<Dictionary<string, object>>(line);
                        }
                        catch (JsonException ex)
                        {
                            logger.Warning(ex, "Skipping invalid JSON line in {File}", rulesFilePath);
                            return null;
                        }
                    })
                    .Where(dict => dict != null && dict.ContainsKey("DimId") && dict.ContainsKey("Regex"))
                    .ToDictionary(
                        dict => dict["DimId"].ToString(),
                        dict =>
                        {
                            // An empty pattern matches every value, so such a rule can only fail
                            // through its length limits.
                            var regex = dict.GetValueOrDefault("Regex")?.ToString() ?? string.Empty;
                            var error = dict.GetValueOrDefault("ErrorMessage")?.ToString() ?? string.Empty;
                            // "MinLength": "3" gives 3; a missing key or a non-numeric text such
                            // as "abc" gives null, and that check is then skipped.
                            int? min = dict.ContainsKey("MinLength") && int.TryParse(dict["MinLength"]?.ToString(), out var minVal) ? minVal : null;
                            int? max = dict.ContainsKey("MaxLength") && int.TryParse(dict["MaxLength"]?.ToString(), out var maxVal) ? maxVal : null;
                            return (Regex: regex, ErrorMessage: error, MinLength: min, MaxLength: max);
                        }
                    );

                // Handle TypeDim data - already uses structured key
                if (isTypeDim)
                {
                    // Here the rule is chosen per record by its DMID field, not by the dictionary
                    // key, because type-dim keys name line items.
                    foreach (var (lineItemKey, records) in dimValues)
                    {
                        // The display form is computed once per line item and attached to each of
                        // its failures, together with the raw key.
                        var lineItemDisplay = TypeDimKey.ToDisplay(lineItemKey);
                        foreach (var record in records)
                        {
                            // Records without a DMID field, or with a blank one, or whose DMID has
                            // no rule, are not checked.
                            if (record.TryGetValue("DMID", out var dmidObj))
                            {
                                var dimId = dmidObj?.ToString() ?? string.Empty;
                                if (!string.IsNullOrWhiteSpace(dimId) && regexRules.TryGetValue(dimId, out var rule))
                                {
                                    if (record.TryGetValue("OBS_VALUE", out var valueObj))
                                    {
                                        var value = valueObj?.ToString() ?? string.Empty;
                                        // Blank or missing values skip all three checks, so
                                        // emptiness is never reported here.
                                        if (!string.IsNullOrWhiteSpace(value))
                                        {
                                            // Regex check
                                            var regex = new Regex(rule.Regex);
                                            // IsMatch succeeds on a match anywhere in the value,
                                            // so the pattern [0-9]+ accepts "ab1" unless it is
                                            // anchored with ^ and $.
                                            if (!regex.IsMatch(value))
                                            {
                                                failedRecords.Add(new RegexValidationResult
                                                {
                                                    DimId = dimId,
                                                    Value = value,
                                                    LineItem = lineItemDisplay,
                                                    RawLineItemKey = lineItemKey,
                                                    ErrorMessage = string.IsNullOrWhiteSpace(rule.ErrorMessage)
                                                        ? $"Invalid value for {dimId}: {value}"
                                                        : rule.ErrorMessage
                                                });
                                            }

                                            // MinLength check
                                            if (rule.MinLength.HasValue)
                                            {
                                                // With MinLength 5, the value "abc" (length 3) adds
                                                // a result. One value can add several results, one
                                                // for each failed check.
                                                if (value.Length < rule.MinLength.Value)
                                                {
                                                    failedRecords.Add(new RegexValidationResult
                                                    {
                                                        DimId = dimId,
                                                        Value = value,
                                                        LineItem = lineItemDisplay,
                                                        RawLineItemKey = lineItemKey,
                                                        ErrorMessage = $"Value for {dimId} shorter than minimum length ({rule.MinLength})."
                                                    });
                                                }
                                            }

                                            // MaxLength check
                                            if (rule.MaxLength.HasValue)
                                            {
                                                // With MaxLength 4, the value "12345" (length 5)
                                                // adds a result, even if the regex check above
                                                // already failed.
                                                if (value.Length > rule.MaxLength.Value)
                                                {
                                                    failedRecords.Add(new RegexValidationResult
                                                    {
                                                        DimId = dimId,
                                                        Value = value,
                                                        LineItem = lineItemDisplay,
                                                        RawLineItemKey = lineItemKey,
                                                        ErrorMessage = $"Value for {dimId} exceeds maximum length ({rule.MaxLength})."
                                                    });
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Handle normal (non-TypeDim) data
                    foreach (var (key, records) in dimValues)
                    {
                        // In the normal shape the dictionary key itself is the dimension id, so
                        // one rule lookup covers every record in the group.
                        if (regexRules.TryGetValue(key, out var rule))
                        {
                            // The pattern is compiled once per key and reused for all of its
                            // records, unlike the type-dim branch, which builds one per record.
                            var regex = new Regex(rule.Regex);
                            foreach (var record in records)
                            {
                                if (record.TryGetValue("OBS_VALUE", out var valueObj))
                                {
                                    var value = valueObj?.ToString() ?? string.Empty;
                                    if (!string.IsNullOrWhiteSpace(value))
                                    {
                                        // Regex check
                                        if (!regex.IsMatch(value))
                                        {
                                            // Normal-shape results carry no LineItem or
                                            // RawLineItemKey, since these records are grouped by
                                            // dimension, not by line item.
                                            failedRecords.Add(new RegexValidationResult
                                            {
                                                DimId = key,
                                                Value = value,
                                                ErrorMessage = string.IsNullOrWhiteSpace(rule.ErrorMessage)
                                                    ? $"Invalid value for {key}: {value}"
                                                    : rule.ErrorMessage
                                            });
                                        }

                                        // MinLength check
                                        if (rule.MinLength.HasValue)
                                        {
                                            if (value.Length < rule.MinLength.Value)
                                            {
                                                failedRecords.Add(new RegexValidationResult
                                                {
                                                    DimId = key,
                                                    Value = value,
                                                    ErrorMessage = $"Value for {key} shorter than minimum length ({rule.MinLength})."
                                                });
                                            }
                                        }

                                        // MaxLength check
                                        if (rule.MaxLength.HasValue)
                                        {
                                            if (value.Length > rule.MaxLength.Value)
                                            {
                                                failedRecords.Add(new RegexValidationResult
                                                {
                                                    DimId = key,
                                                    Value = value,
                                                    ErrorMessage = $"Value for {key} exceeds maximum length ({rule.MaxLength})."
                                                });
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                sw.Stop();
                logger.Information("Regex validation ({Type}) completed in {Elapsed} ms. Failed count: {Count}",
                    isTypeDim ? "TypeDim" : "NormalDim", sw.ElapsedMilliseconds, failedRecords.Count);
            }
            catch (Exception ex)
            {
                // An invalid pattern in the rules file throws here and stops the remaining checks;
                // results found before that point are kept.
                logger.Error(ex, "Error during regex validation for form {FormId}", formId);
            }
            // Returns an empty list both when everything passed and when the check was skipped;
            // callers cannot tell these cases apart.
            return failedRecords;
        }

        /// <summary>
        /// Validate open fields from OpenFields.ndjson using OpenFieldRegex.ndjson.
        /// Checks each open field's value against its regex rules and column length constraints.
        /// Returns a list of RegexValidationResult with failure details.
        /// </summary>
        public List<RegexValidationResult> ValidateOpenFields(
            string repositoryPath,
            string databasePath,
            string elementId,
            System.Collections.Concurrent.ConcurrentDictionary<string, List<Dictionary<string, object>>> dimValues,
            bool isTypeDim,
            string? versionSelected = null)
        {
            var failedRecords = new List<RegexValidationResult>();
            var sw = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                // The field list is specific to the element, while the rules come from one shared
                // folder for all elements.
                string openFieldsPath = Path.Combine(GetElementFolder(repositoryPath, databasePath, elementId, versionSelected), "OpenFields.ndjson");
                string openFieldRegexPath = Path.Combine(repositoryPath, databasePath, "RegexRules", "OpenFieldRegex.ndjson");

                // Either file missing means no open-field failures, and the instance can still
                // pass.
                if (!File.Exists(openFieldsPath))
                {
                    logger.Warning("OpenFields.ndjson not found at {Path}. Skipping OpenFields validation.", openFieldsPath);
                    return failedRecords;
                }
                if (!File.Exists(openFieldRegexPath))
                {
                    logger.Warning("OpenFieldRegex.ndjson not found at {Path}. Skipping OpenFields validation.", openFieldRegexPath);
                    return failedRecords;
                }

                // --- Load OpenFields definition (first line only) ---
                var openFieldsMeta = File.ReadAllLines(openFieldsPath)
                    .Where(l => !string.IsNullOrWhiteSpace(l))
                    .Select(l => JsonConvert.DeserializeObject<Dictionary<string, string>>(l))
                    .FirstOrDefault(l => l.ContainsKey("OpenFieldsCols"));

                // The first line holding the OpenFieldsCols key supplies all settings; a blank or
                // whitespace value disables the check.
                if (openFieldsMeta == null || string.IsNullOrWhiteSpace(openFieldsMeta["OpenFieldsCols"]))
                {
                    logger.Warning("No 'OpenFieldsCols' found in OpenFields.ndjson at {Path}", openFieldsPath);
                    return failedRecords;
                }

                // Parse column names: strip datatype suffix e.g. "COL_1:VARCHAR2(20)" → "COL_1"
                var openFields = openFieldsMeta["OpenFieldsCols"]
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(f => f.Split(':')[0].Trim())
                    .Where(f => f.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Parse identifier columns (RBR_CODE, DMID, etc.) from OpenFields.ndjson
                var identifierCols = (openFieldsMeta.GetValueOrDefault("IdentifierCols") ?? "")
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(c => c.Length > 0)
                    .ToList();

                // An OpenFieldsCols value of "COL_1:VARCHAR2(20), col_1, COL_2" yields COL_1 and
                // COL_2, because the type suffix is cut off and Distinct ignores case and keeps
                // the first spelling.
                logger.Information("Validating open fields: {Fields}", string.Join(", ", openFields));

                // --- Load regex rules keyed by DimCode (uppercase) ---
                var openFieldRegexRules = File.ReadAllLines(openFieldRegexPath)
                    .Where(l => !string.IsNullOrWhiteSpace(l))
                    .Select(line => JsonConvert.DeserializeObject<Dictionary<string, string>>(line))
                    .Where(dict => dict != null && dict.ContainsKey("DimCode"))
                    .ToDictionary(
                        dict => dict["DimCode"].ToUpperInvariant(),
                        dict => (
                            Regex: dict.GetValueOrDefault("Regex") ?? string.Empty,
                            ErrorMessage: dict.GetValueOrDefault("ErrorMessage") ?? string.Empty,
                            MinLength: dict.GetValueOrDefault("MinLength") ?? string.Empty,
                            MaxLength: dict.GetValueOrDefault("MaxLength") ?? string.Empty
                        )
                    );

                // --- Validate each open field ---
                foreach (var field in openFields)
                {
                    // Rule keys are upper-cased when loaded, so matching ignores case, but records
                    // are still looked up with the field's own spelling. A DimCode that appears
                    // twice makes the rule load throw, which ends this check with no results.
                    var fieldKey = field.ToUpperInvariant();

                    // Skip if no rule found for this open field
                    if (!openFieldRegexRules.TryGetValue(fieldKey, out var rule))
                    {
                        logger.Warning("No regex rule found for open field {Field}. Skipping.", field);
                        continue;
                    }

                    // Skip if the regex pattern itself is empty
                    if (string.IsNullOrWhiteSpace(rule.Regex))
                    {
                        logger.Warning("Regex not defined for open field {Field}. Skipping.", field);
                        continue;
                    }

                    // Built once per field and reused for every record holding that field.
                    var compiledRegex = new Regex(rule.Regex);
                    // A missing or non-numeric limit parses to 0, and 0 disables that check
                    // through the greater-than-zero tests below.
                    int.TryParse(rule.MinLength, out int minLen);
                    int.TryParse(rule.MaxLength, out int maxLen);

                    // Gather all records that contain this open field, flattened from all dimension groups
                    var allRecords = dimValues
                        .SelectMany(kvp => kvp.Value)
                        .Where(record => record.ContainsKey(field))
                        .ToList();

                    // Records from every dimension group are pooled, so one field is checked
                    // wherever it appears, whatever the record's key.
                    if (!allRecords.Any())
                    {
                        logger.Warning("No data found for open field {Field}.", field);
                        continue;
                    }

                    foreach (var record in allRecords)
                    {
                        // A missing value or null becomes an empty string and is still tested,
                        // unlike the DimId check, which skips blank values.
                        var rawValue = record[field]?.ToString() ?? string.Empty;
                        var errors = new List<string>();

                        // Regex check
                        if (!compiledRegex.IsMatch(rawValue))
                        {
                            // The rule's own message replaces the generic text only for pattern
                            // mismatches; length messages are always generated.
                            errors.Add(string.IsNullOrWhiteSpace(rule.ErrorMessage)
                                ? $"Invalid value '{rawValue}' for {field}"
                                : rule.ErrorMessage);
                        }

                        // MinLength check
                        if (minLen > 0 && rawValue.Length < minLen)
                        {
                            errors.Add($"Minimum length {minLen} required for {field}.");
                        }

                        // MaxLength check
                        if (maxLen > 0 && rawValue.Length > maxLen)
                        {
                            errors.Add($"Maximum length {maxLen} exceeded for {field}.");
                        }

                        // Every failed check for a record becomes its own result, and all of them
                        // carry the same identifying fields.
                        if (errors.Any())
                        {
                            string? lineItem = string.Empty;
                            string? rawLineItemKey = string.Empty;

                            // Read from the same first metadata line; for type-dim forms it names
                            // the columns that form the line-item key.
                            string? typeDimCols = openFieldsMeta?.GetValueOrDefault("TypeDimCol");

                            if (isTypeDim)
                            {
                                // For TypeDim: combine multiple columns with _ln_ separator
                                // Example: OTH_SPECIFY|QTY → OTH_SPECIFY_ln_QTY
                                var typeDimColsList = new List<string> { "OTH_SPECIFY" };
                                // Without a TypeDimCol setting the key is built from the
                                // OTH_SPECIFY column alone.
                                if (!string.IsNullOrWhiteSpace(typeDimCols))
                                {
                                    typeDimColsList = typeDimCols.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                                                 .ToList();
                                }

                                // A column missing from the record contributes an empty string, so
                                // the key keeps one part per configured column, in order.
                                var headerRawValues = typeDimColsList.Select(col => record.TryGetValue(col, out var val) ? val?.ToString() ?? string.Empty : string.Empty).ToList();

                                // Display text and raw key are built from the same values, so
                                // reports can show one and match on the other.
                                lineItem = TypeDimKey.BuildDisplay(headerRawValues);
                                rawLineItemKey = TypeDimKey.Build(headerRawValues);
                            }
                            else
                            {
                                // In the normal shape TypeDimCol is treated as one column name, so
                                // a value containing "|" is looked up literally as a single name.
                                if (!string.IsNullOrWhiteSpace(typeDimCols))
                                {
                                    lineItem = record.TryGetValue(typeDimCols, out var val) ? val?.ToString() ?? string.Empty : string.Empty;
                                }
                            }

                            // Missing or null DMID and RBR_CODE values become empty strings, so
                            // these fields are never null.
                            string dimId = record.ContainsKey("DMID") ? record["DMID"]?.ToString() ?? string.Empty : string.Empty;
                            string rawRowIdentifier = record.TryGetValue("RBR_CODE", out var rbrVal) ? rbrVal?.ToString() ?? string.Empty : string.Empty;
                            // An RBR_CODE of "R010_2" gives "R010", and "R010" stays unchanged;
                            // only the text before the first underscore is kept.
                            string rowIdentifier = !string.IsNullOrWhiteSpace(rawRowIdentifier) && rawRowIdentifier.Contains('_')
                                ? rawRowIdentifier.Split('_')[0]
                                : rawRowIdentifier;
                            // With IdentifierCols "RBR_CODE,DMID", this gives "RBR_CODE=R010_2,
                            // DMID=X"; columns the record lacks are left out.
                            string colIdentifier = string.Join(", ", identifierCols
                                .Where(col => record.ContainsKey(col))
                                .Select(col => $"{col}={record[col]?.ToString() ?? string.Empty}"));

                            foreach (var error in errors)
                            {
                                // Pattern keeps the raw rule text so the report can show what the
                                // value was tested against.
                                failedRecords.Add(new RegexValidationResult
                                {
                                    DimId = dimId,
                                    Field = field,
                                    LineItem = lineItem,
                                    RawLineItemKey = rawLineItemKey,
                                    Value = rawValue,
                                    Pattern = rule.Regex,
                                    ErrorMessage = error,
                                    RowIdentifier = colIdentifier,
                                    ColIdentifier = rowIdentifier
                                });
                            }
                        }
                    }
                }

                sw.Stop();
                logger.Information("OpenFields validation ({Type}) completed in {Elapsed} ms. Total failures: {Count}",
                    isTypeDim ? "TypeDim" : "NormalDim", sw.ElapsedMilliseconds, failedRecords.Count);
            }
            catch (Exception ex)
            {
                // The same partial-result rule applies as in the DimId check: failures found
                // before the exception are returned.
                logger.Error(ex, "Error during OpenFields validation for element {ElementId}", elementId);
            }

            return failedRecords;
        }

        /// <summary>
        /// With a version the path is Repo/Db/123/v2, otherwise Repo/Db/123; a whitespace-only
        /// version counts as none.
        /// </summary>
        private static string GetElementFolder(string repositoryPath, string databasePath, string elementId, string? versionSelected)
        {
            if (!string.IsNullOrWhiteSpace(versionSelected))
            {
                return Path.Combine(repositoryPath, databasePath, elementId, versionSelected);
            }

            return Path.Combine(repositoryPath, databasePath, elementId);
        }

        /// <summary>
        /// Evaluates formulas against normal (non‑TypeDim) data.
        /// isIndependentCheck – true if independent rules should be evaluated
        /// isDependentCheck – true if dependent rules should be evaluated
        /// </summary>
        public List<ValidationResult> EvaluateDimFormulas(
            List<Dictionary<string, object>> records,
            List<Formula> independentEvalFormulas,
            List<Formula> dependentFormulas,
            Dictionary<string, string> errorMappings,
            bool isIndependentCheck,
            bool isDependentCheck)
        {
            // The evaluator is handed this list and it is returned after the loops, so failures
            // reach the caller only through what the evaluator adds to it.
            var failedValidation = new List<ValidationResult>();

            // An empty record list returns no failures, so formulas are never run against missing
            // data.
            if (records is null || records.Count == 0)
            {
                logger.Warning("No records found for normal evaluation");
                return failedValidation;
            }

            logger.Information("Normal evaluation started - {RecordCount} total records", records.Count);
            // One evaluator serves both phases, so dependent and independent failures accumulate
            // in the same list in that order.
            var evaluator = new FormulaEvaluator(records, failedValidation, errorMappings, logger);

            // 1. MANDATORY: Evaluate dependent rules first
            if (isDependentCheck && dependentFormulas.Any())
            {
                // CALCULATION formulas were already applied by the calculation engine in
                // DimIdsValidator. With 10 dependent formulas of which 3 are CALCULATION, 7 are
                // evaluated and 3 are skipped.
                var filteredDependent = dependentFormulas
                    .Where(f => !string.Equals(f.formulaType, "CALCULATION", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                logger.Information("--- Normal Dependent Evaluation --- Evaluating {EvaluateCount} formulas and skipping {SkipCount} CALCULATION formulas",
                    filteredDependent.Count, dependentFormulas.Count - filteredDependent.Count);

                foreach (var formula in filteredDependent)
                {
                    // The second argument is false for the flat record list and true in the
                    // type-dim overload, which passes the keyed structure.
                    if (!evaluator.EvaluateFormula(formula, false))
                    {
                        logger.Warning("Dependent formula FAILED: {Formula} ({Type})", formula.EXP, formula.formulaType);
                    }
                }
            }
            else
            {
                logger.Information("Skipping normal dependent evaluation");
            }

            // 2. OPTIONAL: Evaluate independent rules
            if (isIndependentCheck && independentEvalFormulas.Any())
            {
                logger.Information("--- Normal Independent Evaluation --- Complete structure");

                // A failing formula is only logged here; whether it is an error or a warning is
                // decided by the results the evaluator adds.
                foreach (var formula in independentEvalFormulas)
                {
                    if (!evaluator.EvaluateFormula(formula, false))
                    {
                        logger.Warning("Normal Independent FAILED: {Formula}", formula.EXP);
                    }
                }
            }
            else
            {
                logger.Information("Skipping normal independent evaluation");
            }

            logger.Information("Normal evaluation complete. Failures: {Count}", failedValidation.Count);
            return failedValidation;
        }

        /// <summary>
        /// Evaluates formulas for TypeDim (line item × header) data.
        /// Passes dimValues in "line item + header" structure to the FormulaEvaluator.
        /// isIndependentCheck – true if independent rules should be evaluated
        /// isDependentCheck – true if dependent rules should be evaluated
        /// </summary>
        public List<ValidationResult> EvaluateTypeDimFormulas(
            System.Collections.Concurrent.ConcurrentDictionary<string, List<Dictionary<string, object>>> dimValues,
            List<Formula> independentEvalFormulas,
            List<Formula> dependentFormulas,
            Dictionary<string, string> errorMappings,
            bool isIndependentCheck,
            bool isDependentCheck)
        {
            // Mirrors EvaluateDimFormulas but keeps the line-item grouping, so formulas can
            // aggregate within or across line items.
            var failedValidation = new List<ValidationResult>();

            // Null or empty data gives an empty list and no formula runs.
            if (dimValues is null || dimValues.Count == 0)
            {
                logger.Warning("No TypeDim records found");
                return failedValidation;
            }

            // With 2 line items holding 4 and 6 records, this logs 2 line items and 10 total
            // records.
            logger.Information("TypeDim evaluation started - {LineItemCount} line items, {TotalRecords} total records",
                dimValues.Count, dimValues.Sum(kvp => kvp.Value.Count));

            // Aggregates need the COMPLETE structure (line item + header), not just records
            var evaluator = new FormulaEvaluator(dimValues, failedValidation, errorMappings, logger);

            // 1. MANDATORY: Evaluate dependent rules first
            if (isDependentCheck && dependentFormulas.Any())
            {
                // Same CALCULATION filter as in the normal overload, for the same reason.
                var filteredDependent = dependentFormulas
                    .Where(f => !string.Equals(f.formulaType, "CALCULATION", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                logger.Information("--- TypeDim Dependent Evaluation --- Complete structure. Evaluating {EvaluateCount} formulas and skipping {SkipCount} CALCULATION formulas",
                    filteredDependent.Count, dependentFormulas.Count - filteredDependent.Count);

                foreach (var formula in filteredDependent)
                {
                    // Passing true tells the evaluator it holds the keyed structure rather than a
                    // flat list.
                    if (!evaluator.EvaluateFormula(formula, true))
                    {
                        logger.Warning("TypeDim Dependent FAILED: {Formula}", formula.EXP);
                    }
                }
            }
            else
            {
                logger.Information("Skipping TypeDim dependent evaluation");
            }

            // 2. OPTIONAL: Evaluate independent rules
            if (isIndependentCheck && independentEvalFormulas.Any())
            {
                logger.Information("--- TypeDim Independent Evaluation --- Complete structure");

                // Independent formulas run after all dependent ones and use the same evaluator and
                // failure list.
                foreach (var formula in independentEvalFormulas)
                {
                    if (!evaluator.EvaluateFormula(formula, true))
                    {
                        logger.Warning("TypeDim Independent FAILED: {Formula}", formula.EXP);
                    }
                }
            }
            else
            {
                logger.Information("Skipping TypeDim independent evaluation");
            }

            // The count covers both phases; DimIdsValidator later splits these results into errors
            // and warnings by ErrorType.
            logger.Information("TypeDim evaluation complete. Total failures: {Count}", failedValidation.Count);
            return failedValidation;
        }
    }
}
