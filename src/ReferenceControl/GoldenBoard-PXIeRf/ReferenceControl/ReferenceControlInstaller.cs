/*
 * Installer found by the .NET install tooling through RunInstaller; it registers the service to
 * start automatically under the LocalSystem account.
 */
using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;

namespace Agilent.MimeVia.ReferenceControl
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller m_Process;
        private ServiceInstaller m_Service;

        public ProjectInstaller()
        {
            m_Process = new ServiceProcessInstaller();
            m_Process.Account = ServiceAccount.LocalSystem;
            m_Service = new ServiceInstaller();
            // Must match the ServiceName set in the service class constructor.
            m_Service.ServiceName = "Contoso Frequency Reference Service";
            m_Service.Description = "Controls Frequency Reference and broadcasts status events";
            m_Service.StartType = ServiceStartMode.Automatic;
            this.Installers.Add(m_Process);
            this.Installers.Add(m_Service);
        }
    }
}
