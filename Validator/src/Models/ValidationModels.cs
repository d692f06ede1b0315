namespace WebiDEAL.Models
{
    /// <summary>
    /// A rule read from the rule files.
    /// </summary>
    public class Formula
    {
        public string EXP { get; set; }
        public string LHS { get; set; }
        public string RHS { get; set; }
        /// <summary>"CALCULATION" or "EVALUATION".</summary>
        public string formulaType { get; set; }
        /// <summary>"E" (error) or "W" (warning).</summary>
        public string errorType { get; set; }
        public string errorCode { get; set; }
        public List<string> variableList { get; set; } = new List<string>();
    }

    /// <summary>
    /// A failed formula check.
    /// </summary>
    public class ValidationResult
    {
        public string Formula { get; set; }
        public string ResolvedExpression { get; set; }
        public string ValidationType { get; set; }
        public string ErrorType { get; set; }
        public string ErrorMessage { get; set; }
        public string LineItem { get; set; }
        public string RawLineItemKey { get; set; }
        public List<string> VariableList { get; set; } = new List<string>();
        public string VariableListCsv => VariableList == null ? string.Empty : string.Join(",", VariableList);
    }

    /// <summary>
    /// A failed pattern, length or open-field check.
    /// </summary>
    public class RegexValidationResult
    {
        public string DimId { get; set; }
        public string Value { get; set; }
        public string LineItem { get; set; }
        public string RawLineItemKey { get; set; }
        public string ErrorMessage { get; set; }
        public string Field { get; set; }
        public string Pattern { get; set; }
        public string RowIdentifier { get; set; }
        public string ColIdentifier { get; set; }
    }

    /// <summary>
    /// The master data of one DMID (EBR_MASTER_TABLE with its RBR and EBR table names).
    /// </summary>
    public class DimensionDetail
    {
        public string DimId { get; set; }
        public string RBRCode { get; set; }
        public string ElementId { get; set; }
        public string RBRTableName { get; set; }
        public string EBRTableName { get; set; }
        public string RowIdentifier { get; set; }
        public string ColIdentifier { get; set; }
    }
}
