/*
 * Checks a licence file against the database and exposes the values read from it. Kontrola
 * decrypts licencja.txt from the assembly's folder, splits the text into CRLF-separated lines and
 * handles them in order: it checks the licence name and the tax number read from the database by
 * PobierzNIP, and then stores the module line and the company name, checks an expiry date and
 * reads the number of workstations. Weryfikacja turns Kontrola's result into 0 for a valid licence
 * and 1 otherwise, and the properties only hold read values after it has run. ZmienPlikLicencji
 * reruns verification and can restart a Windows Forms application on success.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;

using misaVioCommon.Security;

namespace elmeTia
{
    class Cl_Licencja3
    {
        private string vrgCiagPolaczenia;
        private string vrgNazwaLicencja;
        private string vrgPlikLicencji;
        private string vrgNip;
        private string vrgNazwaFirmy;
        private int vrgIloscStanowisk;
        private string vrgLiniaModulow;

        private bool vrgZmianaPliku;

        /// <summary>
        /// Only stores the connection string and the expected licence name; nothing is read until
        /// Weryfikacja is called.
        /// </summary>
        public Cl_Licencja3(string vrcCiagPolaczenia, string vrcNazwaLicencja)
        {
            this.vrgCiagPolaczenia = vrcCiagPolaczenia;
            this.vrgNazwaLicencja = vrcNazwaLicencja;
            this.vrgNazwaFirmy = "";
            this.vrgNip = "";
            this.vrgZmianaPliku = false;

            this.vrgPlikLicencji = "";
            this.vrgLiniaModulow = "";
            this.vrgIloscStanowisk = 0;
        }

        /// <summary>
        /// Collapses Kontrola's codes: 1 becomes 0 and every other code becomes 1, so callers
        /// cannot tell which check failed.
        /// </summary>
        public int Weryfikacja()
        {
            if (Kontrola() == 1)
            {
                    return 0;
            }
            else
            {
                return 1;
            }
        }
        /// <summary>
        /// Returns 1 when every line it reaches passes, otherwise the code of the first failing
        /// check: -2 empty content, -3 name, -4 tax number, -5 expired, -6 unreadable date, -8 bad
        /// workstation count.
        /// </summary>
        private int Kontrola()
        {
            //Spradzic lokalizacje pliku licencji
            if (System.IO.File.Exists(System.IO.Path.GetDirectoryName(typeof(Cl_Licencja3).Assembly.Location) + "\\licencja.txt"))
            { vrgPlikLicencji = System.IO.Path.GetDirectoryName(typeof(Cl_Licencja3).Assembly.Location) + "\\licencja.txt"; }
            else { System.Diagnostics.EventLog.WriteEntry("misaVio - Replicator", System.IO.Path.GetDirectoryName(typeof(Cl_Licencja3).Assembly.Location), System.Diagnostics.EventLogEntryType.Error); }

            string StringDoZdekodowania = Cl_DataEncryption.DecryptFile(vrgPlikLicencji);

            //Sprawdzenie pustości licencji, lepiej skupówka niz pusta licencja
            if (String.IsNullOrEmpty(StringDoZdekodowania))
            { return (-2); }

            // Each match is one line up to CRLF or the end of the text; the singleline option lets
            // '.' cross a lone LF, so only CRLF separates lines, e.g. for 'a\r\nb' the first two
            // matches are 'a' and 'b'.
            string linia = @"(?s:(?<linia>.*?)((\r\n)|$))";
            MatchCollection myMatchCollection = Regex.Matches(StringDoZdekodowania, linia);
            // i is the 1-based line number; lines after the seventh are ignored, and a file with
            // fewer lines passes the checks it never reaches.
            int i = 1;
            foreach (Match theMatch in myMatchCollection)
            {
                string myValue = theMatch.Groups["linia"].Value;
                switch (i)
                {
                    case 1:
                        // The first line must equal the name passed to the constructor or the
                        // fixed alternative value.
                        if (vrgNazwaLicencja != myValue && myValue != "1111111111") return -3;
                        break;
                    case 2:
                        // The database tax number is fetched only when the second line is reached,
                        // with dashes and spaces removed, so the licence line must hold it in that
                        // form.
                        vrgNip = PobierzNIP();
                        if (vrgNip != myValue) return -4;
                        break;
                    case 3:
                        vrgLiniaModulow = myValue;
                        break;
                    case 4:
                        vrgNazwaFirmy = myValue;
                        break;
                    case 5:
                        vrgNazwaFirmy = vrgNazwaFirmy + Environment.NewLine + myValue;
                        break;
                    case 6:
                        if (myValue != String.Empty)
                        {
                            try
                            {
                                // An empty sixth line means no expiry; a date equal to today still
                                // passes, because only earlier dates fail.
                                DateTime dtData = DateTime.ParseExact(myValue, "yyyy-MM-dd", null);
                                if (dtData < DateTime.Today) return -5;
                            }
                            catch { return -6; }
                        }
                        break;
                    case 7:
                        if (myValue != String.Empty)
                        {
                            try
                            {
                                // An empty seventh line leaves the workstation count at 0.
                                vrgIloscStanowisk = Convert.ToInt32(myValue);
                            }
                            catch { return -8; }
                        }
                        break;
                }
                i++;
            }

            return 1;
        }
        /// <summary>
        /// Returns 0 on success or 1 on failure; with restart true and success, Application.Restart
        /// is called before 0 is returned.
        /// </summary>
        public int ZmienPlikLicencji(bool restart)
        {
            vrgZmianaPliku = true;
            vrgPlikLicencji = PobierzPlikLicencji();
            int X = Weryfikacja();
            if (restart && X == 0)
            {
                System.Windows.Forms.Application.Restart();
                return 0;
            }
            else
            {
                return X;
            }
        }
        private string PobierzPlikLicencji()
        {
            OpenFileDialog o = new OpenFileDialog();
            o.Filter = "Pliki TXT (*.txt)|*.txt|Wszystkie pliki (*.*)|*.*";
            o.FilterIndex = 1;
            o.Title = "Wskaż plik licencji";
            o.InitialDirectory = Application.StartupPath;
            o.RestoreDirectory = true;
            o.Multiselect = false;

            return "";
        }
        /// <summary>
        /// Returns an empty string when the query fails or finds nothing, because exceptions are
        /// swallowed and a null or DBNull result converts to an empty string.
        /// </summary>
        private string PobierzNIP()
        {
            string vaNIP = "";
            SqlConnection con = new SqlConnection(vrgCiagPolaczenia);
            SqlCommand cmd = con.CreateCommand();
            cmd.CommandType = System.Data.CommandType.Text;
            try
            {
                // Reads the tax number from adr__Ewid with address type 8 when that user table
                // exists, otherwise from the Podmioty row marked as the own company.
                cmd.CommandText =
@"IF EXISTS(SELECT * FROM dbo.sysobjects WHERE id = OBJECT_ID(N'[dbo].[adr__Ewid]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1) BEGIN select adr_NIP from dbo.adr__Ewid where adr_TypAdresu = 8; END ELSE BEGIN select NIP FROM ModelDanychContainer.Podmioty WHERE __MdmDiscriminator__ = 'PodmiotMojaFirma'; END";
                con.Open();
                vaNIP = Convert.ToString(cmd.ExecuteScalar());
            }
            catch (Exception)
            {
            }
            finally
            {
                if (con.State == System.Data.ConnectionState.Open) con.Close();
            }
            if (!String.IsNullOrEmpty(vaNIP))
            {
                // E.g. '123-456-78 90' becomes '1234567890'.
                vaNIP = vaNIP.Replace("-", "").Replace(" ", "");
            }
            else
            {
                vaNIP = String.Empty;
            }
            return vaNIP;
        }
        public string NIP { get { return this.vrgNip; } }
        public string NazwaFirmy { get { return this.vrgNazwaFirmy; } }
        public int IloscStanowisk { get { return this.vrgIloscStanowisk; } }
        public string LiniaModulow { get { return this.vrgLiniaModulow; } }

    }
}
