/*
 * Duplex WCF contract: clients call the control operations and receive status pushes through the
 * callback interface.
 */
using System.ServiceModel;


namespace Agilent.MimeVia.ReferenceControl
{
    /// <summary>
    /// Sessions are required because subscriptions use the session id and callbacks need a live
    /// session channel.
    /// </summary>
    [ServiceContract(
        Namespace = "http://Contoso.Services.ReferenceControl.example",
        SessionMode = SessionMode.Required,
        CallbackContract = typeof(IReferenceControlCallback))]
    public interface IReferenceControl
    {
        /// <summary>
        /// Request-reply, so the client learns whether the hardware opened.
        /// </summary>
        [OperationContract(IsOneWay = false, IsInitiating = true)]
        bool OpenSession(string address);

        /// <summary>
        /// The WCF session ends after this operation runs.
        /// </summary>
        [OperationContract(IsOneWay = true, IsTerminating = true)]
        void CloseSession();

        /// <summary>
        /// One-way, so the client does not wait and sees no errors.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void SubscribeStatusChanged();

        [OperationContract(IsOneWay = true)]
        void UnsubscribeStatusChanged();

        [OperationContract(IsOneWay = true)]
        void SubscribeStatusChangedEx(string subName);

        [OperationContract(IsOneWay = true)]
        void UnsubscribeStatusChangedEx(string subName);

        [OperationContract(IsOneWay = false)]
        bool SetReference(FreqReferenceType referenceSource, double externalFrequency);

        [OperationContract(IsOneWay = false)]
        ReferenceStatusEventArgs GetReferenceStatus();

        [OperationContract(IsOneWay = false)]
        ReferenceHardwareInfo GetHardwareInfo();

        [OperationContract(IsOneWay = false)]
        bool ProgramFpga(string file, bool plugin);
    }

    public interface IReferenceControlCallback
    {
        /// <summary>
        /// One-way, so sending status does not wait for a reply from the client.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void StatusChanged(ReferenceStatusEventArgs eventArgs);
    }
}
