using System;
using System.Collections.Generic;
using LANRITOR.Common;

namespace OMConfigureCertificateTool
{
    using System.Data.Common;
    using System.Data.SqlClient;
    using Midalin.MW.OM.DataAccess;

    /// <summary>
    /// Reads and writes the single certificate row keyed by Feature and CertName.
    /// </summary>
    public class CertificateDataProvider
    {
        public static string CertFeatureName = "Native AV";
        public static string CertName = "MIDALIN Managed Workplace Onsite Manager Service";

        public static string GetOMCertThumbprint()
        {
            return OMCommonDataProvider.GetOMCertThumbprint(CertFeatureName, CertName);
        }

        /// <summary>
        /// Returns null when no row matches or the row holds no binary.
        /// </summary>
        public static byte[] GetOMCertPfxBytes()
        {
            byte[] pfxBytes = null;

            // Post: for using .net native ones, whose connection string are with keywords in "[]"
            string sqlQuery = "SELECT [CertBinary] FROM [Cert] WHERE [Feature] = @feature and [CertName] = @certName";
            var parameters = new List<SqlParameter>();
            SqlParameter param = new SqlParameter("@feature", CertFeatureName);
            parameters.Add(param);
            param = new SqlParameter("@certName", CertName);
            parameters.Add(param);

            object result =
                SqlHelperGeneric.ExecuteScalar(new ParameterizedQuery(sqlQuery,
                    parameters.ToArray()));

            if (result != null && result != DBNull.Value)
            {
                pfxBytes = (byte[])result;
            }

            return pfxBytes;
        }

        /// <summary>
        /// Replaces any row already stored. Configure skips the save on a repair that reuses the
        /// stored certificate by checking ReConfigSSL.
        /// </summary>
        public static void SaveOMCert(string thumbprint, byte[] pfxBytes)
        {
            DeleteOMCertPfxFile();
            InsertOMCertPfxFile(thumbprint, pfxBytes);
        }

        /// <summary>
        /// OM Lite machines always have the IsOML value, while OM machines may not. A missing,
        /// empty or unparseable value, or any read error, is treated as full OM.
        /// </summary>
        public static bool IsOML()
        {
            bool isOML = false;

            try
            {
                // Determine if OM or OM Lite based on reg key "IsOML", not all machine has this key if it's OM, but all machines must have this key if it's OML,
                // and if not, will throw exception. 
                string isOMLFlag = Utils.ReadRegistryValue(Utils.RegistryRedirectionFor64bitMode("SOFTWARE\\Level Platforms\\Managed Workplace\\Onsite Manager\\Install"), "IsOML");
                if (string.IsNullOrEmpty(isOMLFlag))
                {
                    isOML = false;
                }
                else
                {
                    isOML = Convert.ToBoolean(isOMLFlag);
                }
            }
            catch
            {
                isOML = false;
            }

            return isOML;
        }

        private static void DeleteOMCertPfxFile()
        {
            //    Post.using .net native ones, whose connection string are with keywords in "[]"
            string sqlQuery = " DELETE from [Cert] WHERE [Feature] = @feature and [CertName] = @certName";

            var parameters = new List<SqlParameter>();
            SqlParameter param = new SqlParameter("@feature", CertFeatureName);
            parameters.Add(param);
            param = new SqlParameter("@certName", CertName);
            parameters.Add(param);

            SqlHelperGeneric.ExecuteNonQuery(new ParameterizedQuery(sqlQuery, parameters.ToArray()),
                -1);
        }

        private static void InsertOMCertPfxFile(string thumbprint, byte[] pfxBytes)
        {
            // DateModified is stored in UTC.
            string sqlQuery = @"
                INSERT INTO [Cert]
                    (Feature, CertName, Thumbprint, CertBinary, DateModified)
                VALUES
                    (@feature, @certName, @thumbprint, @certBinary, @dateModified)
            ";

            var parameters = new List<SqlParameter>();
            SqlParameter param = new SqlParameter("@feature", CertFeatureName);
            parameters.Add(param);
            param = new SqlParameter("@certName", CertName);
            parameters.Add(param);
            param = new SqlParameter("@thumbprint", thumbprint);
            parameters.Add(param);
            param = new SqlParameter("@certBinary", pfxBytes);
            parameters.Add(param);
            param = new SqlParameter("@dateModified", DateTime.UtcNow);
            parameters.Add(param);
            SqlHelperGeneric.ExecuteNonQuery(new ParameterizedQuery(sqlQuery, parameters.ToArray()),
                -1);
        }
    }
}
