/*
 * Evaluates CALCULATION formulas over loaded dimension values, writes each result back into the
 * in-memory records and persists it with UPDATE statements. ExecuteCalculations is the entry
 * point. It sends typed-dimension data to a per-line-item path and other data to a single-value
 * path. Both paths read the target and precision from the formula, evaluate the right side through
 * EvaluateCalculationExpression with NCalc, then round and format the result. Results are not
 * written at once: QueuePersistCalculatedValue adds one SQL statement per result to the shared
 * _pendingUpdates bag, and FlushPendingUpdates, called at the end of ExecuteCalculations, runs
 * them as one anonymous block per provider id and empties the bag. A failing formula is logged and
 * skipped without stopping the others.
 */
using System; using Microsoft.Extensions.Configuration; using Serilog; namespace Validator.Evaluator { using System.Collections.Concurrent; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text; using System.Text.RegularExpressions; using System.Xml.Linq; using Newtonsoft.Json; using CommonClass; using Validator.Data; using WebiDEAL.Models; using System.Globalization; using Serilog;

public class FormulaCalculation
{
    private readonly ILogger logger;
    private readonly IConfiguration _config;

    /// <summary>
    /// Holds one queued UPDATE together with the provider id it must run on; DimId and Value are
    /// kept only for the log lines written when the batch runs.
    /// </summary>
    private sealed class PendingUpdate
    {
        public int ProviderId { get; set; }
        public string Sql { get; set; } = string.Empty;
        public string DimId { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
    }

    /// <summary>
    /// QueuePersistCalculatedValue fills this bag during a run, and FlushPendingUpdates drains and
    /// empties it at the end of ExecuteCalculations.
    /// </summary>
    private readonly ConcurrentBag<PendingUpdate> _pendingUpdates = new();

    public FormulaCalculation(IConfiguration config, ILogger logger)
    {
        _config = config;
        this.logger = logger;
    }

    /// <summary>
    /// Builds the UPDATE for one calculated value and queues it instead of running it. The
    /// statement targets the row of tableName with this DMID and reporting date; for TypeDim
    /// results it also matches the typed-dimension columns of the line item. Any failure while
    /// building is logged and the value is left out of the database, while the in-memory result the
    /// caller already stored stays.
    /// </summary>
    private void QueuePersistCalculatedValue(
        string tableName,
        DateTime reportingDate,
        string dimId,
        string formattedValue,
        string lineItemKey,
        string elementCode,
        string versionSelected)
    {
        try
        {
            var repositoryPath = _config["RepositoryPath"] ?? string.Empty;
            var xmlDataBasePath = _config["XmlDataBasePath"] ?? string.Empty;

            // The element's configuration folder is RepositoryPath/XmlDataBasePath/elementCode,
            // with the version folder appended when a version is given; both XML_Query_EBR.xml and
            // OpenFields.ndjson are read from it.
            var basePath = Path.Combine(repositoryPath, xmlDataBasePath, elementCode);
            if (!string.IsNullOrWhiteSpace(versionSelected))
            {
                basePath = Path.Combine(repositoryPath, xmlDataBasePath, elementCode, versionSelected);
            }

            var xmlFilePath = Path.Combine(basePath, "XML_Query_EBR.xml");

            // Provider id 0 stays when the query file is missing, has no Row, or its ProviderId
            // does not parse, since TryParse sets 0 on failure; ClsSqlQuerys then uses the
            // connection string named "0" or falls back to DBConnProviderID's.
            int providerId = 0;
            if (File.Exists(xmlFilePath))
            {
                var xDoc = ClsParallelFileOperations.GetXDocument(xmlFilePath);
                var row = xDoc.Descendants("Row").FirstOrDefault();
                if (row != null)
                {
                    int.TryParse(row.Attribute("ProviderId")?.Value, out providerId);
                }
            }

            // Without a TypeDimCol entry the key is matched against the single column OTH_SPECIFY.
            // The first non-blank NDJSON line whose object has TypeDimCol wins; its value is split
            // on '|' with blanks dropped and entries trimmed, so "COUNTRY | SECTOR" gives the
            // columns COUNTRY then SECTOR.
            var typeDimColumns = new List<string> { "OTH_SPECIFY" };
            var lineItemClassFilePath = Path.Combine(basePath, "OpenFields.ndjson");
            if (File.Exists(lineItemClassFilePath))
            {
                var configData = File.ReadAllLines(lineItemClassFilePath)
                    .Where(l => !string.IsNullOrWhiteSpace(l))
                    .Select(l => JsonConvert.DeserializeObject<Dictionary<string, string>>(l))
                    .FirstOrDefault(l => l != null && l.ContainsKey("TypeDimCol"));
                string? typeDimColValue = configData?.GetValueOrDefault("TypeDimCol");

                if (!string.IsNullOrWhiteSpace(typeDimColValue))
                {
                    typeDimColumns = typeDimColValue
                        .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .ToList();
                }
            }

            // Invariant culture gives the English month abbreviation that the TO_DATE mask
            // DD-MON-YYYY reads. Single quotes are doubled because the values are placed inside
            // quoted SQL literals.
            var reportingDateStr = reportingDate.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);
            var safeDimId = dimId?.Replace("'", "''");
            var safeValue = formattedValue?.Replace("'", "''");

            // Build the SQL
            string updateStatement;
            // A null key selects the statement without typed columns. An empty key still takes
            // this branch: it splits into one empty value and adds "IS NULL" for the first column.
            if (lineItemKey != null)
            {
                // Typed dimension - need typed-dim predicates in WHERE
                var typeDimValues = TypeDimKey.Split(lineItemKey);
                var typeDimPredicate = new StringBuilder();
                // Columns and key values are paired by position, and the loop stops at the shorter
                // list. With columns COUNTRY, SECTOR and key "IN_ln_" the values are "IN" and "",
                // giving " AND COUNTRY = 'IN' AND SECTOR IS NULL"; an empty value stands for a
                // NULL column.
                for (int i = 0; i < typeDimColumns.Count && i < typeDimValues.Length; i++)
                {
                    var val = typeDimValues[i];
                    if (string.IsNullOrEmpty(val))
                        typeDimPredicate.Append($" AND {typeDimColumns[i]} IS NULL");
                    else
                        typeDimPredicate.Append($" AND {typeDimColumns[i]} = '{val.Replace("'", "''")}'");
                }
                logger.Information("[CALC][DB] Resolved typed-dimension predicates for LineItemKey={LineItemKey}: {Predicates}",
                    lineItemKey, typeDimPredicate.ToString());
                // Each statement ends in a semicolon so that FlushPendingUpdates can place several
                // of them, one after another, between BEGIN and END.
                updateStatement = $@"
                    UPDATE {tableName}
                    SET OBS_VALUE = '{safeValue}'
                    WHERE DMID = '{safeDimId}'
                      {typeDimPredicate}
                      AND RDATE = TO_DATE('{reportingDateStr}', 'DD-MON-YYYY');";
            }
            else
            {
                updateStatement = $@"
                    UPDATE {tableName}
                    SET OBS_VALUE = '{safeValue}'
                    WHERE DMID = '{safeDimId}'
                      AND RDATE = TO_DATE('{reportingDateStr}', 'DD-MON-YYYY');";
            }

            _pendingUpdates.Add(new PendingUpdate
            {
                ProviderId = providerId,
                Sql = updateStatement,
                DimId = dimId,
                Value = formattedValue
            });

            logger.Information("[CALC][DB] Queued update for {Table} {Dim} = {Val} (ProviderId={ProviderId})",
                tableName, dimId, formattedValue, providerId);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "[CALC][DB] Failed to queue calculated value for Dim={Dim}", dimId);
        }
    }

    /// <summary>
    /// Runs the queued statements grouped by provider id, one BEGIN…END block per group, which
    /// ClsSqlQuerys turns into a PostgreSQL DO block. The bag is emptied at the end whether the
    /// groups succeeded or not, so a failed statement is not tried again on a later flush.
    /// </summary>
    private void FlushPendingUpdates()
    {
        if (_pendingUpdates.IsEmpty)
        {
            logger.Information("[CALC][DB] No pending updates to flush");
            return;
        }

        // GroupBy reads a snapshot of the bag. ConcurrentBag keeps no set order, so the statements
        // inside a block need not follow the order in which they were queued.
        var updatesByProvider = _pendingUpdates.GroupBy(p => p.ProviderId).ToList();
        logger.Information("[CALC][DB] Flushing {Count} pending updates across {GroupCount} provider group(s)",
            _pendingUpdates.Count, updatesByProvider.Count);

        foreach (var group in updatesByProvider)
        {
            var providerId = group.Key;
            var updates = group.ToList();

            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("BEGIN");
                foreach (var update in updates)
                {
                    sb.AppendLine(update.Sql);
                }
                sb.AppendLine("END;");

                var batchSql = sb.ToString();

                var sqlQuerys = new ClsSqlQuerys(_config);
                sqlQuerys.FunPubStaReturnExecuteScalar(providerId, batchSql);

                logger.Information("[CALC][DB] Batch-updated {Count} value(s) for ProviderId={ProviderId}: {@Dims}",
                    updates.Count, providerId,
                    updates.Select(u => u.DimId + "=" + u.Value).ToList());
            }
            catch (Exception ex)
            {
                // A DO block runs as a single statement, so its error leaves none of its updates
                // applied. Each statement is therefore run again in its own block; a statement
                // that fails is logged and the rest still run.
                logger.Error(ex, "[CALC][DB] Batch update FAILED for ProviderId={ProviderId} ({Count} updates). Falling back to per-statement execution.",
                    providerId, updates.Count);

                // Fallback: execute one by one if batch fails (e.g. provider doesn't support anonymous blocks)
                foreach (var update in updates)
                {
                    try
                    {
                        var sqlQuerys = new ClsSqlQuerys(_config);
                        sqlQuerys.FunPubStaReturnExecuteScalar(providerId, "BEGIN " + update.Sql + " END;");
                    }
                    catch (Exception innerEx)
                    {
                        logger.Error(innerEx, "[CALC][DB] Fallback update FAILED for Dim={Dim}, Value={Value}",
                            update.DimId, update.Value);
                    }
                }
            }
        }

        _pendingUpdates.Clear();
    }

    /// <summary>
    /// Keeps only the formulas whose formulaType is CALCULATION in any letter case; a null or other
    /// type is ignored here. dimValues is changed in place. TypeDim data is keyed by line-item key
    /// with one record per DMID, and other data by DMID with the value in the first record's
    /// OBS_VALUE. Pending updates are flushed once, after every formula has been evaluated.
    /// </summary>
    public void ExecuteCalculations(
        List<Formula> dependentFormulas,
        ConcurrentDictionary<string, List<Dictionary<string, object>>> dimValues,
        bool isTypeDim,
        string tableName,
        DateTime reportingDate,
        string elementCode,
        string? versionSelected = null)
    {
        var calculationFormulas = dependentFormulas
            .Where(f => f.formulaType != null &&
                        f.formulaType.Equals("CALCULATION", StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (!calculationFormulas.Any())
        {
            logger.Information("[CALC] No CALCULATION formulas found - skipping");
            return;
        }

        logger.Information("[CALC] Processing {Count} CALCULATION formulas out of {Total} dependent formulas",
            calculationFormulas.Count, dependentFormulas.Count);

        if (isTypeDim)
        {
            ExecuteTypeDimCalculations(calculationFormulas, dimValues, tableName, reportingDate, elementCode, versionSelected);
        }
        else
        {
            ExecuteNormalCalculations(calculationFormulas, dimValues, tableName, reportingDate, elementCode, versionSelected);
        }

        // Flush all pending DB updates in one batch per provider
        FlushPendingUpdates();
    }

    /// <summary>
    /// Handles typed-dimension data, where each dimValues entry is one line item holding several
    /// DMID records. A formula with an aggregate function is evaluated once across all line items
    /// and stored in one line item. Any other formula is evaluated separately for each line item,
    /// using only that item's values, and its result is stored and queued for each of them.
    /// </summary>
    private void ExecuteTypeDimCalculations(
        List<Formula> calculationFormulas,
        ConcurrentDictionary<string, List<Dictionary<string, object>>> dimValues,
        string tableName,
        DateTime reportingDate,
        string elementCode,
        string versionSelected)
    {
        logger.Information("[CALC][TypeDim] Processing {Count} formulas", calculationFormulas.Count);

        foreach (var formula in calculationFormulas)
        {
            try
            {
                var expression = formula.EXP ?? string.Empty;
                logger.Information("[CALC][TypeDim] Processing formula: EXP={Exp}, formulaType={Type}, LHS={LHS}, RHS={RHS}",
                    expression, formula.formulaType, formula.LHS, formula.RHS);

                if (string.IsNullOrWhiteSpace(expression))
                {
                    logger.Warning("[CALC][TypeDim] Skipping formula - EXP is empty");
                    continue;
                }

                string lhsExpression = formula.LHS;
                string rhsExpression = formula.RHS;

                // The EXP is split only when LHS or RHS is blank, and only at its first '='.
                // "ROUND(DMI5,2) = DMI1 + DMI2" gives LHS "ROUND(DMI5,2)" and RHS "DMI1 + DMI2",
                // and both parts replace the formula's values.
                if (string.IsNullOrWhiteSpace(lhsExpression) || string.IsNullOrWhiteSpace(rhsExpression))
                {
                    logger.Information("[CALC][TypeDim] LHS/RHS not set on formula object, parsing from EXP...");
                    var parts = expression.Split('=', 2);
                    if (parts.Length < 2)
                    {
                        logger.Warning("[CALC][TypeDim] Cannot split EXP by '=' - skipping: {Exp}", expression);
                        continue;
                    }
                    lhsExpression = parts[0].Trim();
                    rhsExpression = parts[1].Trim();
                    logger.Information("[CALC][TypeDim] Parsed from EXP -> LHS={LHS}, RHS={RHS}", lhsExpression, rhsExpression);
                }

                // Extract target dimension and precision
                string targetDim = ExtractDimIdFromExpression(lhsExpression);
                int lhsPrecision = ExtractRoundPrecision(lhsExpression);
                int rhsPrecision = ExtractRoundPrecision(rhsExpression);
                // The larger of the two sides' precisions is used, and a side without ROUND counts
                // as 2. LHS "DMI5" with RHS "ROUND(DMI1/DMI2, 4)" gives 4, while RHS "ROUND(DMI1,
                // 0)" with a plain LHS still gives 2.
                int effectivePrecision = Math.Max(lhsPrecision, rhsPrecision);

                logger.Information("[CALC][TypeDim] Target DimId={TargetDim}, LHS ROUND precision={LhsPrec}, RHS ROUND precision={RhsPrec}, Effective={EffPrec}",
                    targetDim, lhsPrecision, rhsPrecision, effectivePrecision);

                if (string.IsNullOrWhiteSpace(targetDim))
                {
                    logger.Warning("[CALC][TypeDim] Could not extract target DimId from LHS={LHS} - skipping", lhsExpression);
                    continue;
                }

                if (ContainsAggregateFunctions(rhsExpression))
                {
                    logger.Information("[CALC][TypeDim] Aggregate formula detected. Processing once for full dataset.");

                    // The aggregate lookup supplies values for any DMI outside
                    // SUM/MIN/MAX/COUNT/AVG. The aggregate calls themselves are replaced from
                    // every line item inside EvaluateCalculationExpression.
                    var aggregateLookup = BuildTypeDimAggregateLookup(dimValues);
                    var aggregateResult = EvaluateCalculationExpression(rhsExpression, aggregateLookup, dimValues, true);
                    logger.Information("[CALC][TypeDim] Aggregate RHS raw result={RawResult}", aggregateResult);

                    // The decimal is rounded with halves away from zero, so 2.345 at 2 digits
                    // becomes 2.35.
                    aggregateResult = Math.Round(aggregateResult, effectivePrecision, MidpointRounding.AwayFromZero);
                    string aggregateFormattedResult = FormatCalculatedResult(aggregateResult, effectivePrecision);

                    logger.Information("[CALC][TypeDim] Aggregate After ROUND({Precision}) = {Result}, Formatted={Formatted}",
                        effectivePrecision, aggregateResult, aggregateFormattedResult);

                    // The result goes to the first line item the dictionary enumerates that
                    // already has a record for the target DMID. ConcurrentDictionary gives no
                    // order, so when several items have it, which one is chosen is not fixed. If
                    // none has it, the value is only logged, and neither stored nor queued.
                    var targetLineItem = dimValues.FirstOrDefault(kvp =>
                        kvp.Value.Any(r => r.TryGetValue("DMID", out var d) &&
                                           string.Equals(d?.ToString()?.Trim(), targetDim.Trim(), StringComparison.OrdinalIgnoreCase)));

                    if (targetLineItem.Value != null)
                    {
                        var lineItemKey = targetLineItem.Key;
                        var records = targetLineItem.Value;
                        StoreResultInRecord(records, targetDim, aggregateFormattedResult, lineItemKey);
                        QueuePersistCalculatedValue(
                            tableName, reportingDate, targetDim,
                            aggregateFormattedResult, lineItemKey, elementCode, versionSelected);
                        logger.Information("[CALC][TypeDim] Queued aggregate result for existing LineItem={LineItem}, Dim={Dim}, Value={Value}",
                            lineItemKey, targetDim, aggregateFormattedResult);
                    }
                    else
                    {
                        logger.Warning("[CALC][TypeDim] Aggregate formula result was not persisted - target DimId={Dim} not found in any existing line item", targetDim);
                    }

                    continue;
                }

                // Non-aggregate formula: process per line item
                logger.Information("[CALC][TypeDim] Processing {LineItemCount} line item groups", dimValues.Count);

                // Line items with no records are skipped. For the rest, any DMI missing from the
                // item's own lookup evaluates as 0. The result is written to the item's record for
                // the target, created if absent, and queued with the item's key so the UPDATE
                // matches its typed columns.
                foreach (var kvp in dimValues)
                {
                    var lineItemKey = kvp.Key;
                    var records = kvp.Value;

                    if (records == null || records.Count == 0)
                    {
                        logger.Warning("[CALC][TypeDim] LineItem={LineItem} has no records - skipping", lineItemKey);
                        continue;
                    }

                    var lineItemLookup = BuildLineItemLookup(records);
                    logger.Information("[CALC][TypeDim] LineItem={LineItem}, Lookup has {Count} entries: {@Lookup}",
                        lineItemKey, lineItemLookup.Count, lineItemLookup.Select(kv => $"{kv.Key}={kv.Value}").ToList());

                    var result = EvaluateCalculationExpression(rhsExpression, lineItemLookup, dimValues, true);
                    logger.Information("[CALC][TypeDim] LineItem={LineItem}, RHS raw result={RawResult}", lineItemKey, result);

                    result = Math.Round(result, effectivePrecision, MidpointRounding.AwayFromZero);
                    string formattedResult = FormatCalculatedResult(result, effectivePrecision);
                    logger.Information("[CALC][TypeDim] LineItem={LineItem}, After ROUND({Precision}) = {Result}, Formatted={Formatted}",
                        lineItemKey, effectivePrecision, result, formattedResult);

                    StoreResultInRecord(records, targetDim, formattedResult, lineItemKey);

                    QueuePersistCalculatedValue(
                        tableName, reportingDate, targetDim,
                        formattedResult, lineItemKey, elementCode, versionSelected);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "[CALC][TypeDim] Formula calculation FAILED for EXP={Formula}", formula.EXP);
            }
        }
    }

    /// <summary>
    /// Handles data keyed by DMID with one value per key. The lookup is built once and updated
    /// after each formula, so formulas run in list order and later ones see earlier results. With
    /// DMI1=1 and DMI2=2, "DMI3 = DMI1 + DMI2" stores 3, and "DMI4 = DMI3 * 2" then reads it and
    /// gives 6.
    /// </summary>
    private void ExecuteNormalCalculations(
        List<Formula> calculationFormulas,
        ConcurrentDictionary<string, List<Dictionary<string, object>>> dimValues,
        string tableName,
        DateTime reportingDate,
        string elementCode,
        string versionSelected)
    {
        logger.Information("[CALC][Normal] Processing {Count} formulas", calculationFormulas.Count);

        var dimValueLookup = BuildNormalLookup(dimValues);
        logger.Information("[CALC][Normal] Initial dimValueLookup has {Count} entries", dimValueLookup.Count);
        // Only the first 50 lookup entries are logged one by one; the rest are only counted.
        foreach (var kv in dimValueLookup.Take(50))
        {
            logger.Information("[CALC][Normal] Lookup: {DimId} = {Value}", kv.Key, kv.Value);
        }
        if (dimValueLookup.Count > 50)
        {
            logger.Information("[CALC][Normal] ... and {More} more entries", dimValueLookup.Count - 50);
        }

        foreach (var formula in calculationFormulas)
        {
            try
            {
                var expression = formula.EXP ?? string.Empty;
                logger.Information("[CALC][Normal] Processing formula: EXP={Exp}, formulaType={Type}, LHS={LHS}, RHS={RHS}",
                    expression, formula.formulaType, formula.LHS, formula.RHS);

                if (string.IsNullOrWhiteSpace(expression))
                {
                    logger.Warning("[CALC][Normal] Skipping formula - EXP is empty");
                    continue;
                }

                string lhsExpression = formula.LHS;
                string rhsExpression = formula.RHS;

                if (string.IsNullOrWhiteSpace(lhsExpression) || string.IsNullOrWhiteSpace(rhsExpression))
                {
                    logger.Information("[CALC][Normal] LHS/RHS not set on formula object, parsing from EXP...");
                    var parts = expression.Split('=', 2);
                    if (parts.Length < 2)
                    {
                        logger.Warning("[CALC][Normal] Cannot split EXP by '=' - skipping: {Exp}", expression);
                        continue;
                    }
                    lhsExpression = parts[0].Trim();
                    rhsExpression = parts[1].Trim();
                    logger.Information("[CALC][Normal] Parsed from EXP -> LHS={LHS}, RHS={RHS}", lhsExpression, rhsExpression);
                }

                string targetDim = ExtractDimIdFromExpression(lhsExpression);
                int precision = Math.Max(ExtractRoundPrecision(lhsExpression), ExtractRoundPrecision(rhsExpression));

                logger.Information("[CALC][Normal] Target DimId={TargetDim}, ROUND precision={Precision}",
                    targetDim, precision);

                if (string.IsNullOrWhiteSpace(targetDim))
                {
                    logger.Warning("[CALC][Normal] Could not extract target DimId from LHS={LHS} - skipping", lhsExpression);
                    continue;
                }

                var result = EvaluateCalculationExpression(rhsExpression, dimValueLookup, dimValues, false);
                logger.Information("[CALC][Normal] RHS raw result={RawResult} for target {TargetDim}", result, targetDim);

                result = Math.Round(result, precision, MidpointRounding.AwayFromZero);
                string formattedResult = FormatCalculatedResult(result, precision);
                logger.Information("[CALC][Normal] After ROUND({Precision}) = {Result}, Formatted={Formatted} for target {TargetDim}",
                    precision, result, formattedResult, targetDim);

                var oldLookupValue = dimValueLookup.ContainsKey(targetDim) ? (decimal?)dimValueLookup[targetDim] : null;
                // The lookup keeps the rounded decimal, which has the same value as the formatted
                // text, so chained formulas use the same number that is written.
                dimValueLookup[targetDim] = result;
                logger.Information("[CALC][Normal] Updated lookup: {Dim} OldValue={Old} -> NewValue={New}",
                    targetDim, oldLookupValue?.ToString() ?? "<not present>", result);

                // When the key exists but its list is null or empty, only the lookup changes; no
                // record is updated and no statement is queued.
                if (dimValues.ContainsKey(targetDim))
                {
                    var records = dimValues[targetDim];
                    if (records != null && records.Count > 0)
                    {
                        var record = records.First();
                        var oldObsValue = record.ContainsKey("OBS_VALUE") ? record["OBS_VALUE"] : "<not set>";

                        if (record.ContainsKey("OBS_VALUE"))
                            record["OBS_VALUE"] = formattedResult;
                        else
                            record.Add("OBS_VALUE", formattedResult);

                        logger.Information("[CALC][Normal] Updated dimValues[{Dim}] OBS_VALUE: {Old} -> {New}",
                            targetDim, oldObsValue, formattedResult);

                        // Queue DB update
                        QueuePersistCalculatedValue(
                            tableName, reportingDate, targetDim,
                            formattedResult, null, elementCode, versionSelected);
                    }
                }
                else
                {
                    // Target dimension not in the dataset - add it
                    var newRecord = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["DMID"] = targetDim,
                        ["OBS_VALUE"] = formattedResult
                    };
                    // A target not yet in dimValues gets a new case-insensitive record, so later
                    // readers of dimValues see the result, and its UPDATE is queued like any
                    // other.
                    dimValues[targetDim] = new List<Dictionary<string, object>> { newRecord };
                    logger.Information("[CALC][Normal] Created dimValues[{Dim}] with OBS_VALUE={Value}",
                        targetDim, formattedResult);

                    // Queue DB update
                    QueuePersistCalculatedValue(
                        tableName, reportingDate, targetDim,
                        formattedResult, null, elementCode, versionSelected);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "[CALC][Normal] Formula calculation FAILED for EXP={Formula}", formula.EXP);
            }
        }
    }

    /// <summary>
    /// Turns the RHS into a number. For TypeDim data, SUM/MIN/MAX/COUNT/AVG over a DMI are replaced
    /// by their values first. This must come before substitution, since the aggregate patterns
    /// match only a DMI name and not a number. Each remaining DMIn is then replaced by its lookup
    /// value, or by 0 when absent, and NCalc evaluates the text. "DMI1 + DMI7" with DMI1=5 and no
    /// DMI7 becomes "5 + 0" and gives 5.
    /// </summary>
    private decimal EvaluateCalculationExpression(
        string rhsExpression,
        Dictionary<string, decimal> dimValueLookup,
        ConcurrentDictionary<string, List<Dictionary<string, object>>> dimValues,
        bool isTypeDim)
    {
        if (string.IsNullOrWhiteSpace(rhsExpression))
        {
            logger.Warning("[EVAL] RHS expression is empty - returning 0");
            return 0m;
        }

        var expr = rhsExpression.Trim();
        logger.Information("[EVAL] Input RHS expression: {Expr}, isTypeDim={IsTypeDim}", expr, isTypeDim);

        if (isTypeDim)
        {
            expr = ReplaceAggregatorFunctions(expr, dimValues);
            logger.Information("[EVAL] After aggregator replacement: {Expr}", expr);
        }

        // Names are matched in any case and the lookup is case-insensitive, so dmi5 and DMI5 read
        // the same value. Decimals are written in invariant form with a '.' point.
        expr = Regex.Replace(expr, @"DMI\d+", match =>
        {
            var dimId = match.Value;
            if (dimValueLookup.TryGetValue(dimId, out var value))
            {
                logger.Information("[EVAL][Substitute] {DimId} -> {Value}", dimId, value);
                return value.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                logger.Warning("[EVAL][Substitute] {DimId} NOT FOUND in lookup - using 0", dimId);
                return "0";
            }
        }, RegexOptions.IgnoreCase);

        logger.Information("[EVAL] After DMI substitution: {Expr}", expr);

        // IF in any letter case is rewritten to lower-case if( before NCalc parses the text.
        expr = Regex.Replace(expr, @"\bIF\s*\(", "if(", RegexOptions.IgnoreCase);

        logger.Information("[EVAL] Final expression for NCalc: {Expr}", expr);

        try
        {
            var expression = new NCalc.Expression(expr);
            // Calls named ROUND in any case are answered here with a double rounded half away from
            // zero. A second argument gives the digits, and without one 0 digits are used, so
            // ROUND(2.5) gives 3.
            expression.EvaluateFunction += (name, args) =>
            {
                if (string.Equals(name, "ROUND", StringComparison.OrdinalIgnoreCase))
                {
                    var value = Convert.ToDouble(args.Parameters.Evaluate(0));
                    var digits = args.Parameters.Count > 1
                        ? Convert.ToInt32(args.Parameters.Evaluate(1))
                        : 0;
                    args.Result = Math.Round(value, digits, MidpointRounding.AwayFromZero);
                }
            };

            var rawResult = expression.Evaluate();
            // NCalc may return an integer, double or decimal; Convert.ToDecimal brings each to
            // decimal, and a value it cannot convert throws into the catch below.
            var parsedResult = Convert.ToDecimal(rawResult);
            logger.Information("[EVAL] NCalc result: {Result} (type: {Type})", parsedResult, rawResult?.GetType().Name);
            return parsedResult;
        }
        catch (Exception ex)
        {
            // Rethrown so that the formula is skipped and nothing is written for it.
            logger.Error(ex, "[EVAL] NCalc evaluation FAILED for expression: {Expr}", expr);
            throw;
        }
    }

    /// <summary>
    /// Replaces each SUM, MIN, MAX, COUNT and AVG call whose single argument is a DMI name with the
    /// aggregate of that DMI's parsed OBS_VALUEs across all line items. If DMI10 holds "5", "7.5"
    /// and "abc" in three items, SUM gives 12.5, COUNT gives 2 because the unparsable value is
    /// dropped, AVG gives 6.25, MIN 5 and MAX 7.5. A call with any other argument is left as it is.
    /// </summary>
    private string ReplaceAggregatorFunctions(
        string expr,
        ConcurrentDictionary<string, List<Dictionary<string, object>>> dimValues)
    {
        expr = Regex.Replace(expr, @"SUM\s*\(\s*(DMI\d+)\s*\)", match =>
        {
            var dimId = match.Groups[1].Value;
            var result = GetAggregateValue(dimId, dimValues, values => values.Sum());
            logger.Information("[EVAL][Aggregate] SUM({DimId}) = {Result}", dimId, result);
            return result.ToString(CultureInfo.InvariantCulture);
        }, RegexOptions.IgnoreCase);

        expr = Regex.Replace(expr, @"MIN\s*\(\s*(DMI\d+)\s*\)", match =>
        {
            var dimId = match.Groups[1].Value;
            var result = GetAggregateValue(dimId, dimValues, values => values.Min());
            logger.Information("[EVAL][Aggregate] MIN({DimId}) = {Result}", dimId, result);
            return result.ToString(CultureInfo.InvariantCulture);
        }, RegexOptions.IgnoreCase);

        expr = Regex.Replace(expr, @"MAX\s*\(\s*(DMI\d+)\s*\)", match =>
        {
            var dimId = match.Groups[1].Value;
            var result = GetAggregateValue(dimId, dimValues, values => values.Max());
            logger.Information("[EVAL][Aggregate] MAX({DimId}) = {Result}", dimId, result);
            return result.ToString(CultureInfo.InvariantCulture);
        }, RegexOptions.IgnoreCase);

        expr = Regex.Replace(expr, @"COUNT\s*\(\s*(DMI\d+)\s*\)", match =>
        {
            var dimId = match.Groups[1].Value;
            var result = GetAggregateValue(dimId, dimValues, values => values.Count());
            logger.Information("[EVAL][Aggregate] COUNT({DimId}) = {Result}", dimId, result);
            return result.ToString(CultureInfo.InvariantCulture);
        }, RegexOptions.IgnoreCase);

        expr = Regex.Replace(expr, @"AVG\s*\(\s*(DMI\d+)\s*\)", match =>
        {
            var dimId = match.Groups[1].Value;
            var result = GetAggregateValue(dimId, dimValues, values => values.Any() ? values.Average() : 0m);
            logger.Information("[EVAL][Aggregate] AVG({DimId}) = {Result}", dimId, result);
            return result.ToString(CultureInfo.InvariantCulture);
        }, RegexOptions.IgnoreCase);

        return expr;
    }

    /// <summary>
    /// Maps each record's DMID to its OBS_VALUE, parsed with invariant culture. Records without a
    /// parsable value are left out, and when two records share a DMID the later one wins.
    /// </summary>
    private Dictionary<string, decimal> BuildLineItemLookup(List<Dictionary<string, object>> records)
    {
        var lookup = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

        foreach (var record in records)
        {
            if (record.TryGetValue("DMID", out var dimObj) &&
                record.TryGetValue("OBS_VALUE", out var valObj))
            {
                var dimId = dimObj?.ToString() ?? string.Empty;

                if (!string.IsNullOrWhiteSpace(dimId) &&
                    valObj != null &&
                    decimal.TryParse(valObj.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var dec))
                {
                    lookup[dimId] = dec;
                }
            }
        }

        return lookup;
    }

    /// <summary>
    /// Collects one value per DMID across all line items for aggregate formulas. The line item
    /// keyed "All" in any case is read first, and TryAdd keeps the first value seen. A DMID holding
    /// 100 in "All" and 40 in another item therefore resolves to 100; among the other items, the
    /// first one enumerated wins.
    /// </summary>
    private Dictionary<string, decimal> BuildTypeDimAggregateLookup(
        ConcurrentDictionary<string, List<Dictionary<string, object>>> dimValues)
    {
        var aggregateLookup = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

        var orderedLineItems = dimValues
            .OrderBy(kvp => string.Equals(kvp.Key, "All", StringComparison.OrdinalIgnoreCase) ? 0 : 1);

        foreach (var lineItem in orderedLineItems)
        {
            foreach (var record in lineItem.Value)
            {
                if (!record.TryGetValue("DMID", out var dimObj) ||
                    !record.TryGetValue("OBS_VALUE", out var valObj) ||
                    dimObj == null ||
                    valObj == null)
                {
                    continue;
                }

                var dimId = dimObj.ToString() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(dimId))
                {
                    continue;
                }

                if (!decimal.TryParse(valObj.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedValue))
                {
                    continue;
                }

                aggregateLookup.TryAdd(dimId, parsedValue);
            }
        }

        return aggregateLookup;
    }

    /// <summary>
    /// Takes the dimValues key itself as the DMI name and the first record's OBS_VALUE as its
    /// value. Keys whose first record has no parsable value are left out and so evaluate as 0.
    /// </summary>
    private Dictionary<string, decimal> BuildNormalLookup(
        ConcurrentDictionary<string, List<Dictionary<string, object>>> dimValues)
    {
        var lookup = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

        foreach (var kvp in dimValues)
        {
            var firstRecord = kvp.Value?.FirstOrDefault();
            if (firstRecord != null &&
                firstRecord.TryGetValue("OBS_VALUE", out var valObj) &&
                valObj != null &&
                decimal.TryParse(valObj.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var dec))
            {
                lookup[kvp.Key] = dec;
            }
        }

        return lookup;
    }

    /// <summary>
    /// Writes the result into the record whose DMID matches the target in any case. When there is
    /// none, it appends a new record, so later reads of the same list see the value.
    /// </summary>
    private void StoreResultInRecord(
        List<Dictionary<string, object>> records,
        string targetDim,
        string formattedResult,
        string lineItemKey)
    {
        var targetRecord = records.FirstOrDefault(r =>
            r.TryGetValue("DMID", out var d) &&
            string.Equals(d?.ToString(), targetDim, StringComparison.OrdinalIgnoreCase));

        if (targetRecord != null)
        {
            var oldValue = targetRecord.ContainsKey("OBS_VALUE") ? targetRecord["OBS_VALUE"] : "<not set>";
            targetRecord["OBS_VALUE"] = formattedResult;
            logger.Information("[CALC][TypeDim] Updated existing record: LineItem={LineItem}, Dim={Dim}, OldValue={Old}, NewValue={New}",
                lineItemKey, targetDim, oldValue, formattedResult);
            return;
        }

        records.Add(new Dictionary<string, object>
        {
            ["DMID"] = targetDim,
            ["OBS_VALUE"] = formattedResult
        });
        logger.Information("[CALC][TypeDim] Created new record: LineItem={LineItem}, Dim={Dim}, Value={Value}",
            lineItemKey, targetDim, formattedResult);
    }

    private void StoreAggregateResultInDimValues(
        ConcurrentDictionary<string, List<Dictionary<string, object>>> dimValues,
        string targetDim,
        string formattedResult,
        string lineItemKey)
    {
        var targetLineItem = dimValues.GetOrAdd(lineItemKey, _ => new List<Dictionary<string, object>>());
        StoreResultInRecord(targetLineItem, targetDim, formattedResult, lineItemKey);
    }

    /// <summary>
    /// True when SUM, MAX, MIN, COUNT or AVG appears as a whole word in any case, with or without
    /// parentheses; "SUM(DMI1)" matches and "DMI1+DMI2" does not.
    /// </summary>
    private static bool ContainsAggregateFunctions(string expression)
    {
        return !string.IsNullOrWhiteSpace(expression) &&
               Regex.IsMatch(expression, @"\b(SUM|MAX|MIN|COUNT|AVG)\b", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Gathers every parsable OBS_VALUE of the DMID from all records of all line items and applies
    /// the given function. An empty set returns 0 without calling the function, so Min, Max and
    /// Average never see an empty list.
    /// </summary>
    private decimal GetAggregateValue(
        string dimId,
        ConcurrentDictionary<string, List<Dictionary<string, object>>> dimValues,
        Func<IEnumerable<decimal>, decimal> aggregateFunc)
    {
        var values = new List<decimal>();

        foreach (var lineItem in dimValues)
        {
            foreach (var record in lineItem.Value)
            {
                if (record.TryGetValue("DMID", out var currentDimId))
                {
                    if (string.Equals(currentDimId?.ToString(), dimId, StringComparison.OrdinalIgnoreCase))
                    {
                        if (record.TryGetValue("OBS_VALUE", out var obsValue) && obsValue != null)
                        {
                            var valueStr = obsValue.ToString();
                            if (decimal.TryParse(valueStr, NumberStyles.Number, CultureInfo.InvariantCulture, out var decimalValue))
                            {
                                values.Add(decimalValue);
                            }
                            else
                            {
                                logger.Warning("Failed to parse '{Value}' for DMID={DimId}", valueStr, dimId);
                            }
                        }
                    }
                }
            }
        }

        logger.Information("[EVAL][GetAggregate] DimId={DimId}, Found {Count} values: {@Values}",
            dimId, values.Count, values);

        if (!values.Any())
        {
            return 0m;
        }

        return aggregateFunc(values);
    }

    /// <summary>
    /// Returns the first DMI name in the text as written, so "ROUND(DMI5,2)" gives "DMI5". With no
    /// DMI name the whole trimmed text becomes the target, and blank text gives an empty string,
    /// which makes the callers skip the formula.
    /// </summary>
    private static string ExtractDimIdFromExpression(string expression)
    {
        if (string.IsNullOrWhiteSpace(expression))
        {
            return string.Empty;
        }

        var match = Regex.Match(expression, @"(DMI\d+)", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return expression.Trim();
        }

        return match.Value;
    }

    /// <summary>
    /// Reads the digit count of a ROUND call. The greedy ".+" makes it the last ", n)" in the text,
    /// so "ROUND(DMI1 + ROUND(DMI2, 1), 3)" gives 3. Blank text or no match gives 2.
    /// </summary>
    private static int ExtractRoundPrecision(string expression)
    {
        if (string.IsNullOrWhiteSpace(expression))
        {
            return 2; // default precision
        }

        var match = Regex.Match(
            expression,
            @"ROUND\s*\(.+,\s*(\d+)\s*\)",
            RegexOptions.IgnoreCase);

        if (match.Success && int.TryParse(match.Groups[1].Value, out var precision))
        {
            return precision;
        }

        return 2; // default: 2 decimal places
    }

    /// <summary>
    /// Formats with a fixed number of decimals, taking a negative count as 0, then trims trailing
    /// zeros and a trailing point. 12.50 gives "12.5" and 3.00 gives "3", while 0.00 trims to empty
    /// text, which is returned as "0".
    /// </summary>
    private static string FormatCalculatedResult(decimal result, int precision)
    {
        var safePrecision = Math.Max(precision, 0);

        var formatted = result.ToString($"F{safePrecision}", CultureInfo.InvariantCulture);

        if (!formatted.Contains('.'))
        {
            return formatted;
        }

        formatted = formatted.TrimEnd('0').TrimEnd('.');

        return string.IsNullOrWhiteSpace(formatted) ? "0" : formatted;
    }
}
}
