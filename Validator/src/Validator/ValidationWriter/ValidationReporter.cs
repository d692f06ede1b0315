/*
 * Builds an HTML validation report for one element from up to three result lists: formula checks,
 * regex checks and open-field checks. ConvertValidationsToHtml gathers every DimId across the
 * three lists and fetches their master data once. It also reads a provider id from the element's
 * query XML and header labels from a config XML. It then writes the regex section, the formula
 * errors, the formula warnings and the open-field section, in that order, into one file. Each
 * section writer resolves every result to a master-data row and derives table, sheet, row and
 * column labels from its RBR code, collecting the codes per table so descriptions come from one
 * GetDescriptionsForCodes call per table. The helper methods locate files under the configured
 * RepositoryPath and XmlDataBasePath, decide whether an element's returns are Excel-based, and
 * search those returns for sheet names and table column mappings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using CommonClass;
using Microsoft.Extensions.Configuration;
using Serilog;
using Validator.Data;
using WebiDEAL.Models;

namespace Validator.ValidationWriter
{
    /// <summary>
    /// Keeps only the output folder, configuration and logger between calls. Lookups such as sheet
    /// names, table mappings and special mappings are cached inside a single section writer call at
    /// most, so each report re-reads its files.
    /// </summary>
    public class ValidationReporter
    {
        /// <summary>
        /// Folder that receives the report files. The constructor creates it so the StreamWriter in
        /// ConvertValidationsToHtml can open a new file there.
        /// </summary>
        private readonly string _htmlFolder;
        /// <summary>
        /// Source of the RepositoryPath, XmlDataBasePath and SpecialElements settings. These are
        /// read on each use rather than once here.
        /// </summary>
        private readonly IConfiguration _config;
        private readonly ILogger logger;

        /// <summary>
        /// Directory.CreateDirectory also creates missing parent folders and does nothing when the
        /// folder already exists, so building several reporters on one folder is harmless.
        /// </summary>
        public ValidationReporter(string outFolder, IConfiguration configuration, ILogger logger)
        {
            _htmlFolder = outFolder;
            _config = configuration;
            this.logger = logger;
            Directory.CreateDirectory(_htmlFolder);
        }

        /// <summary>
        /// Returns only the generated file name, without the folder, or an empty string when there
        /// is nothing to report or generation fails. The E and W counts are printed as passed in
        /// and are not recomputed from the lists.
        /// </summary>
        public string ConvertValidationsToHtml(
            string elementId, string elementName, DateTime reportDate,
            List<ValidationResult>? formulaResults,
            List<RegexValidationResult>? regexResults,
            List<RegexValidationResult>? openFieldResults,
            int errorCountE = 0, int errorCountW = 0,
            bool isTypeDim = false, string versionSelected = null)
        {
            // A null list and an empty list count the same. The three flags below also decide
            // which sections are written.
            bool hasFormula = formulaResults != null && formulaResults.Count > 0;
            bool hasRegex = regexResults != null && regexResults.Count > 0;
            bool hasOpenField = openFieldResults != null && openFieldResults.Count > 0;
            // With no results at all, no file is created and callers receive an empty string
            // rather than a name.
            if (!hasFormula && !hasRegex && !hasOpenField)
            {
                logger.Information("[INFO] No formula or regex validation data found to generate HTML.");
                return string.Empty;
            }
            // The timestamp has one-second resolution. Two reports generated within the same
            // second get the same name, and the later StreamWriter replaces the earlier file.
            string htmlFileName = $"SdmxFailedValidation_{DateTime.Now:yyMMddHHmmss}.html";
            string htmlFilePath = Path.Combine(_htmlFolder ?? string.Empty, htmlFileName);
            // Base table styling for the page head. The formula section later appends its own
            // detail-table rules, which follow these in the document and use !important for the
            // header colour.
            string styleBlock = @"<style type='text/css'>
        table {border:1px solid #000; border-collapse:collapse; margin-bottom:20px; width:100%;}
        table thead th {background-color: #3467db; padding: 5px 8px; color:#fff; border:1px solid #000;}
        table tbody td {background-color: #ffffff; padding: 5px 8px; border:1px solid #bc9c5c;}
        .detail-table { margin-left:20px;}
        .detail-table th {background-color:#375db3;}
        h2 {margin-top:20px;}
        </style>";
            // Head-level expand and collapse script. The formula table appends another function of
            // the same name after its rows, and that later declaration is the one bound when links
            // are clicked.
            string scriptBlock = @"<script>
        function toggleDetail(id) {
            var tbl = document.getElementById(id);
            tbl.style.display = tbl.style.display === 'none' ? 'table' : 'none';
        }
        </script>";
            // Everything from reading element XML to writing the file sits in this try. Any
            // exception, including a bad ProviderId or a failing master-data query, ends in the
            // catch below with an empty return value.
            try
            {
                // Load first ProviderId from XML_Query_EBR.xml
                string xmlPath = Path.Combine(GetElementFolder(_config["RepositoryPath"] ?? string.Empty, _config["XmlDataBasePath"] ?? string.Empty, elementId, versionSelected), "XML_Query_EBR.xml");
                // The query XML sits in the element folder, or in its version subfolder when
                // versionSelected is set. Only the first Row element is read, and its ProviderId
                // feeds every description query in the section writers.
                XDocument bd = CommonClass.ClsParallelFileOperations.GetXDocument(xmlPath);
                XElement? firstRow = bd.Descendants("Row").FirstOrDefault();
                int providerId = 0;
                if (firstRow != null)
                {
                    // A missing ProviderId attribute gives 0. A non-numeric value makes int.Parse
                    // throw, which skips the whole report through the outer catch.
                    providerId = int.Parse(firstRow.Attribute("ProviderId")?.Value ?? "0");
                    logger.Debug("ProviderId {ProviderId} loaded for element {ElementCode}", providerId, elementId);
                }
                else
                {
                    logger.Warning("No <Row> element found in XML_Query_EBR.xml for element {ElementCode}", elementId);
                }
                // Collect all DimIds from all result groups
                HashSet<string> allDimIds = new(StringComparer.OrdinalIgnoreCase);
                // Formula results list their variables as comma-separated text. For example, " D1,
                // D2,,d1" adds D1 and D2 only, because empty pieces are dropped, pieces are
                // trimmed and the set ignores case.
                if (hasFormula)
                {
                    foreach (var res in formulaResults!)
                    {
                        if (!string.IsNullOrWhiteSpace(res.VariableListCsv))
                        {
                            foreach (var id in res.VariableListCsv.Split(',', StringSplitOptions.RemoveEmptyEntries))
                                allDimIds.Add(id.Trim());
                        }
                    }
                }
                // Regex and open-field results carry a single DimId each. Blank ones are skipped,
                // so those rows later resolve to no master data.
                if (hasRegex)
                {
                    foreach (var res in regexResults!)
                    {
                        if (!string.IsNullOrWhiteSpace(res.DimId))
                            allDimIds.Add(res.DimId.Trim());
                    }
                }
                if (hasOpenField)
                {
                    foreach (var res in openFieldResults!)
                    {
                        if (!string.IsNullOrWhiteSpace(res.DimId))
                            allDimIds.Add(res.DimId.Trim());
                    }
                }
                // Load header mapping once
                var headerMap = LoadHeaderMapping();
                // Falls back to the key itself, so a missing IDealConfig entry shows the raw key,
                // such as RegexHeader, as the section title.
                string header(string key)
                {
                    return headerMap.ContainsKey(key) ? headerMap[key] : key;
                }
                // Fetch master data for all unique DimIds
                List<DimensionDetail> masterDataCache = new();
                // With no DimIds the master-data query is skipped. The cache stays empty, every
                // ResolveMasterData call returns null, and all table, row, column and description
                // cells come out empty.
                if (allDimIds.Count > 0)
                {
                    var producer = new DimProducer(_config, logger);
                    // This single list is shared by all three section writers and is their only
                    // source for turning a DimId into table and RBR code data.
                    masterDataCache = producer.GetMasterDataForDimIds(allDimIds.ToList(), elementId, versionSelected);
                }
                // The using block flushes and closes the file on every exit, including when a
                // section writer throws.
                using (var outfs = new StreamWriter(htmlFilePath))
                {
                    outfs.WriteLine("<html><head>");
                    outfs.WriteLine(styleBlock);
                    outfs.WriteLine(scriptBlock);
                    outfs.WriteLine("</head><body>");
                    // The date uses the invariant culture, so month abbreviations stay the same on
                    // any machine. The element name is HTML-encoded, and the counts are integers
                    // written as they are.
                    outfs.WriteLine($"<h2>Validation Report ({Enc(elementName)} - {reportDate.ToString("dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture)})</h2>");
                    outfs.WriteLine($"<p><b>Errors (E): {errorCountE}</b> &nbsp;&nbsp; <b>Warnings (W): {errorCountW}</b></p>");
                    // Regex results block - always shown first
                    if (hasRegex)
                    {
                        outfs.WriteLine("<h2>" + header("RegexHeader") + "</h2>");
                        WriteRegexTable(reportDate, outfs, regexResults!, headerMap, masterDataCache, isTypeDim, elementId, providerId, versionSelected);
                    }
                    // Formula results blocks - errors first, then warnings
                    if (hasFormula)
                    {
                        // ErrorType is matched case-insensitively. A formula result whose
                        // ErrorType is null or anything other than E or W appears in neither
                        // formula section.
                        var errors = formulaResults!.Where(f => f.ErrorType?.Equals("E", StringComparison.OrdinalIgnoreCase) == true).ToList();
                        if (errors.Any())
                        {
                            outfs.WriteLine("<h2>" + header("FormulaHeaderError") + "</h2>");
                            // Errors and warnings go through separate calls, so each call numbers
                            // its rows from zero. The detail ids stay distinct only because they
                            // include the ErrorType.
                            WriteFormulaTableFromList(reportDate, outfs, errors, masterDataCache, isTypeDim, elementId, headerMap, providerId, versionSelected);
                        }
                        var warnings = formulaResults!.Where(f => f.ErrorType?.Equals("W", StringComparison.OrdinalIgnoreCase) == true).ToList();
                        if (warnings.Any())
                        {
                            outfs.WriteLine("<h2>" + header("FormulaHeaderWarn") + "</h2>");
                            WriteFormulaTableFromList(reportDate, outfs, warnings, masterDataCache, isTypeDim, elementId, headerMap, providerId, versionSelected);
                        }
                    }
                    // Open-field results block - shown third
                    if (openFieldResults != null && openFieldResults.Count > 0)
                    {
                        outfs.WriteLine("<h2>" + header("OpenFieldHeader") + "</h2>");
                        WriteOpenFieldTable(reportDate, outfs, openFieldResults, headerMap, masterDataCache, isTypeDim, elementId, providerId, versionSelected);
                    }
                    outfs.WriteLine("</body></html>");
                }
                // The full path is only logged. Callers receive just the file name.
                logger.Information("HTML report saved to: {HtmlPath}", htmlFilePath);
                return htmlFileName;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged here, at Information level, and the caller
                // sees an empty string exactly as in the no-data case.
                logger.Information("[ERROR] Failed to generate HTML: {Message}", ex.Message);
                return string.Empty;
            }
        }
        /// <summary>
        /// Works in three passes over the same list: it resolves every variable of every result and
        /// gathers RBR codes per table, then loads descriptions per table in bulk, then writes each
        /// result as a main row, with a hidden detail table listing its resolved variables.
        /// </summary>
        private void WriteFormulaTableFromList(
     DateTime reportDate,
     StreamWriter outfs,
     List<ValidationResult>? formulaResults,
     List<DimensionDetail> masterDataCache,
     bool isTypeDim,
     string elementId,
     Dictionary<string, string> headerMap,
     int providerId,
     string versionSelected = null)
        {
            // Writes nothing, not even an empty table, when there are no results.
            if (formulaResults == null || formulaResults.Count == 0)
                return;

            string header(string propName)
            {
                return headerMap.ContainsKey(propName) ? headerMap[propName] : propName;
            }

            // Case-insensitive per-call cache, because GetExcelSheetNamesByDbTable re-reads the
            // return XML files for every table it is asked about.
            var sheetCache = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            List<string> GetSheetsCached(string rbrTable)
            {
                if (!sheetCache.TryGetValue(rbrTable, out var sheets))
                    sheetCache[rbrTable] = sheets = GetExcelSheetNamesByDbTable(elementId, rbrTable, reportDate);

                return sheets;
            }

            // Decided once for the element. When true, a Sheet column is added to every detail
            // table.
            bool isExcel = IsExcelReturnByElementId(elementId);
            string[] displayProps = ["ErrorMessage", "Formula", "ResolvedExpression"];
            outfs.WriteLine("<table>");
            outfs.WriteLine("<thead><tr>");
            foreach (var prop in displayProps)
            {
                outfs.WriteLine($"<th>" + header(prop) + "</th>");
            }
            outfs.WriteLine("</tr></thead><tbody>");

            // Special elements that use COLUMN_NAME from EBR_MAPPING (dynamic column grids)
            var specialElements = (_config["SpecialElements"] ?? string.Empty)
                .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();
            // SpecialElements is a pipe-separated setting. For example, "E1| e2 " yields E1 and
            // e2, and membership is tested ignoring case, so "E2" matches.
            bool isSpecialElement = specialElements.Contains(elementId, StringComparer.OrdinalIgnoreCase);
            // Non-special elements get an empty map, so the special column lookup further down
            // never succeeds for them.
            Dictionary<string, string> specialMappings = isSpecialElement ? LoadSpecialRbrMappings(elementId, versionSelected) : new Dictionary<string, string>();

            // Pre-build child data per row using cached descriptions
            var childrenByRow = new Dictionary<int, List<(string DimId, string TableName, string SheetName,
                string RowIdentifierDisplay, string ColIdentifierDisplay, string RowIdentifierCode)>>();
            // Maps each table name to its distinct row codes in first-seen order. These lists
            // become the code sets of the bulk description queries.
            var allRbrCodesByTable = new Dictionary<string, List<string>>();
            // Caches each table's code, description and type-dimension column names, so the
            // mapping is resolved at most once per table per call.
            var tableDescriptions = new Dictionary<string, (string CodeCol, string DesCol, string TypeDimCol)>(StringComparer.OrdinalIgnoreCase);
            // Counts positions in formulaResults. The writing loop recounts the same list in the
            // same order, so childrenByRow keys line up with it.
            int rowIndex = 0;
            foreach (var result in formulaResults)
            {
                var dimIdCsv = result.VariableListCsv ?? string.Empty;
                var childrenList = new List<(string DimId, string TableName, string SheetName,
                    string RowIdentifierDisplay, string ColIdentifierDisplay, string RowIdentifierCode)>();
                if (!string.IsNullOrWhiteSpace(dimIdCsv))
                {
                    // Variables are trimmed but not de-duplicated here, so a variable listed twice
                    // produces two detail rows.
                    var variables = dimIdCsv.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(d => d.Trim());
                    foreach (var dimId in variables)
                    {
                        string resolvedTableName = string.Empty;
                        string resolvedSheetName = string.Empty;
                        string rowIdentifierCode = string.Empty;
                        string rowIdentifierDisplay = string.Empty;
                        string colIdentifierDisplay = string.Empty;
                        // Picks the master-data row for this variable, using the result's raw
                        // line-item key when the DimId matches more than one row.
                        var found = ResolveMasterData(masterDataCache, dimId, result.RawLineItemKey);
                        if (found != null)
                        {
                            resolvedTableName = found.RBRTableName ?? string.Empty;
                            // The table mapping must be cached before the row label is built
                            // further down, because that label reads CodeCol from
                            // tableDescriptions within this same iteration.
                            if (!string.IsNullOrWhiteSpace(resolvedTableName) && !tableDescriptions.ContainsKey(resolvedTableName))
                                tableDescriptions[resolvedTableName] = GetTableDescriptionFromAllReturns(elementId, resolvedTableName, reportDate);
                            // Every sheet of every Excel return that references the table is
                            // listed, joined with ", ". The value is empty for non-Excel elements
                            // or unresolved tables.
                            if (isExcel && !string.IsNullOrWhiteSpace(resolvedTableName))
                                resolvedSheetName = string.Join(", ", GetSheetsCached(resolvedTableName));
                            // Special elements take the else branch even for type dimensions, so
                            // their column label can come from EBR_MAPPING.xml.
                            if (isTypeDim && !isSpecialElement)
                            {
                                // RBRCode may be "0010_Local Currency" — split into code + label
                                string rbrCodeRaw = found.RBRCode ?? string.Empty;
                                // For "0010_Local Currency" the split gives code 0010 and label
                                // Local Currency. Because 0010 is numeric, the row shows 0010 and
                                // the column shows Local Currency. For "ABC_Net" the row is empty,
                                // the column shows ABC_Net and the lookup code is ABC.
                                var codeParts = rbrCodeRaw.Split('_', 2, StringSplitOptions.RemoveEmptyEntries);
                                string typeDimValue = codeParts.ElementAtOrDefault(0) ?? string.Empty;
                                string baseCodeLabel = codeParts.ElementAtOrDefault(1) ?? string.Empty;
                                // Falls back to the whole raw code when the split yields no first
                                // part.
                                rowIdentifierCode = !string.IsNullOrWhiteSpace(typeDimValue) ? typeDimValue : rbrCodeRaw;
                                if (IsNumeric(typeDimValue))
                                {
                                    rowIdentifierDisplay = typeDimValue;
                                    colIdentifierDisplay = baseCodeLabel; // e.g. "Local Currency"
                                }
                                else
                                {
                                    rowIdentifierDisplay = string.Empty;
                                    colIdentifierDisplay = rbrCodeRaw;
                                }
                                // Single desc query per table
                                if (!string.IsNullOrWhiteSpace(rowIdentifierCode))
                                {
                                    // Each code is queued at most once per table for the bulk
                                    // description query. A code under an empty table name is
                                    // queued too, but it later receives an empty description map.
                                    if (!allRbrCodesByTable.ContainsKey(resolvedTableName))
                                        allRbrCodesByTable[resolvedTableName] = new List<string>();
                                    if (!allRbrCodesByTable[resolvedTableName].Contains(rowIdentifierCode))
                                        allRbrCodesByTable[resolvedTableName].Add(rowIdentifierCode);
                                }
                            }
                            else if (!string.IsNullOrWhiteSpace(found.RBRCode))
                            {
                                // Only the text before the first underscore is the row code. For
                                // example, "0010_0020_X" gives 0010, and a code without an
                                // underscore is used whole.
                                var rbrParts = found.RBRCode.Split('_');
                                rowIdentifierCode = rbrParts[0];
                                if (!string.IsNullOrWhiteSpace(rowIdentifierCode))
                                {
                                    if (!allRbrCodesByTable.ContainsKey(resolvedTableName))
                                        allRbrCodesByTable[resolvedTableName] = new List<string>();
                                    if (!allRbrCodesByTable[resolvedTableName].Contains(rowIdentifierCode))
                                        allRbrCodesByTable[resolvedTableName].Add(rowIdentifierCode);
                                }
                                // Row axis label: "CodeCol = Code"
                                string rowCodeColName = tableDescriptions.TryGetValue(resolvedTableName, out var desc) && !string.IsNullOrWhiteSpace(desc.CodeCol) ? desc.CodeCol : string.Empty;
                                // With a mapped code column named LINE, the label reads "LINE =
                                // 0010". Without a mapping it is just "0010".
                                string rowAxisLabel = !string.IsNullOrWhiteSpace(rowCodeColName) ? rowCodeColName + " = " + rowIdentifierCode : rowIdentifierCode;
                                // The check uses the master-data row's own ElementId. The mapping
                                // is keyed by the full RBRCode and is filled only when the report
                                // element is special, so both conditions must hold for the
                                // EBR_MAPPING column name to be used.
                                if (specialElements.Any(x => x.Equals(found.ElementId, StringComparison.OrdinalIgnoreCase))
                                    && specialMappings.TryGetValue(found.RBRCode, out var specialColName))
                                {
                                    colIdentifierDisplay = specialColName;
                                    rowIdentifierDisplay = rowAxisLabel;
                                }
                                else
                                {
                                    // The column label is everything after the first underscore.
                                    // "0010_0020_X" gives "0020_X", and a code without an
                                    // underscore gives an empty label.
                                    colIdentifierDisplay = found.RBRCode.Split('_', 2, StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1) ?? string.Empty;
                                    rowIdentifierDisplay = rowAxisLabel;
                                }
                            }
                        }
                        // Unresolved variables still produce a detail row, with only the DimId
                        // filled in.
                        childrenList.Add((dimId, resolvedTableName, resolvedSheetName,
                            rowIdentifierDisplay, colIdentifierDisplay, rowIdentifierCode));
                    }
                    // Only results with variables get an entry, matching the rows that receive a
                    // detail table when writing.
                    childrenByRow[rowIndex] = childrenList;
                }
                rowIndex++;
            }
            // Bulk load descriptions per table (one query per table)
            // Skip tables with empty code or desc columns to avoid SQL errors
            var allDescriptions = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            // One description query per table. Tables whose mapping lacks a code or description
            // column get an empty map instead of a query, so their rows later show no description.
            foreach (var (tableName, codes) in allRbrCodesByTable)
            {
                string codeColName = tableDescriptions.ContainsKey(tableName) && !string.IsNullOrWhiteSpace(tableDescriptions[tableName].CodeCol)
                    ? tableDescriptions[tableName].CodeCol : string.Empty;
                string descColName = tableDescriptions.ContainsKey(tableName) && !string.IsNullOrWhiteSpace(tableDescriptions[tableName].DesCol)
                    ? tableDescriptions[tableName].DesCol : string.Empty;
                if (string.IsNullOrWhiteSpace(codeColName) || string.IsNullOrWhiteSpace(descColName))
                {
                    allDescriptions[tableName] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    continue;
                }
                var producer = new DimProducer(_config, logger);
                // A null result from the producer is replaced with an empty map, so the lookups
                // while writing can index this dictionary without a null check.
                allDescriptions[tableName] = producer.GetDescriptionsForCodes(providerId, tableName, codeColName, descColName, codes)
                    ?? new Dictionary<string, string>();
            }
            // Reset so the writing loop's indexes match the keys used in childrenByRow.
            rowIndex = 0;
            foreach (var result in formulaResults)
            {
                // All result text is HTML-encoded before it is written. Header labels from the
                // header map are written as they are.
                var formula = Enc(result.Formula);
                var resolvedExpr = Enc(result.ResolvedExpression);
                var errorMsg = Enc(result.ErrorMessage);
                var dimIdCsv = result.VariableListCsv ?? string.Empty;
                // Ids look like "detail_E_3". The ErrorType prefix keeps error and warning ids
                // apart even though both tables number their rows from zero on the same page.
                var detailContainerId = $"detail_{result.ErrorType}_{rowIndex}";
                outfs.Write("<tr>");
                outfs.Write($"<td>{errorMsg}</td>");
                // Only results with variables get a clickable formula and a hidden detail row. The
                // detail row spans all three main columns through colspan 3.
                if (!string.IsNullOrWhiteSpace(dimIdCsv))
                {
                    outfs.Write($"<td><a href='javascript:void(0)' onclick=\"toggleDetail('{detailContainerId}')\">{formula}</a></td>");
                    outfs.WriteLine($"<td>{resolvedExpr}</td></tr>");
                    outfs.WriteLine($"<tr><td colspan='3'><div id='{detailContainerId}' class='detail-container'>");
                    outfs.WriteLine("<table class='detail-table'>");
                    var childDims = childrenByRow.ContainsKey(rowIndex) ? childrenByRow[rowIndex]
                        : new List<(string DimId, string TableName, string SheetName, string RowIdentifierDisplay, string ColIdentifierDisplay, string RowIdentifierCode)>();
                    outfs.WriteLine("<thead><tr>");
                    outfs.WriteLine($"<th>" + header("DimId") + "</th>");
                    outfs.WriteLine($"<th>" + header("RBRTableName") + "</th>");
                    // The detail columns vary: Sheet appears only for Excel elements, and
                    // RowIdentifier is left out for type dimensions.
                    if (isExcel)
                        outfs.WriteLine($"<th>" + (headerMap.ContainsKey("SheetName") ? headerMap["SheetName"] : "SheetName") + "</th>");
                    if (!isTypeDim)
                        outfs.WriteLine($"<th>" + header("RowIdentifier") + "</th>");
                    outfs.WriteLine($"<th>" + header("ColIdentifier") + "</th>");
                    string descHeader = headerMap.ContainsKey("Description") ? headerMap["Description"] : "Description";
                    // For type dimensions the description header becomes the IdentifierColName of
                    // the first child table that has one, and stays Description otherwise.
                    if (isTypeDim)
                    {
                        var firstTableName = childDims.Select(r => r.TableName)
                            .FirstOrDefault(t => !string.IsNullOrWhiteSpace(t));
                        if (!string.IsNullOrWhiteSpace(firstTableName) && tableDescriptions.TryGetValue(firstTableName, out var orgInfo) && !string.IsNullOrWhiteSpace(orgInfo.TypeDimCol))
                            descHeader = orgInfo.TypeDimCol;
                    }
                    if (isTypeDim) outfs.WriteLine("<th>Line Item Description</th>");
                    outfs.WriteLine($"<th>{descHeader}</th>");
                    outfs.WriteLine("</tr></thead><tbody>");
                    foreach (var row in childDims)
                    {
                        // Takes the description by table and then by row code. It is empty when
                        // the code is blank, the table had no query, or the code was not returned.
                        var childDesc = !string.IsNullOrWhiteSpace(row.RowIdentifierCode)
                            && allDescriptions.TryGetValue(row.TableName, out var tableDesc)
                            && tableDesc.TryGetValue(row.RowIdentifierCode, out var d) ? d : string.Empty;
                        // Four row layouts cover the combinations of Excel and type dimension. The
                        // type-dimension layouts add the result's LineItem and omit the row label.
                        if (isExcel)
                        {
                            if (isTypeDim)
                                outfs.WriteLine($"<tr><td>{Enc(row.DimId)}</td><td>{Enc(row.TableName)}</td><td>{Enc(row.SheetName)}</td><td>{Enc(row.ColIdentifierDisplay)}</td><td>{Enc(childDesc)}</td><td>{Enc(result.LineItem)}</td></tr>");
                            else
                                outfs.WriteLine($"<tr><td>{Enc(row.DimId)}</td><td>{Enc(row.TableName)}</td><td>{Enc(row.SheetName)}</td><td>{Enc(row.RowIdentifierDisplay)}</td><td>{Enc(row.ColIdentifierDisplay)}</td><td>{Enc(childDesc)}</td></tr>");
                        }
                        else
                        {
                            if (isTypeDim)
                                outfs.WriteLine($"<tr><td>{Enc(row.DimId)}</td><td>{Enc(row.TableName)}</td><td>{Enc(row.ColIdentifierDisplay)}</td><td>{Enc(childDesc)}</td><td>{Enc(result.LineItem)}</td></tr>");
                            else
                                outfs.WriteLine($"<tr><td>{Enc(row.DimId)}</td><td>{Enc(row.TableName)}</td><td>{Enc(row.RowIdentifierDisplay)}</td><td>{Enc(row.ColIdentifierDisplay)}</td><td>{Enc(childDesc)}</td></tr>");
                        }
                    }
                    outfs.WriteLine("</tbody></table></div></td></tr>");
                }
                else
                {
                    // Results without variables are written as plain text, with no link and no
                    // detail row.
                    outfs.Write($"<td>{formula}</td>");
                    outfs.WriteLine($"<td>{resolvedExpr}</td>");
                    outfs.WriteLine("</tr>");
                }
                rowIndex++;
            }
            // The appended script treats an empty inline display as hidden, which matches
            // .detail-container starting hidden through CSS. The block is emitted on every call,
            // so it appears twice when both error and warning tables are written.
            outfs.WriteLine("</tbody></table>");
            // --- JavaScript and minimal CSS for expand/collapse + table style ---
            outfs.WriteLine(@"
<script>
function toggleDetail(detailId) {
    const detailContainer = document.getElementById(detailId);
    if (!detailContainer) return;
    detailContainer.style.display = (detailContainer.style.display === 'none' || detailContainer.style.display === '') 
        ? 'block' : 'none';
}
</script>
<style>
.detail-container { display: none; margin: 5px 0; overflow-x: auto; }
.detail-table { border-collapse: collapse; width: 100%; margin-top: 5px; table-layout: fixed; }
.detail-table th { background: #5880dd !important; color: #fff; padding: 8px; white-space: normal; overflow-wrap: anywhere; word-break: break-word; }
.detail-table th, .detail-table td { border: 1px solid #ccc; padding: 6px; text-align: left; white-space: normal; overflow-wrap: anywhere; word-break: break-word; vertical-align: top; }
.detail-table tr:nth-child(odd) { background-color: #eef7ff; }
.detail-table tr:nth-child(even) { background-color: white; }
table { width: 100%; border-collapse: collapse; }
table td { padding: 6px; border: 1px solid #ddd; }
a { color: #1923a3; cursor: pointer; text-decoration: underline; }
</style>");
        }


        /// <summary>
        /// Writes one row per regex result. All rows are resolved before the header row is closed,
        /// because the type-dimension description header depends on the tables found, so the thead
        /// row stays open across the resolution loop.
        /// </summary>
        private void WriteRegexTable(DateTime reportDate,
            StreamWriter outfs,
            List<RegexValidationResult> regexResults,
            Dictionary<string, string> headerMap,
            List<DimensionDetail> masterDataCache,
            bool isTypeDim,
            string elementId,
            int providerId,
            string versionSelected = null)
        {
            if (regexResults == null || regexResults.Count == 0)
                return;
            // Falls back to the property name, so an unmapped column shows keys such as DimId as
            // they are.
            string header(string prop) => headerMap.ContainsKey(prop) ? headerMap[prop] : prop;
            // Excel detection and SheetName cache
            bool isExcel = IsExcelReturnByElementId(elementId);
            var sheetCache = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            List<string> GetSheetsCached(string rbrTable)
            {
                if (!sheetCache.TryGetValue(rbrTable, out var sheets))
                    sheetCache[rbrTable] = sheets = GetExcelSheetNamesByDbTable(elementId, rbrTable, reportDate);
                return sheets;
            }
            // The same pipe-separated, case-insensitive SpecialElements rule as the formula table.
            // Here it is checked against the report's own elementId only.
            var specElements = (_config["SpecialElements"] ?? string.Empty)
                .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();
            bool isSpecElement = specElements.Contains(elementId, StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> specMappings = isSpecElement ? LoadSpecialRbrMappings(elementId, versionSelected) : new Dictionary<string, string>();
            // Columns are written in this order. RowIdentifier is skipped for type dimensions, and
            // a Sheet column is inserted right after RBRTableName for Excel elements.
            string[] displayProps = ["ErrorMessage", "DimId", "Value", "RBRTableName", "RowIdentifier", "ColIdentifier"];
            outfs.WriteLine("<table>");
            outfs.WriteLine("<thead><tr>");
            foreach (var prop in displayProps)
            {
                if (isTypeDim && prop == "RowIdentifier") continue; // omit for type dimensions
                outfs.WriteLine($"<th>{header(prop)}</th>");
                if (isExcel && prop == "RBRTableName")
                {
                    string excelSheetName = headerMap.ContainsKey("SheetName") ? headerMap["SheetName"] : "SheetName";
                    outfs.WriteLine($"<th>{excelSheetName}</th>");
                }
            }
            // Holds one entry per result in input order. Each entry keeps the result together with
            // its derived labels for the writing loop.
            var tableInfo = new List<(RegexValidationResult Result, string DimId, string? TableName, string? SheetName, string? RowIdentifierDisplay, string? ColIdentifierDisplay, string? RowIdentifierCode)>();
            var allRbrCodesByTable = new Dictionary<string, List<string>>();
            var tableDescriptions = new Dictionary<string, (string CodeColName, string DesColName, string TypeDimCol)>(StringComparer.OrdinalIgnoreCase);
            foreach (var result in regexResults)
            {
                string dimId = result.DimId ?? string.Empty;
                // An unresolved DimId still produces a row, with empty table, sheet, labels and
                // code, and therefore no description.
                var found = ResolveMasterData(masterDataCache, dimId, result.RawLineItemKey);
                if (found == null)
                {
                    tableInfo.Add((result, dimId, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty));
                    continue;
                }
                string resolvedTableName = found.RBRTableName ?? string.Empty;
                string resolvedSheetName = string.Empty;
                string rowIdentifierCode = string.Empty;
                string rowIdentifierDisplay = string.Empty;
                string colIdentifierDisplay = string.Empty;
                // The table mapping is cached before the labels are built, because the row label
                // below reads its CodeColName.
                if (!string.IsNullOrWhiteSpace(resolvedTableName) && !tableDescriptions.ContainsKey(resolvedTableName))
                {
                    tableDescriptions[resolvedTableName] = GetTableDescriptionFromAllReturns(elementId, resolvedTableName, reportDate);
                }
                // A blank RBRCode leaves all labels and the code empty, but the table and sheet
                // columns are still filled.
                if (!string.IsNullOrWhiteSpace(found.RBRCode))
                {
                    // Same split rules as the formula table. A numeric first part becomes the row
                    // value and the remainder becomes the column label; otherwise the whole code
                    // becomes the column label.
                    if (isTypeDim && !isSpecElement)
                    {
                        string rbrCodeRaw = found.RBRCode ?? string.Empty;
                        var codeParts = rbrCodeRaw.Split('_', 2, StringSplitOptions.RemoveEmptyEntries);
                        string typeDimValue = codeParts.ElementAtOrDefault(0) ?? string.Empty;
                        string baseCodeLabel = codeParts.ElementAtOrDefault(1) ?? string.Empty;
                        rowIdentifierCode = !string.IsNullOrWhiteSpace(typeDimValue) ? typeDimValue : rbrCodeRaw;
                        if (IsNumeric(typeDimValue))
                        {
                            rowIdentifierDisplay = typeDimValue;
                            colIdentifierDisplay = baseCodeLabel;
                        }
                        else
                        {
                            rowIdentifierDisplay = string.Empty;
                            colIdentifierDisplay = rbrCodeRaw;
                        }
                        if (!string.IsNullOrWhiteSpace(rowIdentifierCode))
                        {
                            if (!allRbrCodesByTable.ContainsKey(resolvedTableName))
                                allRbrCodesByTable[resolvedTableName] = new List<string>();
                            if (!allRbrCodesByTable[resolvedTableName].Contains(rowIdentifierCode))
                                allRbrCodesByTable[resolvedTableName].Add(rowIdentifierCode);
                        }
                    }
                    else
                    {
                        // Takes the text before the first underscore, or the whole code when there
                        // is none, as the description lookup key.
                        rowIdentifierCode = found.RBRCode.Contains('_') ? found.RBRCode.Split('_')[0] : found.RBRCode;
                        if (!string.IsNullOrWhiteSpace(rowIdentifierCode))
                        {
                            if (!allRbrCodesByTable.ContainsKey(resolvedTableName))
                                allRbrCodesByTable[resolvedTableName] = new List<string>();
                            if (!allRbrCodesByTable[resolvedTableName].Contains(rowIdentifierCode))
                                allRbrCodesByTable[resolvedTableName].Add(rowIdentifierCode);
                        }
                        string rowCodeColName = tableDescriptions.TryGetValue(resolvedTableName, out var rowMapping) && !string.IsNullOrWhiteSpace(rowMapping.CodeColName) ? rowMapping.CodeColName : string.Empty;
                        string rowAxisLabel = !string.IsNullOrWhiteSpace(rowCodeColName) ? rowCodeColName + " = " + rowIdentifierCode : rowIdentifierCode;
                        // For special elements the column label comes from EBR_MAPPING.xml by full
                        // RBRCode. The row label is shown only when the first part is numeric:
                        // "0010_X" gives "LINE = 0010" with a mapped code column named LINE, while
                        // "AB_X" gives an empty row label.
                        if (isSpecElement && specMappings.TryGetValue(found.RBRCode, out var specialColName))
                        {
                            string rowCodePart = found.RBRCode.Split('_', 2, StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(0) ?? string.Empty;
                            rowIdentifierDisplay = IsNumeric(rowCodePart) ? (string.IsNullOrWhiteSpace(rowCodeColName) ? rowCodePart : rowCodeColName + " = " + rowCodePart) : string.Empty;
                            colIdentifierDisplay = specialColName;
                        }
                        else
                        {
                            // Regular codes follow the formula table: the row label comes from the
                            // code column, and the column label is the text after the first
                            // underscore.
                            var rbrParts = found.RBRCode.Split('_', 2, StringSplitOptions.RemoveEmptyEntries);
                            rowIdentifierDisplay = rowAxisLabel;
                            colIdentifierDisplay = rbrParts.ElementAtOrDefault(1) ?? string.Empty;
                        }
                    }
                }
                // Excel sheet name
                if (isExcel && !string.IsNullOrWhiteSpace(resolvedTableName))
                    resolvedSheetName = string.Join(", ", GetSheetsCached(resolvedTableName));
                // Added in input order, so output rows follow the order of regexResults.
                tableInfo.Add((result, dimId, resolvedTableName, resolvedSheetName, rowIdentifierDisplay, colIdentifierDisplay, rowIdentifierCode));
            }
            // Descriptions header
            string descriptionHeader = headerMap.ContainsKey("Description") ? headerMap["Description"] : "Description";
            // For type dimensions the last header cell is renamed to the IdentifierColName of the
            // first row with a table, and stays Description otherwise.
            if (isTypeDim)
            {
                var firstTableName = tableInfo
                    .Select(r => r.TableName)
                    .FirstOrDefault(t => !string.IsNullOrWhiteSpace(t));
                if (!string.IsNullOrWhiteSpace(firstTableName) && tableDescriptions.TryGetValue(firstTableName, out var orgInfo) && !string.IsNullOrWhiteSpace(orgInfo.TypeDimCol))
                    descriptionHeader = orgInfo.TypeDimCol;
            }
            // Closes the header row opened before the resolution loop, now that the description
            // header is known.
            if (isTypeDim) outfs.WriteLine("<th>Line Item Description</th>");
            outfs.WriteLine($"<th>{descriptionHeader}</th>");
            outfs.WriteLine("</tr></thead><tbody>");

            // Bulk load descriptions per table (one query per table)
            // Skip tables with empty code or desc columns to avoid SQL errors
            var descriptionsByTable = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            // Groups by resolved table name and skips blank names. Each table is queried once with
            // its distinct codes, which can be an empty list if none of its rows had a code.
            foreach (var tableGroup in tableInfo.Where(x => !string.IsNullOrWhiteSpace(x.TableName)).GroupBy(x => x.TableName))
            {
                string tableName = tableGroup.Key!;
                var distinctCodes = allRbrCodesByTable.ContainsKey(tableName) ? allRbrCodesByTable[tableName] : new List<string>();
                string codeColName = tableDescriptions.ContainsKey(tableName) && !string.IsNullOrWhiteSpace(tableDescriptions[tableName].CodeColName)
                    ? tableDescriptions[tableName].CodeColName : string.Empty;
                string descColName = tableDescriptions.ContainsKey(tableName) && !string.IsNullOrWhiteSpace(tableDescriptions[tableName].DesColName)
                    ? tableDescriptions[tableName].DesColName : string.Empty;
                if (string.IsNullOrWhiteSpace(codeColName) || string.IsNullOrWhiteSpace(descColName))
                {
                    descriptionsByTable[tableName] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    continue;
                }
                var producer = new DimProducer(_config, logger);
                descriptionsByTable[tableName] = producer.GetDescriptionsForCodes(providerId, tableName, codeColName, descColName, distinctCodes);
            }
            // --- Write table rows ---
            foreach (var row in tableInfo)
            {
                // A row gets a description only when its code is non-blank, its table was queried
                // and the code is present in that table's result.
                string descForRow = !string.IsNullOrWhiteSpace(row.RowIdentifierCode)
                    && descriptionsByTable.TryGetValue(row.TableName, out var tblDict)
                    && tblDict.TryGetValue(row.RowIdentifierCode, out var value)
                    ? value : string.Empty;
                outfs.WriteLine("<tr>");
                outfs.WriteLine($"<td>{Enc(row.Result.ErrorMessage)}</td>");
                outfs.WriteLine($"<td>{Enc(row.DimId)}</td>");
                outfs.WriteLine($"<td>{Enc(row.Result.Value)}</td>");
                outfs.WriteLine($"<td>{Enc(row.TableName)}</td>");
                if (isExcel)
                {
                    outfs.WriteLine($"<td>{Enc(row.SheetName)}</td>");
                }
                if (!isTypeDim)
                    outfs.WriteLine($"<td>{Enc(row.RowIdentifierDisplay)}</td>");
                outfs.WriteLine($"<td>{Enc(row.ColIdentifierDisplay)}</td>");
                outfs.WriteLine($"<td>{Enc(descForRow)}</td>");
                if (isTypeDim)
                    outfs.WriteLine($"<td>{Enc(row.Result.LineItem)}</td>");
                outfs.WriteLine("</tr>");
            }
            outfs.WriteLine("</tbody></table>");
        }
        /// <summary>
        /// Writes one row per open-field result. It follows the regex table's resolution rules, but
        /// shows a Field display name taken from OpenFields.ndjson and chooses a single description
        /// header before resolving any rows.
        /// </summary>
        private void WriteOpenFieldTable(DateTime reportDate, StreamWriter outfs, List<RegexValidationResult> openFieldResults, Dictionary<string, string> headerMap, List<DimensionDetail> masterDataCache, bool isTypeDim, string elementId, int providerId, string versionSelected = null)
        {
            if (openFieldResults == null || openFieldResults.Count == 0)
                return;
            string header(string prop) => headerMap.ContainsKey(prop) ? headerMap[prop] : prop;

            // Decides once whether a Sheet column is added, right after ErrorMessage in this
            // table.
            bool isExcel = IsExcelReturnByElementId(elementId);
            var sheetCache = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            List<string> GetSheetsCached(string rbrTable)
            {
                if (!sheetCache.TryGetValue(rbrTable, out var sheets))
                    sheetCache[rbrTable] = sheets = GetExcelSheetNamesByDbTable(elementId, rbrTable, reportDate);
                return sheets;
            }
            // Special elements: use EBR_MAPPING.xml for description column resolution
            var specialElementsOpen = (_config["SpecialElements"] ?? string.Empty)
                .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();
            bool isSpecialElementOF = specialElementsOpen.Contains(elementId, StringComparer.OrdinalIgnoreCase);
            // The map is empty for non-special elements, so the special column lookup in the loop
            // never succeeds for them.
            var specialRbrMappingsOF = isSpecialElementOF ? LoadSpecialRbrMappings(elementId, versionSelected) : new Dictionary<string, string>();

            // --- Load open field column display name mappings and RBR code mappings from OpenFields.ndjson ---
            var (openFieldColumnMap, _, rbrMapForField) = LoadOpenFieldColumnMap(elementId, versionSelected);

            // --- Resolve description header for open-field from the table mapping ---
            string descriptionHeaderOF = "Description";
            {
                // The header comes from the first result that has a DimId. Its master-data row is
                // matched by DimId alone, without ResolveMasterData, and that table's DesColName
                // titles the description column for every row. Otherwise the title stays
                // Description.
                var firstWithDim = openFieldResults.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.DimId));
                if (firstWithDim != null)
                {
                    var matchingDimOF = masterDataCache.FirstOrDefault(d => d.DimId.Equals(firstWithDim.DimId, StringComparison.OrdinalIgnoreCase));
                    if (matchingDimOF != null && !string.IsNullOrWhiteSpace(matchingDimOF.RBRTableName))
                    {
                        var (_, orgDesOF, _) = GetTableDescriptionFromAllReturns(elementId, matchingDimOF.RBRTableName, reportDate);
                        if (!string.IsNullOrWhiteSpace(orgDesOF)) descriptionHeaderOF = orgDesOF;
                    }
                }
            }
            // --- Start table ---
            outfs.WriteLine("<table>");
            // The header row stays open until the loop has run. The remaining header cells are
            // written after it.
            outfs.WriteLine("<thead><tr>");
            // Headers for open-field table
            outfs.WriteLine($"<th>{header("ErrorMessage")}</th>");
            if (isExcel)
            {
                string excelSheetName = headerMap.ContainsKey("SheetName") ? headerMap["SheetName"] : "SheetName";
                outfs.WriteLine($"<th>{excelSheetName}</th>");
            }
            outfs.WriteLine($"<th>{header("RBRTableName")}</th>");
            if (!isTypeDim)
                outfs.WriteLine($"<th>{header("RowIdentifier")}</th>");
            var tableInfo = new List<(RegexValidationResult Result, string DimId, string? TableName, string? SheetName, string? RowIdentifierDisplay, string? ColIdentifierDisplay, string? RowIdentifierCode)>();
            var allRbrCodesByTable = new Dictionary<string, List<string>>();
            var tableDescriptions = new Dictionary<string, (string CodeColName, string DesColName, string TypeDimCol)>(StringComparer.OrdinalIgnoreCase);
            // Resolution follows the same rules as the regex table, and entries are kept in input
            // order.
            foreach (var result in openFieldResults)
            {
                var dimId = result.DimId ?? string.Empty;
                var found = ResolveMasterData(masterDataCache, dimId, result.RawLineItemKey);
                if (found == null)
                {
                    tableInfo.Add((result, dimId, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty));
                    continue;
                }
                var resolvedTableName = found.RBRTableName ?? string.Empty;
                var resolvedSheetName = string.Empty;
                var rowIdentifierCode = string.Empty;
                var rowIdentifierDisplay = string.Empty;
                string colIdentifierDisplay = string.Empty;
                if (!string.IsNullOrWhiteSpace(resolvedTableName) && !tableDescriptions.ContainsKey(resolvedTableName))
                {
                    tableDescriptions[resolvedTableName] = GetTableDescriptionFromAllReturns(elementId, resolvedTableName, reportDate);
                }
                if (!string.IsNullOrWhiteSpace(found.RBRCode))
                {
                    // Type dimensions of non-special elements split the code at the first
                    // underscore. A numeric first part becomes the row value and the remainder
                    // becomes the column label; otherwise the whole code becomes the column label.
                    if (isTypeDim && !isSpecialElementOF)
                    {
                        string rbrCodeRawOF = found.RBRCode ?? string.Empty;
                        var codePartsOF = rbrCodeRawOF.Split('_', 2, StringSplitOptions.RemoveEmptyEntries);
                        string typeDimValueOF = codePartsOF.ElementAtOrDefault(0) ?? string.Empty;
                        string baseCodeLabelOF = codePartsOF.ElementAtOrDefault(1) ?? string.Empty;
                        rowIdentifierCode = !string.IsNullOrWhiteSpace(typeDimValueOF) ? typeDimValueOF : rbrCodeRawOF;
                        if (IsNumeric(typeDimValueOF))
                        {
                            rowIdentifierDisplay = typeDimValueOF;
                            colIdentifierDisplay = baseCodeLabelOF;
                        }
                        else
                        {
                            rowIdentifierDisplay = string.Empty;
                            colIdentifierDisplay = rbrCodeRawOF;
                        }
                        if (!string.IsNullOrWhiteSpace(rowIdentifierCode))
                        {
                            if (!allRbrCodesByTable.ContainsKey(resolvedTableName))
                                allRbrCodesByTable[resolvedTableName] = new List<string>();
                            if (!allRbrCodesByTable[resolvedTableName].Contains(rowIdentifierCode))
                                allRbrCodesByTable[resolvedTableName].Add(rowIdentifierCode);
                        }
                    }
                    else
                    {
                        // Text before the first underscore, or the whole code when there is none,
                        // is the description lookup key for this row.
                        rowIdentifierCode = found.RBRCode.Contains('_') ? found.RBRCode.Split('_')[0] : found.RBRCode;
                        if (!string.IsNullOrWhiteSpace(rowIdentifierCode))
                        {
                            if (!allRbrCodesByTable.ContainsKey(resolvedTableName))
                                allRbrCodesByTable[resolvedTableName] = new List<string>();
                            if (!allRbrCodesByTable[resolvedTableName].Contains(rowIdentifierCode))
                                allRbrCodesByTable[resolvedTableName].Add(rowIdentifierCode);
                        }
                        // Row label: "CodeCol = Code"
                        string rowCodeColNameOF = tableDescriptions.TryGetValue(resolvedTableName, out var rowMappingOF) && !string.IsNullOrWhiteSpace(rowMappingOF.CodeColName) ? rowMappingOF.CodeColName : string.Empty;
                        string rowAxisLabelOF = !string.IsNullOrWhiteSpace(rowCodeColNameOF) ? rowCodeColNameOF + " = " + rowIdentifierCode : rowIdentifierCode;
                        // Special elements take the column label from EBR_MAPPING.xml. The row
                        // label is shown only when the first code part is numeric, and it is
                        // prefixed with the code column name when one is mapped.
                        if (isSpecialElementOF && specialRbrMappingsOF.TryGetValue(found.RBRCode, out var specialColName))
                        {
                            string rowCodePart = found.RBRCode.Split('_', 2, StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(0) ?? string.Empty;
                            rowIdentifierDisplay = IsNumeric(rowCodePart) ? (string.IsNullOrWhiteSpace(rowCodeColNameOF) ? rowCodePart : rowCodeColNameOF + " = " + rowCodePart) : string.Empty;
                            colIdentifierDisplay = specialColName;
                        }
                        else
                        {
                            var rbrParts = found.RBRCode.Split('_', 2, StringSplitOptions.RemoveEmptyEntries);
                            rowIdentifierDisplay = rowAxisLabelOF;
                            colIdentifierDisplay = rbrParts.ElementAtOrDefault(1) ?? string.Empty;
                        }
                    }
                }
                if (isExcel && !string.IsNullOrWhiteSpace(resolvedTableName))
                    resolvedSheetName = string.Join(", ", GetSheetsCached(resolvedTableName));
                tableInfo.Add((result, dimId, resolvedTableName, resolvedSheetName, rowIdentifierDisplay, colIdentifierDisplay, rowIdentifierCode));
            }
            // Column headers
            if (isTypeDim)
            {
                // descriptionHeaderOF = description column of the table mapping
                outfs.WriteLine($"<th>{descriptionHeaderOF}</th>");
                // Header layout for type dimensions, whose rows also write the result's LineItem.
                // The LineItemDesc key in the header map can rename the line-item column.
                outfs.WriteLine($"<th>{header("Field")}</th>");
                string lineItemDescHeaderTypeDim = headerMap.ContainsKey("LineItemDesc")
                    ? headerMap["LineItemDesc"]
                    : "Line Item Description";
                outfs.WriteLine($"<th>{lineItemDescHeaderTypeDim}</th>");
            }
            else
            {
                // Header layout for regular dimensions: Field, then the description column chosen
                // above, and Value last in both layouts.
                outfs.WriteLine($"<th>{header("Field")}</th>");
                outfs.WriteLine($"<th>{descriptionHeaderOF}</th>");
            }
            outfs.WriteLine($"<th>{header("Value")}</th>");
            outfs.WriteLine("</tr></thead><tbody>");
            // --- Descriptions lookup ---
            var descriptionsByTable = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            // One description query per resolved table. Tables without both a code column and a
            // description column get an empty map.
            foreach (var tableGroup in tableInfo.Where(x => !string.IsNullOrWhiteSpace(x.TableName)).GroupBy(x => x.TableName))
            {
                string tableName = tableGroup.Key!;
                var distinctCodes = allRbrCodesByTable.ContainsKey(tableName) ? allRbrCodesByTable[tableName] : new List<string>();
                string codeColName = tableDescriptions.ContainsKey(tableName) && !string.IsNullOrWhiteSpace(tableDescriptions[tableName].CodeColName)
                    ? tableDescriptions[tableName].CodeColName : string.Empty;
                string descColName = tableDescriptions.ContainsKey(tableName) && !string.IsNullOrWhiteSpace(tableDescriptions[tableName].DesColName)
                    ? tableDescriptions[tableName].DesColName : string.Empty;
                if (string.IsNullOrWhiteSpace(codeColName) || string.IsNullOrWhiteSpace(descColName))
                {
                    descriptionsByTable[tableName] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    continue;
                }
                var producer = new DimProducer(_config, logger);
                descriptionsByTable[tableName] = producer.GetDescriptionsForCodes(providerId, tableName, codeColName, descColName, distinctCodes);
            }
            foreach (var row in tableInfo)
            {
                var descForRow = !string.IsNullOrWhiteSpace(row.RowIdentifierCode)
                    && descriptionsByTable.TryGetValue(row.TableName, out var tblDict)
                    && tblDict.TryGetValue(row.RowIdentifierCode, out var value)
                    ? value : string.Empty;
                outfs.WriteLine("<tr>");
                outfs.WriteLine($"<td>{Enc(row.Result.ErrorMessage)}</td>");
                if (isExcel)
                {
                    outfs.WriteLine($"<td>{Enc(row.SheetName)}</td>");
                }
                outfs.WriteLine($"<td>{Enc(row.TableName)}</td>");
                if (!isTypeDim)
                    outfs.WriteLine($"<td>{Enc(row.RowIdentifierDisplay)}</td>");
                // Field: use "Field|LineItem" composite key in the RBR map first,
                // then the open-field column map by Field
                var rawFieldVal = row.Result.Field ?? string.Empty;
                var rawLineItemVal = row.Result.LineItem ?? string.Empty;
                // For Field "C010" and LineItem "R020" the key is "C010|R020". The name from the
                // OpenFieldRbrMap is tried first, then the column map by "C010", then the derived
                // column label, and finally the raw field.
                var compositeFieldKey = rawFieldVal + "|" + rawLineItemVal;
                string fieldDisplayName;
                if (rbrMapForField.TryGetValue(compositeFieldKey, out var compositeFieldName) && !string.IsNullOrWhiteSpace(compositeFieldName))
                    fieldDisplayName = compositeFieldName;
                else if (openFieldColumnMap.TryGetValue(rawFieldVal, out var fieldName) && !string.IsNullOrWhiteSpace(fieldName))
                    fieldDisplayName = fieldName;
                else
                    fieldDisplayName = !string.IsNullOrWhiteSpace(row.ColIdentifierDisplay) ? row.ColIdentifierDisplay : rawFieldVal;
                // Type-dimension rows write the LineItem, the field name and the description.
                // Other rows write the field name and the description after the row label.
                if (isTypeDim)
                {
                    outfs.WriteLine($"<td>{Enc(row.Result.LineItem)}</td>");
                    outfs.WriteLine($"<td>{Enc(fieldDisplayName)}</td>");
                    outfs.WriteLine($"<td>{Enc(descForRow)}</td>");
                }
                else
                {
                    outfs.WriteLine($"<td>{Enc(fieldDisplayName)}</td>");
                    outfs.WriteLine($"<td>{Enc(descForRow)}</td>");
                }
                outfs.WriteLine($"<td>{Enc(row.Result.Value)}</td>");
                outfs.WriteLine("</tr>");
            }
            outfs.WriteLine("</tbody></table>");
        }

        /// Loads RBR_Code -> COLUMN_NAME mappings from EBR_MAPPING.xml specifically
        /// for special elements.
        private Dictionary<string, string> LoadSpecialRbrMappings(string elementId, string? versionSelected = null)
        {
            // Keys are full RBR codes compared ignoring case. A missing file or any failure
            // returns an empty map, so special elements then fall back to the regular label rules.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string repoPath = _config["RepositoryPath"] ?? string.Empty;
                string xmlDbPath = _config["XmlDataBasePath"] ?? string.Empty;
                string xmlPath = Path.Combine(GetElementFolder(repoPath, xmlDbPath, elementId, versionSelected), "EBR_MAPPING.xml");
                if (!File.Exists(xmlPath))
                {
                    logger.Information("EBR_MAPPING.xml not found for ElementId={ElementId} at {FilePath}", elementId, xmlPath);
                    return result;
                }
                logger.Debug("Loading EBR_MAPPING.xml for ElementId={ElementId} from {FilePath}", elementId, xmlPath);
                var doc = ClsParallelFileOperations.GetXDocument(xmlPath); // NOSONAR - CommonClass static class used for parallel file operations
                // Rows missing either attribute are skipped. A duplicate RBR_Code, compared
                // ignoring case, makes ToDictionary throw, and the catch then returns the
                // still-empty map.
                result = doc.Descendants("Row")
                    .Where(r => r.Attribute("RBR_Code") != null && r.Attribute("COLUMN_NAME") != null)
                    .ToDictionary(r => r.Attribute("RBR_Code")!.Value,
                                  r => r.Attribute("COLUMN_NAME")!.Value,
                                  StringComparer.OrdinalIgnoreCase);
                logger.Information("Loaded {Count} RBR mappings for ElementId={ElementId}",
                    result.Count, elementId);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to load EBR_MAPPING.xml for ElementId={ElementId}", elementId);
            }
            return result;
        }

        /// Loads the OpenFieldsCols Name:Value mappings, TypeDimCol and OpenFieldRbrMap
        /// from OpenFields.ndjson for a given element.
        private (Dictionary<string, string>, string, Dictionary<string, string>) LoadOpenFieldColumnMap(string elementId, string? versionSelected = null)
        {
            // Three outputs: field code to display name, the TypeDimCol text, and the
            // OpenFieldRbrMap entries keyed by "Field|LineItem". All three stay empty when the
            // file is missing or unreadable.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var rbrMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string typeDimCol = string.Empty;
            try
            {
                string repoPath = _config["RepositoryPath"] ?? string.Empty;
                string xmlDbPath = _config["XmlDataBasePath"] ?? string.Empty;
                string filePath = Path.Combine(GetElementFolder(repoPath, xmlDbPath, elementId, versionSelected), "OpenFields.ndjson");
                if (!File.Exists(filePath))
                    return (result, typeDimCol, rbrMap);
                // Read first entry holding OpenFieldsCols from NDJSON
                var firstRow = File.ReadAllLines(filePath)
                    .Where(l => !string.IsNullOrWhiteSpace(l))
                    .Select(Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>)
                    .Where(l => l != null)
                    .ToList()
                    .FirstOrDefault(l => l.ContainsKey("OpenFieldsCols"));
                // Every non-blank line is deserialized before the search, so any line that is not
                // a flat string-to-string JSON object throws, and all three outputs come back
                // empty through the catch. GetValueOrDefault gives null for absent keys.
                string openFieldsColsValue = firstRow != null ? firstRow.GetValueOrDefault("OpenFieldsCols") : null;
                string typeDimColValue = firstRow != null ? firstRow.GetValueOrDefault("TypeDimCol") : null;
                typeDimCol = typeDimColValue ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(openFieldsColsValue))
                {
                    // Format: "name1:value1,name2:value2,..."
                    var pairs = openFieldsColsValue.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    foreach (var pair in pairs)
                    {
                        // For "F1:Amount, F2:Rate, F3" the result is F1 mapped to Amount and F2
                        // mapped to Rate. F3 has no colon and is skipped, "a:b:c" maps a to "b:c",
                        // and a repeated name keeps its last value.
                        var parts = pair.Split(':', 2, StringSplitOptions.TrimEntries);
                        if (parts.Length == 2 && !string.IsNullOrWhiteSpace(parts[0]) && !string.IsNullOrWhiteSpace(parts[1]))
                            result[parts[0]] = parts[1];
                    }
                }
                // Load OpenFieldRbrMap from OpenFields.ndjson
                string openFieldRbrMapValue = firstRow != null ? firstRow.GetValueOrDefault("OpenFieldRbrMap") : null;
                // Uses the same "name:value" pair format. The names here are composite
                // "Field|LineItem" keys, which may themselves contain a pipe.
                if (!string.IsNullOrWhiteSpace(openFieldRbrMapValue))
                {
                    var rbrPairs = openFieldRbrMapValue.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    foreach (var pair in rbrPairs)
                    {
                        var parts = pair.Split(':', 2, StringSplitOptions.TrimEntries);
                        if (parts.Length == 2 && !string.IsNullOrWhiteSpace(parts[0]) && !string.IsNullOrWhiteSpace(parts[1]))
                            rbrMap[parts[0]] = parts[1];
                    }
                }
                logger.Information("Loaded {Count} open-field column mappings and {RbrCount} RBR mappings for ElementId={ElementId}, TypeDimCol={TypeDimCol}", result.Count, rbrMap.Count, elementId, typeDimCol);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to load OpenFieldsCols display names for ElementId={ElementId}", elementId);
            }
            return (result, typeDimCol, rbrMap);
        }

        /// <summary>
        /// For example, ("R", "Db", "E1", "v2") gives R/Db/E1/v2, while a null or blank version
        /// gives R/Db/E1.
        /// </summary>
        private static string GetElementFolder(string repositoryPath, string xmlDbPath, string elementId, string versionSelected)
        {
            return !string.IsNullOrWhiteSpace(versionSelected)
                ? Path.Combine(repositoryPath, xmlDbPath, elementId, versionSelected)
                : Path.Combine(repositoryPath, xmlDbPath, elementId);
        }

        /// <summary>
        /// Picks the master-data row for a DimId. When several rows share it, the raw line-item key
        /// narrows the choice by RBR code.
        /// </summary>
        private static DimensionDetail? ResolveMasterData(
            List<DimensionDetail> masterDataCache, string dimId, string rawLineItemKey)
        {
            var matchingRows = masterDataCache
                .Where(d => d.DimId.Equals(dimId, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // No match returns null and a single match is returned directly, without looking at
            // the line-item key.
            if (matchingRows.Count <= 1) return matchingRows.FirstOrDefault();
            // Only the last part of the split key is used, and only when the key splits into at
            // least two parts.
            var subKeyParts = TypeDimKey.Split(rawLineItemKey ?? string.Empty);
            string subDimValue = subKeyParts.Length > 1 ? subKeyParts[^1] : string.Empty;
            // With sub value 0010, the first row whose RBRCode contains 0010, ignoring case, is
            // chosen. With no sub value or no containing row, the first matching row is used.
            return string.IsNullOrWhiteSpace(subDimValue)
                ? matchingRows.First()
                : matchingRows.FirstOrDefault(d => !string.IsNullOrWhiteSpace(d.RBRCode) &&
                                                   d.RBRCode.Contains(subDimValue, StringComparison.OrdinalIgnoreCase))
                  ?? matchingRows.First();
        }
        /// <summary>
        /// Builds the case-insensitive label map behind every header() lookup. Missing files,
        /// missing rows and errors all yield an empty map, so the raw keys are shown instead.
        /// </summary>
        public Dictionary<string, string> LoadHeaderMapping()
        {
            var headerMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The two settings are joined by plain concatenation, so a separator between them
                // has to come from the configured values.
                string filePath = Path.Combine(_config["RepositoryPath"] + _config["XmlDataBasePath"], "IDealConfig.xml");
                if (!File.Exists(filePath))
                {
                    logger.Warning("IDealConfig.xml not found at {Path}", filePath);
                    return headerMap;
                }
                var doc = CommonClass.ClsParallelFileOperations.GetXDocument(filePath);
                // Find the first <Row> with Name="HTMLHeaderConfig"
                var headerRow = doc.Descendants("Row")
                    .FirstOrDefault(r => (string)r.Attribute("Name") == "HTMLHeaderConfig");
                if (headerRow != null)
                {
                    foreach (var attr in headerRow.Attributes())
                    {
                        // Every attribute except Id and Name becomes a label. For example,
                        // RegexHeader="Regex checks" maps the key RegexHeader to that text.
                        if (!attr.Name.LocalName.Equals("Id", StringComparison.OrdinalIgnoreCase) &&
                            !attr.Name.LocalName.Equals("Name", StringComparison.OrdinalIgnoreCase))
                        {
                            headerMap[attr.Name.LocalName] = attr.Value;
                        }
                    }
                    logger.Information("Loaded {Count} header mappings from IDealConfig.xml", headerMap.Count);
                }
                else
                {
                    logger.Warning("No <Row Name='HTMLHeaderConfig'> found in IDealConfig.xml");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error reading IDealConfig.xml for HTML header configuration");
            }
            return headerMap;
        }
        public bool GetIsExcelByReturnCode(string returnCode, bool isNonXbrl = false)
        {
            // The return list file is chosen by the flag computed by the callers from the return
            // code.
            string xmlFileName = isNonXbrl ? "NonXBRLReturns.xml" : "Returns.xml";
            string fullPath = Path.Combine(_config["RepositoryPath"]!, _config["XmlDataBasePath"]!, xmlFileName);
            XDocument bd = CommonClass.ClsParallelFileOperations.GetXDocument(fullPath);
            var matchedRow = bd.Descendants("Return")
                .FirstOrDefault(x => x.Attribute("Id")?.Value == returnCode);
            // An unknown return code gives false. An IsExcel value other than true or false text
            // makes Convert.ToBoolean throw a FormatException.
            return matchedRow is not null
                ? Convert.ToBoolean(matchedRow.Attribute("IsExcel")?.Value ?? "false")
                : false;
        }
        /// <summary>
        /// Collects the sheet names of one database table across every Excel return that contains
        /// the element, de-duplicated ignoring case and kept in first-seen order.
        /// </summary>
        public List<string> GetExcelSheetNamesByDbTable(string elementId, string dbTableName, DateTime reportDate)
        {
            var returnCodes = GetReturnCodesByElementId(elementId);
            var result = new List<string>();
            foreach (var returnCode in returnCodes)
            {
                // int.Parse throws for a non-numeric return code, and this method does not catch
                // it.
                int returnCodeInt = int.Parse(returnCode);
                // For example, 1500 and 5500 read NonXBRLReturns.xml, while 3000 and 5000 read
                // Returns.xml.
                bool isNonXbrlReturn = returnCodeInt < 2000 || returnCodeInt > 5000;
                var isExcel = GetIsExcelByReturnCode(returnCode, isNonXbrlReturn);
                if (isExcel)
                {
                    string returnPath = Path.Combine(_config["RepositoryPath"]!, _config["XmlDataBasePath"]!, returnCode);
                    // Codes from 5000 up to 6999 keep their files in a version subfolder chosen
                    // from the report date. The base return folder is used when no version is
                    // found.
                    if (returnCodeInt >= 5000 && returnCodeInt < 7000)
                    {
                        var clsNonXBRLReturn = new WebiDEAL.Models.ClsNonXBRLReturn(_config);
                        string? fileVersion = clsNonXBRLReturn.SelectVersionFromReportingDate(returnCodeInt, reportDate);
                        if (!string.IsNullOrWhiteSpace(fileVersion))
                        {
                            returnPath = Path.Combine(returnPath, fileVersion);
                        }
                    }
                    string duckXmlPath = Path.Combine(returnPath, "XML_Query_Excel_DuckDB.xml");
                    if (!File.Exists(duckXmlPath))
                    {
                        logger.Warning("DuckDB query file not found for return {ReturnCode} at {XmlPath}", returnCode, duckXmlPath);
                        continue;
                    }
                    // Only the first Row with an exactly matching dbTableName is used. Returns
                    // without such a row contribute nothing.
                    var matchedRow = CommonClass.ClsParallelFileOperations.GetXDocument(duckXmlPath).Descendants("Row")
                        .FirstOrDefault(x => (string)x.Attribute("dbTableName")! == dbTableName);
                    if (matchedRow == null)
                        continue;
                    var selectQueries = matchedRow.Descendants("SelectQuery").Select(x => x.Value);
                    foreach (var selQuery in selectQueries)
                    {
                        // Captures the quoted text after "sheet =" in each query, ignoring case.
                        // For example, "sheet = 'Balance'" yields Balance.
                        var sheetMatches = System.Text.RegularExpressions.Regex.Matches(
                            selQuery,
                            @"sheet\s*=\s*'([^']+)'",
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        foreach (System.Text.RegularExpressions.Match match in sheetMatches)
                        {
                            string sheetName = match.Groups[1].Value.Trim();
                            if (!result.Contains(sheetName, StringComparer.OrdinalIgnoreCase))
                                result.Add(sheetName);
                        }
                    }
                }
            }
            return result;
        }
        public List<string> GetReturnCodesByElementId(string elementId)
        {
            // Compares the element Id's text to elementId exactly, so any difference in case or
            // formatting finds no returns.
            return new WebiDEAL.Models.ClsSdmxGenModel(_config).GetReturns()
                .Where(r => r.Elements.Any(e => e.Id.ToString() == elementId))
                .Select(r => r.Id.ToString())
                .Distinct()
                .ToList();
        }
        /// <summary>
        /// True as soon as any return containing the element is marked IsExcel. An element found in
        /// no return is not Excel.
        /// </summary>
        public bool IsExcelReturnByElementId(string elementId)
        {
            var returnCodes = GetReturnCodesByElementId(elementId);
            if (returnCodes.Count == 0)
                return false;
            foreach (var returnCode in returnCodes)
            {
                int returnCodeInt = int.Parse(returnCode);
                bool isNonXbrlReturn = returnCodeInt < 2000 || returnCodeInt > 5000;
                if (GetIsExcelByReturnCode(returnCode, isNonXbrlReturn))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the column names from the first return whose TabelMapping.xml has a row for the
        /// table with at least one non-blank name. It returns three empty strings when none does.
        /// </summary>
        public (string CodeColName, string DesColName, string TypeDimCol) GetTableDescriptionFromAllReturns(string elementId, string rbrTableName, DateTime rdate)
        {
            var returnCodes = GetReturnCodesByElementId(elementId);
            foreach (var returnCode in returnCodes)
            {
                string returnPath = returnCode;
                // TryParse lets a non-numeric code use its plain folder instead of throwing. Codes
                // from 5000 to 6999 add the report-date version folder.
                if (int.TryParse(returnCode, out int returnCodeInt) && returnCodeInt >= 5000 && returnCodeInt < 7000)
                {
                    var clsNonXBRLReturn = new WebiDEAL.Models.ClsNonXBRLReturn(_config);
                    string? fileVersion = clsNonXBRLReturn.SelectVersionFromReportingDate(returnCodeInt, rdate);
                    if (!string.IsNullOrWhiteSpace(fileVersion))
                    {
                        returnPath = returnCode + @"\" + fileVersion;
                    }
                }
                string basePath = Path.Combine(_config["RepositoryPath"]!, _config["XmlDataBasePath"]!, returnPath);
                if (!Directory.Exists(basePath))
                {
                    logger.Warning("Directory not found: {BasePath} for return {ReturnCode}", basePath, returnCode);
                    continue;
                }
                var mappingFile = Path.Combine(basePath, "TabelMapping.xml");
                if (!File.Exists(mappingFile))
                {
                    logger.Warning("TabelMapping.xml not found: {MappingFile} for return {ReturnCode}", mappingFile, returnCode);
                    continue;
                }
                try
                {
                    // Parse errors in one return's mapping file are caught below, and the search
                    // moves on to the next return.
                    XDocument doc = XDocument.Load(mappingFile);
                    XElement? row = doc.Descendants("Row").FirstOrDefault(r => r.Attribute("TableName")?.Value == rbrTableName);
                    if (row is not null)
                    {
                        var codeColName = row.Attribute("CodeColName")?.Value;
                        var desColName = row.Attribute("DesColName")?.Value;
                        var typeDimCol = row.Attribute("IdentifierColName")?.Value;
                        // A row whose three attributes are all blank is treated as no match, so
                        // the search continues with later returns.
                        if (!string.IsNullOrWhiteSpace(codeColName) || !string.IsNullOrWhiteSpace(desColName) || !string.IsNullOrWhiteSpace(typeDimCol))
                        {
                            logger.Information("Found mapping for table {Table}: CodeCol={CodeCol}, DesCol={DesCol}, TypeDimCol={TypeDimCol}", rbrTableName, codeColName, desColName, typeDimCol);
                            return (codeColName ?? string.Empty, desColName ?? string.Empty, typeDimCol ?? string.Empty);
                        }
                    }
                    logger.Warning("No matching Row or empty columns found for table {Table} in {File}", rbrTableName, mappingFile);
                }
                catch (Exception ex)
                {
                    logger.Warning(ex, "Error reading {MappingFile} for table {Table}", mappingFile, rbrTableName);
                    continue;
                }
            }
            logger.Warning("No table mapping found for element {ElementId}, table {TableName}", elementId, rbrTableName);
            return (string.Empty, string.Empty, string.Empty);
        }
        private static string Enc(string? value)
        {
            // Null becomes an empty string before encoding, so missing values render as empty
            // cells.
            return WebUtility.HtmlEncode(value ?? string.Empty);
        }
        private bool IsNumeric(string value)
        {
            // "0010" counts as numeric, while "" and "12a" do not. char.IsDigit also accepts
            // non-ASCII Unicode decimal digits.
            return !string.IsNullOrWhiteSpace(value) && value.All(char.IsDigit);
        }
    }
}
