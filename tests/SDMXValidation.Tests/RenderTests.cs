/*
 * Runs the render path end to end against the test database and a temporary repository. Each test
 * inserts a return and its elements, creates LND_FACT_EBR_ tables of observations, and writes
 * mapping XML and an NPOI-built template under XmlDataBase. It then calls SDMXReturnValidation
 * through RunService and reads the rendered workbook back from Render/<returnId>. The return log
 * row is read as "STATUS:MESSAGE": a rendered workbook is expected as status 4 with the workbook
 * name, and a missing template as status 5 with no message. The constructor switches to a
 * comma-decimal culture and Dispose restores it, so the assertions also show that stored text such
 * as 1234.5 is read the same way under any culture.
 */
using System.Globalization;
using Microsoft.Extensions.Configuration;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using WebiDEAL.Models;
using Xunit;

namespace SDMXValidation.Tests
{
    /// <summary>
    /// The render job as the service runs it: a return without ReturnValidation.json goes straight
    /// from SDMXReturnValidation to RenderingProcessor, which fills a copy of the return's template
    /// under RenderPath and records the workbook name on the return log.
    /// </summary>
    public class RenderTests : IDisposable
    {
        /// <summary>
        /// Reporting date given to AddReturnLog and to the log object. Its digits as ddMMyyyy form
        /// the middle of the expected workbook name, and only fact rows stored on this date are
        /// expected in the output.
        /// </summary>
        private static readonly DateTime RDate = new(2025, 3, 31);
        private readonly TestEnvironment _env = new();
        private readonly IConfiguration _config;
        /// <summary>
        /// Captured before the constructor changes the culture, so that Dispose can put it back for
        /// the tests that run after this one in the same process.
        /// </summary>
        private readonly CultureInfo _culture = CultureInfo.CurrentCulture;

        public RenderTests()
        {
            // Codes and data are written as 1234.5 whatever the culture of the machine.
            CultureInfo.CurrentCulture = TestEnvironment.CommaDecimal;
            _config = _env.Config();
            // Runs after the _env field initializer has truncated BANK_DETAIL, so this row
            // survives. The first test expects this bank name in GENERAL_INFORMATION A2.
            TestEnvironment.Exec("INSERT INTO BANK_DETAIL (BANK_CODE, BANK_NAME) VALUES ('B001', 'Test Bank Ltd')");
        }

        public void Dispose()
        {
            // Restores the culture before the repository folder is deleted. The database rows are
            // left for the next TestEnvironment constructor to truncate.
            CultureInfo.CurrentCulture = _culture;
            _env.Dispose();
        }

        [Fact]
        public void Render_FillsMappedCellsAndGeneralInformation_AndRecordsWorkbookName()
        {
            // The element id names the folder of its mapping files (301/...). The element name
            // selects the fact table LND_FACT_EBR_BALANCE.
            AddReturn(2100, (301, "BALANCE"));
            // Three rows with no extra columns: a numeric value for BAL_1 and a text value for
            // BAL_3 on the reporting date, and a BAL_2 row on an earlier date. That earlier row
            // must not be rendered, which is why B2 is expected blank.
            CreateFactTable("BALANCE", "",
                "('D1', '1234.5', DATE '2025-03-31', 'BAL_1', 'ENT01')",
                "('D2', 'text value', DATE '2025-03-31', 'BAL_3', 'ENT01')",
                "('D1', '999', DATE '2024-12-31', 'BAL_2', 'ENT01')");
            // Ties each RBR_CODE of the fact rows to the numeric code that the template holds as a
            // placeholder cell, for example BAL_1 to 1001 in B1.
            _env.Write("301/EBR_MAPPING.xml",
                "<Mapping><Row RBR_Code=\"BAL_1\" EBR_Code=\"1001\"/><Row RBR_Code=\"BAL_2\" EBR_Code=\"1002\"/>" +
                "<Row RBR_Code=\"BAL_3\" EBR_Code=\"1003\"/></Mapping>");
            // Placeholders sit in column B beside labels in column A. GENERAL_INFORMATION has only
            // a header row, and the assertions expect the filled values in row 2 beneath it.
            SaveTemplate(2100, wb =>
            {
                var data = wb.CreateSheet("BALANCE");
                Put(data, "A1", "Total assets"); Put(data, "B1", 1001);
                Put(data, "A2", "Other assets"); Put(data, "B2", 1002);
                Put(data, "A3", "Remarks"); Put(data, "B3", 1003);
                var info = wb.CreateSheet("GENERAL_INFORMATION");
                Put(info, "A1", "ENTITY_NAME"); Put(info, "B1", "ENTITY_CODE");
                Put(info, "C1", "REPORTING_TYPE"); Put(info, "D1", "Reporting Date (dd-mm-yyyy)");
            });

            var log = RunService(2100);

            // Status 4, then the workbook name, built as return id, reporting date as ddMMyyyy,
            // and "_Render.xlsx".
            Assert.Equal("4:2100_31032025_Render.xlsx", ReturnLog(log.Id));
            using var wb = OpenRender(2100, "2100_31032025_Render.xlsx");
            var balance = wb.GetSheet("BALANCE");
            // The stored text "1234.5" must become a numeric cell even under de-DE, where a
            // culture-sensitive parse would treat the period as a group separator and give 12345.
            Assert.Equal(CellType.Numeric, Cell(balance, "B1").CellType);
            Assert.Equal(1234.5, Cell(balance, "B1").NumericCellValue);
            Assert.Equal("", Cell(balance, "B2").ToString());   // placeholder of a code without data this date
            Assert.Equal("text value", Cell(balance, "B3").StringCellValue);
            Assert.Equal("Total assets", Cell(balance, "A1").StringCellValue);
            var info = wb.GetSheet("GENERAL_INFORMATION");
            // Order of the expected values: the bank name from BANK_DETAIL, the ENTITY_CODE of the
            // fact rows, the "A" passed to AddReturnLog and IsAudited, and the date in the
            // dd-mm-yyyy form named by header D1.
            Assert.Equal(new[] { "Test Bank Ltd", "ENT01", "A", "31-03-2025" },
                new[] { "A2", "B2", "C2", "D2" }.Select(a => Cell(info, a).StringCellValue));
        }

        [Fact]
        public void Render_WithoutTemplate_RecordsStatus5()
        {
            // Mapping and data exist but no template is saved under XmlDataBase/2101, so rendering
            // has nothing to copy.
            AddReturn(2101, (302, "BALANCE"));
            CreateFactTable("BALANCE", "", "('D1', '1', DATE '2025-03-31', 'BAL_1', 'ENT01')");
            _env.Write("302/EBR_MAPPING.xml", "<Mapping><Row RBR_Code=\"BAL_1\" EBR_Code=\"1001\"/></Mapping>");

            var log = RunService(2101);

            // Status 5 with a NULL message, which the COALESCE in ReturnLog turns into "".
            Assert.Equal("5:", ReturnLog(log.Id));
        }

        [Fact]
        public void Render_ExcelMappingExpandsDimensionRows_WhileUnmappedElementGetsOpenDimension()
        {
            // Element 401 is rendered through ExcelMapping.xml: one template row per COUNTRY, the
            // country itself written over IndependentMap code 2001, the ALLS row on the total sheet.
            // Element 402 has no mapping row, so it is filled from EBR_MAPPING.xml alone, with its
            // OTH_SPECIFY value one column right of the value (root OpenDimensionColumns).
            AddReturn(2200, (401, "LOANS"), (402, "OTHER"));
            // COUNTRY adds one dimension column. The ALLS row carries the total that is expected
            // on LOANS_TOTAL.
            CreateFactTable("LOANS", ", COUNTRY text",
                "('D1', '150', DATE '2025-03-31', 'LN_A_1', 'ENT01', 'IN')",
                "('D2', '250', DATE '2025-03-31', 'LN_A_1', 'ENT01', 'US')",
                "('D3', '400.75', DATE '2025-03-31', 'LN_A_1', 'ENT01', 'ALLS')");
            CreateFactTable("OTHER", ", OTH_SPECIFY text",
                "('D4', '75', DATE '2025-03-31', 'OT_1', 'ENT01', 'Gold coins')");
            // ProviderId 1 is the key under which TestEnvironment.Config registers the connection
            // string.
            _env.Write("401/EBR_MAPPING.xml", "<Mapping><Row RBR_Code=\"LN_A_1\" EBR_Code=\"2002\"/></Mapping>");
            _env.Write("401/XML_Query.xml", "<Query><Row ProviderId=\"1\"/></Query>");
            _env.Write("402/EBR_MAPPING.xml", "<Mapping><Row RBR_Code=\"OT_1\" EBR_Code=\"3001\"/></Mapping>");
            // OrderBy COUNTRY is why the expected rows list IN before US.
            _env.Write("2200/ExcelMapping.xml",
                "<ExcelMapping OpenDimensionColumns=\"OTH_SPECIFY:1\">" +
                "<Row ElementId=\"401\" SheetName=\"LOANS\" TotalSheetName=\"LOANS_TOTAL\" DimElementId=\"401:A-2#B-2$COUNTRY^LOANS\" " +
                "IndependentMap=\"2001\" OrderBy=\"COUNTRY\" IsSRNO=\"false\"/></ExcelMapping>");
            // Row 2 (2001 / 2002) is the row template, repeated once per country. "End of table"
            // in A3 is expected to move down to row 4 after the two country rows are written.
            // 2002.1 is the placeholder on the total sheet.
            SaveTemplate(2200, wb =>
            {
                var loans = wb.CreateSheet("LOANS");
                Put(loans, "A1", "Country"); Put(loans, "B1", "Amount");
                Put(loans, "A2", 2001); Put(loans, "B2", 2002);
                Put(loans, "A3", "End of table");
                var total = wb.CreateSheet("LOANS_TOTAL");
                Put(total, "A1", "All countries"); Put(total, "B1", 2002.1);
                var other = wb.CreateSheet("OTHER");
                Put(other, "A1", "Other items"); Put(other, "B1", 3001);
            });

            var log = RunService(2200);

            Assert.Equal("4:2200_31032025_Render.xlsx", ReturnLog(log.Id));
            using var wb = OpenRender(2200, "2200_31032025_Render.xlsx");
            var loans = wb.GetSheet("LOANS");
            // A missing cell comes back from Cell as null, and concatenation turns it into "".
            // That is why the shifted trailer row reads "End of table|".
            Assert.Equal(new[] { "Country|Amount", "IN|150", "US|250", "End of table|" },
                Enumerable.Range(1, 4).Select(r => Cell(loans, "A" + r) + "|" + Cell(loans, "B" + r)));
            // The ALLS observation (400.75) replaces the 2002.1 placeholder on the total sheet.
            Assert.Equal(400.75, Cell(wb.GetSheet("LOANS_TOTAL"), "B1").NumericCellValue);
            var other = wb.GetSheet("OTHER");
            Assert.Equal(75, Cell(other, "B1").NumericCellValue);
            // The template has no C1 on OTHER, so the render creates this cell for the OTH_SPECIFY
            // text beside the value in B1.
            Assert.Equal("Gold coins", Cell(other, "C1").StringCellValue);
        }

        /// <summary>
        /// The version "V1" must match the ValidationVersion that RunService sets on the log.
        /// </summary>
        private void AddReturn(int returnId, params (int Id, string Name)[] elements)
        {
            TestEnvironment.Exec($"INSERT INTO SDMX_RETURN (RETURN_ID, VALIDATION_VERSION) VALUES ({returnId}, 'V1')");
            foreach (var (id, name) in elements)
            {
                TestEnvironment.Exec($"INSERT INTO SDMX_RETURN_ELEMENT (RETURN_ID, ELEMENT_ID, ELEMENT_NAME) VALUES ({returnId}, {id}, '{name}')");
            }
        }

        /// <summary>The element's data table with the common columns, then extraColumns (", NAME type").</summary>
        private static void CreateFactTable(string element, string extraColumns, params string[] rows)
        {
            // The column order is DMID, OBS_VALUE, RDATE, RBR_CODE, ENTITY_CODE, then any extras.
            // Every row tuple passed in must follow this order.
            TestEnvironment.Exec($"CREATE TABLE LND_FACT_EBR_{element} (DMID text, OBS_VALUE text, RDATE date, RBR_CODE text, ENTITY_CODE text{extraColumns})");
            // All rows go in one multi-row INSERT. Each row is a raw SQL tuple, so text values
            // need their own quotes.
            TestEnvironment.Exec($"INSERT INTO LND_FACT_EBR_{element} VALUES {string.Join(", ", rows)}");
        }

        private ClsInstanceLog RunService(int returnId)
        {
            // AddReturnLog is given status 12 and returns the id of the new SDMX_RETURN_LOG row.
            // ReturnLog later reads that same row back through log.Id.
            var log = new ClsInstanceLog(_config)
            {
                Id = new ClsReturnValidation(_config).AddReturnLog(returnId, 12, RDate, "tester", "A"),
                FormId = returnId,
                ReportingDate = RDate,
                ValidationVersion = "V1",
                IsAudited = "A",
                SDMXDocPath = Path.Combine(_env.Repository, "Instance", returnId.ToString(), $"{returnId}_31032025_Instance.xml"),
            };
            // The assertions read the log and the workbook right after this call, so they rely on
            // the call finishing its work before it returns.
            new SDMXReturnValidationService.SDMXReturnValidationService(_config).SDMXReturnValidation(log);
            return log;
        }

        /// <summary>
        /// COALESCE turns a NULL message into "", so a failure without a workbook reads as "5:".
        /// </summary>
        private static string ReturnLog(string id) =>
            (string)TestEnvironment.Scalar($"SELECT STATUS || ':' || COALESCE(MESSAGE, '') FROM SDMX_RETURN_LOG WHERE ID = '{id}'")!;

        private void SaveTemplate(int returnId, Action<XSSFWorkbook> build)
        {
            using var wb = new XSSFWorkbook();
            build(wb);
            // The template path is XmlDataBase/<returnId>/<returnId>_Template.xlsx. The render
            // test without a template relies on this file being absent.
            var path = Path.Combine(_env.XmlDataBase, returnId.ToString(), $"{returnId}_Template.xlsx");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var fs = File.Create(path);
            wb.Write(fs);
        }

        private XSSFWorkbook OpenRender(int returnId, string fileName)
        {
            using var fs = File.OpenRead(Path.Combine(_env.Repository, "Render", returnId.ToString(), fileName));
            return new XSSFWorkbook(fs);
        }

        private static void Put(ISheet sheet, string address, object value)
        {
            var at = new CellReference(address);
            // Reuses an existing row, so the second Put on the same row (for example B1 after A1)
            // keeps the first cell.
            var cell = (sheet.GetRow(at.Row) ?? sheet.CreateRow(at.Row)).CreateCell(at.Col);
            if (value is string text) cell.SetCellValue(text); else cell.SetCellValue(Convert.ToDouble(value));
        }

        private static ICell? Cell(ISheet sheet, string address)
        {
            var at = new CellReference(address);
            // Returns null when either the row or the cell is absent, rather than creating one.
            return sheet.GetRow(at.Row)?.GetCell(at.Col);
        }
    }
}
