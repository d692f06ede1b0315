/*
 * Reads an element instance's fact rows for one reporting date, grouped by DMID or by a line-item
 * key, along with master rows and code descriptions. The database for each query is picked by a
 * provider id read from the element folder's XML_Query_EBR.xml. Produce is the shared
 * read-and-group step behind both fact readers. Table and column names are checked against
 * ValidIdentifier before they go into SQL text, since only values are passed as parameters.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Text.RegularExpressions;
using CommonClass;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using WebiDEAL.Models;

namespace Validator.Data
{
    /// <summary>
    /// Reads one element instance's data and master data for the element validator. The provider
    /// id comes from the element folder's XML_Query_EBR.xml (0 when it names none).
    /// </summary>
    public class DimProducer
    {
        /// <summary>
        /// A letter followed by up to 127 letters, digits or underscores, so 1 to 128 characters.
        /// Dots, quotes and spaces fail, which keeps interpolated names to bare identifiers.
        /// </summary>
        private static readonly Regex ValidIdentifier = new(@"^[A-Za-z][A-Za-z0-9_]{0,127}$", RegexOptions.Compiled);
        private readonly IConfiguration _config;
        private readonly Serilog.ILogger logger;

        public DimProducer(IConfiguration configuration, Serilog.ILogger logger)
        {
            _config = configuration;
            this.logger = logger;
        }

        /// <summary>
        /// The rows of the data table for the reporting date, keyed by DMID.
        /// </summary>
        public ConcurrentDictionary<string, List<Dictionary<string, object>>> ProduceDimsFromDb(string tableName, DateTime rdate, string formId, string versionSelected)
        {
            // Rows sharing a DMID land in the same list, and Produce drops rows with no DMID.
            return Produce(tableName, rdate, formId, versionSelected, record => record.GetValueOrDefault("DMID")?.ToString());
        }

        /// <summary>
        /// The rows of the data table for the reporting date, keyed by the line-item key built
        /// from the element's TypeDimCol columns (OpenFields.ndjson; OTH_SPECIFY by default).
        /// </summary>
        public ConcurrentDictionary<string, List<Dictionary<string, object>>> ProduceTypeDims(string tableName, DateTime rdate, string formId, string versionSelected)
        {
            // Used when OpenFields.ndjson is missing or none of its lines gives a non-blank
            // TypeDimCol.
            var typeDimColumns = new List<string> { "OTH_SPECIFY" };
            var openFieldsPath = Path.Combine(GetElementFolder(formId, versionSelected), "OpenFields.ndjson");
            if (File.Exists(openFieldsPath))
            {
                // Only the first non-blank line whose JSON object has a TypeDimCol key counts. Its
                // value lists column names separated by '|', so "COUNTRY|OTH_SPECIFY" gives two
                // columns.
                var typeDimCol = File.ReadAllLines(openFieldsPath)
                    .Where(l => !string.IsNullOrWhiteSpace(l))
                    .Select(l => JsonConvert.DeserializeObject<Dictionary<string, string>>(l))
                    .FirstOrDefault(l => l != null && l.ContainsKey("TypeDimCol"))?
                    .GetValueOrDefault("TypeDimCol");
                if (!string.IsNullOrWhiteSpace(typeDimCol))
                {
                    typeDimColumns = typeDimCol.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                }
            }

            // A column that is absent from the row or null there contributes an empty value in its
            // place. For example, COUNTRY "IN" with a null OTH_SPECIFY gives the key "IN_ln_".
            return Produce(tableName, rdate, formId, versionSelected,
                record => TypeDimKey.Build(typeDimColumns.Select(col => record.GetValueOrDefault(col)?.ToString() ?? string.Empty).ToList()));
        }

        private ConcurrentDictionary<string, List<Dictionary<string, object>>> Produce(
            string tableName, DateTime rdate, string formId, string versionSelected, Func<Dictionary<string, object>, string?> keyOf)
        {
            // Runs before any query, so a bad table name throws ArgumentException without touching
            // the database.
            RequireIdentifier(tableName);
            var providerId = GetProviderId(formId, versionSelected);
            var table = new ClsSqlQuerys(_config).SelectWithParameters(providerId,
                $"SELECT * FROM {tableName} WHERE RDATE = @rdate", ("rdate", rdate.Date));

            var result = new ConcurrentDictionary<string, List<Dictionary<string, object>>>();
            foreach (DataRow row in table.Rows)
            {
                // Case-insensitive keys let the lookups of "DMID" and the TypeDimCol names match
                // the upper-cased column names.
                var record = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (DataColumn column in table.Columns)
                {
                    record[column.ColumnName] = row[column] == DBNull.Value ? null : row[column];
                }
                var key = keyOf(record);
                // A row is skipped when its key is null or its DMID is blank, so TypeDim rows also
                // need a DMID.
                if (key == null || string.IsNullOrWhiteSpace(record.GetValueOrDefault("DMID")?.ToString()))
                {
                    continue;
                }
                result.GetOrAdd(key, _ => new List<Dictionary<string, object>>()).Add(record);
            }

            logger.Information("Read {RowCount} rows of {Table} for {RDate:dd-MMM-yyyy} into {KeyCount} keys (ProviderId={ProviderId})",
                table.Rows.Count, tableName, rdate, result.Count, providerId);
            return result;
        }

        /// <summary>
        /// The master rows (EBR_MASTER_TABLE with RBR and EBR table names) of the DMIDs.
        /// </summary>
        public List<DimensionDetail> GetMasterDataForDimIds(List<string> dimIds, string elementId, string versionSelected)
        {
            // No DMIDs means no query is run.
            if (dimIds == null || dimIds.Count == 0)
            {
                return new List<DimensionDetail>();
            }

            // The DMIDs travel as one array parameter matched with ANY. The LEFT JOINs keep a
            // master row whose table info is missing, and its null table names read as empty
            // strings after ToString. DMIDs absent from EBR_MASTER_TABLE are simply left out of
            // the result.
            var table = new ClsSqlQuerys(_config).SelectWithParameters(GetProviderId(elementId, versionSelected),
                "SELECT e.DMID, e.RBRCODE, e.ELEMENT_ID, r.RBR_TBL_NAME, ebr.EBR_TBL_NAME FROM EBR_MASTER_TABLE e " +
                "LEFT JOIN RBR_TBL_INFO r ON e.RBR_TBL_ID_FK = r.RBR_TBL_ID " +
                "LEFT JOIN EBR_TBL_INFO ebr ON e.EBR_TBL_ID_FK = ebr.EBR_TBL_ID WHERE e.DMID = ANY(@dimIds)",
                ("dimIds", dimIds.ToArray()));

            return table.Rows.Cast<DataRow>()
                .Select(row => new DimensionDetail
                {
                    DimId = row["DMID"].ToString()!.Trim(),
                    RBRCode = row["RBRCODE"].ToString()!.Trim(),
                    ElementId = row["ELEMENT_ID"].ToString()!.Trim(),
                    RBRTableName = row["RBR_TBL_NAME"].ToString()!.Trim(),
                    EBRTableName = row["EBR_TBL_NAME"].ToString()!.Trim(),
                    RowIdentifier = string.Empty,
                    ColIdentifier = string.Empty
                })
                .ToList();
        }

        /// <summary>
        /// Code → description from an RBR table. Empty when a name is blank or not an identifier,
        /// or when there are no codes.
        /// </summary>
        public Dictionary<string, string> GetDescriptionsForCodes(int providerId, string tableName, string codeCol, string descCol, List<string> codes)
        {
            var descriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Null, blank or non-identifier names fail ValidIdentifier, so the method logs a
            // warning and returns the empty dictionary without running a query.
            if (codes == null || codes.Count == 0 || new[] { tableName, codeCol, descCol }.Any(name => !ValidIdentifier.IsMatch(name ?? string.Empty)))
            {
                logger.Warning("No descriptions read from {Table} ({CodeCol}, {DescCol}) for {Count} codes", tableName, codeCol, descCol, codes?.Count ?? 0);
                return descriptions;
            }

            // Both columns are cast to VARCHAR so numeric codes compare with the string codes and
            // come back as text.
            var table = new ClsSqlQuerys(_config).SelectWithParameters(providerId,
                $"SELECT CAST({codeCol} AS VARCHAR), CAST({descCol} AS VARCHAR) FROM {tableName} WHERE CAST({codeCol} AS VARCHAR) = ANY(@codes)",
                ("codes", codes.ToArray()));
            foreach (DataRow row in table.Rows)
            {
                // TryAdd keeps the first description when a code comes back more than once, or
                // when two codes differ only in case.
                descriptions.TryAdd(row[0].ToString()!, row[1].ToString() ?? string.Empty);
            }
            return descriptions;
        }

        private int GetProviderId(string elementId, string versionSelected)
        {
            // A missing file gives an empty document and so no Row. Only the first Row element's
            // ProviderId attribute is read, and a missing or non-integer value gives 0.
            // ClsSqlQuerys looks up 0 as connection string "0" before falling back to
            // DBConnProviderID's.
            var row = ClsParallelFileOperations.GetXDocument(Path.Combine(GetElementFolder(elementId, versionSelected), "XML_Query_EBR.xml"))
                .Descendants("Row").FirstOrDefault();
            return int.TryParse(row?.Attribute("ProviderId")?.Value, out var providerId) ? providerId : 0;
        }

        private string GetElementFolder(string elementId, string versionSelected)
        {
            // For example, RepositoryPath "/repo", XmlDataBasePath "xml", element "12" and version
            // "v2" give /repo/xml/12/v2. A blank version stops at the element folder.
            var folder = Path.Combine(_config["RepositoryPath"] ?? string.Empty, _config["XmlDataBasePath"] ?? string.Empty, elementId);
            return string.IsNullOrWhiteSpace(versionSelected) ? folder : Path.Combine(folder, versionSelected);
        }

        private static void RequireIdentifier(string name)
        {
            if (!ValidIdentifier.IsMatch(name ?? string.Empty))
            {
                throw new ArgumentException($"'{name}' is not a table name.");
            }
        }
    }
}
