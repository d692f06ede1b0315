/*
 * Checks validation formulas against numeric observation records and appends a `ValidationResult`
 * for each failure to a list that the caller supplies. A formula takes one of three paths. With
 * dimension data it goes either to an aggregate path or to a per-line-item path, and in all other
 * cases it goes to a single evaluation. The two dimension paths need both the `isTypeDim` argument
 * and an evaluator built from a line-item dictionary. Each path substitutes variable values taken
 * from records that match on `DMID`, reads `OBS_VALUE` as the number, and evaluates the result
 * with NCalc. Compiled expressions are cached by their text and reused, and their parameters are
 * reset before each evaluation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using NCalc;
using Serilog;
using WebiDEAL.Models;
using Validator.Data;

namespace Validator.Evaluator
{
    /// <summary>
    /// Which public constructor is called fixes the shape of the data source and whether the
    /// line-item paths can run at all.
    /// </summary>
    public class FormulaEvaluator
    {
        /// <summary>
        /// Holds either a flat `List` of records or a `ConcurrentDictionary` from line-item key to
        /// records. Each reader checks the actual type with pattern matching rather than trusting
        /// `_isTypeDimEvaluator`.
        /// </summary>
        private readonly object _dataSource;
        /// <summary>
        /// Set to true only by the dictionary constructor. `EvaluateFormula` needs this flag and
        /// its own `isTypeDim` argument to both be true before it takes a line-item path.
        /// </summary>
        private readonly bool _isTypeDimEvaluator;

        private readonly Serilog.ILogger logger;
        /// <summary>
        /// When the caller passes a list, this is that same instance, so failures added here can be
        /// seen by the caller after evaluation.
        /// </summary>
        private readonly List<ValidationResult> _failedValidations;
        /// <summary>
        /// Maps a trimmed error code to a message. `AddValidationError` falls back to the raw code
        /// when there is no entry or the message is blank.
        /// </summary>
        private readonly Dictionary<string, string> _errorMappings;
        /// <summary>
        /// Keyed by the exact formula text with the default ordinal comparer, so texts that differ
        /// only in case or spacing compile separately. The aggregate path never uses this cache,
        /// because its expression text changes after substitution.
        /// </summary>
        private readonly Dictionary<string, NCalc.Expression> _exprCache = new();

        public FormulaEvaluator(List<Dictionary<string, object>> runtimeValues, List<ValidationResult> failedValidations, Dictionary<string, string> errorMappings, Serilog.ILogger logger)
            : this(runtimeValues, false, failedValidations, errorMappings, logger)
        {
        }

        public FormulaEvaluator(ConcurrentDictionary<string, List<Dictionary<string, object>>> dimValues, List<ValidationResult> failedValidations, Dictionary<string, string> errorMappings, Serilog.ILogger logger)
            : this(dimValues, true, failedValidations, errorMappings, logger)
        {
        }

        private FormulaEvaluator(object dataSource, bool isTypeDimEvaluator, List<ValidationResult> failedValidations, Dictionary<string, string> errorMappings, Serilog.ILogger logger)
        {
            _dataSource = dataSource;
            _isTypeDimEvaluator = isTypeDimEvaluator;
            // A null list is replaced with a private one, so failures are still collected but the
            // caller has no way to read them.
            _failedValidations = failedValidations ?? new List<ValidationResult>();
            _errorMappings = errorMappings ?? new Dictionary<string, string>();
            this.logger = logger;
        }

        /// <summary>
        /// The branch order matters. Aggregate formulas must be caught first, or the per-line-item
        /// branch would send SUM/MAX and similar calls to NCalc with per-line parameters. If
        /// `isTypeDim` is true but the evaluator holds a runtime list, control falls through to
        /// `EvaluateSingle` with `isTypeDim` still true.
        /// </summary>
        public bool EvaluateFormula(Formula formula, bool isTypeDim)
        {
            logger.Debug("Evaluating formula: {Formula} | TypeDim: {IsTypeDim} ", formula.EXP, isTypeDim);

            // TypeDim + аггрегат → кастомный путь (SUM/MAX/MIN/COUNT/AVG обрабатываются в C#, без NCalc).

            if (isTypeDim && _isTypeDimEvaluator && _dataSource is ConcurrentDictionary<string, List<Dictionary<string, object>>> dimValuesAggregate && ContainsAggregateFunctions(formula.EXP))
            {
                logger.Debug("TypeDim Aggregate → CUSTOM HANDLING (no NCalc SUM/MAX/MIN)");
                return EvaluateTypeDimAggregate(formula, dimValuesAggregate);
            }

            // TypeDim без агрегатов: формула проверяется для каждого lineItem отдельно.

            if (isTypeDim && _isTypeDimEvaluator && _dataSource is ConcurrentDictionary<string, List<Dictionary<string, object>>> dimValuesGroup)
            {
                // Compiles on a cache miss and attaches the `ROUND` handler once, before storing
                // the expression, so a cached expression never receives a second handler.
                if (!_exprCache.TryGetValue(formula.EXP, out var exprG)) { exprG = new NCalc.Expression(formula.EXP, ExpressionOptions.DecimalAsDefault); SetupEvaluateFunctions(exprG); _exprCache[formula.EXP] = exprG; }
                return EvaluateTypeDimPerLineItem(formula, exprG, dimValuesGroup);
            }

            if (!_exprCache.TryGetValue(formula.EXP, out var expr))
            {
                expr = new NCalc.Expression(formula.EXP, ExpressionOptions.DecimalAsDefault);
                SetupEvaluateFunctions(expr);
                _exprCache[formula.EXP] = expr;
            }
            // The non-dimension path uses the same cache and handler setup as the per-line-item
            // branch.
            return EvaluateSingle(formula, expr, isTypeDim);
        }

        // AGGREGATE HANDLING (TypeDim только)
        private bool EvaluateTypeDimAggregate(Formula formula, ConcurrentDictionary<string, List<Dictionary<string, object>>> dimValues)
        {
            try
            {
                string resolvedExp = formula.EXP;
                var substitutions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                // 1. Предвычисление аггрегатов SUM(DMIxxx), MAX(...) и т.д.

                var aggMatches = Regex.Matches(formula.EXP, @"\b(SUM|MAX|MIN|COUNT|AVG)\s*\(\s*(DMI\d+)\s*\)", RegexOptions.IgnoreCase);
                foreach (Match match in aggMatches)
                {
                    string funcName = match.Groups[1].Value.ToUpperInvariant();
                    string dmid = match.Groups[2].Value;
                    decimal aggResult = (decimal)HandleTypeDimAggregate(funcName, dmid, dimValues);
                    // `string.Replace` swaps every occurrence of the matched text, so a repeated
                    // identical aggregate is already gone after its first match. A later identical
                    // match recomputes the value but has nothing left to replace.
                    resolvedExp = resolvedExp.Replace(match.Value, aggResult.ToString(CultureInfo.InvariantCulture));
                    substitutions[match.Value] = aggResult.ToString(CultureInfo.InvariantCulture);
                    logger.Debug("Precomputed {Func}({Dmid}) = {Result}", funcName, dmid, aggResult);
                }

                // 2. Подставляем обычные переменные

                foreach (var varName in formula.variableList)
                {
                    // This check skips variables that only appeared inside an aggregate call.
                    // After step 1, `DMI1` in `SUM(DMI1)` has already become a number, so the
                    // standalone check fails and no value is injected.
                    if (Regex.IsMatch(resolvedExp, @"\b" + varName + @"\b", RegexOptions.IgnoreCase))
                    {
                        double val = GetVariableValue(varName, true);
                        resolvedExp = Regex.Replace(resolvedExp, @"\b" + Regex.Escape(varName) + @"\b", val.ToString(CultureInfo.InvariantCulture), RegexOptions.IgnoreCase);
                        substitutions[varName] = val.ToString(CultureInfo.InvariantCulture);
                        logger.Debug("Injected normal variable {VarName} = {Value}", varName, val);
                    }
                }

                logger.Debug("Formula substitution details: {Formula} => {Substitutions}", formula.EXP, FormatSubstitutions(substitutions));
                logger.Debug("FINAL Clean Expression: {ResolvedExp}", resolvedExp);

                // 3. Вычисляем итоговое выражение

                var expression = new NCalc.Expression(resolvedExp, ExpressionOptions.DecimalAsDefault);
                SetupEvaluateFunctions(expression);
                // The expression has no parameters. Every known variable has already been written
                // into the text as an invariant-culture literal.
                bool passed = EvaluateExpression(expression, resolvedExp, formula);

                if (!passed)
                {
                    // A failure is reported once for each line item that holds any of the
                    // formula's DMIDs. If no line item matches, a single error is recorded under
                    // `ALL_LINEITEMS`.
                    var affectedLines = GetLineItemsForFormula(formula, dimValues);

                    if (affectedLines.Count == 0)
                    {
                        logger.Information("[FORMULA][TypeDim][Aggregate][AddError] Formula={Formula}, LineItem=ALL_LINEITEMS, Resolved={Resolved}", formula.EXP, resolvedExp);
                        AddValidationError(formula, resolvedExp, "ALL_LINEITEMS", isTypeDim: true);
                    }
                    else
                    {
                        foreach (var li in affectedLines)
                        {
                            logger.Information("[FORMULA][TypeDim][Aggregate][AddError] Formula={Formula}, LineItem={LineItem}, Resolved={Resolved}", formula.EXP, li, resolvedExp);
                            AddValidationError(formula, resolvedExp, li, isTypeDim: true);
                        }
                    }
                    logger.Debug("TypeDim AGGREGATE formula FAILED: {Formula} → {Clean}", formula.EXP, resolvedExp);
                }
                else
                {
                    logger.Debug("TypeDim AGGREGATE SUCCESS: {Original} → {Clean} = {Result}", formula.EXP, resolvedExp, passed);
                }

                return passed;
            }
            catch (Exception ex)
            {
                // Any exception in substitution or evaluation lands here. Errors are recorded with
                // the original, unresolved formula text as the resolved expression, and the
                // formula counts as failed.
                logger.Error(ex, "TypeDim Aggregate evaluation FAILED: {Formula}", formula.EXP);
                var affectedLines = GetLineItemsForFormula(formula, dimValues);
                if (affectedLines.Count == 0)
                {
                    logger.Information("[FORMULA][TypeDim][Aggregate][ExceptionAddError] Formula={Formula}, LineItem=ALL_LINEITEMS, Resolved={Resolved}", formula.EXP, formula.EXP);
                    AddValidationError(formula, formula.EXP, "ALL_LINEITEMS", isTypeDim: true);
                }
                else
                {
                    foreach (var li in affectedLines)
                    {
                        logger.Information("[FORMULA][TypeDim][Aggregate][ExceptionAddError] Formula={Formula}, LineItem={LineItem}, Resolved={Resolved}", formula.EXP, li, formula.EXP);
                        AddValidationError(formula, formula.EXP, li, isTypeDim: true);
                    }
                }
                return false;
            }
        }

        // Аггрегат по OBS_VALUE всех записей с указанным DMID во всех lineItem'ах.
        private double HandleTypeDimAggregate(string funcName, string dmid, ConcurrentDictionary<string, List<Dictionary<string, object>>> dimValues)
        {
            var values = new List<double>();

            foreach (var kvp in dimValues)
            {
                var records = kvp.Value;
                foreach (var record in records)
                {
                    if (string.Equals(record.GetValueOrDefault("DMID")?.ToString(), dmid, StringComparison.OrdinalIgnoreCase))
                    {
                        values.Add(GetObsValue(record));
                    }
                }
            }

            return funcName switch
            {
                "SUM" => values.Sum(),
                "MAX" => values.Any() ? values.Max() : 0,
                "MIN" => values.Any() ? values.Min() : 0,
                "COUNT" => values.Count,
                "AVG" => values.Any() ? values.Average() : 0,
                _ => 0
            };
        }

        // Для обычных (line-item) формул в TypeDim используем каждую строку отдельно.
        private bool EvaluateTypeDimPerLineItem(Formula formula, NCalc.Expression expression, ConcurrentDictionary<string, List<Dictionary<string, object>>> dimValues)
        {
            // Starts true, so an empty dictionary passes. Every line item is evaluated even after
            // one fails, so each failing line gets its own error.
            bool overallPass = true;

            foreach (var kvp in dimValues)
            {
                // The cached expression is shared across line items and across calls with the same
                // text, so parameters from the previous line must be cleared first.
                expression.Parameters.Clear();
                string resolvedExp = formula.EXP;
                var substitutions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                foreach (var varName in formula.variableList)
                {
                    // A variable that is absent from this line item's records evaluates as 0.
                    double value = GetVariableValueForLineItem(varName, kvp.Value);
                    expression.Parameters[varName] = (decimal)value;
                    substitutions[varName] = value.ToString(CultureInfo.InvariantCulture);

                    // `resolvedExp` only serves logging and error reporting. NCalc evaluates
                    // through the parameters set above, not through this text.
                    resolvedExp = Regex.Replace(resolvedExp, @"\b" + varName + @"\b", value.ToString(CultureInfo.InvariantCulture));
                }

                logger.Debug("Formula substitution details: {Formula} | LineItem: {LineItem} => {Substitutions}", formula.EXP, kvp.Key, FormatSubstitutions(substitutions));
                logger.Debug("Resolved expression for formula: {Formula} | LineItem: {LineItem} => {Resolved}", formula.EXP, kvp.Key, resolvedExp);

                if (!EvaluateExpression(expression, resolvedExp, formula))
                {
                    logger.Information("[FORMULA][TypeDim][PerLine][AddError] Formula={Formula}, LineItem={LineItem}, Resolved={Resolved}", formula.EXP, kvp.Key, resolvedExp);
                    AddValidationError(formula, resolvedExp, kvp.Key, isTypeDim: true);
                    overallPass = false;
                }
            }

            return overallPass;
        }

        // Общая последовательная обработка — НЕ для TypeDim (там per-line-item).
        private bool EvaluateSingle(Formula formula, NCalc.Expression expression, bool isTypeDim)
        {
            expression.Parameters.Clear();
            string resolvedExp = formula.EXP;
            var substitutions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var varName in GetFormulaVariables(formula))
            {
                double value = GetVariableValue(varName, isTypeDim);
                expression.Parameters[varName] = (decimal)value;
                substitutions[varName] = value.ToString(CultureInfo.InvariantCulture);

                resolvedExp = Regex.Replace(resolvedExp, @"\b" + varName + @"\b", value.ToString(CultureInfo.InvariantCulture));
            }

            logger.Debug("Formula substitution details: {Formula} => {Substitutions}", formula.EXP, FormatSubstitutions(substitutions));
            logger.Debug("Resolved expression for formula: {Formula} => {Resolved}", formula.EXP, resolvedExp);

            bool isValid = EvaluateExpression(expression, resolvedExp, formula);

            if (!isValid)
            {
                // An empty line item marks a failure that belongs to the whole formula and not to
                // one line.
                AddValidationError(formula, resolvedExp, string.Empty, isTypeDim);
            }

            return isValid;
        }

        /// <summary>
        /// Overrides `ROUND` (matched in any case) with rounding away from zero, so `ROUND(2.5)`
        /// gives 3 rather than the 2 that banker's rounding would give. With no second argument,
        /// the value rounds to 0 decimals. Other function names are not handled by this handler.
        /// </summary>
        private void SetupEvaluateFunctions(NCalc.Expression expression)
        {
            expression.EvaluateFunction += (name, args) =>
            {
                if (name.ToUpperInvariant() == "ROUND")
                {
                    double value = Convert.ToDouble(args.Parameters.Evaluate(0));
                    int decimals = args.Parameters.Count > 1 ? Convert.ToInt32(args.Parameters.Evaluate(1)) : 0;
                    args.Result = Math.Round(value, decimals, MidpointRounding.AwayFromZero);
                }
            };
        }

        /// <summary>
        /// Matches these names as bare words anywhere, in any case. A formula such as `MAX(DMI1,
        /// DMI2)` therefore takes the aggregate path, but the precompute step only rewrites
        /// single-DMI calls, so that call stays in the text for NCalc.
        /// </summary>
        private bool ContainsAggregateFunctions(string exp) =>
            Regex.IsMatch(exp, @"\b(SUM|MAX|MIN|COUNT|AVG)\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// Builds a `key=value` list for logging only, with a fixed placeholder when nothing was
        /// substituted.
        /// </summary>
        private static string FormatSubstitutions(Dictionary<string, string> substitutedValues)
        {
            if (substitutedValues == null || substitutedValues.Count == 0)
            {
                return "No substitutions";
            }

            return string.Join(", ", substitutedValues.Select(kvp => kvp.Key + "=" + kvp.Value));
        }

        /// <summary>
        /// A boolean result is returned as is. A numeric result passes only when its magnitude is
        /// above 0.0001, so 1 passes and 0.00005 fails. A null result converts to 0 and fails. An
        /// exception is logged and counts as a failure, and each caller then records its own error.
        /// </summary>
        private bool EvaluateExpression(NCalc.Expression expression, string resolvedExp, Formula formula)
        {
            try
            {
                logger.Debug("Formula: {Formula}", formula.EXP);
                logger.Debug("Resolved: {Resolved}", resolvedExp);

                object result = expression.Evaluate();
                logger.Debug("Result: {Result}", result);

                if (result is bool boolValue) return boolValue;
                return Math.Abs(Convert.ToDouble(result)) > 0.0001;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Evaluation failed: {Expression}", resolvedExp);
                return false;
            }
        }

        /// <summary>
        /// Only the first record whose DMID matches is used, so duplicates after it are ignored.
        /// With no match, `FirstOrDefault` on doubles gives 0.
        /// </summary>
        private double GetVariableValueForLineItem(string varName, List<Dictionary<string, object>> records)
        {
            return records
                .Where(r => r.GetValueOrDefault("DMID")?.ToString().Equals(varName, StringComparison.OrdinalIgnoreCase) == true)
                .Select(GetObsValue)
                .FirstOrDefault();
        }

        // TypeDim: первое ненулевое значение переменной среди всех lineItem'ов; иначе — значение из runtime-списка.
        private double GetVariableValue(string varName, bool isTypeDim)
        {
            // Walks the line items in the dictionary's enumeration order and returns the first
            // value whose magnitude is above 0.0001. A variable that is 0 everywhere, or missing
            // everywhere, gives 0.
            if (isTypeDim && _dataSource is ConcurrentDictionary<string, List<Dictionary<string, object>>> dimValues)
            {
                foreach (var kvp in dimValues)
                {
                    double value = GetVariableValueForLineItem(varName, kvp.Value);
                    if (Math.Abs(value) > 0.0001)
                    {
                        return value;
                    }
                }
                return 0;
            }

            // For the runtime constructor, the flat list is searched the same way as a single line
            // item.
            if (_dataSource is List<Dictionary<string, object>> runtimeValues)
            {
                return GetVariableValueForLineItem(varName, runtimeValues);
            }

            return 0;
        }

        // Возвращает lineItem'ы, в записях которых встречается хотя бы один DMID из переменных формулы.
        private List<string> GetLineItemsForFormula(Formula formula, ConcurrentDictionary<string, List<Dictionary<string, object>>> dimValues)
        {
            var dimIds = GetFormulaVariables(formula);
            return dimValues
                .Where(kvp => kvp.Value.Any(record =>
                {
                    string? dmid = record.GetValueOrDefault("DMID")?.ToString();
                    return !string.IsNullOrWhiteSpace(dmid) && dimIds.Contains(dmid, StringComparer.OrdinalIgnoreCase);
                }))
                .Select(kvp => kvp.Key)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // Переменные формулы: variableList плюс все токены DMI\d+ из выражения.
        private List<string> GetFormulaVariables(Formula formula)
        {
            var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (formula?.variableList != null)
            {
                foreach (var variable in formula.variableList.Where(v => !string.IsNullOrWhiteSpace(v)))
                {
                    values.Add(variable.Trim());
                }
            }

            if (!string.IsNullOrWhiteSpace(formula?.EXP))
            {
                foreach (Match match in Regex.Matches(formula.EXP, @"\bDMI\d+\b", RegexOptions.IgnoreCase))
                {
                    values.Add(match.Value);
                }
            }

            return values.ToList();
        }

        /// <summary>
        /// Float styles include exponents, and thousands separators are allowed, so `1.5e3` reads
        /// as 1500 and `1,234.5` as 1234.5.
        /// </summary>
        private double GetObsValue(Dictionary<string, object> record)
        {
            // Parsing uses the invariant culture, as the values are stored. Missing, null or
            // unparsable values become 0.
            if (record.TryGetValue("OBS_VALUE", out var raw) && double.TryParse(raw?.ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }
            return 0;
        }

        /// <summary>
        /// The error code is trimmed before lookup, so ` X1 ` finds the entry for `X1`. Line-item
        /// fields are filled only for dimension formulas. `RawLineItemKey` keeps the key unchanged,
        /// while `LineItem` holds its display form.
        /// </summary>
        private void AddValidationError(Formula formula, string resolvedExp, string lineItem, bool isTypeDim)
        {
            string rawErrorCode = formula.errorCode?.Trim() ?? string.Empty;
            _errorMappings.TryGetValue(rawErrorCode, out var errorMessage);

            var validation = new ValidationResult
            {
                Formula = formula.EXP,
                ResolvedExpression = resolvedExp,
                ValidationType = formula.formulaType,
                ErrorType = formula.errorType,
                ErrorMessage = !string.IsNullOrWhiteSpace(errorMessage) ? errorMessage : rawErrorCode,
                LineItem = isTypeDim ? TypeDimKey.ToDisplay(lineItem) : string.Empty,
                RawLineItemKey = isTypeDim ? lineItem : string.Empty,
                VariableList = formula.variableList
            };

            logger.Information(
                "[FORMULA][AddValidationError] Formula={Formula}, LineItem={LineItem}, Resolved={Resolved}, ErrorType={ErrorType}, ErrorMessage={ErrorMessage}, Variables={Variables}",
                validation.Formula,
                validation.LineItem,
                validation.ResolvedExpression,
                validation.ErrorType,
                validation.ErrorMessage,
                validation.VariableListCsv);

            // Appends to the list given at construction, which may be the caller's own instance.
            _failedValidations.Add(validation);
        }
    }
}
