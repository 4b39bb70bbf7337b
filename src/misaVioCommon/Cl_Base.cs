using System.Data.SqlClient;

namespace misaVioCommon
{
    /// <summary>
    /// State shared by the service and the library: the ERP database, the replicated system and
    /// the shop's endpoint.
    /// </summary>
    public static class Cl_Base
    {
        public static string vrsConnectionString;
        public static SqlConnection vrsSqlConnection;
        public static string systemReplikowany;
        public static string endpointAddress;
        public static string endpointGuid;

        /// <summary>
        /// Runs one command on the connection, with its parameters given as name, value pairs,
        /// and returns the first column of the first row.
        /// </summary>
        internal static object Wykonaj(SqlConnection con, string sql, params object[] parametry)
        {
            using (SqlCommand cmd = new SqlCommand(sql, con))
            {
                for (int i = 0; i < parametry.Length; i += 2)
                {
                    cmd.Parameters.AddWithValue((string)parametry[i], parametry[i + 1]);
                }
                con.Open();
                try
                {
                    return cmd.ExecuteScalar();
                }
                finally
                {
                    con.Close();
                }
            }
        }
    }
}
