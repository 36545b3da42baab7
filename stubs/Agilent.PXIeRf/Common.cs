// Stand-in for the Agilent.PXIeRf.Common part of the module maker's PXIe RF driver, which no registry serves.
// It opens a simulated reference module per resource address; no hardware is touched.
using System;
using System.Collections.Concurrent;

namespace Agilent.PXIeRf.Common
{
    public enum LedColors
    {
        ColorOff,
        ColorYellow,
        ColorRed
    }

    public class BoardInfo
    {
        public string SerialNumber { get; set; } = "";
        public string BoardVersion { get; set; } = "";
        public string FpgaVersionDecimal { get; set; } = "";
    }

    public class ResourceManager
    {
        public static ResourceManager GetLocalManager()
        {
            return new ResourceManager();
        }

        public Session Open(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                throw new ArgumentException("No resource address", "address");
            }
            return new Session(SimulatedModule.At(address));
        }
    }

    public class Session : IDisposable
    {
        internal Session(SimulatedModule module)
        {
            Module = module;
        }

        internal SimulatedModule Module { get; private set; }

        public void Dispose()
        {
            Module.SessionDisposed = true;
        }
    }

    public class SimulatedModule
    {
        private static ConcurrentDictionary<string, SimulatedModule> m_Modules = new ConcurrentDictionary<string, SimulatedModule>();
        private double m_refInFrequency;

        public static SimulatedModule At(string address)
        {
            return m_Modules.GetOrAdd(address, key => new SimulatedModule());
        }

        public bool Enable100MhzOutput1 { get; set; }
        public bool Enable100MhzOutput2 { get; set; }
        public bool Enable100MhzOutput3 { get; set; }
        public bool Enable100MhzOutput4 { get; set; }
        public bool Enable100MhzOutput5 { get; set; }
        public bool Enable100MhzBpOut { get; set; }
        public bool Enable10MhzOut { get; set; }
        public bool DriveBackPanelReference { get; set; }
        public bool ExternalReference { get; set; }
        public double ReferenceFrequency { get; set; }
        public LedColors Led { get; set; }
        public byte[] CarrierFpgaImage { get; set; }
        public byte[] PlugInFpgaImage { get; set; }
        public bool SessionDisposed { get; set; }

        public string SerialNumber { get; set; } = "";
        public BoardInfo BoardInfoCarrier { get; } = new BoardInfo();
        public BoardInfo BoardInfoPlugIn { get; } = new BoardInfo();
        public string ModuleAdjustDate { get; set; } = "";
        public string ModuleVerifyDate { get; set; } = "";
        public int ModuleCalInterval { get; set; }

        public event EventHandler ExtRefPresentChanged;
        public event EventHandler VcxoUnlockChanged;

        public bool ExtRefPresent
        {
            get { return m_refInFrequency > 0; }
        }

        public bool VcxoUnlocked
        {
            get { return ExternalReference && (!ExtRefPresent || Math.Abs(m_refInFrequency - ReferenceFrequency) > 10E-6 * ReferenceFrequency); }
        }

        public double RefInFrequency
        {
            get { return m_refInFrequency; }
            set
            {
                bool present = ExtRefPresent;
                bool unlocked = VcxoUnlocked;
                m_refInFrequency = value;
                if (present != ExtRefPresent && ExtRefPresentChanged != null)
                {
                    ExtRefPresentChanged(this, EventArgs.Empty);
                }
                if (unlocked != VcxoUnlocked && VcxoUnlockChanged != null)
                {
                    VcxoUnlockChanged(this, EventArgs.Empty);
                }
            }
        }
    }
}
