/*
 * Reads every return definition with its elements in one joined query and groups the rows into one
 * ReturnMetadata per return, holding its ElementMetadata list.
 */
using System.Data;
using CommonClass;
using Microsoft.Extensions.Configuration;

namespace WebiDEAL.Models
{
    /// <summary>
    /// Return definitions (SDMX_RETURN) with their elements (SDMX_RETURN_ELEMENT).
    /// </summary>
    public class ClsSdmxGenModel
    {
        private readonly IConfiguration _config;

        public ClsSdmxGenModel(IConfiguration configuration)
        {
            _config = configuration;
        }

        public class ReturnMetadata
        {
            public int Id { get; set; }
            public string ValidationVersion { get; set; }
            public List<ElementMetadata> Elements { get; set; } = new List<ElementMetadata>();
        }

        public class ElementMetadata
        {
            public int Id { get; set; }
            /// <summary>Suffix of the element's data table LND_FACT_EBR_&lt;Name&gt;.</summary>
            public string Name { get; set; }
        }

        public List<ReturnMetadata> GetReturns()
        {
            var rows = new ClsSqlQuerys(_config).SelectWithParameters(0,
                "SELECT r.RETURN_ID, r.VALIDATION_VERSION, e.ELEMENT_ID, e.ELEMENT_NAME FROM SDMX_RETURN r " +
                "LEFT JOIN SDMX_RETURN_ELEMENT e ON e.RETURN_ID = r.RETURN_ID ORDER BY r.RETURN_ID, e.ELEMENT_ID").Rows.Cast<DataRow>();

            // GroupBy keeps first-appearance order, so returns come out by RETURN_ID and elements
            // by ELEMENT_ID. For example, return 7 with elements 1 and 2 gives two rows and one
            // entry with two elements. A return with no elements still gets one joined row with
            // null element columns; that row is filtered out, leaving an empty Elements list.
            // VALIDATION_VERSION comes from the group's first row and is null when the column is
            // null.
            return rows.GroupBy(row => Convert.ToInt32(row["RETURN_ID"]))
                .Select(group => new ReturnMetadata
                {
                    Id = group.Key,
                    ValidationVersion = group.First()["VALIDATION_VERSION"] as string,
                    Elements = group.Where(row => row["ELEMENT_ID"] != DBNull.Value)
                        .Select(row => new ElementMetadata { Id = Convert.ToInt32(row["ELEMENT_ID"]), Name = row["ELEMENT_NAME"].ToString() })
                        .ToList()
                })
                .ToList();
        }
    }
}
