using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Npgsql;

namespace CommonClass
{
    /// <summary>
    /// Runs the SQL that callers build on the database of a provider id. Each provider id names a
    /// connection string under ConnectionStrings; an id without one uses DBConnProviderID's.
    /// Column names come back upper-cased, as the callers read them.
    /// </summary>
    public class ClsSqlQuerys
    {
        private static readonly Regex AnonymousBlock = new(@"^\s*BEGIN\b.*\bEND\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private readonly IConfiguration _config;

        public ClsSqlQuerys(IConfiguration configuration)
        {
            _config = configuration;
        }

        private NpgsqlConnection OpenConnection(int providerId)
        {
            string? connectionString = _config.GetConnectionString(providerId.ToString())
                ?? _config.GetConnectionString(_config["DBConnProviderID"] ?? string.Empty);
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new InvalidOperationException($"No connection string for provider id {providerId} nor for DBConnProviderID.");
            }
            var connection = new NpgsqlConnection(connectionString);
            connection.Open();
            return connection;
        }

        public DataSet FunPubStaReturnDataSet(int providerId, string sql)
        {
            var dataSet = new DataSet();
            dataSet.Tables.Add(SelectWithParameters(providerId, sql));
            return dataSet;
        }

        /// <summary>
        /// One table per query, in the order given, over one connection.
        /// </summary>
        public List<DataTable> FunPubStaReturnDataSetBulk(int providerId, List<string> sqls)
        {
            using var connection = OpenConnection(providerId);
            return sqls.Select(sql => Query(connection, sql)).ToList();
        }

        /// <summary>
        /// Runs a statement and returns the first column of the first row. An Oracle anonymous
        /// block (BEGIN …; END;) runs as a PostgreSQL DO block. Failures throw.
        /// </summary>
        public object? FunPubStaReturnExecuteScalar(int providerId, string sql)
        {
            return ExecuteWithParameters(providerId, ToPostgres(sql));
        }

        /// <summary>
        /// Runs a parameterised query on the database of the provider id.
        /// </summary>
        public DataTable SelectWithParameters(int providerId, string sql, params (string Name, object? Value)[] parameters)
        {
            using var connection = OpenConnection(providerId);
            return Query(connection, sql, parameters);
        }

        /// <summary>
        /// Runs a parameterised statement on the database of the provider id; returns the first
        /// column of the first row.
        /// </summary>
        public object? ExecuteWithParameters(int providerId, string sql, params (string Name, object? Value)[] parameters)
        {
            using var connection = OpenConnection(providerId);
            using var command = Command(connection, sql, parameters);
            return command.ExecuteScalar();
        }

        private static NpgsqlCommand Command(NpgsqlConnection connection, string sql, (string Name, object? Value)[] parameters)
        {
            var command = new NpgsqlCommand(sql, connection);
            foreach (var (name, value) in parameters)
            {
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            }
            return command;
        }

        private static DataTable Query(NpgsqlConnection connection, string sql, params (string Name, object? Value)[] parameters)
        {
            using var command = Command(connection, sql, parameters);
            using var reader = command.ExecuteReader();
            var table = new DataTable();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // Oracle hands a DATE back as DateTime; Npgsql reads a PostgreSQL date as DateOnly.
                var type = reader.GetFieldType(i);
                table.Columns.Add(reader.GetName(i).ToUpperInvariant(), type == typeof(DateOnly) ? typeof(DateTime) : type);
            }
            var values = new object[reader.FieldCount];
            while (reader.Read())
            {
                reader.GetValues(values);
                table.Rows.Add(values.Select(v => v is DateOnly date ? date.ToDateTime(TimeOnly.MinValue) : v).ToArray());
            }
            return table;
        }

        private static string ToPostgres(string sql)
        {
            return AnonymousBlock.IsMatch(sql) ? "DO $$ " + sql.Trim() + " $$" : sql;
        }
    }
}
