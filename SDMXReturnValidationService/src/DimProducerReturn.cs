/*
 * Reads one reporting date's observation values from a set of database tables, splits them into
 * plain and type-dimension maps, and looks up master-table records for DMIDs. ProduceDimsFromDb
 * first walks the table-to-element map and reads each element's folder on disk. It takes a
 * provider id from the first XML row found and an optional type-dimension column from
 * OpenFields.ndjson, then builds one SELECT per table. All queries go out in a single bulk call,
 * and the returned tables are matched back to their prepared entries by position. The column cache
 * lives on the instance, so repeated calls on one instance reuse earlier folder reads.
 * GetMasterDataForDimIds runs one IN-list query and logs failures instead of throwing.
 */
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using WebiDEAL.Models;

namespace SDMXReturnValidationService
{
    /// <summary>
    /// Result of ProduceDimsFromDb, holding values keyed by DMID together with the element ids read
    /// from the TypeDimElements setting.
    /// </summary>
    public class DimDbResult
    {
        /// <summary>
        /// Filled from tables with no type-dimension column, keyed by DMID. A DMID returned by more
        /// than one table keeps the value from the table mapped last.
        /// </summary>
        public Dictionary<string, double> NormalDims { get; set; } = new Dictionary<string, double>();
        /// <summary>
        /// Filled from tables that carry a type-dimension column, keyed by DMID and then by that
        /// column's text. A database null in that column becomes the empty-string key.
        /// </summary>
        public Dictionary<string, Dictionary<string, double>> TypeDims { get; set; } = new Dictionary<string, Dictionary<string, double>>();

        /// <summary>
        /// Set of ElementIds that are classified as TypeDimensions.
        /// Loaded once at init from TypeDimElements config key.
        /// Used as fallback when expression matching fails due to type-dim column aliasing
        /// (e.g. ENERGY_CONSUMPTION vs NON_ENERGY_CONSUMPTION collision).
        /// </summary>
        public HashSet<string> TypeDimElementIds { get; set; }
            = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Keep and reuse one instance across calls so that each element folder's OpenFields file is
    /// parsed only once.
    /// </summary>
    public class DimProducerReturn
    {
        private readonly ILogger logger;
        private readonly Microsoft.Extensions.Configuration.IConfiguration _config;

        /// <summary>
        /// Per-instance cache for per-element TypeDimCol lookups. Within a single
        /// DimProducerReturn, each element folder is read at most once. Null entries
        /// mean "read but no TypeDimCol present" (also cached to avoid re-reading).
        /// </summary>
        private readonly Dictionary<string, string?> _typeDimColumnCache
            = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        public DimProducerReturn(Microsoft.Extensions.Configuration.IConfiguration configuration, ILogger logger)
        {
            this._config = configuration;
            this.logger = logger;
        }

        /// <summary>
        /// tableElementMap maps table name to element id. When versionSelected is not blank it adds
        /// a subfolder under each element folder. Exceptions from file reads, JSON parsing or the
        /// bulk query are not caught here and reach the caller.
        /// </summary>
        public DimDbResult ProduceDimsFromDb(Dictionary<string, int> tableElementMap, DateTime reportingDate, string? versionSelected = null)
        {
            var sw = Stopwatch.StartNew();
            var result = new DimDbResult();
            var repositoryPath = this._config["RepositoryPath"] ?? string.Empty;
            var xmlDatabasePath = this._config["XmlDataBasePath"] ?? string.Empty;

            int providerId = 0;
            bool providerIdSet = false;

            // Pre-pass collections: construct SQL for all tables BEFORE hitting the DB,
            // so we can dispatch them in a single bulk call instead of N sequential queries.
            var preparedSql = new List<string>();
            var preparedTypeDimColumns = new List<string?>();
            var preparedTableNames = new List<string>();

            var preparedStopwatch = Stopwatch.StartNew();
            foreach (var kvp in tableElementMap)
            {
                var tableName = kvp.Key;
                var elementId = kvp.Value;

                // With repository "R", database path "X", element 12 and version "v2", the folder
                // is R/X/12/v2. With a blank version it is R/X/12.
                var elementFolder = GetElementFolder(repositoryPath, xmlDatabasePath, elementId.ToString(), versionSelected);

                // The provider id is taken from the first element whose XML_Query_EBR.xml has a
                // Row, and every query then runs under it. If no file has a Row, every element's
                // XML is read and the id stays 0.
                if (!providerIdSet)
                {
                    var providerSw = Stopwatch.StartNew();
                    var xmlPath = Path.Combine(elementFolder, "XML_Query_EBR.xml");
                    var xDoc = CommonClass.ClsParallelFileOperations.GetXDocument(xmlPath);
                    var firstRow = xDoc.Descendants("Row").FirstOrDefault();
                    if (firstRow != null)
                    {
                        // A missing ProviderId attribute gives 0, while a non-numeric value makes
                        // int.Parse throw out of the method.
                        providerId = int.Parse(firstRow.Attribute("ProviderId")?.Value ?? "0");
                        providerIdSet = true;
                    }
                    providerSw.Stop();
                    logger.Debug("[TIMER] ProviderId XML read elapsed = {ElapsedMs} ms. File={File}", providerSw.ElapsedMilliseconds, xmlPath);
                }

                // Cached per-element TypeDimCol lookup. Each element folder is
                // parsed at most once across the lifetime of this DimProducerReturn
                // instance; subsequent table entries sharing the same elementId
                // get the cached value with no additional file I/O.
                var typeDimColumn = GetTypeDimColumnCached(elementFolder);

                // The type-dimension column is selected as a third column so the mapping loop can
                // read it by the same name.
                var columns = typeDimColumn == null ? "DMID, OBS_VALUE" : $"DMID, OBS_VALUE, {typeDimColumn}";
                // The invariant culture gives English month abbreviations, which the DD-MON-YYYY
                // mask in TO_DATE reads.
                var dateString = reportingDate.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);

                var sql = $"\r\nSELECT {columns}\r\nFROM {tableName}\r\nWHERE RDATE = TO_DATE('{dateString}', 'DD-MON-YYYY')";
                // The three lists are parallel, so index i in each describes the same table.
                // Mapping depends on the bulk call returning its tables in the order the queries
                // were given.
                preparedSql.Add(sql);
                preparedTypeDimColumns.Add(typeDimColumn);
                preparedTableNames.Add(tableName);
            }
            preparedStopwatch.Stop();
            logger.Information("[TIMER] ProduceDimsFromDb file-I/O (XML/OpenFields, {Count} elements) elapsed = {ElapsedMs} ms", tableElementMap.Count, preparedStopwatch.ElapsedMilliseconds);

            // Dispatch all SQL in a single bulk DB round-trip.
            var bulkSw = Stopwatch.StartNew();
            var sqlQuerys = new CommonClass.ClsSqlQuerys(this._config);
            var tables = sqlQuerys.FunPubStaReturnDataSetBulk(providerId, preparedSql);
            bulkSw.Stop();
            logger.Information("[TIMER] FunPubStaReturnDataSetBulk elapsed = {ElapsedMs} ms for {Count} queries. ProviderId={ProviderId}", bulkSw.ElapsedMilliseconds, preparedSql.Count, providerId);

            var mapSw = Stopwatch.StartNew();
            // Both the loop bound and preparedTypeDimColumns[tIdx] assume the bulk result has no
            // more tables than queries were prepared.
            for (int tIdx = 0; tIdx < tables.Count; tIdx++)
            {
                var table = tables[tIdx];
                var typeDimColumn = preparedTypeDimColumns[tIdx];
                var isTypeDim = !string.IsNullOrWhiteSpace(typeDimColumn);

                logger.Debug("[TIMER] Table {Index} ({TableName}) returned {RowCount} rows", tIdx, preparedTableNames[tIdx], table.Rows.Count);

                foreach (DataRow row in table.Rows)
                {
                    var dmid = row["DMID"]?.ToString() ?? string.Empty;
                    // Rows without a DMID cannot be keyed and are dropped.
                    if (string.IsNullOrWhiteSpace(dmid)) continue;

                    double val = 0d;
                    // A null or unparseable OBS_VALUE is stored as 0 rather than skipped. Parsing
                    // uses the invariant culture, as the values are stored.
                    double.TryParse(row["OBS_VALUE"]?.ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out val);

                    if (!isTypeDim)
                    {
                        result.NormalDims[dmid] = val;
                    }
                    else
                    {
                        // typeDimColumn is not blank on this branch, because isTypeDim was derived
                        // from it.
                        var typeDimValue = row[typeDimColumn!]?.ToString() ?? string.Empty;
                        if (!result.TypeDims.ContainsKey(dmid))
                        {
                            result.TypeDims[dmid] = new Dictionary<string, double>();
                        }
                        result.TypeDims[dmid][typeDimValue] = val;
                    }
                }
            }
            mapSw.Stop();
            logger.Debug("[TIMER] Row-mapping elapsed = {ElapsedMs} ms. NormalDimsCount={NormalCount}, TypeDimsCount={TypeCount}",
                mapSw.ElapsedMilliseconds, result.NormalDims.Count, result.TypeDims.Count);

            // Load TypeDimElements once — stored on result so callers don't re-read config
            var typeDimElementsRaw = this._config["TypeDimElements"] ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(typeDimElementsRaw))
            {
                foreach (var id in typeDimElementsRaw.Split('|', StringSplitOptions.RemoveEmptyEntries))
                {
                    var trimmed = id.Trim();
                    if (!string.IsNullOrWhiteSpace(trimmed))
                        result.TypeDimElementIds.Add(trimmed);
                }
                logger.Information("[INIT] Loaded {Count} TypeDim ElementIds from config", result.TypeDimElementIds.Count);
            }
            else
            {
                logger.Warning("[INIT] TypeDimElements config key is empty. Formula routing may fall back to Normal flow.");
            }

            sw.Stop();
            logger.Information("[TIMER] ProduceDimsFromDb TOTAL elapsed = {ElapsedMs} ms (FileIO={FileIoMs} ms, DB={DbMs} ms, Mapping={MapMs} ms)",
                sw.ElapsedMilliseconds, preparedStopwatch.ElapsedMilliseconds, bulkSw.ElapsedMilliseconds, mapSw.ElapsedMilliseconds);

            return result;
        }

        /// <summary>
        /// Looks up the TypeDimCol name for one element folder, keyed by path ignoring case. Each
        /// version folder of an element is therefore cached separately. Only the first non-blank
        /// line of the file is parsed, and a JSON error there is not caught.
        /// </summary>
        private string? GetTypeDimColumnCached(string elementFolder)
        {
            if (_typeDimColumnCache.TryGetValue(elementFolder, out var cached))
            {
                return cached;
            }
            string? result = null;
            // OpenFields.ndjson holds JSON objects, one per line; the first one
            // may carry the TypeDimCol entry.
            var openFieldsPath = Path.Combine(elementFolder, "OpenFields.ndjson");
            if (File.Exists(openFieldsPath))
            {
                var firstObj = File.ReadLines(openFieldsPath)
                    .Where(l => !string.IsNullOrWhiteSpace(l))
                    .Select(l => Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string?>>(l))
                    .FirstOrDefault();
                if (firstObj != null && firstObj.TryGetValue("TypeDimCol", out var tdc)
                    && !string.IsNullOrWhiteSpace(tdc))
                {
                    result = tdc;
                }
            }
            // The result is cached even when the file is missing or has no usable entry, so such a
            // folder is checked only once.
            _typeDimColumnCache[elementFolder] = result;
            return result;
        }

        private static string GetElementFolder(string repositoryPath, string xmlDatabasePath,
            string elementId, string? versionSelected)
        {
            if (!string.IsNullOrWhiteSpace(versionSelected))
            {
                return Path.Combine(repositoryPath, xmlDatabasePath, elementId, versionSelected);
            }
            return Path.Combine(repositoryPath, xmlDatabasePath, elementId);
        }

        /// <summary>
        /// Returns one DimensionDetail per row with a non-blank DMID, with RowIdentifier and
        /// ColIdentifier left empty. A null or empty input returns an empty list without touching
        /// the database.
        /// </summary>
        public List<DimensionDetail> GetMasterDataForDimIds(List<string> dimIds, int providerId)
        {
            var sw = Stopwatch.StartNew();
            var masterList = new List<DimensionDetail>();

            if (dimIds == null || dimIds.Count == 0)
            {
                logger.Warning("No DIM IDs provided for GetMasterDataForDimIds. ProviderId: {ProviderId}", providerId);
                return masterList;
            }

            try
            {
                // Each id is quoted, and embedded single quotes are doubled. For example, ["DMI1",
                // "O'X"] becomes 'DMI1','O''X'. A null entry becomes ''.
                var idList = string.Join(",", dimIds.Select(d => $"'{d?.Replace("'", "''")}'"));

                string sql = $@"
                    SELECT 
                        e.DMID,
                        e.RBRCODE        AS RBRCODE,
                        e.ELEMENT_ID     AS ElementId,
                        r.RBR_TBL_NAME   AS RBRTableName,
                        ebr.EBR_TBL_NAME AS EBRTableName
                    FROM
                        EBR_MASTER_TABLE e
                    LEFT JOIN RBR_TBL_INFO r   ON e.RBR_TBL_ID_FK = r.RBR_TBL_ID
                    LEFT JOIN EBR_TBL_INFO ebr ON e.EBR_TBL_ID_FK = ebr.EBR_TBL_ID
                    WHERE
                        e.DMID IN ({idList})
                ";

                logger.Information("Executing master data query for {Count} DIM IDs and ProviderId {ProviderId}", dimIds.Count, providerId);
                logger.Debug("Query: {Query}", sql);

                // Only the first table of the returned DataSet is read.
                var table = new CommonClass.ClsSqlQuerys(this._config)
                    .FunPubStaReturnDataSet(providerId, sql).Tables[0];

                foreach (DataRow row in table.Rows)
                {
                    var dim = new DimensionDetail
                    {
                        DimId = row["DMID"]?.ToString()?.Trim() ?? string.Empty,
                        RBRCode = row["RBRCODE"]?.ToString()?.Trim() ?? string.Empty,
                        ElementId = row["ElementId"]?.ToString()?.Trim() ?? string.Empty,
                        RBRTableName = row["RBRTableName"]?.ToString()?.Trim() ?? string.Empty,
                        EBRTableName = row["EBRTableName"]?.ToString()?.Trim() ?? string.Empty,
                        RowIdentifier = string.Empty,
                        ColIdentifier = string.Empty
                    };

                    // Rows whose DMID trims to empty are left out of the result.
                    if (!string.IsNullOrEmpty(dim.DimId))
                    {
                        masterList.Add(dim);
                    }
                }

                logger.Information("Fetched {Count} master records successfully for ProviderId {ProviderId}", masterList.Count, providerId);
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so the caller receives whatever was added before
                // the failure, possibly nothing. An empty result cannot be told apart from one
                // where no DMIDs matched.
                logger.Error(ex, "Failed to fetch master data for ProviderId {ProviderId}. Error: {ErrorMessage}", providerId, ex.Message);
            }
            finally
            {
                sw.Stop();
                logger.Debug("[TIMER] GetMasterDataForDimIds elapsed = {ElapsedMs} ms. DimCount={Count}", sw.ElapsedMilliseconds, dimIds?.Count ?? 0);
            }

            return masterList;
        }
    }
}
