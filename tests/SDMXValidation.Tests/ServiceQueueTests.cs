using Microsoft.Extensions.Configuration;
using SDMXReturnValidationService;
using Xunit;
using static SDMXValidation.Tests.TestEnvironment;
using Service = SDMXReturnValidationService.SDMXReturnValidationService;

namespace SDMXValidation.Tests
{
    /// <summary>Fixture rows of the service tests: return definitions and status-11 element instances.</summary>
    internal static class ServiceFixture
    {
        /// <summary>Settings with a poll interval that no test waits for.</summary>
        public static IConfiguration Config(TestEnvironment env, params (string, string)[] extra) =>
            env.Config(new[] { ("Interval", "600000") }.Concat(extra).ToArray());

        /// <summary>Return with validation version V1 and elements named E&lt;id&gt;.</summary>
        public static void Return(int returnId, params int[] elementIds)
        {
            Exec($"INSERT INTO SDMX_RETURN VALUES ({returnId}, 'V1')");
            foreach (var id in elementIds)
                Exec($"INSERT INTO SDMX_RETURN_ELEMENT VALUES ({returnId}, {id}, 'E{id}')");
        }

        public static void Instances(int returnId, string date, params (string Id, int FormId)[] rows)
        {
            foreach (var (id, formId) in rows)
                Exec("INSERT INTO SDMX_INSTANCE_LOG (ID, FORM_ID, RETURN_ID, REPORTING_DATE, STATUS, SDMX_DOC_PATH) " +
                     $"VALUES ('{id}', {formId}, {returnId}, '{date}', 11, 'R{returnId}_Instance.xml')");
        }

        /// <summary>Waits up to 30 s for the condition.</summary>
        public static async Task Until(Func<bool> condition)
        {
            for (int i = 0; i < 300 && !condition(); i++)
                await Task.Delay(100);
        }

        public static string Statuses() =>
            (string)Scalar("SELECT string_agg(ID || ':' || STATUS, ' ' ORDER BY ID) FROM SDMX_INSTANCE_LOG");

        /// <summary>"status|message" of the return log rows, by reporting date.</summary>
        public static string ReturnLog() =>
            Scalar("SELECT string_agg(STATUS || '|' || COALESCE(MESSAGE, ''), ' ' ORDER BY REPORTING_DATE) FROM SDMX_RETURN_LOG") as string;
    }

    public class ServiceQueueTests
    {
        [Fact]
        public async Task StartPollsAtOnceAndStopHaltsTheTimer()
        {
            using var env = new TestEnvironment();
            var service = new Service(ServiceFixture.Config(env, ("Interval", "200")));

            await service.StartAsync(CancellationToken.None);
            await Task.Delay(500);
            Assert.Null(ServiceFixture.ReturnLog());
            await service.StopAsync(CancellationToken.None);

            // Work that arrives after the stop is left alone: the timer no longer polls.
            ServiceFixture.Return(3001, 101);
            ServiceFixture.Instances(3001, "2026-03-31", ("a1", 101));
            await Task.Delay(1000);
            Assert.Equal("a1:11", ServiceFixture.Statuses());
            Assert.Null(ServiceFixture.ReturnLog());
        }

        [Fact]
        public void QueueHoldsCompleteDateGroupsAndSkipsARunningReturn()
        {
            using var env = new TestEnvironment();
            ServiceFixture.Return(3001, 101, 102);
            ServiceFixture.Return(3002, 201);
            ServiceFixture.Instances(3001, "2026-01-31", ("a1", 101), ("a2", 102));
            ServiceFixture.Instances(3001, "2026-02-28", ("b1", 101));
            ServiceFixture.Instances(3001, "2026-03-31", ("c1", 101), ("c2", 102));
            ServiceFixture.Instances(3002, "2026-01-31", ("d1", 201));
            var queue = new QueueProcessor(ServiceFixture.Config(env));

            var first = queue.GetNextReturn();
            Assert.Equal((3001, new DateTime(2026, 1, 31), "V1", 12), (first.FormId, first.ReportingDate, first.ValidationVersion, first.Status));
            Assert.Equal(new[] { "a1", "a2" }, first.ElementIds);
            Assert.Equal("12|", (string)Scalar($"SELECT STATUS || '|' || COALESCE(MESSAGE, '') FROM SDMX_RETURN_LOG WHERE ID = '{first.Id}'"));

            queue.AddToRunningTasks(3001, 1);
            Assert.Equal(3002, queue.GetNextReturn().FormId);
            Assert.Null(queue.GetNextReturn());
            // The second date of the running return is still queued, which keeps the dispatch loop going.
            Assert.True(queue.HasElement());

            queue.DeleteFromRunningTasks(3001, 1);
            Assert.Equal(new DateTime(2026, 3, 31), queue.GetNextReturn().ReportingDate);
            Assert.False(queue.HasElement());
            Assert.Equal("a1:12 a2:12 b1:11 c1:12 c2:12 d1:12", ServiceFixture.Statuses());
            Assert.Equal("12| 12| 12|", ServiceFixture.ReturnLog());
        }

        [Fact]
        public async Task MissingRulesGoStraightToRenderingForEveryQueuedDate()
        {
            using var env = new TestEnvironment();
            ServiceFixture.Return(3001, 101);
            ServiceFixture.Instances(3001, "2026-02-28", ("a1", 101));
            ServiceFixture.Instances(3001, "2026-03-31", ("b1", 101));
            var service = new Service(ServiceFixture.Config(env));

            // The first poll runs beside the host's start, which StartAsync does not hold up; the
            // second date waits until the first is done.
            await service.StartAsync(CancellationToken.None);
            Assert.NotEqual("5| 5|", ServiceFixture.ReturnLog());
            await ServiceFixture.Until(() => ServiceFixture.ReturnLog() == "5| 5|");
            await service.StopAsync(CancellationToken.None);

            // No template: rendering fails (5) with no report; element statuses are left InProcess.
            Assert.Equal("5| 5|", ServiceFixture.ReturnLog());
            Assert.Equal("a1:12 b1:12", ServiceFixture.Statuses());
        }
    }
}
