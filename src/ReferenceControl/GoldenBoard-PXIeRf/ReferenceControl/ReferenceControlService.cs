/*
 * Windows service entry point that hosts the single ReferenceControl instance in WCF. OnStart
 * exposes that instance on a named-pipe endpoint and publishes metadata over HTTP. OnStop first
 * lets the instance release the hardware, then closes the host.
 */
using System;
using System.ServiceProcess;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace Agilent.MimeVia.ReferenceControl
{
    class ReferenceControlWindowsService : ServiceBase
    {
        public ServiceHost m_ServiceHost = null;

        public static void Main()
        {
            ServiceBase.Run(new ReferenceControlWindowsService());
        }

        public ReferenceControlWindowsService()
        {
            ServiceName = "Contoso Frequency Reference Service";
        }

        protected override void OnStart(string[] args)
        {
            // A host left over from an earlier start is closed before a new instance replaces it.
            if (m_ServiceHost != null)
            {
                m_ServiceHost.Close();
            }

            Uri httpBaseAddress = new Uri("http://localhost:8001/ServicesReferenceControl/Service");
            // Passing an object makes it the singleton that the Single instance mode requires; the
            // HTTP base address only carries metadata.
            m_ServiceHost = new ServiceHost(new ReferenceControl(), httpBaseAddress);
            string address = "net.pipe://localhost/ServicesReferenceControl/Service";

            // ConfigureService
            try
            {
                // Windows 7 has alternate solution changing the WAS service in the registry:
                // Note: this is trying to fix incredible slow session establish.
                //      HKLM\System\CurrentControlSet\Services\WAS into REG_MULTI_SZ format and add the following lines: 
                //    [HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\WAS\Parameters] “ConfigurationString”=”UsedFipsAlgorithmPolicy=0” 
                //    [HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\WAS\Performance] “ConfigurationString”=”UsedFipsAlgorithmPolicy=0” 
                //      went from  42226ms-25332ms to .567ms 
                NetNamedPipeBinding pipeBinding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
                // Idle sessions never time out, so subscribers that make no calls keep receiving
                // callbacks.
                pipeBinding.ReceiveTimeout = TimeSpan.MaxValue;
                m_ServiceHost.AddServiceEndpoint(
                   typeof(IReferenceControl), pipeBinding, address);

                // Enable metadata publishing.
                ServiceMetadataBehavior smb = new ServiceMetadataBehavior();
                smb.HttpGetEnabled = true;
                smb.HttpGetUrl = new Uri("http://localhost:8001/ServicesReferenceControl/Service");
                m_ServiceHost.Description.Behaviors.Add(smb);
                m_ServiceHost.Open();
            }
            catch (CommunicationException)
            {
                // A failed open aborts the host and rethrows, so the service fails to start; other
                // exception types propagate without the abort.
                m_ServiceHost.Abort();
                m_ServiceHost = null;
                throw;
            }
        }

        protected override void OnStop()
        {
            if (m_ServiceHost != null)
            {
                // The hardware is released before the host closes.
                ReferenceControl Instance = m_ServiceHost.SingletonInstance as ReferenceControl;
                if (Instance != null)
                {
                    Instance.Stop();
                }

                m_ServiceHost.Close();
                m_ServiceHost = null;
            }
        }
    }
}
