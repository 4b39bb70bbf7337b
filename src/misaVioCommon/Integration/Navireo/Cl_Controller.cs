using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Net;
using System.Text;
using System.Xml;

namespace misaVioCommon.Integration.Navireo
{
    /// <summary>
    /// One synchronisation cycle of the service: the database's parameters and set-up, orders from
    /// the shop and products to it.
    /// </summary>
    public static class Cl_Controller
    {
        /// <summary>The "token=..." part of each request's query string.</summary>
        public static string token;
        /// <summary>What went wrong in the last exchange with the shop.</summary>
        public static StringBuilder bledy = new StringBuilder();

        private static string Wersja
        {
            get { return typeof(Cl_Controller).Assembly.GetName().Version.ToString(); }
        }

        /// <summary>
        /// Records the replicated system for the start's log. A database of no known system is
        /// left to the cycle, whose GetSystemType stops the service.
        /// </summary>
        public static void PobierzTypSystemu()
        {
            try
            {
                Cl_Utilities.GetSystemType(Cl_Base.vrsConnectionString);
            }
            catch (Cl_SphereUnknownException)
            {
            }
        }

        public static bool kontrolaCzyTrwaReplikacja()
        {
            return Cl_Parameters.Pobierz("TrwaReplikacja") == "1";
        }

        public static bool kontrolaWersjiBazy()
        {
            return Cl_Parameters.Pobierz("WersjaBazy") == Wersja;
        }

        /// <summary>
        /// Creates misaVio's tables where missing, adds the missing parameters with their defaults
        /// and writes the program's version.
        /// </summary>
        public static void InitDatabase(string connectionString, bool pelna)
        {
            SqlConnection con = new SqlConnection(connectionString);
            Cl_Base.Wykonaj(con, "IF OBJECT_ID(N'dbo.mv_Parametry') IS NULL CREATE TABLE dbo.mv_Parametry (par_Nazwa nvarchar(50) PRIMARY KEY, par_Wartosc nvarchar(255))");
            Cl_Base.Wykonaj(con, "IF OBJECT_ID(N'dbo.mv_Zamowienie') IS NULL CREATE TABLE dbo.mv_Zamowienie (zam_Numer nvarchar(50) PRIMARY KEY, zam_Dane nvarchar(max))");
            foreach (KeyValuePair<string, string> parametr in Cl_Parameters.Domyslne)
            {
                Cl_Base.Wykonaj(con, "IF NOT EXISTS (SELECT * FROM dbo.mv_Parametry WHERE par_Nazwa = @nazwa) INSERT INTO dbo.mv_Parametry (par_Nazwa, par_Wartosc) VALUES (@nazwa, @wartosc)",
                    "@nazwa", parametr.Key, "@wartosc", parametr.Value);
            }
            Cl_Base.Wykonaj(con, "UPDATE dbo.mv_Parametry SET par_Wartosc = @wartosc WHERE par_Nazwa = N'WersjaBazy'", "@wartosc", Wersja);
        }

        /// <summary>Stores each order from the shop that the database does not hold yet.</summary>
        public static void OdbierzDaneXML(bool pelna, bool ponownie)
        {
            bledy.Clear();
            string odpowiedz = Wyslij("/zamowienia", null, "");
            if (odpowiedz == null) return;
            XmlDocument dokument = new XmlDocument();
            try
            {
                dokument.LoadXml(odpowiedz);
            }
            catch (XmlException ex)
            {
                bledy.AppendLine(ex.Message);
                return;
            }
            foreach (XmlElement zamowienie in dokument.SelectNodes("/zamowienia/zamowienie"))
            {
                Cl_Base.Wykonaj(Cl_Base.vrsSqlConnection, "IF NOT EXISTS (SELECT * FROM dbo.mv_Zamowienie WHERE zam_Numer = @numer) INSERT INTO dbo.mv_Zamowienie (zam_Numer, zam_Dane) VALUES (@numer, @dane)",
                    "@numer", zamowienie.GetAttribute("numer"), "@dane", zamowienie.OuterXml);
            }
        }

        /// <summary>Sends the products with their gross price 1 and stock to the shop.</summary>
        public static void WyslijDane()
        {
            bledy.Clear();
            StringBuilder dane = new StringBuilder();
            using (XmlWriter xml = XmlWriter.Create(dane, new XmlWriterSettings { OmitXmlDeclaration = true }))
            using (SqlCommand cmd = new SqlCommand("SELECT tw_Symbol, tw_Nazwa, tc_CenaBrutto1, st_Stan FROM dbo.tw__Towar JOIN dbo.tw_Cena ON tc_IdTowar = tw_Id JOIN dbo.tw_Stan ON st_TowId = tw_Id", Cl_Base.vrsSqlConnection))
            {
                xml.WriteStartElement("produkty");
                try
                {
                    Cl_Base.vrsSqlConnection.Open();
                    using (SqlDataReader produkty = cmd.ExecuteReader())
                    {
                        while (produkty.Read())
                        {
                            xml.WriteStartElement("produkt");
                            xml.WriteAttributeString("symbol", Convert.ToString(produkty[0]));
                            xml.WriteAttributeString("nazwa", Convert.ToString(produkty[1]));
                            xml.WriteAttributeString("cena", Convert.ToDecimal(produkty[2]).ToString("0.00", CultureInfo.InvariantCulture));
                            xml.WriteAttributeString("stan", Convert.ToDecimal(produkty[3]).ToString("0.####", CultureInfo.InvariantCulture));
                            xml.WriteEndElement();
                        }
                    }
                }
                catch (SqlException ex)
                {
                    // The service learns of this thread's failures only through bledy.
                    bledy.AppendLine(ex.Message);
                    return;
                }
                finally
                {
                    Cl_Base.vrsSqlConnection.Close();
                }
                xml.WriteEndElement();
            }
            Wyslij("/produkty", dane.ToString(), "");
        }

        /// <summary>Tells the shop that the database's version differs from the program's.</summary>
        public static void PowiadomienieNiezgodnoscWersji(int kod)
        {
            bledy.Clear();
            Wyslij("/powiadomienie", "", "&kod=" + kod);
        }

        /// <summary>
        /// GETs (dane null) or POSTs dane to the shop's path and returns its answer; on failure
        /// appends the error to bledy and returns null.
        /// </summary>
        private static string Wyslij(string sciezka, string dane, string zapytanie)
        {
            if (String.IsNullOrEmpty(Cl_Base.endpointAddress))
            {
                bledy.AppendLine("Nie określono adresu sklepu (endpointu replikacji).");
                return null;
            }
            try
            {
                using (WebClient klient = new WebClient())
                {
                    klient.Encoding = Encoding.UTF8;
                    string adres = Cl_Base.endpointAddress + sciezka + "?" + token + "&guid=" + Cl_Base.endpointGuid + zapytanie;
                    return dane == null ? klient.DownloadString(adres) : klient.UploadString(adres, dane);
                }
            }
            catch (WebException ex)
            {
                bledy.AppendLine(sciezka + ": " + ex.Message);
                return null;
            }
        }
    }
}
