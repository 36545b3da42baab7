/*
 * These tests start the Windows service wrapper and check its installer without the service
 * control manager. The service type is loaded by name through reflection, and its protected
 * OnStart and OnStop are invoked directly. The assembly-wide attribute below turns off parallel
 * test runs, so the fixed port 8001 used here and the process-wide simulated modules are never
 * touched by two tests at once.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using Agilent.PXIeRf.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Agilent.MimeVia.ReferenceControl.Tests
{
    public class ServiceTests
    {
        private static ServiceBase CreateWindowsService()
        {
            // If the name is not found, GetType returns null and the CreateInstance call below
            // throws. Activator needs a public parameterless constructor.
            Type serviceType = typeof(ReferenceControl).Assembly.GetType("Agilent.MimeVia.ReferenceControl.ReferenceControlWindowsService");
            return (ServiceBase)Activator.CreateInstance(serviceType);
        }

        private static void Invoke(ServiceBase service, string method, params object[] args)
        {
            // OnStart and OnStop are protected on ServiceBase, so NonPublic is needed. Exceptions
            // they throw arrive wrapped in a TargetInvocationException.
            service.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
        }

        [Fact]
        public void StartServesContractAndStopReleasesModule()
        {
            const string address = "PXI0::StartStop::INSTR";
            ServiceBase service = CreateWindowsService();
            Invoke(service, "OnStart", new object[] { new string[0] });
            try
            {
                // The WSDL served over HTTP on port 8001 must list the named-pipe endpoint.
                string wsdl = new WebClient().DownloadString("http://localhost:8001/ServicesReferenceControl/Service?wsdl");
                Assert.Contains("NetNamedPipeBinding_IReferenceControl", wsdl);

                // GetField with default flags finds only public fields. The host's singleton is
                // the service object, and it is called in-process here.
                var host = (ServiceHost)service.GetType().GetField("m_ServiceHost").GetValue(service);
                Assert.True(((ReferenceControl)host.SingletonInstance).OpenSession(address));
                Assert.Equal(LedColors.ColorYellow, SimulatedModule.At(address).Led);
            }
            finally
            {
                // Stopping in finally closes the host even when an assertion fails, so port 8001
                // is released for later runs.
                Invoke(service, "OnStop");
            }

            // Stopping the service must switch the LED off and dispose the module's session.
            Assert.Equal(LedColors.ColorOff, SimulatedModule.At(address).Led);
            Assert.True(SimulatedModule.At(address).SessionDisposed);
        }

        [Fact]
        public void InstallerInstallsServiceUnderItsOwnNameAsLocalSystemStartedAutomatically()
        {
            var installer = new ProjectInstaller();
            var process = Assert.Single(installer.Installers.OfType<ServiceProcessInstaller>());
            var serviceInstaller = Assert.Single(installer.Installers.OfType<ServiceInstaller>());

            Assert.Equal(ServiceAccount.LocalSystem, process.Account);
            // The installer must register the same name that the service reports at run time.
            Assert.Equal(CreateWindowsService().ServiceName, serviceInstaller.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, serviceInstaller.StartType);
        }
    }
}
