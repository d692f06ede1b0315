/*
 * Turns element-level instance-log entries into whole returns ready for SDMX validation and hands
 * them out one at a time, keeping two returns with the same id from running together. Each
 * GetNextReturn call first runs GetInstanceEnteries under a static lock. That pass reads pending
 * entries and matches them against return definitions. For each reporting date whose entry count
 * equals the return's element count, it writes a return log, enqueues one combined entry and marks
 * the elements InProcess. GetNextReturn then dequeues the first return not in the running-task
 * dictionary. The caller registers it with AddToRunningTasks and removes it with
 * DeleteFromRunningTasks.
 */
using System.Collections.Concurrent;
using WebiDEAL.Models;

using Microsoft.Extensions.Configuration;
using Serilog;

namespace SDMXReturnValidationService
{
    public class QueueProcessor
    {
        private readonly IConfiguration _config;
        readonly ILogger logger = Log.ForContext<QueueProcessor>();

        /// <summary>
        /// Keyed by return id, which is the FormId of a queued entry; the value is the task id, or
        /// -1 when none was given. While a key is present, GetNextReturn will not hand out another
        /// entry for that return.
        /// </summary>
        ConcurrentDictionary<int, int?> dicRunningTasks = new ConcurrentDictionary<int, int?>();
        /// <summary>
        /// Each item stands for a whole return: FormId holds the return id, Id holds the new return
        /// log id, and ElementIds holds the element log ids.
        /// </summary>
        private ConcurrentQueue<ClsInstanceLog> _pendingReturns = new ConcurrentQueue<ClsInstanceLog>();
        /// <summary>
        /// Static, so every instance shares it; one read-and-mark pass finishes marking elements
        /// InProcess before another pass can read.
        /// </summary>
        private static readonly object _entryLock = new();

        public QueueProcessor(IConfiguration configuration)
        {
            _config = configuration;
        }

        private void GetInstanceEnteries()
        {
            lock (_entryLock)
            {
                try
                {
                    logger.Information("Reading entries from SDMXinstanceLog having status 11");
                    // A null or empty result ends the pass with nothing enqueued.
                    var status11Entries = new ClsInstanceLog(_config).SelectsdmxInstforValidation();

                    if (status11Entries == null || !status11Entries.Any())
                    {
                        logger.Information("No entries with status 8,10,12,13 found.");
                        return;
                    }

                    // The distinct form ids are only a pre-filter: a return qualifies if any one
                    // of its elements has a pending entry.
                    var status11FormIds = status11Entries
                        .Select(x => x.FormId)
                        .Distinct()
                        .ToList();

                    // Get all return metadata
                    var sDMXUtil = new ClsSdmxGenModel(_config);
                    var returnsMetadata = sDMXUtil.GetReturns();

                    var candidateReturns = returnsMetadata
                        .Where(ret => ret.Elements.Any(e => status11FormIds.Contains(e.Id)))
                        .ToList();

                    foreach (var ret in candidateReturns)
                    {
                        var returnElementIds = ret.Elements.Select(e => e.Id).ToList();

                        // Entries must match both an element of this return and its ReturnId, so
                        // an entry filed under another return is not counted here.
                        var matchedEntries = status11Entries
                            .Where(x => returnElementIds.Contains(x.FormId) && x.ReturnId == ret.Id)
                            .ToList();

                        // Check if count matches
                        if (matchedEntries.Count >= returnElementIds.Count)
                        {
                            // Group by Reporting Date
                            var groupedByDate = matchedEntries
                                .GroupBy(x => x.ReportingDate)
                                .ToList();

                            // The total across all dates is only a quick filter; each date must
                            // have exactly as many entries as the return has elements. Example: a
                            // return with elements 5, 6 and 7, three entries for date A and two
                            // for date B: the total of 5 passes, A is queued, and B is left
                            // untouched for a later pass.
                            foreach (var group in groupedByDate)
                            {
                                var allEntriesForGroup = group.ToList();
                                if (group.Count() == returnElementIds.Count)
                                {
                                    var reportingDate = group.First().ReportingDate;
                                    // The document path comes from an entry with Generated status
                                    // if one exists, else from the first entry in the group.
                                    var sdmxDocPath = (allEntriesForGroup.FirstOrDefault(x => x.Status == (int)Entities.EnumReturnStatus.Generated) ?? allEntriesForGroup[0]).SDMXDocPath;
                                    // Creates the return-level log row as InProcess; its id
                                    // becomes the queued entry's Id. The user and audit flag come
                                    // from the group's first entry.
                                    var retLogId = new ClsReturnValidation(_config).AddReturnLog(ret.Id, (int)Entities.EnumReturnStatus.InProcess, reportingDate, group.First().UserId, group.First().IsAudited);

                                    var newEntry = new ClsInstanceLog(_config)
                                    {
                                        FormId = ret.Id,
                                        DTC = DateTime.Now,
                                        ReportingDate = reportingDate,
                                        Status = (int)Entities.EnumReturnStatus.InProcess,
                                        Id = retLogId,
                                        ValidationVersion = ret.ValidationVersion,
                                        ElementIds = allEntriesForGroup.Select(x => x.Id).ToList(),
                                        SDMXDocPath = sdmxDocPath,
                                        IsAudited = group.First().IsAudited
                                    };

                                    _pendingReturns.Enqueue(newEntry);

                                    logger.Information("Return {retId} fully matched for ReportingDate {rDate}. Marking elements InProcess",
                                        ret.Id, reportingDate);

                                    // The return is enqueued before element statuses change, so if
                                    // an update throws, the rethrown error leaves that return
                                    // already in the queue.
                                    foreach (var entry in group)
                                    {
                                        logger.Information(
                                            "Element {elementId} eligible for SDMX validation pickup: ReturnId = {retId}, ReportingDate = {rDate}, Status = {status}, ReturnValidation = {returnValidation}, IsAudited = {isAudited}, SDMXDocPath = {sdmxDocPath}",
                                            entry.Id, ret.Id, reportingDate, entry.Status, entry.ReturnValidation, entry.IsAudited, entry.SDMXDocPath);
                                        entry.UpdateValidationStatus(entry.Id, (int)Entities.EnumReturnStatus.InProcess);
                                    }
                                }
                            }
                        } 
                    }
                    logger.Information("Total returns queued for processing = {count}", _pendingReturns.Count);
                }

                catch (Exception ex)
                {
                    logger.Error(ex, "Error preparing queue");
                    // Rethrown to the caller of GetNextReturn; the lock is released when the
                    // exception leaves it.
                    throw;
                }
            }
        }

        public ClsInstanceLog GetNextReturn()
        {
            logger.Debug("Inside GetNextReturn()");
            // Every call rescans the data source before dequeuing, so the queue is refilled on
            // demand.
            GetInstanceEnteries();

            if (_pendingReturns.IsEmpty)
            {
                logger.Debug("No return ready for processing");
                return null;
            }

            // Bounded by a snapshot of the count, so each entry is examined at most once per call
            // even though skipped ones are re-enqueued. Example: with queue [R1, R2] and R1
            // running, R1 goes to the tail and R2 is returned, leaving [R1].
            int pendingCount = _pendingReturns.Count;
            for (int i = 0; i < pendingCount; i++)
            {
                if (!_pendingReturns.TryDequeue(out var candidate))
                {
                    break;
                }

                var returnId = candidate.FormId;

                // Check if returnId is already running
                if (!dicRunningTasks.ContainsKey(returnId))
                {
                    // The returned candidate is not registered as running here; the caller must
                    // call AddToRunningTasks.
                    logger.Information(
                        "Return picked up by SDMX validation service: ReturnId = {returnId}, ReturnLogId = {returnLogId}, Status = {status}, ReportingDate = {reportingDate}, ValidationVersion = {validationVersion}, IsAudited = {isAudited}, ElementIds = {@elementIds}, SDMXDocPath = {sdmxDocPath}, DTC = {dtc}",
                        candidate.FormId,
                        candidate.Id,
                        candidate.Status,
                        candidate.ReportingDate,
                        candidate.ValidationVersion,
                        candidate.IsAudited,
                        candidate.ElementIds,
                        candidate.SDMXDocPath,
                        candidate.DTC);

                    return candidate;
                }
                else
                {
                    logger.Information("Return {returnId} already running, skipping", returnId);
                    // Skipped returns go back to the tail and are offered again on a later call.
                    _pendingReturns.Enqueue(candidate);
                }
            }

            logger.Debug("No return entry selected for processing");
            return null;
        }


        public List<ClsSdmxGenModel.ElementMetadata> GetReturnElements(string returnId)
        {
            var sDMXUtil = new ClsSdmxGenModel(_config);
            var returns = sDMXUtil.GetReturns();
            // int.Parse throws on a non-numeric id; an unknown id yields an empty list rather than
            // null.
            var returnDef = returns.FirstOrDefault(r => r.Id == int.Parse(returnId));
            if (returnDef == null)
            {
                return new List<ClsSdmxGenModel.ElementMetadata>();
            }
            return returnDef.Elements.ToList();
        }


        public bool AddToRunningTasks(int returnId, int? taskId)
        {
            bool bRetVal = false;
            // A null task id is stored as -1.
            taskId = taskId ?? -1;

            logger.Debug("AddToRunningTasks(): returnId = {returnId} and taskId = {taskId}", returnId, taskId);
            
            // Add returnId and taskId in dictionary if it is already not added
            if (!dicRunningTasks.ContainsKey(returnId))
            {
                // TryAdd still returns false if another thread adds the same key after the
                // ContainsKey check, so true means this call registered the return.
                bRetVal = dicRunningTasks.TryAdd(returnId, taskId);

                logger.Debug("AddToRunningTasks(): Added returnId = {returnId} and taskId = {taskId} to running task list.", returnId, taskId);
            }

            return bRetVal;
        }

        public bool DeleteFromRunningTasks(int returnId, int? taskId)
        {
            logger.Debug("DeleteFromRunningTasks(): returnId = {returnId} and taskId = {taskId}", returnId, taskId);

            // Delete returnId and taskId in dictionary if exists
            var result = dicRunningTasks.TryRemove(returnId, out taskId);

            if (result)
            {
                logger.Debug("DeleteFromRunningTasks(): Successfully deleted returnId = {returnId} and taskId = {taskId} from running task list.", returnId, taskId);
            }
            else
            {
                logger.Debug("DeleteFromRunningTasks(): Unable to delete returnId = {returnId} and taskId = {taskId} from running task list.", returnId, taskId);
            }

            return result;
        }

        public bool HasElement()
        {
            // Reports only what is already queued and does not rescan.
            return !_pendingReturns.IsEmpty;
        }

        public bool HasRunningTask()
        {
            // True while any return is registered as running.
            return dicRunningTasks.Count > 0;
        }

    }
}
