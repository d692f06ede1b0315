/*
 * Gives each test a cleared PostgreSQL database and its own temporary repository folder, and
 * builds the IConfiguration that the service and the validator read. The constructor truncates the
 * shared tables and drops every per-element fact and description table left behind by earlier
 * tests. The assembly attribute turns off parallel test runs, so no other test's tables are
 * cleared while it runs. Config points all path settings at the temporary folder and lets callers
 * override or add keys. Exec and Scalar open a fresh connection for each statement, so no
 * connection stays open between calls.
 */
using System.Globalization;
using Microsoft.Extensions.Configuration;
using Npgsql;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SDMXValidation.Tests
{
    /// <summary>
    /// The test database (sdmx_test, made by db/setup.sh; SDMX_TEST_CONNECTION overrides it) and
    /// a repository folder in a temporary directory, joined into the settings the program reads.
    /// </summary>
    public sealed class TestEnvironment : IDisposable
    {
        /// <summary>
        /// The SDMX_TEST_CONNECTION environment variable replaces the default local connection
        /// string.
        /// </summary>
        public static readonly string ConnectionString = Environment.GetEnvironmentVariable("SDMX_TEST_CONNECTION")
            ?? "Host=localhost;Port=5432;Database=sdmx_test;Username=sdmx;Password=sdmx";

        /// <summary>A culture that writes 1.234,5, unlike the stored data.</summary>
        public static readonly CultureInfo CommaDecimal = new("de-DE");

        /// <summary>
        /// Each instance creates a new temporary folder when the field is initialized, before the
        /// constructor body clears the database.
        /// </summary>
        public string Repository { get; } = Directory.CreateTempSubdirectory("sdmx-test-").FullName;
        public string XmlDataBase => Path.Combine(Repository, "XmlDataBase");

        public TestEnvironment()
        {
            // CASCADE also truncates any tables with foreign keys to these.
            Exec("TRUNCATE SDMX_INSTANCE_LOG, SDMX_RETURN_LOG, SDMX_RETURN_ELEMENT, SDMX_RETURN, NON_XBRL_RETURN_VERSION, BANK_DETAIL, " +
                 "EBR_CONTROL_TABLE, EBR_MASTER_TABLE, RBR_TBL_INFO, EBR_TBL_INFO CASCADE");
            // pg_tables holds unquoted names in lowercase, so LND_FACT_EBR_X is matched as
            // lnd_fact_ebr_x here.
            Exec("DO $$ DECLARE t text; BEGIN FOR t IN SELECT tablename FROM pg_tables WHERE schemaname = 'public' AND " +
                 "(tablename LIKE 'lnd_fact_ebr_%' OR tablename LIKE 'rbr_desc_%') LOOP EXECUTE 'DROP TABLE ' || t; END LOOP; END $$");
        }

        public IConfiguration Config(params (string Key, string Value)[] settings)
        {
            // RepositoryPath carries a trailing separator. The other paths are relative names,
            // which the tests expect to find under Repository. DBConnProviderID "1" is the key of
            // the one connection string.
            var values = new Dictionary<string, string?>
            {
                ["RepositoryPath"] = Repository + Path.DirectorySeparatorChar,
                ["XmlDataBasePath"] = "XmlDataBase",
                ["RenderPath"] = "Render",
                ["InstancePath"] = "Instance",
                ["NXInstancePath"] = "NonXBRLOutPut",
                ["DBConnProviderID"] = "1",
                ["ConnectionStrings:1"] = ConnectionString,
            };
            foreach (var (key, value) in settings)
            {
                // A later setting replaces an earlier one, so ("Interval", "200") passed after
                // ServiceFixture's "600000" wins.
                values[key] = value;
            }
            return new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        }

        /// <summary>Writes a file under the repository's XmlDataBase folder.</summary>
        public string Write(string relativePath, string content)
        {
            var path = Path.Combine(XmlDataBase, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, content);
            return path;
        }

        public static void Exec(string sql)
        {
            using var connection = new NpgsqlConnection(ConnectionString);
            connection.Open();
            using var command = new NpgsqlCommand(sql, connection);
            command.ExecuteNonQuery();
        }

        public static object? Scalar(string sql)
        {
            using var connection = new NpgsqlConnection(ConnectionString);
            connection.Open();
            using var command = new NpgsqlCommand(sql, connection);
            return command.ExecuteScalar();
        }

        public void Dispose()
        {
            // Only the folder is removed. The database is left as it is until the next constructor
            // truncates it.
            Directory.Delete(Repository, recursive: true);
        }
    }
}
