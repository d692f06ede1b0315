/*
 * Runs full validations of a return through QueueProcessor and SDMXReturnValidation, with rules
 * written to XmlDataBase/3001/ValidationRules/V1/ReturnValidation.json. Element builds each
 * element's fact table, registers it in EBR_TBL_INFO and adds one EBR_MASTER_TABLE row per DMID.
 * Run writes the rules and processes the next queued return, and Obs reads the stored OBS_VALUE
 * text back, so written-back calculations can be compared as strings. The tests cover write-back
 * with evaluation failures in the HTML report, a return with only warnings, type-dimension
 * elements, replay of a failed batch write, two returns run at once by the hosted service, and the
 * reporter called alone. The statuses read through ServiceFixture are 3 for failed validation, 2
 * for a passed element and 5 for a render without a template.
 */
using System.Globalization;
using Npgsql;
using SDMXReturnValidationService;
using Xunit;
using static SDMXValidation.Tests.TestEnvironment;
using Service = SDMXReturnValidationService.SDMXReturnValidationService;

namespace SDMXValidation.Tests
{
    /// <summary>
    /// Not IDisposable: each test makes its own TestEnvironment in a using, which resets the
    /// database tables and removes the temporary folder per test.
    /// </summary>
    public class ServiceValidationTests
    {
        /// <summary>
        /// Reporting date of every instance and of the fact rows that Element writes. Obs filters
        /// compare RDATE against it.
        /// </summary>
        private const string Date = "2026-03-31";

        /// <summary>Element data table (with OTH_SPECIFY when typed), its EBR table info row and master rows.</summary>
        private static void Element(int id, bool typed, params string[] rows)
        {
            // A typed element gets an OTH_SPECIFY column, which holds each row's line item.
            Exec($"CREATE TABLE LND_FACT_EBR_E{id} (DMID text, OBS_VALUE text, RDATE date, RBR_CODE text, ENTITY_CODE text{(typed ? ", OTH_SPECIFY text" : "")})");
            // EBR_TBL_INFO maps the element id to its table name.
            Exec($"INSERT INTO EBR_TBL_INFO VALUES ({id}, 'LND_FACT_EBR_E{id}')");
            foreach (var row in rows)
            {
                // "DMID=value[@line]"
                var (dmid, rest) = (row.Split('=')[0], row.Split('=')[1]);
                // Example: "DMI12=0.05@A" gives dmid DMI12, value 0.05 and line item A. parts[1]
                // is only read for typed elements, so untyped rows need no "@".
                var parts = rest.Split('@');
                // RBR_CODE is derived from the DMID with its first three characters dropped: DMI1
                // becomes R010_C01 and DMI12 becomes R010_C012. Every row has entity B1.
                Exec($"INSERT INTO LND_FACT_EBR_E{id} VALUES ('{dmid}', '{parts[0]}', '{Date}', 'R010_C0{dmid[3..]}', 'B1'{(typed ? $", '{parts[1]}'" : "")})");
                // COUNT(*) comes back as bigint, hence the cast to long. A master row is added
                // once per DMID, because a typed element repeats each DMID once per line item.
                if ((long)Scalar($"SELECT COUNT(*) FROM EBR_MASTER_TABLE WHERE DMID = '{dmid}'")! == 0)
                    Exec($"INSERT INTO EBR_MASTER_TABLE VALUES ('{dmid}', 'R010_C0{dmid[3..]}', '{id}', NULL, {id})");
            }
        }

        private static void Run(TestEnvironment env, string rules, params (string, string)[] settings)
        {
            // Every test here uses return 3001. The V1 folder matches the version that
            // ServiceFixture.Return stores.
            env.Write("3001/ValidationRules/V1/ReturnValidation.json", rules);
            var config = ServiceFixture.Config(env, settings);
            // The return is the only one queued. GetNextReturn hands over its date group and marks
            // it in process, and SDMXReturnValidation then runs on the test thread.
            new Service(config).SDMXReturnValidation(new QueueProcessor(config).GetNextReturn());
        }

        /// <summary>
        /// string_agg sorts the values as text, so several rows come back space-separated in text
        /// order, for example "0.1 2.05".
        /// </summary>
        private static string Obs(int element, string where) =>
            (string)Scalar($"SELECT string_agg(OBS_VALUE, ' ' ORDER BY OBS_VALUE) FROM LND_FACT_EBR_E{element} WHERE {where}");

        [Fact]
        public void ValidationComputesWritesBackChecksAndReportsFailures()
        {
            // The data is stored as 1250.4 whatever the culture of the machine.
            CultureInfo.CurrentCulture = TestEnvironment.CommaDecimal;
            using var env = new TestEnvironment();
            ServiceFixture.Return(3001, 101);
            ServiceFixture.Instances(3001, Date, ("a1", 101));
            Element(101, false, "DMI1=1250.4", "DMI2=349.65", "DMI3=0", "DMI4=0", "DMI5=7", "DMI6=0");
            // An earlier-date DMI3 row. The assertions expect the calculation to leave it at 7.
            Exec("INSERT INTO LND_FACT_EBR_E101 VALUES ('DMI3', '7', '2026-02-28', 'R010_C03', 'B1')");
            // Points every master row at RBR_DESC_T1, which gives code R010 the description
            // "Loans" shown in the report's detail row.
            Exec("INSERT INTO RBR_TBL_INFO VALUES (1, 'RBR_DESC_T1'); UPDATE EBR_MASTER_TABLE SET RBR_TBL_ID_FK = 1;" +
                 "CREATE TABLE RBR_DESC_T1 (CODE text, DESCR text); INSERT INTO RBR_DESC_T1 VALUES ('R010', 'Loans')");
            env.Write("3001/ValidationRules/V1/ErrorMessage.json", """{"C2":"Loans exceed deposits"}""");
            // Tells the report which columns of RBR_DESC_T1 hold the code and the description.
            env.Write("3001/TabelMapping.xml", "<Rows><Row TableName='RBR_DESC_T1' CodeColName='CODE' DesColName='DESCR'/></Rows>");
            // Header texts for the report. The warning-only test writes no such file and expects
            // the heading FormulaHeaderWarn instead.
            env.Write("IDealConfig.xml", "<Rows><Row Name='HTMLHeaderConfig' FormulaHeaderError='Failed rules' ErrorMessage='Message'/></Rows>");

            Run(env, """
                [{"EXP":"DMI3=DMI1+DMI2","formulaType":"CALCULATION"},
                 {"EXP":"DMI4=ROUND(DMI2/DMI1,4)","formulaType":"CALCULATION"},
                 {"EXP":"DMI5=DMI1/DMI6","formulaType":"CALCULATION"},
                 {"EXP":"DMI3==DMI1+DMI2","formulaType":"EVALUATION","errorType":"E","errorCode":"C1","variableList":["DMI3"]},
                 {"EXP":"SUM(DMI1)==1250.4","formulaType":"EVALUATION","errorType":"E","errorCode":"C4","variableList":["DMI1"]},
                 {"EXP":"DMI1<DMI2","formulaType":"EVALUATION","errorType":"E","errorCode":"C2","variableList":["DMI1","DMI2"]},
                 {"EXP":"DMI2>DMI1","formulaType":"EVALUATION","errorType":"W","errorCode":"C3","variableList":["DMI2"]}]
                """);

            // The sum keeps its digits and its equality rule holds exactly; the right side's ROUND
            // gives four digits; only the March row is written.
            Assert.Equal("0.2796", Obs(101, "DMID = 'DMI4'"));
            // 1250.4 + 349.65 = 1600.05, and C1 then holds, so it does not appear in the report.
            // For DMI4, 349.65 / 1250.4 = 0.27963..., which rounds to 0.2796.
            Assert.Equal("1600.05", Obs(101, $"DMID = 'DMI3' AND RDATE = '{Date}'"));
            Assert.Equal("7", Obs(101, "DMID = 'DMI3' AND RDATE <> '2026-03-31'"));
            // A division by zero writes nothing.
            Assert.Equal("7", Obs(101, "DMID = 'DMI5'"));
            // The log reads "status|report name".
            var log = ServiceFixture.ReturnLog().Split('|');
            // Only C2 is a failing error rule, because 1250.4 < 349.65 is false. C3 fails too, but
            // it is a warning. C4's sum equals 1250.4, so the count is 1 error and the return
            // status is 3.
            Assert.Equal("3", log[0]);
            Assert.StartsWith("SdmxFailedValidation_3001_", log[1]);
            Assert.Equal("a1:3", ServiceFixture.Statuses());

            // The report is written to Repository/Instance/3001 under the name recorded in the log
            // message.
            var html = File.ReadAllText(Path.Combine(env.Repository, "Instance", "3001", log[1]));
            Assert.Contains("Errors (E): 1", html);
            Assert.Contains("<h2>Failed rules</h2>", html);
            Assert.Contains("<th>Message</th>", html);
            Assert.Contains("<td>Loans exceed deposits</td>", html);
            // The failed expression is shown with values put in for the DMIDs and "<"
            // HTML-escaped.
            Assert.Contains("1250.4&lt;349.65", html);
            // The detail row shows the DMID, the description table, the code condition, the column
            // part of its RBR_CODE (C01) and the description.
            Assert.Contains("<tr><td>DMI1</td><td>RBR_DESC_T1</td><td>CODE = R010</td><td>C01</td><td>Loans</td></tr>", html);
            Assert.DoesNotContain("DMI3==", html);
            // The error and the warning table each open their own detail rows.
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(html, "id='detailRow_[^']*'").Select(m => m.Value).Distinct().Count());
        }

        [Fact]
        public void WarningAloneDoesNotFailTheReturn()
        {
            using var env = new TestEnvironment();
            ServiceFixture.Return(3001, 101);
            ServiceFixture.Instances(3001, Date, ("a1", 101));
            // 10 < 5 is false, so the single rule fails, but it is a warning.
            Element(101, false, "DMI1=10", "DMI2=5");

            Run(env, """[{"EXP":"DMI1<DMI2","formulaType":"EVALUATION","errorType":"W","errorCode":"C2","variableList":["DMI1"]}]""");

            // Passed (2) and went on to rendering, which fails without a template (5); the report stays named.
            var log = ServiceFixture.ReturnLog().Split('|');
            // The validation passed, so rendering ran and failed for lack of a template (status
            // 5). The message still holds the report name, which the next lines read.
            Assert.Equal("5", log[0]);
            Assert.Equal("a1:2", ServiceFixture.Statuses());
            var html = File.ReadAllText(Path.Combine(env.Repository, "Instance", "3001", log[1]));
            Assert.Contains("Errors (E): 0</b> &nbsp;&nbsp; <b>Warnings (W): 1", html);
            Assert.Contains("<h2>FormulaHeaderWarn</h2>", html);
        }

        [Fact]
        public void TypeDimTargetFedByAnotherElementIsWrittenPerLineItem()
        {
            using var env = new TestEnvironment();
            ServiceFixture.Return(3001, 101, 102);
            ServiceFixture.Instances(3001, Date, ("a1", 101), ("a2", 102));
            // Element 101 is untyped. Element 102 is typed, with line items A and B for each of
            // its DMIDs.
            Element(101, false, "DMI1=0.05", "DMI2=0", "DMI3=0", "DMI4=0");
            Element(102, true, "DMI11=0@A", "DMI11=0@B", "DMI12=0.05@A", "DMI12=2@B", "DMI13=0@A", "DMI13=0@B", "DMI14=5@A", "DMI14=5@B");
            // Names OTH_SPECIFY as element 102's type-dimension column. The TypeDimElements
            // setting passed to Run lists 102.
            env.Write("102/OpenFields.ndjson", "{\"TypeDimCol\":\"OTH_SPECIFY\"}\n");

            Run(env, """
                [{"EXP":"DMI11=DMI12+DMI1","formulaType":"CALCULATION"},
                 {"EXP":"DMI2=SUM(DMI12)","formulaType":"CALCULATION"},
                 {"EXP":"DMI3=SUM(DMI1)*2","formulaType":"CALCULATION"},
                 {"EXP":"DMI13=SUM(DMI12)+DMI1","formulaType":"CALCULATION"},
                 {"EXP":"DMI14=SUM(DMI12)/DMI4","formulaType":"CALCULATION"},
                 {"EXP":"DMI11==DMI12+DMI1","formulaType":"EVALUATION","errorType":"E","variableList":["DMI11"]},
                 {"EXP":"SUM(DMI1)*41==DMI2","formulaType":"EVALUATION","errorType":"E","variableList":["DMI1","DMI2"]}]
                """, ("TypeDimElements", "102"));

            // Per line: DMI12 of the line plus the other element's DMI1, digits kept; the per-line check passes.
            Assert.Equal("0.1", Obs(102, "DMID = 'DMI11' AND OTH_SPECIFY = 'A'"));
            // Line A: 0.05 + 0.05 = 0.1. Line B: 2 + 0.05 = 2.05.
            Assert.Equal("2.05", Obs(102, "DMID = 'DMI11' AND OTH_SPECIFY = 'B'"));
            // SUM over both lines: 0.05 + 2 = 2.05. The last rule, 0.05 * 41 == 2.05, then holds,
            // so neither element fails.
            Assert.Equal("2.05", Obs(101, "DMID = 'DMI2'"));
            // Aggregates of a normal dim take its value; per-line aggregates keep the digits; a
            // line item that divides by zero writes nothing.
            Assert.Equal("0.1", Obs(101, "DMID = 'DMI3'"));
            // SUM(DMI12) is taken per line here: line A 0.05 + 0.05 = 0.1, line B 2 + 0.05 = 2.05.
            Assert.Equal("0.1 2.05", Obs(102, "DMID = 'DMI13'"));
            // DMI4 is 0, so both lines divide by zero and keep their stored 5.
            Assert.Equal("5 5", Obs(102, "DMID = 'DMI14'"));
            // Every check passes, so both element instances end with status 2.
            Assert.Equal("a1:2 a2:2", ServiceFixture.Statuses());
        }

        [Fact]
        public void FailedBatchWriteIsReplayedPerDimension()
        {
            using var env = new TestEnvironment();
            ServiceFixture.Return(3001, 101);
            ServiceFixture.Instances(3001, Date, ("a1", 101));
            // With DMI1 = 2, DMI2 = 2 * 2 = 4 is accepted, while DMI3 = 2 + 97 = 99 breaks the
            // check added below.
            Element(101, false, "DMI1=2", "DMI2=0", "DMI3=0");
            // The table refuses 99, so the batched block fails as a whole; the replay keeps DMI2's write.
            Exec("ALTER TABLE LND_FACT_EBR_E101 ADD CHECK (OBS_VALUE <> '99')");

            Run(env, """[{"EXP":"DMI2=DMI1*2","formulaType":"CALCULATION"},{"EXP":"DMI3=DMI1+97","formulaType":"CALCULATION"}]""");

            // After the replay, DMI2 holds 4 and DMI3 keeps its original 0.
            Assert.Equal("4", Obs(101, "DMID = 'DMI2'"));
            Assert.Equal("0", Obs(101, "DMID = 'DMI3'"));
        }

        [Fact]
        public async Task ReturnsValidatedSideBySideKeepTheirOwnFailures()
        {
            using var env = new TestEnvironment();
            ServiceFixture.Return(3001, 101);
            ServiceFixture.Return(3002, 201);
            ServiceFixture.Instances(3001, Date, ("a1", 101));
            ServiceFixture.Instances(3002, Date, ("b1", 201));
            Element(101, false, "DMI1=1", "DMI2=0");
            Element(201, false, "DMI5=1");
            // 3001 copies DMI1 into DMI2. 3002 checks DMI5 > 1, which fails with DMI5 = 1 and so
            // ends with status 3.
            env.Write("3001/ValidationRules/V1/ReturnValidation.json", """[{"EXP":"DMI2=DMI1","formulaType":"CALCULATION"}]""");
            env.Write("3002/ValidationRules/V1/ReturnValidation.json", """[{"EXP":"DMI5>1","formulaType":"EVALUATION","errorType":"E"}]""");

            // A row lock holds 3001's calculation write, so 3002 is validated while 3001 is still running.
            using var connection = new NpgsqlConnection(ConnectionString);
            connection.Open();
            var lockTx = connection.BeginTransaction();
            // FOR UPDATE inside the still-open transaction holds the row lock until the Commit
            // below, so 3001's write to DMI2 waits on it.
            new NpgsqlCommand("SELECT 1 FROM LND_FACT_EBR_E101 WHERE DMID = 'DMI2' FOR UPDATE", connection, lockTx).ExecuteNonQuery();
            var service = new Service(ServiceFixture.Config(env));
            await service.StartAsync(CancellationToken.None);
            // STATUS comes back as a boxed int, which "is 3" matches. Until returns after 30 s
            // even when the condition never holds, so a timeout shows up in the assertions below.
            await ServiceFixture.Until(() => Scalar("SELECT STATUS FROM SDMX_RETURN_LOG WHERE RETURN_ID = 3002") is 3);
            // Releasing the lock lets 3001's write finish. 3001 then passes and goes on to a
            // render that fails without a template (5).
            lockTx.Commit();
            await ServiceFixture.Until(() => Scalar("SELECT STATUS FROM SDMX_RETURN_LOG WHERE RETURN_ID = 3001") is 5);
            await service.StopAsync(CancellationToken.None);

            Assert.Equal("1", Obs(101, "DMID = 'DMI2'"));
            Assert.Equal("5|", Scalar("SELECT STATUS || '|' || COALESCE(MESSAGE, '') FROM SDMX_RETURN_LOG WHERE RETURN_ID = 3001"));
            // Each return keeps its own outcome: a1 passed (2) and b1 failed (3).
            Assert.Equal("a1:2 b1:3", ServiceFixture.Statuses());
        }

        [Fact]
        public void ReportListsRegexAndOpenFieldFailures()
        {
            using var env = new TestEnvironment();
            // The folder is given to the reporter directly. ConvertValidationsToHtml returns the
            // file name it writes there.
            var folder = Path.Combine(env.Repository, "Instance", "3001");

            // The first list is empty, so only the regex failure and the open-field failure appear
            // in the report.
            var name = new ValidationReporter(folder, ServiceFixture.Config(env), Serilog.Log.Logger).ConvertValidationsToHtml(3001, new DateTime(2026, 3, 31), new(),
                new() { new() { DimId = "DMI1", Value = "1.5", ErrorMessage = "Must be whole" } },
                new() { new() { DimId = "DMI2", Value = "x", Field = "REMARKS", ErrorMessage = "Remarks in capitals" } }, 2);

            var html = File.ReadAllText(Path.Combine(folder, name));
            // A regex failure has no field, so its last cell is empty. The open-field failure
            // names REMARKS.
            Assert.Contains("<tr><td>Must be whole</td><td>DMI1</td><td>1.5</td><td></td></tr>", html);
            Assert.Contains("<tr><td>Remarks in capitals</td><td>DMI2</td><td>x</td><td>REMARKS</td></tr>", html);
        }
    }
}
