using CommonClass;
using Microsoft.Extensions.Configuration;

namespace WebiDEAL.Models
{
    /// <summary>
    /// Version folders of non-XBRL returns (NON_XBRL_RETURN_VERSION).
    /// </summary>
    public class ClsNonXBRLReturn
    {
        private readonly IConfiguration _config;

        public ClsNonXBRLReturn(IConfiguration configuration)
        {
            _config = configuration;
        }

        /// <summary>
        /// The version in force on the date (the latest start on or before it); empty when none.
        /// </summary>
        public string SelectVersionFromReportingDate(int returnId, DateTime reportingDate)
        {
            var version = new ClsSqlQuerys(_config).ExecuteWithParameters(0,
                "SELECT VERSION FROM NON_XBRL_RETURN_VERSION WHERE RETURN_ID = @returnId AND START_DATE <= @date " +
                "AND (END_DATE IS NULL OR END_DATE >= @date) ORDER BY START_DATE DESC LIMIT 1",
                ("returnId", returnId), ("date", reportingDate.Date));
            return version as string ?? string.Empty;
        }
    }
}
