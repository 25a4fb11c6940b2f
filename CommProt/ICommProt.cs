using System;
using System.Collections.Generic;
using System.Xml.XPath;

namespace CommProt
{
    //===============================================================================

    public enum DisplayMode
    {
        /// <summary>
        /// Off is 0 and so is default(DisplayMode), so an unassigned display mode reads as off. The
        /// explicit numbers fix what each integer means when cast back to this enum.
        /// </summary>
        Off = 0,
        /// <summary>
        /// The integers are not line counts: OneLineAlternating takes 2, so TwoLines is 3 and
        /// ThreeLines is 4. Do not derive the number of lines by casting a value to int.
        /// </summary>
        OneLine = 1,
        OneLineAlternating = 2,
        TwoLines = 3,
        ThreeLines = 4,
        /// <summary>
        /// Number of values shown at once (EE31 display bits 0-4, written and read).
        /// </summary>
        SINGLE_VALUE = 5,
        TWO_VALUES_TOP = 6,
        THREE_VALUES_TOP = 7,
        FOUR_VALUES = 8,
        FIVE_VALUES = 9
    }

    /// <summary>
    /// Normal is 0, so an unassigned orientation reads as Normal.
    /// </summary>
    public enum DisplayOrientation
    {
        Normal = 0,
        UpsideDown = 1
    }

    /// <summary>
    /// Unknown is 0 and so is the default value. A source that was never set is therefore told
    /// apart from the three real sources.
    /// </summary>
    public enum SettingSource
    {
        Unknown = 0,
        DeviceConfigFile = 1, // getting, to verify wether the settings were overtaken correctly.
        ReportedByDevice = 2, // getting, prepared to enable user reports in easy mode
        AppDecision = 3, // setting
    }

    /// <summary>
    /// Undefined is 0, so a unit system that was never set is not taken for SI.
    /// </summary>
    public enum SIUSUnit
    {
        Undefined = 0,
        SI = 1,
        US = 2
    }

    /// <summary>
    /// No value has an explicit number, so the names take 0 to 5 in declaration order: LeaveAsIs is
    /// 0 and FixedUS is 5. Inserting or reordering a name shifts every later integer, which changes
    /// the meaning of any stored or cast integer. LeaveAsIs is also what an unassigned variable of
    /// this type holds.
    /// </summary>
    public enum UnitConversionStrategy
    {
        LeaveAsIs,
        DeviceSetting,
        DeviceOverLanguageSetting,
        LanguageSetting,
        FixedSI,
        FixedUS
    }

    /// <summary>
    /// The byte base type lets any value from 0 to 255 cast to DurationType without error, even
    /// with no name behind it. For example, (DurationType)4 is accepted; use Enum.IsDefined to
    /// reject such values.
    /// </summary>
    public enum DurationType : byte
    {
        /// <summary>
        /// INVALID is 0, and 0 is also default(DurationType). A duration type that was never set
        /// therefore reads as INVALID rather than silently selecting Heating.
        /// </summary>
        INVALID = 0,
        Heating = 1,
        Recovery = 2,
        Interval = 3,
        AutoRecovery_Initial = 4,
        AutoRecovery_CheckInterval = 5,
        AutoRecovery_Max = 6,
    }

    //===============================================================================

    public interface ICommProtBase : IDisposable
    {
        /// <summary>
        /// Each BeMS device supports a bunch of different USER interface screens. This includes also the display of certain
        /// elements which are NOT supported by the device at all. As PCSoftControl can install additional extensions but do
        /// not know about the actual UI support of the devices, this call can be used to ask the device about a certain, concrete screen element.
        /// <para>If this call returns false, than a device
        /// normally does not know about element. If this call returns true, the device supports displaying this element.</para>
        /// </summary>
        bool MayShowUIControl(Device device, string controlId, IDictionary<String, String> attribs);

        void Connect(string newPortNr);

        /// <summary>
        /// Returns 0 if not initialized.
        /// </summary>
        int GetProtocolId();

        /// <summary>
        /// <para>SHOULD be implemented, but might not work (e.g. needed when no devices present)!</para>
        /// <para>Tries to query/reveal/scan all presently connected devices. In addition, a notification about firmware updates may be
        /// triggered directly after the scan if necessary. The notification is either triggered inside this method or a subsequent communication
        /// call.</para>
        /// <para>Hint: Using expectedCnt to count not just any device but devices with exactly the same protocol is not always supported.</para>
        /// </summary>
        /// <param name="port">The serial port or USB port to connect to</param>
        /// <param name="scanTimeoutMSec">Optional. Default 0 causes our internal defined timeout to be used.</param>
        IList<Device> Scan(String port, uint scanTimeoutMSec = 0);

        /// <summary>
        /// <para>SHOULD be implemented, but might not work (e.g. needed when no devices present)!</para>
        /// <para>Like Scan(String port) but ... see further explanation there. This version is used with out-parameter FirmwareUpdateProcessInfo. If
        /// this version is used, the notification about required firmware updates is not triggered automatically inside this method but
        /// must be handled by the calling instance (PCSoftControl).</para>
        /// </summary>
        /// <param name="port">The serial port or USB port to connect to</param>
        /// <param name="fwNeeded">Type FirmwareUpdateProcessInfo. Contains information about firmware update requirements.</param>
        /// <param name="scanTimeoutMSec">Optional. Default 0 causes our internal defined timeout to be used.</param>
        IList<Device> Scan(String port, out FirmwareUpdateProcessInfo fwNeeded, uint scanTimeoutMSec = 0);

        /// <summary>
        /// <para>Might be implemented. Otherwise behaviour is undefined. No side effects expected.</para>
        /// <para>Like Scan(String port) but would stop scanning after a given amount of devices found. This might be useful especially
        /// in USB communication, where scanning for non-existing devices takes a long time. Normally, you use this version only if you know
        /// the amount of devices you expect inside the given PC/System - e.g. because your customer told you so because he knows how many
        /// devices of the same type he has bought.</para>
        /// <para>Of course, the implementor of this method must do his best to keep on his knowledge about the CORRECT amount of devices
        /// actually found phisically connected. The scan should only abort once this count of devices has been found. 
        /// [Hint: Using expectedCnt to count not just any device but devices with exactly the same protocol is not always supported.]</para>
        /// </summary>
        /// <param name="port">The serial port or USB port to connect to</param>
        /// <param name="expectedCnt">Expected count of devices matching the below given protocol</param>
        /// <param name="scanTimeoutMSec">Optional. Default 0 causes our internal defined timeout to be used.</param>
        IList<Device> Scan(String port, int expectedCnt, uint scanTimeoutMSec = 0);

        /// <summary>
        /// <para>Might be implemented. Otherwise behaviour is undefined. No side effects expected.</para>
        /// <para>Like Scan(String port, int expectedCnt) but ... see further explanation there. This version is used with out-parameter FirmwareUpdateProcessInfo. If
        /// this version is used, the notification about required firmware updates is not triggered automatically inside this method but
        /// must be handled by the calling instance (PCSoftControl).</para>
        /// </summary>
        /// <param name="port">The serial port or USB port to connect to</param>
        /// <param name="expectedCnt">Expected count of devices matching the below given protocol</param>
        /// <param name="fwNeeded">Type FirmwareUpdateProcessInfo. Contains information about firmware update requirements.</param>
        /// <param name="scanTimeoutMSec">Optional. Default 0 causes our internal defined timeout to be used.</param>
        IList<Device> Scan(String port, int expectedCnt, out FirmwareUpdateProcessInfo fwNeeded, uint scanTimeoutMSec = 0);

        /// <summary>
        /// Scans through the bus. Be aware of settings max timeouts & max busaddrs, as switching to a new busaddr with USB communication may take much time. 
        /// Starts scanning with the given parameter minBusAddr and ends scanning once maxBusAddr is scanned or scanTimeout is expired.
        /// Scanning explicitely even looks into busaddr-switched-off part here (call only in engineer mode!).
        /// <para>Note that this operation can only be performed in case there is only one instance per protocol allowed to reside 
        /// in one PCSoftControl or another application which uses the CommProt dll's (that is, calling SetEngineerMode(true)
        /// at least twice with possibly different PortnameOrInet address is NOT ALLOWED).</para>
        /// <para>The nessesary SetEngineerMode implementation is NOT possible with our App (e.g. PCSoftControl.exe) which primarily
        /// restricts using only one communication port at the same time (controlling both RS232 and USB is not possible).</para>
        /// </summary>
        /// <param name="port">The serial port or USB port to connect to</param>
        /// <param name="minBusAddr">Minimal buss addr to scan for</param>
        /// <param name="maxBusAddr">Maximal buss addr to scan for</param>
        /// <param name="fwNeeded">Type FirmwareUpdateProcessInfo. Contains information about firmware update requirements.</param>
        /// <param name="scanTimeoutMSec">Optional. Default 0 causes our internal defined timeout to be used.</param>
        IList<Device> BusScan(String port, int minBusAddr, int maxBusAddr, out FirmwareUpdateProcessInfo fwNeeded, uint scanTimeoutMSec = 0);

        /// <summary>
        /// Returns a device class of the current protocol under the given port and busaddr. This may be just a new instance
        /// containing NO union identification data yet (e.g. that would still be done out of the Scan call,
        /// or it may contain also all desired union identification. Either way, we expect everything to be ready for normal use in terms
        /// of getting measured values, displaying info, setting brightness etc (in contrast to updating firmware 
        /// without protocol changes - see FirmwareUpdate...)
        /// Note, that if no device is found under the given port/busaddr combination, the method throws an UnknownDeviceException.
        /// </summary>
        /// <param name="port">PortnameOrInet.</param>
        /// <param name="busAddr">Bus address to connect to</param>
        /// <param name="productId">nessessary only when talking to non-smart devices (set to null when unknown)</param>
        /// <param name="productVariationId">nessessary only when talking to non-smart devices (set to null when unknown)</param>
        /// <param name="cps">Should always be set - may be used to communicate comm. settings in USB protocol. Optional in intelligent BACnet devices protocol</param>
        Device QueryDevice(String port, Int32 busAddr, string productId, string productVariationId, ComPortSettings cps);

        /// <summary>
        /// Tries to wake up deep a sleeping device from deep sleep.
        /// </summary>
        /// <returns>Indicates, whether a wakeup was attempted or not (a device may not be in sleep mode)</returns>
        bool RevitalizeDevice(Device device);

        /// <summary>
        /// Makes sure the device really is present at the device's communicated bus address. This is used to detect
        /// and acknowledge changing devices at the bus address. Due to implemented protocol check mechanisms,
        /// this problem well be detected by the communication protcol.
        /// </summary>
        void VerifyDeviceAliveAndSameId(Device device);

        /// <summary>
        /// Factory and customer serial numbers are separate pairs of calls. Each getter returns its
        /// serial through out, and the compiler makes every implementation assign it before a
        /// normal return.
        /// </summary>
        void GetFactorySerialNumber(Device device, out string serial);

        void SetFactorySerialNumber(Device device, string serial);

        void GetCustomerSerialNumber(Device device, out string serial);

        void SetCustomerSerialNumber(Device device, string serial);

        /// <summary>
        /// Firmware update mechanism. This Method is dependent on the protocol, but will be called with
        /// different number of parameters in different scenarios.
        /// 1) First call: Device is in normal mode. Firmware update file is of desired type. In some protocol types
        ///                the device is NOT told to go to bootstrap mode yet: It is assumed that sliding into bootstrap mode speed up
        ///                the firmware update process (e.g. in a serial enviroment a bunch of presently used devices takes some extra time issueing
        ///                all the switch to boostrap mode commands). The boostrap mode is to be announced in return value.
        /// 2) Second call: maybe can be skipped: Device is in normal mode (not announced to bootstrap mode yet). Firmware update file
        ///                is of desired type. This will expect the protocol to finally issue the command to go to firmware mode if there
        ///                is such a command needed at all:
        ///                    If there are no more devices found in normal mode, the method returns with a Notification that no FW to apply is needed about anymore!
        ///                    If there are still devices in normal mode, the method returns with the Notification that more devices are to bootstrap in order to be updated.
        /// 3) Second/ third call: Device is in boostrap mode. Firmware update file is of desired type. In some protocol types,
        ///                FirmwareUpdate is always called after previous Scan() call and so it may not be possible to recognize the bootstrap mode at
        ///                that point in time (a protocol of BACnet style can detect such port modes even with the Scan() command).
        /// 4) Second/ third call: Device is in boostrap mode. Firmware update file is generic (protocol converting) generic. The protocol slides to
        ///                normal mode and switches to the specific FW file type.
        /// 5) Second/ third call: Device is in bootstrap mode. Firmware update file is not of desired type. Protocol loops unsuccessfully.
        ///                The version is not directly thrown out here, but a notification is returned which makes the Presenter throw it out.
        ///
        ///For USB type protocols, the actual percental progress triggers event class ProgressEventArgs (may have to be implemented soon). String/int data is passed to Presenter.
        ///For all other protocols, the actual percental progress (also to be implemented soon) could be done in the same way.
        ///      
        /// </summary>
        /// <param name="fwToApply">FirmwareVersion which is to apply (file format/ fw version dependent)</param>
        void FirmwareUpdate(FirmwareUpdateDefinition fwToApply, Device device, bool multipleDevicesFound);

        /// <summary>
        ///Alternative firmwareupdate method following a new multithreading philosophy also prooperlyhandling availability and communication of firmware update progress.
        ///Intended to replace the old firmwareupdate method, at the time new method used mostly only for updating real time clock periphery.
        /// </summary>
        void FirmwareUpdate(FirmwareUpdateDefinition fwToApply, FirmwareUpdateProcessInfo fwInfo);

        /// <summary>
        /// Determines those settings which can indrectly influence/ hide communication. This is e.g. unsafe electric power saving.
        /// In addition, this method show also be called in later maintanance mode. It provides a complete list
        /// of supported fields/items/attribs/subattribs refering to any config file attribute available in CommProt.xml.
        /// <para>AVOID SHOWING it to just any user. Most of the fields/items/attribs/subattribs will only be existing and working
        /// if the user normally based on the Device's normal (non-comm) config readout went into service mode. If there is no
        /// existing field in the device's normal interface for instance, the read method should show an according notification
        /// in user access mode, but the service mode intentions will work. In other cases, the fields in normal access mode are non-existent (
        /// and a notification should be shown making this clear) and it is possible to influence the device anyway into the engineer's mode.
        /// For instance, in normal mode, the sequence is locked for all detected devices - but in service mode, just for some or none
        /// at all. This means however, that with an engineers device in locked sequence, the values of the fields are NOT changeable.</para>
        /// <para>
        /// [outValidItems, e.g.: For I2C Bus addr, this may be list of free available BusAddr values in 25 to 45; in no BACnet part of CommProt.dll, the sendinterval field is present];
        /// </para>
        /// </summary>
        bool MayChangeCommParameters(Device device, string fieldId, out IList<object> validItems);

        /// <summary>
        /// Bus address and port settings change in one call. MayChangeCommParameters reports, for
        /// one field, whether it may change and which values are valid.
        /// </summary>
        void ChangeCommParameters(Device device, Int32 newBusAddr, ComPortSettings newCps);

        /// <summary>
        /// Expects a device to be inside a config / not init mode. So the method may be called at the very beginning of a device reading session.
        /// It is neither necessary nor allowed to initiate a device reading session using ReadCustomerCommParameters. It would fail eventually.
        /// <para>The newer protocols does not need any config state and will fetch the according settings anytime the device was found and connected.
        /// Calling this method results in no action at all in newer protocols.</para>
        /// <para> - May be implemented in BACnet style protocols or in other styles if terms of persistent comm settings apply are met.
        /// "Persistent" means here: Do NOT call this command once the device was switched into the internal non-maintanance config mode
        /// via call to InitDevice().</para>
        /// </summary>
        void ReadCustomerCommParameters(Device device);

        /// <summary>
        /// naviOverrides defaults to null, so implementations must accept null as meaning no
        /// overrides.
        /// </summary>
        void AttachConfig(Device device, XPathNavigator naviDeviceCfg, XPathNavigator naviOverrides = null);

        string GetDeviceName(Device device);

        void SetDeviceName(Device device, String name);

        IList<Probe> GetMeasCapabilities(Device device, MVOrigin mvOrigin);

        /// <summary>
        /// This setter takes MVCodes to enable, not the Probe list that GetMeasCapabilities
        /// returns.
        /// </summary>
        void SetMeasCapabilities(Device device, IList<MVCode> mvCodesToEnable);

        /// <summary>
        /// The parameters are the same five that GetMeasValue takes. Pass identical arguments so
        /// the answer matches the value that will be requested.
        /// </summary>
        bool IsMeasValueSupported(Device device, MVType mvType, Int32 probeId, MVCode mvCode, MVOrigin mvOrigin);

        /// <summary>
        /// The returned data is not associated with any device value cache. There is no caching performed at all in the CommProt dll.
        /// </summary>
        MeasValue GetMeasValue(Device device, MVType mvType, Int32 probeId, MVCode mvCode, MVOrigin mvOrigin);

        /// <summary>
        /// Measured values may not (allowAge = 0) or only up to allowAge msecs old. For instance, HygroFlex6 devices
        /// requirre measurement times of about 5s in high humidity environments. On the other hand the display of these devices
        /// is always updated within about 200ms, so requesting NEW values every 200ms by this call would significantly reduce
        /// the measurement accurarcy. So the caller is enabled to define how old the cached devices should get.
        /// <para>What NOT to do: Do not call this method with non-zero allowAge in BACnet protocols. The devices know
        /// their internal meas intervals and acknowledge high comm load by the client from exessive comm'ing. So allowAge is
        /// introduced to integrate engineer's requirement. Since the BACnet devices know about it, there is no need to fill the
        /// cache over time until allowAge is expired - it is sufficient to rely on the cache which is normally maintained by GUI polling (e.g. poll MVs all 2s)</para>
        /// </summary>
        MeasValue GetMeasValue(Device device, MVType mvType, Int32 probeId, MVCode mvCode,  MVOrigin mvOrigin, uint allowAge);

        /// <summary>
        /// <para>Not for real smart sensors, only for partyline like intelligent probes plugged into GM510/ HydroSense2.</para>
        /// </summary>
        bool GetMeasValueRange(Device device, Int32 probeId, MVCode mvCode, RangeType rangeType, out double min, out double max);

        void TriggerMeasurement(Device device);

        uint GetMinimumMeasInterval(Device device);

        /// <summary>
        /// <para>Value may be 0 ms if in config mode (of course).</para>
        /// <para>Do NOT call this method repreatedly. The value is cached up to a timeout after the first read value (up to 10s).</para>
        /// </summary>
        uint GetCacheMeasValsMSec(Device device);

        IList<PhysOutput> GetPhysicalOutputs(Device device);

        /// <summary>
        /// Unlike most setters here, this one returns bool, so a refused output can be reported by
        /// false rather than only by an exception.
        /// </summary>
        bool SetPhysicalOutput(Device device, PhysOutput output);

        /// <summary>
        /// Returns void/ empty, in case not smart device.
        /// <para>
        /// In some protocol's used by GM510, the internal product id contains not just one probe with type GM510 but 2 probes: 1 of GM510 and 1 with a smart probe.
        /// That is, the smart device is always connected with GM510, so the returned empty list does NOT mean that the GM510 is not antipated to keep a smart probe connected.
        /// (this refers to BACnet protocols - into non-BACnet protocols the reporting of smart probes is not supported at all making this operation fail if called)</para>
        /// </summary>
        IList<Probe> ScanForIntelligentProbes(Device device, Int32 probesToScan, bool factorySerialNumber = false);

        void FactoryReset(Device device);

        void Reboot(Device device);

        /// <summary>
        /// Returns manually set air pressure or barometric sensor value of PCSC580.
        /// </summary>
        MeasValue GetAirPressure(Device device);

        void SetAirPressure(Device device, MeasValue value);

        TimeSpanObj GetAutoAdjustmentCycleTime(Device device);

        void SetAutoAdjustmentCycleTime(Device device, TimeSpanObj value);

        TimeSpanObj GetOutputFreezeTime(Device device);

        void SetOutputFreezeTime(Device device, TimeSpanObj value);

        /// <summary>
        /// Returns WRONG/ blocking value if not enabled! The value return value is robust and may be used for any calculation.
        /// </summary>
        bool GetHumiditySensorProperties(Device device, out double capacity76, out double coefficient);

        /// <summary>
        /// The arguments mirror the out values of GetHumiditySensorProperties, in the same order.
        /// </summary>
        void SetHumiditySensorProperties(Device device, double capacity76, double coefficient);

        /// <summary>
        /// Returns WRONG/ blocking value if not enabled! The value return value is robust and may be used for any calculation.
        /// </summary>
        bool GetHumiditySensorOffsetGain(Device device, out double offset, out double gain);

        void SetHumiditySensorOffsetGain(Device device, double offset, double gain);

        /// <summary>
        /// Returns WRONG/ blocking value if not enabled! The value return value is robust and may be used for any calculation.
        /// </summary>
        bool GetTemperatureSensorProperties(Device device, byte index, out double r0, out double coefficient);

        /// <summary>
        /// index selects the temperature sensor; pass the same index that was used with
        /// GetTemperatureSensorProperties.
        /// </summary>
        void SetTemperatureSensorProperties(Device device, byte index, double r0, double coefficient);

        /// <summary>
        /// Returns WRONG/ blocking value if not enabled! The value return value is robust and may be used for any calculation.
        /// </summary>
        bool GetTemperatureSensorResistanceOffset(Device device, out double offset);

        void SetTemperatureSensorResistanceOffset(Device device, double offset);

        /// <summary>
        /// The duration is selected by DurationType, so a default(DurationType) argument asks for
        /// INVALID and matches no real duration. The value and its enabled flag come back together.
        /// </summary>
        bool GetAutoRecoveryDuration(Device device, DurationType type, out TimeSpanObj value, out bool enabled);

        /// <summary>
        /// The value and the enabled flag are written in one call, so a duration can be stored
        /// while it is switched off.
        /// </summary>
        void SetAutoRecoveryDuration(Device device, DurationType type, TimeSpanObj value, bool enabled);

        /// <summary>
        /// Returns WRONG/ blocking value if not enabled! The value return value is robust and may be used for any calculation.
        /// </summary>
        bool GetAutoRecoveryHumidityTriggerValue(Device device, out MeasValue value, out bool enabled);

        /// <summary>
        /// The trigger value and its enabled flag are written together, as
        /// GetAutoRecoveryHumidityTriggerValue returns them.
        /// </summary>
        void SetAutoRecoveryHumidityTriggerValue(Device device, MeasValue value, bool enabled);

        /// <summary>
        /// Returns WRONG/ blocking value if not enabled! The value return value is robust and may be used for any calculation.
        /// </summary>
        bool GetWaterContentParametersAB(Device device, out double paramA, out double paramB);

        /// <summary>
        /// paramA and paramB are both double, so swapping them compiles and writes the wrong
        /// parameter.
        /// </summary>
        void SetWaterContentParametersAB(Device device, double paramA, double paramB);

        /// <summary>
        /// Returns WRONG/ blocking value if not enabled! The value return value is robust and may be used for any calculation.
        /// </summary>
        bool GetWaterContentParametersC1ToC4(Device device, out double paramC1, out double paramC2, out double paramC3, out double paramC4);

        /// <summary>
        /// The coefficients follow the order C1 to C4 of the matching getter; swapping arguments
        /// compiles without error because all four are double.
        /// </summary>
        void SetWaterContentParametersC1ToC4(Device device, double paramC1, double paramC2, double paramC3, double paramC4);

        String GetOilName(Device device);

        void SetOilName(Device device, String name);

        /// <summary>
        /// Returns WRONG/ blocking value if not enabled! The value return value is robust and may be used for any calculation.
        /// </summary>
        bool GetSorptionIsotherm(Device device, out double a0, out double a1, out double a2, out double a3, out double a4, out MeasValue temp);

        /// <summary>
        /// The five coefficients a0 to a4 and the temperature mirror GetSorptionIsotherm. All
        /// coefficients are double, so an argument in the wrong position is not caught by the
        /// compiler.
        /// </summary>
        void SetSorptionIsotherm(Device device, double a0, double a1, double a2, double a3, double a4, MeasValue temp);

        /// <summary>
        /// <para>You are supposed to call IsCustomerCalibrationSupported first. Returns default device value if such a service is not enabled!</para>
        /// <para>hideGlobalIfAnyOtherAvailable might be either true (default) or false. If there is a devspec customer calibration available, a globally available is ignored (only if there are not any other devspecs).
        /// 
        /// We need this "hide Global" feature especially in hydrosense2 with probe hsi1x/3/5
        /// where both global (customer calibration which stores all three calib values from cal cert AND customer adjustment where
        /// the end user can store it's own corrections) do exist. In order to clean up confusing and useless reading of both a useless, it is useless if both
        /// global values are equal or the end user here did not specify any user corrections at all or existing and useful corrections for the
        /// complete device with all the various attached probes. </para>
        /// </summary>
        bool IsCustomerCalibrationSupported(Device device, MVClass mvClass, bool hideGlobalIfAnyOtherAvailable = true);

        /// <summary>
        /// <para>An MV class is calibrated if <I>ANY</I> customer calibration (global or measValType specific) is performed.
        /// This means, that in GM510 environment (meas val types raw / global behaviour may be assessed by overriding
        /// IsDevSpecificCACorrSupported).</para>
        /// <para>Returns default value if such a service is not enabled</para>
        /// hideGlobalIfAnyOtherAvailable: for reasoning, see explanation in IsCustomerCalibrationSupported doc.
        /// </summary>
        bool IsCustomerCalibrated(Device device, MVClass mvClass, out DateTime? dateOfCalibration, bool hideGlobalIfAnyOtherAvailable = true);

        void ResetCustomerCalibration(Device device, MVClass mvClass);

        IList<MVClass> GetAutoAdjustmentSupportedMVClasses(Device device);

        bool IsAutoAdjustmentSupported(Device device, MVClass mvClass);

        /// <summary>
        /// Poll this after StartAutoAdjustment, whose true result only says that the command was
        /// issued.
        /// </summary>
        bool IsAutoAdjusting(Device device, MVClass mvClass);

        /// <summary>
        /// Returns if the command was successfully issued
        /// </summary>
        bool StartAutoAdjustment(Device device, MVClass mvClass);

        /// <summary>
        /// Meas interval unit is always in seconds. Returns default value if not enabled.
        /// BACnet tip: The min/ max values are defined behind AddtMeasValIntv PV. The implementation is uniform for all
        /// BACnet devices and is only able to fit the given range to the present device.
        /// </summary>
        MinMax<double> GetMeasurementIntervalRange(Device device, MVClass mvClass);

        /// <summary>
        /// Each pair maps an MVClass to an interval in seconds, the unit stated for
        /// GetMeasurementIntervalRange. A list of pairs does not stop the same MVClass from
        /// appearing twice.
        /// </summary>
        IList<KeyValuePair<MVClass, double>> GetMeasurementIntervals(Device device);

        /// <summary>
        /// Expects a list of customer MV classes and the desired customer values.
        /// Returns wether all those values could be correctly set or [not]. Thus, in BACnet a band error is
        /// returned if the bounds of AddtMeasValIntv are not met. You may request the Range Property of an device/an moder app
        /// level to additionally obtain a priori acknowlegedment if the intervals are accepted.
        /// </summary>
        bool SetMeasurementIntervals(Device device, IList<KeyValuePair<MVClass, double>> measIntv);

        /// <summary>
        /// The setter takes one Jumper while GetResponseTimeJumper returns a list.
        /// </summary>
        void SetResponseTimeJumper(Device device, Jumper jumper);

        IList<Jumper> GetResponseTimeJumper(Device device);

        void SetDisplaySettings(Device device, DisplaySettings settings);

        DisplaySettings GetDisplaySettings(Device device);

        #region USB device options
        /// <summary>
        /// Returns the area of measured dust in cm2. Only for valid for dust meters with handle.
        /// </summary>
        /// <param name="device">Device instance.</param>
        /// <value>Crosssection value in cm2</value>
        double GetCrossSection(Device device);

        /// <summary>
        /// The unit is cm2, the same as GetCrossSection.
        /// </summary>
        void SetCrossSection(Device device, double crossSection);

        /// <summary>
        /// Returns the cable length in mm of a BeMS measurement value cable. The value is
        /// returned from the device. If you need to cache the value you must handle this yourself. Do NOT
        /// cache it in CommProt.dll!
        /// use cableLength = -1 for not defined value.
        /// </summary>
        /// <param name="device">Device instance</param>
        /// <param name="probeId">Probe id. First probe has id 0</param>
        /// <returns>Cable length in mm</returns>
        double GetSensorCableLength(Device device, Int32 probeId);

        /// <summary>
        /// The unit is mm as for GetSensorCableLength, -1 marks a value that is not defined, and
        /// the first probe has id 0.
        /// </summary>
        void SetSensorCableLength(Device device, Int32 probeId, double cableLength);

        MinFlow GetMinimalFlow(Device device, Int32 probeId);

        void SetMinimalFlow(Device device, Int32 probeId, MinFlow minFlow);

        MediaCorrection GetMediaCorrection(Device device, Int32 probeId);

        /// <summary>
        /// The given xml doc may contain neccessary data for customized air/gas correction (e.g. table functions).
        /// You may provide an empty/null xml doc, if no additional data is necessary for your specific correction type.
        /// </summary>
        void SetMediaCorrection(Device device, Int32 probeId, MediaCorrection mediaCorrection, XPathDocument xPathNavi);

        /// <summary>
        /// Returns a list of all availble transmitting parts along with supported enum values.
        /// </summary>
        /// <param name="device">Device instance</param>
        /// <returns>Am enum list with supported transmit types.</returns>
        IList<ExternalTransmitter> GetExternalTransmitterList(Device device);

        /// <summary>
        /// Changes non-volatile data
        /// </summary>
        void SetExternalTransmitter(Device device, ExternalTransmitter transmitter);

        #endregion // USB device options

        // Backup & Restore

        BackupRestoreData Backup(Device device, BackupRestoreMode mode);

        /// <summary>
        /// <para>Restores the device to the initial state, restored by Backup.</para>
        /// 
        /// <para> [GM510] When the backup-file was created for mode BackupRestoreMode.Engineer
        /// BUT the restore operation was triggered with BackupRestoreMode.User, then
        /// the offset creation information for the response time measurement is
        /// also reinitailized. That is, the device is treated as if the mobile sensors
        /// where the ones used at the moment of 'Backup Restore time'.</para>
        /// 
        /// <para> [HF3xx...] Devices without probes have nothing to do here
        /// Expect probes to restore their own data in CommProt.BackupRestore(backupData, RestoreMode.User)</para>
        /// 
        /// <para>There is also an intellligent probe nothing to do here:
        /// Backup &amp; Restore is done to the device only; the user decides
        /// when to additionally reinstall the appropriate sensor.
        /// </para>
        /// </summary>
        void Restore(Device device, BackupRestoreData data);

        /// <summary>
        /// REMARK:
        /// When the backup-file was created for mode BackupRestoreMode.Engineer
        /// BUT the restore operation was triggered with BackupRestoreMode.User, then
        /// the offset creation information for the response time measurement is
        /// also reinitailized. That is, the device is treated as if the mobile sensors
        /// where the ones used at the moment of 'Backup Restore time'.
        /// 
        /// Besides, restoring in BackupRestoreMode.User-mode is in some cases not supported at all.
        /// </summary>
        /// <exception cref="NotImplementedException">Might be thrown by calling the method with BackupRestoreMode.User-mode</exception>
        void Restore(Device device, BackupRestoreData data, BackupRestoreMode mode);

        // Multi point calibration

        /// <param name="mvClass">MVClass to calibrate. Must be owned by the device. Be super careful to select a proper MVClass, since MVCodes may be incompatible!</param>
        /// <param name="calibrationType">Actual value depends on the device. Device-independent values to be defined.</param>
        /// <param name="numberOfPoints"></param>
        MultiPtCalData MultiPointCalibrationInit(Device device, MVClass mvClass, int calibrationType, int numberOfPoints);

        /// <summary>
        /// Might throw OutOfRangeExceptions
        /// </summary>
        void MultiPointCalibrationSetPoint(MultiPtCalData mpcd, int pointNumber, MeasValue reference, MeasValue measured);

        /// <summary>
        /// Note: IAdjustmentFinalizable maintains that the device is set to adjustment mode initially and that each successful call of this function is possible only once;
        /// results are immediately committed and nothing can be changed after this call.
        /// </summary>
        void MultiPointCalibrationFinalize(MultiPtCalData mpcd);
    }

    /// <summary>
    /// Unsupported is 0, so an unassigned limitation reads as unsupported. NoLimitation is 3, the
    /// bitwise OR of SpecificOnly (1) and GlobalOnly (2). The enum carries no Flags attribute, so
    /// that combination is numeric only.
    /// </summary>
    public enum ResetCustomerAdjustmentsLimitation
    {
        Unsupported = 0,
        SpecificOnly = 1,
        GlobalOnly = 2,
        /// <summary>
        /// Keep 3 here if the numbers change, or it no longer equals SpecificOnly and GlobalOnly
        /// combined.
        /// </summary>
        NoLimitation = 3,
        NoAdjustmentWriteAccess = 4,
        CalibrationOnly = 5,
        RpmOnly = 6
    }

    /// <summary>
    /// Factory is 0 and is therefore what an unassigned RangeType selects.
    /// </summary>
    public enum RangeType
    {
        Factory = 0,
        Custom = 1,
        Extreme = 2,
        Full = 3,
        MeasureRange = 4
    }

    /// <summary>
    /// Indicates if a value should be read from MEASURED (sensor direct value) /CALCULATED or ANY value.
    /// </summary>
    public enum MVOrigin
    {
        /// <summary>
        /// Any is 0, so an unassigned origin asks for a value of any origin.
        /// </summary>
        Any = 0,
        Measured = 1,
        Calculated = 2,
        Recent = 3,
        AbsoluteValue = 4,
        Nominal = 5
    }

    /// <summary>
    /// Indicates if a MV should be considered as uncalibrated or calibrated.
    /// Please notice that not every product family/protocol knows about different MV types (e.g. BACnet devices
    /// do not do any internal calibrations, so they do only know about MVType.Any).
    /// </summary>
    public enum MVType
    {
        /// <summary>
        /// Any is 0 and is the default value.
        /// </summary>
        Any = 0,
        Raw = 1,
        Calibrated = 2,
        Invalid = 3
    }

    //===============================================================================

    /// <summary>
    /// For GM510 products, there are at least two implementations with OR WITHOUT physical data outputs. If there are any physical
    /// data outputs, it is known which kinds of phys outputs exist together (so that the kind of requested output will be supported
    /// by the device). Theoretically, the list of data outputs might contain any bunch of physical outputs. Bvio => it's bad.
    /// The GM510 knows about some sets of actually physical but inactivated connected data outputs
    /// at most.
    /// </summary>
    public enum PhysOutputType
    {
        /// <summary>
        /// The names stand as declared, with numbers 0 to 4. U is 0, which is also
        /// default(PhysOutputType), so an unassigned output type reads as U.
        /// </summary>
        U = 0,
        I = 1,
        f = 2,
        Relais = 3,
        Pulse = 4,
        CouOut2 = 5
    }

    public enum ExternalTransmitterType
    {
        U = 0,
        I = 1
    }

    //===============================================================================
}
