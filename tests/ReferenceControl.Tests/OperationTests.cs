/*
 * These tests run the ReferenceControl WCF service end to end. Each test gets a new class instance
 * from xUnit, so each one hosts a fresh service on a free loopback TCP port, connects duplex
 * clients whose callbacks a StatusRecorder collects, and drives the simulated module that the
 * stubbed driver opens by address. SimulatedModule.At returns the same object for an address for
 * the whole process, so each test uses its own address. A test primes that module before
 * OpenSession and inspects it afterward. Status is checked either by polling GetReferenceStatus or
 * by taking pushed callbacks from a recorder in arrival order.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using Agilent.PXIeRf.Common;
using Xunit;

namespace Agilent.MimeVia.ReferenceControl.Tests
{
    /// <summary>
    /// With UseSynchronizationContext off, callbacks run on WCF threads and are not marshaled to
    /// the test thread. Multiple lets them overlap, which the BlockingCollection tolerates.
    /// </summary>
    [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class StatusRecorder : IReferenceControlCallback
    {
        /// <summary>
        /// This is backed by a ConcurrentQueue by default, so Next hands statuses out in the order
        /// the service pushed them.
        /// </summary>
        private BlockingCollection<ReferenceStatusEventArgs> m_received = new BlockingCollection<ReferenceStatusEventArgs>();

        public void StatusChanged(ReferenceStatusEventArgs eventArgs)
        {
            m_received.Add(eventArgs);
        }

        /// <summary>
        /// TryTake returns false on timeout and leaves status null. A null result therefore means
        /// nothing arrived in time, which is how a test asserts that no callback came.
        /// </summary>
        public ReferenceStatusEventArgs Next(int milliseconds = 5000)
        {
            ReferenceStatusEventArgs status;
            m_received.TryTake(out status, milliseconds);
            return status;
        }
    }

    public class OperationTests : IDisposable
    {
        private const double TenMhz = 10E6;
        private ServiceHost m_host;
        private string m_address;

        public OperationTests()
        {
            // Port 0 makes the OS pick a free port. The listener is stopped again so that the
            // service host can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            m_address = "net.tcp://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/ServicesReferenceControl/Service";
            listener.Stop();

            // The host is given one ready-made ReferenceControl object, so every client connected
            // in a test talks to the same service instance and session.
            m_host = new ServiceHost(new ReferenceControl());
            // Both the host and the client factory in Connect use NetTcpBinding with
            // SecurityMode.None. The two bindings must agree, or the channel will not open.
            m_host.AddServiceEndpoint(typeof(IReferenceControl), new NetTcpBinding(SecurityMode.None), m_address);
            m_host.Open();
        }

        public void Dispose()
        {
            // xUnit calls Dispose after each test, so the next test's host gets a new port and a
            // new service object.
            m_host.Close();
        }

        private IReferenceControl Connect(StatusRecorder recorder)
        {
            // The InstanceContext wraps the recorder, so status callbacks the service sends on
            // this channel land in that recorder.
            var factory = new DuplexChannelFactory<IReferenceControl>(new InstanceContext(recorder), new NetTcpBinding(SecurityMode.None), m_address);
            return factory.CreateChannel();
        }

        /// <summary>
        /// The expected values come in the order selected source, ExternalValid, ExternalPresent,
        /// Unlocked. The actual status goes last.
        /// </summary>
        private static void AssertStatus(FreqReferenceType selected, bool valid, bool present, bool unlocked, ReferenceStatusEventArgs status)
        {
            Assert.NotNull(status);
            Assert.Equal(selected, status.SelectedReferenceSource);
            Assert.Equal(valid, status.ExternalValid);
            Assert.Equal(present, status.ExternalPresent);
            Assert.Equal(unlocked, status.Unlocked);
        }

        [Fact]
        public void OpenSessionSetsUpModuleAndReadsHardwareInfo()
        {
            const string address = "PXI0::Open::INSTR";
            SimulatedModule module = SimulatedModule.At(address);
            module.SerialNumber = "MY00000042";
            module.BoardInfoCarrier.SerialNumber = "C-1";
            module.BoardInfoCarrier.BoardVersion = "B";
            module.BoardInfoCarrier.FpgaVersionDecimal = "3.1";
            module.BoardInfoPlugIn.SerialNumber = "P-2";
            module.BoardInfoPlugIn.BoardVersion = "C";
            module.BoardInfoPlugIn.FpgaVersionDecimal = "4.2";
            module.ModuleAdjustDate = "2026-01-02";
            module.ModuleVerifyDate = "2026-01-03";
            module.ModuleCalInterval = 365;
            IReferenceControl client = Connect(new StatusRecorder());

            // After opening, the module should show outputs 1 to 5 on, the backplane 100 MHz
            // output off, 10 MHz out on, and the internal reference at 10 MHz. It should also show
            // a yellow LED and the back-panel reference driven.
            Assert.True(client.OpenSession(address));
            Assert.True(module.Enable100MhzOutput1 && module.Enable100MhzOutput2 && module.Enable100MhzOutput3 && module.Enable100MhzOutput4 && module.Enable100MhzOutput5);
            Assert.False(module.Enable100MhzBpOut);
            Assert.True(module.Enable10MhzOut);
            Assert.False(module.ExternalReference);
            Assert.Equal(TenMhz, module.ReferenceFrequency);
            Assert.Equal(LedColors.ColorYellow, module.Led);
            Assert.True(module.DriveBackPanelReference);

            ReferenceHardwareInfo info = client.GetHardwareInfo();
            Assert.Equal("MY00000042", info.SerialNumber);
            Assert.Equal("C-1", info.CarrierSerialNumber);
            Assert.Equal("B", info.CarrierBoardVersion);
            Assert.Equal("3.1", info.CarrierFpgaVersion);
            Assert.Equal("P-2", info.PluginSerialNumber);
            Assert.Equal("C", info.PluginBoardVersion);
            Assert.Equal("4.2", info.PluginFpgaVersion);
            Assert.Equal("2026-01-02", info.ModuleAdjustDate);
            Assert.Equal("2026-01-03", info.ModuleVerifyDate);
            Assert.Equal(365, info.ModuleCalInterval);
            client.CloseSession();
        }

        [Fact]
        public void WithoutOpenModuleOperationsFail()
        {
            IReferenceControl client = Connect(new StatusRecorder());

            // A whitespace address makes the stub's ResourceManager.Open throw ArgumentException,
            // so no module is open for the calls that follow.
            Assert.False(client.OpenSession(" "));
            Assert.Equal("US0000000?", client.GetHardwareInfo().SerialNumber);
            Assert.False(client.SetReference(FreqReferenceType.ExternalFrequencyReference, TenMhz));
            // The test assembly's own path is an existing file, so this false result comes from
            // the missing session and not from a missing file.
            Assert.False(client.ProgramFpga(typeof(OperationTests).Assembly.Location, true));
            client.CloseSession();
        }

        [Fact]
        public void SetReferenceSelectsSourceAndReportsStatus()
        {
            const string address = "PXI0::Select::INSTR";
            SimulatedModule module = SimulatedModule.At(address);
            // The input is set before the session opens, so the external reference is already
            // present when it is selected.
            module.RefInFrequency = TenMhz;
            IReferenceControl client = Connect(new StatusRecorder());
            Assert.True(client.OpenSession(address));

            Assert.True(client.SetReference(FreqReferenceType.ExternalFrequencyReference, TenMhz));
            AssertStatus(FreqReferenceType.ExternalFrequencyReference, true, true, false, client.GetReferenceStatus());
            Assert.True(module.ExternalReference);

            Assert.True(client.SetReference(FreqReferenceType.InternalFrequencyReference, TenMhz));
            // With the internal source selected, ExternalValid and ExternalPresent still describe
            // the external input.
            AssertStatus(FreqReferenceType.InternalFrequencyReference, true, true, false, client.GetReferenceStatus());
            Assert.False(module.ExternalReference);

            Assert.True(client.SetReference(FreqReferenceType.AutoExternalFrequencyReference, TenMhz));
            // Auto mode reports the source it resolved to, here External, and never reports Auto
            // itself.
            AssertStatus(FreqReferenceType.ExternalFrequencyReference, true, true, false, client.GetReferenceStatus());

            // 50 ppm off 10 MHz is 500 Hz, above the 100 Hz (10E-6 × 10 MHz) that
            // SimulatedModule.VcxoUnlocked allows, so the VCXO unlocks. In auto mode the service
            // falls back to Internal before the status is read back. ExternalReference is then
            // false, which makes Unlocked false.
            module.RefInFrequency = TenMhz * (1 + 50E-6);
            AssertStatus(FreqReferenceType.InternalFrequencyReference, false, true, false, client.GetReferenceStatus());
            Assert.False(module.ExternalReference);

            module.RefInFrequency = 0;
            // An explicit External selection is accepted even with no input. The status is then
            // invalid and absent, and unlocked because ExternalReference is set with no input.
            Assert.True(client.SetReference(FreqReferenceType.ExternalFrequencyReference, TenMhz));
            AssertStatus(FreqReferenceType.ExternalFrequencyReference, false, false, true, client.GetReferenceStatus());
            client.CloseSession();
        }

        [Fact]
        public void SubscribersAreToldOfChangesUntilTheyUnsubscribe()
        {
            const string address = "PXI0::Subscribe::INSTR";
            var recorder = new StatusRecorder();
            IReferenceControl client = Connect(recorder);
            var leaver = new StatusRecorder();
            IReferenceControl leavingClient = Connect(leaver);
            Assert.True(client.OpenSession(address));
            // One client subscribes without a name. The other subscribes under a name and
            // unsubscribes with the same name, so only the first recorder should receive pushes.
            client.SubscribeStatusChanged();
            leavingClient.SubscribeStatusChangedEx("leaver");
            leavingClient.UnsubscribeStatusChangedEx("leaver");
            leavingClient.GetReferenceStatus();

            Assert.True(client.SetReference(FreqReferenceType.ExternalFrequencyReference, TenMhz));
            // No input frequency was set at this address, so the pushed status shows External
            // selected but invalid, absent and unlocked.
            AssertStatus(FreqReferenceType.ExternalFrequencyReference, false, false, true, recorder.Next());
            // A shorter 1000 ms wait is used here, because a null result is the expected outcome.
            Assert.Null(leaver.Next(1000));
            client.CloseSession();
            leavingClient.CloseSession();
        }

        [Fact]
        public void ModuleEventsReachSubscribersAndRetryRestoresLock()
        {
            const string address = "PXI0::Events::INSTR";
            SimulatedModule module = SimulatedModule.At(address);
            module.RefInFrequency = TenMhz;
            var recorder = new StatusRecorder();
            IReferenceControl client = Connect(recorder);
            Assert.True(client.OpenSession(address));
            client.SubscribeStatusChanged();
            Assert.True(client.SetReference(FreqReferenceType.ExternalFrequencyReference, TenMhz));
            AssertStatus(FreqReferenceType.ExternalFrequencyReference, true, true, false, recorder.Next());

            // Changing the input alone, with no client call, must reach the subscriber. This shows
            // that module events are turned into pushed statuses.
            module.RefInFrequency = 0;
            AssertStatus(FreqReferenceType.ExternalFrequencyReference, false, false, true, recorder.Next());
            module.RefInFrequency = TenMhz;
            AssertStatus(FreqReferenceType.ExternalFrequencyReference, true, true, false, recorder.Next());

            // 20 ppm is 200 Hz off, over the 100 Hz limit, so the VCXO unlocks while the input
            // stays present. Unlike auto mode, an explicit External selection does not fall back
            // to Internal.
            module.RefInFrequency = TenMhz * (1 + 20E-6);
            AssertStatus(FreqReferenceType.ExternalFrequencyReference, false, true, true, recorder.Next());
            // At 5 ppm (50 Hz) the VCXO counts as locked again, yet ExternalValid stays false.
            // Lock alone does not restore validity; only the exact 10 MHz input below brings back
            // a valid pushed status.
            module.RefInFrequency = TenMhz * (1 + 5E-6);
            Assert.False(module.VcxoUnlocked);
            Assert.False(client.GetReferenceStatus().ExternalValid);
            module.RefInFrequency = TenMhz;
            AssertStatus(FreqReferenceType.ExternalFrequencyReference, true, true, false, recorder.Next());
            client.CloseSession();
        }

        [Fact]
        public void ProgramFpgaLoadsFileIntoPlugInOrCarrier()
        {
            const string address = "PXI0::Fpga::INSTR";
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
            IReferenceControl client = Connect(new StatusRecorder());
            Assert.True(client.OpenSession(address));

            // The boolean picks the target: true loads the plug-in FPGA image and false loads the
            // carrier image.
            Assert.True(client.ProgramFpga(file, true));
            Assert.Equal(new byte[] { 1, 2, 3 }, SimulatedModule.At(address).PlugInFpgaImage);
            File.WriteAllBytes(file, new byte[] { 4, 5 });
            Assert.True(client.ProgramFpga(file, false));
            Assert.Equal(new byte[] { 4, 5 }, SimulatedModule.At(address).CarrierFpgaImage);
            File.Delete(file);
            // Once the file is deleted, reading it fails, and the service reports false instead of
            // throwing to the client.
            Assert.False(client.ProgramFpga(file, false));
            client.CloseSession();
        }
    }
}
