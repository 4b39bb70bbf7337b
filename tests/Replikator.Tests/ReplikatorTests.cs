/*
 * Drives the Replikator service through its start and its timer's cycles against a new database
 * for each test. It then checks what each cycle leaves in that database, in misaVioCommon's static
 * state and at the shop. Usluga reaches the timer through reflection and stops it after OnStart
 * and after each OnTimer call, so cycles run only when a test calls Cykl. The constructor resets
 * Cl_Base.endpointAddress because static fields outlive each test instance. Parametr, Ustaw and
 * Sql open a new connection to the test's database for every query through Cl_Base.Wykonaj.
 */
using System;
using System.Data.SqlClient;
using System.Reflection;
using misaVioCommon;
using misaVioCommon.Integration.Navireo;
using Xunit;

namespace Replikator.Tests
{
    /// <summary>The service as mono-service runs it, its start and its timer's cycle opened to the tests.</summary>
    class Usluga : global::Replikator.Replikator
    {
        public System.Timers.Timer Timer
        {
            // Reads the base class's private timer1 field; if no field has that name, GetField
            // returns null and GetValue throws a NullReferenceException.
            get { return (System.Timers.Timer)typeof(global::Replikator.Replikator).GetField("timer1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this); }
        }

        public void Start()
        {
            OnStart(null);
            // Stopped so that the timer never fires a cycle between or during the test's own Cykl
            // calls.
            Timer.Stop();
        }

        public void Cykl()
        {
            OnTimer(null, EventArgs.Empty);
            Timer.Stop();
        }
    }

    /// <summary>
    /// Each test starts the service against a new seeded database, without a licence file, as
    /// the README's start command does.
    /// </summary>
    public class ReplikatorTests : IClassFixture<StandIns>
    {
        private readonly StandIns stand;
        private readonly string baza;
        private readonly Usluga usluga;

        public ReplikatorTests(StandIns stand)
        {
            this.stand = stand;
            baza = stand.NewDatabase();
            // Set before Start so that the service's start already sees this test's database.
            global::Replikator.Properties.Settings.Default["Test1ConnectionString"] = baza;
            Cl_Base.endpointAddress = null;
            usluga = new Usluga();
            usluga.Start();
        }

        [Fact]
        public void StartRecordsSystemTypeAndWithoutLicenceLeavesShopUnset()
        {
            Assert.Equal("Navireo", Cl_Base.systemReplikowany);
            Assert.Null(Cl_Base.endpointAddress);
            Assert.Equal(1, new elmeTia.Cl_Licencja3(baza, "misaVio").Weryfikacja());
            // A database without dbo.adr__Ewid makes OBJECT_ID yield NULL, so Wykonaj returns
            // DBNull and GetSystemType throws.
            Assert.Throws<Cl_SphereUnknownException>(() => Cl_Utilities.GetSystemType(stand.NewDatabase(empty: true)));
        }

        [Fact]
        public void FirstCycleSetsUpNewDatabaseAndNextLoadsItsParameters()
        {
            usluga.Cykl();
            // The first cycle ran InitDatabase: WersjaBazy holds the version of the assembly
            // shared by Cl_Base and Cl_Controller, and the other parameters hold their Domyslne
            // values.
            Assert.Equal(typeof(Cl_Base).Assembly.GetName().Version.ToString(), Parametr("WersjaBazy"));
            Assert.Equal("5", Parametr("CzasUslugi"));
            Assert.Equal("", Parametr("Token"));
            Assert.Equal("0", Parametr("TrwaReplikacja"));
            // No orders arrive because endpointAddress is null, so Wyslij returns null before any
            // request is made.
            Assert.Equal(0L, Sql("SELECT COUNT(*) FROM dbo.mv_Zamowienie"));

            Ustaw("CzasUslugi", "7");
            Ustaw("Token", "abc");
            usluga.Cykl();
            Assert.Equal(7, Cl_Parameters.CzasUslugi);
            // A CzasUslugi of 7 minutes gives 7 * 60 * 1000 = 420000 ms on the timer.
            Assert.Equal(7 * 60 * 1000, usluga.Timer.Interval);
            // The parameter holds the bare value, while Cl_Controller.token carries it with the
            // token= prefix used in each query string.
            Assert.Equal("token=abc", Cl_Controller.token);
        }

        [Fact]
        public void CycleDuringFullReplicationChangesNothing()
        {
            usluga.Cykl();
            Ustaw("TrwaReplikacja", "1");
            Ustaw("WersjaBazy", "0.9");
            usluga.Cykl();
            // WersjaBazy is still 0.9, which shows that InitDatabase did not run while
            // TrwaReplikacja is 1.
            Assert.Equal("0.9", Parametr("WersjaBazy"));
        }

        [Fact]
        public void CycleTakesOrdersOnceSendsProductsAndNoticesVersionMismatch()
        {
            usluga.Cykl();
            Ustaw("Token", StandIns.Token);
            Cl_Base.endpointAddress = stand.Shop;
            Cl_Base.endpointGuid = "sklep-testowy";
            usluga.Cykl();
            Assert.Equal("", Cl_Controller.bledy.ToString());
            Assert.Equal(2L, Sql("SELECT COUNT(*) FROM dbo.mv_Zamowienie"));
            // zam_Dane holds the order element's OuterXml, so it begins with the element itself.
            Assert.StartsWith("<zamowienie numer=\"ZAM/2026/002\"><klient>Anna Nowak</klient>",
                (string)Sql("SELECT zam_Dane FROM dbo.mv_Zamowienie WHERE zam_Numer = @numer", "@numer", "ZAM/2026/002"));
            string produkty = stand.FromShop("/produkty");
            // cena is formatted with 0.00 and stan with 0.####, both in the invariant culture:
            // 12.3 becomes 12.30, a stock of 4 becomes 4 and 15.5 stays 15.5.
            Assert.Contains("<produkt symbol=\"KUB-01\" nazwa=\"Kubek ceramiczny\" cena=\"12.30\" stan=\"4\" />", produkty);
            Assert.Contains("<produkt symbol=\"SZK-03\" nazwa=\"Szklanka\" cena=\"7.00\" stan=\"15.5\" />", produkty);

            // The orders are stored once, and the cycle goes on to send the products as they are now.
            Sql("UPDATE dbo.tw_Stan SET st_Stan = 9 WHERE st_TowId = 1");
            usluga.Cykl();
            // Still two rows, because the insert is skipped for each zam_Numer that is already
            // stored.
            Assert.Equal(2L, Sql("SELECT COUNT(*) FROM dbo.mv_Zamowienie"));
            Assert.Contains("<produkt symbol=\"KUB-01\" nazwa=\"Kubek ceramiczny\" cena=\"12.30\" stan=\"9\" />", stand.FromShop("/produkty"));

            Ustaw("WersjaBazy", "0.9");
            usluga.Cykl();
            Assert.Equal("0\n", stand.FromShop("/powiadomienie"));
            Assert.Equal(StandIns.Token, Parametr("Token"));
        }

        [Fact]
        public void CycleWithoutShopAddressOrWithRefusedTokenReportsErrors()
        {
            usluga.Cykl();
            usluga.Cykl();
            // Wyslij appends this message whenever endpointAddress is empty.
            Assert.Contains("Nie określono adresu sklepu", Cl_Controller.bledy.ToString());

            Cl_Base.endpointAddress = stand.Shop;
            usluga.Cykl();
            // The Token parameter is still empty, so the shop refuses the request, and the
            // WebException message with HTTP status 403 goes into bledy.
            Assert.Contains("403", Cl_Controller.bledy.ToString());
        }

        private string Parametr(string nazwa)
        {
            return (string)Sql("SELECT par_Wartosc FROM dbo.mv_Parametry WHERE par_Nazwa = @nazwa", "@nazwa", nazwa);
        }

        private void Ustaw(string nazwa, string wartosc)
        {
            Sql("UPDATE dbo.mv_Parametry SET par_Wartosc = @wartosc WHERE par_Nazwa = @nazwa", "@nazwa", nazwa, "@wartosc", wartosc);
        }

        private object Sql(string sql, params object[] parametry)
        {
            // Each call opens and closes its own connection and returns only the first column of
            // the first row.
            return Cl_Base.Wykonaj(new SqlConnection(baza), sql, parametry);
        }
    }
}
