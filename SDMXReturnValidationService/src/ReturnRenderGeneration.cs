/*
 * Fills one return's Excel workbook from landing fact tables, starting from a per-return template
 * copied into the render folder. RenderingProcessor drives the run. For each ExcelMapping.xml row,
 * ProcessMapping expands template row blocks once per distinct dimension value and collects mapped
 * observations into shared dictionaries. After all rows are expanded, BuildEbrIndex locates
 * EBR-code placeholder cells. FillExcelForUnmappedElements and FillExcelForMappedValues then
 * overwrite those cells in place, followed by the general-information sheet and the plain-number
 * columns. In per-element mode the run also blanks other elements' leftover codes and highlights
 * the cells it wrote, and the index must be built only after rows are duplicated.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using CommonClass;
using Microsoft.Extensions.Configuration;
using WebiDEAL.Models;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using ILogger = Serilog.ILogger;

namespace SDMXReturnValidationService;

/// <summary>
/// Renders return workbooks with NPOI, reading layout rules from XML files under the configured
/// repository and fact rows through the SQL helper classes.
/// </summary>
public class ReturnRenderGeneration
{
    /// <summary>
    /// Shared Serilog logger for every instance of the class.
    /// </summary>
    private static readonly ILogger                      logger           = Serilog.Log.Logger;
    /// <summary>
    /// Candidate names for the general-information sheet, tried in this order; the first sheet
    /// found in the workbook is used.
    /// </summary>
    private static readonly string[]                     GeneralInfoSheetNames = { "GENERAL_INFORMATION", "GEN_INFO", "GEN INFO", "GenInfo" };
    /// <summary>
    /// Configuration source for repository paths, the default provider id and the SQL and
    /// bank-detail helpers.
    /// </summary>
    private readonly        IConfiguration               _config;
    /// <summary>
    /// Vets table and column names before they are spliced into SQL text: a leading letter, then
    /// letters, digits or underscores, 128 characters at most. Because table names are checked with
    /// the 13-character "LND_FACT_EBR_" prefix attached, a bare table name may be at most 115
    /// characters.
    /// </summary>
    private static readonly Regex                        ValidIdentifier  = new(@"^[A-Za-z][A-Za-z0-9_]{0,127}$", RegexOptions.Compiled);

    /// <summary>
    /// Keeps the configuration for path lookups and for the SQL and bank-detail helpers built per
    /// query.
    /// </summary>
    public ReturnRenderGeneration(IConfiguration configuration)
    {
        _config = configuration;
    }
    /// <summary>
    /// Builds one rendered workbook and returns true once it is written. It returns false when the
    /// EBR index or the unified mapping comes out empty, or when any exception is caught. The two
    /// argument checks sit outside the try block, so their exceptions reach the caller. A
    /// targetElementId switches on per-element mode, which filters the mappings, cleans up other
    /// elements' codes and highlights written cells.
    /// </summary>
    public bool RenderingProcessor(
        List<WebiDEAL.Models.ClsSdmxGenModel.ElementMetadata> allReturnElements,
        ClsInstanceLog instanceLog,
        out string baseFileName,
        string returnIdOverride = null,
        int? targetElementId = null,
        List<WebiDEAL.Models.ClsSdmxGenModel.ElementMetadata> fullReturnElementsForCleanup = null)
    {
        // Assigned before anything can fail so the out parameter is always set; it holds the
        // partial or full file name reached before any failure.
        baseFileName = string.Empty;

        // An empty element list is rejected outright rather than producing a template-only file.
        if (allReturnElements == null || allReturnElements.Count == 0)
        {
            throw new ArgumentException("Element list is empty", nameof(allReturnElements));
        }

        // The override selects the TEMPLATE/EBR_MAPPING/RENDER paths; otherwise the instance's FormId is used.
        var returnId = string.IsNullOrWhiteSpace(returnIdOverride) ? instanceLog.FormId.ToString() : returnIdOverride;
        // Guards the override path as well as a FormId whose string form is blank.
        if (string.IsNullOrWhiteSpace(returnId))
        {
            throw new ArgumentException("returnId cannot be null or empty", nameof(returnId));
        }
        // The reporting date filters every fact query in this run.
        var rDate = instanceLog.ReportingDate;
        // Declared outside the try block so the finally block can close it whatever path is taken.
        IWorkbook workbook = null;

        try
        {
            // Missing path settings become empty strings, so Path.Combine simply drops that
            // segment.
            var repositoryPath = _config["RepositoryPath"] ?? string.Empty;
            var databasePath   = _config["XmlDataBasePath"]    ?? string.Empty;
            var renderPath     = _config["RenderPath"]         ?? string.Empty;
            // A non-numeric DBConnProviderID makes int.Parse throw; the catch below turns that
            // into a false result.
            var providerId     = int.Parse(_config["DBConnProviderID"] ?? "0");

            // For a returnId of "100" this resolves to
            // <repository>/<database>/100/100_Template.xlsx.
            var templatePath = Path.Combine(repositoryPath, databasePath, returnId, $"{returnId}_Template.xlsx");
            var outputDir    = Path.Combine(repositoryPath, renderPath, returnId);
            // Every "_Instance" in the instance document name becomes "_Render". For example,
            // "R_Instance.xml" gives "R_Render", then "R_Render_ELEM5" when element 5 is targeted,
            // and finally "R_Render_ELEM5.xlsx".
            baseFileName = Path.GetFileNameWithoutExtension(instanceLog.SDMXDocPath).Replace("_Instance", "_Render");
            if (targetElementId.HasValue)
            {
                baseFileName += $"_ELEM{targetElementId.Value}";
            }
            baseFileName += ".xlsx";
            var outputPath = Path.Combine(outputDir, baseFileName);

            // The template is copied over any earlier render of the same name. The copy is then
            // loaded, changed in memory and written back over itself near the end.
            Directory.CreateDirectory(outputDir);
            File.Copy(templatePath, outputPath, overwrite: true);

            // The read stream is closed right after loading, so the later FileMode.Create write on
            // the same path is not blocked.
            using (var fs = new FileStream(outputPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                workbook = new XSSFWorkbook(fs);
            }

            logger.Information("Starting RenderingProcessor for ReturnId [{returnId}]", returnId);

            // All ExcelMapping.xml Row elements; the list is empty when the file is missing or has
            // no root.
            var allMappings = ReadExcelMapping(Path.Combine(repositoryPath, databasePath, returnId));

            // Individual mode: restrict the mapping iteration to the single requested element.
            // allMappingsFile preserves the full ExcelMapping.xml rows for the cross-element
            // cleanup pass below, since `allMappings` is filtered to just the requested element.
            var allMappingsFile = allMappings;
            if (targetElementId.HasValue)
            {
                // Rows without a parsable ElementId are dropped here, so in per-element mode only
                // rows naming the target element are processed.
                allMappings = allMappings.Where(m =>
                    m.Attribute("ElementId") != null &&
                    int.TryParse(m.Attribute("ElementId").Value, out var eid) &&
                    eid == targetElementId.Value).ToList();
            }

            // Ids of elements whose values come through ExcelMapping.xml; the generic per-element
            // fill skips these ids.
            var mappedElementIds = allMappings
                .Select(x => int.TryParse(x.Attribute("ElementId")?.Value, out var eid) ? eid : (int?)null)
                .Where(eid => eid.HasValue)
                .Select(eid => eid.Value)
                .ToHashSet();

            // Maps an EBR code to the element name that alone may write that code's cell.
            var customRenderingMap = ReadCustomRenderingMap(Path.Combine(repositoryPath, databasePath, returnId));
            if (customRenderingMap.Count > 0)
            {
                // Elements carved out for custom rendering must not remain in mappedElementIds,
                // so they still go through the generic unmapped-element fill.
                var customElementIds = allReturnElements
                    .Where(e => customRenderingMap.Values.Contains(e.Name, StringComparer.OrdinalIgnoreCase))
                    .Select(e => e.Id);
                // ExceptWith mutates the set in place, so the removal applies to every later use
                // of mappedElementIds.
                mappedElementIds.ExceptWith(customElementIds);
            }

            // Open-dimension column name mapped to its target column, either as an offset from the
            // value cell or as an absolute column index.
            var openDimensionColumnOffsets = ReadOpenDimensionColumnOffsets(Path.Combine(repositoryPath, databasePath, returnId));

            // Keyed "folder|sheet|table|RBR" for fact rows and "folder|sheet|DIM|ebr.n" for
            // dimension labels. Each value is the EBR text to look up plus the value to write.
            var rbrToObsMap       = new Dictionary<string, (string MappedRBR, object OBS_VALUE)>();
            // Companion open-dimension values that travel with each rbrToObsMap entry.
            var rbrToCompanionMap = new Dictionary<string, List<(string Column, object Value)>>();
            // RBR codes allowed to fill an EBR code that several RBR codes of the same element map
            // to.
            var rbrList           = ReadRbrList(Path.Combine(repositoryPath, databasePath, returnId));
            // Tables named by more than one dimElement; their rows are split between sheets by the
            // sheet-name suffix.
            var sharedDbTableNames = GetSharedDbTableNames(allMappings);
            // Passed by ref so that every mapping merges into one accumulated table. Each
            // ProcessMapping call scans only the rows it appended.
            DataTable dbTable     = null;

            foreach (var map in allMappings)
            {
                // Fall back to the parent's provider for mappings written without ElementId.
                var elementProviderId = providerId;
                // Mappings without a parsable ElementId keep the configured default provider.
                if (int.TryParse(map.Attribute("ElementId")?.Value, out var elementId))
                {
                    elementProviderId = ResolveElementProviderId(repositoryPath, databasePath, elementId, providerId);
                }

                // Expands rows on the mapped sheet and fills rbrToObsMap and rbrToCompanionMap. An
                // exception thrown inside aborts the whole render through the outer catch.
                ProcessMapping(map, workbook, rDate, elementProviderId,
                    repositoryPath, databasePath,
                    ref dbTable, rbrToObsMap, sharedDbTableNames, openDimensionColumnOffsets,
                    rbrToCompanionMap, returnId);
            }

            // Remove the helper column before rendering.
            if (dbTable != null && dbTable.Columns.Contains("ModifiedRBR"))
            {
                // ModifiedRBR only marks which rows were already suffixed, and nothing after the
                // mapping loop reads it.
                dbTable.Columns.Remove("ModifiedRBR");
            }

            // Built only now, after every row duplication and deletion, so that copied
            // placeholders such as "123.2" are indexed at their final positions.
            var ebrIndex = BuildEbrIndex(workbook);

            // Returning false here leaves the unfilled template copy on disk, because the workbook
            // is never written back.
            if (ebrIndex.Count == 0)
            {
                logger.Warning("EBR index empty for ReturnId [{ReturnId}].", returnId);
                return false;
            }

            // Keyed "elementId|RBR" and case-insensitive, with integer EBR codes as values.
            var unifiedMapping = BuildUnifiedMapping(repositoryPath, databasePath, allReturnElements);
            if (unifiedMapping.Count == 0)
            {
                logger.Warning("EBR mapping is empty for ReturnId [{ReturnId}]. Excel will be generated without values.", returnId);
                return false;
            }

            // Per element, the EBR codes that more than one RBR code maps to; this feeds the
            // RbrList filter in the generic fill.
            var duplicatedEbrCodesByElement = BuildDuplicatedEbrCodesByElement(repositoryPath, databasePath, allReturnElements);

            // Individual mode: record each cell this call writes so it can be highlighted afterwards.
            var ownedCellPositions = targetElementId.HasValue ? new HashSet<(string SheetName, int RowIndex, int CellIndex)>() : null;

            // Runs before the mapped fill, so a mapped value that resolves to the same cell
            // overwrites the generic value.
            FillExcelForUnmappedElements(
                allReturnElements, mappedElementIds, rDate, providerId,
                unifiedMapping, ebrIndex, workbook, customRenderingMap, openDimensionColumnOffsets,
                duplicatedEbrCodesByElement, rbrList, ownedCellPositions);

            // Writes the values and dimension labels gathered by ProcessMapping, together with
            // their open-dimension companions.
            FillExcelForMappedValues(
                rbrToObsMap, ebrIndex, workbook, rbrToCompanionMap, openDimensionColumnOffsets,
                ownedCellPositions);

            // In per-element mode the name written is that of the first element in
            // allReturnElements.
            FillGeneralInformationSheet(workbook, instanceLog, allReturnElements, rDate, providerId,
                individualElementName: targetElementId.HasValue ? allReturnElements.FirstOrDefault()?.Name : null);

            // Uses the possibly filtered allMappings, so in per-element mode only the target
            // element's PlainNumberColumn rules run.
            ApplyPlainNumberColumns(allMappings, workbook);

            // Individual per-element mode only: blank the template EBR codes that belong to every
            // OTHER element of the return, so this element's workbook does not carry them.
            if (targetElementId.HasValue && fullReturnElementsForCleanup != null && fullReturnElementsForCleanup.Count > 0)
            {
                // Keys for every element of the return, so the codes that belong to the other
                // elements can be found.
                var fullUnifiedMapping = BuildUnifiedMapping(repositoryPath, databasePath, fullReturnElementsForCleanup);
                // The trailing bar makes the prefix exact: "5|" matches keys for element 5 but
                // never "15|…" or "50|…".
                var targetPrefix = $"{targetElementId.Value}|";

                // Case-insensitive lookup of the sheets in the workbook, used to ignore mapping
                // sheet names the template lacks.
                var keptSheetsByName = new Dictionary<string, ISheet>(StringComparer.OrdinalIgnoreCase);
                for (var sheetIndex = 0; sheetIndex < workbook.NumberOfSheets; sheetIndex++)
                {
                    var keptSheet = workbook.GetSheetAt(sheetIndex);
                    keptSheetsByName[keptSheet.SheetName] = keptSheet;
                }

                // Built from the unfiltered mapping rows so the other elements' sheets are known
                // too. Both SheetName and TotalSheetName count as an element's sheets.
                var sheetNamesByElement = new Dictionary<int, HashSet<string>>();
                foreach (var mapping in allMappingsFile)
                {
                    if (!int.TryParse(mapping.Attribute("ElementId")?.Value, out var mappingElementId))
                    {
                        continue;
                    }

                    if (!sheetNamesByElement.TryGetValue(mappingElementId, out var elementSheetNames))
                    {
                        elementSheetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        sheetNamesByElement[mappingElementId] = elementSheetNames;
                    }

                    var mappingSheetName = mapping.Attribute("SheetName")?.Value;
                    if (!string.IsNullOrWhiteSpace(mappingSheetName))
                    {
                        elementSheetNames.Add(mappingSheetName);
                    }

                    var mappingTotalSheetName = mapping.Attribute("TotalSheetName")?.Value;
                    if (!string.IsNullOrWhiteSpace(mappingTotalSheetName))
                    {
                        elementSheetNames.Add(mappingTotalSheetName);
                    }
                }

                // Each entry is one RBR-to-EBR pair of some element; the target element's own
                // pairs are skipped.
                foreach (var otherEntry in fullUnifiedMapping)
                {
                    if (otherEntry.Key.StartsWith(targetPrefix, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var otherEbrCode = otherEntry.Value;

                    // The index was built before the fills, so a matching position may already
                    // hold a value. The check below blanks the cell only when it still shows the
                    // bare placeholder code.
                    foreach (var indexEntry in ebrIndex.Where(x => x.Key.KeyCode == otherEbrCode && keptSheetsByName.ContainsKey(x.Key.SheetName)))
                    {
                        var (cellSheetName, cellRow, cellCol) = indexEntry.Value;
                        var leftoverCell = keptSheetsByName[cellSheetName].GetRow(cellRow)?.GetCell(cellCol);
                        // The integer code is widened to double, so a placeholder cell holding
                        // exactly 123 matches code 123.
                        if (leftoverCell != null && leftoverCell.CellType == CellType.Numeric && leftoverCell.NumericCellValue == otherEbrCode)
                        {
                            leftoverCell.SetCellValue(string.Empty);
                        }
                    }

                    // The other element's total variant ("<ebr>.1") on its own sheets.
                    var otherElementKey = otherEntry.Key.Split('|', 2)[0];
                    if (!int.TryParse(otherElementKey, out var otherElementId)
                        || !sheetNamesByElement.TryGetValue(otherElementId, out var otherSheetNames))
                    {
                        continue;
                    }

                    // Builds the total variant from the code text, so 123 becomes 123.1.
                    if (!double.TryParse($"{otherEbrCode}.1", NumberStyles.Float, CultureInfo.InvariantCulture, out var otherEbrTotalVariant))
                    {
                        continue;
                    }

                    // The total variant is blanked only on sheets mapped to that other element,
                    // not across the whole workbook.
                    foreach (var otherSheetName in otherSheetNames)
                    {
                        if (!keptSheetsByName.ContainsKey(otherSheetName))
                        {
                            continue;
                        }

                        foreach (var indexEntry in ebrIndex.Where(x => x.Key.KeyCode == otherEbrTotalVariant
                                     && string.Equals(x.Key.SheetName, otherSheetName, StringComparison.OrdinalIgnoreCase)))
                        {
                            var (cellSheetName, cellRow, cellCol) = indexEntry.Value;
                            var leftoverCell = keptSheetsByName[cellSheetName].GetRow(cellRow)?.GetCell(cellCol);
                            if (leftoverCell != null && leftoverCell.CellType == CellType.Numeric && leftoverCell.NumericCellValue == otherEbrTotalVariant)
                            {
                                leftoverCell.SetCellValue(string.Empty);
                            }
                        }
                    }
                }

                // Other elements' IndependentMap codes on the dimension row of their mapped sheets.
                foreach (var mapping in allMappingsFile)
                {
                    // A second cleanup pass over mapping rows of the other elements, aimed at the
                    // dimension header codes listed in IndependentMap.
                    var mappingElementIdText = mapping.Attribute("ElementId")?.Value;
                    if (string.IsNullOrWhiteSpace(mappingElementIdText)
                        || !int.TryParse(mappingElementIdText, out var mappingElementId)
                        || mappingElementId == targetElementId.Value)
                    {
                        continue;
                    }

                    var mappingSheetName = mapping.Attribute("SheetName")?.Value;
                    if (string.IsNullOrWhiteSpace(mappingSheetName) || !keptSheetsByName.ContainsKey(mappingSheetName))
                    {
                        continue;
                    }

                    var independentMap = mapping.Attribute("IndependentMap")?.Value;
                    if (string.IsNullOrWhiteSpace(independentMap))
                    {
                        continue;
                    }

                    // Tokens that do not parse are skipped. A row whose tokens all fail to parse
                    // is ignored entirely.
                    var independentCodes = new HashSet<double>();
                    foreach (var token in independentMap.Split('|', StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (double.TryParse(token, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var independentCode))
                        {
                            independentCodes.Add(independentCode);
                        }
                    }

                    if (independentCodes.Count == 0)
                    {
                        continue;
                    }

                    var mappingSheet = keptSheetsByName[mappingSheetName];
                    var dimElementIdRaw = mapping.Attribute("DimElementId")?.Value ?? string.Empty;

                    // Reads only the start-row number of each dimElement, for example 10 from
                    // "7:B-10#B-12$COL^TBL". That number is treated as 1-based.
                    foreach (var dimElement in dimElementIdRaw.Split('|', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var subParts = dimElement.Split(':', 2);
                        if (subParts.Length < 2)
                        {
                            continue;
                        }

                        var cellAndDb = subParts[1].Split('$');
                        if (cellAndDb.Length < 2)
                        {
                            continue;
                        }

                        var cellSplit = cellAndDb[0].Split('#');
                        var startSplit = cellSplit[0].Split('-');
                        if (startSplit.Length < 2 || !int.TryParse(startSplit[1], out var dimRowNumber))
                        {
                            continue;
                        }

                        var dimExcelRow = mappingSheet.GetRow(dimRowNumber - 1);
                        if (dimExcelRow == null)
                        {
                            continue;
                        }

                        // Scans every cell of that row and blanks those still holding one of the
                        // independent codes.
                        for (var dimCellIndex = 0; dimCellIndex <= dimExcelRow.LastCellNum; dimCellIndex++)
                        {
                            var dimCell = dimExcelRow.GetCell(dimCellIndex);
                            if (dimCell != null && dimCell.CellType == CellType.Numeric && independentCodes.Contains(dimCell.NumericCellValue))
                            {
                                dimCell.SetCellValue(string.Empty);
                            }
                        }
                    }
                }
            }

            // Highlighting runs last so that no later value write or cleanup replaces the cell
            // styles set here.
            if (targetElementId.HasValue && ownedCellPositions is { Count: > 0 })
            {
                // Apply style after all value-writing passes (including cleanup) so final fills and number formats are preserved.
                var independentFillStyles = new Dictionary<short, ICellStyle>();
                foreach (var (sheetName, rowIndex, cellIndex) in ownedCellPositions)
                {
                    var sheet = workbook.GetSheet(sheetName);
                    var row = sheet?.GetRow(rowIndex);
                    var cell = row?.GetCell(cellIndex);
                    if (cell == null)
                    {
                        continue;
                    }

                    var styleKey = cell.CellStyle.Index;
                    if (!independentFillStyles.TryGetValue(styleKey, out var independentFillStyle))
                    {
                        independentFillStyle = workbook.CreateCellStyle();
                        // Cloning first keeps the borders, fonts and number format, so only the
                        // fill changes.
                        independentFillStyle.CloneStyleFrom(cell.CellStyle);

                        if (independentFillStyle is XSSFCellStyle independentFillXssfStyle)
                        {
                            // XSSF styles take an explicit color built from the byte array; any
                            // other workbook type falls back to an indexed color.
                            independentFillXssfStyle.SetFillForegroundColor(new XSSFColor(new byte[] { 255, 184, 204, 228 }));
                        }
                        else
                        {
                            independentFillStyle.FillForegroundColor = IndexedColors.LightBlue.Index;
                        }

                        // A solid pattern is needed, or the foreground color does not show.
                        independentFillStyle.FillPattern = FillPattern.SolidForeground;
                        independentFillStyles[styleKey] = independentFillStyle;
                    }

                    cell.CellStyle = independentFillStyle;
                }
            }

            // FileMode.Create truncates the copied template before the modified workbook is
            // written.
            using (var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                workbook.Write(fs);
            }

            logger.Information("RenderingProcessor completed successfully for ReturnId [{returnId}]", returnId);
            return true;
        }
        catch (Exception ex)
        {
            // This log uses FormId even when an override returnId was in effect.
            logger.Error(ex, "RenderingProcessor failed for ReturnId [{returnId}]", instanceLog.FormId);
            return false;
        }
        finally
        {
            // Runs on success, on a false return and on an exception alike. The workbook is null
            // only if the failure came before loading.
            workbook?.Close();
        }
    }

    /// <summary>
    /// Counts how many dimElement entries, across all given mapping rows, name each table after
    /// '^'. A table named by two or more entries is returned as shared. For example, two entries
    /// ending "^LOANS" make LOANS shared, while one ending "^DEPOSITS" does not.
    /// </summary>
    private static HashSet<string> GetSharedDbTableNames(List<XElement> mappings)
    {
        var tableVariantCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var map in mappings)
        {
            // Entries are split the same way ProcessMapping splits them, so both methods agree on
            // which table a part names.
            var dimElement = map.Attribute("DimElementId")?.Value ?? string.Empty;
            foreach (var part in dimElement.Split('|', StringSplitOptions.RemoveEmptyEntries))
            {
                var subParts = part.Split(':', 2);
                if (subParts.Length < 2)
                {
                    continue;
                }

                var cellAndDb = subParts[1].Split('$');
                if (cellAndDb.Length < 2)
                {
                    continue;
                }

                var dbParts = cellAndDb[1].Split('^');
                if (dbParts.Length < 2)
                {
                    continue;
                }

                var tableName = dbParts[1];
                // Table names are counted case-insensitively, so "loans" and "LOANS" add to the
                // same count.
                tableVariantCount[tableName] = tableVariantCount.TryGetValue(tableName, out var count) ? count + 1 : 1;
            }
        }

        return tableVariantCount
            .Where(kv => kv.Value > 1)
            .Select(kv => kv.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    // Process a single <Row> from ExcelMapping.xml
    private void ProcessMapping(
        XElement map,
        IWorkbook workbook,
        DateTime rDate,
        int providerId,
        string repositoryPath,
        string databasePath,
        ref DataTable dbTable,
        Dictionary<string, (string MappedRBR, object OBS_VALUE)> rbrToObsMap,
        HashSet<string> sharedDbTableNames,
        Dictionary<string, (bool IsAbsolute, int Offset)> openDimensionColumnOffsets = null,
        Dictionary<string, List<(string Column, object Value)>> rbrToCompanionMap = null,
        string returnId = null)
    {
        // Each attribute defaults to empty, apart from TotalSheetName, which falls back to
        // SheetName so that total rows go to the main sheet.
        var sheetName = map.Attribute("SheetName")?.Value ?? string.Empty;
        var totalSheetName = map.Attribute("TotalSheetName")?.Value ?? sheetName;
        var dimElementId = map.Attribute("DimElementId")?.Value ?? string.Empty;
        if (string.IsNullOrWhiteSpace(dimElementId))
        {
            // This exception is not caught here, so one bad mapping row fails the whole render
            // through RenderingProcessor's catch.
            throw new InvalidDataException("DimElementId is required when IsTypeDim=true. SheetName='" + sheetName + "'");
        }
        var dimElements = dimElementId.Split('|', StringSplitOptions.RemoveEmptyEntries);
        // Convert.ToBoolean accepts only "true" or "false" in any case and throws on other text.
        var generateSrNo = Convert.ToBoolean(map.Attribute("IsSRNO")?.Value ?? "false");
        var independentMapAttribute = map.Attribute("IndependentMap")?.Value ?? string.Empty;
        // Pipe-separated EBR codes, matched by position with the unique columns in
        // MapUniqueColumnsToEbr.
        var independentMapPositions = string.IsNullOrWhiteSpace(independentMapAttribute)
            ? Array.Empty<string>()
            : independentMapAttribute.Split('|', StringSplitOptions.RemoveEmptyEntries);

        // Each dimElement is handled on its own: row expansion, querying, suffixing and collecting
        // values.
        foreach (var dimElement in dimElements)
        {
            var sheet = workbook.GetSheet(sheetName);
            if (sheet == null)
            {
                continue;
            }

            // Parse dimElement: "<folder>:<col>-<startRow>#<col>-<endRow>$<columns>^<table>"
            var subParts = dimElement.Split(':', 2);
            if (subParts.Length < 2)
            {
                logger.Warning("Skipping malformed dimElement (missing ':'): {DimElement}", dimElement);
                continue;
            }

            var cellAndDb = subParts[1].Split('$');
            if (cellAndDb.Length < 2)
            {
                logger.Warning("Skipping malformed dimElement (missing '$'): {DimElement}", dimElement);
                continue;
            }

            // For "7:B-10#B-12$ISO_CODE^LU_ISO", the folder is "7", the rows run from 10 to 12,
            // the column is ISO_CODE and the table is LU_ISO. The column letters before '-' are
            // not used.
            var cellRangePart = cellAndDb[0];
            var dbPart = cellAndDb[1];

            var cellSplit = cellRangePart.Split('#');
            if (cellSplit.Length < 2)
            {
                logger.Warning("Skipping malformed cell range (missing '#'): {Part}", cellRangePart);
                continue;
            }

            var startSplit = cellSplit[0].Split('-');
            var endSplit = cellSplit[1].Split('-');
            if (startSplit.Length < 2 || endSplit.Length < 2
                || !int.TryParse(startSplit[1], out var startRow)
                || !int.TryParse(endSplit[1], out var endRow))
            {
                logger.Warning("Skipping malformed row range: {Part}", cellRangePart);
                continue;
            }

            var dbSplit = dbPart.Split('^');
            if (dbSplit.Length < 2)
            {
                logger.Warning("Skipping malformed DB info (missing '^'): {Part}", dbPart);
                continue;
            }

            var dbUniqueColumnCsv = dbSplit[0];                  // e.g., "ISO_CODE,NAME"
            var dbTableName       = dbSplit[1];                  // e.g., "LU_ISO"
            var uniqueColumnNames = dbUniqueColumnCsv.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .ToArray();

            // Names that fail the identifier check skip this dimElement, so none of them reach the
            // SQL text below.
            if (!ValidIdentifier.IsMatch("LND_FACT_EBR_" + dbTableName) || uniqueColumnNames.Any(col => !ValidIdentifier.IsMatch(col)))
            {
                logger.Warning("Skipping dimElement with invalid SQL identifier(s): {Part}", dbPart);
                continue;
            }

            // dimName keeps only the database columns, while uniqueColumnNames may gain SRNO
            // below.
            var dimName      = (string[])uniqueColumnNames.Clone();
            // Comma-joined string used for the DISTINCT query
            var dimNameRaw   = string.Join(", ", uniqueColumnNames);

            var orderByRaw      = string.Empty;
            var orderByAttr     = map.Attribute("OrderBy")?.Value;
            if (!string.IsNullOrWhiteSpace(orderByAttr))
            {
                // The OrderBy attribute text is appended exactly as written in the mapping.
                orderByRaw = " ORDER BY " + orderByAttr;
            }

            // Fetch DISTINCT rows
            var distinctData = FunPubStaReturnDataTable(providerId,
                $"select DISTINCT {dimNameRaw} from LND_FACT_EBR_{dbTableName} where rdate = TO_DATE('{rDate:dd-MM-yyyy HH:mm:ss}','DD-MM-YYYY HH24:MI:SS'){orderByRaw}");

            if (generateSrNo)
            {
                if (!distinctData.Columns.Contains("SRNO"))
                {
                    distinctData.Columns.Add("SRNO", typeof(int));
                }

                // Serial numbers follow the query's row order, starting at 1, and are set before
                // the N_A and ALLS rows are removed.
                for (var i = 0; i < distinctData.Rows.Count; i++)
                {
                    distinctData.Rows[i]["SRNO"] = i + 1;
                }

                // For SDMX export, SRNO must remain part of uniqueColumn,
                // while dimName keeps only the base dbUniqueColumnCsv columns.
                uniqueColumnNames = uniqueColumnNames.Append("SRNO").ToArray();
            }

            var naCheckColumnsRaw = map.Attribute("NaCheckColumns")?.Value ?? string.Empty;
            var naCheckColumns = string.IsNullOrWhiteSpace(naCheckColumnsRaw)
                ? null
                : naCheckColumnsRaw.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();

            // Drops N_A and ALLS rows, checking only NaCheckColumns when that attribute is given.
            // The count left sets how many copies of the template block are made.
            var remainingRows = RemoveNaRows(distinctData, naCheckColumns);

            var dimSuffixLookup = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Built after the removal, so each suffix is the row's position among the rows that
            // remain. That matches the copy number DuplicateExcelRows writes into the
            // placeholders.
            for (var dimRowIndex = 0; dimRowIndex < distinctData.Rows.Count; dimRowIndex++)
            {
                var dimRow = distinctData.Rows[dimRowIndex];
                // Build col1|col2|... as the dictionary key (distinguishes compound key combinations)
                var dimKey = string.Join("|", dimName.Select(col =>
                    dimRow.Table.Columns.Contains(col) && !dimRow.IsNull(col) ? dimRow[col].ToString() : string.Empty));
                // For columns ISO_CODE and NAME with values "IN" and "India", the key is
                // "IN|India". Being the first remaining row, it gets suffix 1.
                dimSuffixLookup[dimKey] = dimRowIndex + 1;
            }

            // Duplicate the template rows once per distinct dimension row, then drop the template rows.
            DuplicateExcelRows(sheet, startRow, endRow, remainingRows);

            // Each deletion shifts the following rows up, so the same index is deleted once per
            // template row. For rows 10 to 12, index 9 is deleted three times and the copies move
            // up into the template's place.
            for (var i = startRow - 1; i <= endRow - 1; i++)
            {
                DeleteRow(sheet, startRow - 1);
            }

            // Query and merge data
            var queryResult = GetDataTableFromXmlQuery(dbTableName, rDate, dbUniqueColumnCsv, providerId);
            // Marks where this mapping's rows begin in the shared table, so the scan below reads
            // only the rows added here.
            var previousMergedDbCount = dbTable?.Rows.Count ?? 0;

            if (dbTable == null)
            {
                // The first mapping seeds the shared table with its schema; later mappings add new
                // columns through MissingSchemaAction.Add.
                dbTable = queryResult.Clone();
            }
            dbTable.Merge(queryResult, preserveChanges: true, MissingSchemaAction.Add);
            if (!dbTable.Columns.Contains("ModifiedRBR"))
            {
                dbTable.Columns.Add("ModifiedRBR", typeof(string));
            }

            // Only rows whose ModifiedRBR is still DBNull are suffixed, so rows merged by earlier
            // mappings keep their codes.
            ApplySuffixToRbrCodes(
                dbTable,
                uniqueColumnNames,
                dimName,
                dimSuffixLookup,
                returnId);

            // EBR mapping path based on the element folder of this dimElement.
            var ebrMappingXmlPath = Path.Combine(
                repositoryPath,
                databasePath,
                subParts[0],
                "EBR_MAPPING.xml");

            // For tables shared by several mappings, the sheet name suffix selects the branch.
            var xmlMappings = ReadXmlMapping(ebrMappingXmlPath);
            var isSharedTable = sharedDbTableNames.Contains(dbTableName);
            var suffixFromSheetName = string.Empty;

            // For a shared table on sheet "LOANS_DOM", the text after the last '_' gives suffix
            // "DOM". Sheets without '_' get no suffix and accept every row.
            if (isSharedTable && sheetName.Contains('_'))
            {
                var idx = sheetName.LastIndexOf('_') + 1;
                suffixFromSheetName = sheetName[idx..].ToUpperInvariant();
            }

            for (var dbRowIndex = previousMergedDbCount; dbRowIndex < dbTable.Rows.Count; dbRowIndex++)
            {
                var row =  dbTable.Rows[dbRowIndex];

                var rbrCode = row.Field<string>("RBR_Code");
                if (string.IsNullOrWhiteSpace(rbrCode))
                {
                    continue;
                }

                var obsValue = dbTable.Columns.Contains("OBS_VALUE") ? row["OBS_VALUE"] : DBNull.Value;
                // A blank or whitespace observation is stored as DBNull.
                if (obsValue != DBNull.Value && string.IsNullOrWhiteSpace(obsValue.ToString()))
                {
                    obsValue = DBNull.Value;
                }

                // The branch indicator is the third '_'-separated part of the unsuffixed RBR code.
                var baseRbrCodeNumber = rbrCode.Contains('_') ? rbrCode[..rbrCode.LastIndexOf('_')] : rbrCode;
                var rbrParts = baseRbrCodeNumber.Split('_');
                var baseRBRBranchIndicator    = rbrParts.Length > 2
                    ? rbrParts[2].ToUpperInvariant()
                    : null;

                // The match is a prefix test in either direction, so suffix "DOM" matches
                // indicator "D", and a missing value on either side accepts the row.
                var isUniqueMatch   = string.IsNullOrEmpty(suffixFromSheetName) || string.IsNullOrEmpty(baseRBRBranchIndicator)
                                           || suffixFromSheetName.StartsWith(baseRBRBranchIndicator, StringComparison.OrdinalIgnoreCase)
                                           || baseRBRBranchIndicator.StartsWith(suffixFromSheetName, StringComparison.OrdinalIgnoreCase);

                if (!isUniqueMatch)
                {
                    continue;
                }

                if (!xmlMappings.TryGetValue(baseRbrCodeNumber, out var mappingInfo))
                {
                    continue;
                }

                // A row with ALLS in any dimension column is a total and goes to the total sheet.
                var isAllsDimension = dimName.Any(col =>
                    row.Table.Columns.Contains(col) && !row.IsNull(col)
                    && row[col].ToString()!.Equals("ALLS", StringComparison.OrdinalIgnoreCase));
                // N_A counts as a total only when returnId is "2029", and never when ALLS already
                // applies.
                var isNaDimension = !isAllsDimension && returnId == "2029" && dimName.Any(col =>
                    row.Table.Columns.Contains(col) && !row.IsNull(col)
                    && row[col].ToString()!.Equals("N_A", StringComparison.OrdinalIgnoreCase));
                var isTotalRow = isAllsDimension | isNaDimension;
                var targetSheetName = isTotalRow ? totalSheetName : sheetName;

                var mappedRBR = mappingInfo.EbrCode;
                var rbrLastIndex = rbrCode.LastIndexOf('_');
                // The RBR suffix becomes the EBR fraction, so EBR "123" with RBR "…_2" becomes
                // "123.2". N_A totals keep the bare EBR code.
                if (rbrLastIndex >= 0 && !isNaDimension)
                {
                    mappedRBR = mappedRBR + "." + rbrCode[(rbrLastIndex + 1)..];
                }

                var rbrKey = $"{subParts[0]}|{targetSheetName}|{dbTableName}|{rbrCode}";
                // TryAdd keeps the first value for a key, so a later duplicate from another
                // mapping does not replace it.
                rbrToObsMap.TryAdd(rbrKey, (mappedRBR, obsValue));

                // Companion values are collected only for non-total rows, and only for
                // open-dimension columns this table actually returned.
                if (!isTotalRow && rbrToCompanionMap != null && openDimensionColumnOffsets != null && openDimensionColumnOffsets.Count > 0)
                {
                    foreach (var openDimColumn in openDimensionColumnOffsets.Keys)
                    {
                        if (!dbTable.Columns.Contains(openDimColumn) || row.IsNull(openDimColumn))
                        {
                            continue;
                        }

                        if (!rbrToCompanionMap.TryGetValue(rbrKey, out var companions))
                        {
                            companions = new List<(string Column, object Value)>();
                            rbrToCompanionMap[rbrKey] = companions;
                        }

                        companions.Add((openDimColumn, row[openDimColumn]));
                    }
                }
            }

            // Drop the temporary dimension column so it is not carried into later merges.
            if (dbTable.Columns.Contains(dbUniqueColumnCsv))
            {
                dbTable.Columns.Remove(dbUniqueColumnCsv);
            }

            // Adds the dimension labels, such as country names, for the header cells listed in
            // IndependentMap.
            MapUniqueColumnsToEbr(independentMapPositions, uniqueColumnNames, distinctData, rbrToObsMap, subParts[0], sheetName);
        }
    }

    /// <summary>
    /// Removes rows holding N_A or ALLS and returns the count left, or 0 for a null table. With no
    /// check columns every cell is tested. Otherwise only the listed columns present in the table
    /// are tested.
    /// </summary>
    private int RemoveNaRows(DataTable table, string[] checkColumns = null)
    {
        if (table == null)
        {
            return 0;
        }

        // Rows are collected into a list before removal, so the collection is not changed while it
        // is being enumerated.
        var naRows = table.AsEnumerable()
            .Where(r => checkColumns == null || checkColumns.Length == 0
                ? r.ItemArray.Any(IsNaLike)
                : checkColumns.Where(c => r.Table.Columns.Contains(c)).Any(c => IsNaLike(r[c])))
            .ToList();

        foreach (var row in naRows)
        {
            table.Rows.Remove(row);
        }

        return table.Rows.Count;
    }

    /// <summary>
    /// Inserts count copies of a template row block directly below it, with the original still in
    /// place. For rows 10 to 12 and a count of 3, the three-row block at indexes 9 to 11 is
    /// followed by copies at indexes 12 to 14, 15 to 17 and 18 to 20.
    /// </summary>
    private void DuplicateExcelRows(ISheet sheet, int startRow, int endRow, int count)
    {
        if (count <= 0) count = 1;

        int sourceStart = startRow - 1;  // 0-based
        int sourceEnd = endRow - 1;  // 0-based
        int blockRowCount = sourceEnd - sourceStart + 1;
        int totalShift = blockRowCount * count;

        // Shift all rows after source block downward to make room
        int shiftFrom = sourceEnd + 1;
        int shiftTo = sheet.LastRowNum + 1;
        // Rows after the block move down by block size × count (9 in the example), making room
        // before any copy is written.
        sheet.ShiftRows(shiftFrom, shiftTo, totalShift, true, false);

        // Copy source block into each new slot
        for (int i = 1; i <= count; i++)
        {
            for (int j = 0; j < blockRowCount; j++)
            {
                var sourceRow = sheet.GetRow(sourceStart + j);
                var targetRow = sheet.CreateRow(sourceStart + j + i * blockRowCount);
                // Copy i tags each numeric placeholder with ".i", so code 123 in copy 2 becomes
                // the text "123.2".
                CopyRow(sourceRow, targetRow, sheet, "." + i);
            }
        }
    }

    /// <summary>
    /// Appends "_n" to each new row's RBR_Code and mirrors it in ModifiedRBR, so the row is not
    /// suffixed again. With dimension keys, n is the Excel copy that matches the row's dimension
    /// value. Without them, n follows the order of distinct unique-column values within each
    /// RBR_Code group.
    /// </summary>
    private void ApplySuffixToRbrCodes(
        DataTable dbTable,
        string[] uniqueColumnNames,
        string[] baseDimColumns,
        Dictionary<string, int> dimSuffixMap,
        string returnId = null)
    {
        // A snapshot list lets the grouping below read rows while their RBR_Code values are being
        // overwritten.
        var rows = dbTable.AsEnumerable().ToList();

        var groups = rows
            .Where(r => r["ModifiedRBR"] == DBNull.Value)
            .GroupBy(r => r.Field<string>("RBR_Code"));

        foreach (var group in groups)
        {
            // A non-empty map means the dimension query returned rows, so each fact row can be
            // matched to its own Excel copy.
            if (dimSuffixMap.Count > 0)
            {
                // Bind each RBR_Code occurrence to the Excel row materialized for its own
                // dimension value, using the same dimension-key -> suffix dictionary.
                foreach (var row in group)
                {
                    var rbrCode = row.Field<string>("RBR_Code");
                    if (string.IsNullOrWhiteSpace(rbrCode))
                    {
                        continue;
                    }

                    // A row whose dimension is ALLS (or N_A for return 2029) belongs to the first Excel row.
                    bool naOrAllsDimension = baseDimColumns.Any(col =>
                        row.Table.Columns.Contains(col) && !row.IsNull(col)
                        && (row[col].ToString()!.Equals("ALLS", StringComparison.OrdinalIgnoreCase)
                        || (returnId == "2029" && row[col].ToString()!.Equals("N_A", StringComparison.OrdinalIgnoreCase))));

                    int suffix;
                    if (naOrAllsDimension)
                    {
                        // Totals take suffix 1 whatever their position in the distinct list.
                        suffix = 1;
                    }
                    else
                    {
                        var dimKey = string.Join("|", baseDimColumns.Select(col =>
                            row.Table.Columns.Contains(col) && !row.IsNull(col) ? row[col].ToString() : string.Empty));

                        // The key is built from the same columns and in the same "a|b" form as in
                        // ProcessMapping, so lookups line up.
                        if (!dimSuffixMap.TryGetValue(dimKey, out suffix))
                        {
                            logger.Warning(
                                "RBR_Code [{Rbr}] has dimension value [{DimKey}] with no matching Excel row; value will not be rendered.",
                                rbrCode, dimKey);
                            // The row keeps its plain code and a DBNull ModifiedRBR, so a later
                            // mapping's pass will consider it again.
                            continue;
                        }
                    }

                    var newRbrCode = $"{rbrCode}_{suffix}";
                    row["RBR_Code"] = newRbrCode;
                    row["ModifiedRBR"] = newRbrCode;
                }

                continue;
            }

            // Fallback (no dimension map): suffix by the order of distinct unique-column keys.
            var uniqueKeys = group
                .Select(r => string.Join("|", uniqueColumnNames.Select(col =>
                    r.Table.Columns.Contains(col) && !r.IsNull(col) ? r[col].ToString() : string.Empty)))
                .Distinct()
                .ToList();

            for (var keyIndex = 0; keyIndex < uniqueKeys.Count; keyIndex++)
            {
                var currentKey = uniqueKeys[keyIndex];
                var suffix = keyIndex + 1;

                foreach (var row in group.Where(row =>
                {
                    var value = string.Join("|", uniqueColumnNames.Select(col =>
                        row.Table.Columns.Contains(col) && !row.IsNull(col) ? row[col].ToString() : string.Empty));
                    return value == currentKey;
                }))
                {
                    var rbrCode = row.Field<string>("RBR_Code");
                    if (string.IsNullOrWhiteSpace(rbrCode))
                    {
                        continue;
                    }

                    var newRbrCode = $"{rbrCode}_{suffix}";
                    row["RBR_Code"] = newRbrCode;
                    row["ModifiedRBR"] = newRbrCode;
                }
            }
        }
    }

    /// <summary>
    /// Pairs the i-th unique column with the i-th IndependentMap code and stops at the shorter
    /// list. Each distinct row adds a label entry: for code "500" the entries are "500.1", "500.2",
    /// and so on. Entries are set through the indexer, so they replace any entry with the same key.
    /// </summary>
    private void MapUniqueColumnsToEbr(string[] baseEbr, string[] uniqueColumnNames, DataTable distinctData, Dictionary<string, (string MappedRBR, object OBS_VALUE)> rbrToObsMap, string elementFolder, string sheetName)
    {
        for (var i = 0; i < uniqueColumnNames.Length && i < baseEbr.Length; i++)
        {
            var uniqueColumnName = uniqueColumnNames[i];
            var ebr = baseEbr[i];

            // The numbering restarts at 1 for every column and counts only rows of the current
            // distinct table, matching the Excel copy suffixes.
            var index = 1;
            foreach (DataRow row in distinctData.Rows)
            {
                if (row.Table.Columns.Contains(uniqueColumnName))
                {
                    // A null dimension value is written as an empty string instead of being
                    // skipped, so the numbering stays aligned with the copies.
                    var dimObsValue = row.IsNull(uniqueColumnName) ? string.Empty : row[uniqueColumnName];
                    var mappedRBR = $"{ebr}.{index}";
                    var rbrKey = $"{elementFolder}|{sheetName}|DIM|{mappedRBR}";
                    rbrToObsMap[rbrKey] = (mappedRBR, dimObsValue);
                    index++;
                }
            }
        }
    }

    /// <summary>
    /// For each element not covered by ExcelMapping.xml, queries its fact table and writes each
    /// RBR_CODE's value into a cell holding the mapped EBR code. It then blanks that element's
    /// placeholders that received no value. Cell positions come from a linear scan of ebrIndex on
    /// the code alone, so any sheet holding the code can match.
    /// </summary>
    private void FillExcelForUnmappedElements(
        IEnumerable<WebiDEAL.Models.ClsSdmxGenModel.ElementMetadata> allElements,
        HashSet<int> mappedElementIds,
        DateTime rDate,
        int providerId,
        Dictionary<string, int> rbrToEbrMap,
        Dictionary<(string SheetName, double KeyCode), (string SheetName, int Row, int Col)> ebrIndex,
        IWorkbook workbook,
        Dictionary<int, string> customRenderingMap = null,
        Dictionary<string, (bool IsAbsolute, int Offset)> openDimensionColumnOffsets = null,
        Dictionary<int, HashSet<int>> duplicatedEbrCodesByElement = null,
        HashSet<string> rbrList = null,
        HashSet<(string SheetName, int RowIndex, int CellIndex)> ownedCellPositions = null)
    {
        // The open-dimension columns are added to each element's query as a comma-separated list.
        var openDimensionColumns = openDimensionColumnOffsets != null && openDimensionColumnOffsets.Count > 0
            ? string.Join(",", openDimensionColumnOffsets.Keys)
            : string.Empty;

        foreach (var element in allElements)
        {
            // Elements covered by ExcelMapping.xml get their values via FillExcelForMappedValues.
            if (mappedElementIds.Contains(element.Id))
            {
                continue;
            }

            // Records every EBR code met for this element, including codes later skipped by the
            // custom or duplicate filters, so those placeholders are not blanked below either.
            var rbrWrittenInThisCall = new HashSet<int>();
            // Disposed at the end of each element's iteration.
            using var data = GetDataTableFromXmlQuery(element.Name, rDate, openDimensionColumns, providerId);

            if (data == null || data.Rows.Count == 0)
            {
                logger.Warning("No data returned for element [{Element}] in ReturnId [{ReturnId}]", element.Name, element.Id);
            }
            else
            {
                foreach (DataRow row in data.Rows)
                {
                    if (row.IsNull("RBR_CODE"))
                    {
                        continue;
                    }

                    var dbRbr = row["RBR_CODE"].ToString();
                    if (string.IsNullOrWhiteSpace(dbRbr))
                    {
                        continue;
                    }

                    // Keys use the same "elementId|RBR" form as BuildUnifiedMapping.
                    var rbrKey = $"{element.Id}|{dbRbr}";
                    if (!rbrToEbrMap.TryGetValue(rbrKey, out var ebrCode))
                    {
                        continue;
                    }

                    rbrWrittenInThisCall.Add(ebrCode);

                    // A custom-rendering code is written only by the element named as its owner.
                    if (customRenderingMap != null && customRenderingMap.TryGetValue(ebrCode, out var owner) &&
                        !string.Equals(owner, element.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // An EBR code mapped by several RBR codes of this element is written only
                    // from the RBR codes listed in RbrList.
                    if (rbrList is { Count: > 0 } &&
                        duplicatedEbrCodesByElement is not null &&
                        duplicatedEbrCodesByElement.TryGetValue(element.Id, out var dupCodes) && dupCodes.Contains(ebrCode) &&
                        !rbrList.Contains(dbRbr))
                    {
                        continue;
                    }

                    var first = ebrIndex.FirstOrDefault(x => x.Key.KeyCode == ebrCode);
                    // A default pair means no sheet holds the code.
                    if (first.Equals(default(KeyValuePair<(string SheetName, double KeyCode), (string SheetName, int Row, int Col)>)))
                    {
                        continue;
                    }

                    var (sheetName, rowIndex, cellIndex) = first.Value;
                    ownedCellPositions?.Add((sheetName, rowIndex, cellIndex));

                    var sheet = workbook.GetSheet(sheetName);
                    var excelRow = sheet.GetRow(rowIndex) ?? sheet.CreateRow(rowIndex);
                    var excelCell = excelRow.GetCell(cellIndex) ?? excelRow.CreateCell(cellIndex);

                    // A null or blank observation clears the placeholder, and its companion
                    // columns are not filled.
                    if (row.IsNull("OBS_VALUE") || string.IsNullOrWhiteSpace(row["OBS_VALUE"].ToString()))
                    {
                        excelCell.SetCellValue(string.Empty);
                        continue;
                    }

                    var obsValue = row["OBS_VALUE"].ToString()!;
                    // Numeric text is stored as a number, so Excel formats and sums it. Other text
                    // is stored unchanged.
                    if (double.TryParse(obsValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var numericValue))
                    {
                        excelCell.SetCellValue(numericValue);
                    }
                    else
                    {
                        excelCell.SetCellValue(obsValue);
                    }

                    // Fill OPEN_DIMENSION companion columns.
                    if (openDimensionColumnOffsets != null)
                    {
                        foreach (var (openDimColumn, (isAbsolute, offset)) in openDimensionColumnOffsets)
                        {
                            if (!data.Columns.Contains(openDimColumn) || row.IsNull(openDimColumn))
                            {
                                continue;
                            }

                            var openDimValue = row[openDimColumn].ToString();
                            if (string.IsNullOrWhiteSpace(openDimValue))
                            {
                                continue;
                            }

                            // A relative offset of 2 from value column 5 targets column 7. An
                            // absolute "C" targets column 2. Negative results are skipped.
                            var targetColIdx = isAbsolute ? offset : cellIndex + offset;
                            if (targetColIdx < 0)
                            {
                                continue;
                            }

                            var targetCell = excelRow.GetCell(targetColIdx) ?? excelRow.CreateCell(targetColIdx);
                            if (double.TryParse(openDimValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var openDimNumber))
                            {
                                targetCell.SetCellValue(openDimNumber);
                            }
                            else
                            {
                                targetCell.SetCellValue(openDimValue);
                            }

                            ownedCellPositions?.Add((sheetName, rowIndex, targetColIdx));
                        }
                    }
                }
            }

            // Second pass: any code of this element that received no value still shows its
            // placeholder number and is blanked.
            var elementKeyPrefix = $"{element.Id}|";

            foreach (var key_value in rbrToEbrMap)
            {
                if (!key_value.Key.StartsWith(elementKeyPrefix, StringComparison.Ordinal))
                {
                    continue;
                }

                var ebrCode = key_value.Value;

                if (rbrWrittenInThisCall.Contains(ebrCode))
                {
                    continue;
                }

                var first = ebrIndex.FirstOrDefault(x => x.Key.KeyCode == ebrCode);
                if (first.Equals(default(KeyValuePair<(string SheetName, double KeyCode), (string SheetName, int Row, int Col)>)))
                {
                    continue;
                }

                // Skip cells carved out for a custom rendering owned by another element.
                if (customRenderingMap != null &&
                    customRenderingMap.TryGetValue(ebrCode, out var owner) &&
                    !string.Equals(owner, element.Name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var (sheetName, rowIndex, cellIndex) = first.Value;
                var sheet = workbook.GetSheet(sheetName);
                var excelRow = sheet?.GetRow(rowIndex);
                var excelCell = excelRow?.GetCell(cellIndex);

                // Blank the template placeholder (the EBR code itself) when no value was written.
                if (excelCell != null
                    && excelCell.CellType == CellType.Numeric
                    && excelCell.NumericCellValue == ebrCode)
                {
                    excelCell.SetCellValue(string.Empty);
                    ownedCellPositions?.Add((sheetName, rowIndex, cellIndex));
                }
            }
        }
    }

    /// <summary>
    /// Writes each collected value into the indexed cell on the sheet named in its key, then fills
    /// that row's open-dimension companion cells.
    /// </summary>
    private void FillExcelForMappedValues(
        Dictionary<string, (string MappedRBR, object OBS_VALUE)> rbrToObsMap,
        Dictionary<(string SheetName, double KeyCode), (string SheetName, int Row, int Col)> ebrIndex,
        IWorkbook workbook,
        Dictionary<string, List<(string Column, object Value)>> rbrToCompanionMap = null,
        Dictionary<string, (bool IsAbsolute, int Offset)> openDimensionColumnOffsets = null,
        HashSet<(string SheetName, int RowIndex, int CellIndex)> ownedCellPositions = null)
    {
        foreach (var kvp in rbrToObsMap)
        {
            var parts = kvp.Key.Split('|');

            // Keys with fewer than four bar-separated parts are skipped.
            if (parts.Length < 4)
            {
                continue;
            }

            var sheetName = parts[1];
            var mappedRBR = kvp.Value.MappedRBR;
            var obsValue = kvp.Value.OBS_VALUE;

            // "123_2" and "123.2" both parse to 123.2. Text that does not parse is skipped.
            if (!TryParseEbr(mappedRBR, out var parsedMapped))
            {
                continue;
            }

            // Prefer the exact (trailing-zero aware) key when the sheet holds it.
            double keyCode;
            // "1.10" first tries the exact key 1.1 + 1e-7 on this sheet and falls back to plain
            // 1.1 when that key is absent.
            if (TryParseEbrExact(mappedRBR, out var canonical) && ebrIndex.ContainsKey((sheetName, canonical)))
            {
                keyCode = canonical;
            }
            else
            {
                keyCode = parsedMapped;
            }

            // The sheet comes from the key, which for totals is the total sheet, so values are
            // looked up only on their own sheet.
            if (!ebrIndex.TryGetValue((sheetName, keyCode), out var pos))
            {
                continue;
            }

            var (_, row, col) = pos;
            var xlSheet = workbook.GetSheet(pos.SheetName);
            if (xlSheet == null)
            {
                continue;
            }

            var xlRow = xlSheet.GetRow(pos.Row) ?? xlSheet.CreateRow(pos.Row);
            var cell = xlRow.GetCell(pos.Col) ?? xlRow.CreateCell(pos.Col);

            if (obsValue != null && double.TryParse(obsValue.ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var n))
            {
                cell.SetCellValue(n);
            }
            else
            {
                // A null observation is passed as a null string, and non-numeric values are
                // written as text.
                cell.SetCellValue(obsValue?.ToString());
            }

            ownedCellPositions?.Add((pos.SheetName, pos.Row, pos.Col));

            if (rbrToCompanionMap != null && openDimensionColumnOffsets != null
                && rbrToCompanionMap.TryGetValue(kvp.Key, out var companions))
            {
                foreach (var (column, value) in companions)
                {
                    if (!openDimensionColumnOffsets.TryGetValue(column, out var offset))
                    {
                        continue;
                    }

                    var (isAbsolute, offsetValue) = offset;
                    // Offsets are resolved from the value cell's column, as in the generic fill.
                    var targetColIdx = isAbsolute ? offsetValue : col + offsetValue;
                    if (targetColIdx < 0)
                    {
                        continue;
                    }

                    var targetCell = xlRow.GetCell(targetColIdx) ?? xlRow.CreateCell(targetColIdx);
                    var cellText = value?.ToString() ?? string.Empty;

                    if (double.TryParse(cellText, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var companionNumber))
                    {
                        targetCell.SetCellValue(companionNumber);
                    }
                    else
                    {
                        targetCell.SetCellValue(cellText);
                    }

                    ownedCellPositions?.Add((pos.SheetName, pos.Row, targetColIdx));
                }
            }
        }
    }

    /// <summary>
    /// Writes entity name, entity code, report type and reporting date under the matching headers
    /// of the first general-information sheet. In per-element mode it also writes the element name.
    /// The header is the sheet's first row and the values go in the row below it. Cells the
    /// template already fills are left alone.
    /// </summary>
    private void FillGeneralInformationSheet(
            IWorkbook                                       workbook,
            ClsInstanceLog                                  instanceLog,
            IEnumerable<WebiDEAL.Models.ClsSdmxGenModel.ElementMetadata> allReturnElements,
            DateTime                                         rDate,
            int                                              providerId,
            string                                           individualElementName = null)
    {
        var sheet = GeneralInfoSheetNames.Select(name => workbook.GetSheet(name)).FirstOrDefault(s => s is not null);
        if (sheet is null)
        {
            return;
        }

        var headerRow = sheet.GetRow(sheet.FirstRowNum);
        if (headerRow is null)
        {
            return;
        }

        var headerColumnMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // Only the first cell with a given header text is mapped; later duplicates are ignored,
        // without regard to case.
        for (var cellPos = headerRow.FirstCellNum; cellPos < headerRow.LastCellNum; cellPos++)
        {
            var cell = headerRow.GetCell(cellPos);
            var headerText = cell?.ToString()?.Trim();

            if (!string.IsNullOrEmpty(headerText) && !headerColumnMap.ContainsKey(headerText))
            {
                headerColumnMap[headerText] = cellPos;
            }
        }

        var firstDataRowIndex = sheet.FirstRowNum + 1;
        var dataRow = sheet.GetRow(firstDataRowIndex) ?? sheet.CreateRow(firstDataRowIndex);

        var entityCode = string.Empty;
        // Takes the first element whose table returns a non-blank ENTITY_CODE in its first row. A
        // query failure is logged and the next element is tried.
        foreach (var element in allReturnElements)
        {
            try
            {
                using var data = GetDataTableFromXmlQuery(element.Name, rDate, "ENTITY_CODE", providerId);
                if (data is not null && data.Rows.Count > 0 && !data.Rows[0].IsNull("ENTITY_CODE"))
                {
                    entityCode = data.Rows[0]["ENTITY_CODE"].ToString();
                    if (!string.IsNullOrWhiteSpace(entityCode))
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warning(ex, "Could not resolve ENTITY_CODE from LND_FACT_EBR_{Element} for GENERAL_INFORMATION sheet.", element.Name);
            }
        }

        var entityName = string.Empty;
        try
        {
            // Any failure leaves the entity name empty, so that value is skipped below.
            entityName = new ClsBankDetailModel(_config).FunPubSelectBankDetail()?.PropPubStrBankName ?? string.Empty;
        }
        catch (Exception ex)
        {
            logger.Warning(ex, "Could not resolve entity name for GENERAL_INFORMATION sheet.");
        }

        // Written as day-month-year text, for example "31-03-2024".
        var reportDate = instanceLog.ReportingDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);

        // Header aliases for each metadata value written into the single data row.
        var sdmxHeaderValues = new (string[] Headers, string Value)[]
        {
            (new[] { "ENTITY_NAME", "BANK_NAME", "Entity Name" }, entityName),
            (new[] { "ENTITY_CODE", "BANK_CODE", "BANK_WORKING_CODE" }, entityCode),
            (new[] { "REPORTING_TYPE", "Report Type" }, instanceLog.IsAudited ?? string.Empty),
            (new[] { "RDATE", "REFERENCE_QUARTER", "Reporting Date" }, reportDate)
        };

        foreach (var (headers, value) in sdmxHeaderValues)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            // Resolve the column by exact header match first, then by a header starting with the alias.
            var columnIndex = -1;

            // Aliases are tried in order, each first as an exact header and then as a header
            // prefix, so "Reporting Date (DD-MM-YYYY)" matches the alias "Reporting Date".
            foreach (var header in headers)
            {
                if (headerColumnMap.TryGetValue(header, out columnIndex))
                {
                    break;
                }

                var partialMatch = headerColumnMap.FirstOrDefault(kvp => kvp.Key.StartsWith(header, StringComparison.OrdinalIgnoreCase));

                // A default pair has a null key, which no real header has, so it means no prefix
                // match.
                if (!partialMatch.Equals(default(KeyValuePair<string, int>)))
                {
                    columnIndex = partialMatch.Value;
                    break;
                }

                columnIndex = -1;
            }

            if (columnIndex < 0)
            {
                continue;
            }

            var targetCell = dataRow.GetCell(columnIndex) ?? dataRow.CreateCell(columnIndex);

            // Never clobber a value the template already holds.
            var hasTemplateValue = targetCell.CellType != CellType.Blank
                && !string.IsNullOrWhiteSpace(targetCell.ToString());

            if (hasTemplateValue)
            {
                continue;
            }

            // Stored as string even for the date, so Excel keeps the dd-MM-yyyy text.
            targetCell.SetCellType(CellType.String);
            targetCell.SetCellValue(value);
        }

        // Individual per-element mode only: write the element's name into the data row.
        if (!string.IsNullOrWhiteSpace(individualElementName))
        {
            // If the "Element Name" column is not present yet, extend the header with it,
            // copying the styles and width of the rightmost column.
            if (!headerColumnMap.TryGetValue("Element Name", out var elementNameColumn))
            {
                // The new header cell is appended at LastCellNum, the next free column, or at 0
                // when the row reports no cells.
                elementNameColumn = headerRow.LastCellNum >= 0 ? headerRow.LastCellNum : 0;

                var prevColumn = elementNameColumn - 1;
                var prevHeaderStyle = prevColumn >= 0 ? headerRow.GetCell(prevColumn)?.CellStyle : null;
                var prevDataStyle = prevColumn >= 0 ? dataRow.GetCell(prevColumn)?.CellStyle : null;

                var newHeaderCell = headerRow.GetCell(elementNameColumn) ?? headerRow.CreateCell(elementNameColumn);
                newHeaderCell.SetCellValue("Element Name");
                if (prevHeaderStyle is not null)
                {
                    newHeaderCell.CellStyle = prevHeaderStyle;
                }

                var newDataCell = dataRow.GetCell(elementNameColumn) ?? dataRow.CreateCell(elementNameColumn);
                if (prevDataStyle is not null)
                {
                    newDataCell.CellStyle = prevDataStyle;
                }

                if (prevColumn >= 0)
                {
                    // The width is copied from the previous column, so the new column matches its
                    // neighbour.
                    sheet.SetColumnWidth(elementNameColumn, sheet.GetColumnWidth(prevColumn));
                }
            }

            var elementNameCell = dataRow.GetCell(elementNameColumn) ?? dataRow.CreateCell(elementNameColumn);
            elementNameCell.SetCellValue(individualElementName);
        }
    }

    /// <summary>
    /// For each "COLUMN:prefix" rule in a mapping's PlainNumberColumn attribute, strips the
    /// configured prefix from the text cells of that column.
    /// </summary>
    private static void ApplyPlainNumberColumns(List<XElement> mappings, IWorkbook workbook)
    {
        foreach (var map in mappings)
        {
            var plainNumberColumn = map.Attribute("PlainNumberColumn")?.Value;

            if (string.IsNullOrWhiteSpace(plainNumberColumn))
            {
                continue;
            }

            var sheetName = map.Attribute("SheetName")?.Value ?? string.Empty;
            var sheet = workbook.GetSheet(sheetName);

            if (sheet is null)
            {
                continue;
            }

            foreach (var rule in plainNumberColumn.Split('|', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = rule.Split(':', 2);

                // A rule "D:ID-" targets column index 3 and strips "ID-". Rules without ':' or
                // with bad letters are logged and skipped.
                if (parts.Length < 2 || !TryConvertColumnLettersToIndex(parts[0].Trim(), out var cellIndex))
                {
                    logger.Warning("PlainNumberColumn: could not parse '{Token}' for sheet '{Sheet}'.", rule, sheetName);
                    continue;
                }

                var prefix = parts[1];

                if (string.IsNullOrEmpty(prefix))
                {
                    continue;
                }

                // Only string cells are changed. "ID-123" becomes "123", while a cell holding just
                // "ID-" stays as it is.
                for (var rowIndex = sheet.FirstRowNum; rowIndex <= sheet.LastRowNum; rowIndex++)
                {
                    var row = sheet.GetRow(rowIndex);
                    var cell = row?.GetCell(cellIndex);

                    if (cell?.CellType != CellType.String)
                    {
                        continue;
                    }

                    // Guard: only strip when the text is strictly longer than the prefix.
                    var text = cell.StringCellValue;
                    if (text is not null && text.Length > prefix.Length && text.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        cell.SetCellValue(text[prefix.Length..]);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Merges each element's EBR_MAPPING.xml into one case-insensitive map keyed "elementId|RBR". A
    /// missing file is logged and that element is skipped. Any exception yields an empty map, which
    /// RenderingProcessor treats as a failed render.
    /// </summary>
    private Dictionary<string, int> BuildUnifiedMapping(string repositoryPath, string databasePath, IEnumerable<WebiDEAL.Models.ClsSdmxGenModel.ElementMetadata> elements)
    {
        try
        {
            var unifiedMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var element in elements)
            {
                var xmlPath = Path.Combine(repositoryPath, databasePath, element.Id.ToString(), "EBR_MAPPING.xml");

                if (!File.Exists(xmlPath))
                {
                    logger.Error("EBR mapping file not found: {Path}", xmlPath);
                    continue;
                }

                var localMap = LoadRbrToEbrMapping(xmlPath);

                foreach (var kvp in localMap)
                {
                    var key = $"{element.Id}|{kvp.Key}";
                    // Keys are unique per element, so TryAdd here only drops keys that differ just
                    // by case.
                    unifiedMap.TryAdd(key, kvp.Value);
                }
            }

            return unifiedMap;
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Error while building unified EBR mapping");
            return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// For each element, collects the EBR codes that two or more RBR codes map to. For example,
    /// A→500 and B→500 give {500}. Elements without duplicates or without a readable file get no
    /// entry.
    /// </summary>
    private Dictionary<int, HashSet<int>> BuildDuplicatedEbrCodesByElement(
        string repositoryPath,
        string databasePath,
        IEnumerable<WebiDEAL.Models.ClsSdmxGenModel.ElementMetadata> elements)
    {
        var duplicatedByElement = new Dictionary<int, HashSet<int>>();

        foreach (var element in elements)
        {
            var xmlPath = Path.Combine(repositoryPath, databasePath, element.Id.ToString(), "EBR_MAPPING.xml");

            if (!File.Exists(xmlPath))
            {
                continue;
            }

            Dictionary<string, int> localMap;

            try
            {
                localMap = LoadRbrToEbrMapping(xmlPath);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error while scanning EBR mapping for duplicates: {Path}", xmlPath);
                continue;
            }

            var duplicatedCodes = localMap.Values
                .GroupBy(ebr => ebr)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToHashSet();

            if (duplicatedCodes.Count > 0)
            {
                duplicatedByElement[element.Id] = duplicatedCodes;
            }
        }

        return duplicatedByElement;
    }

    /// <summary>
    /// Reads ProviderId from the first Row of the element's XML_Query.xml. A missing file, a
    /// missing attribute or an error returns the default provider.
    /// </summary>
    private int ResolveElementProviderId(string repositoryPath, string databasePath, int elementId, int defaultProviderId)
    {
        try
        {
            var xmlQueryPath = Path.Combine(repositoryPath, databasePath, elementId.ToString(), "XML_Query.xml");
            if (!File.Exists(xmlQueryPath))
            {
                return defaultProviderId;
            }

            var doc = XDocument.Load(xmlQueryPath);
            var providerAttr = doc.Root?.Element("Row")?.Attribute("ProviderId")?.Value;
            return int.TryParse(providerAttr, out var parsed) ? parsed : defaultProviderId;
        }
        catch
        {
            return defaultProviderId;
        }
    }

    /// <summary>
    /// Runs the query through the SQL helper and returns its first table, or an empty table when no
    /// tables come back.
    /// </summary>
    public DataTable FunPubStaReturnDataTable(int providerId, string paramStrQuery)
    {
        var results = new ClsSqlQuerys(_config).FunPubStaReturnDataSet(providerId, paramStrQuery);
        return results is { Tables.Count: > 0 } ? results.Tables[0] : new DataTable();
    }

    /// <summary>
    /// Reads RBR_Code and EBR_Code pairs; a later row with the same trimmed RBR overwrites an
    /// earlier one. A non-integer EBR_Code makes int.Parse throw, and the error is rethrown wrapped
    /// with the file path.
    /// </summary>
    private static Dictionary<string, int> LoadRbrToEbrMapping(string xmlPath)
    {
        try
        {
            var map = new Dictionary<string, int>();
            var xml = XDocument.Load(xmlPath);
            var rows = xml.Descendants("Row");

            foreach (var row in rows)
            {
                var rbr = row.Attribute("RBR_Code");
                var ebr = row.Attribute("EBR_Code");

                if (rbr is not null && ebr is not null)
                {
                    map[rbr.Value.Trim()] = int.Parse(ebr.Value);
                }
            }

            return map;
        }
        catch (Exception ex)
        {
            throw new Exception("Error while reading mapping XML [" + xmlPath + "]", ex);
        }
    }

    /// <summary>
    /// Returns the direct Row children of the root, or an empty list when the file or root is
    /// missing.
    /// </summary>
    private static List<XElement> ReadExcelMapping(string templatePath)
    {
        var mappingFilePath = Path.Combine(templatePath, "ExcelMapping.xml");

        if (!File.Exists(mappingFilePath))
        {
            return new List<XElement>();
        }

        var xmlDocument = XDocument.Load(mappingFilePath);

        if (xmlDocument.Root == null)
        {
            return new List<XElement>();
        }

        return xmlDocument.Root.Elements("Row").ToList();
    }

    /// <summary>
    /// Parses "ebr:elementName" pairs from every row's CustomRendering attribute. For example,
    /// "123:LOANS" maps 123 to "LOANS". Later pairs with the same code replace earlier ones.
    /// </summary>
    private static Dictionary<int, string> ReadCustomRenderingMap(string templatePath)
    {
        var map = new Dictionary<int, string>();
        var mappingFilePath = Path.Combine(templatePath, "ExcelMapping.xml");

        if (!File.Exists(mappingFilePath))
        {
            return map;
        }

        var xmlDocument = XDocument.Load(mappingFilePath);
        if (xmlDocument.Root == null)
        {
            return map;
        }

        foreach (var row in xmlDocument.Root.Elements("Row"))
        {
            var raw = row.Attribute("CustomRendering")?.Value;
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            // Format: "ebrCode:elementName|ebrCode:elementName"
            foreach (var entry in raw.Split('|', StringSplitOptions.RemoveEmptyEntries))
            {
                var split = entry.Split(':', 2);
                if (split.Length < 2)
                {
                    continue;
                }

                if (!int.TryParse(split[0].Trim(), out var ebrCode))
                {
                    continue;
                }

                var elementName = split[1].Trim();
                if (!string.IsNullOrEmpty(elementName))
                {
                    map[ebrCode] = elementName;
                }
            }
        }

        return map;
    }

    // Reads the ExcelMapping.xml root attribute "OpenDimensionColumns",
    // "ColumnName1:Value1|ColumnName2:Value2". A number is a column offset relative to the
    // value cell; column letters give an absolute zero-based column index.
    private static Dictionary<string, (bool IsAbsolute, int Offset)> ReadOpenDimensionColumnOffsets(string templatePath)
    {
        var map = new Dictionary<string, (bool IsAbsolute, int Offset)>(StringComparer.OrdinalIgnoreCase);

        var mappingFilePath = Path.Combine(templatePath, "ExcelMapping.xml");

        if (!File.Exists(mappingFilePath))
        {
            return map;
        }

        var xmlDocument = XDocument.Load(mappingFilePath);
        var raw = xmlDocument.Root?.Attribute("OpenDimensionColumns")?.Value;

        if (string.IsNullOrWhiteSpace(raw))
        {
            return map;
        }

        foreach (var entry in raw.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            var split = entry.Split(':', 2);

            if (split.Length < 2)
            {
                continue;
            }

            var columnName = split[0].Trim();
            var value = split[1].Trim();

            if (string.IsNullOrEmpty(columnName) || string.IsNullOrEmpty(value))
            {
                continue;
            }

            // Integer text, negatives included, is a relative offset, so "-1" means one column
            // left of the value cell.
            if (int.TryParse(value, out var relativeOffset))
            {
                map[columnName] = (IsAbsolute: false, Offset: relativeOffset);
                continue;
            }

            if (TryConvertColumnLettersToIndex(value, out var absoluteIndex))
            {
                map[columnName] = (IsAbsolute: true, Offset: absoluteIndex);
            }
            else
            {
                logger.Warning("OpenDimensionColumns: could not parse token '{Token}' for column '{Column}'.", value, columnName);
            }
        }

        return map;
    }

    // Zero-based, so "A" = 0, "B" = 1, "Z" = 25, "AA" = 26, ...
    private static bool TryConvertColumnLettersToIndex(string letters, out int index)
    {
        index = 0;

        if (string.IsNullOrWhiteSpace(letters))
        {
            return false;
        }

        var normalized = letters.ToUpperInvariant();

        foreach (var c in normalized)
        {
            if (c is < 'A' or > 'Z')
            {
                index = 0;
                return false;
            }

            index = index * 26 + (c - 'A' + 1);
        }

        index -= 1;
        return true;
    }

    /// <summary>
    /// Reads the pipe-separated RbrList root attribute into a case-insensitive set, trimming and
    /// skipping empty entries.
    /// </summary>
    private static HashSet<string> ReadRbrList(string templatePath)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var mappingFilePath = Path.Combine(templatePath, "ExcelMapping.xml");

        if (!File.Exists(mappingFilePath))
        {
            return set;
        }

        var xmlDocument = XDocument.Load(mappingFilePath);
        var raw = xmlDocument.Root?.Attribute("RbrList")?.Value;

        if (string.IsNullOrWhiteSpace(raw))
        {
            return set;
        }

        // Format: "3286_3_3_1|3543_3_3_2|_2345"
        foreach (var entry in raw.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = entry.Trim();
            if (!string.IsNullOrEmpty(trimmed))
            {
                set.Add(trimmed);
            }
        }

        return set;
    }

    /// <summary>
    /// Underscores become dots before parsing, so "123_2" is 123.2. A code with two underscores,
    /// such as "1_2_3", does not parse.
    /// </summary>
    private static bool TryParseEbr(string rbr, out double ebr)
        => double.TryParse(rbr.Replace("_", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out ebr);

    // Trailing zeros in the fraction are significant: each one shifts the key by 1e-7,
    // so "1.10" and "1.1" resolve to distinct keys. Codes without trailing zeros return false.
    private static bool TryParseEbrExact(string text, out double key)
    {
        key = 0d;

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var normalized = text.Trim().Replace("_", ".");
        var dotIndex = normalized.IndexOf('.');

        if (dotIndex < 0 || !double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            return false;
        }

        var fraction = normalized[(dotIndex + 1)..];
        var trimmedFraction = fraction.TrimEnd('0');
        var trailingZeros = fraction.Length - trimmedFraction.Length;

        if (trailingZeros == 0 || trimmedFraction.Length == 0)
        {
            return false;
        }

        key = value + trailingZeros * 1e-07;
        return true;
    }

    /// <summary>
    /// Copies cells, style and height from one row to another and replicates merged regions that
    /// start on the source row. Numeric cells become text carrying the suffix, which is how
    /// duplicated placeholders get their ".n" codes.
    /// </summary>
    private void CopyRow(IRow sourceRow, IRow targetRow, ISheet sheet, string suffix = "")
    {
        if (sourceRow == null || targetRow == null)
        {
            return;
        }

        foreach (var sourceCell in sourceRow.Cells)
        {
            var targetCell = targetRow.CreateCell(sourceCell.ColumnIndex, sourceCell.CellType);

            switch (sourceCell.CellType)
            {
                case CellType.String:
                    targetCell.SetCellValue(sourceCell.StringCellValue);
                    break;
                case CellType.Numeric:
                    // Numeric template codes are copied as text carrying the copy's suffix.
                    targetCell.SetCellType(CellType.String);
                    // The number is written with no decimals before the suffix is appended, so 123
                    // with ".2" becomes the text "123.2".
                    targetCell.SetCellValue(sourceCell.NumericCellValue.ToString("0") + suffix);
                    break;
                case CellType.Boolean:
                    targetCell.SetCellValue(sourceCell.BooleanCellValue);
                    break;
                case CellType.Formula:
                    targetCell.SetCellFormula(sourceCell.CellFormula);
                    break;
                case CellType.Blank:
                    targetCell.SetCellValue(string.Empty);
                    break;
            }

            // The target references the source's style object instead of a clone.
            targetCell.CellStyle = sourceCell.CellStyle;
        }

        targetRow.Height = sourceRow.Height;

        // A region spanning rows 10 to 11 that starts on the source row is added again at the same
        // height starting on the target row.
        for (var regionIndex = 0; regionIndex < sheet.NumMergedRegions; regionIndex++)
        {
            var region = sheet.GetMergedRegion(regionIndex);
            if (region.FirstRow == sourceRow.RowNum)
            {
                var copiedRegion = new CellRangeAddress(
                    targetRow.RowNum,
                    targetRow.RowNum + (region.LastRow - region.FirstRow),
                    region.FirstColumn,
                    region.LastColumn);
                sheet.AddMergedRegion(copiedRegion);
            }
        }
    }

    /// <summary>
    /// Removes the row's cells, then shifts every later row up by one. Repeated calls at the same
    /// index therefore delete consecutive rows.
    /// </summary>
    private void DeleteRow(ISheet sheet, int rowIndex)
    {
        var row = sheet.GetRow(rowIndex);
        if (row != null)
        {
            sheet.RemoveRow(row);
        }

        if (rowIndex < sheet.LastRowNum)
        {
            sheet.ShiftRows(rowIndex + 1, sheet.LastRowNum, -1, true, false);
        }
    }

    /// <summary>
    /// Maps each RBR_Code case-insensitively to its EBR_Code, its IsTypeDim flag (false unless it
    /// parses as true) and the local name of the first attribute on an OPEN_DIMENSION child. Rows
    /// missing either code are skipped.
    /// </summary>
    private static Dictionary<string, (string EbrCode, bool IsTypeDim, string OpenDimensionColumn)> ReadXmlMapping(string xmlFilePath)
    {
        var map = new Dictionary<string, (string EbrCode, bool IsTypeDim, string OpenDimensionColumn)>(StringComparer.OrdinalIgnoreCase);
        var xmlDocument = XDocument.Load(xmlFilePath);

        foreach (var row in xmlDocument.Descendants("Row"))
        {
            var rbrCode = row.Attribute("RBR_Code")?.Value;
            var ebrCode = row.Attribute("EBR_Code")?.Value;

            if (string.IsNullOrEmpty(rbrCode) || string.IsNullOrEmpty(ebrCode))
            {
                continue;
            }

            var isTypeDim = bool.TryParse(row.Attribute("IsTypeDim")?.Value, out var parsedIsTypeDim) && parsedIsTypeDim;
            var openDimensionColumn = row.Element("OPEN_DIMENSION")?.Attributes().FirstOrDefault()?.Name.LocalName;

            map[rbrCode] = (ebrCode, isTypeDim, openDimensionColumn);
        }

        return map;
    }

    /// <summary>
    /// Maps (sheet, numeric code) to cell position for every cell whose value reads as a number.
    /// String cells with significant trailing zeros also get their exact key. The tracked position
    /// is used only for the error log, and any exception returns an empty index.
    /// </summary>
    private static Dictionary<(string SheetName, double KeyCode), (string SheetName, int Row, int Col)> BuildEbrIndex(IWorkbook workbook)
    {
        var currentSheet = string.Empty;
        var currentRow = -1;
        var currentCol = -1;

        try
        {
            var index = new Dictionary<(string SheetName, double KeyCode), (string SheetName, int Row, int Col)>();

            for (var sheetIndex = 0; sheetIndex < workbook.NumberOfSheets; sheetIndex++)
            {
                var sheet = workbook.GetSheetAt(sheetIndex);
                if (sheet == null)
                {
                    continue;
                }

                currentSheet = sheet.SheetName;

                for (var rowIndex = sheet.FirstRowNum; rowIndex <= sheet.LastRowNum; rowIndex++)
                {
                    currentRow = rowIndex;
                    var row = sheet.GetRow(rowIndex);
                    if (row == null)
                    {
                        continue;
                    }

                    for (int cellIndex = row.FirstCellNum; cellIndex < row.LastCellNum; cellIndex++)
                    {
                        currentCol = cellIndex;
                        var cell = row.GetCell(cellIndex);
                        if (cell == null)
                        {
                            continue;
                        }

                        if (TryGetDouble(cell, out var numericKey))
                        {
                            // TryAdd keeps the first cell found per sheet and key, scanning
                            // sheets, rows and columns in order.
                            index.TryAdd((currentSheet, numericKey), (currentSheet, rowIndex, cellIndex));
                        }

                        // A text cell "1.10" is indexed twice, under 1.1 and under 1.1000001, so
                        // both lookups in FillExcelForMappedValues can find it.
                        if (cell.CellType == CellType.String && TryParseEbrExact(cell.StringCellValue, out var exactKey))
                        {
                            index.TryAdd((currentSheet, exactKey), (currentSheet, rowIndex, cellIndex));
                        }
                    }
                }
            }

            return index;
        }
        catch (Exception ex)
        {
            logger.Error(ex, "BuildEbrIndex failed. Sheet=[{Sheet}], Row=[{Row}], Col=[{Col}]", currentSheet, currentRow, currentCol);
            return new Dictionary<(string SheetName, double KeyCode), (string SheetName, int Row, int Col)>();
        }
    }

    /// <summary>
    /// Text and cached text formula results are parsed with the invariant culture, as codes are
    /// written.
    /// </summary>
    private static bool TryGetDouble(ICell cell, out double value)
    {
        value = 0d;

        if (cell == null)
        {
            return false;
        }

        switch (cell.CellType)
        {
            case CellType.Numeric:
                value = cell.NumericCellValue;
                return true;
            case CellType.String:
                return double.TryParse(cell.StringCellValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
            case CellType.Formula:
                // Formula cells count only through their cached result; they are never
                // re-evaluated here.
                if (cell.CachedFormulaResultType == CellType.Numeric)
                {
                    value = cell.NumericCellValue;
                    return true;
                }

                return cell.CachedFormulaResultType == CellType.String && double.TryParse(cell.StringCellValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
            default:
                return false;
        }
    }

    /// <summary>
    /// Selects RBR_CODE and OBS_VALUE, plus any given comma-separated columns, from the
    /// LND_FACT_EBR_ table for the reporting day. Invalid names return an empty table without
    /// querying.
    /// </summary>
    private DataTable GetDataTableFromXmlQuery(string tableName, DateTime rDate, string openDimName, int providerId)
    {
        if (!ValidIdentifier.IsMatch("LND_FACT_EBR_" + tableName)
            || (!string.IsNullOrWhiteSpace(openDimName) && openDimName.Split(',').Any(col => !ValidIdentifier.IsMatch(col.Trim()))))
        {
            logger.Warning("Skipping query with invalid SQL identifier(s): table [{Table}], columns [{Columns}]", tableName, openDimName);
            return new DataTable();
        }

        // Only the day part of the reporting date is sent, in dd-MM-yyyy form.
        var query = string.IsNullOrWhiteSpace(openDimName)
            ? $"SELECT RBR_CODE, OBS_VALUE FROM LND_FACT_EBR_{tableName} WHERE RDATE = TO_DATE('{rDate:dd-MM-yyyy}','DD-MM-YYYY')"
            : $"SELECT RBR_CODE, OBS_VALUE, {openDimName} FROM LND_FACT_EBR_{tableName} WHERE RDATE = TO_DATE('{rDate:dd-MM-yyyy}','DD-MM-YYYY')";

        var results = new ClsSqlQuerys(_config).FunPubStaReturnDataSet(providerId, query);
        return results?.Tables.Count > 0 ? results.Tables[0] : new DataTable();
    }

    /// <summary>
    /// Throws ArgumentException for a blank name or one that fails the identifier pattern.
    /// </summary>
    private static void ValidateIdentifier(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || !ValidIdentifier.IsMatch(name))
        {
            throw new ArgumentException("Invalid SQL identifier: '" + name + "'");
        }
    }

    /// <summary>
    /// True for "N_A" or "ALLS" in any letter case; null and DBNull are never treated as such
    /// values.
    /// </summary>
    internal static bool IsNaLike(object v) => v != null && v != DBNull.Value && (v.ToString()!.Equals("N_A", StringComparison.OrdinalIgnoreCase) || v.ToString()!.Equals("ALLS", StringComparison.OrdinalIgnoreCase));
}
