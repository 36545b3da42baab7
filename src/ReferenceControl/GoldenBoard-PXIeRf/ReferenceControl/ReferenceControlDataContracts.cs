/*
 * Data contracts and the enum shared by the service and its clients: a status snapshot sent by
 * GetReferenceStatus and StatusChanged, the module description returned by GetHardwareInfo, and
 * the reference modes that SetReference accepts.
 */
using System.Runtime.Serialization;

namespace Agilent.MimeVia.ReferenceControl
{
    /// <summary>
    /// The service keeps one instance of this as its live status and changes it in place.
    /// </summary>
    [DataContract]
    public class ReferenceStatusEventArgs
    {
        public ReferenceStatusEventArgs(FreqReferenceType selectedSource, bool externalValid, bool externalPresent, bool unlocked)
        {
            SelectedReferenceSource = selectedSource;
            ExternalValid = externalValid;
            ExternalPresent = externalPresent;
            Unlocked = unlocked;
        }

        /// <summary>
        /// The source actually in use, which is internal when auto mode falls back.
        /// </summary>
        [DataMember]
        public FreqReferenceType SelectedReferenceSource { get; set; }

        /// <summary>
        /// In internal mode this simply mirrors ExternalPresent.
        /// </summary>
        [DataMember]
        public bool ExternalValid { get; set; }

        [DataMember]
        public bool ExternalPresent { get; set; }

        [DataMember]
        public bool Unlocked { get; set; }
    }

    [DataContract]
    public class ReferenceHardwareInfo
    {

        [DataMember]
        public string SerialNumber { get; set; }

        [DataMember]
        public string CarrierSerialNumber { get; set; }

        [DataMember]
        public string CarrierBoardVersion { get; set; }

        [DataMember]
        public string CarrierFpgaVersion { get; set; }

        [DataMember]
        public string PluginSerialNumber { get; set; }

        [DataMember]
        public string PluginBoardVersion { get; set; }

        [DataMember]
        public string PluginFpgaVersion { get; set; }

        [DataMember]
        public string ModuleAdjustDate { get; set; }

        [DataMember]
        public string ModuleVerifyDate { get; set; }

        [DataMember]
        public int ModuleCalInterval { get; set; }
    }

    public enum FreqReferenceType
    {
        InternalFrequencyReference = 0,
        ExternalFrequencyReference = 1,
        AutoExternalFrequencyReference = 2,
        /// <summary>
        /// The service handles this value like internal.
        /// </summary>
        ExternalPulseFrequencyReference = 3
    }

}
