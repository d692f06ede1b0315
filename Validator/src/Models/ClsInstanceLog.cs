/*
 * Maps rows of SDMX_INSTANCE_LOG to ClsInstanceLog objects and writes their status back.
 * SelectsdmxInstforValidation and other callers select the Columns list, FromRow turns each row
 * into an object, and UpdateValidationStatus changes a row's status by id. Both queries here run
 * on provider id 0, and the numeric status codes they use come from the enums at the top.
 */
using System.Data;
using CommonClass;
using Microsoft.Extensions.Configuration;

namespace WebiDEAL.Models
{
    /// <summary>
    /// Element-level status of the SDMX instance log.
    /// </summary>
    public enum Status
    {
        XF = 3
    }

    public static class Entities
    {
        /// <summary>
        /// InProcess takes the value after Generated, so it is 12; a member inserted between them
        /// would shift it.
        /// </summary>
        public enum EnumReturnStatus
        {
            Generated = 11,
            InProcess
        }
    }

    /// <summary>
    /// A row of the SDMX instance log (SDMX_INSTANCE_LOG): one element instance. A queued return
    /// uses the same shape, with the return log id as Id and its element rows in ElementIds.
    /// </summary>
    public class ClsInstanceLog
    {
        /// <summary>
        /// FromRow reads each column listed here by name, so dropping one makes FromRow throw; a
        /// column added here reaches the object only if FromRow also reads it.
        /// </summary>
        public const string Columns = "ID, FORM_ID, RETURN_ID, ELEMENT_NAME, REPORTING_DATE, STATUS, DTC, USER_ID, IS_AUDITED, SDMX_DOC_PATH, " +
            "RETURN_VALIDATION, VALIDATION_VERSION, VERSION_SELECTED, SOURCE_LOCATION, CT_SR_NO, SDMX_ERROR_FILE_PATH, COMMENTS, REPORT_END_DT";

        private readonly IConfiguration _config;

        public ClsInstanceLog(IConfiguration configuration)
        {
            _config = configuration;
        }

        public string Id { get; set; }
        public int FormId { get; set; }
        public int ReturnId { get; set; }
        public string ElementName { get; set; }
        public DateTime ReportingDate { get; set; }
        public int Status { get; set; }
        public DateTime DTC { get; set; }
        public string UserId { get; set; }
        public string IsAudited { get; set; }
        public string SDMXDocPath { get; set; }
        public string ReturnValidation { get; set; }
        public string ValidationVersion { get; set; }
        public string VersionSelected { get; set; }
        /// <summary>"ControlToTable" when the instance came from the EBR control table.</summary>
        public string SourceLocation { get; set; } = string.Empty;
        public int CT_SrNo { get; set; }
        /// <summary>
        /// FromRow does not fill this list, so it stays empty for rows read from the log.
        /// </summary>
        public List<string> ElementIds { get; set; } = new List<string>();
        public string SDMXErrorFilePath { get; set; }
        public string Comment { get; set; }
        public DateTime? ReportEndDT { get; set; }

        /// <summary>
        /// The element rows in status Generated (11), waiting for return validation.
        /// </summary>
        public List<ClsInstanceLog> SelectsdmxInstforValidation()
        {
            // Oldest first by creation time, with ID breaking ties, so rows created at the same
            // moment keep a fixed order between calls.
            var table = new ClsSqlQuerys(_config).SelectWithParameters(0,
                $"SELECT {Columns} FROM SDMX_INSTANCE_LOG WHERE STATUS = @status ORDER BY DTC, ID",
                ("status", (int)Entities.EnumReturnStatus.Generated));
            return table.Rows.Cast<DataRow>().Select(row => FromRow(_config, row)).ToList();
        }

        /// <summary>
        /// An id that matches no row updates nothing and raises no error.
        /// </summary>
        public void UpdateValidationStatus(string id, int status)
        {
            new ClsSqlQuerys(_config).ExecuteWithParameters(0,
                "UPDATE SDMX_INSTANCE_LOG SET STATUS = @status WHERE ID = @id", ("status", status), ("id", id));
        }

        public static ClsInstanceLog FromRow(IConfiguration configuration, DataRow row)
        {
            // Null columns read as null text. The Convert calls below for FORM_ID, RETURN_ID,
            // REPORTING_DATE, STATUS and DTC throw on a null value, so those columns must be
            // filled.
            string? Text(string column) => row[column] == DBNull.Value ? null : row[column].ToString();
            // A PostgreSQL date arrives as a DateTime at midnight, because ClsSqlQuerys converts
            // DateOnly. A null CT_SR_NO becomes 0, and a null REPORT_END_DT stays null.
            return new ClsInstanceLog(configuration)
            {
                Id = Text("ID"),
                FormId = Convert.ToInt32(row["FORM_ID"]),
                ReturnId = Convert.ToInt32(row["RETURN_ID"]),
                ElementName = Text("ELEMENT_NAME"),
                ReportingDate = Convert.ToDateTime(row["REPORTING_DATE"]),
                Status = Convert.ToInt32(row["STATUS"]),
                DTC = Convert.ToDateTime(row["DTC"]),
                UserId = Text("USER_ID"),
                IsAudited = Text("IS_AUDITED"),
                SDMXDocPath = Text("SDMX_DOC_PATH"),
                ReturnValidation = Text("RETURN_VALIDATION"),
                ValidationVersion = Text("VALIDATION_VERSION"),
                VersionSelected = Text("VERSION_SELECTED"),
                SourceLocation = Text("SOURCE_LOCATION") ?? string.Empty,
                CT_SrNo = row["CT_SR_NO"] == DBNull.Value ? 0 : Convert.ToInt32(row["CT_SR_NO"]),
                SDMXErrorFilePath = Text("SDMX_ERROR_FILE_PATH"),
                Comment = Text("COMMENTS"),
                ReportEndDT = row["REPORT_END_DT"] == DBNull.Value ? null : Convert.ToDateTime(row["REPORT_END_DT"])
            };
        }
    }
}
