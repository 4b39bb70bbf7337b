using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace misaVioCommon
{
    /// <summary>
    /// misaVio's parameters, kept in dbo.mv_Parametry of the ERP database.
    /// </summary>
    public static class Cl_Parameters
    {
        /// <summary>The service's interval in minutes.</summary>
        public static int CzasUslugi = 5;
        public static string Token = "";

        /// <summary>Each parameter with the value it has before InitDatabase writes it.</summary>
        internal static readonly Dictionary<string, string> Domyslne = new Dictionary<string, string>
        {
            { "WersjaBazy", "" }, { "CzasUslugi", "5" }, { "Token", "" }, { "TrwaReplikacja", "0" }
        };

        public static void PobierzParametry()
        {
            CzasUslugi = Convert.ToInt32(Pobierz("CzasUslugi"));
            Token = Pobierz("Token");
        }

        /// <summary>
        /// A parameter's value, or its default where the row or the table is missing.
        /// </summary>
        internal static string Pobierz(string nazwa)
        {
            object wartosc = Cl_Base.Wykonaj(new SqlConnection(Properties.Settings.Default.CommonConnectionString),
                "IF OBJECT_ID(N'dbo.mv_Parametry') IS NOT NULL SELECT par_Wartosc FROM dbo.mv_Parametry WHERE par_Nazwa = @nazwa",
                "@nazwa", nazwa);
            return wartosc == null || wartosc is DBNull ? Domyslne[nazwa] : (string)wartosc;
        }
    }
}
