using Microsoft.Extensions.Configuration;

namespace CommonClass
{
    /// <summary>
    /// Writes the EBR control table (EBR_CONTROL_TABLE, keyed by SR_NO and RETURN_ID). Failures throw.
    /// </summary>
    public class ClsDBFactory
    {
        private readonly ClsSqlQuerys _sql;

        public ClsDBFactory(IConfiguration configuration)
        {
            _sql = new ClsSqlQuerys(configuration);
        }

        public void UpdateStatusEBR(string status, int srNo, string returnId)
        {
            _sql.ExecuteWithParameters(0, "UPDATE EBR_CONTROL_TABLE SET STATUS = @status, DTU = now() WHERE SR_NO = @srNo AND RETURN_ID = @returnId",
                ("status", status), ("srNo", srNo), ("returnId", returnId));
        }

        /// <summary>
        /// Does the work of the Oracle procedure SP_UPDATE_STATUS_AND_FILENAME_EBR. An empty file
        /// argument (Oracle's NULL) leaves its column as it is.
        /// </summary>
        public void UpdateStatusAndFileNameEBR(string status, string fileName, int srNo, string returnId, string validationFile, string renderFile)
        {
            _sql.ExecuteWithParameters(0, "UPDATE EBR_CONTROL_TABLE SET STATUS = @status, FILE_NAME = COALESCE(NULLIF(@fileName, ''), FILE_NAME), " +
                    "VALIDATION_FILE = COALESCE(NULLIF(@validationFile, ''), VALIDATION_FILE), " +
                    "RENDER_FILE = COALESCE(NULLIF(@renderFile, ''), RENDER_FILE), DTU = now() WHERE SR_NO = @srNo AND RETURN_ID = @returnId",
                ("status", status), ("fileName", fileName), ("validationFile", validationFile), ("renderFile", renderFile),
                ("srNo", srNo), ("returnId", returnId));
        }
    }
}
