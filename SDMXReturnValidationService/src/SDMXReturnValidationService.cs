/*
 * Runs as a hosted background service that works through a queue of return validation requests in
 * repeated passes, with at most a configured number of returns in progress at once. StartAsync
 * reads the settings, creates the semaphore and task list, runs one pass on a pool thread, and
 * then starts the timer that triggers each later pass. GenerationProcessor pulls requests one by
 * one and gives each to SDMXReturnValidation on its own task, using the semaphore to limit how
 * many run. For each return, SDMXReturnValidation loads the element list and dimensions, runs the
 * calculation and evaluation formulas from a per-return JSON rules file, writes an HTML report and
 * status codes, and then renders the output. The runningTasks list is changed only inside
 * GenerationProcessor, and each task gives back its semaphore slot when it ends.
 */
using CommonClass;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Xml.Linq;
using WebiDEAL.Models;
using static WebiDEAL.Models.ClsSdmxGenModel;

namespace SDMXReturnValidationService;
/// <summary>
/// SDMX Return Validation Service that processes queued return validation requests,
/// evaluates the configured validation rules and renders the return output.
/// </summary>
public class SDMXReturnValidationService : BackgroundService
{
    /// <summary>
    /// Supplies ParallelRunCount, Interval, RepositoryPath, XmlDataBasePath, NXInstancePath and
    /// InstancePath, and is passed on to every helper this class creates.
    /// </summary>
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    private readonly Serilog.ILogger _logger = Log.ForContext<SDMXReturnValidationService>();
    /// <summary>
    /// Holds the tasks started by the current pass. Completed tasks are removed at the start of
    /// each loop turn and after the final wait, so Count can be compared with parallelRunCount.
    /// </summary>
    private List<Task> runningTasks;
    /// <summary>
    /// Limits how many validations run at the same time. Each task releases its slot in a finally
    /// block, so a validation that throws still frees the slot.
    /// </summary>
    private SemaphoreSlim semaphore;
    private System.Timers.Timer generationTimer; // To call GenerationProcessor() which will check request queue table
    /// <summary>
    /// Set in StartAsync and never changed afterwards. It sizes the semaphore and decides whether
    /// an idle loop sleeps or waits for a task to finish.
    /// </summary>
    private int parallelRunCount;

    /// <summary>
    /// Constructor for the SDMX Return Validation Service.
    /// </summary>
    /// <param name="configuration">Application configuration settings.</param>
    public SDMXReturnValidationService(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // Only the configuration is stored here. The semaphore, task list and timer stay null
        // until StartAsync runs, and GenerationProcessor depends on all of them.
        _config = configuration;
    }

    /// <summary>
    /// Executes the background service logic.
    /// This method is called when the service starts and runs until the service is stopped.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Main service logic is handled by the StartAsync method and timer
        // This method is required by BackgroundService but the actual processing
        // is done through the GenerationTimer_Elapsed event
    }

    /// <summary>
    /// Initializes the timer and resources needed for the service.
    /// </summary>
    public override Task StartAsync(CancellationToken cancellationToken)
    {
        // Any failure in this setup is logged and not rethrown, so the host still starts, even
        // though some fields may be left unset.
        try
        {
            _logger.Information("StartAsync(): Starting generation service. TaskId = {Id}", Task.CurrentId);

            // Get configuration values with defaults
            if (!int.TryParse(_config["ParallelRunCount"], out parallelRunCount) || parallelRunCount <= 0)
            {
                parallelRunCount = 2;
                _logger.Warning("ParallelRunCount is not valid, using default: {ParallelRunCount}", parallelRunCount);
            }

            // The initial and maximum counts are the same, so parallelRunCount calls to Wait
            // succeed before the next one blocks.
            semaphore = new SemaphoreSlim(parallelRunCount, parallelRunCount);
            runningTasks = new List<Task>();

            // Get interval with default
            if (!double.TryParse(_config["Interval"], out double interval) || interval <= 0)
            {
                interval = 120000; // Default 2 minutes
                _logger.Warning("Invalid or missing 'Interval' in configuration. Using default: {DefaultInterval}", interval);
            }

            // Setup timer
            generationTimer = new System.Timers.Timer();
            generationTimer.Interval = interval;
            generationTimer.Elapsed += GenerationTimer_Elapsed;
            // Enabled only once the first run ends, so that run and a timer run never overlap.
            generationTimer.Enabled = false;

            // Start processing immediately, off the host's start-up, which goes on meanwhile
            Task.Run(() =>
            {
                // GenerationProcessor catches exceptions from its loop, so the call to Start below
                // is normally reached even when a pass fails. The first interval is counted from
                // the end of this first pass.
                GenerationProcessor();

                // Start the timer
                generationTimer.Start();
            });
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error in StartAsync() method.");
        }

        // The base method starts ExecuteAsync, which returns at once. All the work is done by the
        // first pass and the timer.
        return base.StartAsync(cancellationToken);
    }

    /// <summary>
    /// Stops the background service and cleans up resources.
    /// </summary>
    public override Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.Information("StopAsync(): Stopping generation service. TaskId = {Id}");

        // Stop and dispose of the timer
        generationTimer?.Stop();
        generationTimer?.Dispose();

        return base.StopAsync(cancellationToken);
    }

    /// <summary>
    /// Timer handler for processing generation events
    /// </summary>
    /// <param name="sender">event source</param>
    /// <param name="e">event argument</param>
    private void GenerationTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        // The timer is switched off for the whole pass so Elapsed cannot fire again during a long
        // run, which means passes never overlap. Setting Enabled back to true restarts the full
        // interval from that moment.
        generationTimer.Enabled = false;
        GenerationProcessor();
        generationTimer.Enabled = true;
    }

    /// <summary>
    /// Processes the queue of return validation requests
    /// </summary>
    public void GenerationProcessor()
    {
        _logger.Information("In side GenerationProcessor() method.");

        try
        {
            // The start time is used only for the duration written to the log when the pass ends.
            DateTime processStartDate = DateTime.Now;

            _logger.Information("Generation process started at {Time}", processStartDate.ToString("dd-MM--yyyy hh:mm:ss"));

            // One QueueProcessor is shared by the pass loop and all the tasks it starts. The tasks
            // register and unregister themselves on this same instance, and the loop's
            // HasRunningTask checks are made on it too.
            QueueProcessor queueProcessor = new QueueProcessor(this._config);

            do
            {
                _logger.Debug("Displaying all tasks status from running task list");

                // This loop only writes diagnostic logs. The removal itself happens on the next
                // line.
                foreach (Task? cTask in this.runningTasks)
                {
                    _logger.Debug("Current status of Task Id = {Id} is {Status}", cTask.Id, cTask.Status.ToString());

                    if (cTask.IsCompleted)
                    {
                        _logger.Debug("Task Id = {Id} will be removed from running task list as it is mark as completed.", cTask.Id);
                    }
                }

                _logger.Debug("Removing all completed task(s) from running task list.");
                // Completed tasks are removed before the next request is fetched, so the Count
                // comparison further down only counts tasks that are still running.
                this.runningTasks.RemoveAll(cTask => cTask.IsCompleted);

                /// Method to pop order id to be process from datatable which has not yet process
                ClsInstanceLog instanceLog = queueProcessor.GetNextReturn();

                // A null result means there is no request to start right now. The branch below
                // decides whether to wait for more work or end the pass.
                if (instanceLog == null)
                {
                    _logger.Debug($"queueProcessor.GetNext() returned no instanceLog object.");

                    // The loop keeps polling while the queue reports pending elements or running
                    // tasks. Only when both checks are false does the pass stop.
                    if (queueProcessor.HasElement() == true || queueProcessor.HasRunningTask() == true)
                    {
                        _logger.Debug($"Either queueProcessor.HasElement() returned true Or queueProcessor.HasRunningTask() returned true.");

                        // Example with parallelRunCount 2: if one task is running, the loop sleeps
                        // 5 seconds and polls again. If two are running, no slot is free, so it
                        // waits until one of them finishes.
                        if (this.runningTasks.Count < parallelRunCount) /// Wait for sometime it may have new request.
                        {
                            _logger.Debug($"runningTasks.Count < parallelRunCount so waiting for sometime.");

                            Task.Delay(5 * 1000).Wait();
                        }
                        else /// It will wait until any of the task is completed.
                        {
                            _logger.Debug($"runningTasks.Count is not less than < parallelRunCount so waiting for sometime.");
                            // At this point Count is at least parallelRunCount, which is at least
                            // 1, so WhenAny is never given an empty list.
                            Task.WhenAny(this.runningTasks).Wait();
                        }

                        // In a do-while loop, continue goes to the while condition, which repeats
                        // the same two queue checks before the next turn.
                        continue;
                    }
                    else
                    {
                        _logger.Debug($"queueProcessor.HasRunningTask() returned false and queueProcessor.HasElement() returned false so exiting the loop.");

                        break;
                    }
                }

                _logger.Information("Generation process waiting for instanceLog = {@instanceLog}", instanceLog);

                // This blocks the pass thread while every slot is in use. The slot is released by
                // the finally block inside the task.
                semaphore.Wait();
                // instanceLog is declared inside the loop body, so each lambda captures its own
                // request rather than one shared variable.
                this.runningTasks.Add(Task.Run(() =>
                                                {
                                                    Stopwatch stopwatch = new Stopwatch();

                                                    try
                                                    {
                                                        // The FormId and task id registered here are removed
                                                        // as the same pair in the finally block, so the
                                                        // queue's running-task state matches the task's
                                                        // lifetime.
                                                        queueProcessor.AddToRunningTasks(instanceLog.FormId, Task.CurrentId);
                                                        stopwatch.Start();

                                                        _logger.Information("Generation process started for return code = {code} and taskId = {tid}", instanceLog.FormId, Task.CurrentId);

                                                        // SDMXReturnValidation catches its own exceptions
                                                        // and writes a failure status itself, so the catch
                                                        // below mostly sees errors from registration,
                                                        // logging, or that method's own error handling.
                                                        SDMXReturnValidation(instanceLog);

                                                        _logger.Information("ObjInstanceLog.Status is {status}.", instanceLog.Status);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        _logger.Error(ex, "Exception inside Parallel - Task/ForEach. instanceLogDetail =  {@instanceLogDetail}", instanceLog);
                                                    }
                                                    finally
                                                    {
                                                        // This runs whether or not validation threw, so the
                                                        // task's registration and semaphore slot are
                                                        // returned even after a failure.
                                                        queueProcessor.DeleteFromRunningTasks(instanceLog.FormId, Task.CurrentId);
                                                        stopwatch.Stop();
                                                        _logger.Information("Time taken by TaskId = {tid} is {time} (in milli secs)", Task.CurrentId, stopwatch.ElapsedMilliseconds);
                                                        _logger.Debug("Releasing semaphore aquaried by TaskId = {tid}", Task.CurrentId);
                                                        Task.Delay(500).Wait(); // Adding delay to ensure that the task is completed before releasing the semaphore
                                                        semaphore.Release();
                                                    }
                                                }));

                // Pausing one second after each dispatch means at most about one request is
                // started per second.
                Task.Delay(1000).Wait();
                _logger.Debug("Task should be created by this time.");
            } while (queueProcessor.HasElement() == true || queueProcessor.HasRunningTask() == true);

            _logger.Debug($"Before final task wait(), wait for all tasks to be completed.");

            // The pass does not return until every task it started has finished, so the timer
            // handler only re-enables the timer once all work from this pass is done.
            Task.WhenAll(this.runningTasks).Wait();

            _logger.Debug($"After final task wait(), all tasks are completed.");

            // After WhenAll every task in the list has completed, so this empties the list and the
            // next pass starts with no tasks.
            this.runningTasks.RemoveAll(cTask => cTask.IsCompleted);

            _logger.Debug("After deleting completed task from running task list and list count = {count}", this.runningTasks.Count);

            DateTime processEndDate = DateTime.Now;

            _logger.Information("Generation process: at least one task is completed at {time} or has one empty slot", processEndDate.ToString("dd-MM-yyyy :hh:mm:ss"));

            _logger.Debug("Generation Process:at least one task is completed and time taken = {total} (in seconds)", (processEndDate - processStartDate).TotalSeconds);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Unknown error in parallel processing.");
        }
    }

    /// <summary>
    /// Validates one return and records the result. If any error of type "E" is found it writes
    /// status 3, marks the elements XF and stops without rendering. Otherwise it writes status 2,
    /// or skips validation when there is no rules file, and then renders, writing status 4 on
    /// success or 5 on failure. Any exception writes status 5 with an empty message and marks every
    /// element XF.
    /// </summary>
    public void SDMXReturnValidation(ClsInstanceLog instanceLog)
    {
        Stopwatch mainSw = Stopwatch.StartNew();
        try
        {
            // A missing setting becomes an empty string, so Path.Combine then builds a path
            // relative to the working directory. For example, with both settings missing and
            // FormId 1234 the folder is just "1234".
            string basePath = _config["RepositoryPath"] ?? string.Empty;
            string xmlDataBaseFolder = _config["XmlDataBasePath"] ?? string.Empty;

            string returnCode = instanceLog.FormId.ToString();

            // Timing: GetReturnElements
            Stopwatch sw = Stopwatch.StartNew();
            QueueProcessor queueProcessor = new QueueProcessor(this._config);
            // The same element list is used both to build the element id map for dimensions and as
            // input to rendering.
            List<ElementMetadata> elements = queueProcessor.GetReturnElements(returnCode);
            sw.Stop();
            _logger.Information("[TIMER] GetReturnElements elapsed = {ElapsedMs} ms. ElementCount={Count}", sw.ElapsedMilliseconds, elements?.Count ?? 0);

            string msgReport = string.Empty;
            string ReturnVersion = instanceLog.ValidationVersion;

            // Timing: path/version resolution + ProviderId resolution
            Stopwatch swPaths = Stopwatch.StartNew();
            int formId = instanceLog.FormId;
            // Worked values: 1500 gives true, 3000 gives false, 5000 gives false and 6000 gives
            // true. Combined with the range check below, the versioned branch applies only to
            // FormIds 5001 to 6999.
            bool isNonXbrlNon6000 = formId < 2000 || formId > 5000;
            string returnFolder = Path.Combine(
                basePath,
                xmlDataBaseFolder,
                returnCode);

            string version = string.Empty;
            if (isNonXbrlNon6000 && formId >= 5000 && formId < 7000)
            {
                // The version is chosen from the reporting date. A blank result leaves
                // returnFolder without a version subfolder.
                version = new ClsNonXBRLReturn(_config).SelectVersionFromReportingDate(formId, instanceLog.ReportingDate);
                if (!string.IsNullOrWhiteSpace(version))
                {
                    returnFolder = Path.Combine(returnFolder, version);
                }
            }
            swPaths.Stop();
            _logger.Information("[TIMER] Path/version resolution elapsed = {ElapsedMs} ms. ReturnFolder={ReturnFolder}", swPaths.ElapsedMilliseconds, returnFolder);

            // Timing: ResolveProviderIdForReturn
            Stopwatch swProv = Stopwatch.StartNew();
            // The provider id comes from XML_Query.xml in the return folder that was just
            // resolved, and is 0 when it cannot be read.
            int providerId = ResolveProviderIdForReturn(returnFolder);
            swProv.Stop();
            _logger.Information("[TIMER] ResolveProviderIdForReturn elapsed = {ElapsedMs} ms. ProviderId={ProviderId}", swProv.ElapsedMilliseconds, providerId);


            // Prepare validation folders & inputs
            string validationFolder = Path.Combine(returnFolder, "ValidationRules", ReturnVersion);
            // The rules file is looked up under ValidationRules/<ValidationVersion>. If it is
            // missing, validation is skipped entirely and the code goes straight to rendering.
            string validationPath = Path.Combine(validationFolder, "ReturnValidation.json");
            string errorMessagesPath = Path.Combine(validationFolder, "ErrorMessage.json");

            // The element map below uses keys made from element names, so two elements with the
            // same Name make ToDictionary throw. That exception reaches the outer catch and
            // produces status 5.
            if (File.Exists(validationPath))
            {
                // Prepare element → metadata mapping
                // Key: "LND_FACT_EBR_" + el.Name, value: element Id
                Dictionary<string, int> elementIdMap = elements.ToDictionary(
                    el => "LND_FACT_EBR_" + el.Name,
                    el => el.Id);

                // Dimension Processor
                // Timing: ProduceDimsFromDb
                Stopwatch swDims = Stopwatch.StartNew();
                DimProducerReturn dimProducer = new DimProducerReturn(_config, _logger);
                // Dimensions are loaded from the database for the mapped element ids at the
                // request's reporting date. The result holds both normal and typed dimension sets.
                DimDbResult dimensionMap = dimProducer.ProduceDimsFromDb(elementIdMap, instanceLog.ReportingDate);
                swDims.Stop();
                _logger.Information("[TIMER] ProduceDimsFromDb elapsed = {ElapsedMs} ms. NormalDimsCount={NormalCount}, TypeDimsCount={TypeCount}", swDims.ElapsedMilliseconds, dimensionMap?.NormalDims?.Count ?? 0, dimensionMap?.TypeDims?.Count ?? 0);

                // Timing: Load validation + error message
                Stopwatch swRules = Stopwatch.StartNew();
                // A file that contains just null becomes an empty rule list. Malformed JSON throws
                // to the outer catch, which writes status 5.
                List<Formula> validations = JsonConvert.DeserializeObject<List<Formula>>(File.ReadAllText(validationPath))
                                         ?? new List<Formula>();

                Dictionary<string, string> errorMessages;
                // The error message file is optional. Without it, the evaluator receives an empty
                // message map.
                if (!File.Exists(errorMessagesPath))
                {
                    errorMessages = new Dictionary<string, string>();
                }
                else
                {
                    errorMessages = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(errorMessagesPath))
                                    ?? new Dictionary<string, string>();
                }
                swRules.Stop();
                _logger.Information("[TIMER] Load ReturnValidation.json/ErrorMessage.json elapsed = {ElapsedMs} ms. FormulaCount={FormulaCount}", swRules.ElapsedMilliseconds, validations?.Count ?? 0);

                _logger.Information($"SDMX Return Validation started for ReturnId={instanceLog.FormId} ReportingDate={instanceLog.ReportingDate}");

                // A fresh list per return: returns validated side by side must not share results
                List<ValidationResult> failedValidations = new List<ValidationResult>();

                // A single resolver is shared by the calculator and the evaluator, so both route
                // elements using the same dimensions and provider id.
                var routingResolver = new ElementRoutingResolver(dimensionMap, _config, _logger, providerId);

                // Timing: Calculation pass
                Stopwatch swCalc = Stopwatch.StartNew();
                // Calculation errors are logged and not rethrown, so the evaluation pass still
                // runs on whatever values are available.
                try
                {
                    FormulaCalculation calculator = new FormulaCalculation(_logger, _config, providerId, routingResolver);
                    // Typed dimensions count as present only when the map and its TypeDims set
                    // exist and TypeDims is not empty.
                    bool hasTypeDims = dimensionMap != null && dimensionMap.TypeDims != null && dimensionMap.TypeDims.Count > 0;
                    _logger.Information("[VAL] Starting calculation pass. HasTypeDims={HasTypeDims}, ProviderId={ProviderId}", hasTypeDims, providerId);

                    calculator.ExecuteCalculations(validations, dimensionMap, hasTypeDims, instanceLog.ReportingDate);
                }
                catch (Exception calcEx)
                {
                    _logger.Error(calcEx, "Calculation engine failed during return validation");
                }
                swCalc.Stop();
                _logger.Information("[TIMER] Calculation pass (ExecuteCalculations) elapsed = {ElapsedMs} ms", swCalc.ElapsedMilliseconds);

                // Timing: Evaluation (cache warm-up and per-formula evaluation)
                Stopwatch swEvalLoop = Stopwatch.StartNew();
                // The E and W counts and the logged failure count below are all read from
                // failedValidations, the list passed to the evaluator here.
                FormulaEvaluator evaluator = new FormulaEvaluator(
                    dimensionMap,
                    failedValidations,
                    errorMessages,
                    _logger,
                    _config,
                    providerId,
                    routingResolver
                );

                // Populate FormulaVariableCache for return formulas before per-formula evaluation
                var formulasToEvaluate = validations.Where(f => f.formulaType != null && f.formulaType.Equals("EVALUATION", StringComparison.OrdinalIgnoreCase)).ToList();
                // Only formulas whose formulaType is "EVALUATION", compared without case, are
                // evaluated, and formulas with a null type are skipped. The cache is filled once
                // for that whole set before the loop evaluates each formula.
                evaluator.WarmCacheForFormulas(formulasToEvaluate);

                foreach (var formula in formulasToEvaluate)
                {
                    evaluator.EvaluateFormula(formula);
                }
                swEvalLoop.Stop();
                _logger.Information("[TIMER] Evaluation pass (EvaluateFormula loop) elapsed = {ElapsedMs} ms. FailedCount={FailedCount}", swEvalLoop.ElapsedMilliseconds, failedValidations.Count);

                /// Create the output folder; non-XBRL returns get their own path
                string outputPath = (_config["NXInstancePath"] ?? "NonXBRLOutPut\\").TrimEnd('\\', '/');
                string XbrlOutputPath = (_config["InstancePath"] ?? "Instance\\").TrimEnd('\\', '/');
                // FormIds 5001 to 6999 write to NXInstancePath/<code>, with a version subfolder
                // when one was resolved, matching the versioned input folder. All other returns
                // write to InstancePath/<FormId>.
                string validationXbrlFolder = (isNonXbrlNon6000 && formId >= 5000 && formId < 7000)
                    ? (string.IsNullOrWhiteSpace(version)
                        ? Path.Combine(basePath, outputPath, returnCode)
                        : Path.Combine(basePath, outputPath, returnCode, version))
                    : Path.Combine(basePath, XbrlOutputPath, instanceLog.FormId.ToString());
                // If the folder already exists, CreateDirectory leaves it as it is.
                Directory.CreateDirectory(validationXbrlFolder);

                /// Create html file containing the failed validation results
                // Timing: ConvertValidationsToHtml
                Stopwatch swReport = Stopwatch.StartNew();
                var reporter = new ValidationReporter(validationXbrlFolder, _config, _logger);

                // Only the exact strings "E" and "W" are counted, so any other ErrorType is
                // included in neither total.
                int errorCountE = failedValidations.Count(v => v.ErrorType == "E");
                int errorCountW = failedValidations.Count(v => v.ErrorType == "W");

                // Both regex result lists are passed in empty, so the report only contains formula
                // failures. The returned HTML is stored as the result message.
                msgReport = reporter.ConvertValidationsToHtml(
                    instanceLog.FormId,
                    instanceLog.ReportingDate,
                    failedValidations,
                    new List<RegexValidationResult>(),
                    new List<RegexValidationResult>(),
                    errorCountE,
                    errorCountW);
                swReport.Stop();
                _logger.Information("[TIMER] ConvertValidationsToHtml elapsed = {ElapsedMs} ms. ErrorCountE={ErrorE}, ErrorCountW={ErrorW}", swReport.ElapsedMilliseconds, errorCountE, errorCountW);

                // Warnings alone do not fail a return. For example, 0 errors and 4 warnings give
                // status 2 and the return still goes on to rendering.
                bool validationFailed = errorCountE > 0;
                int status = validationFailed ? 3 : 2;

                Stopwatch swStatus = Stopwatch.StartNew();
                // Update Return Result Table
                new ClsReturnValidation(_config).UpdateReturnResult(instanceLog.Id, status, msgReport);

                // Update Elements in Return Element Instance Table
                foreach (string elementId in instanceLog.ElementIds)
                {
                    // On failure each element is marked Status.XF, otherwise 2. A return with
                    // status 2 is then overwritten by rendering with 4 or 5.
                    instanceLog.UpdateValidationStatus(elementId, validationFailed ? (int)Status.XF : 2);
                }
                swStatus.Stop();
                _logger.Information("[TIMER] UpdateReturnResult + UpdateValidationStatus loop elapsed = {ElapsedMs} ms. ElementCount={Count}", swStatus.ElapsedMilliseconds, instanceLog.ElementIds?.Count ?? 0);

                // If validation failed (status=3), skip rendering/generation to avoid downstream subscriptions.
                if (status == 3)
                {
                    _logger.Information("SDMX Return Validation failed (status=3) for ReturnId={ReturnId}. Skipping rendering.", instanceLog.FormId);
                    return;
                }
            }
            else
            {
                // On this path msgReport stays empty and no status 2 or 3 is written before
                // rendering.
                _logger.Information("ReturnValidation.json not found for ReturnId=" + returnCode + ". Skipping validation and continuing with rendering.");
            }

            /// Rendering to the xlsx template
            Stopwatch swRender = Stopwatch.StartNew();
            ReturnRenderGeneration returnRender = new ReturnRenderGeneration(_config);
            // The out message from the renderer is stored with status 4 when rendering succeeds.
            bool result = returnRender.RenderingProcessor(elements, instanceLog, out string strErrorMessage);

            if (result)
            {
                _logger.Information("RenderingProcessor executed successfully.");

                new ClsReturnValidation(_config).UpdateReturnResult(instanceLog.Id, 4, strErrorMessage);
            }
            else
            {
                _logger.Error("RenderingProcessor  geeting error.");

                // When rendering fails, status 5 is stored together with the validation HTML,
                // which is empty if there was no rules file.
                new ClsReturnValidation(_config).UpdateReturnResult(instanceLog.Id, 5, msgReport);
            }
            swRender.Stop();
            _logger.Information("[TIMER] RenderingProcessor elapsed = {ElapsedMs} ms. Success={Success}", swRender.ElapsedMilliseconds, result);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error in SDMXReturnValidation");

            // An exception at any step, including after status 2 has been written, replaces the
            // result with status 5 and an empty message.
            new ClsReturnValidation(_config).UpdateReturnResult(instanceLog.Id, 5, "");

            foreach (string elementId in instanceLog.ElementIds)
            {
                /// Update Elements in Return Element Instance Table
                instanceLog.UpdateValidationStatus(elementId, (int)Status.XF);
            }
        }
        finally
        {
            mainSw.Stop();
            // This runs even after the early return on status 3, so the total time is always
            // logged for every return.
            _logger.Information("[TIMER] SDMXReturnValidation TOTAL elapsed for ReturnId={ReturnId} = {ElapsedMs} ms", instanceLog.FormId, mainSw.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Read ProviderId from the return's XML_Query.xml. Returns 0 if not found.
    /// </summary>
    private int ResolveProviderIdForReturn(string returnFolder)
    {
        try
        {
            // The file name is fixed and is looked up directly inside the resolved return folder,
            // including the version subfolder when there is one.
            string xmlQueryPath = Path.Combine(returnFolder, "XML_Query.xml");
            if (!File.Exists(xmlQueryPath))
            {
                _logger.Warning("[VAL] XML_Query_EBR.xml not found at {Path}. Defaulting ProviderId=0.", xmlQueryPath);
                return 0;
            }

            var doc = ClsParallelFileOperations.GetXDocument(xmlQueryPath);
            // Only the first Row element anywhere in the document is used. For example,
            // ProviderId="12" gives 12, while "12a" or a missing attribute falls through to the
            // warning and returns 0.
            var extractRow = doc.Descendants("Row").FirstOrDefault();
            if (extractRow != null)
            {
                if (int.TryParse(extractRow.Attribute("ProviderId")?.Value, out int parsed))
                {
                    _logger.Information("[VAL] Resolved ProviderId={ProviderId} from {Path}", parsed, xmlQueryPath);
                    return parsed;
                }
            }

            _logger.Warning("[VAL] ProviderId attribute not found in {Path}. Defaulting ProviderId=0.", xmlQueryPath);
        }
        catch (Exception qEx)
        {
            // A read or parse error also gives 0, so validation still continues with provider id
            // 0.
            _logger.Warning(qEx, "[VAL] Failed reading XML_Query_EBR.xml from return folder.");
        }

        return 0;
    }

}
