using CommonClass;
using Microsoft.Extensions.Configuration;

namespace WebiDEAL.Models
{
    /// <summary>
    /// The return log (SDMX_RETURN_LOG): one row per return validation run.
    /// </summary>
    public class ClsReturnValidation
    {
        private readonly IConfiguration _config;

        public ClsReturnValidation(IConfiguration configuration)
        {
            _config = configuration;
        }

        /// <summary>
        /// Adds a return log row and returns its id.
        /// </summary>
        public string AddReturnLog(int returnId, int status, DateTime reportingDate, string userId, string isAudited)
        {
            return new ClsSqlQuerys(_config).ExecuteWithParameters(0,
                "INSERT INTO SDMX_RETURN_LOG (RETURN_ID, STATUS, REPORTING_DATE, USER_ID, IS_AUDITED) " +
                "VALUES (@returnId, @status, @reportingDate, @userId, @isAudited) RETURNING ID",
                ("returnId", returnId), ("status", status), ("reportingDate", reportingDate.Date), ("userId", userId), ("isAudited", isAudited))!.ToString()!;
        }

        /// <summary>
        /// Records the result: 2 passed, 3 failed validation, 4 rendered, 5 failed; the message is
        /// the report or workbook name.
        /// </summary>
        public void UpdateReturnResult(string id, int status, string message)
        {
            new ClsSqlQuerys(_config).ExecuteWithParameters(0,
                "UPDATE SDMX_RETURN_LOG SET STATUS = @status, MESSAGE = @message, DTU = now() WHERE ID = @id",
                ("status", status), ("message", message), ("id", id));
        }
    }
}
