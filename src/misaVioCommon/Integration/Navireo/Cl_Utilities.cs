using System;
using System.Data.SqlClient;

namespace misaVioCommon.Integration.Navireo
{
    public static class Cl_Utilities
    {
        /// <summary>
        /// Records the replicated system of the database in Cl_Base.systemReplikowany: Navireo
        /// where dbo.adr__Ewid exists. Any other database throws Cl_SphereUnknownException.
        /// </summary>
        public static void GetSystemType(string connectionString)
        {
            Cl_Base.systemReplikowany = null;
            if (Cl_Base.Wykonaj(new SqlConnection(connectionString), "SELECT OBJECT_ID(N'dbo.adr__Ewid')") is DBNull)
            {
                throw new Cl_SphereUnknownException();
            }
            Cl_Base.systemReplikowany = "Navireo";
        }
    }
}
