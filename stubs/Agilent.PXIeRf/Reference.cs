// Stand-in for Agilent.PXIeRf.Source.Reference of the module maker's PXIe RF driver, which no registry serves.
// It drives the simulated module that its Session was opened on; no hardware is touched.
using System;
using System.IO;
using Agilent.PXIeRf.Common;

namespace Agilent.PXIeRf.Source
{
    public class Reference : IDisposable
    {
        private SimulatedModule m_module;
        private LedColors m_led;

        public Reference(Session session)
        {
            m_module = session.Module;
        }

        public bool Enable100MhzOutput1 { set { m_module.Enable100MhzOutput1 = value; } }
        public bool Enable100MhzOutput2 { set { m_module.Enable100MhzOutput2 = value; } }
        public bool Enable100MhzOutput3 { set { m_module.Enable100MhzOutput3 = value; } }
        public bool Enable100MhzOutput4 { set { m_module.Enable100MhzOutput4 = value; } }
        public bool Enable100MhzOutput5 { set { m_module.Enable100MhzOutput5 = value; } }
        public bool Enable100MhzBpOut { set { m_module.Enable100MhzBpOut = value; } }
        public bool Enable10MhzOut { set { m_module.Enable10MhzOut = value; } }
        public bool DriveBackPanelReference { set { m_module.DriveBackPanelReference = value; } }

        public string SerialNumber { get { return m_module.SerialNumber; } }
        public BoardInfo BoardInfoCarrier { get { return m_module.BoardInfoCarrier; } }
        public BoardInfo BoardInfoPlugIn { get { return m_module.BoardInfoPlugIn; } }
        public string ModuleAdjustDate { get { return m_module.ModuleAdjustDate; } }
        public string ModuleVerifyDate { get { return m_module.ModuleVerifyDate; } }
        public int ModuleCalInterval { get { return m_module.ModuleCalInterval; } }

        public bool ExtRefPresent { get { return m_module.ExtRefPresent; } }
        public bool VcxoUnlocked { get { return m_module.VcxoUnlocked; } }
        public SimulatedModule Events { get { return m_module; } }

        public void SetExternalReference(bool external, double frequency)
        {
            m_module.ExternalReference = external;
            m_module.ReferenceFrequency = frequency;
        }

        public double MeasureExtRefFrequency(int averages)
        {
            return m_module.RefInFrequency;
        }

        public void FrontPanelLed(LedColors color)
        {
            m_led = color;
        }

        public void Apply()
        {
            m_module.Led = m_led;
        }

        public void ProgramFpga(string file, bool plugin)
        {
            byte[] image = File.ReadAllBytes(file);
            if (plugin)
            {
                m_module.PlugInFpgaImage = image;
            }
            else
            {
                m_module.CarrierFpgaImage = image;
            }
        }

        public void Dispose()
        {
        }
    }
}
