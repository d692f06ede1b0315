using System.Data;
using CommonClass;
using Microsoft.Extensions.Configuration;

namespace WebiDEAL.Models
{
    /// <summary>
    /// The reporting bank (BANK_DETAIL).
    /// </summary>
    public class ClsBankDetailModel
    {
        private readonly IConfiguration _config;

        public ClsBankDetailModel(IConfiguration configuration)
        {
            _config = configuration;
        }

        public string PropPubStrBankName { get; set; }

        /// <summary>
        /// The reporting bank's record, or null when none is set up.
        /// </summary>
        public ClsBankDetailModel FunPubSelectBankDetail()
        {
            var row = new ClsSqlQuerys(_config).SelectWithParameters(0, "SELECT BANK_NAME FROM BANK_DETAIL ORDER BY BANK_CODE LIMIT 1")
                .Rows.Cast<DataRow>().FirstOrDefault();
            return row == null ? null : new ClsBankDetailModel(_config) { PropPubStrBankName = row["BANK_NAME"].ToString() };
        }
    }
}
