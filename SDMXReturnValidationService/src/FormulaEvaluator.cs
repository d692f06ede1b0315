using Microsoft.Extensions.Configuration;
using NCalc;
using Serilog;
using System.Globalization;
using System.Text.RegularExpressions;
using WebiDEAL.Models;

namespace SDMXReturnValidationService
{
    /// <summary>
    /// Formula Evaluator - Evaluates formulas (VAL or EVAL) against dimension values
    /// Uses EXP field from JSON and generates ResolvedExp
    /// </summary>

    public class FormulaEvaluator
    {
        private readonly DimDbResult _dimDbResult;
        private readonly List<ValidationResult> _failedValidations;
        private readonly Dictionary<string, string> _errorMappings;
        private readonly ILogger logger;
        private readonly IConfiguration _config;
        private readonly Dictionary<string, NCalc.Expression> _exprCache = new();
        private readonly int _providerId;
        private readonly ElementRoutingResolver _resolver;
       
        public FormulaEvaluator(
            DimDbResult dimDbResult,
            List<ValidationResult> failedValidations,
            Dictionary<string, string> errorMappings,
            ILogger logger,
            IConfiguration? config = null,
            int providerId = 0,
            ElementRoutingResolver? resolver = null)
        {
            _dimDbResult = dimDbResult;
            // When null is passed, failures go to a private list that the caller never sees.
            _failedValidations = failedValidations ?? new List<ValidationResult>();
            _errorMappings = errorMappings ?? new Dictionary<string, string>();
            this.logger = logger;
            _config = config;
            _providerId = providerId;
            _resolver = resolver ?? new ElementRoutingResolver(dimDbResult, config, logger, providerId);
        }

        /// <summary>
        /// Pre-warm the element cache for all DMI variables referenced in the supplied
        /// formulas in a single DB round trip. Call this ONCE per return before invoking
        /// EvaluateFormula in a loop — saves N round trips.
        /// </summary>
        public void WarmCacheForFormulas(IEnumerable<Formula> formulas)
        {
            // A null EXP contributes no ids.
            var dimIds = ElementRoutingResolver.ExtractAllDimIds(formulas.Select(f => f.EXP ?? string.Empty));
            _resolver.WarmCache(dimIds);
        }

        /// <summary>
        /// Evaluates a single formula against the dimension data.
        /// Supports both legacy behavior (data already loaded in DimDbResult) and true per-line-item
        /// evaluation for TypeDims when the expression references dimensions with multiple line items.
        /// </summary>
        /// <param name="formula">Formula parsed from the provider payload.</param>
        /// <param name="dependentErrorType">
        /// Propagated error type from the parent rule (present when the formula is a dependency).
        /// Null means this is a top-level rule and its own errorType applies.
        /// </param>
        public bool EvaluateFormula(Formula formula, string? dependentErrorType = null)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();

            logger.Debug("Evaluating formula: {Formula}", formula.EXP);
            try
            {
                // Only evaluate evaluation-type formulas here
                if (!string.Equals(formula.formulaType, "EVALUATION", StringComparison.OrdinalIgnoreCase))
                {
                    logger.Debug("Skipping non-evaluation formula: {FormulaType} {Formula}", formula.formulaType, formula.EXP);
                    return true;
                }

                logger.Information("[EVAL] Starting evaluation formula: {Formula}", formula.EXP);

                // Detect if formula contains aggregate functions
                bool isAggregateFunction = ContainsAggregateFunctions(formula.EXP);
                bool aggregateArgIsTypeDim = isAggregateFunction
                    && AggregateArgumentIsTypeDim(formula.EXP);

                // Check if any variable is TypeDim (line-item level)
                bool shouldEvaluatePerLineItem = ShouldEvaluatePerLineItem(formula);

                // Check whether RHS dim equals LHS dim — evaluate in single-item mode if so
                string targetDim = ExtractLhsDim(formula);
                bool isSameElement = _resolver.IsSameElementAsTarget(targetDim, formula.EXP);
                if (isSameElement)
                {
                    // Once the right-hand side names the same element as the target, per-line
                    // routing is dropped. An aggregate formula then still goes to the
                    // whole-dimension aggregate path. Otherwise it is
                    // evaluated once through EvaluateSingle.
                    shouldEvaluatePerLineItem = false;
                    aggregateArgIsTypeDim = false;
                }

                logger.Information(
                    "[EVAL] Formula routing decided. PerLine={PerLine}, Aggregate={Aggregate}, AggregateArgIsTypeDim={AggArgIsTypeDim}, SameElement={SameElement}, Formula={Formula}",
                    shouldEvaluatePerLineItem, isAggregateFunction, aggregateArgIsTypeDim, isSameElement, formula.EXP);

                if (isAggregateFunction)
                {
                    if (aggregateArgIsTypeDim)
                    {
                        return EvaluateTypeDimAggregatePerLineItem(formula, dependentErrorType);
                    }

                    // Aggregate formulas whose argument is not a bare TypeDim DMI, or whose target
                    // is the same element, are summed over whole dimensions, NormalDims included.
                    // Failures are recorded once under ALL_LINEITEMS.
                    return EvaluateTypeDimAggregate(formula, dependentErrorType);
                }

                if (shouldEvaluatePerLineItem)
                {
                    return EvaluateTypeDimPerLineItem(formula, dependentErrorType);
                }

                // Cache compiled NCalc expression — static ones compile only once
                if (!_exprCache.TryGetValue(formula.EXP, out var expression))
                {
                    // Only the single-mode path reuses compiled expressions. The per-line and
                    // aggregate paths build a new Expression from rewritten text on every call.
                    expression = new NCalc.Expression(formula.EXP, ExpressionOptions.DecimalAsDefault);
                    SetupEvaluateFunctions(expression);
                    _exprCache[formula.EXP] = expression;
                }
                return EvaluateSingle(formula, expression, dependentErrorType);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Evaluation failed for formula: {Formula}", formula.EXP);
                AddValidationError(formula, formula.EXP, string.Empty, dependentErrorType);
                return false;
            }
            finally
            {
                sw.Stop();
                logger.Information(
                    "[TIMER] EvaluateFormula elapsed = {ElapsedMs} ms. Formula={Formula}",
                    sw.ElapsedMilliseconds, formula.EXP);
            }
        }

        /// <summary>
        /// Returns true when the first argument inside an aggregate function
        /// (SUM, MIN, MAX, COUNT, AVG) is a TypeDim DMI, meaning the data must
        /// be piped in per line item.
        /// </summary>
        private bool AggregateArgumentIsTypeDim(string expression)
        {
            if (string.IsNullOrWhiteSpace(expression))
            {
                return false;
            }

            // Only a bare DMI argument matches, as in SUM(DMI0010). SUM(DMI0010+DMI0020) still
            // counts as an aggregate formula but never routes per line item.
            var funcPattern = @"\b(?:SUM|MIN|MAX|AVG|COUNT)\s*\(\s*(DMI\d+)\s*\)";
            var matches = Regex.Matches(expression, funcPattern, RegexOptions.IgnoreCase);

            foreach (Match m in matches)
            {
                string dmiRef = m.Groups[1].Value;
                if (_resolver.IsTypeDimByElementId(dmiRef))
                {
                    logger.Debug("[EVAL][Route] Aggregate argument {DimId} resolved to TypeDim element.", dmiRef);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves the final error type by taking the more severe of the rule error type
        /// and any dependent error type passed from a parent evaluation context.
        /// Warning (W) takes precedence over Error (E) so the most critical signal is
        /// always reported.
        /// </summary>
        private string DetermineFinalErrorType(Formula formula, string? dependentErrorType)
        {
            // A rule marked W always yields W. With no dependent type, the rule's own type is
            // used, or E when it is null. Otherwise only a dependent W gives W and any other
            // dependent value gives E. For example, rule E with dependent W gives W, and rule null
            // with dependent X gives E.
            if (string.Equals(formula.errorType, "W", StringComparison.OrdinalIgnoreCase))
            {
                return "W";
            }

            if (string.IsNullOrWhiteSpace(dependentErrorType))
            {
                return formula.errorType ?? "E";
            }

            return string.Equals(dependentErrorType, "W", StringComparison.OrdinalIgnoreCase)
                ? "W"
                : "E";
        }

        private bool EvaluateTypeDimAggregate(Formula formula, string? dependentErrorType)
        {
            try
            {
                string exp = formula.EXP;

                // Replace aggregate functions
                exp = ReplaceAggregatorFunctions(exp);

                // Replace other variables
                foreach (var variable in GetFormulaVariables(formula))
                {
                    if (Regex.IsMatch(exp, @"\b" + Regex.Escape(variable) + @"\b", RegexOptions.IgnoreCase))
                    {
                        double value = GetVariableValue(variable);
                        string formattedValue = FormatNumericLiteral(value);
                        exp = Regex.Replace(exp, @"\b" + Regex.Escape(variable) + @"\b", formattedValue, RegexOptions.IgnoreCase);
                    }
                }

                var expression = new NCalc.Expression(exp, ExpressionOptions.DecimalAsDefault);
                SetupEvaluateFunctions(expression);
                
                bool passed = EvaluateExpression(expression, exp);
                if (!passed)
                {
                    logger.Warning("[EVAL][Aggregate] Evaluation FAILED. Logging single error entry.");
                    // For simplicity, we log the aggregate result failure as one error.
                    AddValidationError(formula, exp, lineItem: "ALL_LINEITEMS", dependentErrorType);
                }
                else
                {
                    logger.Information("[EVAL][Aggregate] Evaluation PASSED.");
                }

                return passed;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "TypeDim Aggregate evaluation FAILED: {Formula}", formula.EXP);
                AddValidationError(formula, formula.EXP, lineItem: "ALL_LINEITEMS", dependentErrorType);
                return false;
            }
        }

        /// <summary>
        /// Aggregate per-line-item: evaluates the aggregate function (SUM, MIN, MAX, COUNT, AVG)
        /// once per line item, substituting both the aggregate call and any remaining variables
        /// with values for that specific line item.
        /// </summary>
        private bool EvaluateTypeDimAggregatePerLineItem(Formula formula, string? dependentErrorType)
        {
            bool overallPassed = true;
            var lineItems = GetLineItemsForFormula(formula);

            logger.Information(
                "[EVAL][Aggregate][PerLine] Formula will be evaluated per line item. Count={Count}",
                lineItems.Count);

            // A formula with no line items to iterate counts as passed and records nothing.
            if (lineItems.Count == 0)
            {
                logger.Warning(
                    "[EVAL][Aggregate][PerLine] No line items found for Formula={Formula}. Skipping.",
                    formula.EXP);
                return true;
            }

            foreach (var lineItem in lineItems)
            {
                string resolvedExp = formula.EXP;

                // Step 1: replace aggregate functions with the current line item's values
                resolvedExp = ReplaceAggregatorFunctionsForLineItem(resolvedExp, lineItem);

                // Step 2: replace remaining variables (non-aggregate)
                var variableResolutions = new List<(string variable, string valueDisplay, bool found)>();
                foreach (var variable in GetFormulaVariables(formula))
                {
                    if (!Regex.IsMatch(resolvedExp, @"\b" + Regex.Escape(variable) + @"\b", RegexOptions.IgnoreCase))
                    {
                        continue;
                    }

                    bool found = GetVariableValueForLineItem(variable, lineItem, out double value);
                    string formattedValue = FormatNumericLiteral(value);
                    variableResolutions.Add((variable, formattedValue, found));
                    resolvedExp = Regex.Replace(
                        resolvedExp,
                        @"\b" + Regex.Escape(variable) + @"\b",
                        formattedValue,
                        RegexOptions.IgnoreCase);
                }

                foreach (var (variable, value, found) in variableResolutions)
                {
                    if (found)
                    {
                        logger.Information("[EVAL][Aggregate][PerLine]   {Variable} => {Value} (found)", variable, value);
                    }
                    else
                    {
                        logger.Warning(
                            "[EVAL][Aggregate][PerLine]   {Variable} => {Value} (NOT FOUND for LineItem={LineItem})",
                            variable, value, lineItem);
                    }
                }

                var expression = new NCalc.Expression(resolvedExp, ExpressionOptions.DecimalAsDefault);
                SetupEvaluateFunctions(expression);

                bool passed = EvaluateExpression(expression, resolvedExp);
                if (!passed)
                {
                    logger.Warning("[EVAL][Aggregate][PerLine] Evaluation FAILED for LineItem={LineItem}", lineItem);
                    AddValidationError(formula, resolvedExp, lineItem, dependentErrorType);
                    overallPassed = false;
                }
                else
                {
                    logger.Information("[EVAL][Aggregate][PerLine] Evaluation PASSED for LineItem={LineItem}", lineItem);
                }
            }

            return overallPassed;
        }

        /// <summary>
        /// Variant of ReplaceAggregatorFunctions that resolves each DMI value for a specific
        /// line item code rather than aggregating over the whole dimension.
        /// </summary>
        private string ReplaceAggregatorFunctionsForLineItem(string expr, string lineItem)
        {
            // Lookup order is: the exact line key, then a trimmed case-insensitive key match, then
            // the sole entry of a one-entry TypeDim, then a NormalDims value, and finally 0.
            decimal Get(string dimId)
            {
                if (_dimDbResult?.TypeDims != null
                    && _dimDbResult.TypeDims.TryGetValue(dimId, out var dict))
                {
                    if (dict.TryGetValue(lineItem, out double lineValue)) return (decimal)lineValue;

                    var ci = dict.FirstOrDefault(x =>
                        x.Key.Trim().Equals(lineItem.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (!string.IsNullOrWhiteSpace(ci.Key)) return (decimal)ci.Value;

                    if (dict.Count == 1) return (decimal)dict.Values.First();
                }

                if (_dimDbResult?.NormalDims != null
                    && _dimDbResult.NormalDims.TryGetValue(dimId, out double normal))
                {
                    return (decimal)normal;
                }

                return 0m;
            }

            expr = Regex.Replace(expr, @"SUM\s*\(\s*(DMI\d+)\s*\)",
                m => Get(m.Groups[1].Value).ToString("0.0###############", CultureInfo.InvariantCulture), RegexOptions.IgnoreCase);

            expr = Regex.Replace(expr, @"MIN\s*\(\s*(DMI\d+)\s*\)",
                m => Get(m.Groups[1].Value).ToString("0.0###############", CultureInfo.InvariantCulture), RegexOptions.IgnoreCase);

            expr = Regex.Replace(expr, @"MAX\s*\(\s*(DMI\d+)\s*\)",
                m => Get(m.Groups[1].Value).ToString("0.0###############", CultureInfo.InvariantCulture), RegexOptions.IgnoreCase);

            // Per line item, COUNT is 1.0 when the value is non-zero and 0.0 otherwise. SUM, MIN,
            // MAX and AVG all reduce to the line's own value. For example, 12.34 becomes "12.34"
            // and COUNT gives "1.0".
            expr = Regex.Replace(expr, @"COUNT\s*\(\s*(DMI\d+)\s*\)",
                m => (Get(m.Groups[1].Value) != 0m ? 1m : 0m).ToString("0.0", CultureInfo.InvariantCulture), RegexOptions.IgnoreCase);

            expr = Regex.Replace(expr, @"AVG\s*\(\s*(DMI\d+)\s*\)",
                m => Get(m.Groups[1].Value).ToString("0.0###############", CultureInfo.InvariantCulture), RegexOptions.IgnoreCase);

            return expr;
        }

        /// <summary>
        /// These aggregates span every entry of the dimension. For {A:2, B:0, C:4}: SUM gives 6.0,
        /// MIN 0.0, MAX 4.0, COUNT 3.0 and AVG 2.0. A dimension held only in NormalDims is one
        /// entry with its value; one in neither gives 0.0 for all five.
        /// </summary>
        private string ReplaceAggregatorFunctions(string expr)
        {
            expr = Regex.Replace(expr, @"SUM\s*\(\s*(DMI\d+)\s*\)", m =>
            {
                 var values = GetAllForDim(m.Groups[1].Value);
                 return values.Sum(v => v.Value).ToString("0.0###############", CultureInfo.InvariantCulture);
            }, RegexOptions.IgnoreCase);

            expr = Regex.Replace(expr, @"MIN\s*\(\s*(DMI\d+)\s*\)", m =>
            {
                 var values = GetAllForDim(m.Groups[1].Value).ToList();
                 return (values.Any() ? values.Min(v => v.Value) : 0).ToString("0.0###############", CultureInfo.InvariantCulture);
            }, RegexOptions.IgnoreCase);

            expr = Regex.Replace(expr, @"MAX\s*\(\s*(DMI\d+)\s*\)", m =>
            {
                 var values = GetAllForDim(m.Groups[1].Value).ToList();
                 return (values.Any() ? values.Max(v => v.Value) : 0).ToString("0.0###############", CultureInfo.InvariantCulture);
            }, RegexOptions.IgnoreCase);

            expr = Regex.Replace(expr, @"COUNT\s*\(\s*(DMI\d+)\s*\)", m =>
            {
                 // This counts every entry, zeros included, unlike the per-line COUNT, which
                 // counts only non-zero values.
                 var values = GetAllForDim(m.Groups[1].Value);
                 return values.Count().ToString("0.0", CultureInfo.InvariantCulture);
            }, RegexOptions.IgnoreCase);

            expr = Regex.Replace(expr, @"AVG\s*\(\s*(DMI\d+)\s*\)", m =>
            {
                 var values = GetAllForDim(m.Groups[1].Value).ToList();
                 return (values.Any() ? values.Average(v => v.Value) : 0).ToString("0.0###############", CultureInfo.InvariantCulture);
            }, RegexOptions.IgnoreCase);

            return expr;
        }

        /// <summary>
        /// Evaluates a TypeDim-heavy formula once per line item, building a new
        /// expression from the substituted text for each one.
        /// Non-TypeDim variables are resolved from the most recently loaded DimDbResult.
        /// </summary>
        private bool EvaluateTypeDimPerLineItem(Formula formula, string? dependentErrorType)
        {
            bool overallPassed = true;
            var lineItems = GetLineItemsForFormula(formula);
            logger.Information("[EVAL][TypeDim] Formula will be evaluated per line item. Count={Count}", lineItems.Count);

            if (lineItems.Count == 0)
            {
                logger.Warning("[EVAL][TypeDim] No line items found for Formula={Formula}. Skipping per-line evaluation.", formula.EXP);
                return true;
            }

            var formulaVariables = GetFormulaVariables(formula);

            foreach (var lineItem in lineItems)
            {
                string resolvedExp = formula.EXP;
                var variableResolutions = new List<(string variable, string valueDisplay, bool found)>();

                foreach (var variable in formulaVariables)
                {
                    bool found = GetVariableValueForLineItem(variable, lineItem, out var value);
                    string formattedValue = FormatNumericLiteral(value);
                    variableResolutions.Add((variable, formattedValue, found));
                    // Word boundaries stop DMI001 from matching inside DMI0010.
                    resolvedExp = Regex.Replace(
                        resolvedExp,
                        @"\b" + Regex.Escape(variable) + @"\b",
                        formattedValue,
                        RegexOptions.IgnoreCase);
                }

                foreach (var (variable, value, found) in variableResolutions)
                {
                    if (found)
                    {
                        logger.Information("[EVAL][TypeDim]   {Variable} => {Value} (found)", variable, value);
                    }
                    else
                    {
                        logger.Warning("[EVAL][TypeDim]   {Variable} => {Value} (NOT FOUND for LineItem={LineItem})", variable, value, lineItem);
                    }
                }

                var expression = new NCalc.Expression(resolvedExp, ExpressionOptions.DecimalAsDefault);
                SetupEvaluateFunctions(expression);

                bool passed = EvaluateExpression(expression, resolvedExp);
                if (!passed)
                {
                    logger.Warning("[EVAL][TypeDim] Evaluation FAILED for LineItem={LineItem}", lineItem);
                    AddValidationError(formula, resolvedExp, lineItem, dependentErrorType);
                    overallPassed = false;
                }
                else
                {
                    logger.Information("[EVAL][TypeDim] Evaluation PASSED for LineItem={LineItem}", lineItem);
                }
            }

            return overallPassed;
        }
        
        private bool EvaluateSingle(Formula formula, NCalc.Expression expression, string? dependentErrorType)
        {
            // Clear previous parameters
            expression.Parameters.Clear();

            string resolvedExp = formula.EXP;
            foreach (var variable in GetFormulaVariables(formula))
            {
                double value = GetVariableValue(variable);
                expression.Parameters[variable] = (decimal)value;
                // Only the parameters feed the evaluation here. The rewritten text is used for
                // logging and the recorded error.
                resolvedExp = Regex.Replace(resolvedExp, @"\b" + Regex.Escape(variable) + @"\b", FormatNumericLiteral(value), RegexOptions.IgnoreCase);
            }

            bool passed = EvaluateExpression(expression, resolvedExp);

            if (!passed)
            {
                logger.Warning("[VAL][SINGLE] Evaluation FAILED for Resolved EXP: {ResolvedExpression}", resolvedExp);
                AddValidationError(formula, resolvedExp, string.Empty, dependentErrorType);
            }
            else
            {
                logger.Information("[VAL][SINGLE] Evaluation PASSED.");
            }

            return passed;
        }

        /// <summary>
        /// Registers an EvaluateFunction handler that supplies custom implementations
        /// for NCalc functions. This must be called once per NCalc.Expression instance
        /// before Evaluate() is invoked.
        /// </summary>
        private void SetupEvaluateFunctions(NCalc.Expression expression)
        {
            // The handler is added with +=, so calling this twice on one instance attaches two
            // handlers. Cached expressions get it exactly once, when they are first created.
            expression.EvaluateFunction += (name, args) =>
            {
                switch (name.ToUpperInvariant())
                {
                    case "ROUND":
                        {
                            double valueToRound = Convert.ToDouble(args.Parameters.Evaluate(0));
                            int digits = args.Parameters.Count > 1 ? Convert.ToInt32(args.Parameters.Evaluate(1)) : 0;
                            // Midpoints round away from zero, so ROUND(2.5) gives 3 and
                            // ROUND(-2.5) gives -3 rather than the even neighbour. Digits default
                            // to 0 and must lie between 0 and 15 for Math.Round. Names other than
                            // ROUND are not handled here.
                            args.Result = Math.Round(valueToRound, digits, MidpointRounding.AwayFromZero);
                            break;
                        }
                }
            };
        }

        /// <summary>
        /// Evaluates an NCalc expression safely.
        /// </summary>
        private bool EvaluateExpression(NCalc.Expression expression, string resolvedExp)
        {
            try
            {
                var result = expression.Evaluate();

                // NCalc may return boolean values for logical expressions.
                if (result is bool)
                {
                    bool boolResult = (bool)result;
                    logger.Information("[EVAL] Evaluation Result: Expression={Expression}, RawResult={RawResult}, Passed={Passed}", resolvedExp, result, boolResult);
                    return boolResult;
                }

                // A non-boolean result passes only when its magnitude exceeds 0.0001. For example,
                // -2 passes while 0.00005 and 0 fail. A null result converts to 0 and fails, and a
                // non-numeric result throws and is reported as a failure by the catch below.
                bool passed = Math.Abs(Convert.ToDouble(result)) > 0.0001;
                logger.Information("[EVAL] Evaluation Result: Expression={Expression}, RawResult={RawResult}, Passed={Passed}", resolvedExp, result, passed);
                return passed;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Evaluation failed: {Expr}", resolvedExp);
                return false;
            }
        }

        private double GetVariableValue(string varName)
        {
            // NormalDims wins over TypeDims for a name present in both. A TypeDim collapses to its
            // first non-zero entry in enumeration order, so {A:0, B:7, C:3} gives 7. An all-zero
            // TypeDim gives its first value, and an unknown name silently gives 0.
            if (_dimDbResult.NormalDims.TryGetValue(varName, out var value))
            {
                return value;
            }
            if (_dimDbResult.TypeDims.TryGetValue(varName, out var typeDim))
            {
                // Return the first non-zero value, otherwise the first value
                foreach (var v in typeDim.Values)
                {
                    if (Math.Abs(v) > 0.0001)
                    {
                        return v;
                    }
                }
                if (typeDim.Values.Any())
                {
                    return typeDim.Values.First();
                }
            }
            return 0;
        }

        private bool GetVariableValueForLineItem(string varName, string lineItem, out double value)
        {
            // TypeDims is checked before NormalDims, the reverse of GetVariableValue. A TypeDim
            // with no matching line and more than one entry falls through to NormalDims. False is
            // returned only when nothing is found, and the value is then 0.
            if (_dimDbResult.TypeDims.TryGetValue(varName, out var typeDim))
            {
                if (typeDim.TryGetValue(lineItem, out value))
                {
                    return true;
                }

                var ci = typeDim.FirstOrDefault(x => x.Key.Trim().Equals(lineItem.Trim(), StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(ci.Key))
                {
                    value = ci.Value;
                    return true;
                }

                // Single-global-value dim (e.g. SurveyPeriod): return it regardless of
                // line item since there's nothing line-specific to vary
                if (typeDim.Count == 1)
                {
                    value = typeDim.Values.First();
                    logger.Debug(
                        "[EVAL][Lookup] {Variable} has single global value (key={Key}={Value}). Using it for LineItem={LineItem}.",
                        varName,
                        typeDim.Keys.First(),
                        value,
                        lineItem);
                    return true;
                }

                logger.Debug(
                    "[EVAL][Lookup] {Variable} has no entry for LineItem={LineItem}. Available keys: [{Keys}]",
                    varName,
                    lineItem,
                    string.Join(", ", typeDim.Keys));
            }

            if (_dimDbResult.NormalDims.TryGetValue(varName, out var normalValue))
            {
                value = normalValue;
                return true;
            }

            value = 0;
            return false;
        }

        private bool ShouldEvaluatePerLineItem(Formula formula)
        {
            var variables = GetFormulaVariables(formula);
            if (variables.Count == 0)
            {
                return false;
            }

            // Only hasTypeDim and the target check decide routing; hasNormalDim is used for
            // logging only.
            bool hasTypeDim = variables.Any(v => _dimDbResult.TypeDims.ContainsKey(v));
            bool hasNormalDim = variables.Any(v => _dimDbResult.NormalDims.ContainsKey(v));

            // Also trigger per-line-item when the LHS/target dim is itself a TypeDim element.
            // In that case the expression (e.g. DMI0020=1) has no TypeDim variable refs on the RHS,
            // but we still need to iterate over all line items and assign the constant for each one.
            string targetDim = ExtractLhsDim(formula);
            bool targetIsTypeDimElement = _resolver.IsTypeDimByElementId(targetDim);

            var result = hasTypeDim || targetIsTypeDimElement;
            logger.Information(
                "[EVAL] Formula routing decided. PerLine={PerLine}, HasTypeDim={HasTypeDim}, HasNormalDim={HasNormalDim}, TargetDim={TargetDim}, TargetIsTypeDimElement={TargetIsTypeDimElement}, Formula={Formula}",
                result, hasTypeDim, hasNormalDim, targetDim, targetIsTypeDimElement, formula.EXP);
            return result;
        }

        private static string ExtractLhsDim(Formula formula)
        {
            string lhs = formula.LHS ?? string.Empty;

            if (string.IsNullOrWhiteSpace(lhs))
            {
                // Without an LHS field, the text before the first '=' is used. For example,
                // "DMI0010>=DMI0020" gives "DMI0010>" and so DMI0010, while an expression with no
                // '=' at all, such as one using <>, gives no target.
                var splitEq = (formula.EXP ?? string.Empty).Split('=', 2);
                lhs = splitEq.Length >= 2 ? splitEq[0].Trim() : string.Empty;
            }

            if (string.IsNullOrWhiteSpace(lhs))
            {
                return string.Empty;
            }

            // The first DMI token on the left is taken, so "DMI0010+DMI0020" yields DMI0010.
            var match = Regex.Match(lhs, @"(DMI\d+)", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return string.Empty;
            }

            return match.Value;
        }

        /// <summary>
        /// Gets all available line items for a formula by inspecting all TypeDim variables.
        /// Uses the union of all engine lists and ignores the LHS dim when enumerating
        /// line items (so the evaluation iterates over the RHS lineItems).
        /// </summary>
        private List<string> GetLineItemsForFormula(Formula formula)
        {
            var variables = GetFormulaVariables(formula);
            var lineItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string targetDim = ExtractLhsDim(formula);

            foreach (var variable in variables)
            {
                // The target is skipped so that iteration follows the right-hand side's line items
                // rather than the target's own.
                if (string.Equals(variable, targetDim, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (_dimDbResult.TypeDims.TryGetValue(variable, out var dict))
                {
                    foreach (var key in dict.Keys)
                    {
                        if (!string.IsNullOrWhiteSpace(key))
                        {
                            lineItems.Add(key.Trim());
                        }
                    }
                }
            }

            // If no line items found in variables, fall back to the target TypeDim's own entries.
            if (lineItems.Count == 0
                && !string.IsNullOrWhiteSpace(targetDim)
                && _dimDbResult.TypeDims.TryGetValue(targetDim, out var targetDict))
            {
                foreach (var key in targetDict.Keys)
                {
                    if (!string.IsNullOrWhiteSpace(key))
                    {
                        lineItems.Add(key.Trim());
                    }
                }
            }

            // As a last resort, every line item across all TypeDims is used. This can include
            // lines that none of the formula's variables hold, and those then resolve through the
            // fallbacks in GetVariableValueForLineItem.
            if (lineItems.Count == 0)
            {
                logger.Warning(
                    "[EVAL][Lookup] No line items found from formula variables [{Vars}] or target [{Target}]. Falling back to all known TypeDims line items.",
                    string.Join(", ", variables),
                    targetDim);

                foreach (var typeDim in _dimDbResult.TypeDims)
                {
                    foreach (var key in typeDim.Value.Keys)
                    {
                        if (!string.IsNullOrWhiteSpace(key))
                        {
                            lineItems.Add(key.Trim());
                        }
                    }
                }
            }

            return lineItems.ToList();
        }

        private List<string> GetFormulaVariables(Formula formula)
        {
            // This is a case-insensitive union of variableList and every DMI token in EXP, so the
            // target dim is included too. The casing seen first is kept.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (formula?.variableList != null)
            {
                foreach (var variable in formula.variableList.Where(v => !string.IsNullOrWhiteSpace(v)))
                {
                    set.Add(variable.Trim());
                }
            }

            if (!string.IsNullOrWhiteSpace(formula?.EXP))
            {
                var matches = Regex.Matches(formula.EXP, @"\bDMI\d+\b", RegexOptions.IgnoreCase);
                foreach (Match m in matches)
                {
                    set.Add(m.Value);
                }
            }

            return set.ToList();
        }

        private static string FormatNumericLiteral(double value)
        {
            // Invariant culture keeps '.' as the decimal point so NCalc can parse the text. The
            // digits are kept: 1234.56 stays "1234.56" and 4 becomes "4.0".
            return value.ToString("0.0###############", CultureInfo.InvariantCulture);
        }

        private void AddValidationError(Formula formula, string resolvedExp, string lineItem, string? dependentErrorType = null)
        {
            _errorMappings.TryGetValue(formula.errorCode ?? string.Empty, out var mappedMessage);

            // Hard dedup — don't add the same formula + lineItem combo twice
            // (can happen when both the top-level rule and a dependency fail for the same formula)
            bool isDuplicate = _failedValidations.Any(v =>
                v.Formula == formula.EXP &&
                string.Equals(v.LineItem, lineItem, StringComparison.OrdinalIgnoreCase));

            if (isDuplicate)
            {
                logger.Debug(
                    "[FORMULA][AddValidationError] Duplicate suppressed. Formula={Formula} LineItem={LineItem}",
                    formula.EXP, lineItem);
                return;
            }

            var result = new ValidationResult
            {
                Formula = formula.EXP,
                ResolvedExpression = resolvedExp,
                ValidationType = formula.formulaType,
                ErrorType = DetermineFinalErrorType(formula, dependentErrorType),
                ErrorMessage = mappedMessage ?? string.Empty,
                LineItem = lineItem,
                VariableList = formula.variableList
            };

            logger.Information("[FORMULA][AddValidationError] {Formula} LineItem={LineItem} Error={Error}", formula.EXP, lineItem, result.ErrorMessage);
            _failedValidations.Add(result);
        }

        #region Formula Type Detection

        /// <summary>
        /// Detects if the expression contains aggregate functions
        /// </summary>
        private bool ContainsAggregateFunctions(string exp)
        {
            // This matches the bare function names anywhere in the text, parentheses not required.
            // DMI tokens never match.
            return Regex.IsMatch(exp ?? string.Empty, @"\b(SUM|MAX|MIN|COUNT|AVG)\b", RegexOptions.IgnoreCase);
        }

        #endregion

        #region Typed Dimension Aggregation Functions

        private IEnumerable<(string Key, decimal Value)> GetAllForDim(string dimId)
        {
            if (_dimDbResult?.TypeDims != null && _dimDbResult.TypeDims.TryGetValue(dimId, out var dict) && dict != null)
            {
                // The decimal cast is deferred until the aggregate enumerates. A NaN, infinite or
                // out-of-range double then throws OverflowException inside the regex callback.
                return dict.Select(kvp => (kvp.Key, (decimal)kvp.Value));
            }
            // A NormalDims value is one entry of its own.
            if (_dimDbResult?.NormalDims != null && _dimDbResult.NormalDims.TryGetValue(dimId, out var normal))
            {
                return new[] { (string.Empty, (decimal)normal) };
            }
            return Enumerable.Empty<(string Key, decimal Value)>();
        }

        #endregion
    }
}
