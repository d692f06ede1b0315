using System.Data;
using CommonClass;
using Microsoft.Extensions.Configuration;

namespace WebiDEAL.Models
{
    /// <summary>
    /// Updates rows of the SDMX instance log.
    /// </summary>
    public class ClsSDMXLog
    {
        private readonly IConfiguration _config;

        public ClsSDMXLog(IConfiguration configuration)
        {
            _config = configuration;
        }

        /// <summary>
        /// Loads the log row, applies the update and writes its status, report path, comment and
        /// end time back. Returns false when no row has that id.
        /// </summary>
        public bool UpdateLogEntryById(string id, Action<ClsInstanceLog> update)
        {
            var sql = new ClsSqlQuerys(_config);
            var row = sql.SelectWithParameters(0, $"SELECT {ClsInstanceLog.Columns} FROM SDMX_INSTANCE_LOG WHERE ID = @id", ("id", id))
                .Rows.Cast<DataRow>().FirstOrDefault();
            if (row == null)
            {
                return false;
            }

            var entry = ClsInstanceLog.FromRow(_config, row);
            update(entry);
            sql.ExecuteWithParameters(0,
                "UPDATE SDMX_INSTANCE_LOG SET STATUS = @status, SDMX_ERROR_FILE_PATH = @errorFile, COMMENTS = @comment, REPORT_END_DT = @endDt WHERE ID = @id",
                ("status", entry.Status), ("errorFile", entry.SDMXErrorFilePath), ("comment", entry.Comment), ("endDt", entry.ReportEndDT), ("id", id));
            return true;
        }
    }
}
