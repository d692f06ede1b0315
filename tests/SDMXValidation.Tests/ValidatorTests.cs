/*
 * Calls SDMXValidator.DimIdsValidator directly on one SDMX_INSTANCE_LOG row per test. It checks
 * the boolean result, the OBS_VALUE rows written back, the HTML report under
 * Repository/SDMXOutput/<elementId>, and the log and control-table columns that are updated.
 * Element writes the element's XML_Query_EBR.xml and creates its LND_FACT_EBR_<name> table. Rules
 * writes Dependent.json, Independent.json and ErrorMessage.json under ValidationRules/1.0.0, using
 * Formula to build each JSON rule. Instance inserts the log row and returns a ClsInstanceLog
 * carrying the same id, element and version. Report expects exactly one file in the element's
 * output folder.
 */
using Microsoft.Extensions.Configuration;
using Validator;
using WebiDEAL.Models;
using Xunit;

namespace SDMXValidation.Tests
{
    /// <summary>
    /// The element validator as the service and the example run it: DimIdsValidator on one
    /// element instance, with its rule files in a temporary repository and its data in PostgreSQL.
    /// </summary>
    public class ValidatorTests : IDisposable
    {
        /// <summary>
        /// Matches the reporting date written into the instance rows and into most fact rows.
        /// </summary>
        private static readonly DateTime RDate = new(2025, 3, 31);
        private readonly TestEnvironment _env = new();

        public void Dispose() => _env.Dispose();

        [Fact]
        public async Task Job_WritesCalculationBack_ReportsErrors_AndMarksLogRowFailed()
        {
            // The data is stored as 1250.4 whatever the culture of the machine.
            System.Globalization.CultureInfo.CurrentCulture = TestEnvironment.CommaDecimal;
            var config = _env.Config();
            // DMI3's earlier-date row must stay 7, since only reporting-date rows are
            // recalculated.
            Element(701, "LOANS", "",
                "('DMI1', '60', DATE '2025-03-31')", "('DMI2', '55', DATE '2025-03-31')", "('DMI3', '0', DATE '2025-03-31')",
                "('DMI3', '7', DATE '2024-12-31')", "('DMI4', '1250.4', DATE '2025-03-31')", "('DMI5', '349.65', DATE '2025-03-31')",
                "('DMI6', '0', DATE '2025-03-31')", "('DMI7', '0', DATE '2025-03-31')",
                "('DMI8', '7', DATE '2025-03-31')", "('DMI9', '0', DATE '2025-03-31')");
            Rules(701, dependent: new[]
            {
                Formula("DMI3 = DMI1 + DMI2", "CALCULATION", "E", "C1", "DMI1", "DMI2", "DMI3"),
                Formula("DMI6 = DMI4 + DMI5", "CALCULATION", "E", "C2", "DMI4", "DMI5", "DMI6"),
                Formula("DMI7 = ROUND(DMI5 / DMI4, 4)", "CALCULATION", "E", "C3", "DMI4", "DMI5", "DMI7"),
                Formula("DMI8 = DMI4 / DMI9", "CALCULATION", "E", "C4", "DMI4", "DMI9", "DMI8"),
                Formula("DMI6 == DMI4 + DMI5", "EVALUATION", "E", "E002", "DMI4", "DMI5", "DMI6"),
                Formula("DMI3 <= 100", "EVALUATION", "E", "E001", "DMI3"),
                Formula("DMI2 > DMI1", "EVALUATION", "W", "W001", "DMI2")
            }, errors: "{\"E001\": \"Total loans must not exceed 100\"}");
            // Master data and the row description that the report shows beside DMI3.
            TestEnvironment.Exec("INSERT INTO RBR_TBL_INFO VALUES (1, 'RBR_DESC_LOANS'); INSERT INTO EBR_MASTER_TABLE VALUES ('DMI3', '0030_Total', '701', 1, NULL); " +
                "INSERT INTO SDMX_RETURN VALUES (2100, '1.0.0'); INSERT INTO SDMX_RETURN_ELEMENT VALUES (2100, 701, 'LOANS'); " +
                "CREATE TABLE RBR_DESC_LOANS (LINE_CODE varchar(20), LINE_DESC varchar(200)); INSERT INTO RBR_DESC_LOANS VALUES ('0030', 'Total loans'), ('0040', 'Other')");
            _env.Write("2100/TabelMapping.xml", "<Rows><Row TableName=\"RBR_DESC_LOANS\" CodeColName=\"LINE_CODE\" DesColName=\"LINE_DESC\" /></Rows>");

            bool passed = await new SDMXValidator(config).DimIdsValidator(Instance(config, "I1", 701, "LOANS"));

            Assert.False(passed);
            // 60 + 55 = 115. That value then fails E001 (115 <= 100), the only error. W001 fails
            // as a warning, because 55 > 60 is false.
            Assert.Equal("115", Obs("LOANS", "DMID = 'DMI3' AND RDATE = DATE '2025-03-31'"));
            Assert.Equal("7", Obs("LOANS", "DMID = 'DMI3' AND RDATE = DATE '2024-12-31'"));
            // The equality over decimal data holds exactly; the right side's ROUND gives four digits.
            Assert.Equal("1600.05", Obs("LOANS", "DMID = 'DMI6'"));
            // 349.65 / 1250.4 = 0.27963..., which rounds to 0.2796.
            Assert.Equal("0.2796", Obs("LOANS", "DMID = 'DMI7'"));
            // A division by zero writes nothing.
            Assert.Equal("7", Obs("LOANS", "DMID = 'DMI8'"));
            var (name, html) = Report(701);
            Assert.Contains("Errors (E): 1", html);
            Assert.Contains("Total loans must not exceed 100", html);
            // The failed expression is shown with DMI3's value put in and "<" HTML-escaped.
            Assert.Contains("115 &lt;= 100", html);
            // The master code 0030_Total splits at the underscore: 0030 is looked up in
            // RBR_DESC_LOANS.LINE_CODE, giving "Total loans", and Total is shown on its own.
            Assert.Contains("<tr><td>DMI3</td><td>RBR_DESC_LOANS</td><td>LINE_CODE = 0030</td><td>Total</td><td>Total loans</td></tr>", html);
            // The error and the warning table each open their own detail block.
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(html, "<div id='detail_[^']*'").Select(m => m.Value).Distinct().Count());
            // Status 3 for failed validation, with the report file name, the comment and an end
            // time recorded on the log row.
            Assert.Equal(3, LogColumn("I1", "STATUS"));
            Assert.Equal(name, LogColumn("I1", "SDMX_ERROR_FILE_PATH"));
            Assert.Equal("Validation Errors", LogColumn("I1", "COMMENTS"));
            Assert.NotNull(LogColumn("I1", "REPORT_END_DT"));
        }

        [Fact]
        public async Task WarningsOnly_KeepStatus_RecordReportPath_AndPass()
        {
            var config = _env.Config();
            // 55 > 60 is false, so W001 fails, but it is only a warning.
            Element(701, "LOANS", "", "('DMI1', '60', DATE '2025-03-31')", "('DMI2', '55', DATE '2025-03-31')");
            Rules(701, independent: new[] { Formula("DMI2 > DMI1", "EVALUATION", "W", "W001", "DMI1", "DMI2") },
                errors: "{\"W001\": \"Secured loans should exceed unsecured loans\"}");

            bool passed = await new SDMXValidator(config).DimIdsValidator(Instance(config, "I1", 701, "LOANS"));

            Assert.True(passed);
            var (name, html) = Report(701);
            Assert.Contains("Secured loans should exceed unsecured loans", html);
            Assert.Contains("Errors (E): 0", html);
            // With only warnings the status stays at the 1 that Instance inserted, while the
            // report path is still recorded.
            Assert.Equal(1, LogColumn("I1", "STATUS"));
            Assert.Equal(name, LogColumn("I1", "SDMX_ERROR_FILE_PATH"));
            Assert.Null(LogColumn("I1", "COMMENTS"));
        }

        [Fact]
        public async Task TypeDim_CalculatesPerLineItem_AndReportsFailingLineItemsOnly()
        {
            // Listing 702 in TypeDimElements makes the validator calculate and check each line
            // item separately.
            var config = _env.Config(("TypeDimElements", "702"));
            // Line items are keyed by OTH_SPECIFY plus CURRENCY. The Silver item has a NULL
            // currency.
            Element(702, "HOLDINGS", ", OTH_SPECIFY varchar(100), CURRENCY varchar(10)",
                "('DMI1', '70', DATE '2025-03-31', 'Gold', 'USD')", "('DMI2', '40', DATE '2025-03-31', 'Gold', 'USD')",
                "('DMI3', '0', DATE '2025-03-31', 'Gold', 'USD')",
                "('DMI1', '10', DATE '2025-03-31', 'Gold', 'EUR')", "('DMI2', '5', DATE '2025-03-31', 'Gold', 'EUR')",
                "('DMI3', '0', DATE '2025-03-31', 'Gold', 'EUR')",
                "('DMI1', '1.25', DATE '2025-03-31', 'Silver', NULL)", "('DMI2', '2', DATE '2025-03-31', 'Silver', NULL)",
                "('DMI3', '0', DATE '2025-03-31', 'Silver', NULL)",
                "('DMI3', '0', DATE '2024-12-31', 'Gold', 'USD')");
            // Two type-dimension columns joined by "|".
            _env.Write("702/OpenFields.ndjson", "{\"TypeDimCol\": \"OTH_SPECIFY|CURRENCY\"}");
            Rules(702, dependent: new[]
            {
                Formula("DMI3 = DMI1 + DMI2", "CALCULATION", "E", "C1", "DMI1", "DMI2", "DMI3"),
                Formula("DMI3 <= 100", "EVALUATION", "E", "E001", "DMI3")
            }, errors: "{\"E001\": \"Holding total must not exceed 100\"}");

            bool passed = await new SDMXValidator(config).DimIdsValidator(Instance(config, "I2", 702, "HOLDINGS"));

            Assert.False(passed);
            // Gold/USD: 70 + 40 = 110, which fails E001. Gold/EUR: 10 + 5 = 15. Silver: 1.25 + 2 =
            // 3.25.
            Assert.Equal("110", Obs("HOLDINGS", "DMID = 'DMI3' AND CURRENCY = 'USD' AND RDATE = DATE '2025-03-31'"));
            Assert.Equal("15", Obs("HOLDINGS", "DMID = 'DMI3' AND CURRENCY = 'EUR'"));
            Assert.Equal("3.25", Obs("HOLDINGS", "DMID = 'DMI3' AND CURRENCY IS NULL"));
            // The earlier-date Gold/USD row is left at 0.
            Assert.Equal("0", Obs("HOLDINGS", "DMID = 'DMI3' AND RDATE = DATE '2024-12-31'"));
            var (_, html) = Report(702);
            Assert.Contains("Errors (E): 1", html);
            // The failing line item is shown as its key values joined with " | ". Line items that
            // pass are not listed.
            Assert.Contains("<td>Gold | USD</td>", html);
            Assert.DoesNotContain("Gold | EUR", html);
            Assert.DoesNotContain("<td>Silver</td>", html);
        }

        [Fact]
        public async Task TypeDim_LineItemWithoutTypeValue_WritesBackOnlyItsOwnRow()
        {
            // With one TypeDimCol, the NULL line item's key is blank; its update must still say OTH_SPECIFY IS NULL.
            var config = _env.Config(("TypeDimElements", "705"));
            // Sixty keyed line items L1..L60, with DMI1 equal to the item number, plus one item
            // whose OTH_SPECIFY is NULL. Each item has a DMI3 of 0.
            var rows = Enumerable.Range(1, 60).SelectMany(i => new[] { $"('DMI1', '{i}', DATE '2025-03-31', 'L{i}')", $"('DMI3', '0', DATE '2025-03-31', 'L{i}')" })
                .Append("('DMI1', '1000', DATE '2025-03-31', NULL)").Append("('DMI3', '0', DATE '2025-03-31', NULL)");
            Element(705, "SHARES", ", OTH_SPECIFY varchar(50)", rows.ToArray());
            Rules(705, dependent: new[] { Formula("DMI3 = DMI1 * 2", "CALCULATION", "E", "C1", "DMI1", "DMI3") });

            Assert.True(await new SDMXValidator(config).DimIdsValidator(Instance(config, "I5", 705, "SHARES")));

            // 1000 * 2 = 2000 on the NULL item's own row.
            Assert.Equal("2000", Obs("SHARES", "DMID = 'DMI3' AND OTH_SPECIFY IS NULL"));
            // IS NOT DISTINCT FROM treats NULL as equal to NULL, so each DMI3 row, the NULL one
            // included, is compared with its own line's DMI1. A count of 0 means every row holds
            // twice its DMI1, for example L7 holds 14, so the NULL item's update did not reach the
            // keyed rows.
            Assert.Equal(0L, TestEnvironment.Scalar("SELECT count(*) FROM LND_FACT_EBR_SHARES t WHERE DMID = 'DMI3' AND OBS_VALUE::numeric <> 2 * " +
                "(SELECT s.OBS_VALUE::numeric FROM LND_FACT_EBR_SHARES s WHERE s.DMID = 'DMI1' AND s.OTH_SPECIFY IS NOT DISTINCT FROM t.OTH_SPECIFY)"));
        }

        [Fact]
        public async Task RegexAndOpenFieldFailures_AreErrorsInTheReport()
        {
            var config = _env.Config();
            // REMARKS is the open field checked against OpenFieldRegex.ndjson.
            Element(701, "LOANS", ", REMARKS varchar(100)",
                "('DMI1', '1.5', DATE '2025-03-31', 'OK')", "('DMI2', '12', DATE '2025-03-31', 'TOO LONG')",
                "('DMI3', 'abc', DATE '2025-03-31', 'Fine')");
            // The C# "\\\\d" becomes "\\d" in the JSON and \d in the regex. DMI1's "1.5" fails the
            // pattern. DMI2's "12" matches it but is longer than MaxLength 1.
            _env.Write("RegexRules/RegexRules.ndjson",
                "{\"DimId\": \"DMI1\", \"Regex\": \"^\\\\d+$\", \"ErrorMessage\": \"Loan count must be whole\"}\n" +
                "{\"DimId\": \"DMI2\", \"Regex\": \"^\\\\d+$\", \"MaxLength\": \"1\"}");
            _env.Write("701/OpenFields.ndjson", "{\"OpenFieldsCols\": \"REMARKS:Remarks\", \"IdentifierCols\": \"DMID\"}");
            // "OK" passes. "TOO LONG" matches the pattern but is 8 characters, over 5. "Fine" has
            // lowercase letters, so it fails the pattern.
            _env.Write("RegexRules/OpenFieldRegex.ndjson",
                "{\"DimCode\": \"REMARKS\", \"Regex\": \"^[A-Z ]+$\", \"ErrorMessage\": \"Remarks in capitals\", \"MaxLength\": \"5\"}");

            bool passed = await new SDMXValidator(config).DimIdsValidator(Instance(config, "I1", 701, "LOANS"));

            Assert.False(passed);
            var (name, html) = Report(701);
            // Four errors: DMI1's pattern, DMI2's length, the length of "TOO LONG" and the pattern
            // of "Fine". DMI3's "abc" has no rule.
            Assert.Contains("Errors (E): 4", html);
            Assert.Contains("Loan count must be whole", html);
            Assert.Contains("Value for DMI2 exceeds maximum length (1).", html);
            Assert.Contains("Maximum length 5 exceeded for REMARKS.", html);
            Assert.Contains("Remarks in capitals", html);
            Assert.Equal(3, LogColumn("I1", "STATUS"));
            Assert.Equal(name, LogColumn("I1", "SDMX_ERROR_FILE_PATH"));
        }

        [Fact]
        public async Task ControlTableInstance_WithErrors_GetsXfAndReportName()
        {
            var config = _env.Config();
            Element(703, "DEPOSITS", "", "('DMI1', '-5', DATE '2025-03-31')");
            Rules(703, independent: new[] { Formula("DMI1 >= 0", "EVALUATION", "E", "E9", "DMI1") });
            // Two pending control rows for the same return. Both get the same file name, so the
            // assertions can show that only the selected row changes.
            TestEnvironment.Exec("INSERT INTO EBR_CONTROL_TABLE (SR_NO, RETURN_ID, STATUS) VALUES (5, '703', 'P'), (6, '703', 'P'); UPDATE EBR_CONTROL_TABLE SET FILE_NAME = 'crdport_20250331.csv'");
            var instance = Instance(config, "I3", 703, "DEPOSITS");
            // ControlToTable together with CT_SrNo 5 selects which EBR_CONTROL_TABLE row the
            // validator updates.
            instance.SourceLocation = "ControlToTable";
            instance.CT_SrNo = 5;

            bool passed = await new SDMXValidator(config).DimIdsValidator(instance);

            Assert.False(passed);
            var (name, html) = Report(703);
            Assert.Contains("E9", html);
            Assert.Equal("XF", TestEnvironment.Scalar("SELECT STATUS FROM EBR_CONTROL_TABLE WHERE SR_NO = 5"));
            Assert.Equal(name, TestEnvironment.Scalar("SELECT VALIDATION_FILE FROM EBR_CONTROL_TABLE WHERE SR_NO = 5"));
            Assert.Equal("crdport_20250331.csv", TestEnvironment.Scalar("SELECT FILE_NAME FROM EBR_CONTROL_TABLE WHERE SR_NO = 5"));
            // Row 6 belongs to the same return, but it is not the instance's CT_SrNo, so it stays
            // P.
            Assert.Equal("P", TestEnvironment.Scalar("SELECT STATUS FROM EBR_CONTROL_TABLE WHERE SR_NO = 6"));
            Assert.Equal(3, LogColumn("I3", "STATUS"));
        }

        [Fact]
        public async Task NoRuleFiles_PassesWithoutReport_AndLeavesLogRow()
        {
            var config = _env.Config();
            // No Rules call, so no ValidationRules folder exists for element 701.
            Element(701, "LOANS", "", "('DMI1', '60', DATE '2025-03-31')");

            bool passed = await new SDMXValidator(config).DimIdsValidator(Instance(config, "I1", 701, "LOANS"));

            Assert.True(passed);
            // Directory.GetFiles throws when the folder is missing, so this checks that the output
            // folder exists but is empty.
            Assert.Empty(Directory.GetFiles(Path.Combine(_env.Repository, "SDMXOutput", "701")));
            Assert.Equal(1, LogColumn("I1", "STATUS"));
            Assert.Null(LogColumn("I1", "SDMX_ERROR_FILE_PATH"));
            Assert.Null(LogColumn("I1", "REPORT_END_DT"));
        }

        [Fact]
        public async Task Exception_IsRecordedAsXfWithItsMessage()
        {
            var config = _env.Config();
            // No Element call: there is neither an XML_Query_EBR.xml nor a LND_FACT_EBR_NOT_LOADED
            // table.
            Rules(704, independent: new[] { Formula("DMI1 > 0", "EVALUATION", "E", "E1", "DMI1") });
            TestEnvironment.Exec("INSERT INTO EBR_CONTROL_TABLE (SR_NO, RETURN_ID, STATUS) VALUES (8, '704', 'P')");
            var instance = Instance(config, "I4", 704, "NOT_LOADED");
            instance.SourceLocation = "ControlToTable";
            instance.CT_SrNo = 8;

            bool passed = await new SDMXValidator(config).DimIdsValidator(instance);

            Assert.False(passed);
            Assert.Equal(3, LogColumn("I4", "STATUS"));
            // PostgreSQL lowercases the unquoted table name in its error text. The message is
            // stored in COMMENTS.
            Assert.Contains("lnd_fact_ebr_not_loaded\" does not exist", (string)LogColumn("I4", "COMMENTS")!);
            Assert.Equal("XF", TestEnvironment.Scalar("SELECT STATUS FROM EBR_CONTROL_TABLE WHERE SR_NO = 8"));
            // Unlike the run without rule files, no SDMXOutput folder is created at all.
            Assert.False(Directory.Exists(Path.Combine(_env.Repository, "SDMXOutput")));
        }

        /// <summary>The element's folder (provider id 1) and its data table with the given rows.</summary>
        private void Element(int elementId, string name, string extraColumns, params string[] rows)
        {
            // ProviderId 1 is the key of the connection string in TestEnvironment.Config.
            _env.Write($"{elementId}/XML_Query_EBR.xml", "<Rows><Row ProviderId=\"1\" /></Rows>");
            // Columns are DMID, OBS_VALUE, RDATE, then extraColumns, so each row tuple gives its
            // values in that order.
            TestEnvironment.Exec($"CREATE TABLE LND_FACT_EBR_{name} (DMID varchar(50), OBS_VALUE text, RDATE date{extraColumns})");
            TestEnvironment.Exec($"INSERT INTO LND_FACT_EBR_{name} VALUES {string.Join(", ", rows)}");
        }

        private void Rules(int elementId, string[]? dependent = null, string[]? independent = null, string? errors = null)
        {
            // The 1.0.0 folder matches the ValidationVersion that Instance sets.
            var folder = $"{elementId}/ValidationRules/1.0.0/";
            if (dependent != null) _env.Write(folder + "Dependent.json", "[" + string.Join(",", dependent) + "]");
            if (independent != null) _env.Write(folder + "Independent.json", "[" + string.Join(",", independent) + "]");
            if (errors != null) _env.Write(folder + "ErrorMessage.json", errors);
        }

        /// <summary>
        /// Braces are doubled to escape them in the interpolated string. exp, code and the
        /// variables are inserted as given, so they must contain no double quote or backslash.
        /// </summary>
        private static string Formula(string exp, string type, string errorType, string code, params string[] variables) =>
            $"{{\"EXP\": \"{exp}\", \"formulaType\": \"{type}\", \"errorType\": \"{errorType}\", \"errorCode\": \"{code}\", " +
            $"\"variableList\": [{string.Join(", ", variables.Select(v => $"\"{v}\""))}]}}";

        private static ClsInstanceLog Instance(IConfiguration config, string id, int elementId, string name)
        {
            // FORM_ID is the element id. RETURN_ID 9001 and STATUS 1 are the starting values that
            // the assertions compare against.
            TestEnvironment.Exec("INSERT INTO SDMX_INSTANCE_LOG (ID, FORM_ID, RETURN_ID, ELEMENT_NAME, REPORTING_DATE, STATUS) " +
                                 $"VALUES ('{id}', {elementId}, 9001, '{name}', DATE '2025-03-31', 1)");
            // Id links the validator's updates to the row that LogColumn reads. ValidationVersion
            // selects the rule folder.
            return new ClsInstanceLog(config) { Id = id, FormId = elementId, ElementName = name, ReportingDate = RDate, ValidationVersion = "1.0.0" };
        }

        private static object? Obs(string name, string where) => TestEnvironment.Scalar($"SELECT OBS_VALUE FROM LND_FACT_EBR_{name} WHERE {where}");

        private static object? LogColumn(string id, string column)
        {
            var value = TestEnvironment.Scalar($"SELECT {column} FROM SDMX_INSTANCE_LOG WHERE ID = '{id}'");
            // Maps DBNull to null so that Assert.Null can check columns the validator left unset.
            return value is DBNull ? null : value;
        }

        /// <summary>The single report written for the element: its file name and content.</summary>
        private (string Name, string Html) Report(int elementId)
        {
            // Assert.Single fails when the folder holds zero files or more than one.
            var path = Assert.Single(Directory.GetFiles(Path.Combine(_env.Repository, "SDMXOutput", elementId.ToString())));
            return (Path.GetFileName(path), File.ReadAllText(path));
        }
    }
}
