namespace Validator.Data
{
    /// <summary>
    /// The line-item key of TypeDim data: the values of the element's TypeDimCol columns, in
    /// order, joined with "_ln_".
    /// </summary>
    public static class TypeDimKey
    {
        public const string Separator = "_ln_";

        public static string Build(List<string> values)
        {
            return string.Join(Separator, values.Select(v => v ?? string.Empty));
        }

        /// <summary>
        /// The column values of a key, empty ones kept in their places.
        /// </summary>
        public static string[] Split(string key)
        {
            return (key ?? string.Empty).Split(Separator);
        }

        public static string BuildDisplay(List<string> values)
        {
            return ToDisplay(Build(values));
        }

        /// <summary>
        /// The readable form of a key: its non-blank values joined with " | ". "" and
        /// "ALL_LINEITEMS" pass through.
        /// </summary>
        public static string ToDisplay(string key)
        {
            if (string.IsNullOrEmpty(key) || key == "ALL_LINEITEMS")
            {
                return key ?? string.Empty;
            }
            return string.Join(" | ", Split(key).Where(v => !string.IsNullOrWhiteSpace(v)));
        }
    }
}
