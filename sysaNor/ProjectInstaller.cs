// ProjectInstaller.cs : Installer for LorraLorMobile Windows Service

using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

[RunInstaller(true)]
public class ProjectInstaller : Installer
{
    private System.ServiceProcess.ServiceInstaller serviceInstaller;
    private System.ServiceProcess.ServiceProcessInstaller processInstaller;

    public ProjectInstaller()
    {
        // Instantiate installers for process and services.
        processInstaller = new ServiceProcessInstaller();
        serviceInstaller = new ServiceInstaller();

        // The services run under the system account. Can be user later but this gives max privs for now
        processInstaller.Account = ServiceAccount.LocalSystem;

        // The services are started automatically
        serviceInstaller.StartType = ServiceStartMode.Automatic;

        // ServiceName must equal those on ServiceBase derived classes.
        serviceInstaller.ServiceName = "LorraLorMobile";

        // Add installers to collection. Order in which is started is
        // dependent on the order in which the components are added to the
        // installers collection. This changes for 5.04. db is now maintained 
        // by the main service not a separate DBSync service
        this.Installers.Add(serviceInstaller);
        this.Installers.Add(processInstaller);
    }
}
