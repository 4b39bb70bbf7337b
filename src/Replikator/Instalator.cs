namespace Replikator
{
    /// <summary>
    /// RunInstaller(true) lets installutil find this installer when it installs the assembly.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class Instalator : System.Configuration.Install.Installer
    {
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;
        private System.ServiceProcess.ServiceProcessInstaller processInstaller;

        private System.ComponentModel.IContainer components;

        public Instalator()
        {
            InitializeComponent();
            // Create an installer object to install the process for the Replikator service. 
            // Note that this object is only needed for the process as a whole (in other words, 
            // you will need only one for each process, regardles of how many services the process has).
            this.processInstaller = new System.ServiceProcess.ServiceProcessInstaller();

            // Create the service installer object. This object should be created once per service. 
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();

            // Running as LocalSystem means no account or password has to be supplied at install
            // time.
            this.processInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;

            // Setup Replikator service name and start type. The ServiceName and Description properties are used to captionize 
            // and give meaningful description about the service.
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Manual;
            // This name must match the ServiceName set in Replikator, the ServiceController name
            // used in OnTimer and the event log source the service writes to.
            this.serviceInstaller1.ServiceName = "misaVio - Replicator";
            this.serviceInstaller1.Description = "misaVio - usługa automatycznej synchronizacji danych ze sklepem internetowym";

            Installers.Add(this.serviceInstaller1);
            Installers.Add(this.processInstaller);
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if( disposing && ( components != null ) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
    }
}
