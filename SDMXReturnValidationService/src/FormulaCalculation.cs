/*
 * Evaluates CALCULATION formulas of the form target = expression over the dimension values held in
 * a DimDbResult. It writes each result back into that in-memory result and persists it to Oracle
 * fact tables. ExecuteCalculations routes each formula either to a per-line-item path, which fills
 * one value per line item of a TypeDim target, or to a scalar path, which produces one value and
 * copies it into line items that lack one. Both paths turn DMI references and aggregate calls into
 * numeric literals and hand the text to NCalc, with a ROUND handler that rounds half away from
 * zero. Results are merged into _pendingWrites and flushed at the end of the call as one
 * BEGIN...END block per table and provider, with per-dim UPDATEs as a fallback. Formulas run in
 * list order, and each one sees the results of those before it, so the order of dependentFormulas
 * matters.
 */
using CommonClass;
using Newtonsoft.Json;
using NCalc;
using NCalc.Handlers;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using WebiDEAL.Models;

namespace SDMXReturnValidationService
{
    /// <summary>
    /// The write buffer is instance state shared by the methods below and reset at the start of
    /// each ExecuteCalculations call, so calls on one instance must not overlap.
    /// </summary>
    public class FormulaCalculation
    {
        private readonly ILogger logger;
        /// <summary>
        /// When null, element paths are built from empty settings and FlushAllPendingWrites returns
        /// without writing anything.
        /// </summary>
        private readonly Microsoft.Extensions.Configuration.IConfiguration? _config;
        /// <summary>
        /// A value of 0 means no provider was given; ResolvePersistTarget then tries to read one
        /// from the element's XML_Query_EBR.xml.
        /// </summary>
        private readonly int _providerId;
        /// <summary>
        /// May be null; ExecuteCalculations then builds a resolver for each call from that call's
        /// DimDbResult.
        /// </summary>
        private readonly ElementRoutingResolver _resolver;

        // Buffer for all UPDATE statements that need to be executed in bulk
        // Key format: "DIMID" (or with "::NORMAL" suffix for normal flow updates)
        private readonly Dictionary<string, PendingWrite> _pendingWrites =
            new Dictionary<string, PendingWrite>(StringComparer.OrdinalIgnoreCase);

        public FormulaCalculation(
            ILogger logger,
            Microsoft.Extensions.Configuration.IConfiguration? config = null,
            int providerId = 0,
            ElementRoutingResolver resolver = null)
        {
            this.logger = logger;
            _config = config;
            _providerId = providerId;
            _resolver = resolver;
        }

        /// <summary>
        /// Runs only formulas whose formulaType is CALCULATION in any letter case, one at a time in
        /// list order, then flushes their buffered writes once. reportingDate is needed for any
        /// database write: without it the values still land in dimDbResult, but
        /// FlushAllPendingWrites writes nothing.
        /// </summary>
        public void ExecuteCalculations(List<Formula> dependentFormulas, DimDbResult dimDbResult, bool isTypeDim, DateTime? reportingDate = null)
        {
            var totalSw = Stopwatch.StartNew();

            // A null formulaType counts as non-calculation, so such formulas are dropped here
            // without a log entry.
            var calcFormulas = dependentFormulas
                .Where(f => f.formulaType != null && f.formulaType.Equals("CALCULATION", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // An empty batch returns before the buffer is touched, so nothing from an earlier call
            // is flushed here.
            if (!calcFormulas.Any())
            {
                logger.Information("[CALC] No CALCULATION formulas found - skipping");
                totalSw.Stop();
                logger.Information("[TIMER] ExecuteCalculations elapsed = {ElapsedMs} ms (no formulas)", totalSw.ElapsedMilliseconds);
                return;
            }

            logger.Debug("[CALC] Processing {Count} CALCULATION formulas", calcFormulas.Count);

            // Reuse a single resolver/cache across all formulas in this call
            var resolver = _resolver ?? new ElementRoutingResolver(dimDbResult, _config, logger, _providerId);

            // Warm the master-record cache for every dim id referenced anywhere in these formulas
            // (targets + RHS member dims) so the whole batch is resolved from cache.
            var allDimIds = ElementRoutingResolver.ExtractAllDimIds(
                calcFormulas.Select(f => f.EXP ?? string.Empty));
            // Only the EXP text of each formula is passed in, so ids that appear solely in the LHS
            // or RHS fields are not part of the warm-up.
            resolver.WarmCache(allDimIds);

            // Fresh per-invocation buffer
            _pendingWrites.Clear();

            // Each formula is sent alone to one of the two execute methods, so both build their
            // lookups from dimDbResult and see every value that earlier formulas stored there.
            foreach (var formula in calcFormulas)
            {
                var formulaSw = Stopwatch.StartNew();

                string rightHandExpression = GetRightHandExpression(formula);
                bool isAggregateFunction = ContainsAggregateFunctions(rightHandExpression);
                string leftSide = formula.LHS ?? string.Empty;

                // When LHS is blank, the target comes from the text before the first '=' of EXP,
                // e.g. 'ROUND(DMI7,2) = DMI3+DMI4' gives 'ROUND(DMI7,2)' and then DMI7 below.
                if (string.IsNullOrWhiteSpace(leftSide))
                {
                    var fallbackParts = (formula.EXP ?? string.Empty).Split('=', 2);
                    if (fallbackParts.Length >= 2)
                    {
                        leftSide = fallbackParts[0].Trim();
                    }
                }

                // The target is the first DMI id on the left side; with no id it is the trimmed
                // left text, or an empty string when that is blank.
                string targetDim = ExtractDimIdFromExpression(leftSide);

                bool isTargetTypeDim = resolver.IsTypeDimByElementId(targetDim);
                bool isSameElement = resolver.IsSameElementAsTarget(targetDim, rightHandExpression);

                bool invokePerLineCalculation;
                string reason;
                // A match between elements, or a target that isn't a TypeDim, gives one scalar
                // evaluation; only a TypeDim target fed from other elements is evaluated once per
                // line item. The SameElement check wins even when the target is a TypeDim.
                if (isSameElement)
                {
                    invokePerLineCalculation = false;
                    reason = "SameElement";
                }
                else if (!isTargetTypeDim)
                {
                    invokePerLineCalculation = false;
                    reason = "TargetNotTypeDim";
                }
                else
                {
                    invokePerLineCalculation = true;
                    reason = "DifferentElementsTargetIsTypeDim";
                }

                // Short-circuits, so the regex scan runs only when the right side names an
                // aggregate.
                bool aggregateArgTypeDim = isAggregateFunction && AggregateArgumentIsTypeDim(rightHandExpression, resolver);

                logger.Information(
                    "[CALC] Formula routing decided. PerLine={PerLine}, Reason={Reason}, Aggregate={Aggregate}, AggregateArgIsTypeDim={AggArgIsTypeDim}, TargetIsTypeDim={TargetIsTypeDim}, SameElement={SameElement}, GlobalIsTypeDim={GlobalIsTypeDim}, TargetDim={TargetDim}, Formula={Formula}",
                    invokePerLineCalculation,
                    reason,
                    isAggregateFunction,
                    aggregateArgTypeDim,
                    isTargetTypeDim,
                    isSameElement,
                    isTypeDim,
                    targetDim,
                    formula.EXP
                );

                // Both paths catch evaluation and queuing errors per formula, so a failing formula
                // is logged and the loop moves on to the next one.
                if (invokePerLineCalculation)
                {
                    ExecuteTypeDimCalculations(
                        new List<Formula> { formula },
                        dimDbResult,
                        resolver);
                }
                else
                {
                    ExecuteNormalCalculations(
                        new List<Formula> { formula },
                        dimDbResult,
                        resolver);
                }

                formulaSw.Stop();
                logger.Debug(
                    "[TIMER] Formula processed in {ElapsedMs} ms. TargetDim={TargetDim}, PerLine={PerLine}",
                    formulaSw.ElapsedMilliseconds, targetDim, invokePerLineCalculation);
            }

            // Flush all buffered UPDATEs (grouped per table) once per call
            FlushAllPendingWrites(reportingDate);

            totalSw.Stop();
            logger.Information("[TIMER] ExecuteCalculations TOTAL elapsed = {ElapsedMs} ms for {Count} formulas",
                totalSw.ElapsedMilliseconds, calcFormulas.Count);
        }

        /// <summary>
        /// Scans for aggregate calls whose single argument is a bare DMI id and returns true at the
        /// first one the resolver reports as a TypeDim element, e.g. 'SUM(DMI4) + MAX( DMI9 )'
        /// checks DMI4 then DMI9. Calls with any other argument form, such as SUM(DMI4+DMI5), are
        /// not matched.
        /// </summary>
        private bool AggregateArgumentIsTypeDim(string rhsExpression, ElementRoutingResolver resolver)
        {
            if (string.IsNullOrWhiteSpace(rhsExpression))
            {
                return false;
            }

            var matches = Regex.Matches(
                rhsExpression,
                @"\b(?:SUM|MIN|MAX|AVG|COUNT)\s*\(\s*(DMI\d+)\s*\)",
                RegexOptions.IgnoreCase);

            foreach (Match match in matches)
            {
                string dimId = match.Groups[1].Value;
                if (resolver.IsTypeDimByElementId(dimId))
                {
                    logger.Debug("[CALC][Route] Aggregate argument {DimId} resolved to TypeDim element.", dimId);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Per-line path: evaluates the right side once for each line item of the target dim,
        /// stores each rounded result in TypeDims[targetDim], and queues all of the target's
        /// line-item values as one pending write. Nothing is queued for a formula that throws, but
        /// results already stored in TypeDims for earlier line items remain.
        /// </summary>
        private void ExecuteTypeDimCalculations(
            List<Formula> formulas,
            DimDbResult dimDbResult,
            ElementRoutingResolver resolver)
        {
            var totalSw = Stopwatch.StartNew();

            logger.Debug("[CALC][TypeDim] Starting TypeDim Calculations. Formula Count={Count}", formulas.Count);

            foreach (var formula in formulas)
            {
                var formulaSw = Stopwatch.StartNew();

                try
                {
                    string leftSide = formula.LHS ?? string.Empty;
                    string rightSide = formula.RHS ?? string.Empty;

                    // If either side is blank, both sides come from EXP, which replaces a
                    // non-blank side too; when EXP has no '=', both stay as they were.
                    if (string.IsNullOrWhiteSpace(leftSide) || string.IsNullOrWhiteSpace(rightSide))
                    {
                        var parts = (formula.EXP ?? string.Empty).Split('=', 2);
                        if (parts.Length >= 2)
                        {
                            leftSide = parts[0].Trim();
                            rightSide = parts[1].Trim();
                        }
                    }

                    string targetDim = ExtractDimIdFromExpression(leftSide);
                    // Precision is the larger ROUND digit count found on either side, default 2:
                    // 'ROUND(DMI5,0) = ROUND(DMI1/DMI2,4)' gives max(0, 4) = 4.
                    int leftPrecision = ExtractRoundPrecision(leftSide);
                    int rightPrecision = ExtractRoundPrecision(rightSide);
                    int precision = Math.Max(leftPrecision, rightPrecision);

                    bool isAggregateFunction = ContainsAggregateFunctions(rightSide);

                    // In per-line mode, the lineItems we iterate are the labels of the TARGET dim.
                    // RHS members are aggregated against the same labels.
                    var memberDimIds = Regex
                        .Matches(rightSide, @"DMI\d+", RegexOptions.IgnoreCase)
                        .Select(m => m.Value)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // The member ids are used only when the target has no line items of its own
                    // yet.
                    var lineItems = CollectLineItemsForTargetDim(dimDbResult, targetDim, memberDimIds);

                    logger.Debug("[CALC][TypeDim] Collected LineItems (from TARGET dim): [{LineItems}]", string.Join(", ", lineItems));

                    // An empty list means no TypeDim in dimDbResult has any line item, since the
                    // last fallback scans all of them.
                    if (lineItems.Count == 0)
                    {
                        logger.Warning("[CALC][TypeDim] No line items found for Formula={Formula}. Skipping.", formula.EXP);
                        continue;
                    }

                    // Keys ignore case, so line items that differ only in case collapse into one
                    // update, and the later value wins.
                    var lineItemUpdates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                    // The branch is chosen on the word alone: any SUM, MIN, MAX, COUNT or AVG in
                    // the right side sends every line item through the per-line aggregate
                    // evaluator.
                    if (isAggregateFunction)
                    {
                        // Aggregate formula (SUM(DMI...) etc.) — evaluate per line item.
                        // Aggregate over each line item's own values from the member dims.
                        foreach (var lineItem in lineItems)
                        {
                            // Throws when evaluation fails, which leaves the loop and lands in the
                            // catch below.
                            decimal aggregatedValue = EvaluateAggregateExpressionForLineItem(
                                rightSide,
                                dimDbResult,
                                lineItem);

                            // Math.Round on decimal accepts 0 to 28 digits; a larger ROUND
                            // precision throws, and the formula is skipped.
                            aggregatedValue = Math.Round(aggregatedValue, precision, MidpointRounding.AwayFromZero);

                            // The target dictionary is created on demand, so a target with no line
                            // items yet is filled from the fallback line items.
                            if (!dimDbResult.TypeDims.ContainsKey(targetDim))
                            {
                                dimDbResult.TypeDims[targetDim] = new Dictionary<string, double>();
                            }

                            // Stored back at once, so the next formula in the batch can read this
                            // line's value.
                            dimDbResult.TypeDims[targetDim][lineItem] = (double)aggregatedValue;

                            // Queued as the trimmed text that FormatCalculatedResult produces,
                            // e.g. 12.50 at precision 2 becomes '12.5'.
                            lineItemUpdates[lineItem] = FormatCalculatedResult(aggregatedValue, precision);
                        }
                    }
                    else
                    {
                        // Full row/column evaluation: each target line item gets its own value
                        foreach (var lineItem in lineItems)
                        {
                            // Each line item gets its own lookup: for every TypeDim, the value at
                            // this line item or that dim's first entry when it has none, plus all
                            // normal dims.
                            var lookup = BuildLineItemLookup(dimDbResult, lineItem);
                            decimal resultValue = EvaluateCalculationExpression(rightSide, lookup, dimDbResult);
                            resultValue = Math.Round(resultValue, precision, MidpointRounding.AwayFromZero);

                            if (!dimDbResult.TypeDims.ContainsKey(targetDim))
                            {
                                dimDbResult.TypeDims[targetDim] = new Dictionary<string, double>();
                            }

                            dimDbResult.TypeDims[targetDim][lineItem] = (double)resultValue;
                            lineItemUpdates[lineItem] = FormatCalculatedResult(resultValue, precision);
                        }
                    }

                    // Buffer updates instead of issuing them immediately
                    QueuePendingWrite(targetDim, lineItemUpdates, resolver);

                    logger.Debug("[CALC][TypeDim] Formula Completed Successfully (queued for batch flush).");
                }
                catch (Exception ex)
                {
                    // This catch covers line-item collection, evaluation and queuing; the formula
                    // is left out of the database write, and the timer below still runs.
                    logger.Error(ex, "[CALC][TypeDim] Formula Failed. Expression={Expression}", formula.EXP);
                }

                formulaSw.Stop();
                logger.Debug("[TIMER] ExecuteTypeDimCalculations formula elapsed = {ElapsedMs} ms. Expression={Expression}",
                    formulaSw.ElapsedMilliseconds, formula.EXP);
            }

            totalSw.Stop();
            logger.Information("[TIMER] ExecuteTypeDimCalculations TOTAL elapsed = {ElapsedMs} ms for {Count} formulas",
                totalSw.ElapsedMilliseconds, formulas.Count);
        }

        /// <summary>
        /// Collects line-item codes to evaluate. Uses the TARGET dim's own line items.
        /// Only if the target dim has no line items yet, falls back to collecting across
        /// the RHS member dims, and finally across all type dims.
        /// </summary>
        private List<string> CollectLineItemsForTargetDim(DimDbResult dimDbResult, string targetDim, List<string> rhsDimIds)
        {
            // Keys are trimmed and blanks are dropped; the set ignores case, so ' A' and 'a' count
            // as one line item.
            var lineItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (dimDbResult.TypeDims.TryGetValue(targetDim, out var targetDimLookup))
            {
                foreach (var k in targetDimLookup.Keys)
                {
                    if (!string.IsNullOrWhiteSpace(k)) lineItems.Add(k.Trim());
                }
            }

            if (lineItems.Count > 0)
            {
                return lineItems.ToList();
            }

            // Target dim has no line items yet — collect across RHS member dims as a fallback.
            logger.Warning("[CALC][TypeDim] TargetDim={TargetDim} has no own line items yet. Falling back to RHS dims [{RhsDims}].",
                targetDim, string.Join(", ", rhsDimIds));

            // The fallback is the union of all RHS member dims' keys, e.g. DMI2 {A, B} and DMI3
            // {B, C} give A, B, C.
            foreach (var rhsDimId in rhsDimIds)
            {
                if (dimDbResult.TypeDims.TryGetValue(rhsDimId, out var rhsLookup))
                {
                    foreach (var k in rhsLookup.Keys)
                    {
                        if (!string.IsNullOrWhiteSpace(k)) lineItems.Add(k.Trim());
                    }
                }
            }

            // Last resort: every line item of every TypeDim, so the target is filled for every
            // line item known anywhere in dimDbResult.
            if (lineItems.Count == 0)
            {
                foreach (var kvp in dimDbResult.TypeDims)
                {
                    foreach (var k in kvp.Value.Keys)
                    {
                        if (!string.IsNullOrWhiteSpace(k)) lineItems.Add(k.Trim());
                    }
                }
            }

            return lineItems.ToList();
        }

        /// <summary>
        /// Per-line aggregate evaluation: each aggregate call becomes this line item's own value,
        /// then any bare DMI id left over is filled from the line-item lookup, and NCalc evaluates
        /// the text.
        /// </summary>
        private decimal EvaluateAggregateExpressionForLineItem(
            string rhsExpression,
            DimDbResult dimDbResult,
            string lineItem)
        {
            try
            {
                // pass lineItem so each DMID gets its correct per-lineItem value
                var aggregated = ReplaceAggregatorFunctionsForLineItem(rhsExpression, dimDbResult, lineItem);

                // Aggregates must be replaced first; substituting bare ids first would turn
                // SUM(DMI1) into SUM(5.0), which the aggregate patterns no longer match.
                var lookup = BuildLineItemLookup(dimDbResult, lineItem);
                aggregated = Regex.Replace(
                    aggregated,
                    @"DMI\d+",
                    match =>
                    {
                        var dimId = match.Value;
                        if (lookup.TryGetValue(dimId, out var decVal))
                        {
                            // Forces at least one decimal place in invariant culture, e.g. 5
                            // becomes '5.0' and 1.25 stays '1.25', so every value reaches NCalc as
                            // a fractional literal with a '.' separator.
                            return decVal.ToString("0.0###############", CultureInfo.InvariantCulture);
                        }
                        // Missing ids evaluate as zero instead of failing; each miss logs a
                        // warning naming this line item.
                        logger.Warning("[CALC][EVAL][Agg][PerLine] DMID {DMID} not found in LineItem={LineItem} lookup. Using 0.0", dimId, lineItem);
                        return "0.0";
                    },
                    RegexOptions.IgnoreCase);

                // IF( in any letter case is lowercased to the name of NCalc's built-in if
                // function.
                aggregated = Regex.Replace(aggregated, @"\bIF\s*\(", "if(", RegexOptions.IgnoreCase);

                var expr = new Expression(aggregated);
                // Handles ROUND in any letter case, with digits defaulting to 0 and midpoints
                // rounded away from zero, e.g. ROUND(2.5) gives 3 and ROUND(-2.5) gives -3. Other
                // names are left for NCalc to resolve.
                expr.EvaluateFunction += (name, args) =>
                {
                    if (string.Equals(name, "ROUND", StringComparison.OrdinalIgnoreCase))
                    {
                        var valueToRound = Convert.ToDouble(args.Parameters.Evaluate(0));
                        int digits = args.Parameters.Count > 1
                            ? Convert.ToInt32(args.Parameters.Evaluate(1))
                            : 0;
                        args.Result = Math.Round(valueToRound, digits, MidpointRounding.AwayFromZero);
                    }
                };

                // Any evaluation or conversion failure, including an out-of-range result, is
                // logged below and rethrown, so the formula is skipped and nothing is written.
                return Convert.ToDecimal(expr.Evaluate());
            }
            catch (Exception ex)
            {
                // Logs with the line item and rethrows, so the caller's per-formula catch skips
                // the whole formula.
                logger.Error(ex, "[CALC][EVAL][Agg][PerLine] Failed to evaluate expression for LineItem={LineItem}.", lineItem);
                throw;
            }
        }


        /// <summary>
        /// Per-line variant: each single-id aggregate collapses to one value at this line item, so
        /// SUM, MIN, MAX and AVG of DMI4 all give DMI4's value there, and COUNT gives 1.0 when that
        /// value is non-zero, else 0.0.
        /// </summary>
        private string ReplaceAggregatorFunctionsForLineItem(
            string expr,
            DimDbResult dimDbResult,
            string lineItem)
        {
            // Tries the exact line-item key first, then a trimmed, case-insensitive match among
            // the dim's keys, then the dim's normal value, and otherwise 0. E.g. line item 'a '
            // finds key 'A' in the second step when the dictionary's own comparer misses it.
            decimal GetValueForDimAndLineItem(string dimId)
            {
                if (dimDbResult?.TypeDims != null && dimDbResult.TypeDims.TryGetValue(dimId, out var lineItemDict))
                {
                    if (lineItemDict.TryGetValue(lineItem, out var d))
                        return (decimal)d;

                    // A default KeyValuePair from FirstOrDefault has a null key, which the
                    // whitespace check below treats as no match.
                    var match = lineItemDict.FirstOrDefault(x => x.Key.Trim().Equals(lineItem.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (!string.IsNullOrWhiteSpace(match.Key))
                        return (decimal)match.Value;
                }

                // A dim that is absent from TypeDims, or present there without this line item,
                // falls back to its NormalDims value.
                if (dimDbResult?.NormalDims != null && dimDbResult.NormalDims.TryGetValue(dimId, out var nd))
                    return (decimal)nd;

                return 0m;
            }

            // These patterns match only a single bare DMI id inside the parentheses; other
            // argument forms stay in the text for NCalc.
            expr = Regex.Replace(expr, @"SUM\s*\(\s*(DMI\d+)\s*\)",
                m => GetValueForDimAndLineItem(m.Groups[1].Value).ToString("0.0###############", CultureInfo.InvariantCulture),
                RegexOptions.IgnoreCase);

            expr = Regex.Replace(expr, @"MIN\s*\(\s*(DMI\d+)\s*\)",
                m => GetValueForDimAndLineItem(m.Groups[1].Value).ToString("0.0###############", CultureInfo.InvariantCulture),
                RegexOptions.IgnoreCase);

            expr = Regex.Replace(expr, @"MAX\s*\(\s*(DMI\d+)\s*\)",
                m => GetValueForDimAndLineItem(m.Groups[1].Value).ToString("0.0###############", CultureInfo.InvariantCulture),
                RegexOptions.IgnoreCase);

            // COUNT here gives 1 or 0 per line, unlike the whole-column COUNT, which counts
            // entries including zeros.
            expr = Regex.Replace(expr, @"COUNT\s*\(\s*(DMI\d+)\s*\)",
                m => (GetValueForDimAndLineItem(m.Groups[1].Value) != 0m ? 1m : 0m).ToString("0.0", CultureInfo.InvariantCulture),
                RegexOptions.IgnoreCase);

            expr = Regex.Replace(expr, @"AVG\s*\(\s*(DMI\d+)\s*\)",
                m => GetValueForDimAndLineItem(m.Groups[1].Value).ToString("0.0###############", CultureInfo.InvariantCulture),
                RegexOptions.IgnoreCase);

            return expr;
        }

        /// <summary>
        /// Scalar path: evaluates the right side once against a flat lookup, stores the rounded
        /// result as the target's normal value, queues it as a single scalar write, and fills that
        /// value into every line item the target lacks.
        /// </summary>
        private void ExecuteNormalCalculations(
            List<Formula> formulas,
            DimDbResult dimDbResult,
            ElementRoutingResolver resolver)
        {
            var totalSw = Stopwatch.StartNew();
            // Built once per call; ExecuteCalculations passes one formula at a time, so each
            // formula gets a fresh lookup from the current dimDbResult.
            var valueLookup = BuildNormalLookup(dimDbResult);

            foreach (var formula in formulas)
            {
                try
                {
                    string leftSide = formula.LHS ?? string.Empty;
                    string rightSide = formula.RHS ?? string.Empty;

                    if (string.IsNullOrWhiteSpace(leftSide) || string.IsNullOrWhiteSpace(rightSide))
                    {
                        var parts = (formula.EXP ?? string.Empty).Split('=', 2);
                        if (parts.Length >= 2)
                        {
                            leftSide = parts[0].Trim();
                            rightSide = parts[1].Trim();
                        }
                    }

                    string targetDim = ExtractDimIdFromExpression(leftSide);
                    int precision = Math.Max(ExtractRoundPrecision(leftSide), ExtractRoundPrecision(rightSide));

                    decimal resultValue = EvaluateCalculationExpression(rightSide, valueLookup, dimDbResult);
                    resultValue = Math.Round(resultValue, precision, MidpointRounding.AwayFromZero);

                    // Updating valueLookup as well lets later formulas in the same list use this
                    // result without rebuilding the lookup.
                    valueLookup[targetDim] = resultValue;
                    dimDbResult.NormalDims[targetDim] = (double)resultValue;

                    // Buffer update instead of issuing immediately
                    var updates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        [string.Empty] = FormatCalculatedResult(resultValue, precision)
                    };
                    // The '::NORMAL' buffer key keeps this scalar write apart from any per-line
                    // write queued for the same dim.
                    QueuePendingWrite(targetDim, updates, resolver, isNormalFlow: true);

                    // Line items come from every TypeDim as stored, untrimmed and with blanks,
                    // unlike the per-line path's collection.
                    var lineItems = CollectLineItems(dimDbResult);
                    if (lineItems.Count > 0)
                    {
                        if (!dimDbResult.TypeDims.ContainsKey(targetDim))
                        {
                            dimDbResult.TypeDims[targetDim] = new Dictionary<string, double>();
                        }

                        // Only missing line items are filled and existing per-line values are
                        // kept, e.g. TypeDims[target] {A:1} with line items A, B and result 5
                        // becomes {A:1, B:5}.
                        foreach (var li in lineItems)
                        {
                            if (!dimDbResult.TypeDims[targetDim].ContainsKey(li))
                            {
                                dimDbResult.TypeDims[targetDim][li] = (double)resultValue;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "[CALC][Normal] Formula Failed. Expression={Expression}", formula.EXP);
                }
            }

            totalSw.Stop();
            logger.Information("[TIMER] ExecuteNormalCalculations TOTAL elapsed = {ElapsedMs} ms for {Count} formulas",
                totalSw.ElapsedMilliseconds, formulas.Count);
        }

        /// <summary>
        /// An empty right side gives 0. Otherwise whole-column aggregates are replaced first, then
        /// every bare DMI id is taken from dimValueLookup, with absent ids silently set to 0.0, and
        /// then NCalc evaluates the text.
        /// </summary>
        private decimal EvaluateCalculationExpression(
            string rhsExpression,
            Dictionary<string, decimal> dimValueLookup,
            DimDbResult dimDbResult)
        {
            if (string.IsNullOrWhiteSpace(rhsExpression))
                return 0m;

            var expression = rhsExpression.Trim();

            // Here the pattern needs the opening parenthesis, so the bare word SUM without a call
            // does not trigger replacement.
            if (Regex.IsMatch(expression, @"\b(SUM|MIN|MAX|AVG|COUNT)\s*\(", RegexOptions.IgnoreCase))
            {
                // Must run before bare-id substitution, which would otherwise consume the ids
                // inside the calls.
                expression = ReplaceAggregatorFunctions(expression, dimDbResult);
            }

            expression = Regex.Replace(
                expression,
                @"DMI\d+",
                match =>
                {
                    var dimId = match.Value;
                    if (dimValueLookup.TryGetValue(dimId, out var decVal))
                    {
                        return decVal.ToString("0.0###############", CultureInfo.InvariantCulture);
                    }

                    return "0.0";
                },
                RegexOptions.IgnoreCase);

            expression = Regex.Replace(expression, @"\bIF\s*\(", "if(", RegexOptions.IgnoreCase);

            try
            {
                var ncalcExpr = new Expression(expression);

                ncalcExpr.EvaluateFunction += (name, args) =>
                {
                    if (string.Equals(name, "ROUND", StringComparison.OrdinalIgnoreCase))
                    {
                        var valueToRound = Convert.ToDouble(args.Parameters.Evaluate(0));
                        int digits = args.Parameters.Count > 1
                            ? Convert.ToInt32(args.Parameters.Evaluate(1))
                            : 0;
                        args.Result = Math.Round(valueToRound, digits, MidpointRounding.AwayFromZero);
                    }
                };

                // A result outside decimal's range, such as an infinite double, throws on
                // conversion; it is logged and rethrown below.
                return Convert.ToDecimal(ncalcExpr.Evaluate());
            }
            catch (Exception ex)
            {
                // Rethrown so that the formula is skipped and nothing is written for it.
                logger.Error(ex, "[CALC][EVAL] Failed to evaluate expression. Final={Expr}", expression);
                throw;
            }
        }

        /// <summary>
        /// Whole-column variant used by the scalar path: each single-id aggregate runs over all
        /// line-item values of that dim.
        /// </summary>
        private string ReplaceAggregatorFunctions(string expr, DimDbResult dimDbResult)
        {
            // Returns the dim's TypeDim entries if present, otherwise its normal value as one
            // entry keyed by the empty string, otherwise nothing; TypeDims wins when a dim appears
            // in both.
            IEnumerable<(string lookupKey, decimal value)> GetValuesForDim(string dimId)
            {
                if (dimDbResult?.TypeDims != null &&
                    dimDbResult.TypeDims.TryGetValue(dimId, out var typeDimDict) &&
                    typeDimDict != null)
                {
                    return typeDimDict.Select(kvp => (kvp.Key, (decimal)kvp.Value));
                }

                if (dimDbResult?.NormalDims != null && dimDbResult.NormalDims.TryGetValue(dimId, out var normalValue))
                    return new[] { (string.Empty, (decimal)normalValue) };

                return Enumerable.Empty<(string, decimal)>();
            }

            // Whole-column aggregates run over every line item of the dim. For {A:2, B:0, C:4}:
            // SUM 6, MIN 0, MAX 4, COUNT 3 and AVG 2. COUNT includes zero entries, unlike the
            // per-line COUNT. A normal dim counts as one entry with its value. An absent or empty
            // dim gives 0 for every function.
            expr = Regex.Replace(expr, @"SUM\s*\(\s*(DMI\d+)\s*\)",
                match => GetValuesForDim(match.Groups[1].Value)
                    .Sum(d => d.value)
                    .ToString("0.0###############", CultureInfo.InvariantCulture),
                RegexOptions.IgnoreCase);

            expr = Regex.Replace(expr, @"MIN\s*\(\s*(DMI\d+)\s*\)",
                match =>
                {
                    var values = GetValuesForDim(match.Groups[1].Value).ToList();
                    // The empty check is needed because LINQ Min, Max and Average throw on an
                    // empty decimal sequence, while Sum returns 0.
                    return (values.Any() ? values.Min(d => d.value) : 0m)
                        .ToString("0.0###############", CultureInfo.InvariantCulture);
                },
                RegexOptions.IgnoreCase);

            expr = Regex.Replace(expr, @"MAX\s*\(\s*(DMI\d+)\s*\)",
                match =>
                {
                    var values = GetValuesForDim(match.Groups[1].Value).ToList();
                    return (values.Any() ? values.Max(d => d.value) : 0m)
                        .ToString("0.0###############", CultureInfo.InvariantCulture);
                },
                RegexOptions.IgnoreCase);

            expr = Regex.Replace(expr, @"COUNT\s*\(\s*(DMI\d+)\s*\)",
                match =>
                {
                    var values = GetValuesForDim(match.Groups[1].Value).ToList();
                    return ((decimal)values.Count).ToString("0.0", CultureInfo.InvariantCulture);
                },
                RegexOptions.IgnoreCase);

            expr = Regex.Replace(expr, @"AVG\s*\(\s*(DMI\d+)\s*\)",
                match =>
                {
                    var values = GetValuesForDim(match.Groups[1].Value).ToList();
                    return (values.Any() ? values.Average(d => d.value) : 0m)
                        .ToString("0.0###############", CultureInfo.InvariantCulture);
                },
                RegexOptions.IgnoreCase);

            return expr;
        }

        /// <summary>
        /// TypeDim values are taken at lineItem, else from the dim's first entry in enumeration
        /// order, and dims with no entries are left out; normal dims are written last and replace a
        /// TypeDim of the same id. E.g. DMI1 {A:3, B:4}, DMI2 {A:7} and line item B give DMI1 4 and
        /// DMI2 7.
        /// </summary>
        private Dictionary<string, decimal> BuildLineItemLookup(DimDbResult dimDbResult, string lineItem)
        {
            var lookup = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

            foreach (var typeDim in dimDbResult.TypeDims)
            {
                if (typeDim.Value.TryGetValue(lineItem, out var value))
                {
                    lookup[typeDim.Key] = (decimal)value;
                }
                else
                {
                    // This fallback keeps single-entry dims usable on every line; FirstOrDefault
                    // on an empty dim yields a null key and adds nothing.
                    var first = typeDim.Value.FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(first.Key))
                    {
                        lookup[typeDim.Key] = (decimal)first.Value;
                    }
                }
            }

            foreach (var normalDim in dimDbResult.NormalDims)
            {
                lookup[normalDim.Key] = (decimal)normalDim.Value;
            }

            return lookup;
        }

        /// <summary>
        /// Flat lookup for the scalar path: normal values first, then one value per TypeDim that
        /// replaces a normal value of the same id. That value is the dim's first entry above 0.0001
        /// in magnitude, else its first entry, e.g. {A:0, B:0.00005, C:2} gives 2 and {A:0, B:0}
        /// gives 0; an empty TypeDim adds nothing.
        /// </summary>
        private Dictionary<string, decimal> BuildNormalLookup(DimDbResult dimDbResult)
        {
            var lookup = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

            foreach (var normalDim in dimDbResult.NormalDims)
            {
                lookup[normalDim.Key] = (decimal)normalDim.Value;
            }

            foreach (var typeDim in dimDbResult.TypeDims)
            {
                // FirstOrDefault yields 0 when no value passes the test, so the check below tells
                // the two cases apart.
                var firstNonZero = typeDim.Value.Values.FirstOrDefault(v => Math.Abs(v) > 0.0001d);
                if (Math.Abs(firstNonZero) > 0.0001d)
                {
                    lookup[typeDim.Key] = (decimal)firstNonZero;
                }
                else if (typeDim.Value.Values.Any())
                {
                    lookup[typeDim.Key] = (decimal)typeDim.Value.Values.First();
                }
            }

            return lookup;
        }

        /// <summary>
        /// RHS wins when set; otherwise the text after the first '=' of EXP is used, or the whole
        /// EXP when it has no '='. E.g. EXP 'DMI1 = DMI2 + DMI3' with a blank RHS gives 'DMI2 +
        /// DMI3'.
        /// </summary>
        private static string GetRightHandExpression(Formula formula)
        {
            if (!string.IsNullOrWhiteSpace(formula.RHS))
            {
                return formula.RHS;
            }

            var splitParts = (formula.EXP ?? string.Empty).Split('=', 2);
            return splitParts.Length < 2 ? (formula.EXP ?? string.Empty) : splitParts[1].Trim();
        }
        /// <summary>
        /// Works out where a dim's values go: the fact table, the column that holds line-item
        /// codes, and the provider id. An empty table name in the result tells QueuePendingWrite to
        /// skip the write. File reads and JSON parsing here can throw, and those exceptions reach
        /// the calling path's per-formula catch.
        /// </summary>
        private (string tableName, string typeDimColumn, int providerId) ResolvePersistTarget(DimensionDetail masterRecord)
        {
            // ── 1. Table name from master record ────────────────────────────
            string tableName = masterRecord.EBRTableName ?? string.Empty;
            // A master record with no table name means no write for this dim.
            if (string.IsNullOrWhiteSpace(tableName))
                return (string.Empty, "OTH_SPECIFY", _providerId);

            // The prefix is added only when absent, e.g. 'LOANS' becomes 'LND_FACT_EBR_LOANS', and
            // 'lnd_fact_ebr_loans' is kept as it is.
            if (!tableName.StartsWith("LND_FACT_EBR_", StringComparison.OrdinalIgnoreCase))
                tableName = "LND_FACT_EBR_" + tableName;

            // Checked because the name is placed into the SQL text unquoted.
            if (!IsSqlIdentifier(tableName))
            {
                logger.Warning("[CALC][DB] Table name {Table} for Dim={Dim} is not a valid SQL identifier. Write skipped.",
                    tableName, masterRecord.ElementId);
                return (string.Empty, "OTH_SPECIFY", _providerId);
            }

            // ── 2. Element master path ───────────────────────────────────────
            string repoPath = _config?["RepositoryPath"] ?? string.Empty;
            string xmlBase = _config?["XmlDataBasePath"] ?? string.Empty;
            // The path is RepositoryPath, XmlDataBasePath and ElementId combined; settings that
            // are missing give empty segments, which Path.Combine skips.
            string elementFolder = Path.Combine(repoPath, xmlBase, masterRecord.ElementId ?? string.Empty);

            string xmlEbrPath = Path.Combine(elementFolder, "XML_Query_EBR.xml");
            string metaPath = Path.Combine(elementFolder, "OpenFields.ndjson");

            // ── 3. ProviderId (fallback only if caller passed 0) ─────────────
            int providerId = _providerId;
            // Only the first Row element's ProviderId attribute is read; a missing or non-numeric
            // value leaves providerId at 0.
            if (providerId == 0 && File.Exists(xmlEbrPath))
            {
                var xml = ClsParallelFileOperations.GetXDocument(xmlEbrPath);
                var row = xml.Descendants("Row").FirstOrDefault();
                if (row != null)
                    int.TryParse(row.Attribute("ProviderId")?.Value, out providerId);
            }

            // ── 4. TypeDim column from element master ────────────────────────
            // Only the element's own metadata is consulted. If the metadata file is
            // missing or doesn't carry the information, OTH_SPECIFY is returned.
            string typeDimCol = "OTH_SPECIFY";
            if (File.Exists(metaPath))
            {
                // Only the first non-blank line of the NDJSON file is parsed, as a flat dictionary
                // of strings.
                var meta = File.ReadLines(metaPath)
                               .Where(l => !string.IsNullOrWhiteSpace(l))
                               .Select(JsonConvert.DeserializeObject<Dictionary<string, string>>)
                               .FirstOrDefault();

                if (meta != null &&
                    meta.TryGetValue("TypeDimCol", out var col) &&
                    !string.IsNullOrWhiteSpace(col))
                {
                    typeDimCol = col;
                }
            }

            // The column check runs for scalar writes as well, so an invalid TypeDimCol also skips
            // them.
            if (!IsSqlIdentifier(typeDimCol))
            {
                logger.Warning("[CALC][DB] TypeDim column {Column} for Table={Table} is not a valid SQL identifier. Write skipped.",
                    typeDimCol, tableName);
                return (string.Empty, "OTH_SPECIFY", providerId);
            }

            return (tableName, typeDimCol, providerId);
        }

        /// <summary>
        /// A letter first, then letters, digits, '_', '$' or '#': 'LND_FACT_EBR_X1' passes, while
        /// '1ABC' and 'LND FACT' fail.
        /// </summary>
        private static bool IsSqlIdentifier(string name)
        {
            return !string.IsNullOrEmpty(name) &&
                   Regex.IsMatch(name, @"^[A-Za-z][A-Za-z0-9_$#]*$");
        }
        // ==========================================================================
        // Batching / Pending-write buffer helpers
        // ==========================================================================

        private sealed class PendingWrite
        {
            /// <summary>
            /// Table, column and provider are fixed by the first QueuePendingWrite for a buffer
            /// key; later merges only add values.
            /// </summary>
            public string TableName = string.Empty;
            public string TypeDimColumn = string.Empty;
            public string DimId = string.Empty;
            /// <summary>
            /// Forms the flush grouping key together with the upper-cased table name.
            /// </summary>
            public int ProviderId;

            /// <summary>
            /// lineItemValues[""] holds the single scalar value for a Normal dim (no line item).
            /// All other entries are keyed by line-item code for TypeDim writes.
            /// </summary>
            public readonly Dictionary<string, string> LineItemValues =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Merges computed values for a dim into the pending-write buffer.
        /// Write to DB is deferred until <see cref="FlushAllPendingWrites"/> is called.
        /// </summary>
        private void QueuePendingWrite(
            string targetDim,
            Dictionary<string, string> lineItemValues,
            ElementRoutingResolver resolver,
            bool isNormalFlow = false)
        {
            // With nothing to write, no buffer entry is made and no master lookup is done.
            if (lineItemValues.Count == 0) return;

            // The master record and persist target are resolved on every call, even when the
            // buffer entry already exists.
            var masterRecord = resolver.GetMasterRecord(targetDim);
            if (masterRecord == null)
            {
                logger.Warning("[CALC][DB] Master data not found for Dim={Dim}. Queued write skipped.", targetDim);
                return;
            }

            var (tableName, typeDimColumn, providerId) = ResolvePersistTarget(masterRecord);
            if (string.IsNullOrWhiteSpace(tableName)) return;

            // E.g. DMI7's per-line values are buffered under 'DMI7' and its scalar value under
            // 'DMI7::NORMAL'; buffer keys ignore case.
            string bufferKey = isNormalFlow ? targetDim + "::NORMAL" : targetDim;

            if (!_pendingWrites.TryGetValue(bufferKey, out var pw))
            {
                pw = new PendingWrite
                {
                    TableName = tableName,
                    TypeDimColumn = typeDimColumn,
                    ProviderId = providerId,
                    DimId = targetDim
                };
                _pendingWrites[bufferKey] = pw;
            }

            // Merging overwrites per line item: queuing {A:'1'} and then {A:'2', B:'3'} leaves
            // {A:'2', B:'3'}.
            foreach (var kvp in lineItemValues)
            {
                pw.LineItemValues[kvp.Key] = kvp.Value;
            }
        }

        /// <summary>
        /// Flushes all buffered UPDATEs. Writes with the same target table are combined
        /// into a single round-trip per table using Oracle's BEGIN...END; block.
        /// If the combined command fails, falls back to per-dim UPDATEs so one bad dim
        /// does not poison the rest of the batch.
        /// </summary>
        private void FlushAllPendingWrites(DateTime? reportingDate)
        {
            var swTotal = Stopwatch.StartNew();

            // Returning here leaves the buffer as it is; the next ExecuteCalculations clears it
            // before use.
            if (_config == null || !reportingDate.HasValue || _pendingWrites.Count == 0)
            {
                swTotal.Stop();
                logger.Debug("[TIMER] FlushAllPendingWrites elapsed = {ElapsedMs} ms (nothing to flush)", swTotal.ElapsedMilliseconds);
                return;
            }

            // Invariant culture gives an English month abbreviation, the form that the
            // 'DD-MON-YYYY' mask in TO_DATE reads.
            string formattedDate = reportingDate.Value.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);

            // Table names are compared upper-cased, so 'lnd_fact_ebr_x' and 'LND_FACT_EBR_X' for
            // the same provider share one block, and the name written is the first entry's.
            var groupedByTable = _pendingWrites.Values
                .GroupBy(p => (Table: p.TableName.ToUpperInvariant(), p.ProviderId));

            int tableCount = 0;
            foreach (var group in groupedByTable)
            {
                tableCount++;
                string tableName = group.First().TableName;
                // Writes are grouped by table and provider id, so each group runs against its own
                // provider, including the fallback.
                int providerId = group.First().ProviderId;

                var sb = new StringBuilder();
                sb.Append("BEGIN ");

                foreach (var pw in group)
                {
                    // Text values are embedded as SQL literals, with single quotes doubled.
                    string safeDimId = pw.DimId.Replace("'", "''");

                    // A buffer entry whose only key is the empty string is a scalar write: every
                    // row with this DMID and RDATE gets the value, whatever its line item.
                    if (pw.LineItemValues.TryGetValue(string.Empty, out var singleScalar) &&
                        pw.LineItemValues.Count == 1)
                    {
                        string safeValue = singleScalar.Replace("'", "''");
                        sb.Append($@"
                            UPDATE {tableName}
                            SET OBS_VALUE = '{safeValue}'
                            WHERE DMID = '{safeDimId}'
                              AND RDATE = TO_DATE('{formattedDate}', 'DD-MON-YYYY');");
                    }
                    else
                    {
                        // Line-item writes become one UPDATE with a CASE on the TypeDim column,
                        // and rows outside the IN list are not touched. E.g. {A:'1.5', B:'2'}
                        // gives CASE col WHEN 'A' THEN '1.5' WHEN 'B' THEN '2' ELSE OBS_VALUE END
                        // with IN ('A', 'B').
                        var caseClauses = new StringBuilder();
                        var inClauses = new List<string>();

                        foreach (var kvp in pw.LineItemValues)
                        {
                            if (string.IsNullOrEmpty(kvp.Key)) continue;
                            string safeLineItem = kvp.Key.Replace("'", "''");
                            string safeValue = kvp.Value.Replace("'", "''");
                            caseClauses.Append($" WHEN '{safeLineItem}' THEN '{safeValue}'");
                            inClauses.Add($"'{safeLineItem}'");
                        }

                        // An entry with no usable line items adds no statement to the block.
                        if (inClauses.Count == 0) continue;

                        sb.Append($@"
                        UPDATE {tableName}
                        SET OBS_VALUE = CASE {pw.TypeDimColumn}{caseClauses} ELSE OBS_VALUE END
                        WHERE DMID = '{safeDimId}'
                          AND {pw.TypeDimColumn} IN ({string.Join(", ", inClauses)})
                          AND RDATE = TO_DATE('{formattedDate}', 'DD-MON-YYYY');");
                    }
                }

                sb.Append(" END;");
                string batchedSql = sb.ToString();

                logger.Information("[CALC][DB] Flushing {DimCount} dims for Table={Table} in ONE connection/round trip.",
                    group.Count(), tableName);

                var swBatch = Stopwatch.StartNew();
                try
                {
                    var sql = new ClsSqlQuerys(_config);
                    // The whole block is one call on the group's provider; if it throws, the
                    // fallback below replays every dim of the group on its own.
                    sql.FunPubStaReturnExecuteScalar(providerId, batchedSql);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "[CALC][DB] Batched flush failed for Table={Table}. Falling back to per-dim UPDATEs.", tableName);

                    // Fallback: replay per-dim statements so one bad dimension doesn't lose the whole group.
                    foreach (var pw in group)
                    {
                        try
                        {
                            // Each dim gets its own try, so one failing UPDATE doesn't stop the
                            // others.
                            ExecuteSinglePendingWriteFallback(pw, formattedDate, providerId);
                        }
                        catch (Exception innerEx)
                        {
                            logger.Error(innerEx, "[CALC][DB] Fallback UPDATE failed for Dim={Dim}", pw.DimId);
                        }
                    }
                }
                finally
                {
                    swBatch.Stop();

                    logger.Debug("[TIMER] Table={Table} batch flush elapsed = {ElapsedMs} ms. DimCount={Count}",
                        tableName, swBatch.ElapsedMilliseconds, group.Count());
                }
            }

            swTotal.Stop();
            // DimCount is read before the buffer is cleared below.
            logger.Information("[TIMER] FlushAllPendingWrites TOTAL elapsed = {ElapsedMs} ms. TableCount={TableCount}, DimCount={DimCount}",
                swTotal.ElapsedMilliseconds, tableCount, _pendingWrites.Count);

            // The buffer is cleared after every flush attempt, failed ones included, so no value
            // is retried later.
            _pendingWrites.Clear();
        }

        /// <summary>
        /// Fallback single-UPDATE replay used when a batched BEGIN...END block fails.
        /// </summary>
        private void ExecuteSinglePendingWriteFallback(PendingWrite pw, string formattedDate, int providerId)
        {
            // Builds the same UPDATE that FlushAllPendingWrites uses for one dim and runs it
            // alone, without the surrounding PL/SQL block.
            string safeDimId = pw.DimId.Replace("'", "''");

            if (pw.LineItemValues.TryGetValue(string.Empty, out var singleScalar) &&
                pw.LineItemValues.Count == 1)
            {
                string safeValue = singleScalar.Replace("'", "''");
                string updateSql =
                    $"UPDATE {pw.TableName} SET OBS_VALUE = '{safeValue}' WHERE DMID = '{safeDimId}' " +
                    $"AND RDATE = TO_DATE('{formattedDate}', 'DD-MON-YYYY')";

                var sql = new ClsSqlQuerys(_config);
                sql.FunPubStaReturnExecuteScalar(providerId, updateSql);
                return;
            }

            var caseClauses = new StringBuilder();
            var inClauses = new List<string>();

            foreach (var kvp in pw.LineItemValues)
            {
                if (string.IsNullOrEmpty(kvp.Key)) continue;
                string safeLineItem = kvp.Key.Replace("'", "''");
                string safeValue = kvp.Value.Replace("'", "''");
                caseClauses.Append($" WHEN '{safeLineItem}' THEN '{safeValue}'");
                inClauses.Add($"'{safeLineItem}'");
            }

            // Returns without a database call when there is no usable line-item key.
            if (inClauses.Count == 0) return;

            string dynamicSql = $@"
                UPDATE {pw.TableName}
                SET OBS_VALUE = CASE {pw.TypeDimColumn}{caseClauses} ELSE OBS_VALUE END
                WHERE DMID = '{safeDimId}'
                  AND {pw.TypeDimColumn} IN ({string.Join(", ", inClauses)})
                  AND RDATE = TO_DATE('{formattedDate}', 'DD-MON-YYYY')";

            var sqlFallback = new ClsSqlQuerys(_config);
            sqlFallback.FunPubStaReturnExecuteScalar(providerId, dynamicSql);
        }

        /// <summary>
        /// The union of all TypeDims' line-item keys as stored: case-insensitive, with blanks
        /// included.
        /// </summary>
        private List<string> CollectLineItems(DimDbResult dimDbResult)
        {
            var lineItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var typeDim in dimDbResult.TypeDims)
            {
                foreach (var li in typeDim.Value.Keys)
                {
                    lineItems.Add(li);
                }
            }

            return lineItems.ToList();
        }

        /// <summary>
        /// Returns the first DMI id in the text, e.g. 'ROUND(DMI123, 2)' gives 'DMI123', and 'dmi5'
        /// keeps its case. Text without an id comes back trimmed, and blank text gives an empty
        /// string.
        /// </summary>
        private static string ExtractDimIdFromExpression(string expression)
        {
            if (string.IsNullOrWhiteSpace(expression))
                return string.Empty;

            var match = Regex.Match(expression, @"(DMI\d+)", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return expression.Trim();
            }

            return match.Value;
        }

        /// <summary>
        /// Returns the digit count of a ROUND call, default 2. The greedy '.+' pins the match to
        /// the last ', n)' in the text, so 'ROUND(ROUND(DMI1,4)*2, 1)' gives 1 and 'ROUND(DMI1)'
        /// gives 2.
        /// </summary>
        private static int ExtractRoundPrecision(string expression)
        {
            if (string.IsNullOrWhiteSpace(expression))
                return 2;

            var match = Regex.Match(expression, @"ROUND\s*\(.+,\s*(\d+)\s*\)", RegexOptions.IgnoreCase);
            if (match.Success && int.TryParse(match.Groups[1].Value, out int precision))
            {
                return precision;
            }

            return 2;
        }

        /// <summary>
        /// Fixed-point text with trailing zeros and a bare point removed: 12.50 at precision 2
        /// gives '12.5', 3.000 at 3 gives '3', and 1.006 at 2 gives '1.01'. A negative precision is
        /// treated as 0.
        /// </summary>
        private static string FormatCalculatedResult(decimal result, int precision)
        {
            int safePrecision = Math.Max(precision, 0);
            string formatted = result.ToString($"F{safePrecision}", CultureInfo.InvariantCulture);

            if (!formatted.Contains('.'))
                return formatted;

            formatted = formatted.TrimEnd('0').TrimEnd('.');
            return string.IsNullOrWhiteSpace(formatted) ? "0" : formatted;
        }

        /// <summary>
        /// Matches the bare words in any letter case, with or without a following '('; because of
        /// the word boundaries, 'SUMMARY' does not match.
        /// </summary>
        private static bool ContainsAggregateFunctions(string expression)
        {
            return !string.IsNullOrWhiteSpace(expression) &&
                   Regex.IsMatch(expression, @"\b(SUM|MAX|MIN|COUNT|AVG)\b", RegexOptions.IgnoreCase);
        }
    }
}
