/*
 * Turns formula, regex and open-field validation results for one return into a standalone HTML
 * report file and returns that file's name. ConvertValidationsToHtml gathers every DimId the
 * results reference and fetches their master data in one database call. It then writes sections in
 * this order: regex, error formulas, warning formulas, open fields. WriteFormulaTableFromList
 * enriches each formula row by resolving every DimId to its table, sheet, row code, column and
 * description, using XML files under the configured RepositoryPath and XmlDataBasePath plus one
 * batched description query per table. Return codes below 2000 or above 5000 count as non-XBRL,
 * which selects NonXBRLReturns.xml instead of Returns.xml and, for some codes, a version folder
 * chosen by reporting date.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using CommonClass;
using Microsoft.Extensions.Configuration;
using NPOI.SS.Formula;
using Serilog;
using Validator.Data;
using WebiDEAL.Models;
using static SDMXReturnValidationService.ValidationReporter;

namespace SDMXReturnValidationService
{
    /// <summary>
    /// Instances share only the three readonly fields below. Every per-report cache is a local
    /// inside the writing methods, so nothing carries over from one report to the next.
    /// </summary>
    public class ValidationReporter
    {
        /// <summary>
        /// Folder that receives the generated HTML files; the constructor creates it.
        /// </summary>
        private readonly string _htmlFolder;
        /// <summary>
        /// Supplies RepositoryPath, XmlDataBasePath, DBConnProviderID and SpecialElements, and is
        /// passed on to the data classes this code creates.
        /// </summary>
        private readonly IConfiguration _config;
        private readonly ILogger logger;

        public ValidationReporter(string outFolder, IConfiguration configuration, ILogger logger)
        {
            _htmlFolder = outFolder;
            _config = configuration;
            this.logger = logger;
            // Created up front so the StreamWriter in ConvertValidationsToHtml can open a file
            // there; CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(_htmlFolder);
        }

        // ==========================================================
        // CONVERT VALIDATION RESULTS TO HTML
        // ==========================================================
        public string ConvertValidationsToHtml(
            int returnCode,
            DateTime Rdate,
            List<ValidationResult> formulaResults,
            List<RegexValidationResult> regexResults,
            List<RegexValidationResult> openFieldResults,
            int errorCountE = 0,
            int errorCountW = 0,
            bool isTypeDim = false)
        {
            // A null list counts as empty, because the null-conditional yields null and null > 0
            // is false.
            bool hasFormula = formulaResults?.Count > 0;
            bool hasRegex = regexResults?.Count > 0;
            bool hasOpenField = openFieldResults?.Count > 0;

            // When all three lists are null or empty, no file is created and callers get an empty
            // string, the same value returned on failure.
            if (!hasFormula && !hasRegex && !hasOpenField)
            {
                logger.Information($"[INFO] No formula or regex validation data found to generate HTML.");
                return string.Empty;
            }

            // Example: 1500 and 6001 are non-XBRL, while 3000 and 5000 are XBRL here. The flag
            // picks the XML catalogue used to look up the return name.
            bool isNonXbrl = returnCode < 2000 || returnCode > 5000;
            string returnName = GetReturnNameByReturnCode(returnCode.ToString(), isNonXbrl);

            // The timestamp has one-second resolution, so a second report for the same return
            // within the same second gets the same name and the StreamWriter overwrites the first.
            string fileName = $"SdmxFailedValidation_{returnName}_{DateTime.Now:yyMMddHHmmss}.html";
            // Only fileName goes back to the caller; the full path is only written to the console.
            string outFilePath = Path.Combine(_htmlFolder ?? "", fileName);

            // Table and detail-table styling. WriteFormulaTableFromList appends further
            // detail-table rules after each formula table, and those later rules win for equal
            // selectors.
            string css = @"<style type='text/css'>
                 table {border:1px solid #000; border-collapse:collapse; margin-bottom:20px; width:100%;}
                table thead th {background-color:#3466d7; padding: 5px 8px; color:#fff; border:1px solid #000;}
                table tbody td {background-color: #ffffff; padding: 5px 8px; border:1px solid #bc9c5c;}

                /* FIX: remove display:none */
                .detail-table { margin-left:20px; }

                .detail-table th {background-color:#375db3 !important;}
                h2 {margin-top:20px;}
            </style>";

            // Shows or hides the row whose id is 'detailRow_' plus the argument. An empty inline
            // display counts as hidden, so the first click opens the row.
            string javascript = @"<script>
                function toggleDetail(idx) {
                    var row = document.getElementById('detailRow_' + idx);
                    if (!row) return;

                    row.style.display = (row.style.display === '' || row.style.display === 'none')
                        ? 'table-row'
                        : 'none';
                }
                </script>";

            try
            {
                // Collect unique DimIds
                var uniqueDimIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // DimIds are collected from all three lists, trimmed and de-duplicated
                // case-insensitively, so the master data query runs once per report. Example:
                // formula CSVs 'D1, d1,D2' and a regex DimId 'D2' give the set {D1, D2}.
                if (hasFormula)
                    foreach (var f in formulaResults)
                        if (!string.IsNullOrWhiteSpace(f.VariableListCsv))
                            foreach (var d in f.VariableListCsv.Split(',', StringSplitOptions.RemoveEmptyEntries))
                                uniqueDimIds.Add(d.Trim());

                if (hasRegex)
                    foreach (var r in regexResults)
                        if (!string.IsNullOrWhiteSpace(r.DimId))
                            uniqueDimIds.Add(r.DimId.Trim());

                if (hasOpenField)
                    foreach (var r in openFieldResults)
                        if (!string.IsNullOrWhiteSpace(r.DimId))
                            uniqueDimIds.Add(r.DimId.Trim());


                // Load header mapping
                var headerMap = LoadHeaderMapping();
                // Missing keys fall back to the key itself, so the report still has headers when
                // IDealConfig.xml is absent.
                string header(string key) => headerMap.ContainsKey(key) ? headerMap[key] : key;

                // Stays empty when no DimId was found; every formula detail row then shows only
                // its DimId.
                List<DimensionDetail> masterDataCache = new();

                if (uniqueDimIds.Count > 0)
                {
                    // A missing DBConnProviderID means provider 0. A non-numeric value throws, and
                    // the outer catch turns that into an empty result.
                    int pid = int.Parse(_config["DBConnProviderID"] ?? "0");
                    Console.WriteLine($"[INFO] Fetching master data for {uniqueDimIds.Count} unique DimIds...");
                    masterDataCache = new DimProducerReturn(_config, logger).GetMasterDataForDimIds(uniqueDimIds.ToList(), pid);
                }

                // Opening the writer creates the file, or truncates it if it exists.
                using (var outfs = new StreamWriter(outFilePath))
                {
                    outfs.WriteLine("<html><head>");
                    outfs.WriteLine(css);
                    outfs.WriteLine(javascript);
                    outfs.WriteLine("</head><body>");

                    outfs.WriteLine($"<h2>Validation Report ({Rdate.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture)})</h2>");
                    outfs.WriteLine($"<p><b>Errors (E): {errorCountE}</b> &nbsp;&nbsp; <b>Warnings (W): {errorCountW}</b></p>");

                    // Sections are written in a fixed order: regex, formula errors, formula
                    // warnings, open fields.
                    if (hasRegex)
                    {
                        outfs.WriteLine($"<h2>{header("RegexHeader")}</h2>");
                        WriteRegexTableFromList(outfs, regexResults, header);
                    }

                    if (hasFormula)
                    {
                        // Only ErrorType E and W, in any case, are reported, so a formula result
                        // with any other or a null ErrorType appears in neither table. Each group
                        // gets its own table, and row indexes restart at 0 for each.
                        var errorFormulas = formulaResults.Where(f => f.ErrorType?.Equals("E", StringComparison.OrdinalIgnoreCase) == true).ToList();
                        if (errorFormulas.Any())
                        {
                            outfs.WriteLine($"<h2>{header("FormulaHeaderError")}</h2>");
                            WriteFormulaTableFromList(returnCode, outfs, errorFormulas, masterDataCache, headerMap, Rdate);
                        }

                        var warnFormulas = formulaResults.Where(f => f.ErrorType?.Equals("W", StringComparison.OrdinalIgnoreCase) == true).ToList();
                        if (warnFormulas.Any())
                        {
                            outfs.WriteLine($"<h2>{header("FormulaHeaderWarn")}</h2>");
                            WriteFormulaTableFromList(returnCode, outfs, warnFormulas, masterDataCache, headerMap, Rdate);
                        }
                    }

                    // Open-field results reuse the regex table layout and column headers.
                    if (hasOpenField)
                    {
                        outfs.WriteLine($"<h2>{header("OpenFieldHeader")}</h2>");
                        WriteRegexTableFromList(outfs, openFieldResults, header);
                    }
                    outfs.WriteLine("</body></html>");
                }

                Console.WriteLine($"[INFO] HTML report saved to: " + outFilePath);
                // The name is relative to the output folder.
                return fileName;
            }
            catch (Exception ex)
            {
                // Any failure, whether config parsing, the database or file writing, is reported
                // on the console and becomes an empty result instead of being rethrown.
                Console.WriteLine("[ERROR] Failed to generate HTML: " + ex.Message);
                return string.Empty;
            }
        }



        // ==========================================================
        // WRITE REGEX OR OPEN-FIELD RESULTS TABLE
        // ==========================================================
        private static void WriteRegexTableFromList(StreamWriter outfs, List<RegexValidationResult> results, Func<string, string> header)
        {
            // Shared by the regex and open-field sections. Columns come in this fixed order, and
            // every cell is HTML-encoded with null shown as empty.
            string[] columns = { "ErrorMessage", "DimId", "Value", "Field" };
            outfs.WriteLine("<table>");
            // Header captions come from the caller's lookup and are written without encoding.
            outfs.WriteLine("<thead><tr>" + string.Concat(columns.Select(c => "<th>" + header(c) + "</th>")) + "</tr></thead><tbody>");
            foreach (var r in results)
                outfs.WriteLine("<tr>" + string.Concat(new[] { r.ErrorMessage, r.DimId, r.Value, r.Field }.Select(v => "<td>" + WebUtility.HtmlEncode(v ?? "") + "</td>")) + "</tr>");
            outfs.WriteLine("</tbody></table>");
        }

        // ==========================================================
        // WRITE FORMULA RESULTS TABLE
        // ==========================================================
        private void WriteFormulaTableFromList(
            int returnCode,
            StreamWriter outfs,
            List<ValidationResult> formulaResults,
            List<DimensionDetail> masterDataCache,
            Dictionary<string, string> headerMap,
            DateTime Rdate)
        {
            // Same fallback as in ConvertValidationsToHtml: unknown keys are shown as they are.
            string header(string propName) => headerMap.ContainsKey(propName) ? headerMap[propName] : propName;

            // An empty list writes nothing, not even an empty table.
            if (formulaResults == null || formulaResults.Count == 0)
                return;          

            // Decided once per table; it controls both the extra SheetName column and whether
            // sheet names are looked up at all.
            bool isExcel = IsExcelReturnReturnId(returnCode.ToString());

            // SpecialElements is a pipe-separated list of ElementIds; 'A | B' gives [A, B]. DimIds
            // whose element is listed take their column from EBR_MAPPING.xml instead of from the
            // RBRCode suffix.
            string specialRaw = _config["SpecialElements"] ?? "";
            var SpecialElements = specialRaw
                .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();

            // Keeps each special element's mapping so its EBR_MAPPING.xml is read at most once per
            // table written.
            var elementMappings = new Dictionary<string, Dictionary<string, string>>();

            int pid = int.Parse(_config["DBConnProviderID"] ?? "0");
            string[] columns = { "ErrorMessage", "Formula", "ResolvedExpression" };

            // ---- BEGIN MAIN TABLE HEADER ----
            outfs.WriteLine("<table>");
            // Main table has three columns; the detail rows below span all three with colspan 3.
            outfs.WriteLine("<thead><tr>");
            foreach (var col in columns)
                outfs.WriteLine("<th>" + header(col) + "</th>");

            outfs.WriteLine("</tr></thead><tbody>");

            // --------------------------------------------------------
            // STEP 1: Resolve table + code + description for all rows
            // --------------------------------------------------------

            var resolvedRows = new Dictionary<
                int,
                List<(string DimId, string RBRTableName, string SheetName, string RowIdentifier, string ColumnIdentifier, string Code)>
            >();

            // Distinct RBR codes per table, gathered in step 1 so that step 2 can fetch all their
            // descriptions with one query per table.
            var tableToCodes = new Dictionary<string, List<string>>();
            // Code and description column names per table from TabelMapping.xml. They are looked
            // up once per table name (case-sensitive key) and reused both for the code display and
            // for step 2.
            var tableDescCache = new Dictionary<string, (string CodeCol, string DesCol)>();

            // Position in formulaResults, used as the key of resolvedRows. Step 3 recomputes the
            // same index, so both passes must walk the list in the same order. Formulas without a
            // CSV get no entry and later get no detail row.
            int rowIndex = 0;

            foreach (var f in formulaResults)
            {
                var csv = f.VariableListCsv ?? "";
                var perFormulaDims = new List<(string DimId, string RBRTableName, string SheetName, string RowIdentifier, string ColumnIdentifier, string Code)>();

                if (!string.IsNullOrWhiteSpace(csv))
                {
                    // Unlike the report-wide DimId set, duplicates within one CSV are kept, so a
                    // DimId listed twice appears twice in the detail table.
                    var dimIds = csv.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                    .Select(d => d.Trim())
                                    .ToList();

                    foreach (var dimId in dimIds)
                    {
                        // Start with blanks
                        string rbrTable = "";
                        string SheetName = "";
                        string rowId = "";
                        string colId = "";
                        string codeDisplay = "";
                        string rbrCode = "";

                        // Lookup master data
                        var meta = masterDataCache.FirstOrDefault(d =>
                            d.DimId.Equals(dimId, StringComparison.OrdinalIgnoreCase));

                        if (meta != null)
                        {
                            rbrTable = meta.RBRTableName ?? "";
                            //Table description fetching (once per TableName)
                            if (!string.IsNullOrWhiteSpace(rbrTable) && !tableDescCache.ContainsKey(rbrTable))
                            {
                                // Looked up even for non-Excel returns. An empty result is cached
                                // too, so a missing mapping is not tried again for the same table.
                                tableDescCache[rbrTable] = GetTableDescriptionFromAllReturns(returnCode.ToString(), rbrTable, Rdate);
                            }

                            // Excel-only behavior
                            if (isExcel && !string.IsNullOrWhiteSpace(rbrTable))
                            {
                                // Sheet names are looked up again for each DimId of an Excel
                                // return; several sheets are joined with a comma.
                                SheetName = string.Join(", ", GetExcelSheetNamesByDbTable(returnCode.ToString(), rbrTable, Rdate));
                            }

                            // Code Logic
                            if (!string.IsNullOrWhiteSpace(meta.RBRCode))
                            {
                                // The row code is the part before the first underscore; 'R10_C20'
                                // gives 'R10'. A code without an underscore is used whole.
                                rbrCode = meta.RBRCode.Contains('_')
                                    ? meta.RBRCode.Split('_')[0]
                                    : meta.RBRCode;

                                string codeColForThisTable = tableDescCache.TryGetValue(rbrTable, out var cachedDesc)
                                    && !string.IsNullOrWhiteSpace(cachedDesc.CodeCol)
                                        ? cachedDesc.CodeCol
                                        : "";

                                // Example: code column 'X' and code 'R10' display as 'X = R10';
                                // without a code column only 'R10' is shown.
                                codeDisplay = string.IsNullOrWhiteSpace(codeColForThisTable)
                                    ? rbrCode
                                    : $"{codeColForThisTable} = {rbrCode}";

                                if (!string.IsNullOrWhiteSpace(rbrCode))
                                {
                                    if (!tableToCodes.ContainsKey(rbrTable))
                                        tableToCodes[rbrTable] = new List<string>();

                                    // Codes are kept unique per table, compared case-sensitively,
                                    // so the step 2 query stays small.
                                    if (!tableToCodes[rbrTable].Contains(rbrCode))
                                        tableToCodes[rbrTable].Add(rbrCode);
                                }
                            }

                            // ===========================
                            // SPECIAL DECODING
                            // ===========================
                            bool isSpecial =
                                SpecialElements.Contains(meta.ElementId, StringComparer.OrdinalIgnoreCase);

                            if (isSpecial)
                            {
                                if (!elementMappings.TryGetValue(meta.ElementId, out var mappingDict))
                                {
                                    mappingDict = LoadSpecialRbrMappings(meta.ElementId);
                                    elementMappings[meta.ElementId] = mappingDict;
                                }

                                colId = mappingDict.TryGetValue(meta.RBRCode, out var mappedColumn)
                                    ? mappedColumn
                                    : "Not Found";
                            }
                            else
                            {
                                // Splitting into at most two parts keeps everything after the
                                // first underscore as the column: 'R10_C20_X' gives 'C20_X', and
                                // no underscore gives an empty column.
                                var parts = (meta.RBRCode ?? "").Split('_', 2,
                                    StringSplitOptions.RemoveEmptyEntries);
                                colId = parts.ElementAtOrDefault(1) ?? "";
                            }

                            // The row identifier is the same text as the code display, including
                            // any column-name prefix.
                            rowId = codeDisplay;
                        }

                        // Every DimId yields a tuple, blank when unresolved, so the detail table
                        // lists all of the formula's variables.
                        perFormulaDims.Add((dimId, rbrTable, SheetName, rowId, colId, rbrCode));
                    }

                    resolvedRows[rowIndex] = perFormulaDims;
                }

                rowIndex++;
            }

            // --------------------------------------------------------
            // STEP 2: Fetch descriptions for all tables
            // --------------------------------------------------------

            var tableDescDict =
                new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

            // One description query per table, carrying all its distinct codes. The outer
            // dictionary ignores case on table name, and a null result becomes an empty map, so
            // later lookups simply find nothing.
            foreach (var kv in tableToCodes)
            {
                string tableName = kv.Key;
                var codes = kv.Value;

                // Empty column names are passed through when TabelMapping.xml had no usable row
                // for the table.
                string codeCol = tableDescCache.TryGetValue(tableName, out var tuple) && !string.IsNullOrWhiteSpace(tuple.CodeCol) ? tuple.CodeCol : "";
                string desCol = tableDescCache.TryGetValue(tableName, out tuple) && !string.IsNullOrWhiteSpace(tuple.DesCol) ? tuple.DesCol : "";

               var descDict = new Validator.Data.DimProducer(_config, logger).GetDescriptionsForCodes(pid, tableName, codeCol, desCol, codes);
                tableDescDict[tableName] = descDict ?? new Dictionary<string, string>();
            }

            // --------------------------------------------------------
            // STEP 3: Output the rows with expandable detail tables
            // --------------------------------------------------------

            rowIndex = 0;

            foreach (var r in formulaResults)
            {
                string resolvedExpr = WebUtility.HtmlEncode(r.ResolvedExpression ?? "");
                string message = WebUtility.HtmlEncode(r.ErrorMessage ?? "");
                string formula = WebUtility.HtmlEncode(r.Formula ?? "");
                string csv = r.VariableListCsv ?? "";

                // ErrorType is part of the id because the error and warning tables both restart
                // rowIndex at 0. This keeps detailRow_E_0 and detailRow_W_0 distinct, and
                // toggleDetail('E_0') rebuilds the first of them.
                string detailDivId = $"detail_{r.ErrorType}_{rowIndex}";
                string detailRowId = $"detailRow_{r.ErrorType}_{rowIndex}";

                outfs.Write("<tr>");
                outfs.Write("<td>" + message + "</td>");

                // Only formulas with variables get a clickable formula and a hidden detail row;
                // all others get plain cells.
                if (!string.IsNullOrWhiteSpace(csv))
                {
                    // ErrorType is embedded in the handler without encoding; here it is E or W in
                    // some case because of the caller's filter.
                    outfs.Write($"<td><a href='javascript:void(0)' onclick='toggleDetail(\"{r.ErrorType}_{rowIndex}\")'>{formula}</a></td>");
                    outfs.WriteLine("<td>" + resolvedExpr + "</td></tr>");

                    // Starts hidden, and its colspan of 3 covers the three main columns.
                    outfs.WriteLine("<tr id='" + detailRowId + "' style='display:none;'>");
                    outfs.WriteLine("<td colspan='3'>");
                    outfs.WriteLine("<div id='" + detailDivId + "' class='detail-container'>");
                    outfs.WriteLine("<table class='detail-table'>");
                    outfs.WriteLine("<thead><tr>");
                    outfs.WriteLine("<th>" + header("DimId") + "</th>");
                    outfs.WriteLine("<th>" + header("RBRTableName") + "</th>");

                    // Excel returns get an extra SheetName column, and the data rows below add a
                    // matching cell under the same flag.
                    if (isExcel) { outfs.WriteLine("<th>" + (headerMap.ContainsKey("SheetName") ? headerMap["SheetName"] : "SheetName") + "</th>"); }

                    outfs.WriteLine("<th>" + header("RowIdentifier") + "</th>");
                    outfs.WriteLine("<th>" + header("ColIdentifier") + "</th>");
                    outfs.WriteLine("<th>" + (headerMap.ContainsKey("Description") ? headerMap["Description"] : "Description") + "</th>");
                    outfs.WriteLine("</tr></thead><tbody>");

                    // Falls back to an empty list, which gives a detail table with headers only.
                    var resolvedRow = resolvedRows.ContainsKey(rowIndex)
                        ? resolvedRows[rowIndex]
                        : new List<(string DimId, string RBRTableName, string SheetName, string RowIdentifier, string ColumnIdentifier, string Code)>();

                    foreach (var d in resolvedRow)
                    {
                        // The description is found through the row's table and its code prefix. A
                        // missing table, code or description leaves the cell empty.
                        string desc =
                            !string.IsNullOrWhiteSpace(d.Code)
                            && tableDescDict.TryGetValue(d.RBRTableName, out var innerDict)
                            && innerDict.TryGetValue(d.Code, out var foundDesc)
                                ? foundDesc
                                : "";

                        string dimIdHtml = WebUtility.HtmlEncode(d.DimId ?? "");
                        string tableHtml = WebUtility.HtmlEncode(d.RBRTableName ?? "");
                        string sheetHtml = WebUtility.HtmlEncode(d.SheetName ?? "");
                        string rowIdHtml = WebUtility.HtmlEncode(d.RowIdentifier ?? "");
                        string colIdHtml = WebUtility.HtmlEncode(d.ColumnIdentifier ?? "");
                        string descHtml = WebUtility.HtmlEncode(desc ?? "");

                        // Cell order must match the header row written above, with SheetName only
                        // for Excel returns.
                        if (isExcel)
                            outfs.WriteLine($"<tr><td>{dimIdHtml}</td><td>{tableHtml}</td><td>{sheetHtml}</td><td>{rowIdHtml}</td><td>{colIdHtml}</td><td>{descHtml}</td></tr>");
                        else
                            outfs.WriteLine($"<tr><td>{dimIdHtml}</td><td>{tableHtml}</td><td>{rowIdHtml}</td><td>{colIdHtml}</td><td>{descHtml}</td></tr>");
                    }

                    outfs.WriteLine("</tbody></table>");
                    outfs.WriteLine("</div>");
                    outfs.WriteLine("</td></tr>");
                }
                else
                {
                    outfs.Write("<td>" + formula + "</td>");
                    outfs.WriteLine("<td>" + resolvedExpr + "</td></tr>");
                }

                rowIndex++;
            }

            // Closes the main table before the trailing script and style.
            outfs.WriteLine("</tbody></table>");

            // CSS + JS appended after table
            outfs.WriteLine(@"
<script>
function toggleDetail(idx) {
    const row = document.getElementById('detailRow_' + idx);
    if (!row) return;

    if (row.style.display === '') {
        row.style.display = 'none';
    }

    row.style.display = 
        (row.style.display === 'none') ? 'table-row' : 'none';
}
</script>

<style>
.detail-table { 
    border-collapse: collapse; 
    width: 100%; 
    margin-top: 5px; 
}
.detail-table th { 
    background:#5880dd  !important; 
    color: #fff; 
    padding: 8px; 
}
.detail-table th, 
.detail-table td { 
    border: 1px solid #ccc; 
    padding: 6px; 
    text-align: left; 
}
a { 
    color: blue; 
    cursor: pointer; 
    text-decoration: underline; 
}
</style>");
        }




        // Load header mapping from IDealConfig.xml
        public Dictionary<string, string> LoadHeaderMapping()
        {
            // Keys ignore case, so 'regexheader' and 'RegexHeader' resolve to the same caption.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // The two values are concatenated without a separator, unlike the other lookups
                // that use Path.Combine, so the configured values must carry any separator between
                // them.
                string returnXmlPath = _config["RepositoryPath"] + _config["XmlDataBasePath"];
                string idealConfigPath = Path.Combine(returnXmlPath, "IDealConfig.xml");

                if (!File.Exists(idealConfigPath))
                {
                    logger.Warning("IDealConfig.xml not found at {Path}", idealConfigPath);
                    return map;
                }

                XDocument doc = ClsParallelFileOperations.GetXDocument(idealConfigPath);
                // Only the first Row named HTMLHeaderConfig is used.
                var row = doc.Descendants("Row")
                             .FirstOrDefault(r => (string?)r.Attribute("Name") == "HTMLHeaderConfig");

                if (row != null)
                {
                    // Every attribute other than Id and Name becomes a key; RegexHeader='Format
                    // errors' maps RegexHeader to that caption. Attribute names that differ only
                    // in case overwrite each other.
                    foreach (var attr in row.Attributes())
                    {
                        if (!string.Equals(attr.Name.LocalName, "Id", StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(attr.Name.LocalName, "Name", StringComparison.OrdinalIgnoreCase))
                            map[attr.Name.LocalName] = attr.Value;
                    }
                    logger.Information(" Loaded {Count} header mappings from IDealConfig.xml", map.Count);
                }
                else
                {
                    logger.Warning(" No <Row Name='HTMLHeaderConfig'> found in IDealConfig.xml");
                }
            }
            catch (Exception ex)
            {
                // A read or parse failure keeps whatever was loaded so far; callers then fall back
                // to the keys.
                logger.Error(ex, "Error reading IDealConfig.xml for HTML header configuration");
            }

            return map;
        }

        /// <summary>
        /// Reads the IsExcel attribute of the Return element whose Id equals the code exactly. A
        /// missing row or attribute means false, and a value other than true or false makes
        /// Convert.ToBoolean throw.
        /// </summary>
        public bool GetIsExcelByReturnCode(string returnCode, bool isNonXbrl = false)
        {
            var fileName = isNonXbrl ? "NonXBRLReturns.xml" : "Returns.xml";
            var path = Path.Combine(_config["RepositoryPath"], _config["XmlDataBasePath"], fileName);

            var doc = ClsParallelFileOperations.GetXDocument(path);
            var row = doc.Descendants("Return").FirstOrDefault(
                x => x.Attribute("Id")?.Value == returnCode
            );

            return Convert.ToBoolean(row?.Attribute("IsExcel")?.Value ?? "false");
        }


        /// <summary>
        /// Falls back to the code itself when no name is found. Otherwise characters invalid in
        /// file names become '_', so 'A/B' becomes 'A_B', letting the result go into the report
        /// file name.
        /// </summary>
        public string GetReturnNameByReturnCode(string returnCode, bool isNonXbrl = false)
        {

            var fileName = isNonXbrl ? "NonXBRLReturns.xml" : "Returns.xml";
            var path = Path.Combine(_config["RepositoryPath"], _config["XmlDataBasePath"], fileName);

            var doc = ClsParallelFileOperations.GetXDocument(path);
            var row = doc.Descendants("Return").FirstOrDefault(
                x => x.Attribute("Id")?.Value == returnCode
            );

            string returnName = row?.Attribute("Name")?.Value;

            if (string.IsNullOrWhiteSpace(returnName))
                return returnCode;

            // sanitize folder name
            foreach (char c in Path.GetInvalidFileNameChars())
                returnName = returnName.Replace(c, '_');

            return returnName;
        }

        /// <summary>
        /// Collects sheet names referenced in the SelectQuery texts for one database table of an
        /// Excel-based return. The list is empty when the return is not Excel-based, the query file
        /// is missing or no Row names the table.
        /// </summary>
        public List<string> GetExcelSheetNamesByDbTable(string returnCode, string dbTableName, DateTime rdate)
        {
            var sheets = new List<string>();

            // Throws on a non-numeric code.
            int tempReturdnCode = int.Parse(returnCode);
            var isNonXbrl = tempReturdnCode < 2000 || tempReturdnCode > 5000;

            // Return-type based for XBRL & non-XBRL
            bool isExcelReturn = GetIsExcelByReturnCode(returnCode, isNonXbrl);

            if (!isExcelReturn)
                return sheets; // not Excel-based, nothing to do

            //XBRL
            var effectivePath = returnCode;

            //non-XBRL: pick correct version based on reporting date (same approach as used elsewhere)
            if (isNonXbrl && tempReturdnCode >= 5000 && tempReturdnCode < 7000)
            {
                // Since isNonXbrl already requires a code above 5000, versioning applies to
                // 5001-6999. Other non-XBRL codes, and any code with no version found, use the
                // base folder.
                var version = new WebiDEAL.Models.ClsNonXBRLReturn(_config).SelectVersionFromReportingDate(tempReturdnCode, rdate);
                if (!string.IsNullOrWhiteSpace(version))
                    effectivePath = Path.Combine(returnCode, version);
            }

            var xmlPath = Path.Combine(_config["RepositoryPath"], _config["XmlDataBasePath"], effectivePath, "XML_Query_Excel_DuckDB.xml");

            if (!File.Exists(xmlPath))
                return sheets;

            var doc = ClsParallelFileOperations.GetXDocument(xmlPath);

            // Only the first Row whose dbTableName matches exactly, including case, is used.
            var rowElem = doc.Descendants("Row")
                .FirstOrDefault(x => (string?)x.Attribute("dbTableName") == dbTableName);

            if (rowElem == null)
                return sheets;

            var queries = rowElem.Descendants("SelectQuery")
                .Select(x => x.Value);

            foreach (var q in queries)
            {
                // Captures the quoted text after sheet =, ignoring case and spaces around '=';
                // "sheet = 'Summary'" yields Summary.
                var matches = System.Text.RegularExpressions.Regex.Matches(
                    q,
                    @"sheet\s*=\s*'([^']+)'",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase
                );

                foreach (System.Text.RegularExpressions.Match m in matches)
                {
                    var sheetName = m.Groups[1].Value;
                    // Keeps first-seen order and drops duplicates that differ only in case.
                    if (!sheets.Contains(sheetName, StringComparer.OrdinalIgnoreCase))
                        sheets.Add(sheetName);
                }
            }

            return sheets;
        }


        /// <summary>
        /// Same answer as GetIsExcelByReturnCode, with the XBRL range derived from the code; throws
        /// on a non-numeric code.
        /// </summary>
        public bool IsExcelReturnReturnId(string returnCode)
        {
            int tempReturdnCode = int.Parse(returnCode);
            var isNonXbrl = tempReturdnCode < 2000 || tempReturdnCode > 5000;

            bool isExcelReturn = GetIsExcelByReturnCode(returnCode, isNonXbrl);

             if (isExcelReturn)
                return true;
             else
                return false;
        }



        /// <summary>
        /// Builds a case-insensitive map from RBR_Code to COLUMN_NAME, skipping rows that lack
        /// either attribute. A missing file gives an empty map. Codes repeated in any case make
        /// ToDictionary throw, which is logged and also leaves the map empty.
        /// </summary>
        private Dictionary<string, string> LoadSpecialRbrMappings(string elementId)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // The element's folder sits directly under the XML database root.
                string basePath = Path.Combine(_config["RepositoryPath"], _config["XmlDataBasePath"], elementId);
                string ebrMappingPath = Path.Combine(basePath, "EBR_MAPPING.xml");

                if (!File.Exists(ebrMappingPath))
                {
                    logger.Information(
                        "EBR_MAPPING.xml not found for ElementId={ElementId} at {FilePath}",
                        elementId, ebrMappingPath
                    );
                    return dict;
                }

                logger.Debug(
                    "Loading EBR_MAPPING.xml for ElementId={ElementId} from {FilePath}",
                    elementId, ebrMappingPath
                );

                var doc = ClsParallelFileOperations.GetXDocument(ebrMappingPath);

                dict = doc.Descendants("Row")
                    .Where(r => r.Attribute("RBR_Code") != null && r.Attribute("COLUMN_NAME") != null)
                    .ToDictionary(
                        r => r.Attribute("RBR_Code").Value,
                        r => r.Attribute("COLUMN_NAME").Value,
                        StringComparer.OrdinalIgnoreCase
                    );

                logger.Information(
                    "Loaded {Count} RBR mappings for ElementId={ElementId}",
                    dict.Count, elementId
                );
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to load EBR_MAPPING.xml for ElementId={ElementId}", elementId);
            }

            return dict;
        }




        /// <summary>
        /// Finds the code and description column names for a table in TabelMapping.xml inside the
        /// return's folder. It returns two empty strings when the folder, file, row or both
        /// attributes are missing, and on a read error.
        /// </summary>
        public (string CodeCol, string DesCol) GetTableDescriptionFromAllReturns(string returnCode, string rbrTableName, DateTime rdate)
        {
            // Determine effective return path first
            string effectivePath = returnCode;

            // If this is a non-XBRL return, apply version-based routing
            if (int.TryParse(returnCode, out int rc))
            {
                // Codes 2000-4999 keep the raw folder. Codes 5000-6999 use a version subfolder
                // picked from the reporting date, so 5001 with version V4 gives 5001/V4. Any other
                // or non-numeric code keeps the raw folder.
                if (rc >= 2000 && rc < 5000)
                {
                    // XBRL: keep raw return code
                    logger.Debug("Using XBRL return code {ReturnCode} for table {Table}.", rc, rbrTableName);
                }
                else if (rc >= 5000 && rc < 7000)
                {
                    // Non-XBRL, e.g. 5001 etc.
                    logger.Debug("Loading version for non-XBRL return {ReturnCode}, table {Table}", rc, rbrTableName);

                    string version = new WebiDEAL.Models.ClsNonXBRLReturn(_config).SelectVersionFromReportingDate(rc, rdate);

                    if (!string.IsNullOrWhiteSpace(version))
                    {
                        // e.g. 5001/V4
                        effectivePath = Path.Combine(returnCode, version);
                        logger.Debug("Resolved version {Version} for return {ReturnCode} -> {EffectivePath}", version, returnCode, effectivePath);
                    }
                    else
                    {
                        logger.Warning("No version found for non-XBRL return {ReturnCode}, using base code", rc);
                    }
                }
            }

            // Build final path: repo\XMLDATABASE\(returnCode or returnCode\version)
            string basePath = Path.Combine(_config["RepositoryPath"], _config["XmlDataBasePath"], effectivePath);

            logger.Debug("Checking path: {BasePath} for table {Table}", basePath, rbrTableName);

            if (!Directory.Exists(basePath))
            {
                logger.Debug("Path does not exist: {BasePath}", basePath);
                return (string.Empty, string.Empty);
            }

            // Load single mapping file
            string mappingFile = Path.Combine(basePath, "TabelMapping.xml");

            if (!File.Exists(mappingFile))
            {
                logger.Debug("TabelMapping.xml not found: {MappingFile}", mappingFile);
                return (string.Empty, string.Empty);
            }

            try
            {
                logger.Debug("Loading TabelMapping.xml from {MappingFile}", mappingFile);

                // Loaded directly with XDocument.Load, not through the shared helper the other
                // lookups use.
                XDocument mappingDoc = XDocument.Load(mappingFile);

                // TableName is matched exactly, including case, and only the first matching Row
                // counts.
                XElement? row = mappingDoc.Descendants("Row")
                                          .FirstOrDefault(r => r.Attribute("TableName")?.Value == rbrTableName);

                if (row != null)
                {
                    string? codeColName = row.Attribute("CodeColName")?.Value;
                    string? desColName = row.Attribute("DesColName")?.Value;


                    logger.Information("Found table {Table} in {File}: CodeCol={CodeCol}, DesCol={DesCol}", rbrTableName, mappingFile, codeColName, desColName);

                    // One non-empty attribute is enough; the other comes back as an empty string.
                    if (!string.IsNullOrWhiteSpace(codeColName) || !string.IsNullOrWhiteSpace(desColName))
                    {
                        return (codeColName ?? string.Empty, desColName ?? string.Empty);
                    }
                    else
                    {
                        logger.Warning("Row for table {Table} has empty CodeColName/DesColName", rbrTableName);
                    }
                }
                else
                {
                    logger.Debug("No Row found for table {Table} in {File}", rbrTableName, mappingFile);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error processing {MappingFile} for table {Table}", mappingFile, rbrTableName);
            }

            logger.Warning("No mapping found for table {Table} for return {ReturnCode}", rbrTableName, returnCode);
            return (string.Empty, string.Empty);
        }


        /// <summary>
        /// Lists the distinct ids of returns that contain an element whose Id, as text, equals
        /// elementId exactly.
        /// </summary>
        public List<string> GetReturnCodesByElementId(string elementId)
        {
            var genModel = new WebiDEAL.Models.ClsSdmxGenModel(_config);
            var returns = genModel.GetReturns();

            return returns
                .Where(r => r.Elements.Any(e => e.Id.ToString() == elementId))
                .Select(r => r.Id.ToString())
                .Distinct()
                .ToList();
        }

    }
}
