using System.Data.SqlClient;

namespace Midalin.MW.OM.DataAccess
{
    public static class OMCommonDataProvider
    {
        /// <summary>
        /// Returns the thumbprint stored for the feature and certificate name, or null when there is none.
        /// </summary>
        public static string GetOMCertThumbprint(string feature, string certName)
        {
            string sqlQuery = "SELECT [Thumbprint] FROM [Cert] WHERE [Feature] = @feature and [CertName] = @certName";
            SqlParameter[] parameters = new[] { new SqlParameter("@feature", feature), new SqlParameter("@certName", certName) };
            return SqlHelperGeneric.ExecuteScalar(new ParameterizedQuery(sqlQuery, parameters)) as string;
        }
    }
}
