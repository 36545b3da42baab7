/*
 * Runs one shared service object that opens a frequency reference module, switches it between its
 * internal reference and an external one, and pushes status changes to clients through their
 * duplex callback channels. OpenSession must come first: it creates the live status object and
 * opens and initialises the hardware, and SetReference and ProgramFpga depend on the module being
 * open. Client settings changes, the retry timer and the module's presence and unlock events all
 * lead into UpdateReference, called while m_serviceSync is held. UpdateReference reprograms the
 * module, rewrites m_status in place and reports whether anything changed, and clients are called
 * back only on a change. Stop releases the hardware, and Dispose releases the timer and the event
 * log.
 */
using System;
using System.ServiceModel;
using System.Diagnostics;
using System.Threading;
using System.Collections.Concurrent;

namespace Agilent.MimeVia.ReferenceControl
{
    /// <summary>
    /// One instance serves every client session and calls may run in parallel, so all hardware
    /// access and status updates go through the m_serviceSync lock; exception details are passed
    /// back to clients in faults.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true,
                     InstanceContextMode = InstanceContextMode.Single,
                     ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ReferenceControl : IReferenceControl, IDisposable
    {
        /// <summary>
        /// Nominal external reference frequency in hertz; it is also the base of the 1 ppm window
        /// in CheckExternalRefFreq.
        /// </summary>
        private double m_externalReferenceFrequency = 10E6;
        /// <summary>
        /// Guards the module, m_status and the reference flags against concurrent service calls,
        /// timer ticks and hardware event callbacks, which arrive on different threads.
        /// </summary>
        private object m_serviceSync = new object();
        // declare a shared, thread-safe collection to hold callback objects
        private static ConcurrentDictionary<string, IReferenceControlCallback> m_Clients = new ConcurrentDictionary<string, IReferenceControlCallback>();

        /// <summary>
        /// Address given to the OpenSession call that opens the hardware; addresses passed to later
        /// calls are ignored while the module object exists.
        /// </summary>
        private string m_ReferenceAddress;
        /// <summary>
        /// Null until OpenHardware creates the module object, and null again after a clean Stop;
        /// OpenSession and SetReference treat it as the opened flag.
        /// </summary>
        private Agilent.PXIeRf.Source.Reference m_reference;
        private Agilent.PXIeRf.Common.Session m_referenceSession;
        /// <summary>
        /// The delegates are kept in fields so Stop can detach the same instances that OpenHardware
        /// attached.
        /// </summary>
        private System.EventHandler Handler_ExtRefPresentChanged;
        private System.EventHandler Handler_VcxoUnlockChanged;
        /// <summary>
        /// Requested reference mode, which can differ from m_status.SelectedReferenceSource when
        /// auto mode falls back to internal.
        /// </summary>
        private FreqReferenceType m_referenceType;
        /// <summary>
        /// Records that the VCXO lost lock on the external reference. The unlock event only ever
        /// sets it; UpdateReference overwrites it after each switch to external, and SetReference
        /// and the presence event clear it to give external a fresh try.
        /// </summary>
        private bool m_extRefUnlockOccurred;
        /// <summary>
        /// One-shot retry timer, created idle in OpenHardware; UpdateReference cancels it on every
        /// pass and re-arms it for 200 ms only while an external reference that unlocked earlier
        /// still fails revalidation.
        /// </summary>
        private Timer m_timer;
        /// <summary>
        /// The single live status object, created in OpenSession before the hardware is opened and
        /// then mutated in place by UpdateReference; callbacks receive this object, while
        /// GetReferenceStatus returns a copy.
        /// </summary>
        private ReferenceStatusEventArgs m_status;
        private EventLog m_eventLog;
        private ReferenceHardwareInfo m_hwInfo;
        /// <summary>
        /// Result of the opening call, returned by every later OpenSession without trying again.
        /// </summary>
        private bool m_OpenInitStatus;

        /// <summary>
        /// Sets the hardware info that GetHardwareInfo returns until OpenHardware reads the real
        /// values from the module, then opens the event log.
        /// </summary>
        public ReferenceControl()
        {
            m_hwInfo = new ReferenceHardwareInfo();
            m_hwInfo.SerialNumber = "US0000000?";
            m_hwInfo.CarrierSerialNumber = "";
            m_hwInfo.CarrierBoardVersion = "";
            m_hwInfo.CarrierFpgaVersion = "";
            m_hwInfo.PluginSerialNumber = "";
            m_hwInfo.PluginBoardVersion = "";
            m_hwInfo.PluginFpgaVersion = "";
            DateTime ModuleDefaultTime = new DateTime(1970, 1, 1);
            m_hwInfo.ModuleAdjustDate = ModuleDefaultTime.ToString();
            m_hwInfo.ModuleVerifyDate = ModuleDefaultTime.ToString();
            m_hwInfo.ModuleCalInterval = 730;
            // The log name and the source share one string, and "." selects the local machine; any
            // failure when writing is swallowed by LogEvent.
            m_eventLog = new EventLog("SA", ".", "SA");
            LogEvent(EventLogEntryType.Information, "Started", null);
        }

        /// <summary>
        /// Subscribes under the WCF session id, which exists because the contract requires
        /// sessions; only UnsubscribeStatusChangedEx with that same id removes the entry.
        /// </summary>
        public void SubscribeStatusChanged()
        {
            SubscribeStatusChangedEx(OperationContext.Current.SessionId);
        }

        /// <summary>
        /// Leaves m_Clients untouched, so a subscription made through SubscribeStatusChanged stays
        /// until UnsubscribeStatusChangedEx is called with the session id or the key is reused.
        /// </summary>
        public void UnsubscribeStatusChanged()
        {
            //no-op
        }

        /// <summary>
        /// Registers the calling session's callback channel under a name the caller chooses, so one
        /// client can hold several named subscriptions and a new channel can take over an old name.
        /// </summary>
        public void SubscribeStatusChangedEx(string subName)
        {
            try
            {
                // get the callback for this client
                var Client = OperationContext.Current.GetCallbackChannel<IReferenceControlCallback>();
                // add client to container - if client already exists, this will replace the old one
                if (m_Clients.ContainsKey(subName))
                {
                    LogEvent(EventLogEntryType.Information, "Client Subscribe and remove old: " + subName, null);
                    IReferenceControlCallback Dummy;
                    // The old entry is removed first because TryAdd below never overwrites an
                    // existing key.
                    m_Clients.TryRemove(subName, out Dummy);
                }
                else
                {
                    LogEvent(EventLogEntryType.Information, "Client Subscribe: " + subName, null);
                }
                m_Clients.TryAdd(subName, Client);
            }
            catch (Exception e)
            {
                // Failures are only logged; the operation is one-way, so the client gets no error.
                LogEvent(EventLogEntryType.Error, "Error on Client Subscribe: " + subName, e);
            }
        }

        /// <summary>
        /// Removes a named subscription; unknown names are ignored.
        /// </summary>
        public void UnsubscribeStatusChangedEx(string subName)
        {
            try
            {
                // get the callback for this client
                var Client = OperationContext.Current.GetCallbackChannel<IReferenceControlCallback>();
                // remove client from container - if client does not exist, do nothing
                if (m_Clients.ContainsKey(subName))
                {
                    LogEvent(EventLogEntryType.Information, "Client Unsubscribe: " + subName, null);
                    IReferenceControlCallback Dummy;
                    m_Clients.TryRemove(subName, out Dummy);
                }
            }
            catch (Exception e)
            {
                LogEvent(EventLogEntryType.Error, "Error on Client Unsubscribe: " + subName, e);
            }
        }

        /// <summary>
        /// Does nothing itself; the contract marks it terminating, so the WCF session ends after it
        /// while the hardware stays open and named subscriptions remain.
        /// </summary>
        public void CloseSession()
        {
        }

        /// <summary>
        /// Creates m_status first because OpenHardware writes into it, then opens the hardware only
        /// if no module object exists yet. If the open failed before the module object was created,
        /// m_reference is still null and the next call tries again; if it failed later, the stored
        /// false is returned from then on.
        /// </summary>
        public bool OpenSession(string address)
        {
            lock (m_serviceSync)
            {
                if (m_status == null)
                {
                    m_status = new ReferenceStatusEventArgs(FreqReferenceType.InternalFrequencyReference, false, false, false);
                }

                if (m_reference == null)
                {
                    m_ReferenceAddress = address;
                    m_OpenInitStatus = OpenHardware();
                    return m_OpenInitStatus;
                }
            }
            // The module is already open, so this reports the stored outcome of the opening call.
            return m_OpenInitStatus;
        }

        /// <summary>
        /// Returns false when the module is not open or reprogramming throws, and true otherwise,
        /// including when the settings already match and nothing is done.
        /// </summary>
        public bool SetReference(FreqReferenceType referenceSource, double externalFrequency)
        {
            lock (m_serviceSync)
            {
                if (m_reference == null)
                {
                    return false;
                }

                try
                {
                    // Change status
                    if ((referenceSource != m_referenceType) || (externalFrequency != m_externalReferenceFrequency))
                    {
                        m_referenceType = referenceSource;
                        m_externalReferenceFrequency = externalFrequency;
                        // New settings get a fresh external attempt, so an earlier unlock no
                        // longer keeps auto mode on internal.
                        m_extRefUnlockOccurred = false;

                        // Check if reference changed and notify clients
                        if (UpdateReference())
                        {
                            // Callbacks run on a pool thread so the reply is not held up by
                            // clients; SendStatus takes the same lock, so it sends only after this
                            // method releases it.
                            ThreadPool.QueueUserWorkItem(SendStatus);
                        }
                    }
                }
                catch (Exception e)
                {
                    LogEvent(EventLogEntryType.Error, "Exception in SetReference", e);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns a copy made under the lock, so the reply is a consistent snapshot that later
        /// in-place updates cannot change; before OpenSession, or on error, it reports internal
        /// with every flag false.
        /// </summary>
        public ReferenceStatusEventArgs GetReferenceStatus()
        {
            try
            {
                lock (m_serviceSync)
                {
                    if (m_status != null)
                    {
                        return new ReferenceStatusEventArgs(m_status.SelectedReferenceSource, m_status.ExternalValid, m_status.ExternalPresent, m_status.Unlocked);
                    }

                    LogEvent(EventLogEntryType.Error, "GetReferenceStatus status not available", null);
                    return new ReferenceStatusEventArgs(FreqReferenceType.InternalFrequencyReference, false, false, false);
                }
            }
            catch (Exception e)
            {
                LogEvent(EventLogEntryType.Error, "Exception in GetReferenceStatus", e);
                return new ReferenceStatusEventArgs(FreqReferenceType.InternalFrequencyReference, false, false, false);
            }
        }

        /// <summary>
        /// Returns the shared info object without locking; OpenHardware fills in its fields.
        /// </summary>
        public ReferenceHardwareInfo GetHardwareInfo()
        {
            return m_hwInfo;
        }

        /// <summary>
        /// If the module is not open, the call throws inside the try and returns false after
        /// logging, just as any programming failure does.
        /// </summary>
        public bool ProgramFpga(string file, bool plugin)
        {
            lock (m_serviceSync)
            {
                try
                {
                    m_reference.ProgramFpga(file, plugin);
                }
                catch (Exception e)
                {
                    LogEvent(EventLogEntryType.Error, "Exception during FPGA update", e);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Measures the external input and accepts it when it lies within 1 ppm of the nominal
        /// frequency: for 10 MHz the window is ±10 Hz, so 10,000,008 Hz passes and 10,000,012 Hz
        /// fails. A measurement error counts as invalid.
        /// </summary>
        private bool CheckExternalRefFreq()
        {
            try
            {
                var extRefFreq = m_reference.MeasureExtRefFrequency(2);

                double deltaFreq = Math.Abs(extRefFreq - m_externalReferenceFrequency);
                // Check if it satisfies the 1ppm requirement
                double deltaPpm = 1E-6 * m_externalReferenceFrequency;
                return deltaFreq <= deltaPpm;
            }
            catch (Exception e)
            {
                LogEvent(EventLogEntryType.Error, "Exception in CheckExternalRefFreq", e);
                return false;
            }
        }

        /// <summary>
        /// Prefixes the message, appends the exception text when one is given, and swallows any
        /// logging failure; after Dispose the log is null and nothing is written.
        /// </summary>
        private void LogEvent(EventLogEntryType type, string message, Exception exception)
        {
            if (m_eventLog != null)
            {
                try
                {
                    string LogMessage = "Contoso Reference Control Service: " + message + (exception == null ? "" : "\r\n" + exception.ToString());
                    m_eventLog.WriteEntry(LogMessage, type);
                }
                catch
                {
                    // Ignore
                }
            }
        }

        /// <summary>
        /// Opens the session and module, enables the outputs, sets the internal 10 MHz reference
        /// with the LED yellow, drives the back-panel reference, reads module info, seeds
        /// ExternalPresent and attaches the hardware events. Returns true only if both
        /// initialisation and info gathering succeed; if either fails the LED turns red, but the
        /// timer and events are still set up. An exception outside the two inner blocks returns
        /// false and skips any remaining setup.
        /// </summary>
        private bool OpenHardware()
        {
            bool OpenInitComplete = false;
            try
            {
                //First we create a single Session object.
                Agilent.PXIeRf.Common.ResourceManager resMgr = Agilent.PXIeRf.Common.ResourceManager.GetLocalManager();
                m_referenceSession = resMgr.Open(m_ReferenceAddress);

                //Some times a device will fail to open because WDM didnt load it quite yet, as a work around we do a retry
                m_reference = OpenRefWithRetries(3);  //throws the last exception when all retries fail

                //Initialization
                try
                {
                    m_reference.Enable100MhzOutput1 = true;
                    m_reference.Enable100MhzOutput2 = true;
                    m_reference.Enable100MhzOutput3 = true;
                    m_reference.Enable100MhzOutput4 = true;
                    m_reference.Enable100MhzOutput5 = true;
                    m_reference.Enable100MhzBpOut = false;
                    m_reference.Enable10MhzOut = true;

                    // Starting from internal matches the initial m_status, so the first
                    // UpdateReference sees no false source change.
                    m_referenceType = FreqReferenceType.InternalFrequencyReference;
                    m_externalReferenceFrequency = 10E6;
                    m_reference.SetExternalReference(false, m_externalReferenceFrequency);

                    //Indicate initializing
                    m_reference.FrontPanelLed(Agilent.PXIeRf.Common.LedColors.ColorYellow);
                    m_reference.Apply();

                    //engage
                    m_reference.DriveBackPanelReference = true;

                    OpenInitComplete = true;
                }
                catch (Exception e)
                {
                    OpenInitComplete = false; //for clarity
                    LogEvent(EventLogEntryType.Error, "Failed to Initialize in OpenHardware", e);
                    //Indicate failed Initializing
                    m_reference.FrontPanelLed(Agilent.PXIeRf.Common.LedColors.ColorRed);
                    m_reference.Apply();
                }

                //Load information about the module
                try
                {
                    m_hwInfo.SerialNumber = m_reference.SerialNumber;
                    m_hwInfo.CarrierSerialNumber = m_reference.BoardInfoCarrier.SerialNumber;
                    m_hwInfo.CarrierBoardVersion = m_reference.BoardInfoCarrier.BoardVersion;
                    m_hwInfo.CarrierFpgaVersion = m_reference.BoardInfoCarrier.FpgaVersionDecimal;
                    m_hwInfo.PluginSerialNumber = m_reference.BoardInfoPlugIn.SerialNumber;
                    m_hwInfo.PluginBoardVersion = m_reference.BoardInfoPlugIn.BoardVersion;
                    m_hwInfo.PluginFpgaVersion = m_reference.BoardInfoPlugIn.FpgaVersionDecimal;
                    m_hwInfo.ModuleAdjustDate = m_reference.ModuleAdjustDate;
                    m_hwInfo.ModuleVerifyDate = m_reference.ModuleVerifyDate;
                    m_hwInfo.ModuleCalInterval = m_reference.ModuleCalInterval;
                }
                catch (Exception e)
                {
                    OpenInitComplete = false; //for clarity
                    LogEvent(EventLogEntryType.Error, "Failed to gather info in OpenHardware", e);
                    //Indicate failed Initializing
                    m_reference.FrontPanelLed(Agilent.PXIeRf.Common.LedColors.ColorRed);
                    m_reference.Apply();
                }


                // Seeds presence so the first UpdateReference reports a change only if something
                // really differs.
                m_status.ExternalPresent = m_reference.ExtRefPresent;

                // Created without a due time, so it stays idle until UpdateReference arms it.
                m_timer = new Timer(TimerCallback);

                Handler_ExtRefPresentChanged = new EventHandler(Event_ExtRefPresentChanged);
                Handler_VcxoUnlockChanged = new EventHandler(Event_VcxoUnlockChanged);

                m_reference.Events.ExtRefPresentChanged += Handler_ExtRefPresentChanged;
                m_reference.Events.VcxoUnlockChanged += Handler_VcxoUnlockChanged;
            }
            catch (Exception e)
            {
                LogEvent(EventLogEntryType.Error, "Exception in OpenHardware", e);
                return false;
            }
            return OpenInitComplete;
        }

        /// <summary>
        /// Retries module creation with 10 ms pauses; with nRetries of 3 the post-increment test
        /// allows five attempts before the fifth failure is rethrown.
        /// </summary>
        private Agilent.PXIeRf.Source.Reference OpenRefWithRetries(int nRetries)
        {
            int retries = 0;
            while (true)
            {
                try
                {
                    return new Agilent.PXIeRf.Source.Reference(m_referenceSession);
                }
                catch
                {
                    if (retries++ > nRetries)
                    {
                        throw;
                    }
                    System.Threading.Thread.Sleep(10); //backoff
                }
            }
        }

        /// <summary>
        /// Thread-pool entry point queued by SetReference; because it waits for the lock, it sends
        /// the status as it stands after SetReference finishes.
        /// </summary>
        private void SendStatus(object state)
        {
            lock (m_serviceSync)
            {
                SafelyDoCallbacks(m_status);
            }
        }

        /// <summary>
        /// Called with m_serviceSync held; each callback's exception is swallowed so one broken
        /// client cannot stop delivery to the others, and every client receives the live m_status
        /// object.
        /// </summary>
        private void SafelyDoCallbacks(ReferenceStatusEventArgs status)
        {
            // notify all clients of status change
            foreach (var Client in m_Clients.Values)
            {
                try
                {
                    Client.StatusChanged(status);
                }
                catch (Exception)
                {
                    // ignore the failures
                }
            }
        }

        /// <summary>
        /// Called by the host when the service stops: it cancels the timer, detaches the events,
        /// turns the LED off and releases the module and session, swallowing errors. After a clean
        /// stop m_reference is null, so SetReference returns false and a later OpenSession opens
        /// the hardware again.
        /// </summary>
        internal void Stop()
        {
            lock (m_serviceSync)
            {
                try
                {
                    if (m_timer != null)
                    {
                        m_timer.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                }
                catch
                {
                    //ignore
                }

                if (m_reference != null)
                {
                    try
                    {
                        if (Handler_ExtRefPresentChanged != null)
                        {
                            m_reference.Events.ExtRefPresentChanged -= this.Handler_ExtRefPresentChanged;
                        }
                        if (Handler_VcxoUnlockChanged != null)
                        {
                            m_reference.Events.VcxoUnlockChanged -= this.Handler_VcxoUnlockChanged;
                        }

                        m_reference.FrontPanelLed(Agilent.PXIeRf.Common.LedColors.ColorOff);
                        m_reference.Apply();

                        m_reference.Dispose();
                        m_reference = null;
                        m_referenceSession.Dispose();
                        m_referenceSession = null;
                    }
                    catch
                    {
                        //ignore
                    }
                }
            }
            LogEvent(EventLogEntryType.Information, "Stopped", null);
        }

        // Updates the Reference based on the m_status.ReferenceType
        private bool UpdateReference()
        {
            // Must be called with m_serviceSync held and the module open. Each branch programs the
            // module and derives the four status values, which are compared with m_status and
            // written into it on any difference; the return value tells callers whether to notify
            // clients.
            var selectedSource = FreqReferenceType.InternalFrequencyReference;
            var extRefValid = false;
            var unlocked = false;
            var extRefPresent = false;

            // Presence and lock are read before any switch; the external branch with an earlier
            // unlock judges validity from this pre-switch lock state.
            extRefPresent = m_reference.ExtRefPresent;
            unlocked = m_reference.VcxoUnlocked;

            // Any pending retry is cancelled here; only the external branch below re-arms it.
            m_timer.Change(Timeout.Infinite, Timeout.Infinite);

            switch (m_referenceType)
            {
                // Internal mode: ExternalValid simply mirrors presence, and lock is read again
                // after switching.
                case FreqReferenceType.InternalFrequencyReference:
                    SetReferenceModule(false, m_externalReferenceFrequency);
                    selectedSource = FreqReferenceType.InternalFrequencyReference;

                    extRefValid = extRefPresent;
                    unlocked = m_reference.VcxoUnlocked;
                    break;
                case FreqReferenceType.ExternalFrequencyReference:
                    selectedSource = FreqReferenceType.ExternalFrequencyReference;
                    // After an earlier unlock, external mode stays put and revalidates instead of
                    // switching again. The input is valid only if the VCXO is locked and the
                    // measured frequency is within 1 ppm; while that fails, status shows unlocked
                    // and the timer retries in 200 ms.
                    if (m_extRefUnlockOccurred)
                    {
                        extRefValid = !unlocked && CheckExternalRefFreq();
                        unlocked = !extRefValid;
                        if (!extRefValid)
                        {
                            m_timer.Change(200, Timeout.Infinite);
                            break;
                        }
                    }

                    // Switches to external and records whether lock was lost; a recorded unlock
                    // sends the next pass through the revalidation above.
                    SetReferenceModule(true, m_externalReferenceFrequency);
                    unlocked = m_reference.VcxoUnlocked;
                    extRefValid = extRefPresent && !unlocked;
                    m_extRefUnlockOccurred = unlocked;
                    break;
                // Auto mode tries external only when the input is present and no unlock is
                // recorded. Example: the input is present with no earlier unlock, and the VCXO
                // unlocks after switching; this gives ExternalValid false and a recorded unlock,
                // so the module falls back to internal and stays there until the record is
                // cleared.
                case FreqReferenceType.AutoExternalFrequencyReference:
                    extRefValid = extRefPresent && !m_extRefUnlockOccurred;
                    if (extRefValid)
                    {
                        SetReferenceModule(true, m_externalReferenceFrequency);
                        unlocked = m_reference.VcxoUnlocked;
                        extRefValid = !unlocked;
                        m_extRefUnlockOccurred = unlocked;
                    }

                    if (extRefValid)
                    {
                        selectedSource = FreqReferenceType.ExternalFrequencyReference;
                    }
                    else
                    {
                        selectedSource = FreqReferenceType.InternalFrequencyReference;
                        SetReferenceModule(false, m_externalReferenceFrequency);
                        unlocked = m_reference.VcxoUnlocked;
                    }
                    break;
                // Any other value, including the pulse type, is handled like internal.
                default:
                    SetReferenceModule(false, m_externalReferenceFrequency);
                    selectedSource = FreqReferenceType.InternalFrequencyReference;

                    extRefValid = extRefPresent;
                    unlocked = m_reference.VcxoUnlocked;
                    break;
            }

            // All four fields count, so a change in presence alone, for example, notifies clients.
            var changed = (selectedSource != m_status.SelectedReferenceSource) ||
                (extRefValid != m_status.ExternalValid) ||
                (extRefPresent != m_status.ExternalPresent) ||
                (unlocked != m_status.Unlocked);

            if (changed)
            {
                m_status.SelectedReferenceSource = selectedSource;
                m_status.ExternalValid = extRefValid;
                m_status.ExternalPresent = extRefPresent;
                m_status.Unlocked = unlocked;
            }

            return changed;
        }

        // Change even if it fails
        private void SetReferenceModule(bool external, double frequency)
        {
            // Timeouts are ignored silently and other errors only logged, so UpdateReference
            // carries on and reports whatever lock state the module shows afterwards.
            try
            {
                m_reference.SetExternalReference(external, frequency);
            }
            catch (TimeoutException)
            {
                //ignore
            }
            catch (Exception e)
            {
                LogEvent(EventLogEntryType.Error, "Exception in SetReferenceModule", e);
            }
        }

        /// <summary>
        /// Runs on a pool thread when the 200 ms retry fires; it already holds the lock, so it
        /// sends callbacks directly, and catching every exception keeps it off the timer thread,
        /// where it would end the process.
        /// </summary>
        private void TimerCallback(object state)
        {
            lock (m_serviceSync)
            {
                try
                {
                    if (UpdateReference())
                    {
                        SafelyDoCallbacks(m_status);
                    }
                }
                catch (Exception e)
                {
                    LogEvent(EventLogEntryType.Error, "Exception in TimerCallback", e);
                }
            }
        }

        /// <summary>
        /// Hardware event for the external input appearing or disappearing; clearing the unlock
        /// record gives a newly connected input a fresh try before status is re-evaluated.
        /// </summary>
        private void Event_ExtRefPresentChanged(object sender, EventArgs e)
        {
            lock (m_serviceSync)
            {
                try
                {
                    var extRefPresent = m_reference.ExtRefPresent;
                    m_extRefUnlockOccurred = false;

                    if (UpdateReference())
                    {
                        SafelyDoCallbacks(m_status);
                    }
                }
                catch (Exception exception)
                {
                    LogEvent(EventLogEntryType.Error, "Exception in Event_ExtRefPresentChanged", exception);
                }
            }
        }

        /// <summary>
        /// OR-ing makes an unlock stick: a later relock event leaves the record set, and only
        /// UpdateReference after a new external switch, SetReference or the presence event resets
        /// it.
        /// </summary>
        private void Event_VcxoUnlockChanged(object sender, EventArgs e)
        {
            lock (m_serviceSync)
            {
                try
                {
                    var unlocked = m_reference.VcxoUnlocked;
                    m_extRefUnlockOccurred |= unlocked;

                    if (UpdateReference())
                    {
                        SafelyDoCallbacks(m_status);
                    }
                }
                catch (Exception exception)
                {
                    LogEvent(EventLogEntryType.Error, "Exception in Event_VcxoUnlockChanged", exception);
                }
            }
        }
        # region IDisposable Support

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code.  Put cleanup code in Dispose(bool disposing) below.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Makes a second Dispose a no-op.
        /// </summary>
        private bool m_disposed = false; //To Detect redundant calls

        /// <summary>
        /// Releases only the timer and the event log; the hardware is released by Stop, which the
        /// host calls separately. When disposing is false, the object is only marked disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    //Dispose managed resources.
                    if (m_timer != null)
                    {
                        m_timer.Dispose();
                    }
                    m_timer = null;
                    if (m_eventLog != null)
                    {
                        m_eventLog.Dispose();
                    }
                    m_eventLog = null;
                }
                m_disposed = true;
            }
        }
        #endregion
    }
}
