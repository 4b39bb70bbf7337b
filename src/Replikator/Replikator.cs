/*
 * Runs as a Windows service that periodically synchronizes the shared database with a remote
 * endpoint through the common integration controller. OnStart refuses to run while a process with
 * a particular name is running. Otherwise it sets the shared connection objects, determines the
 * system type and reads the licence to put the endpoint address and identifier into shared static
 * fields. The timer then drives OnTimer cycles: the first cycle loads parameters and replaces the
 * 60-second start interval with the configured number of minutes, and each cycle receives and then
 * sends data unless a full replication is running or the database version does not match. OnStop
 * sets a volatile flag that keeps a cycle still in progress from restarting the timer.
 */
using System;
using System.ServiceProcess;

namespace Replikator
{
    class Replikator : ServiceBase
    {
        private System.Timers.Timer timer1;
        /// <summary>
        /// True until a cycle that finds no replication in progress has loaded the parameters; set
        /// again after a database reinitialization so they are reloaded.
        /// </summary>
        private bool pierwszyRaz;
        private bool wysylka;
        private Int32 licznik;
        /// <summary>
        /// Counts cycles skipped because a full replication is running; it goes back to 0 after
        /// each warning.
        /// </summary>
        private Int32 licznikReplikacja;
        /// <summary>
        /// Volatile because OnStop writes it on the service control thread while OnTimer reads it
        /// on a timer thread.
        /// </summary>
        private volatile bool zatrzymana;
        private System.ComponentModel.IContainer components;

        public Replikator()
        {
            InitializeComponent();
            // Copies the configured connection string into the common library's settings so that
            // library works against the same database as this service.
            misaVioCommon.Properties.Settings.Default["CommonConnectionString"] = global::Replikator.Properties.Settings.Default.Test1ConnectionString;
            // The first cycle runs 60 000 ms (one minute) after start; that cycle then replaces
            // the interval with the configured value.
            this.timer1 = new System.Timers.Timer(60000);
            this.timer1.Elapsed += new System.Timers.ElapsedEventHandler(this.OnTimer);
        }

        [STAThread]
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new Replikator() });
        }

        protected override void OnStart(string[] args)
        {
            // While the named process is running, only an information entry is logged and Stop()
            // is requested from within OnStart, so no timer or connection is set up.
            if (System.Diagnostics.Process.GetProcessesByName("misaVio - Service Application").Length > 0)
            {
                System.Diagnostics.EventLog.WriteEntry("misaVio - Replicator", "Usługa nie zostanie uruchomiona ponieważ jest uruchomiony program serwisowy.", System.Diagnostics.EventLogEntryType.Information);
                Stop();
            }
            else
            {
                this.zatrzymana = false;
                // The timer starts before the connection and endpoint are set up below, but its
                // first tick is not due until the interval has passed.
                timer1.Start();
                this.pierwszyRaz = true;
                this.wysylka = false;
                this.licznik = 0;
                this.licznikReplikacja = 0;
                System.Diagnostics.EventLog.WriteEntry("misaVio - Replicator", "Usługa została uruchomiona.", System.Diagnostics.EventLogEntryType.Information);

                // These static fields on Cl_Base are shared state that the integration controller
                // uses during each cycle.
                misaVioCommon.Cl_Base.vrsConnectionString = global::Replikator.Properties.Settings.Default.Test1ConnectionString;
                misaVioCommon.Cl_Base.vrsSqlConnection = new System.Data.SqlClient.SqlConnection(misaVioCommon.Cl_Base.vrsConnectionString);
                System.Diagnostics.EventLog.WriteEntry("misaVio - Replicator", "Usługa podłączyła się do bazy danych.", System.Diagnostics.EventLogEntryType.Information);

                // Runs after the connection fields are set; the value logged next is read from
                // Cl_Base.systemReplikowany.
                misaVioCommon.Integration.Navireo.Cl_Controller.PobierzTypSystemu();
                System.Diagnostics.EventLog.WriteEntry("misaVio - Replicator", "Usługa określiła typ systemu replikowanego jako " + misaVioCommon.Cl_Base.systemReplikowany, System.Diagnostics.EventLogEntryType.Information);

                elmeTia.Cl_Licencja3 vrLicencja3 = new elmeTia.Cl_Licencja3(misaVioCommon.Cl_Base.vrsConnectionString, "misaVio");
                // Weryfikacja returns 0 on success; on failure only an error is logged, the
                // endpoint fields keep whatever values they held, and the service keeps running.
                if (vrLicencja3.Weryfikacja() == 0)
                {
                    // LiniaModulow is the licence's third line; when it has a comma after its
                    // first character only the first comma-separated entry is used, and in both
                    // branches the value taken is the text between the first and second colon.
                    if (vrLicencja3.LiniaModulow.IndexOf(",") > 0)
                    {
                        if (vrLicencja3.LiniaModulow.Split(',')[0].Split(':')[1].Substring(0, 5).CompareTo("[dev]") == 0)
                        {
                            misaVioCommon.Cl_Base.endpointAddress = "http://" + vrLicencja3.LiniaModulow.Split(',')[0].Split(':')[1].Replace("[dev]", "");
                        }
                        else
                        {
                            misaVioCommon.Cl_Base.endpointAddress = "https://" + vrLicencja3.LiniaModulow.Split(',')[0].Split(':')[1] + ".instance.example";
                        }
                        // The identifier is the raw value, so in the dev case it still contains
                        // the [dev] marker.
                        misaVioCommon.Cl_Base.endpointGuid = vrLicencja3.LiniaModulow.Split(',')[0].Split(':')[1];
                    }
                    else
                    {
                        if (vrLicencja3.LiniaModulow.Split(':')[1].Substring(0, 5).CompareTo("[dev]") == 0)
                        {
                            misaVioCommon.Cl_Base.endpointAddress = "http://" + vrLicencja3.LiniaModulow.Split(':')[1].Replace("[dev]", "");
                        }
                        else
                        {
                            misaVioCommon.Cl_Base.endpointAddress = "https://" + vrLicencja3.LiniaModulow.Split(':')[1] + ".instance.example";
                        }
                        misaVioCommon.Cl_Base.endpointGuid = vrLicencja3.LiniaModulow.Split(':')[1];
                    }
                    System.Diagnostics.EventLog.WriteEntry("misaVio - Replicator", "Usługa określiła endpoint replikacji na " + misaVioCommon.Cl_Base.endpointAddress, System.Diagnostics.EventLogEntryType.Information);
                }
                else
                {
                    System.Diagnostics.EventLog.WriteEntry("misaVio - Replicator", "Nie wczytano pliku z licencją", System.Diagnostics.EventLogEntryType.Error);
                }
            }
        }

        /// <summary>
        /// Elapsed handler of a System.Timers.Timer, so it runs on a thread-pool thread; each call
        /// is one synchronization cycle.
        /// </summary>
        protected void OnTimer(object sender, System.EventArgs e)
        {
            try
            {
                // The timer is stopped for the whole cycle and restarted in finally unless the
                // service is stopping, so cycles never overlap however long one takes.
                timer1.Stop();
                System.Diagnostics.EventLog.WriteEntry("misaVio - Replicator", "Rozpoczęto cykl automatycznej synchronizacji.");

                // While a full replication is running the cycle only counts; e.g. when the counter
                // goes from 10 to 11 the warning is logged and the counter returns to 0, so the
                // warning appears once every 11 such cycles.
                if (misaVioCommon.Integration.Navireo.Cl_Controller.kontrolaCzyTrwaReplikacja())
                {
                    this.licznikReplikacja++;
                    if (licznikReplikacja > 10)
                    {
                        System.Diagnostics.EventLog.WriteEntry("misaVio - Replicator", "Aktualizacja danych jest wstrzymana do momentu zakończenia pełnej replikacji.", System.Diagnostics.EventLogEntryType.Warning);
                        licznikReplikacja = 0;
                    }
                }
                else
                {
                    // Parameters are loaded here rather than in OnStart; CzasUslugi is in minutes,
                    // e.g. 5 gives 5 * 60 * 1000 = 300 000 ms.
                    if (this.pierwszyRaz)
                    {
                        misaVioCommon.Cl_Parameters.PobierzParametry();
                        timer1.Interval = misaVioCommon.Cl_Parameters.CzasUslugi * 60 * 1000;
                        misaVioCommon.Integration.Navireo.Cl_Controller.token = "token=" + misaVioCommon.Cl_Parameters.Token;
                        this.pierwszyRaz = false;

                        //Pobranie typu systemu replikowanego i tworzenie obiektów do replikacji.
                        misaVioCommon.Integration.Navireo.Cl_Utilities.GetSystemType(misaVioCommon.Cl_Base.vrsConnectionString);
                    }

                    if (misaVioCommon.Integration.Navireo.Cl_Controller.kontrolaWersjiBazy())
                    {
                        // Keeps the timer interval equal to the configured minutes if CzasUslugi
                        // differs from the value last applied.
                        if (timer1.Interval != misaVioCommon.Cl_Parameters.CzasUslugi * 60 * 1000)
                        {
                            timer1.Interval = misaVioCommon.Cl_Parameters.CzasUslugi * 60 * 1000;
                        }

                        // Receiving runs before sending, and the errors collected in
                        // Cl_Controller.bledy are logged after each of the two steps.
                        misaVioCommon.Integration.Navireo.Cl_Controller.OdbierzDaneXML(false, false);
                        if (misaVioCommon.Integration.Navireo.Cl_Controller.bledy.Length > 0)
                        {
                            System.Diagnostics.EventLog.WriteEntry("misaVio - Replicator", misaVioCommon.Integration.Navireo.Cl_Controller.bledy.ToString(), System.Diagnostics.EventLogEntryType.Error);
                        }

                        // WyslijDane runs on its own single-threaded-apartment thread, and Join
                        // blocks this cycle until it finishes, so sending completes before the
                        // timer is restarted.
                        System.Threading.Thread t = new System.Threading.Thread(misaVioCommon.Integration.Navireo.Cl_Controller.WyslijDane);
                        t.SetApartmentState(System.Threading.ApartmentState.STA);
                        t.Start();
                        t.Join();
                        if (misaVioCommon.Integration.Navireo.Cl_Controller.bledy.Length > 0)
                        {
                            System.Diagnostics.EventLog.WriteEntry("misaVio - Replicator", misaVioCommon.Integration.Navireo.Cl_Controller.bledy.ToString(), System.Diagnostics.EventLogEntryType.Error);
                        }
                    }
                    else
                    {
                        // On a version mismatch the database is reinitialized and pierwszyRaz is
                        // set, so the next cycle reloads the parameters and the system type before
                        // synchronizing again.
                        misaVioCommon.Integration.Navireo.Cl_Controller.PowiadomienieNiezgodnoscWersji(0);
                        System.Diagnostics.EventLog.WriteEntry("misaVio - Replicator", "Niezgodność wersji bazy i programu. Baza zostanie ponownie ustawiona.", System.Diagnostics.EventLogEntryType.Warning);
                        misaVioCommon.Integration.Navireo.Cl_Controller.InitDatabase(misaVioCommon.Cl_Base.vrsSqlConnection.ConnectionString, false);
                        this.pierwszyRaz = true;
                    }
                }
            }
            catch (misaVioCommon.Integration.Navireo.Cl_SphereUnknownException)
            {
                //Usługa przerywa działanie :)
                System.Diagnostics.EventLog.WriteEntry("Replikator", "Cl_SphereUnknownException - stop usługi");

                // This exception stops the whole service through the service control manager,
                // addressed by the same name that InitializeComponent assigns to ServiceName.
                using (System.ServiceProcess.ServiceController service = new System.ServiceProcess.ServiceController("misaVio - Replicator"))
                {
                    service.Stop();
                }
            }
            catch (Exception ex)
            {
                // Any other failure is logged with its full text and ends the cycle; the finally
                // block restarts the timer, so the next cycle tries again.
                this.wysylka = false;
                this.licznik = 0;
                System.Diagnostics.EventLog.WriteEntry("misaVio - Replicator", ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
            }
            finally 
            {
                System.Diagnostics.EventLog.WriteEntry("misaVio - Replicator", "Zakończono cykl automatycznej synchronizacji.");
                // Reached on every path because it sits in finally; after a stop request the
                // timer stays stopped.
                if (!this.zatrzymana)
                {
                    timer1.Start();
                }
            }
        }

        protected override void OnStop()
        {
            // Set before the timer is stopped so a cycle that is still running sees it in its
            // finally block and leaves the timer stopped.
            this.zatrzymana = true;
            timer1.Stop();
            this.wysylka = false;
            this.licznik = 0;
            System.Diagnostics.EventLog.WriteEntry("misaVio - Replicator", "Usługa została zatrzymana.", System.Diagnostics.EventLogEntryType.Information);
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // misaVio - Replicator
            // 
            this.ServiceName = "misaVio - Replicator";

        }

        #endregion
    }
}
