using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.IO;
using System.Diagnostics;
using System.Xml.XPath;

namespace CommProt
{
    /// <summary>
    /// Base of the bus protocols. Each public method first makes sure the port is connected, and
    /// for device calls that the device's settings are the needed ones. It then hands over to the
    /// protected lower-case method that a protocol implements.
    /// </summary>
    public abstract class ACommProtBase : ICommProtBase, IDisposable
    {
        /// <summary>
        /// Static, so all protocol instances in the process draw ids from this one counter.
        /// </summary>
        static internal UInt32 CurrentDiscoveryId = 30721;

        public ACommProtBase()
        {
            conv = new Conversions();

            AbortTimeConsumingOperation = false;
            CurrentComPortSettings = new ComPortSettings();
            NeededComPortSettings = new ComPortSettings();
            ComPortSettingsTried = new List<ComPortSettingsWithPort>();

            // Starts with one default entry, so a scan always has at least one setting to try.
            ComPortSettingsForScan = new List<ComPortSettings> { new ComPortSettings() };

            IdentifyUsingFactorySerialNumber = false;
            SkipDetailedAttachConfig = false;
            DiagnosticOutputsLevel = 0;

            // The first diagnostic delta counts from construction.
            tsLastDiagnosticMsg = DateTime.Now;

            OfferOnlyNewerFirmwareUpdates = true;
        }

        ~ACommProtBase()
        {
            // The finalizer runs the full Dispose, including the per-port cleanup.
            Dispose();
        }

        //
        // delegates for the callbacks
        //

        public delegate void RequestAttachConfigHandler(ACommProtBase prot, Device device);
        public delegate void RequestUpdateDeviceInfoHandler(ACommProtBase prot, Device device);
        public delegate void RequestOnlineFirmwareFilesCheckHandler(ACommProtBase prot, string hwCode, string productId, UInt32 fwVersionCoded);
        public delegate void TimeConsumingOperationHandler(ACommProtBase prot, TimeConsumingOperationEventArgs args);
        public delegate void FirmwareUpdateProgressHandler(ACommProtBase prot, FirmwareUpdateProgressEventArgs args);
        public delegate void IdentifyDeviceHandler(IdentifyDeviceEventArgs args);
        public delegate string LocalizeStringMethodType(string source);

        //
        // some shared technical working variables
        //

        // the currently registered port
        public string RegisteredPort { get { return (_registeredPort == null ? _lastUsedPort : _registeredPort); } }
        /// <summary>
        /// Null after Disconnect. RegisteredPort then falls back to _lastUsedPort.
        /// </summary>
        private string _registeredPort;
        private string _lastUsedPort;

        // internal use
        private readonly IDictionary<string, DateTime> _lastOnlineFirmwareFilesCheck = new Dictionary<string, DateTime>();

        // hands out unique discovery ids, skipping zero
        internal UInt32 BuildNewDiscoveryId(UInt32 step = 1)
        {
            // Returns the value before the step. For example, current 100 with step 4 returns 100
            // and leaves 104.
            UInt32 discoveryId = CurrentDiscoveryId;
            CurrentDiscoveryId += step;
            // With the default unchecked arithmetic the counter wraps. MaxValue with step 1
            // returns MaxValue, the wrap gives 0, and that is bumped to 1. A larger step can wrap
            // past 0 without hitting it.
            if (CurrentDiscoveryId == 0)
                CurrentDiscoveryId++;
            return discoveryId;
        }


        //
        // callbacks for the client to utilize
        //

        // Callback for getting a query about the needed device configuration
        public event RequestAttachConfigHandler RequestAttachConfig;
        protected void OnRequestAttachConfig(Device device)
        {
            // The handler is copied into a local so that an unsubscribe on another thread between
            // the null check and the call cannot cause a NullReferenceException.
            RequestAttachConfigHandler RequestAttachConfigLocalCopy = RequestAttachConfig;
            if (RequestAttachConfigLocalCopy != null)
                RequestAttachConfigLocalCopy(this, device);
        }

        // Callback for updated device information (via BusScan)
        public event RequestUpdateDeviceInfoHandler RequestUpdateDeviceInfo;
        protected void OnRequestUpdateDeviceInfo(Device device)
        {
            RequestUpdateDeviceInfoHandler RequestUpdateDeviceInfoLocalCopy = RequestUpdateDeviceInfo;
            if (RequestUpdateDeviceInfoLocalCopy != null)
                RequestUpdateDeviceInfoLocalCopy(this, device);
        }

        // Callback for checking the device online for available firmware updates, eg. for touching the update server
        public event RequestOnlineFirmwareFilesCheckHandler RequestOnlineFirmwareFilesCheck;
        protected void OnRequestOnlineFirmwareFilesCheck(string hwCode, string productId, UInt32 fwVersionCoded)
        {
            // do not check the same HWCode again within the last 12 hours
            if (_lastOnlineFirmwareFilesCheck.ContainsKey(hwCode))
                if (DateTime.Now.Subtract(_lastOnlineFirmwareFilesCheck[hwCode]).TotalHours < 12.0)
                    return;
            // The time is stamped before invoking and also when nobody is subscribed, so even an
            // unanswered request blocks that hwCode for 12 hours. productId and fwVersionCoded do
            // not affect the throttle. A null hwCode makes the Dictionary throw
            // ArgumentNullException.
            _lastOnlineFirmwareFilesCheck[hwCode] = DateTime.Now;

            RequestOnlineFirmwareFilesCheckHandler RequestOnlineFirmwareFilesCheckLocalCopy = RequestOnlineFirmwareFilesCheck;
            if (RequestOnlineFirmwareFilesCheckLocalCopy != null)
                RequestOnlineFirmwareFilesCheckLocalCopy(this, hwCode, productId, fwVersionCoded);
        }

        public class TimeConsumingOperationEventArgs : EventArgs
        {
            public Device Device { get; internal set; }
            public Double PercentDone { get; internal set; }
        }
        public event TimeConsumingOperationHandler TimeConsumingOperation;
        protected void OnTimeConsumingOperation(Device device, Double pctDone)
        {
            TimeConsumingOperationHandler h = TimeConsumingOperation;
            if (h != null)
            {
                TimeConsumingOperationEventArgs args = new TimeConsumingOperationEventArgs();
                args.Device = device;
                args.PercentDone = pctDone;
                h(this, args);
            }
        }

        public class FirmwareUpdateProgressEventArgs : EventArgs
        {
            public FirmwareUpdateProcessInfo FirmwareUpdateProcessInfo { get; internal set; }
            public Double PercentDone { get; internal set; }
            public string CurrentActionText { get; internal set; }
        }
        public event FirmwareUpdateProgressHandler FirmwareUpdateProgress;
        protected void OnFirmwareUpdateProgress(FirmwareUpdateProcessInfo fwInfo, Double pctDone, String currentActionText)
        {
            FirmwareUpdateProgressHandler h = FirmwareUpdateProgress;
            if (h != null)
            {
                FirmwareUpdateProgressEventArgs args = new FirmwareUpdateProgressEventArgs();
                args.FirmwareUpdateProcessInfo = fwInfo;
                args.PercentDone = pctDone;
                args.CurrentActionText = LocalizeString(currentActionText); // Note: Localization happens here
                h(this, args);
            }
        }

        public class IdentifyDeviceEventArgs : EventArgs
        {
            public ACommProtBase Protocol { get; internal set; }
            public Device Device { get; internal set; }
            public bool Cancel { get; internal set; }
            public IdentifyDeviceEventArgs()
            {
                this.Cancel = false;
            }
        }
        public event IdentifyDeviceHandler IdentifyDeviceStep1;
        public event IdentifyDeviceHandler IdentifyDeviceStep2;
        public event IdentifyDeviceHandler IdentifyDeviceStep3;
        public event IdentifyDeviceHandler IdentifyDeviceStep4;
        public event IdentifyDeviceHandler IdentifyDeviceStep5;
        protected Boolean OnIdentifyDevice(Int32 stepNr, Device device)
        {
            Boolean allow = true;

            // Step 1 and any unknown step number, such as 0 or 6, use the Step1 handlers.
            IdentifyDeviceHandler h = IdentifyDeviceStep1;
            switch (stepNr)
            {
                // case 1 precedes; defined above already

                case 2:
                    h = IdentifyDeviceStep2;
                    break;

                case 3:
                    h = IdentifyDeviceStep3;
                    break;

                case 4:
                    h = IdentifyDeviceStep4;
                    break;

                case 5:
                    h = IdentifyDeviceStep5;
                    break;

                default:
                    break;
            }

            if (h != null)
            {
                IdentifyDeviceEventArgs args = new IdentifyDeviceEventArgs();
                args.Protocol = this;
                args.Device = device;
                h(args);
                // All handlers of a step share one args object. Cancel has an internal setter, so
                // only code in this assembly can veto. Without handlers the step is allowed.
                if (args.Cancel == true)
                    allow = false;
            }

            return allow;
        }

        //
        // localization
        //

        public LocalizeStringMethodType LocalizeStringMethod;

        // call the (optional) localization method
        public string LocalizeString(string source)
        {
            // Without a localisation method the text passes through unchanged.
            if (LocalizeStringMethod != null)
                return LocalizeStringMethod(source);
            else
                return source;
        }

        //
        // some properties
        //

        // is currently connected
        public Boolean IsConnected { get { return isConnected(); } }

        // abort any time consuming operation as soon as possible (client may set this async; set before querying eg. the busScan)
        public Boolean AbortTimeConsumingOperation { get; set; }

        // for internal checks
        public ComPortSettings CurrentComPortSettings { get; internal set; }

        // this must be set before every method invocation (REALLY!) because there is the "StoredComPortSettings" stuff;
        // do not "misuse" this as artificial setting cache for devices this < device!!!
        public ComPortSettings NeededComPortSettings { get; internal set; }

        // list of ComPorts in Baudrates to pass for scanning to the protocol, most likely newest default first
        public IList<ComPortSettings> ComPortSettingsForScan { get; set; }

        // list of all used ComPorts in Baudrates the protocol scanned as needed, most likely newest default first
        internal IList<ComPortSettingsWithPort> ComPortSettingsTried { get; set; }

        // the maximum time in msecs for all non-flash commands; automatic timeout if not set otherwise to any higher value (in msec)
        public UInt32 CmdTimeoutMSec { get; set; }
        // the maximum time number of retries for all non-flash commands; automatic timeout if not set otherwise to any higher value (in msec)
        public UInt32 CmdTimeoutAutoRetries { get; set; }

        // Do not use BusAddress to identify devices in case of communication problems (eg. when zero)
        public Boolean IdentifyUsingFactorySerialNumber { get; set; }
        
        // Shortcut for QueryDevice() to suppress asking the DeviceInfo (and so prevent the "pull EnTrack into the interactive products list" confirmation eg. when scanning for any device)
        // This takes place either with SkipDetailedAttachConfig and after AttachConfig() or explicit direct calling of GetDeviceName() eg.
        public Boolean SkipDetailedAttachConfig { get; set; }

        // AvailableFirmwares for the different variations, most likely with the newest firmware (file) first
        public IList<FirmwareUpdateDefinition> AvailableFirmwares { get; internal set; }
        // only list firmware warnings in the UI, not if the same or an earlier version is installed
        public Boolean OfferOnlyNewerFirmwareUpdates { get; set; }

        // generate diagnostic output to debug-trace, so into log-file, everything from "0" (= none) to "5" (super-magic-debug impossible to follow)
        // for internal usage only - do not use it in the UI
        public Int32 DiagnosticOutputsLevel { get; set; }
        // used for diagnostic output above
        private DateTime tsLastDiagnosticMsg;

        //
        // abstract or virtual protocol methods to handle the basic interface
        // -> those that not have to be overwritten only provide default implementations to ensure we can raise an exception for unsupported operations
        //

        protected Conversions conv;  // helper class for the protocols

        // a low/high pair of default measurement values per MVClass
        protected class MVLowHigh
        {
            public MeasValue Low { get; set; }
            public MeasValue High { get; set; }

            public MVLowHigh()
            {
                Low = null;
                High = null;
            }

            public override int GetHashCode()
            {
                // base.GetHashCode is per instance, matching Equals. Two pairs with equal Low and
                // High still hash differently.
                int hash = base.GetHashCode();
                if (Low != null)
                    hash = hash * 7 + Low.GetHashCode();
                if (High != null)
                    hash = hash * 7 + High.GetHashCode();
                return hash;
            }

            public override bool Equals(object obj)
            {
                if (obj is MVLowHigh)
                {
                    MVLowHigh other = (MVLowHigh)obj;
                    // base.Equals is reference equality, so this is true only for the same
                    // instance. The Low/High comparison never changes the result on its own.
                    return ((Low == null && other.Low == null) || (Object.Equals(Low, other.Low) && Object.Equals(High, other.High))) && base.Equals(obj);
                }
                return base.Equals(obj);
            }
        }

        #region -------- UI support

        // Checks if the given device -> customer variation -> must provide said sensor/device setting
        public Boolean MayShowUIControl(Device device, String controlId, IDictionary<String, String> attribs)
        {
            return mayShowUIControl(device, controlId, attribs);
        }

        // Checks if the given device -> customer variation -> must provide said sensor/device setting
        protected abstract Boolean mayShowUIControl(Device device, String controlId, IDictionary<String, String> attribs);

        #endregion

        #region -------- comm protocol-define utilization basics

        // The used (predefined) ProtocolId 
        public Int32 GetProtocolId()
        {
            return getProtocolId();
        }

        // The used (predefined) ProtocolId 
        protected abstract Int32 getProtocolId();

        #endregion

        #region -------- connection management

        // Connect
        public void Connect(String portNr)
        {
            // A null port reuses the last port Connect registered. That port survives Disconnect.
            if (portNr == null)
                portNr = _lastUsedPort;
            if (portNr == null)
                throw new System.Exception("Could not connect to an unknown port.");

            // Attach is called every time, even when already connected.
            SerialConnector.Instance.Attach(this, portNr);
            // When already connected, the port fields keep their earlier value and no new
            // initialisation takes place.
            if (IsConnected == false)
            {
                _registeredPort = portNr;
                _lastUsedPort = portNr;

                // hmmmm, this is ugly... -> why must this be done using a base-class accessor again?
                initializeCommunication();
            }
        }

        public void Disconnect()
        {
            terminateCommunication();
            // Only the registered port is cleared. _lastUsedPort stays for Connect(null) and
            // RegisteredPort.
            _registeredPort = null;
        }

        public void Dispose()
        {
            if (DiagnosticOutputsLevel > 3)
                DiagnosticMsg("ACommProtBase::Dispose", "Start");

            // Each distinct port that was ever used gets its protocol state disposed.
            // ensureConnection switches the instance to that port first, disconnecting from the
            // previous one.
            if (ComPortSettingsTried.Count > 0)
            {
                IList<String> allPorts = ComPortSettingsTried.Select(cpsp => cpsp.Port).Distinct().ToList();
                foreach (String port in allPorts)
                {
                    // A failure on one port is swallowed so the remaining ports are still handled.
                    try
                    {
                        ensureConnection(port);
                        disposeProtocolForCurrentComPort();
                    }
                    catch
                    {
                        // hmmmm, can happen if another process alread connected there (or the device was unplugged since)...
                    }
                }
                // After the reset, a second Dispose skips the loop and only disconnects.
                ComPortSettingsTried = new List<ComPortSettingsWithPort>();
            }

            // Disconnect keeps _lastUsedPort, so RegisteredPort still reports the last port after
            // disposal.
            Disconnect();
            // Disposed once: the finalizer does not run it again.
            GC.SuppressFinalize(this);

            if (DiagnosticOutputsLevel > 3)
                DiagnosticMsg("ACommProtBase::Dispose", "Finished");
        }

        protected abstract void disposeProtocolForCurrentComPort();

        protected abstract Boolean isConnected();

        protected virtual void terminateCommunication()
        {
        }

        protected abstract Boolean initializeCommunication();

        #endregion

        #region -------- firmwware update management

        // Clear firmware update list
        public void ClearAvailableFirmwares()
        {
            this.AvailableFirmwares = null;
        }

        // Update firmware update list - accepts files or directories
        public void LoadAvailableFirmwares(String[] pathsOrFilenames)
        {
            // A null array throws NullReferenceException. Each element is handled on its own and
            // all add to the same list.
            foreach (String pathOrFilename in pathsOrFilenames)
                LoadAvailableFirmwares(pathOrFilename);
        }

        // Update firmware update list - accepts files or directories
        public void LoadAvailableFirmwares(String pathOrFilename)
        {
            IList<FirmwareUpdateDefinition> firmwares = null;
            if (this.AvailableFirmwares == null)
                firmwares = new List<FirmwareUpdateDefinition>();
            else
                firmwares = this.AvailableFirmwares;

            try
            {
                if (File.Exists(pathOrFilename))
                {
                    FirmwareUpdateDefinition fwDef = FirmwareUpdateDefinition.CreateFromFile(pathOrFilename, String.Empty);
                    if (fwDef != null)
                        if (!firmwares.Contains(fwDef))                     // Object.Equals()
                        {
                            firmwares.Add(fwDef);
                            this.AvailableFirmwares = firmwares;
                        }
                    // A file path ends here. The list is only assigned when something was added,
                    // so a rejected or duplicate file leaves AvailableFirmwares null if it was
                    // null.
                    return;
                }
                else if (Directory.Exists(pathOrFilename))
                {
                    // Searches the whole tree for extensions of "ef" plus one wildcard character.
                    // Subfolders that cannot be read are skipped, so the others still count.
                    String[] filenames = Directory.GetFiles(pathOrFilename, "*.ef?", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MatchType = MatchType.Win32, AttributesToSkip = 0 });
                    if (filenames == null)
                        return;
                    foreach (String filename in filenames)
                    {
                        FirmwareUpdateDefinition fwDef = FirmwareUpdateDefinition.CreateFromFile(filename, String.Empty);
                        // Duplicates are detected with FirmwareUpdateDefinition.Equals, so loading
                        // the same folder twice adds nothing.
                        if (fwDef != null)
                            if (!firmwares.Contains(fwDef))                     // Object.Equals()
                                firmwares.Add(fwDef);
                    }
                }
            }
            catch
            {
                // hmmmm, is there a problem with the UI?
            }

            // Reached for directories, for paths that do not exist and after a swallowed
            // exception. The list is assigned even when empty, and entries added before an
            // exception are kept.
            this.AvailableFirmwares = firmwares;
        }


        // Perform a firmware update
        public void FirmwareUpdate(FirmwareUpdateDefinition fwToApply, Device device, Boolean multipleDevicesFound)
        {
            // Built from the device's active settings and its list of possible updates. This
            // overload never marks the update as mandatory.
            ComPortSettingsWithPort cps = new ComPortSettingsWithPort(device.Port, device.ComPortSettingsActive);

            FirmwareUpdateProcessInfo fwInfo = new FirmwareUpdateProcessInfo();
            fwInfo.ComPortSettingsWithPort = cps;
            fwInfo.HWCode = device.HWCode;
            fwInfo.IsUpdateMandatory = false;
            fwInfo.SuitableFirmwares = device.FirmwareUpdatePossibleTo;
            fwInfo.Device = device;
            fwInfo.MultipleDevicesFound = multipleDevicesFound;

            FirmwareUpdate(fwToApply, fwInfo);
        }

        // Perform a firmware update
        public void FirmwareUpdate(FirmwareUpdateDefinition fwToApply, FirmwareUpdateProcessInfo fwInfo)
        {
            this.ensureConnection(fwInfo.ComPortSettingsWithPort.Port);
            this.firmwareUpdate(fwToApply, fwInfo);
        }

        // Perform a firmware update
        protected abstract void firmwareUpdate(FirmwareUpdateDefinition fwToApply, FirmwareUpdateProcessInfo fwInfo);

        #endregion

        #region -------- device localization

        // Scan the bus and check for devices
        public IList<Device> Scan(String port, UInt32 scanTimeoutMSec = 0)
        {
            this.ensureConnection(port);

            FirmwareUpdateProcessInfo fwNeeded;
            IList<Device> dev = this.scan(0, out fwNeeded, scanTimeoutMSec);

            // This overload has no out parameter, so a needed firmware is reported as a
            // CommProtExceptionFirmwareUpdate that carries the update's information.
            if (fwNeeded != null)
                throw new CommProtExceptionFirmwareUpdate(this, fwNeeded);

            return dev;
        }

        // Scan the bus and check for devices
        public IList<Device> Scan(String port, out FirmwareUpdateProcessInfo fwNeeded, UInt32 scanTimeoutMSec = 0)
        {
            this.ensureConnection(port);
            return this.scan(0, out fwNeeded, scanTimeoutMSec);
        }

        // Scan the bus and check for a specific amount of devices
        public IList<Device> Scan(String port, Int32 expectedCnt, UInt32 scanTimeoutMSec = 0)
        {
            this.ensureConnection(port);

            FirmwareUpdateProcessInfo fwNeeded;
            IList<Device> dev = this.scan(expectedCnt, out fwNeeded, scanTimeoutMSec);

            if (fwNeeded != null)
                throw new CommProtExceptionFirmwareUpdate(this, fwNeeded);

            return dev;
        }

        // Scan the bus and check for a specific amount of devices
        public IList<Device> Scan(String port, Int32 expectedCnt, out FirmwareUpdateProcessInfo fwNeeded, UInt32 scanTimeoutMSec = 0)
        {
            this.ensureConnection(port);
            return this.scan(expectedCnt, out fwNeeded, scanTimeoutMSec);
        }

        // Scan the bus and check for devices
        protected abstract IList<Device> scan(Int32 expectedCnt, out FirmwareUpdateProcessInfo fwNeeded, UInt32 scanTimeoutMSec);

        // Scan a the bus range and check for devices
        public IList<Device> BusScan(String port, Int32 minBusAddr, Int32 maxBusAddr, out FirmwareUpdateProcessInfo fwNeeded, UInt32 scanTimeoutMSec = 0)
        {
            this.ensureConnection(port);
            return this.busScan(minBusAddr, maxBusAddr, out fwNeeded, scanTimeoutMSec);
        }

        // Scan the bus range and check for devices
        protected abstract IList<Device> busScan(Int32 minBusAddr, Int32 maxBusAddr, out FirmwareUpdateProcessInfo fwNeeded, UInt32 scanTimeoutMSec);

        // Try a simple device discovery
        public Device QueryDevice(String port, Int32 busAddr, String productId, String productVariationId, ComPortSettings cps)
        {
            this.ensureConnection(port);
            // If the link is still not up after ensureConnection, null is returned without asking
            // the protocol.
            if (this.IsConnected)
                return queryDevice(busAddr, productId, productVariationId, cps);
            else
                return null;
        }

        // Try a simple device discovery
        protected abstract Device queryDevice(Int32 busAddr, String productId, String productVariationId, ComPortSettings cps);

        // Try to get the device back after update in the current or a different ComPortSetting
        public Boolean RevitalizeDevice(Device device)
        {
            this.ensureConnection(device);
            return this.revitalizeDevice(device);
        }

        // Try to get the device back after update in the current or a different ComPortSetting
        protected abstract Boolean revitalizeDevice(Device device);
       
        // Check whether this is still the same device
        public void VerifyDeviceAliveAndSameId(Device device)
        {
            this.ensureConnection(device);
            this.verifyDeviceAliveAndSameId(device);
        }

        // Check whether this is still the same device
        protected abstract void verifyDeviceAliveAndSameId(Device device);

        #endregion

        #region -------- serial numbers & comm parameters

        // Get the factory serial number
        public void GetFactorySerialNumber(Device device, out String serial)
        {
            this.ensureConnection(device);
            this.getFactoryOrCustomerSerialNumber(device, true, out serial);
        }

        // Get the customer serial number
        public void GetCustomerSerialNumber(Device device, out String serial)
        {
            this.ensureConnection(device);
            this.getFactoryOrCustomerSerialNumber(device, false, out serial);
        }

        // Set the factory serial number
        public void SetFactorySerialNumber(Device device, String serial)
        {
            this.ensureConnection(device);
            this.setFactoryOrCustomerSerialNumber(device, true, serial);
        }

        // Set the customer serial number
        public void SetCustomerSerialNumber(Device device, String serial)
        {
            this.ensureConnection(device);
            this.setFactoryOrCustomerSerialNumber(device, false, serial);
        }

        protected abstract void getFactoryOrCustomerSerialNumber(Device device, Boolean fromFactory, out String serial);
        protected abstract void setFactoryOrCustomerSerialNumber(Device device, Boolean fromFactory, String serial);

        // Checks whether the given comm parameter may be changed and provides the valid items from the Xml config
        public Boolean MayChangeCommParameters(Device device, String fieldId, out IList<Object> validItems)
        {
            validItems = null;
            // Without a device config, every parameter may be changed and validItems stays null.
            if (device.XmlDataDeviceCfg == null)
                return true;

            XPathNavigator naviCommParams = XmlHelper.AdjustNaviIfNeeded(device.XmlDataDeviceCfg, "//CommProt/CommParameters");

            // The field id is matched case-insensitively. A null id throws NullReferenceException.
            switch (fieldId.ToLower())
            {
                case "busaddress":
                    {
                        String busAddrMin = naviCommParams.GetAttribute("BusAddressMin", String.Empty);
                        String busAddrMax = naviCommParams.GetAttribute("BusAddressMax", String.Empty);
                        if (String.IsNullOrEmpty(busAddrMin) || String.IsNullOrEmpty(busAddrMax))
                            return false;

                        IList<Int32> busAddrRange = new List<Int32>();
                        busAddrRange.Add(Int32.Parse(busAddrMin));
                        busAddrRange.Add(Int32.Parse(busAddrMax));
                        // validItems holds exactly two items, min then max, as a range rather than
                        // a list. For example, BusAddressMin="1" and BusAddressMax="99" give [1,
                        // 99]. Malformed numbers throw from Int32.Parse.
                        validItems = Boxer.List(busAddrRange);
                        return true;
                    }

                case "baudrate":
                    {
                        String baudratesStr = naviCommParams.GetAttribute("Baudrates", String.Empty);
                        IList<Int32> baudrates = new List<Int32>();
                        // For example, Baudrates="9600,19200" with a customer rate of 38400 gives
                        // [9600, 19200, 38400]. Without the attribute it gives [38400] and returns
                        // false.
                        foreach (String baudrate in baudratesStr.Split(new String[] { "," }, StringSplitOptions.RemoveEmptyEntries))
                            if (baudrate.Length > 0)
                                baudrates.Add(Int32.Parse(baudrate));

                        // the current setting is always valid
                        if (!baudrates.Contains(device.ComPortSettingsCustomer.Baudrate))
                            baudrates.Add(device.ComPortSettingsCustomer.Baudrate);

                        validItems = Boxer.List(baudrates);
                        // The result reflects only whether the attribute exists. validItems still
                        // holds at least the current value.
                        return baudratesStr.Length > 0;
                    }

                case "databits":
                    {
                        String databitsStr = naviCommParams.GetAttribute("Databits", String.Empty);
                        IList<Int32> databits = new List<Int32>();
                        foreach (String databit in databitsStr.Split(new String[] { "," }, StringSplitOptions.RemoveEmptyEntries))
                            if (databit.Length > 0)
                                databits.Add(Int32.Parse(databit));

                        if (!databits.Contains(device.ComPortSettingsCustomer.Databits))
                            databits.Add(device.ComPortSettingsCustomer.Databits);

                        validItems = Boxer.List(databits);
                        return databitsStr.Length > 0;
                    }

                case "parity":
                    {
                        String parityStr = naviCommParams.GetAttribute("Parity", String.Empty);
                        IList<Parity> parities = new List<Parity>();
                        foreach (String parity in parityStr.Split(new String[] { "," }, StringSplitOptions.RemoveEmptyEntries))
                            if (parity.Length > 0)
                                parities.Add((Parity)Enum.Parse(typeof(Parity), parity));

                        if (!parities.Contains(device.ComPortSettingsCustomer.Parity))
                            parities.Add(device.ComPortSettingsCustomer.Parity);

                        validItems = Boxer.List(parities);
                        return parityStr.Length > 0;
                    }

                case "stopbits":
                    {
                        String stopbitsStr = naviCommParams.GetAttribute("Stopbits", String.Empty);
                        IList<StopBits> stopbits = new List<StopBits>();
                        foreach (String stopbit in stopbitsStr.Split(new String[] { "," }, StringSplitOptions.RemoveEmptyEntries))
                            if (stopbit.Length > 0)
                                stopbits.Add((StopBits)Enum.Parse(typeof(StopBits), stopbit));

                        if (!stopbits.Contains(device.ComPortSettingsCustomer.Stopbits))
                            stopbits.Add(device.ComPortSettingsCustomer.Stopbits);

                        validItems = Boxer.List(stopbits);
                        return stopbitsStr.Length > 0;
                    }

                // Unknown field ids may not be changed, and validItems stays null.
                default:
                    return false;
            }
        }

        // Change the bus address and the comm port settings of the device
        public void ChangeCommParameters(Device device, Int32 newBusAddr, ComPortSettings newCps)
        {
            this.ensureConnection(device);
            this.changeCommParameters(device, newBusAddr, newCps);
        }

        // Read the customer comm parameters of the device
        public void ReadCustomerCommParameters(Device device)
        {
            this.ensureConnection(device);
            this.readCustomerCommParameters(device);
        }

        protected abstract void changeCommParameters(Device device, Int32 newBusAddr, ComPortSettings newCps);
        protected abstract void readCustomerCommParameters(Device device);

        #endregion

        #region -------- device configuration via Xml

        // Read Xml configuration from XmlDocument (or call default config) for the given instance
        // Used for HideViewMenuEntries, CRD override settings ...
        public void AttachConfig(Device device, XPathNavigator naviDeviceCfg, XPathNavigator naviOverrides = null)
        {
            this.ensureConnection(device);

            // Both navigators are stored first, so the early hook and every read below see them.
            // naviOverrides may stay null.
            device.XmlDataDeviceCfg = naviDeviceCfg;
            device.XmlDataOverrides = naviOverrides;

            this.loadEarlyXmlDeviceConfigSettings(device);

            // Filled from the XML only when nothing has set it already.
            if (String.IsNullOrEmpty(device.ProductClassId))
                device.ProductClassId = XmlHelper.GetAttributeAsString(device.XmlDataDeviceCfg, "ClassId", "//CommProt/Product", String.Empty);

            String unitConvStr = XmlHelper.GetAttributeAsString(device.XmlDataDeviceCfg, "DefaultUnitConversion", "//CommProt/Product", String.Empty);
            // Enum.Parse is case-sensitive, and an unknown strategy name throws out of
            // AttachConfig.
            if (unitConvStr.Length > 0)
                device.UnitConversion = (UnitConversionStrategy)Enum.Parse(typeof(UnitConversionStrategy), unitConvStr);

            // first check for the more precise but error-prone static ProtocolCfg flags...
            String hasDisplay = XmlHelper.GetAttributeAsString(device.XmlDataDeviceCfg, "HasDisplay", "//CommProt/Capabilities", String.Empty);
            // The protocol query for this capability, and for FactoryReset and Reboot below, only
            // runs when the attribute is missing or empty.
            if (!String.IsNullOrEmpty(hasDisplay))
                device.HasDisplayModule = BoolConverter.Parse(hasDisplay);
            else
                device.HasDisplayModule = this.hasDisplay(device);

            // first check for the more precise but error-prone static ProtocolCfg flags...
            String factoryReset = XmlHelper.GetAttributeAsString(device.XmlDataDeviceCfg, "FactoryReset", "//CommProt/Capabilities", String.Empty);
            if (!String.IsNullOrEmpty(factoryReset))
                device.SupportsFactoryReset = BoolConverter.Parse(factoryReset);
            else
                device.SupportsFactoryReset = this.canFactoryReset(device);

            // first check for the more precise but error-prone static ProtocolCfg flags...
            String reboot = XmlHelper.GetAttributeAsString(device.XmlDataDeviceCfg, "Reboot", "//CommProt/Capabilities", String.Empty);
            if (!String.IsNullOrEmpty(reboot))
                device.SupportsReboot = BoolConverter.Parse(reboot);
            else
                device.SupportsReboot = this.canReboot(device);

            String resetCustomerAdjustmentsLimitation = XmlHelper.GetAttributeAsString(device.XmlDataDeviceCfg, "ResetCustomerAdjustmentsLimitation", "//CommProt/Capabilities", String.Empty);
            // When the attribute is absent, the device keeps its current limitation value.
            if (!String.IsNullOrEmpty(resetCustomerAdjustmentsLimitation))
                device.ResetCustomerAdjustmentsLimitation = (ResetCustomerAdjustmentsLimitation)Enum.Parse(typeof(ResetCustomerAdjustmentsLimitation), resetCustomerAdjustmentsLimitation);

            // final check: showing the physical outputs in the main view
            String showAnalogOutputs = XmlHelper.GetAttributeAsString(device.XmlDataDeviceCfg, "ShowDeviceAnalogOutputs", "//CommProt/DeviceInfoView", String.Empty);
            // Only ever switched on here. A false or missing attribute leaves the earlier value in
            // place.
            if (!String.IsNullOrEmpty(showAnalogOutputs) && BoolConverter.Parse(showAnalogOutputs))
                device.ShowDeviceAnalogOutputs = true;

            // check for measurement overrides
            device.LimitDefaultMVCodeRangesByPhysOutputSettings = XmlHelper.GetAttributeAsBoolean(device.XmlDataDeviceCfg, "LimitDefaultMVCodeRangesByPhysOutputSettings", "//CommProt/Measurement", false);

            // now check for the raw ranges...
            IDictionary<MVCode, Boolean> showDeviceMVCodeRanges = null;
            String showDeviceMVCodeRangesStr = XmlHelper.GetAttributeAsString(device.XmlDataDeviceCfg, "ShowDeviceMVCodeRanges", "//CommProt/DeviceInfoView", String.Empty);
            // Three forms are accepted. "true" leaves the table null, meaning all codes. "false"
            // gives an empty table, meaning none. Anything else is a list whose entries are
            // entered with false.
            if (!String.IsNullOrEmpty(showDeviceMVCodeRangesStr))
            {
                if (showDeviceMVCodeRangesStr.Equals("true", StringComparison.InvariantCultureIgnoreCase))
                    // all, no override
                    ;
                else
                {
                    // init for not none
                    showDeviceMVCodeRanges = new Dictionary<MVCode, Boolean>();

                    if (showDeviceMVCodeRangesStr.Equals("false", StringComparison.InvariantCultureIgnoreCase))
                        // none - already initialised
                        ;
                    else
                    {
                        // split for entries
                        String[] mvCodesOrClasses = showDeviceMVCodeRangesStr.Split(new String[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (String mvCodeOrClass in mvCodesOrClasses)
                        {
                            try
                            {
                                // Each entry is tried as a class first, and only if that throws,
                                // as a single code. Entries that fail both ways are skipped. A
                                // code that is already listed makes Add throw and is then dropped
                                // the same way.
                                MVClass mvClass = MVClassHelper.ParseSafe(mvCodeOrClass);
                                IEnumerator<MVCode> mvCodeEnumerator = MVEnumerator.GetCodesOfClass(mvClass);
                                while (mvCodeEnumerator.MoveNext())
                                    showDeviceMVCodeRanges.Add(mvCodeEnumerator.Current, false);
                            }
                            catch
                            {
                                try
                                {
                                    MVCode mvCode = MVCodeHelper.ParseSafe(mvCodeOrClass, true);
                                    showDeviceMVCodeRanges.Add(mvCode, false);
                                }
                                catch
                                {
                                    // nothing, only a user/xml error
                                }
                            }
                        }
                    }
                }
            }
            device.ShowDeviceMVCodeRanges = showDeviceMVCodeRanges;

            #region general measurement ranges
            IDictionary<MVClass, MVLowHigh> mvClassRangeCodes = new Dictionary<MVClass, MVLowHigh>();

            // this is also a basic setting but needs the PhysOutputs to be queried before
            String defaultMVCodeRangesStr = XmlHelper.GetAttributeAsString(device.XmlDataDeviceCfg, "DefaultMVCodeRanges", "//CommProt/Measurement", String.Empty);

            // Entries are comma separated, each a code with an optional "[min..max]" part. Numbers
            // therefore cannot use a comma as decimal separator and are parsed invariant, with a
            // dot.
            String[] minMaxEnt = defaultMVCodeRangesStr.Split(new String[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            IDictionary<MVCode, Limit<double>> defaultMVCodeRanges = new Dictionary<MVCode, Limit<double>>();
            foreach (String minMax in minMaxEnt)
            {
                try
                {
                    String minMaxValue = StringHelper.GetSubstringInsideOf("[", "]", minMax);
                    MVCode mvCode = MVCodeHelper.ParseSafe(minMax, true);

                    MVClass mvClass = MVEnumerator.GetClass(mvCode);
                    MVLowHigh mlh = null;
                    // The class entry is created even for a code without a range, so the
                    // conversion pass always finds its class. The pair stays empty until some code
                    // of that class brings a range.
                    if (!mvClassRangeCodes.TryGetValue(mvClass, out mlh))
                    {
                        mlh = new MVLowHigh();
                        mvClassRangeCodes[mvClass] = mlh;
                    }

                    double minValue = 0;
                    double maxValue = 0;
                    // If the bracket part is empty or does not split into exactly two values (for
                    // example "..50"), min and max stay 0. The conversion pass below then derives
                    // them. A negative bound such as "-10..50" still splits into two parts.
                    if (minMaxValue.Length > 0)
                    {
                        String[] separateMinMax = minMaxValue.Split(new String[] { ".." }, StringSplitOptions.RemoveEmptyEntries);
                        if (separateMinMax.Count() == 2)      // else invalid entry
                        {
                            minValue = DoubleConverter.ParseInvariantCulture(separateMinMax[0]);
                            maxValue = DoubleConverter.ParseInvariantCulture(separateMinMax[1]);
                            // Only the first code in a class that has an explicit range becomes
                            // the class reference pair. Later codes of the same class keep their
                            // own range but never replace the pair. For example,
                            // "A[0..10],B[5..20]" in one class makes A's 0..10 the reference.
                            if (mlh.Low == null)
                            {
                                // again a hack :)
                                mlh.Low = new MeasValue(mvCode, MVOrigin.Any, minValue);
                                mlh.High = new MeasValue(mvCode, MVOrigin.Any, maxValue);
                            }
                        }
                    }
                    // A repeated code makes Add throw, and the catch drops the repeat, so the
                    // first entry is kept. A repeat can still have set the class reference pair
                    // above before the throw.
                    defaultMVCodeRanges.Add(mvCode, new Limit<double>(minValue, maxValue));  // must be done later
                }
                catch (Exception)
                {
                    // some warning or so?
                }
            }

            // move to the "to convert" table
            IDictionary<MVCode, Limit<double>> mvCodesToConvert = new Dictionary<MVCode, Limit<double>>();
            // The copy is needed because the loop below writes back into defaultMVCodeRanges[key],
            // and writing to a Dictionary while enumerating it throws InvalidOperationException.
            // The copy is enumerated, and the original is written.
            foreach (KeyValuePair<MVCode, Limit<double>> mvCodeRange in defaultMVCodeRanges)
                mvCodesToConvert.Add(mvCodeRange.Key, new Limit<double>(mvCodeRange.Value.Lower, mvCodeRange.Value.Upper));

            // convert eg. if 0 to AirPres__PSI we already have defined AirPres__MBAR
            foreach (KeyValuePair<MVCode, Limit<double>> mvCodeRange in mvCodesToConvert)
            {
                Limit<double> range = mvCodeRange.Value;
                // A range of exactly 0..0 means "not given". The code then takes its range from
                // the reference pair of its class. An explicit "[0..0]" in the XML is treated the
                // same way and gets re-derived.
                if (range == null || (range.Lower == 0.0 && range.Upper == 0.0))
                {
                    // missing explicit configured or default code for this class?!?
                    MVClass mvClass = MVEnumerator.GetClass(mvCodeRange.Key);

                    MVLowHigh mlh = null;
                    if (mvClassRangeCodes.TryGetValue(mvClass, out mlh))    // should never fail, but who knows...
                    {
                        if (mlh == null || mlh.Low == null)
                        {
                            // no default code for this class is configured; check whether there's a backup-bunkle, eg. between CO2 and CO2Raw
                            if (mvClass == MVClass.CO2 || mvClass == MVClass.CO2Raw)
                            {
                                // CO2 and CO2Raw stand in for each other. When one class has no
                                // reference pair, the other class's pair is used. If the other
                                // class is not in the table either, the code is skipped and keeps
                                // 0..0.
                                if (mvClass == MVClass.CO2)
                                    mvClass = MVClass.CO2Raw;
                                else
                                    mvClass = MVClass.CO2;

                                if (mvClassRangeCodes.TryGetValue(mvClass, out mlh))
                                {
                                    if (mlh != null)
                                    {
                                        // Copies of the partner class's pair under this code; the
                                        // partner's own pair keeps its code for the later codes.
                                        MVLowHigh partner = mlh;
                                        mlh = new MVLowHigh();
                                        if (partner.Low != null)
                                            mlh.Low = new MeasValue(mvCodeRange.Key, partner.Low.Origin, partner.Low.Value);
                                        if (partner.High != null)
                                            mlh.High = new MeasValue(mvCodeRange.Key, partner.High.Origin, partner.High.Value);
                                        // and continue at the default case...
                                    }
                                }
                                else
                                {
                                    // we probably missed a variable! :(
                                    continue;       // go to the next element in the for / go to the next uncovered MVCode
                                }
                            }
                        }

                        // The class reference is converted into this code's unit. For example,
                        // with "AirPres__MBAR[0..1100],AirPres__PSI" the PSI entry becomes about
                        // 0..15.95, since 1100 mbar × 0.0145038 is about 15.95 psi. If either
                        // conversion yields null, the entry stays at 0..0.
                        if (mlh != null && mlh.Low != null)
                        {
                            // found a default MVCode, so convert to the needed
                            MeasValue low;
                            this.conv.ConvertMeasValueIfNeeded(mvCodeRange.Key, mlh.Low, out low);

                            MeasValue high;
                            this.conv.ConvertMeasValueIfNeeded(mvCodeRange.Key, mlh.High, out high);

                            if (low != null && high != null)
                                defaultMVCodeRanges[mvCodeRange.Key] = new Limit<double>(low.Value, high.Value);
                        }
                    }
                }
                else
                {
                    // has already defined ranges and has not to be recalculated...
                }
            }

            // store for all later applications of any override
            Device.DoLoadOverrides doLoadOverridesMVC = (dev, naviOverride) => this.LoadMVCodeRanges(dev, naviOverride, defaultMVCodeRanges);
            // contains also an override grabber
            device.ForAllApplicableOverrideSections("./MVCodeRanges", doLoadOverridesMVC);

            // The MVCodeRanges overrides have already changed these Limit objects in place, or
            // added codes that give both bounds, before the table is stored as the defaults.
            device.DefaultMVCodeRanges = defaultMVCodeRanges;

            // clone for the devices' limits,
            device.DeviceMVCodeRanges = new Dictionary<MVCode, Limit<double>>();
            // Each device range gets its own Limit object, so later changes through
            // UpdateDeviceMVCodeRanges leave DefaultMVCodeRanges as they are.
            foreach (KeyValuePair<MVCode, Limit<double>> mvCodeRange in defaultMVCodeRanges)
                device.DeviceMVCodeRanges.Add(mvCodeRange.Key, new Limit<double>(mvCodeRange.Value.Lower, mvCodeRange.Value.Upper));
            #endregion

            #region number formats

            XPathNavigator naviNumberFormats = XmlHelper.AdjustNaviIfNeeded(device.XmlDataDeviceCfg, "//NumberFormats");

            this.LoadNumberFormats(device, naviNumberFormats);

            // Override sections run after the base section and write to the same MVCodeProps, so
            // an override wins for the attributes it gives.
            Device.DoLoadOverrides doLoadOverridesNumberFormat = (dev, naviOverride) => this.LoadNumberFormats(dev, naviOverride);
            device.ForAllApplicableOverrideSections("./NumberFormats", doLoadOverridesNumberFormat);

            #endregion

            // Hidden menu entries come from the base section only. No override pass follows.
            XPathNavigator naviHideViewMenuEntries = XmlHelper.AdjustNaviIfNeeded(device.XmlDataDeviceCfg, "//HideViewMenuEntries");

            // store defaults for all uses
            LoadHideViewMenuEntries(device, naviHideViewMenuEntries);

            // fine-tune configuration including any overrides (the protocol subclasses do not have to provide this method)
            if (!this.SkipDetailedAttachConfig)
                this.attachConfig(device);           // eg. MVCodes with localized strings and so on...
        }

        // Hook for protocol specific settings that must be loaded early from the Xml device config
        protected virtual void loadEarlyXmlDeviceConfigSettings(Device device)
        {
            // nothing default to do
        }

        // Protocol specific fine-tuning of the configuration
        protected abstract void attachConfig(Device device);

        // Load the number formats of the given Xml section
        protected void LoadNumberFormats(Device device, XPathNavigator navi)
        {
            XPathNodeIterator itNumberFormats = navi.SelectChildren("NumberFormat", String.Empty);
            foreach (XPathNavigator elemNumberFormat in itNumberFormats)
            {
                String mvCodeStr = elemNumberFormat.GetAttribute("MVCode", String.Empty);
                String optionalDecimals = elemNumberFormat.GetAttribute("OptionalDecimals", String.Empty);
                String fixedDecimals = elemNumberFormat.GetAttribute("FixedDecimals", String.Empty);

                if (String.IsNullOrEmpty(mvCodeStr))
                    continue;

                MVCode mvCode = MVCodeHelper.ParseSafe(mvCodeStr, true);
                MVCodeProps mvCodeProps = device.LookupOrCreateMVCodeProps(mvCode);
                // Only attributes that are present replace a value. An override with only
                // FixedDecimals keeps the base OptionalDecimals. Malformed numbers throw from
                // Int32.Parse.
                if (!String.IsNullOrEmpty(optionalDecimals))
                    mvCodeProps.FormatOptionalDecimals = Int32.Parse(optionalDecimals);
                if (!String.IsNullOrEmpty(fixedDecimals))
                    mvCodeProps.FormatFixedDecimals = Int32.Parse(fixedDecimals);
            }
        }

        // Load the MVCode ranges of the given Xml section into the given ranges
        protected void LoadMVCodeRanges(Device device, XPathNavigator navi, IDictionary<MVCode, Limit<double>> defaultMVCodeRanges)
        {
            XPathNodeIterator itRanges = navi.SelectChildren("MVCodeRange", String.Empty);
            foreach (XPathNavigator elemRange in itRanges)
            {
                String mvCodeStr = elemRange.GetAttribute("MVCode", String.Empty);
                String minStr = elemRange.GetAttribute("Min", String.Empty);
                String maxStr = elemRange.GetAttribute("Max", String.Empty);

                if (String.IsNullOrEmpty(mvCodeStr))
                    continue;

                // NaN marks a bound the XML does not give.
                Double min = Double.NaN;
                Double max = Double.NaN;
                MVCode mvCode = MVCodeHelper.ParseSafe(mvCodeStr, true);
                if (!String.IsNullOrEmpty(minStr))
                    min = DoubleConverter.ParseInvariantCulture(minStr);
                if (!String.IsNullOrEmpty(maxStr))
                    max = DoubleConverter.ParseInvariantCulture(maxStr);

                // For a known code, only the given bound changes. For example, Min="-20" on 0..100
                // gives -20..100. An unknown code is added only when both Min and Max are present.
                if (defaultMVCodeRanges.ContainsKey(mvCode))
                {
                    // only override what is given
                    Limit<double> range = defaultMVCodeRanges[mvCode];
                    if (!Double.IsNaN(min))
                        range.Lower = min;
                    if (!Double.IsNaN(max))
                        range.Upper = max;
                }
                else if (!Double.IsNaN(min) && !Double.IsNaN(max))
                    defaultMVCodeRanges.Add(mvCode, new Limit<double>(min, max));
            }
        }

        // Load the view menu entries to hide of the given Xml section
        protected void LoadHideViewMenuEntries(Device device, XPathNavigator navi)
        {
            XPathNodeIterator itEntries = navi.SelectChildren("HideViewMenuEntry", String.Empty);
            foreach (XPathNavigator elemEntry in itEntries)
            {
                String viewId = elemEntry.GetAttribute("ViewId", String.Empty);
                String fromFW = elemEntry.GetAttribute("FromFW", String.Empty);
                String toFW = elemEntry.GetAttribute("ToFW", String.Empty);
                String appCmdLineParams = elemEntry.GetAttribute("AppCmdLineParams", String.Empty);
                String displayModule = elemEntry.GetAttribute("DisplayModule", String.Empty);

                if (String.IsNullOrEmpty(viewId))
                    continue;

                // Several entries with the same ViewId share one condition set. Firmware ranges
                // accumulate, while AppCmdLineParams and DisplayModule keep the last value read.
                HideViewConds conds = device.LookupOrCreateHideViewConditions(viewId);

                UInt32? fromFW_ui = null;
                UInt32? toFW_ui = null;
                if (!String.IsNullOrEmpty(fromFW))
                    fromFW_ui = Device.BuildFirmwareVersionCoded(fromFW);
                if (!String.IsNullOrEmpty(toFW))
                    toFW_ui = Device.BuildFirmwareVersionCoded(toFW);
                // A one-sided range passes null for the missing side.
                if (fromFW_ui.HasValue || toFW_ui.HasValue)
                    conds.AddFWVersionRange(fromFW_ui, toFW_ui);

                if (!String.IsNullOrEmpty(appCmdLineParams))
                    conds.AppCmdLineParams = appCmdLineParams;

                if (!String.IsNullOrEmpty(displayModule))
                    conds.DisplayModule = displayModule;
            }
        }

        // Refresh the default and device ranges from the device and re-apply the overrides
        protected void UpdateDefaultMVCodeRanges(Device device)
        {
            if (device.DefaultMVCodeRanges != null)
            {
                foreach (KeyValuePair<MVCode, Limit<double>> mvCodeRange in device.DefaultMVCodeRanges)
                {
                    Double min = 0;
                    Double max = 0;
                    // Every code is queried as a Factory range for probe 0. Codes the protocol
                    // answers with false keep their values. Exceptions are not caught here, unlike
                    // in GetMeasValueRange.
                    if (this.getMeasValueRange(device, 0, mvCodeRange.Key, RangeType.Factory, out min, out max))
                    {
                        mvCodeRange.Value.Lower = min;
                        mvCodeRange.Value.Upper = max;
                    }
                }

                // The overrides are re-applied after the device values, so XML bounds win over
                // what the device reports.
                Device.DoLoadOverrides doLoadOverridesDefault = (dev, naviOverride) => this.LoadMVCodeRanges(dev, naviOverride, device.DefaultMVCodeRanges);
                device.ForAllApplicableOverrideSections("./MVCodeRanges", doLoadOverridesDefault);
            }

            // Refreshed separately, because after AttachConfig the device ranges hold their own
            // Limit objects.
            if (device.DeviceMVCodeRanges != null)
            {
                foreach (KeyValuePair<MVCode, Limit<double>> mvCodeRange in device.DeviceMVCodeRanges)
                {
                    Double min = 0;
                    Double max = 0;
                    if (this.getMeasValueRange(device, 0, mvCodeRange.Key, RangeType.Factory, out min, out max))
                    {
                        mvCodeRange.Value.Lower = min;
                        mvCodeRange.Value.Upper = max;
                    }
                }

                Device.DoLoadOverrides doLoadOverridesDevice = (dev, naviOverride) => this.LoadMVCodeRanges(dev, naviOverride, device.DeviceMVCodeRanges);
                device.ForAllApplicableOverrideSections("./MVCodeRanges", doLoadOverridesDevice);
            }
        }

        // Set the device range of the given MVCode and re-apply the overrides
        protected void UpdateDeviceMVCodeRanges(Device device, MVCode mvCode, Double min, Double max)
        {
            // Does nothing until AttachConfig has built the device ranges.
            if (device.DeviceMVCodeRanges == null)
                return;

            try
            {
                // First throws InvalidOperationException when the code is missing. The catch turns
                // that into an add.
                Limit<double> range = device.DeviceMVCodeRanges.First(i => i.Key == mvCode).Value;
                range.Lower = min;
                range.Upper = max;
            }
            catch
            {
                // not yet known, so add it
                device.DeviceMVCodeRanges.Add(new KeyValuePair<MVCode, Limit<double>>(mvCode, new Limit<double>(min, max)));
            }

            // The overrides are re-applied after the update, so an XML bound for this code
            // replaces the value just set.
            Device.DoLoadOverrides doLoadOverridesMVC = (dev, naviOverride) => this.LoadMVCodeRanges(dev, naviOverride, device.DeviceMVCodeRanges);
            device.ForAllApplicableOverrideSections("./MVCodeRanges", doLoadOverridesMVC);
        }

        #endregion

        #region -------- device configuration

        // ensure, that communication works
        public void EnsureConnection(String port)
        {
            this.ensureConnection(port);
        }

        // Get the device name or fill the device info
        public String GetDeviceName(Device device)
        {
            // The protocol is asked only while no name is cached. Afterwards the cached name is
            // returned without touching the port.
            if (device.DeviceName == null)
            {
                this.ensureConnection(device);
                String name = this.getDeviceName(device);
                // The protocol call may already have filled DeviceName itself, and that value is
                // kept.
                if (device.DeviceName == null)      // else we already got it elsewhere
                    device.DeviceName = name;
            }

            return device.DeviceName;
        }

        // Get the device name
        protected abstract String getDeviceName(Device device);

        // Set the device name or fill the device info
        public void SetDeviceName(Device device, String name)
        {
            this.ensureConnection(device);
            this.setDeviceName(device, name);
        }

        // Set the device name
        protected abstract void setDeviceName(Device device, String name);

        // Get the measurements capabilites for the given device
        public IList<Probe> GetMeasCapabilities(Device device, MVOrigin mvOrigin)
        {
            this.ensureConnection(device);
            return this.getMeasCapabilities(device, mvOrigin);
        }

        // Set the measurements capabilites for the given device
        public void SetMeasCapabilities(Device device, IList<MVCode> mvCodesToEnable)
        {
            this.ensureConnection(device);
            this.setMeasCapabilities(device, mvCodesToEnable);
        }

        // Get the measurements capabilites for the given device
        protected abstract IList<Probe> getMeasCapabilities(Device device, MVOrigin mvOrigin);

        // Set the measurements capabilites for the given device
        protected abstract void setMeasCapabilities(Device device, IList<MVCode> mvCodesToEnable);

        public Boolean IsMeasValueSupported(Device device, MVType mvType, int probeId, MVCode mvCode, MVOrigin mvOrigin)
        {
            this.ensureConnection(device);
            return this.isMeasValueSupported(device, mvType, probeId, mvCode, mvOrigin);
        }

        protected abstract Boolean isMeasValueSupported(Device device, MVType mvType, int probeId, MVCode mvCode, MVOrigin mvOrigin);

        public MeasValue GetMeasValue(Device device, MVType mvType, int probeId, MVCode mvCode, MVOrigin mvOrigin)
        {
            this.ensureConnection(device);
            return this.getMeasValue(device, mvType, probeId, mvCode, mvOrigin, 0);
        }

        public MeasValue GetMeasValue(Device device, MVType mvType, int probeId, MVCode mvCode, MVOrigin mvOrigin, UInt32 allowAge)
        {
            this.ensureConnection(device);
            return this.getMeasValue(device, mvType, probeId, mvCode, mvOrigin, allowAge);
        }

        protected abstract MeasValue getMeasValue(Device device, MVType mvType, int probeId, MVCode mvCode, MVOrigin mvOrigin, UInt32 allowAge);

        public Boolean GetMeasValueRange(Device device, Int32 probeId, MVCode mvCode, RangeType rangeType, out Double min, out Double max)
        {
            this.ensureConnection(device);

            // Both start at 0 so every path leaves them assigned. When the result is false, do not
            // rely on them, because the protocol call below may have written to them before
            // returning false.
            min = 0; max = 0;
            if (device.LimitDefaultMVCodeRangesByPhysOutputSettings)
            {
                // limit measuring ranges if the physical outputs are limited by the firmware
                IList<PhysOutput> physOutputs = this.getPhysicalOutputs(device);
                foreach (PhysOutput physOutput in physOutputs)
                {
                    if (physOutput is AnalogOutput)
                    {
                        AnalogOutput analogOutput = (AnalogOutput)physOutput;
                        // Any analog output in the same class qualifies, whatever its unit. Its
                        // range is converted into the requested code. For example, an output in
                        // AirPres__MBAR serves a request for AirPres__PSI.
                        if (MVEnumerator.IsMemberOf(analogOutput.Code, MVEnumerator.GetClass(mvCode)))
                        {
                            // The break leaves only the switch, not the foreach, so a failed
                            // conversion moves on to the next analog output. Custom ranges never
                            // take this path and fall through to the protocol.
                            switch (rangeType)
                            {
                                case RangeType.Factory:
                                    MeasValue minMeasValue;
                                    MeasValue maxMeasValue;
                                    if (this.conv.ConvertMeasValueIfNeeded(mvCode, new MeasValue(analogOutput.Code, MVOrigin.Measured, analogOutput.MVRange.Min), out minMeasValue) &&
                                        this.conv.ConvertMeasValueIfNeeded(mvCode, new MeasValue(analogOutput.Code, MVOrigin.Measured, analogOutput.MVRange.Max), out maxMeasValue))
                                    {
                                        min = minMeasValue.Value;
                                        max = maxMeasValue.Value;
                                        // The range is also stored as the device range, and the
                                        // overrides are re-applied there. The stored value can
                                        // therefore differ from the min/max returned here when the
                                        // XML overrides this code.
                                        UpdateDeviceMVCodeRanges(device, mvCode, min, max);
                                        return true;
                                    }
                                    break;

                                case RangeType.Custom:
                                default:
                                    // not allowed for the limiting physOutput, so ignore
                                    break;
                            }
                        }
                    }
                }
            }

            // Any exception from the protocol counts as "range unknown". The lookup then goes on
            // to the stored defaults and the built-in air pressure limits.
            try
            {
                if (this.getMeasValueRange(device, probeId, mvCode, rangeType, out min, out max))
                {
                    return true;
                }
            }
            catch
            {
                // protocol does not know it; maybe the device limits it
            }

            if (rangeType == RangeType.Factory)
            {
                Limit<Double> limit;
                if (device.DefaultMVCodeRanges != null && device.DefaultMVCodeRanges.TryGetValue(mvCode, out limit))
                {
                    min = limit.Lower;
                    max = limit.Upper;
                    return true;
                }
            }

            // calling the derived class again will not result in another value
            switch (mvCode)
            {
                // Last resort for air pressure only. The PSI upper bound is the mbar upper bound
                // converted: 400000 × 0.0145038 is about 5801.51. Every other code ends with
                // false.
                case MVCode.AirPres__MBAR:
                    min = 1;
                    max = 400000;
                    return true;
                case MVCode.AirPres__PSI:
                    min = 1;
                    max = 5801.509587603752;
                    return true;
            }

            return false;
        }

        protected abstract Boolean getMeasValueRange(Device device, Int32 probeId, MVCode mvCode, RangeType rangeType, out Double min, out Double max);

        public void TriggerMeasurement(Device device)
        {
            this.ensureConnection(device);
            this.triggerMeasurement(device);
        }

        protected abstract void triggerMeasurement(Device device);

        // Get the minimum required wait time for taking a measurement again
        public UInt32 GetMinimumMeasInterval(Device device)
        {
            this.ensureConnection(device);
            return this.getMinimumMeasInterval(device);
        }

        // Get the maximum cache time in msec for taking a measurement again
        public UInt32 GetCacheMeasValsMSec(Device device)
        {
            this.ensureConnection(device);
            return this.getCacheMeasValsMSec(device);
        }

        protected abstract UInt32 getMinimumMeasInterval(Device device);
        protected abstract UInt32 getCacheMeasValsMSec(Device device);


        // Get the physical outputs capabilities for the given device
        public IList<PhysOutput> GetPhysicalOutputs(Device device)
        {
            this.ensureConnection(device);
            return this.getPhysicalOutputs(device);
        }

        // Set the physical output parameters for the given device
        public Boolean SetPhysicalOutput(Device device, PhysOutput output)
        {
            this.ensureConnection(device);

            return this.setPhysicalOutput(device, output);
        }

        // Set the physical output parameters for the given device
        protected abstract Boolean setPhysicalOutput(Device device, PhysOutput output);

        // Scan for physically intelligent probes
        protected abstract IList<Probe> scanForIntelligentProbes(Device device, Int32 probesToScan, Boolean factorySerialNumber = false);

        // Get a list of supported physical output ports
        protected virtual IList<PhysOutput> getPhysicalOutputs(Device device)
        {
            // Once cached, the list is never re-read here. Setting device.PhysicalOutputs to null
            // forces a fresh query.
            if (device.PhysicalOutputs != null)
            {
                // raised for every PhysicalOutputs-Access of all kind,
                // so here caching to speed up a little...
                return (device.PhysicalOutputs);
            }

            // Ports are numbered from 1. The loop condition N > id - 1 is the same as id <= N, so
            // N = 3 visits 1, 2 and 3. A Type other than Analog, Relais or Pulse (compared
            // case-insensitively) adds nothing.
            IList<PhysOutput> outputs = new List<PhysOutput>();
            Int32 physOutputCnt = getPhysicalOutputCountFromXmlPhysOutputsSection(device);
            // An empty result is returned without storing it in device.PhysicalOutputs, so a
            // device with no outputs re-reads the XML on every call.
            if (physOutputCnt == 0)
                return (outputs);

            // Opens the link before the pre-processing hook so the hook can query the device. If
            // the instance is already connected, Connect does not re-initialise.
            Connect(device.Port);       // for query all types in getPhysicalOutput_PreProcessing() at least!

            // hook for porting if meaningful and needed...
            // here are function like getting the restricting MVCodes, which would be best retrieved here...
            getPhysicalOutputs_PreProcessing(device, physOutputCnt);

            // LOOP : for all physical outputs
            for (Int32 physOutputPortId = 1; physOutputCnt > physOutputPortId - 1; physOutputPortId++)
            {
                // port type defintion of this PhysicalOutputPortDescription is selected from ProtocolCfg.XML depending on the device Firmware features
                Int32 hwPortId;
                String xmlType;
                getPhysicalOutputTypeFromXml(device, physOutputPortId, out hwPortId, out xmlType);

                // found an analog output...
                if (xmlType.Equals("Analog", StringComparison.InvariantCultureIgnoreCase))
                    getPhysicalOutputs_AnalogOutput(device, physOutputPortId, hwPortId, outputs);

                // found a relais output...
                if (xmlType.Equals("Relais", StringComparison.InvariantCultureIgnoreCase))
                    getPhysicalOutputs_RelaisOutput(device, physOutputPortId, hwPortId, outputs);

                // found a pulse output...
                if (xmlType.Equals("Pulse", StringComparison.InvariantCultureIgnoreCase))
                    getPhysicalOutputs_PulseOutput(device, physOutputPortId, hwPortId, outputs);
            }

            // Post-processing runs before the sort. The handlers may add outputs in any order or
            // more than one per port, so the cached list is ordered by PortId afterwards.
            getPhysicalOutputs_PostProcessing(device, physOutputCnt, outputs);

            // sort the ouput by its PortId
            device.PhysicalOutputs = outputs.OrderBy(x => x.PortId).ToList();

            return (device.PhysicalOutputs);
        }

        //
        // the output port getters that have to be implemented in the concrete protocol classes
        //

        protected virtual void getPhysicalOutputs_AnalogOutput(Device device, Int32 portId, Int32 hwPortId, IList<PhysOutput> outputs)
        {
        }

        protected virtual void getPhysicalOutputs_RelaisOutput(Device device, Int32 portId, Int32 hwPortId, IList<PhysOutput> outputs)
        {
        }

        protected virtual void getPhysicalOutputs_PulseOutput(Device device, Int32 portId, Int32 hwPortId, IList<PhysOutput> outputs)
        {
        }

        // called before querying physical output ports
        protected virtual void getPhysicalOutputs_PreProcessing(Device device, Int32 outputCnt)
        {
        }

        protected virtual void getPhysicalOutputs_PostProcessing(Device device, Int32 outputCnt, IList<PhysOutput> outputs)
        {
        }

        //
        // utilities to ease the work on the xml-cfg-files
        //

        // This returns system-specific how many physical output ports are available
        internal static Int32 getPhysicalOutputCountFromXmlPhysOutputsSection(Device device)
        {
            String xpath = "//CommProt";
            XPathNavigator naviItemScope = XmlHelper.AdjustNaviIfNeeded(device.XmlDataDeviceCfg, xpath);

            // does not pick up the correct item if one claims becomes invalid, 
            // because the caller then may go on with the obsolete one...
            XPathNodeIterator itFW = naviItemScope.SelectChildren("PhysOutputs", String.Empty);

            // The first PhysOutputs section whose firmware range contains the device version wins.
            // Both bounds are inclusive, and a missing bound is open.
            foreach (XPathNavigator elemType in itFW)
            {
                // optional application dependent dependencies as "from" FW
                String fromFW = elemType.GetAttribute("FromFW", String.Empty);

                // optional setting of lower value
                String toFW = elemType.GetAttribute("ToFW", String.Empty);

                UInt32? fromFW_ui = null;
                UInt32? toFW_ui = null;
                if (!String.IsNullOrEmpty(fromFW))
                    fromFW_ui = Device.BuildFirmwareVersionCoded(fromFW);
                if (!String.IsNullOrEmpty(toFW))
                    toFW_ui = Device.BuildFirmwareVersionCoded(toFW);

                if (fromFW_ui.HasValue && device.FirmwareVersionCoded < fromFW_ui)
                    continue;

                if (toFW_ui.HasValue && device.FirmwareVersionCoded > toFW_ui)
                    continue;

                // A section without Output children counts as 0, the same as having no matching
                // section at all.
                return (XmlHelper.GetChildCount(elemType, "Output", "") ?? 0);
            }

            return (0);        // the default
        }

        //
        internal static XPathNavigator getPhysicalOutputSectionNavi(Device device, Int32 portId)
        {
            String xpathBase = "//CommProt";
            XPathNavigator naviItemScope = XmlHelper.AdjustNaviIfNeeded(device.XmlDataDeviceCfg, xpathBase);

            // does not pick up the correct item if one claims becomes invalid, 
            // because the caller then may go on with the obsolete one...
            XPathNodeIterator itFW = naviItemScope.SelectChildren("PhysOutputs", String.Empty);

            foreach (XPathNavigator elemType in itFW)
            {
                // optional application dependent dependencies as "from" FW
                String fromFW = elemType.GetAttribute("FromFW", String.Empty);

                // optional setting of lower value
                String toFW = elemType.GetAttribute("ToFW", String.Empty);

                UInt32? fromFW_ui = null;
                UInt32? toFW_ui = null;
                if (!String.IsNullOrEmpty(fromFW))
                    fromFW_ui = Device.BuildFirmwareVersionCoded(fromFW);
                if (!String.IsNullOrEmpty(toFW))
                    toFW_ui = Device.BuildFirmwareVersionCoded(toFW);

                if (fromFW_ui.HasValue && device.FirmwareVersionCoded < fromFW_ui)
                    continue;

                if (toFW_ui.HasValue && device.FirmwareVersionCoded > toFW_ui)
                    continue;

                // The port number is inserted unquoted, so XPath compares @PortId numerically. "2"
                // and "02" both match portId 2.
                xpathBase = String.Format("Output[@PortId={0}]", portId);

                naviItemScope = XmlHelper.AdjustNaviIfNeeded(elemType, xpathBase);

                break;
            }

            // If no PhysOutputs section matches the firmware version, the //CommProt navigator
            // comes back unchanged. Callers then read HWPortId and Type from that element.
            return (naviItemScope);
        }

        //
        internal void getPhysicalOutputTypeFromXml(Device device, Int32 portId, out Int32 hwPortId, out String xmlType)
        {
            XPathNavigator naviItemScope = getPhysicalOutputSectionNavi(device, portId);

            String hwPortIdStr = naviItemScope.GetAttribute("HWPortId", String.Empty);
            // Without HWPortId, the hardware port id equals the logical port id from the loop.
            if (String.IsNullOrEmpty(hwPortIdStr))
                hwPortId = portId;
            else
                hwPortId = Int32.Parse(hwPortIdStr);

            // A missing Type gives an empty string, which none of the type branches accept, so the
            // port adds no output.
            xmlType = naviItemScope.GetAttribute("Type", String.Empty);
        }

        #endregion

        #region -------- device probes & settings

        // Scan for physically intelligent probes
        public IList<Probe> ScanForIntelligentProbes(Device device, Int32 probesToScan, Boolean factorySerialNumber = false)
        {
            this.ensureConnection(device);

            return scanForIntelligentProbes(device, probesToScan, factorySerialNumber);
        }

        #endregion

        #region -------- device settings

        // Reset the devices to factory settings
        public void FactoryReset(Device device)
        {
            this.ensureConnection(device);
            this.factoryReset(device);
            // Cached measurement values no longer match the device after the reset. If
            // factoryReset throws, they are kept.
            device.LastMeasVals = null;
        }

        // if a display module is available
        protected abstract Boolean hasDisplay(Device device);

        // Reset the devices to factory settings
        protected abstract void factoryReset(Device device);

        // if factory reset is supported
        protected abstract Boolean canFactoryReset(Device device);

        // Reboot the device
        public void Reboot(Device device)
        {
            this.ensureConnection(device);
            this.reboot(device);
        }

        // Reboot the device
        protected abstract void reboot(Device device);

        // if reboot is supported
        protected abstract Boolean canReboot(Device device);

        //
        // Get the air pressure value
        public MeasValue GetAirPressure(Device device)
        {
            this.ensureConnection(device);
            return this.getAirPressure(device);
        }

        //
        // Set the air pressure value
        public void SetAirPressure(Device device, MeasValue value)
        {
            this.ensureConnection(device);
            this.setAirPressure(device, value);
        }

        //
        // Get the auto adjustment cycle time value
        public TimeSpanObj GetAutoAdjustmentCycleTime(Device device)
        {
            this.ensureConnection(device);
            return this.getAutoAdjustmentCycleTime(device);
        }

        //
        // Set the auto adjustment cycle time value
        public void SetAutoAdjustmentCycleTime(Device device, TimeSpanObj value)
        {
            this.ensureConnection(device);
            this.setAutoAdjustmentCycleTime(device, value);
        }

        //
        // Get the output freeze time value
        public TimeSpanObj GetOutputFreezeTime(Device device)
        {
            this.ensureConnection(device);
            return this.getOutputFreezeTime(device);
        }

        //
        // Set the output freeze time value
        public void SetOutputFreezeTime(Device device, TimeSpanObj value)
        {
            this.ensureConnection(device);
            this.setOutputFreezeTime(device, value);
        }

        //
        // Get the humidity sensor properties
        //
        public Boolean GetHumiditySensorProperties(Device device, out Double capacity76, out Double coefficient)
        {
            this.ensureConnection(device);
            return this.getHumiditySensorProperties(device, out capacity76, out coefficient);
        }

        //
        // Set the humidity sensor properties
        public void SetHumiditySensorProperties(Device device, Double capacity76, Double coefficient)
        {
            this.ensureConnection(device);
            this.setHumiditySensorProperties(device, capacity76, coefficient);
        }

        //
        // Get the humidity sensor offset and gain
        public Boolean GetHumiditySensorOffsetGain(Device device, out Double offset, out Double gain)
        {
            this.ensureConnection(device);
            return this.getHumiditySensorOffsetGain(device, out offset, out gain);
        }

        //
        // Set the humidity sensor offset and gain
        public void SetHumiditySensorOffsetGain(Device device, Double offset, Double gain)
        {
            this.ensureConnection(device);
            this.setHumiditySensorOffsetGain(device, offset, gain);
        }

        //
        // Get the temperatur sensor properties
        public Boolean GetTemperatureSensorProperties(Device device, Byte index, out Double r0, out Double coefficient)
        {
            this.ensureConnection(device);
            return this.getTemperatureSensorProperties(device, index, out r0, out coefficient);
        }

        //
        // Set the temperatur sensor properties
        public void SetTemperatureSensorProperties(Device device, Byte index, Double r0, Double coefficient)
        {
            this.ensureConnection(device);
            this.setTemperatureSensorProperties(device, index, r0, coefficient);
        }

        //
        // Get the temperatur sensor resistance offset
        public Boolean GetTemperatureSensorResistanceOffset(Device device, out Double offset)
        {
            this.ensureConnection(device);
            return this.getTemperatureSensorResistanceOffset(device, out offset);
        }

        //
        // Set the temperatur sensor resistance offset
        public void SetTemperatureSensorResistanceOffset(Device device, Double offset)
        {
            this.ensureConnection(device);
            this.setTemperatureSensorResistanceOffset(device, offset);
        }

        //
        // Get the auto recovery duration value
        public Boolean GetAutoRecoveryDuration(Device device, DurationType type, out TimeSpanObj value, out Boolean enabled)
        {
            this.ensureConnection(device);
            return this.getAutoRecoveryDuration(device, type, out value, out enabled);
        }

        //
        // Set the auto recovery duration value
        public void SetAutoRecoveryDuration(Device device, DurationType type, TimeSpanObj value, Boolean enabled)
        {
            this.ensureConnection(device);
            this.setAutoRecoveryDuration(device, type, value, enabled);
        }

        //
        // Get the auto recovery humidity trigger value
        public Boolean GetAutoRecoveryHumidityTriggerValue(Device device, out MeasValue value, out Boolean enabled)
        {
            this.ensureConnection(device);
            return this.getAutoRecoveryHumidityTriggerValue(device, out value, out enabled);
        }

        //
        // Set the auto recovery humidity trigger value
        public void SetAutoRecoveryHumidityTriggerValue(Device device, MeasValue value, Boolean enabled)
        {
            this.ensureConnection(device);
            this.setAutoRecoveryHumidityTriggerValue(device, value, enabled);
        }

        //
        // Get water content parameters A and B
        public Boolean GetWaterContentParametersAB(Device device, out Double paramA, out Double paramB)
        {
            this.ensureConnection(device);
            return this.getWaterContentParametersAB(device, out paramA, out paramB);
        }

        //
        // Set water content parameters A and B
        public void SetWaterContentParametersAB(Device device, Double paramA, Double paramB)
        {
            this.ensureConnection(device);
            this.setWaterContentParametersAB(device, paramA, paramB);
        }

        //
        // Get water content parameters C1 to C4
        public Boolean GetWaterContentParametersC1ToC4(Device device, out Double paramC1, out Double paramC2, out Double paramC3, out Double paramC4)
        {
            this.ensureConnection(device);
            return this.getWaterContentParametersC1ToC4(device, out paramC1, out paramC2, out paramC3, out paramC4);
        }

        //
        // Set water content parameters C1 to C4
        public void SetWaterContentParametersC1ToC4(Device device, Double paramC1, Double paramC2, Double paramC3, Double paramC4)
        {
            this.ensureConnection(device);
            this.setWaterContentParametersC1ToC4(device, paramC1, paramC2, paramC3, paramC4);
        }

        //
        // Get the current oil name
        public String GetOilName(Device device)
        {
            this.ensureConnection(device);
            return this.getOilName(device);
        }

        //
        // Set the desired oil name
        public void SetOilName(Device device, String name)
        {
            this.ensureConnection(device);
            this.setOilName(device, name);
        }

        //
        // Get sorption isotherm
        public Boolean GetSorptionIsotherm(Device device, out Double a0, out Double a1, out Double a2, out Double a3, out Double a4, out MeasValue temp)
        {
            this.ensureConnection(device);
            return this.getSorptionIsotherm(device, out a0, out a1, out a2, out a3, out a4, out temp);
        }

        //
        // Set sorption isotherm
        public void SetSorptionIsotherm(Device device, Double a0, Double a1, Double a2, Double a3, Double a4, MeasValue temp)
        {
            this.ensureConnection(device);
            this.setSorptionIsotherm(device, a0, a1, a2, a3, a4, temp);
        }

        // the sensor setting accessors of the concrete protocols
        protected abstract MeasValue getAirPressure(Device device);
        protected abstract void setAirPressure(Device device, MeasValue value);
        protected abstract TimeSpanObj getAutoAdjustmentCycleTime(Device device);
        protected abstract void setAutoAdjustmentCycleTime(Device device, TimeSpanObj value);
        protected abstract TimeSpanObj getOutputFreezeTime(Device device);
        protected abstract void setOutputFreezeTime(Device device, TimeSpanObj value);
        protected abstract Boolean getHumiditySensorProperties(Device device, out Double capacity76, out Double coefficient);
        protected abstract void setHumiditySensorProperties(Device device, Double capacity76, Double coefficient);
        protected abstract Boolean getHumiditySensorOffsetGain(Device device, out Double offset, out Double gain);
        protected abstract void setHumiditySensorOffsetGain(Device device, Double offset, Double gain);
        protected abstract Boolean getTemperatureSensorProperties(Device device, Byte index, out Double r0, out Double coefficient);
        protected abstract void setTemperatureSensorProperties(Device device, Byte index, Double r0, Double coefficient);
        protected abstract Boolean getTemperatureSensorResistanceOffset(Device device, out Double offset);
        protected abstract void setTemperatureSensorResistanceOffset(Device device, Double offset);
        protected abstract Boolean getAutoRecoveryDuration(Device device, DurationType type, out TimeSpanObj value, out Boolean enabled);
        protected abstract void setAutoRecoveryDuration(Device device, DurationType type, TimeSpanObj value, Boolean enabled);
        protected abstract Boolean getAutoRecoveryHumidityTriggerValue(Device device, out MeasValue value, out Boolean enabled);
        protected abstract void setAutoRecoveryHumidityTriggerValue(Device device, MeasValue value, Boolean enabled);
        protected abstract Boolean getWaterContentParametersAB(Device device, out Double paramA, out Double paramB);
        protected abstract void setWaterContentParametersAB(Device device, Double paramA, Double paramB);
        protected abstract Boolean getWaterContentParametersC1ToC4(Device device, out Double paramC1, out Double paramC2, out Double paramC3, out Double paramC4);
        protected abstract void setWaterContentParametersC1ToC4(Device device, Double paramC1, Double paramC2, Double paramC3, Double paramC4);
        protected abstract String getOilName(Device device);
        protected abstract void setOilName(Device device, String name);
        protected abstract Boolean getSorptionIsotherm(Device device, out Double a0, out Double a1, out Double a2, out Double a3, out Double a4, out MeasValue temp);
        protected abstract void setSorptionIsotherm(Device device, Double a0, Double a1, Double a2, Double a3, Double a4, MeasValue temp);

        //
        // Allow setting a device to factory calibration
        public Boolean IsCustomerCalibrationSupported(Device device, MVClass mvClass, Boolean hideGlobalIfAnyOtherAvailable = true)
        {
            this.ensureConnection(device);
            return this.isCustomerCalibrationSupported(device, mvClass, hideGlobalIfAnyOtherAvailable);
        }

        public Boolean IsCustomerCalibrated(Device device, MVClass mvClass, out DateTime? dateOfCalibration, Boolean hideGlobalIfAnyOtherAvailable = true)
        {
            this.ensureConnection(device);
            return this.isCustomerCalibrated(device, mvClass, out dateOfCalibration, hideGlobalIfAnyOtherAvailable);
        }

        public void ResetCustomerCalibration(Device device, MVClass mvClass)
        {
            this.ensureConnection(device);
            this.resetCustomerCalibration(device, mvClass);
            // Cleared after the reset because the earlier values were taken under the old
            // calibration.
            device.LastMeasVals = null;
        }

        //
        // Allow checking for supported Auto-Adjustments for the SensorProbes
        // See MVEnumerator.AutoAdjustable for MVClasses to include
        public IList<MVClass> GetAutoAdjustmentSupportedMVClasses(Device device)
        {
            this.ensureConnection(device);
            return this.getAutoAdjustmentSupportedMVClasses(device);
        }

        // Allow checking whether auto adjustment is supported or not
        public Boolean IsAutoAdjustmentSupported(Device device, MVClass mvClass)
        {
            this.ensureConnection(device);
            return this.isAutoAdjustmentSupported(device, mvClass);
        }

        // Allow checking whether auto is running or not
        public Boolean IsAutoAdjusting(Device device, MVClass mvClass)
        {
            this.ensureConnection(device);
            return this.isAutoAdjusting(device, mvClass);
        }

        // Allow starting an auto adjustment
        public Boolean StartAutoAdjustment(Device device, MVClass mvClass)
        {
            this.ensureConnection(device);
            return this.startAutoAdjustment(device, mvClass);
        }

        //
        // Measurement interval
        //
        public MinMax<Double> GetMeasurementIntervalRange(Device device, MVClass mvClass)
        {
            this.ensureConnection(device);
            return this.getMeasurementIntervalRange(device, mvClass);
        }

        //
        // Measurement interval
        //
        public IList<KeyValuePair<MVClass, Double>> GetMeasurementIntervals(Device device)
        {
            this.ensureConnection(device);
            return this.getMeasurementIntervals(device);
        }

        //
        // Set measurement interval
        // GetMeasurementIntervals() for current
        // GetMeasurementIntervalRange() for min/max
        public Boolean SetMeasurementIntervals(Device device, IList<KeyValuePair<MVClass, Double>> measIntv)
        {
            this.ensureConnection(device);
            return this.setMeasurementIntervals(device, measIntv);
        }

        // Allow setting a device to factory calibration
        protected abstract Boolean isCustomerCalibrationSupported(Device device, MVClass mvClass, Boolean hideGlobalIfAnyOtherAvailable = true);
        protected abstract Boolean isCustomerCalibrated(Device device, MVClass mvClass, out DateTime? dateOfCalibration, Boolean hideGlobalIfAnyOtherAvailable = true);
        protected abstract void resetCustomerCalibration(Device device, MVClass mvClass);

        // Checking for supported auto-adjustment
        protected abstract IList<MVClass> getAutoAdjustmentSupportedMVClasses(Device device);
        protected abstract Boolean isAutoAdjustmentSupported(Device device, MVClass mvClass);

        // Checking whether an auto-adjustment is running atm
        // Idea: May have a custom timeout how long to wait before automatically showing it's "done"?
        // Actually: Is all too difficult. Let the device be in auto-adjust mode forever if this happens.
        protected abstract Boolean isAutoAdjusting(Device device, MVClass mvClass);

        // Start an auto-adjustment
        protected abstract Boolean startAutoAdjustment(Device device, MVClass mvClass);

        // For all Setter/Getter defaults use C-like: The caller has to check/set that error codes are not provided ;)
        protected abstract MinMax<Double> getMeasurementIntervalRange(Device device, MVClass mvClass);
        protected abstract IList<KeyValuePair<MVClass, Double>> getMeasurementIntervals(Device device);
        protected abstract Boolean setMeasurementIntervals(Device device, IList<KeyValuePair<MVClass, Double>> measIntv);

        public void SetResponseTimeJumper(Device device, Jumper jumper)
        {
            this.ensureConnection(device);
            this.setResponseTimeJumper(device, jumper);
        }

        /// <summary>
        /// Default for protocols without this setting: calling it throws NotSupportedException,
        /// after the public wrapper has already connected.
        /// </summary>
        protected virtual void setResponseTimeJumper(Device device, Jumper jumper)
        {
            throw new NotSupportedException();
        }

        // API not final
        public IList<Jumper> GetResponseTimeJumper(Device device)
        {
            this.ensureConnection(device);
            return this.getResponseTimeJumper(device);
        }

        protected virtual IList<Jumper> getResponseTimeJumper(Device device)
        {
            throw new NotSupportedException();
        }

        public void SetDisplaySettings(Device device, DisplaySettings settings)
        {
            this.ensureConnection(device);
            this.setDisplaySetting(device, settings);
        }

        protected virtual void setDisplaySetting(Device device, DisplaySettings settings)
        {
            throw new NotSupportedException();
        }

        // API not final
        public DisplaySettings GetDisplaySettings(Device device)
        {
            this.ensureConnection(device);
            return this.getDisplaySettings(device);
        }

        protected virtual DisplaySettings getDisplaySettings(Device device)
        {
            throw new NotSupportedException();
        }

        public void SetCrossSection(Device device, Double crossSection)
        {
            this.ensureConnection(device);
            this.setCrossSection(device, crossSection);
        }

        protected virtual void setCrossSection(Device device, Double crossSection)
        {
            throw new NotSupportedException();
        }

        // API not final
        public Double GetCrossSection(Device device)
        {
            this.ensureConnection(device);
            return this.getCrossSection(device);
        }

        protected virtual Double getCrossSection(Device device)
        {
            throw new NotSupportedException();
        }

        public Double GetSensorCableLength(Device device, Int32 probeId)
        {
            this.ensureConnection(device);
            return this.getSensorCableLength(device, probeId);
        }

        protected virtual Double getSensorCableLength(Device device, Int32 probeId)
        {
            throw new NotSupportedException();
        }

        public void SetSensorCableLength(Device device, Int32 probeId, Double cableLength)
        {
            this.ensureConnection(device);
            this.setSensorCablelength(device, probeId, cableLength);
        }

        protected virtual void setSensorCablelength(Device device, Int32 probeId, Double cableLength)
        {
            throw new NotSupportedException();
        }

        public MinFlow GetMinimalFlow(Device device, Int32 probeId)
        {
            this.ensureConnection(device);
            return this.getMinimalFlow(device, probeId);
        }

        protected virtual MinFlow getMinimalFlow(Device device, Int32 probeId)
        {
            throw new NotSupportedException();
        }

        public void SetMinimalFlow(Device device, Int32 probeId, MinFlow minFlow)
        {
            this.ensureConnection(device);
            this.setMinimalFlow(device, probeId, minFlow);
        }

        protected virtual void setMinimalFlow(Device device, Int32 probeId, MinFlow minFlow)
        {
            throw new NotSupportedException();
        }

        public MediaCorrection GetMediaCorrection(Device device, Int32 probeId)
        {
            this.ensureConnection(device);
            return this.getMediaCorrection(device, probeId);
        }

        protected virtual MediaCorrection getMediaCorrection(Device device, Int32 probeId)
        {
            throw new NotSupportedException();
        }

        public void SetMediaCorrection(Device device, Int32 probeId, MediaCorrection mediaCorrection, XPathDocument xPathDoc)
        {
            this.ensureConnection(device);
            this.setMediaCorrection(device, probeId, mediaCorrection, xPathDoc);
        }

        protected virtual void setMediaCorrection(Device device, Int32 probeId, MediaCorrection mediaCorrection, XPathDocument XPathDoc)
        {
            throw new NotSupportedException();
        }

        public IList<ExternalTransmitter> GetExternalTransmitterList(Device device)
        {
            this.ensureConnection(device);
            return this.getExternalTransmitterList(device);
        }

        /// <summary>
        /// Default is an empty list rather than an exception, unlike the other optional settings.
        /// </summary>
        protected virtual IList<ExternalTransmitter> getExternalTransmitterList(Device device)
        {
            return new List<ExternalTransmitter>();
        }

        public void SetExternalTransmitter(Device device, ExternalTransmitter transmitter)
        {
            this.ensureConnection(device);
            this.setExternalTransmitter(device, transmitter);
        }

        /// <summary>
        /// Default silently ignores the request.
        /// </summary>
        protected virtual void setExternalTransmitter(Device device, ExternalTransmitter transmitter)
        {
        }

        #endregion

        #region -------- backup & restore

        public BackupRestoreData Backup(Device device, BackupRestoreMode mode)
        {
            this.ensureConnection(device);
            return this.backup(device, mode);
        }

        public void Restore(Device device, BackupRestoreData data)
        {
            // Restores in Full mode when no mode is given.
            Restore(device, data, BackupRestoreMode.Full);
        }

        public void Restore(Device device, BackupRestoreData data, BackupRestoreMode mode)
        {
            this.ensureConnection(device);
            this.restore(device, data, mode);
        }


        protected abstract BackupRestoreData backup(Device device, BackupRestoreMode mode);

        protected abstract void restore(Device device, BackupRestoreData data, BackupRestoreMode mode);

        #endregion

        #region -------- multi point calibration

        public MultiPtCalData MultiPointCalibrationInit(Device device, MVClass mvClass, Int32 calibrationType, int numberOfPoints)
        {
            this.ensureConnection(device);

            return multiPointCalibrationInit(device, mvClass, calibrationType, numberOfPoints);
        }

        public void MultiPointCalibrationSetPoint(MultiPtCalData mpcd, Int32 pointNumber, MeasValue reference, MeasValue measured)
        {
            this.ensureConnection(mpcd.Device);
            multiPointCalibrationSetPoint(mpcd, pointNumber, reference, measured);
            // Cleared after each point and again after finalizing, since the device's values
            // change with the calibration.
            mpcd.Device.LastMeasVals = null;
        }

        public void MultiPointCalibrationFinalize(MultiPtCalData mpcd)
        {
            this.ensureConnection(mpcd.Device);
            multiPointCalibrationFinalize(mpcd);
            mpcd.Device.LastMeasVals = null;
        }

        // protocol product Cfg flags define the min/max required points for the reference device
        // and types
        protected abstract MultiPtCalData multiPointCalibrationInit(Device device, MVClass mvClass, Int32 calibrationType, int numberOfPoints);

        protected abstract void multiPointCalibrationSetPoint(MultiPtCalData mpcd, Int32 pointNumber, MeasValue reference, MeasValue measured);

        protected abstract void multiPointCalibrationFinalize(MultiPtCalData mpcd);

        #endregion

        #region -------- device communication via HW

        // Call to ensure that the communcation gets established and stays established
        private void ensureConnection(String port)
        {
            this.ensureConnection(port, null);
        }

        // Call to ensure that the communcation gets established and stays established with the given device parameters
        private void ensureConnection(Device device)
        {
            this.ensureConnection(device.Port, device);
        }

        // Call to ensure that the communcation gets established and stays established
        private void ensureConnection(String port, Device device)
        {
            // String.Equals treats two nulls as equal. After Disconnect, _registeredPort is null,
            // so any non-null port takes this branch.
            if (String.Equals(port, this._registeredPort) == false)
            {
                // second, different device than the last used
                this.Disconnect();
            }

            // fight against cable changes with multi-device scenarios...
            if (device != null)
            {
                // The device's active settings become the needed ones before any connect below.
                // The pair is also recorded so that Dispose later visits this port.
                this.NeededComPortSettings = device.ComPortSettingsActive;
                rememberTriedComPortSettings(port, device.ComPortSettingsActive);
            }

            // The extra Disconnect clears _registeredPort. Connect only registers a port and
            // initialises when IsConnected is false.
            if (this.IsConnected == false)
            {
                // in case of recycling a protocol instance; happens in BusAdapter after profile changes in BusScan()...
                this.Disconnect();

                this.Connect(port);
            }
        }

        //
        protected virtual void ensureNeededComPortSettings(ComPortSettings cps)
        {
            this.NeededComPortSettings = cps;
            rememberTriedComPortSettings(this.RegisteredPort, cps);

            // Communication is restarted only when the settings differ, using
            // ComPortSettings.Equals. Terminate must come before initialize.
            if (NeededComPortSettings.Equals(CurrentComPortSettings) == false)
            {
                terminateCommunication();
                initializeCommunication();
            }
        }

        //
        // This protocols usage is allowed in the last ComPortSettings
        protected void rememberTriedComPortSettings(String port, ComPortSettings cps)
        {
            // Without a port (nothing registered and nothing used yet), nothing is recorded.
            if (port == null)
                return;

            ComPortSettingsWithPort cpsp = new ComPortSettingsWithPort(port, cps);
            // Each port and settings pair is kept once, relying on ComPortSettingsWithPort.Equals.
            // Dispose reduces this list to distinct ports.
            if (!ComPortSettingsTried.Contains(cpsp))
                ComPortSettingsTried.Add(cpsp);     // yuppi, appended ;)
        }

        #endregion

        #region -------- CM 1.x migration

        // same method as in UI Main.cs ... :(
        public Double Round(Double value)
        {
            // Because Math.Round will by default round to the nearest even digit (round halfs towards even numbers), which is truly an advanced method, but some people might want to round away from zero. 
            return Math.Round(value, MidpointRounding.AwayFromZero);
        }

        #endregion

        #region -------- diagnostic support

        /// <summary>
        /// The format is time, then the milliseconds since the previous message rounded and padded
        /// to five digits, then caller and text. For example, 42.6 ms gives "[00043]". Gaps over
        /// 99999 ms just get more digits.
        /// </summary>
        protected void DiagnosticMsg(String caller, String msg)
        {
            // lovely time differences in trace-output
            DateTime now = DateTime.Now;
            // all is without new-lines, as the UI-trace adds them (and log-file ones, too?)
            System.Diagnostics.Trace.TraceInformation(
                    now.ToString("HH:mm:ss.fff") + " [" + String.Format("{0:00000}", now.Subtract(this.tsLastDiagnosticMsg).TotalMilliseconds) + "] - " +
                    caller + ": " + msg);
            // The timestamp is taken after tracing, so time spent writing the trace does not count
            // toward the next delta.
            this.tsLastDiagnosticMsg = DateTime.Now;
        }

        #endregion
    }
}
