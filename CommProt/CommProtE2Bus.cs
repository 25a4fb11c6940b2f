/*
 * Drives probes on an E2 bus through an adapter, using the command transport inherited from
 * CommProtEE31: SendCmd requests read main-command bytes, customer memory, EE memory and an output
 * area. A scan prepares the adapter (version, speed, voltage) for each port setting.
 * IdentifyDevice then reads type, subtype, firmware version with availability bytes, and serial,
 * and builds a DeviceE2Bus whose flag bytes gate nearly every later feature. Measured values,
 * ranges, analog outputs, calibration records, names, serials, units and intervals all go through
 * the memory helpers in the E2Bus Methods region. Those helpers split transfers into 64-byte
 * chunks and change CmdTimeoutMSec and CmdTimeoutAutoRetries only while a chunk is in flight.
 * Several results are cached on the DeviceE2Bus after the first read: the output area, the limits,
 * the index lists, the measurand lists and the interval definitions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.XPath;

namespace CommProt
{
    /// <summary>
    /// Device behaviour is keyed off ProbeType and the availability bytes stored on DeviceE2Bus.
    /// Many methods therefore begin by casting the Device, and return quietly with null, false or
    /// nothing when the cast fails. The adapter settings held here are instance state, so they
    /// apply to every port and device this protocol object serves.
    /// </summary>
    public class CommProtE2Bus : CommProtEE31
    {
        /// <summary>
        /// Holds the per-probe state that the protocol methods read and update. The byte-wide
        /// ...Avail members are bit masks tested with IS_FLAGGED before any optional memory region
        /// is touched. The Cfg... members start out null and are filled lazily from the XML
        /// configuration or from the device, then reused on later calls.
        /// </summary>
        public class DeviceE2Bus : Device
        {
            /// <summary>
            /// Zero means unset. getWMSAPwd then loads it from the WMSA configuration attribute, or
            /// returns a per-type value without storing it. The stored value is also appended to
            /// every write that uses adapter compare (command 0x57).
            /// </summary>
            public byte WmsaPwd { get; internal set; }
            /// <summary>
            /// Taken from the SpeedMax attribute in attachConfig. Zero means no limit. A non-zero
            /// value is sent to the adapter only when no bus speed override is set.
            /// </summary>
            public int E2SpeedMax { get; internal set; }
            /// <summary>
            /// True makes all three write helpers use command 0x57 with the adapter comparing.
            /// False makes them use 0x56 and then read the whole range back and compare it locally.
            /// The type 7 calibration writes switch it off around their single write and restore
            /// the saved value afterwards.
            /// </summary>
            public bool E2UseBlockWriteWithAdapterCompare { get; internal set; }
            /// <summary>
            /// Set only when ReadFirmwareVersion found a usable version word at customer address
            /// 0x00. E2IsCustomerMemorySupported returns false while it is unset, which also
            /// disables names, customer serials, intervals and auto-adjustment.
            /// </summary>
            public bool FwReadOfCustMem { get; internal set; }
            /// <summary>
            /// Combined type word from ReadDeviceType, so it can exceed 255 (for example 0x1AF). It
            /// selects serial addresses, the password fallback, the firmware-version layout and the
            /// type 7 calibration path.
            /// </summary>
            public int ProbeType { get; internal set; }
            /// <summary>
            /// The byte returned by main command 0x21. Its low nibble feeds the physical output
            /// decoding in getPhysicalOutputs_PreProcessing. Its high nibble (the value divided by
            /// 16) selects the variants of type 0x63 (99).
            /// </summary>
            public int ProbeSubType { get; internal set; }
            public int FwVerMajor { get; internal set; }
            public int FwVerMinor { get; internal set; }
            /// <summary>
            /// Bits 0 to 3 flag which of the four legacy measurands the probe delivers. Filled by
            /// getMeasCapabilities from main command 49 and read again by E2ReadAllMeasValues,
            /// E2ReadMeasValue_Legacy and the type 7 calibration checks.
            /// </summary>
            public byte MeasValsAvail { get; internal set; }
            /// <summary>
            /// The seven availability bytes below are read in this order from customer memory
            /// starting at address 0x03. The last three (GenCfgAvail, ModeCfgAvail, SpCondCfgAvail)
            /// stay 0 unless the probe has full customer memory support.
            /// </summary>
            public byte CAOffsGainCfgAvail { get; internal set; }
            public byte CASavePtCfgAvail { get; internal set; }
            public byte CATSGenCfgAvail { get; internal set; }
            public byte CATSMVCfgAvail { get; internal set; }
            public byte GenCfgAvail { get; internal set; }
            public byte ModeCfgAvail { get; internal set; }
            public byte SpCondCfgAvail { get; internal set; }
            /// <summary>
            /// Null until IsE2MVIndexSupported first parses the MeasurementIndices element. After
            /// that both lists are non-null, and the parse never runs again for this device.
            /// </summary>
            public IList<byte> CfgMeasIndicesSupported { get; internal set; }
            public IList<byte> CfgMeasIndicesUnsupported { get; internal set; }
            /// <summary>
            /// Filled by E2IsOutputAreaMemorySupported from the first byte at output-area address
            /// 0x00. It also serves as the byte count both for reading the cached copy and for the
            /// diff when writing it back.
            /// </summary>
            public int OutputAreaTotalSize { get; internal set; }
            /// <summary>
            /// Copy of the output area from device address 0x01 onward, so index i here belongs to
            /// device address i + 1. It is replaced with the re-encoded copy after every write that
            /// returns.
            /// </summary>
            public byte[] OutputAreaRawData { get; internal set; }
            /// <summary>
            /// Filled by readOutputAreaBlocks. Only analog blocks (kind 0x01) are decoded into
            /// entries; other kinds are skipped. Null means the area has not been read successfully
            /// yet.
            /// </summary>
            public IList<E2OutputAreaBlockBase> OutputAreaBlocks { get; internal set; }
            /// <summary>
            /// Physical output type and range taken from the subtype in
            /// getPhysicalOutputs_PreProcessing. They are used for outputs read from EE memory;
            /// output-area outputs carry their own physical range.
            /// </summary>
            public PhysOutputType PhysType { get; internal set; }
            public float PhysRangeMin { get; internal set; }
            public float PhysRangeMax { get; internal set; }
            /// <summary>
            /// Factory limits keyed by the source measurand, built once from MVLimits entries in
            /// getMeasValueRange. Null means not loaded yet, while an empty dictionary means loaded
            /// with no usable entry.
            /// </summary>
            public IDictionary<MVCode, MinMax<double>> CfgMeasValueRanges { get; internal set; }
            /// <summary>
            /// Keys 1 to 4 stand for validity bits 0 to 3. attachConfig fills it from fixed
            /// defaults plus MVMapping overrides. getMeasCapabilities walks it to list measured
            /// codes, and E2ReadMeasValues walks it to build and decode the block request.
            /// </summary>
            public IDictionary<int, E2MeasValDefinition> CfgE2MeasValDefinition { get; internal set; }
            /// <summary>
            /// Command bytes that must not be sent to the adapter. Only 0x58 is checked here, by
            /// E2ReadAllMeasValues, which then reads values one by one instead of as a block.
            /// </summary>
            public IList<byte> DisabledE2AdapterCommands { get; internal set; }

            /// <summary>
            /// Every feature flag starts cleared until identification reads the real values.
            /// Adapter compare starts enabled, and OutputAreaTotalSize starts at -1 so that the
            /// first output-area check queries the device.
            /// </summary>
            public DeviceE2Bus(string port, int busAddr, int protocolId, string productId, string productClassId, string productVariationId) :
            base(port, busAddr, protocolId, productId, productClassId, productVariationId)
            {
                WmsaPwd = 0;
                E2SpeedMax = 0;
                E2UseBlockWriteWithAdapterCompare = true;
                FwReadOfCustMem = false;
                ProbeType = 0;
                ProbeSubType = 0;
                FwVerMajor = 0;
                FwVerMinor = 0;
                MeasValsAvail = 0;
                CAOffsGainCfgAvail = 0;
                CASavePtCfgAvail = 0;
                CATSGenCfgAvail = 0;
                CATSMVCfgAvail = 0;
                GenCfgAvail = 0;
                ModeCfgAvail = 0;
                SpCondCfgAvail = 0;
                OutputAreaTotalSize = -1;
                OutputAreaRawData = null;
                OutputAreaBlocks = null;
                PhysType = PhysOutputType.I;
                PhysRangeMin = 0;
                PhysRangeMax = 0;
                CfgMeasValueRanges = null;
                CfgE2MeasValDefinition = null;
                DisabledE2AdapterCommands = new List<byte>();
            }

            public override bool UseAlternativeProductId()
            {
                // Example: type 7 gives "EE007". Returns true only when this changed ProductId.
                var altProdId = string.Format("EE{0:000}", ProbeType);
                if (!altProdId.Equals(ProductId))
                {
                    ProductId = altProdId;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Describes one word of a block measurement reply. MVIndex picks signed or unsigned
        /// decoding, and MVFactor is the divisor. E2ValidityMask is matched against the
        /// availability byte and the status byte, and a mask of 0 passes both tests.
        /// </summary>
        public class E2MeasValDefinition
        {
            public int MVIndex { get; internal set; }
            public MVCode MVCode { get; internal set; }
            public double MVFactor { get; internal set; }
            public byte E2ValidityMask { get; internal set; }

            public E2MeasValDefinition(int mvIndex, MVCode mvCode, double mvFactor, byte e2ValidityMask)
            {
                MVIndex = mvIndex;
                MVCode = mvCode;
                MVFactor = mvFactor;
                E2ValidityMask = e2ValidityMask;
            }
        }

        /// <summary>
        /// Per-session calibration state. multiPointCalibrationSetPoint sets the scale factor and
        /// the customer memory addresses for the class on every point, so they never go stale
        /// between points.
        /// </summary>
        protected class MultiPtCalDataE2Bus : MultiPtCalData
        {
            /// <summary>
            /// Scale between an engineering value and its stored word: 100 for humidity,
            /// temperature and pressure, and 1 for the Specific class. Offset and points are
            /// multiplied by it only when it is above 1.
            /// </summary>
            public double commaShiftFactor;
            /// <summary>
            /// Customer memory address of the class's offset/gain/points record; 0 means the class
            /// has no such record. addressTimestamp is 0 when the class offers no customer
            /// calibration.
            /// </summary>
            public byte addressData;
            public byte addressTimestamp;
            
            public MultiPtCalDataE2Bus(Device device, MVClass mvClass, int calibrationType, int numberOfPoints) :
            base(device, mvClass, calibrationType, numberOfPoints)
            {
                commaShiftFactor = 1;
                addressData = 0;
                addressTimestamp = 0;
            }
        }

        /// <summary>
        /// Common header of one output-area block. BlockOffset indexes OutputAreaRawData, which is
        /// also where encodeOutputAreaBlock_Analog writes the new values. HWPortId ties a block to
        /// a hardware port, and each port can have both a factory copy and a writeable copy.
        /// </summary>
        public abstract class E2OutputAreaBlockBase
        {
            public int BlockLength { get; set; }
            public bool BlockWriteable { get; set; }
            public bool BlockFactory { get; set; }
            public int BlockOffset { get; set; }
            public int HWPortId { get; set; }

            public E2OutputAreaBlockBase()
            {
                BlockLength = 0;
                HWPortId = 0;
                BlockWriteable = false;
                BlockFactory = false;
            }
        }

        /// <summary>
        /// A decoded analog output statement. MeasRange is in measurand units after division by
        /// MVFactor. PhysRange is in output units after division by PhysOutputRangeFactor, which is
        /// 1000 for the current and voltage type codes.
        /// </summary>
        public class E2OutputAreaBlockAnalog : E2OutputAreaBlockBase
        {
            public int OutputTypeCode { get; set; }
            public PhysOutputType PhysType { get; set; }
            public double PhysOutputRangeFactor { get; set; }
            public MVCode MVCode { get; set; }
            public double MVFactor { get; set; }
            public double FailsafeValue { get; set; }
            public MinMax<double> MeasRange { get; set; }
            public MinMax<double> PhysRange { get; set; }

            public E2OutputAreaBlockAnalog()
            {
                OutputTypeCode = 0;
                PhysType = PhysOutputType.I;
                PhysOutputRangeFactor = 1;
                this.MVCode = MVCode.None;
                MVFactor = 1;
                FailsafeValue = 0;
            }
        }

        /// <summary>
        /// Network addresses are not included in frames for this protocol. The adapter version and
        /// both overrides start at 0, which for the overrides means the defaults in
        /// PrepareE2BusAdapter apply.
        /// </summary>
        public CommProtE2Bus() :
            base()
        {
            IncludeNetworkAddress = false;
            
            //E2 Specific
            E2AdapterVersionMajor = 0;
            E2AdapterVersionMinor = 0;
            E2AdapterBusSpeedOverride = 0;
            E2AdapterVoltageOverride = 0;
        }

        protected override void disposeProtocolForCurrentComPort()
        {
            return;
        }

        /// <summary>
        /// Protocol id 0x64, which is 100 in decimal.
        /// </summary>
        protected override int getProtocolId()
        {
            return 0x64;
        }

        /// <summary>
        /// Set only by a successful E2ReadAdapterVersion. A failed read leaves the previous values
        /// in place.
        /// </summary>
        public byte E2AdapterVersionMajor { get; private set; }
        public byte E2AdapterVersionMinor { get; private set; }
        /// <summary>
        /// Bus speed in Hz that PrepareE2BusAdapter sends instead of 2000 Hz. While it is non-zero,
        /// the SpeedMax value from attachConfig is never sent. Zero means no override.
        /// </summary>
        public int E2AdapterBusSpeedOverride { get; set; }
        /// <summary>
        /// Adapter supply voltage in volts. Zero means the voltage command is not sent at all, so
        /// the adapter keeps whatever it had before.
        /// </summary>
        public double E2AdapterVoltageOverride { get; set; }

        /// <summary>
        /// Runs before every identification on the currently registered port. Only a failed adapter
        /// version read fails the preparation. The results of the speed and voltage commands are
        /// ignored, so a rejected speed still lets identification go ahead.
        /// </summary>
        private bool PrepareE2BusAdapter()
        {
            // This version read also serves as the presence check: a port whose adapter does not
            // answer is skipped by scan and rejected by queryDevice.
            if (!E2ReadAdapterVersion(RegisteredPort))
            {
                return false;
            }

            // 0 means no override, in which case 2000 Hz is used; configured SpeedMax may lower it
            // later in attachConfig.
            if (E2AdapterBusSpeedOverride == 0)
            {
                E2SetAdapterSpeed(RegisteredPort, 2000);
            }
            else
            {
                E2SetAdapterSpeed(RegisteredPort, E2AdapterBusSpeedOverride);
            }

            if (0 != E2AdapterVoltageOverride)
            {
                E2SetAdapterVoltage(RegisteredPort, E2AdapterVoltageOverride);
            }

            return true;
        }

        /// <summary>
        /// Each configured port setting is probed at bus address 0 for one device. Progress is
        /// reported before the abort flag is checked, so the last report may precede the abort.
        /// </summary>
        protected override IList<Device> scan(int expectedCnt, out FirmwareUpdateProcessInfo fwNeeded, uint scanTimeoutMSec)
        {
            fwNeeded = null;
            IList<Device> devList = new List<Device>();
            // Cleared at the start, so an abort requested during an earlier operation does not
            // stop this scan at its first port.
            AbortTimeConsumingOperation = false;

            // Zero means no limit was given, so 500 ms is used instead.
            if (scanTimeoutMSec == 0)
            {
                scanTimeoutMSec = 500;
            }

            int portIdx = 0;
            foreach (var cps in ComPortSettingsForScan)
            {
                // Progress is reported before each port. Example: with 4 port settings it reports
                // 0, 25, 50 and 75 percent; 100 percent is never reported from here.
                OnTimeConsumingOperation(null, (double)portIdx / ComPortSettingsForScan.Count * 100);
                if (AbortTimeConsumingOperation)
                {
                    break;
                }
                portIdx++;

                // Applies the port settings first. PrepareE2BusAdapter and IdentifyDevice then
                // work on RegisteredPort and on the settings active after this call.
                this.ensureNeededComPortSettings(cps);
                if (!PrepareE2BusAdapter())
                {
                    continue;
                }
                // The list found so far is passed in, so a probe already found under another port
                // setting, with the same product id and serial, is not added again.
                Device devFound = IdentifyDevice(RegisteredPort, 0, devList);
                if (null != devFound)
                {
                    devList.Add(devFound);
                }
                //if scan is "only" to get the expectedCnt, we can abort the loop when found
                if (expectedCnt != 0 && devList.Count >= expectedCnt)
                {
                    break;
                }
            }

            // Everything is found at address 0, so the ordering only affects callers that assign
            // addresses later.
            return devList.OrderBy(d => d.BusAddr).ToList();
        }

        protected override IList<Device> busScan(int minBusAddr, int maxBusAddr, out FirmwareUpdateProcessInfo fwNeeded, uint scanTimeoutMSec)
        {
            // The address range is ignored; a bus scan is the same as a full scan.
            return scan(0, out fwNeeded, scanTimeoutMSec);
        }

        /// <summary>
        /// Identifies whatever probe answers on cps and returns it only when its two-digit product
        /// id equals productId. The adapter is prepared again on every query, and the duplicate
        /// check is skipped because no list is passed.
        /// </summary>
        protected override Device queryDevice(int busAddr, string productId, string productVariationId, ComPortSettings cps)
        {
            this.ensureNeededComPortSettings(cps);

            if (!PrepareE2BusAdapter())
            {
                return null;
            }
            Device devIdentified = IdentifyDevice(RegisteredPort, busAddr, null);
            if (null == devIdentified)
            {
                return null;
            }
            // Only the product id is compared; productVariationId is not consulted here.
            if (devIdentified.ProductId != productId)
            {
                return null;
            }

            return devIdentified;
        }

        protected override bool revitalizeDevice(Device device)
        {
            return false;
        }
       
        /// <summary>
        /// Reads the serial again with the same factory-or-customer choice that identification
        /// used, and compares it with the stored one. Any exception from the read is reported as a
        /// dead device rather than passed on.
        /// </summary>
        protected override void verifyDeviceAliveAndSameId(Device device)
        {
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return;
            }
            string serNrBefore = devE2.SerialNumber;
            string serNrNow = null;
            try
            {
                serNrNow = ReadSerialNumber(devE2, IdentifyUsingFactorySerialNumber);
            }
            catch
            {
                var cpe = new CommProtExceptionDeviceDead(this, "exception.device.dead");
                cpe.Device = devE2;
                throw cpe;
            }
            // An empty serial where there was one before means the probe no longer answers; a
            // different serial means another probe is attached.
            if (!string.IsNullOrEmpty(serNrBefore) && string.IsNullOrEmpty(serNrNow))
            {
                var cpe = new CommProtExceptionDeviceDead(this, "exception.device.dead");
                cpe.Device = devE2;
                throw cpe;
            }
            // string.Equals treats two nulls as equal, so a probe that never reported a serial
            // passes. An empty stored serial against a null reading counts as a replacement,
            // because "" and null are not equal here.
            if (!string.Equals(serNrBefore, serNrNow))
            {
                var cpe = new CommProtExceptionDeviceReplaced(this, "exception.device.replaced");
                cpe.Device = devE2;
                cpe.SerialBefore = serNrBefore;
                cpe.SerialAfter = serNrNow;
                throw cpe;
            }
        }

        /// <summary>
        /// serial stays null when the device is not a DeviceE2Bus, when the port failed with
        /// IOException, or when all three tries threw.
        /// </summary>
        protected override void getFactoryOrCustomerSerialNumber(Device device, bool fromFactory, out string serial)
        {
            serial = null;
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return;
            }
            bool commSuccess = false;
            int tries = 3;
            string newSerialNr = null;
            // An empty serial is retried, except on the last try, where it is accepted. An
            // IOException stops at once because the port itself failed.
            while (!commSuccess && tries > 0)
            {
                try
                {
                    newSerialNr = ReadSerialNumber(devE2, fromFactory);
                    if (tries > 1 && string.IsNullOrEmpty(newSerialNr))
                    {
                        //It can happen that string seems to be empty because of subsequent calls. Better do it tries times
                        continue;
                    }
                    commSuccess = true;
                }
                catch (IOException)
                {
                    break;
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Runs on continue, on success and on exceptions alike, so every pass uses up
                    // one of the three tries.
                    tries--;
                }
            }

            if (!commSuccess)
            {
                return;
            }
            serial = newSerialNr;
        }

        /// <summary>
        /// Ignores devices that are not a DeviceE2Bus. The string is turned into bytes by
        /// StringHelper, and WriteSerialNumber then cuts or pads it to the target length.
        /// IOException is passed on at once, while other exceptions are retried up to three times
        /// in total.
        /// </summary>
        protected override void setFactoryOrCustomerSerialNumber(Device device, bool fromFactory, string serial)
        {
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return;
            }
            bool commSuccess = false;
            int tries = 3;
            while (!commSuccess && tries > 0)
            {
                try
                {
                    WriteSerialNumber(devE2, fromFactory, StringHelper.StringToByteArray(serial));
                    commSuccess = true;
                }
                catch (IOException)
                {
                    throw;
                }
                catch (Exception)
                {
                    // the last try's failure goes to the caller
                    if (tries == 1)
                        throw;
                }
                finally
                {
                    tries--;
                }
            }
        }

        /// <summary>
        /// Identification order matters. Type and subtype are read first, then the firmware
        /// version, which fills the availability flags that the serial and name reads depend on,
        /// and only then the serial. OnIdentifyDevice may cancel the process after each stage.
        /// </summary>
        private DeviceE2Bus IdentifyDevice(string port, int curBusAddr, IList<Device> devicesFound)
        {
            // Any exception outside the inner retry loops ends in null, so a half-built device is
            // never returned to the scan.
            try
            {
                int devType;
                int devSubType;
                // Two main-command reads. Missing answers mean no probe responds on this port,
                // which is the normal outcome for an empty port during a scan.
                if (!ReadDeviceType(out devType))
                {
                    return null;
                }
                if (!ReadDeviceSubType(out devSubType))
                {
                    return null;
                }
                // Two-digit product id, e.g. type 7 gives "EE07". UseAlternativeProductId switches
                // to the three-digit form.
                string productId = string.Format("EE{0:00}", devType);
                // Example: subtype 0x25 gives the variation id "37", since the integer is
                // formatted in decimal.
                string productVariationId = string.Format("{0}", devSubType);
                DeviceE2Bus devE2 = new DeviceE2Bus(port, curBusAddr, GetProtocolId(), productId, "", productVariationId);
                // Both settings must be present before the version read and attach step below.
                devE2.ComPortSettingsActive = CurrentComPortSettings; // required for next operations (ReadFirmwareVersion, OnRequestAttachConfig)
                devE2.ComPortSettingsCustomer = CurrentComPortSettings;
                devE2.ProbeType = devType;
                devE2.ProbeSubType = devSubType;

                // OnIdentifyDevice is called with stage numbers 1 to 5. Any false return abandons
                // identification and makes the method return null.
                if (!OnIdentifyDevice(1, devE2))
                {
                    return null;
                }

                // Up to three firmware reads. A false result or a non-IO exception uses up one
                // try, while an IOException ends identification at once.
                bool commSuccess = false;
                int cnt = 3; //3 tries
                while (!commSuccess && cnt > 0)
                {
                    try
                    {
                        if (ReadFirmwareVersion(devE2))
                        {
                            commSuccess = true;
                        }
                    }
                    catch (IOException)
                    {
                        return null;
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        cnt--;
                    }
                }
                if (!commSuccess)
                {
                    return null;
                }
                if (!OnIdentifyDevice(2, devE2))
                {
                    return null;
                }

                commSuccess = false;
                cnt = 3; //3 tries
                string serNr = null;
                while (!commSuccess && cnt > 0)
                {
                    try
                    {
                        // IdentifyUsingFactorySerialNumber decides between the factory and the
                        // customer serial. verifyDeviceAliveAndSameId uses the same choice, so
                        // later comparisons match what is stored here.
                        serNr = ReadSerialNumber(devE2, IdentifyUsingFactorySerialNumber);
                        if (cnt > 1 && string.IsNullOrEmpty(serNr))
                        {
                            //It can happen that string seems to be empty because of subsequent calls. Better do it three times
                            continue;
                        }
                        commSuccess = true;
                    }
                    catch (IOException)
                    {
                        return null;
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        cnt--;
                    }
                }
                if (!commSuccess)
                {
                    devE2.SerialNumber = "";
                    return null;
                }
                devE2.SerialNumber = serNr;
                // A probe already in the list, with the same product id and serial, is not added
                // twice.
                if (devicesFound?.FirstOrDefault(d => d.ProductId == devE2.ProductId && d.SerialNumber == devE2.SerialNumber) != null)
                {
                    return null;
                }
                // Stages 3 and 4 follow each other with nothing in between; the callback sees the
                // serial already set.
                if (!OnIdentifyDevice(3, devE2))
                {
                    return null;
                }
                if (!OnIdentifyDevice(4, devE2))
                {
                    return null;
                }

                // Failures here do not stop identification.
                try
                {
                    ReadCustomerCommParameters(devE2);
                }
                catch
                {
                }

                if (!OnIdentifyDevice(5, devE2))
                {
                    return null;
                }

                try
                {
                    // The device is returned only when attaching its configuration did not throw.
                    // A failure there falls through to the final null.
                    OnRequestAttachConfig(devE2);
                    return devE2;
                }
                catch
                {
                }
            }
            catch (IOException)
            {
                return null;
            }
            catch (Exception)
            {
            }
            return null;
        }

        protected override void firmwareUpdate(FirmwareUpdateDefinition fwToApply, FirmwareUpdateProcessInfo fwInfo)
        {

        }

        protected override void changeCommParameters(Device device, int newBusAddr, ComPortSettings newCps)
        {
            return;
        }

        protected override void readCustomerCommParameters(Device device)
        {
        }

        protected override void loadEarlyXmlDeviceConfigSettings(Device device)
        {
            base.loadEarlyXmlDeviceConfigSettings(device);
        }
        
        /// <summary>
        /// Runs its own steps before the base attach: it sends SpeedMax to the adapter and builds
        /// the table of the four legacy measurands used by block reads. A device that is not a
        /// DeviceE2Bus skips the base attach as well.
        /// </summary>
        protected override void attachConfig(Device device)
        {
            XPathNavigator driverCfgNavi = device.XmlDataDeviceCfg;
            
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return;
            }

            // SpeedMax from the configuration applies only when no speed override was set.
            devE2.E2SpeedMax = XmlHelper.GetAttributeAsInt(driverCfgNavi, "SpeedMax", "//CommProt/E2Bus", 0);
            if (0 != devE2.E2SpeedMax && 0 == E2AdapterBusSpeedOverride)
            {
                E2SetAdapterSpeed(device.Port, devE2.E2SpeedMax);
            }

            // Load the used measvals from the {Config}.xml
            var defaultMVMappings = new Dictionary<int, E2MeasValDefinition>()
            {
                { 1, new E2MeasValDefinition(10, MVCode.RH__PCT, 100, 0x01) },
                { 2, new E2MeasValDefinition(04, MVCode.TEMP__DEG_K, 100, 0x02) },
                { 3, new E2MeasValDefinition(20, MVCode.Pressure, 1000, 0x04) },
                { 4, new E2MeasValDefinition(30, MVCode.TdTf__DEG_C, 1, 0x08) },
            };
            // The defaults dictionary is assigned before the overrides, so the overrides below
            // change the device's mapping directly.
            devE2.CfgE2MeasValDefinition = defaultMVMappings;

            // Each MVMapping child can replace one default entry, chosen by E2ValueNumber. The
            // defaults are: key 1 RH__PCT at index 10 divided by 100, key 2 TEMP__DEG_K at index 4
            // divided by 100, key 3 Pressure at index 20 divided by 1000, and key 4 TdTf__DEG_C at
            // index 30 undivided. Their validity masks are bits 0 to 3.
            var xpath = "//CommProt/E2BusProtocol/MVMappings";
            XPathNavigator measvalMappingsNavi = XmlHelper.AdjustNaviIfNeeded(driverCfgNavi, xpath);
            // SelectChildren with an empty namespace matches only MVMapping elements that have no
            // namespace.
            XPathNodeIterator mvMappings = measvalMappingsNavi.SelectChildren("MVMapping", string.Empty);
            foreach (XPathNavigator mvMapNavi in mvMappings)
            {
                var e2value = mvMapNavi.GetAttribute("E2ValueNumber", string.Empty);
                var e2validitymask = mvMapNavi.GetAttribute("E2ValidityMask", string.Empty);
                var mvIndex = mvMapNavi.GetAttribute("MVIndex", string.Empty);
                var mvCode = mvMapNavi.GetAttribute("MVCode", string.Empty);
                var mvFactor = mvMapNavi.GetAttribute("MVFactor", string.Empty);
                // A mapping without E2ValueNumber or MVCode is skipped. A missing mask defaults to
                // 0, which makes the value always count as valid. A missing factor defaults to
                // 1.0.
                if (string.IsNullOrEmpty(e2value) || string.IsNullOrEmpty(mvCode)) // required!
                {
                    continue;
                }
                if (string.IsNullOrEmpty(e2validitymask))
                {
                    e2validitymask = "0";
                }                
                if (string.IsNullOrEmpty(mvFactor))
                {
                    mvFactor = "1.0";
                }

                // E2ValueNumber, E2ValidityMask and MVFactor are parsed with the invariant
                // culture, while MVIndex goes through IntConverter.Parse.
                int e2idx = IntConverter.ParseInvariantCulture(e2value);
                byte validityMask = ByteConverter.ParseInvariantCulture(e2validitymask);
                int e2MeasValIdx = -1;
                if (!string.IsNullOrEmpty(mvIndex))
                {
                    e2MeasValIdx = IntConverter.Parse(mvIndex);
                }
                MVCode mv = MVCodeHelper.ParseSafe(mvCode, true);
                // Parsed as float and widened to double when it is stored in the definition.
                float factor = FloatConverter.ParseInvariantCulture(mvFactor);
                // Only E2ValueNumber 1 to 4 are honoured; they correspond to validity bits 0 to 3.
                // An MVIndex outside 1 to 254 is derived from the code.
                if (e2idx >= 1 && e2idx <= 4) // legacy mapping has effect only on this 4 measurement values
                {
                    if (e2MeasValIdx <= 0 || e2MeasValIdx >= 0xff)
                    {
                        double dummy;
                        // Example: RH__PCT without MVIndex keeps -1 here, so index 10 (or 11 if 10
                        // is not supported) is looked up. The factor that lookup returns is
                        // discarded, and the MVFactor attribute is kept.
                        e2MeasValIdx = this.MVCodeToE2MVIndex(device, mv, out dummy);
                    }
                    defaultMVMappings[e2idx] = new E2MeasValDefinition(e2MeasValIdx, mv, factor, validityMask); // overrides the defaults                    
                }
            }

            base.attachConfig(device);
        }

        /// <summary>
        /// Reads a 16-byte name from customer address 0xB0. When the read fails or throws, it
        /// returns the DeviceName already known. It returns null when customer memory or the name
        /// flag is missing.
        /// </summary>
        protected override string getDeviceName(Device device)
        {
            this.EnsureConnection(device.Port);
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return null;
            }
            byte[] buffer = null;
            if (E2IsCustomerMemorySupported(devE2))
            {
                // Bit 0x02 of GenCfgAvail gates the device name at 0xB0. Bit 0x01 gates the
                // customer serial and bit 0x10 the measurement interval.
                if (!IS_FLAGGED(devE2.GenCfgAvail, 0x02))
                {
                    return null;
                }
                try
                {
                    if (E2ReadBytesCustomer(devE2, 0xb0, 16, out buffer))
                    {
                        // The cached DeviceName is replaced only after a successful read, so later
                        // failures still report the last good name.
                        device.DeviceName = StringHelper.ExtractStringContent(buffer);
                    }
                }
                catch
                {
                    return device.DeviceName;
                }
                return device.DeviceName;
            }
            return null;
        }

        /// <summary>
        /// A null name is written as an empty one, which means sixteen zero bytes. Nothing is sent
        /// unless customer memory and GenCfgAvail bit 0x02 are present.
        /// </summary>
        protected override void setDeviceName(Device device, string name)
        {
            if (null == name)
            {
                name = string.Empty;
            }
            this.EnsureConnection(device.Port);
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return;
            }
            byte[] buffer = null;
            if (E2IsCustomerMemorySupported(devE2))
            {
                if (!IS_FLAGGED(devE2.GenCfgAvail, 0x02))
                {
                    return;
                }
                // The name is cut or zero-padded to exactly 16 bytes.
                buffer = new byte[16];
                // Example: "Lab1" fills bytes 0 to 3, and bytes 4 to 15 stay 0. A longer name is
                // cut after 16 characters.
                Array.Copy(StringHelper.StringToByteArray(name), buffer, Math.Min(16, name.Length));
                for (int i = name.Length; i < 16; i++)
                {
                    buffer[i] = 0x00;
                }

                // Two attempts, separated by the minimum measurement interval capped at one
                // second. The name is only updated locally when a write succeeded.
                int retryCnt = 2;
                while (true)
                {
                    try
                    {
                        E2WriteBytesCustomer(device, 0xb0, buffer);
                        break;
                    }
                    catch
                    {
                        // nop
                    }
                    retryCnt--;
                    if (retryCnt <= 0)
                    {
                        break;
                    }
                    // Example: a minimum interval of 300 waits 300 ms before the second attempt,
                    // while 5000 is capped at 1000 ms.
                    Thread.Sleep(Math.Min((int)getMinimumMeasInterval(devE2), 1000));
                }
                // retryCnt is still positive only when the loop was left through a successful
                // write: 2 after a first-try success, 1 after a second-try success.
                if (retryCnt > 0)
                {
                    device.DeviceName = name;
                    // Raised only after the local name matches what was written.
                    this.OnRequestUpdateDeviceInfo(device);
                }
            }
        }

        /// <summary>
        /// Builds the measured list from MeasValsAvail and the configured validity masks, adds the
        /// calculated codes derived from plausible dummy values, stores all three lists on the
        /// device, and then answers through the cached branch.
        /// </summary>
        protected override IList<Probe> getMeasCapabilities(Device device, MVOrigin mvOrigin)
        {
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return null;
            }
            // After the first successful read, capabilities come from the device's cached lists.
            // The recursive call at the end relies on that cache.
            if (device.MVCodesMeasured != null && device.MVCodesMeasured.Count() > 0)
            {
                Probe probe = null;
                switch (mvOrigin)
                {
                    case MVOrigin.Measured:
                        probe = new Probe(1, device.MVCodesMeasured);
                        break;
                    case MVOrigin.Calculated:
                        probe = new Probe(1, device.MVCodesCalculated);
                        break;
                    default:
                        probe = new Probe(1, device.MVCodesTotal);
                        break;
                }
                return new List<Probe>() { probe };
            }
            // Cleared first, so a failed main-command read leaves no stale availability bits
            // behind for later value reads.
            devE2.MeasValsAvail = 0;
            byte[] buffer = null;
            // Main command 49 (0x31) returns the availability byte. If it fails, null is returned
            // rather than an empty probe list.
            if (!E2ReadByteMainCmd(49, out buffer))
            {
                return null;
            }
            if (buffer != null && buffer.Length > 0)
            {
                devE2.MeasValsAvail = buffer[0];
            }
            IList<MVCode> mvCodesMeasured = new List<MVCode>();
            foreach (var mvDef in devE2.CfgE2MeasValDefinition)
            {
                // Example: MeasValsAvail 0x03 with the default masks selects humidity (0x01) and
                // TEMP__DEG_K (0x02) but not pressure (0x04). A definition with mask 0 is always
                // selected.
                if (IS_FLAGGED(devE2.MeasValsAvail, mvDef.Value.E2ValidityMask))
                {
                    // The code added is the one produced by ApplyUnitConversionStrategy, so the
                    // list holds the converted code rather than the raw code of the definition.
                    MeasValue mvRaw = conv.ApplyUnitConversionStrategy(device, new MeasValue(mvDef.Value.MVCode, MVOrigin.Any, 0));
                    mvCodesMeasured.Add(mvRaw.Code);
                }
            }
            var dummyMeasValList = GetPlausibleDummyMeasVals(device, mvCodesMeasured);
            IList<MVCode> mvCodesCalculated = FindPossibleCalculatedValues(device, dummyMeasValList, mvCodesMeasured);
            IList<MVCode> mvCodesTotal = new List<MVCode>();
            // Union removes codes that are both measured and calculated, keeping each code once.
            mvCodesTotal = mvCodesMeasured.Union(mvCodesCalculated).ToList();
            device.MVCodesMeasured = mvCodesMeasured;
            device.MVCodesCalculated = mvCodesCalculated;
            device.MVCodesTotal = mvCodesTotal;
            // With no measured codes, an empty probe is returned, and the next call reads the
            // device again.
            if (mvCodesMeasured.Count() == 0)
            {
                var probe = new Probe(1, new List<MVCode>());
                return new List<Probe>() { probe };
            }
            // Default ranges are set only after at least one measured code exists, right before
            // the cached branch answers.
            UpdateDefaultMVCodeRanges(device);

            return this.getMeasCapabilities(device, mvOrigin);
        }

        protected override void setMeasCapabilities(Device device, IList<MVCode> mvCodesToEnable)
        {
        }

        protected override MeasValue getMeasValue(Device device, MVType mvType, int probeId, MVCode mvCode, MVOrigin mvOrigin, uint allowAge)
        {
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return null;
            }

            if (!this.IsMeasValueSupported(device, mvType, probeId, mvCode, mvOrigin))
            {
                return null;
            }
            // An allowAge of 0 means the configured cache time is used instead.
            if (allowAge == 0)
            {
                allowAge = this.getCacheMeasValsMSec(device);
            }
            // The cache is refreshed when it is empty or its first value is older than allowAge.
            if ((null == device.LastMeasVals) || (device.LastMeasVals.Count() == 0) || (device.LastMeasVals.First().Age() > allowAge))
            {
                // One refresh reads every available measurand, so requests for other codes within
                // allowAge are answered from the same list without bus traffic.
                device.LastMeasVals = E2ReadAllMeasValues(devE2);
            }
            MeasValue mv;
            // The requested code is looked up in the cached list by conv. The result is null when
            // it cannot be found there.
            if (conv.TryGetMeasValue(mvCode, device.LastMeasVals.ToArray(), out mv))
            {
                return mv;
            }
            return null;
        }

        /// <summary>
        /// Only factory ranges are provided. Any other RangeType reports false, with min and max at
        /// 0.
        /// </summary>
        protected override bool getMeasValueRange(Device device, int probeId, MVCode mvCode, RangeType rangeType, out double min, out double max)
        {
            min = 0;
            max = 0;
            switch (rangeType)
            {
                case RangeType.Factory:
                    DeviceE2Bus devE2 = device as DeviceE2Bus;
                    if (null == devE2)
                    {
                        return false;
                    }

                    // Limits are read from EE memory once and then cached. A code without
                    // configured limits reports no range.
                    if (devE2.CfgMeasValueRanges != null)
                    {
                        // Once the dictionary exists, a code missing from it reports false without
                        // any further device access.
                        if (!devE2.CfgMeasValueRanges.ContainsKey(mvCode))
                        {
                            return false;
                        }
                        var rg = devE2.CfgMeasValueRanges[mvCode];
                        if (rg != null)
                        {
                            min = rg.Min;
                            max = rg.Max;
                            return true;
                        }
                        return false;
                    }
                    // Built once from MVLimits entries. Each entry names two EE memory addresses,
                    // a coded data type, and a source code with its factor.
                    var limitDefinitions = new Dictionary<MVCode, MinMax<double>>();

                    var xpath = "//CommProt/E2BusProtocol/MVLimits";
                    XPathNavigator limitsNavi = XmlHelper.AdjustNaviIfNeeded(device.XmlDataDeviceCfg, xpath);
                    XPathNodeIterator limitNavis = limitsNavi.SelectChildren("MVLimit", string.Empty);
                    foreach (XPathNavigator limitNavi in limitNavis)
                    {
                        var minAddr = limitNavi.GetAttribute("MinValueAddr", string.Empty);
                        var maxAddr = limitNavi.GetAttribute("MaxValueAddr", string.Empty);
                        var dataType = limitNavi.GetAttribute("DataType", string.Empty);
                        var srcMvCode = limitNavi.GetAttribute("SourceMVCode", string.Empty);
                        var srcMvFactor = limitNavi.GetAttribute("SourceMVFactor", string.Empty);
                        // Entries missing either address are skipped. DataType defaults to 1 and
                        // SourceMVFactor to 1.0.
                        if (string.IsNullOrEmpty(minAddr) || string.IsNullOrEmpty(maxAddr))
                        {
                            continue;
                        }
                        if (string.IsNullOrEmpty(dataType))
                        {
                            dataType = "1"; // default
                        }
                        if (string.IsNullOrEmpty(srcMvFactor))
                        {
                            srcMvFactor = "1.0"; // default
                        }

                        var codedType = IntConverter.ParseInvariantCulture(dataType);
                        MVCode srcMV = MVCodeHelper.ParseSafe(srcMvCode, true);
                        float srcFactor = FloatConverter.ParseInvariantCulture(srcMvFactor);

                        double rangeMin = double.NaN;
                        double rangeMax = double.NaN;
                        // Two passes: pass 1 reads the minimum address and pass 2 the maximum.
                        // Each pass reads CodedDataTypeSize(codedType) bytes from EE memory.
                        for (var i = 1; i <= 2; i++)
                        {
                            var byteCount = this.CodedDataTypeSize(codedType);
                            byte addr = 0;
                            switch (i)
                            {
                                case 1:
                                    addr = ByteConverter.Parse(minAddr);
                                    break;
                                case 2:
                                    addr = ByteConverter.Parse(maxAddr);
                                    break;
                            }
                            byte[] buffer;
                            double temp;
                            // A failed read or decode leaves that end at NaN, which drops the
                            // whole entry below.
                            if (this.E2ReadBytesEuE(device, addr, byteCount, out buffer) && this.ByteArray2CodedDataType(codedType, buffer, 0, out temp))
                            {
                                switch (i)
                                {
                                    case 1:
                                        rangeMin = temp;
                                        break;
                                    case 2:
                                        rangeMax = temp;
                                        break;
                                }
                            }
                        }

                        if (!double.IsNaN(rangeMin) && !double.IsNaN(rangeMax))
                        {
                            // Stored limits are divided by the source factor. Example: 10000 with
                            // factor 100 gives 100.0.
                            rangeMin /= srcFactor;
                            rangeMax /= srcFactor;
                            // A second MVLimit with the same SourceMVCode makes Add throw.
                            // CfgMeasValueRanges then stays null, and the limits are read again on
                            // the next call.
                            limitDefinitions.Add(srcMV, new MinMax<double>(rangeMin, rangeMax));
                        }
                    }
                    // Stored even when empty, so the recursive call below takes the cached branch
                    // and returns without reading again.
                    devE2.CfgMeasValueRanges = limitDefinitions;
                    return this.getMeasValueRange(device, probeId, mvCode, rangeType, out min, out max);
                default:
                    return false;
            }
        }
        
        /// <summary>
        /// Implemented as a status-byte read through main command 0x71; the returned byte is not
        /// used.
        /// </summary>
        protected override void triggerMeasurement(Device device)
        {
            E2ReadStatusByte((DeviceE2Bus)device);
        }

        /// <summary>
        /// Runs before the outputs are read. When GetPhysOutputRangeFromSubTypeOrderCode is true,
        /// which is the default, the output type and range on the device are replaced with values
        /// decoded from the subtype.
        /// </summary>
        protected override void getPhysicalOutputs_PreProcessing(Device device, int outputCnt)
        {
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return;
            }

            bool getOutputRangeFromTypeOrderCode = XmlHelper.GetAttributeAsBoolean(device.XmlDataDeviceCfg, "GetPhysOutputRangeFromSubTypeOrderCode", "//CommProt/E2Bus", true);
            if (getOutputRangeFromTypeOrderCode)
            {
                PhysOutputType physOutType = PhysOutputType.I;
                float physRangeMin = 0;
                float physRangeMax = 0;

                // Only the low nibble of the subtype encodes the physical output range.
                byte filteredSubType = (byte)(devE2.ProbeSubType & 0x0f);

                // Example: subtype 0x35 passes 0x05 to the decoder, so probes that differ only in
                // the high nibble share one output range.
                DecodePhysOutputOrderCode(filteredSubType, out physOutType, out physRangeMin, out physRangeMax);
                devE2.PhysType = physOutType;
                devE2.PhysRangeMin = physRangeMin;
                devE2.PhysRangeMax = physRangeMax;
            }
        }

        protected override void getPhysicalOutputs_PostProcessing(Device device, int outputCnt, IList<PhysOutput> outputs)
        {
            // nop
        }

        /// <summary>
        /// Finds where a port's output range is stored in EE memory and which measurand it is
        /// scaled for, from the port's physical output section. The defaults (address 0, index -1,
        /// code None, factor 1) remain whenever a step finds nothing.
        /// </summary>
        private void getPhysicalOutputs_EuEMemSettings(Device device, int portId, out byte e2BusEEMemAddr, out int sourceMVIndex, out MVCode sourceMVCode, out float sourceMVFactor)
        {
            e2BusEEMemAddr = 0;
            sourceMVIndex = -1;
            sourceMVCode = MVCode.None;
            sourceMVFactor = 1.0f;

            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return;
            }

            XPathNavigator physOutMemSettingsNavi = ACommProtBase.getPhysicalOutputSectionNavi(device, portId);
            // Address 0 means no EE memory settings for this port; the other out values then keep
            // their defaults.
            e2BusEEMemAddr = 0x00; // 0x00 is invalid addr for current setup
            string addr = physOutMemSettingsNavi.GetAttribute("E2BusEEMemAddr", string.Empty);
            if (!string.IsNullOrEmpty(addr))
            {
                e2BusEEMemAddr = ByteConverter.Parse(addr);
            }
            if (0 == e2BusEEMemAddr)
            {
                return;
            }

            // SourceMVCode / SourceMVIndex / SourceMVFactor - Preps
            string sourceIndex = physOutMemSettingsNavi.GetAttribute("SourceMVIndex", string.Empty);
            if (!string.IsNullOrEmpty(sourceIndex))
            {
                sourceMVIndex = IntConverter.Parse(sourceIndex);
            }

            double sourceFactor;
            // An index from 1 to 254 takes its code and factor from the index table. A
            // SourceMVCode attribute read next overrides that code.
            if (sourceMVIndex > 0 && sourceMVIndex < 0xff)
            {
                sourceMVCode = E2MVIndexToMVCode(device, sourceMVIndex, out sourceFactor);
                sourceMVFactor = (float)sourceFactor;
            }

            string sourceMV = physOutMemSettingsNavi.GetAttribute("SourceMVCode", string.Empty);
            if (!string.IsNullOrEmpty(sourceMV))
            {
                sourceMVCode = MVCodeHelper.ParseSafe(sourceMV, true);
            }
            if (MVCode.None == sourceMVCode)
            {
                return;
            }
            // With only a code given, the index is derived from the code. If nothing matches, 0 is
            // returned, and decoding with index 0 later gives NaN.
            if (-1 == sourceMVIndex)
            {
                sourceMVIndex = MVCodeToE2MVIndex(device, sourceMVCode, out sourceFactor);
            }

            // The factor from the index lookup is discarded here; only SourceMVFactor from the
            // configuration changes it.
            sourceMVFactor = 1;
            string sourceFact = physOutMemSettingsNavi.GetAttribute("SourceMVFactor", string.Empty);
            if (!string.IsNullOrEmpty(sourceFact))
            {
                sourceMVFactor = FloatConverter.ParseInvariantCulture(sourceFact);
            }
        }

        /// <summary>
        /// Probes with an output area take their ranges from the decoded block. Other probes read a
        /// 4-byte range from the port's EE memory address and convert it with the source
        /// measurand's scaling.
        /// </summary>
        protected override void getPhysicalOutputs_AnalogOutput(Device device, int portId, int hwPortId, IList<PhysOutput> outputs)
        {
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return;
            }
            if (E2IsOutputAreaMemorySupported(device))
            {
                getPhysicalOutputs_ReadFromOutputAreaMemory_AnalogOutput(devE2, portId, hwPortId, outputs);
            }
            else
            {
                byte e2BusEEMemAddr;
                int sourceMVIndex;
                MVCode sourceMVCode;
                float sourceMVFactor;
                getPhysicalOutputs_EuEMemSettings(device, portId, out e2BusEEMemAddr, out sourceMVIndex, out sourceMVCode, out sourceMVFactor);

                float outRangeMin = 0.0f;
                float outRangeMax = 0.0f;

                byte[] buffer;
                if (E2ReadBytesEuE(device, e2BusEEMemAddr, 4, out buffer))
                {
                    // Min is at offset 0 and max at offset 2 of the 4-byte range.
                    outRangeMin = (float)E2BusMeasvalBytesToDouble(device, sourceMVIndex, buffer, 0, sourceMVFactor);
                    outRangeMax = (float)E2BusMeasvalBytesToDouble(device, sourceMVIndex, buffer, 2, sourceMVFactor);
                    // The raw range is interpreted in sourceMVCode and then passed through the
                    // unit conversion strategy, so the output carries the converted code.
                    MeasValue outRangeMinMV = conv.ApplyUnitConversionStrategy(device, new MeasValue(sourceMVCode, MVOrigin.Measured, outRangeMin));
                    MeasValue outRangeMaxMV = conv.ApplyUnitConversionStrategy(device, new MeasValue(sourceMVCode, MVOrigin.Measured, outRangeMax));
                    outRangeMinMV.Value = Prettifier.PrettifyMin(outRangeMinMV.Value, sourceMVFactor);
                    outRangeMaxMV.Value = Prettifier.PrettifyMax(outRangeMaxMV.Value, sourceMVFactor);

                    // The physical range comes from the subtype decoded in pre-processing. An
                    // output whose converted code is None is not added.
                    var output = new AnalogOutput(device, devE2.PhysType, portId, outRangeMinMV.Code, 1, new MinMax<double>(devE2.PhysRangeMin, devE2.PhysRangeMax), new MinMax<double>(outRangeMinMV.Value, outRangeMaxMV.Value));
                    if (output != null && output.Code != MVCode.None)
                    {
                        outputs.Add(output);
                    }
                }
            }
        }

        /// <summary>
        /// Reads and decodes the output area on first use; later calls reuse the cached blocks. A
        /// port without a non-factory analog block yields no output.
        /// </summary>
        private void getPhysicalOutputs_ReadFromOutputAreaMemory_AnalogOutput(DeviceE2Bus devE2, int portId, int hwPortId, IList<PhysOutput> outputs)
        {
            if (null == devE2.OutputAreaRawData)
            {
                readOutputAreaBlocks(devE2);
            }
            if (null == devE2.OutputAreaBlocks)
            {
                return;
            }
            // Reading uses the non-factory block of the port; writing uses the writeable one.
            var outBlock = devE2.OutputAreaBlocks.FirstOrDefault(a => a is E2OutputAreaBlockAnalog && a.HWPortId == hwPortId && !a.BlockFactory);
            if (null == outBlock)
            {
                return;
            }
            if (outBlock is E2OutputAreaBlockAnalog)
            {
                var outBlockAnalog = outBlock as E2OutputAreaBlockAnalog;
                // These ranges are used as decoded, with no unit conversion, unlike the EE memory
                // path.
                var outRangeMinMV = new MeasValue(outBlockAnalog.MVCode, MVOrigin.Measured, outBlockAnalog.MeasRange.Min);
                var outRangeMaxMV = new MeasValue(outBlockAnalog.MVCode, MVOrigin.Measured, outBlockAnalog.MeasRange.Max);
                outRangeMinMV.Value = Prettifier.PrettifyMin(outRangeMinMV.Value, outBlockAnalog.MVFactor);
                outRangeMaxMV.Value = Prettifier.PrettifyMax(outRangeMaxMV.Value, outBlockAnalog.MVFactor);

                // The physical type and range come from the block itself, not from the subtype.
                var output = new AnalogOutput(devE2, outBlockAnalog.PhysType, portId, outRangeMinMV.Code, 1, outBlockAnalog.PhysRange, new MinMax<double>(outRangeMinMV.Value, outRangeMaxMV.Value));
                if (output != null && output.Code != MVCode.None)
                {
                    outputs.Add(output);
                }
            }
        }

        /// <summary>
        /// The output area is a chain of blocks. Each block starts with its length byte, followed
        /// by an attribute byte. A length of 0x00 ends the chain. A length of 0xFF means the area
        /// is unformatted, and parsing stops with the block list left as far as it got. The read
        /// starts at address 0x01 because address 0x00 holds the total size (see
        /// E2IsOutputAreaMemorySupported).
        /// </summary>
        private void readOutputAreaBlocks(DeviceE2Bus devE2)
        {
            byte[] outputArea;
            // Called only after E2IsOutputAreaMemorySupported stored a positive size. A failed
            // read leaves both OutputAreaRawData and OutputAreaBlocks null, so the next output
            // query tries again.
            if (!E2ReadBytesOutputArea(devE2, 0x01, devE2.OutputAreaTotalSize, out outputArea))
            {
                return;
            }
            devE2.OutputAreaRawData = outputArea;
            devE2.OutputAreaBlocks = new List<E2OutputAreaBlockBase>();
            // maxSize is the last valid index of the cached copy.
            var maxSize = devE2.OutputAreaTotalSize - 1;
            for (int oaIdx = 0; oaIdx <= maxSize; oaIdx++)
            {
                var blockLength = outputArea[oaIdx];
                if (blockLength == 0x00)
                {
                    break;
                }
                if (0xff == blockLength)
                {
                    return; //unformatted (or wrongly formatted) output area
                }

                byte blockAttributes = outputArea[oaIdx + 1];

                // Attribute byte: bit 7 set marks a writeable block. Bit 6 clear marks a factory
                // block. The low six bits give the block kind.
                bool blockWriteable = (0x00 != (blockAttributes & 0x80));
                bool blockFactory = (0x00 == (blockAttributes & 0x40)); 

                // 0x01 - Analog output statement
                int blockKind = blockAttributes & 0x3f;
                // Only kind 0x01 is decoded. Other kinds are stepped over by their length without
                // creating an entry.
                switch (blockKind)
                {
                    case 0x01:
                        // Receives the last valid index, so it can reject a block that would run
                        // past the end of the area.
                        decodeOutputAreaBlock_Analog(devE2, outputArea, oaIdx, maxSize, blockWriteable, blockFactory, blockLength);
                        break;
                }
                // Jumps to the next block's length byte. Example: a 15-byte block at index 0 moves
                // oaIdx to 14 here, and the loop increment then brings it to 15.
                oaIdx += blockLength - 1; // "-1" because loop has already next increment
            }
        }

        /// <summary>
        /// Analog block layout, relative to the block start: +2 hardware port, +3 output type code,
        /// +4 measurand index, +5 failsafe value, +7/+9 measurement range min/max, +11/+13 physical
        /// range min/max. Each value is two bytes, so the block needs at least 15 bytes, and its
        /// last byte must still be inside the area.
        /// </summary>
        private void decodeOutputAreaBlock_Analog(DeviceE2Bus devE2, byte[] outputArea, int oaIdx, int oaIdxMax, bool blockWriteable, bool blockFactory, int blockLength)
        {
            if (blockLength < 15 ||
                oaIdx + 14 > oaIdxMax)
            {
                return;
            }
            try
            {
                var aOut = new E2OutputAreaBlockAnalog();
                aOut.BlockLength = blockLength;
                aOut.BlockOffset = oaIdx;
                aOut.BlockWriteable = blockWriteable;
                aOut.BlockFactory = blockFactory;
                // oaIdx + 1: Block attributes

                aOut.HWPortId = outputArea[oaIdx + 2];
                // Stays -1 for any type code other than 100 or 110. The physical range then takes
                // the unsigned path of E2BusMeasvalBytesToDouble with factor 1.
                int devRawTypeIdx = -1;
                aOut.OutputTypeCode = outputArea[oaIdx + 3];
                switch (aOut.OutputTypeCode)
                {
                    case 0x64: //100
                        aOut.PhysType = PhysOutputType.I;
                        aOut.PhysOutputRangeFactor = 1000;
                        devRawTypeIdx = 172;
                        break;
                    case 0x6e: //110
                        aOut.PhysType = PhysOutputType.U;
                        aOut.PhysOutputRangeFactor = 1000;
                        devRawTypeIdx = 153;
                        break;
                }
                
                double f;
                int mviBase10 = outputArea[oaIdx + 4];
                // The index byte selects the code and the divisor. Example: index 10 gives RH__PCT
                // divided by 100.
                aOut.MVCode = this.E2MVIndexToMVCode(devE2, mviBase10, out f);
                // A block whose measurand index maps to no code is dropped entirely rather than
                // added half-filled.
                if (MVCode.None == aOut.MVCode)
                {
                    return;
                }
                aOut.MVFactor = f;

                // Failsafe value, range minimum and range maximum share the measurand's index and
                // divisor. Example: index 10 with raw 5000 gives 50.0.
                aOut.FailsafeValue = E2BusMeasvalBytesToDouble(devE2, mviBase10, outputArea, oaIdx + 5, f);

                double a = E2BusMeasvalBytesToDouble(devE2, mviBase10, outputArea, oaIdx + 7, f);
                double b = E2BusMeasvalBytesToDouble(devE2, mviBase10, outputArea, oaIdx + 9, f);
                aOut.MeasRange = new MinMax<double>(a, b);

                // The physical range is decoded with a fixed index, 172 for current and 153 for
                // voltage. Both are in the signed group of E2BusMeasvalBytesToDouble. The divisor
                // is 1000, so a stored 20000 becomes 20.0.
                double c = E2BusMeasvalBytesToDouble(devE2, devRawTypeIdx, outputArea, oaIdx + 11, aOut.PhysOutputRangeFactor);
                double d = E2BusMeasvalBytesToDouble(devE2, devRawTypeIdx, outputArea, oaIdx + 13, aOut.PhysOutputRangeFactor);
                aOut.PhysRange = new MinMax<double>(c, d);

                // Added only when every step above succeeded. Any exception drops the block
                // silently and parsing carries on with the next one.
                devE2.OutputAreaBlocks.Add(aOut);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Decodes a two-byte field at startIndex and divides it by factor. Indices in the first
        /// group are read as signed 16-bit. All others, including unknown ones, are read as
        /// unsigned. Index 0, index 0xFF or a null buffer yield NaN. Example: raw 2500 with factor
        /// 100 gives 25.0. A raw 0xFF38 gives -200 as signed and 65336 as unsigned.
        /// </summary>
        public double E2BusMeasvalBytesToDouble(Device device, int e2MvIndex, byte[] buffer, int startIndex, double factor, bool reverseByteOrder = false)
        {
            if (0 == e2MvIndex || 0xff == e2MvIndex || null == buffer)
            {
                return double.NaN;
            }

            switch (e2MvIndex)
            {
                case   1:
                case   2:
                case   3:
                case  11:
                case  52:
                case  53:
                case  54:
                case  55:
                case  65:
                case  66:
                case 153:
                case 154:
                case 155:
                case 162:
                case 163:
                case 164:
                case 171:
                case 172:
                case 173:
                case 174:
                case 175:
                case 176:
                case 183:
                case 184:
                case 185:
                case 186:
                case 187:
                case 188:
                case 189:
                case 190:
                case 191:
                    return ByteConverter.ToInt16(buffer, startIndex, reverseByteOrder) / factor;
                case  4:
                case  5:
                case 10:
                case 20:
                case 21:
                case 22:
                case 23:
                case 30:
                case 31:
                case 40:
                case 50:
                case 51:
                case 56:
                case 57:
                case 60:
                case 61:
                case 62:
                case 63:
                case 64:
                case 67:
                case 68:
                case 70:
                case 72:
                case 73:
                case 74:
                case 75:
                case 76:
                case 79:
                case 80:
                case 81:
                case 82:
                case 83:
                case 84:
                case 85:
                case 86:
                case 87:
                case 88:
                case 89:
                case 90:
                case 100:
                case 101:
                case 156:
                case 157:
                case 158:
                case 159:
                case 160:
                case 161:
                case 165:
                case 166:
                case 167:
                case 168:
                case 169:
                case 170:
                case 177:
                case 178:
                case 179:
                case 180:
                case 181:
                case 182:
                default:
                    // A factor below 1 scales up. Example: raw 5 with factor 0.1 gives 50.
                    return ByteConverter.ToUInt16(buffer, startIndex, reverseByteOrder) / factor;
            }
        }

        /// <summary>
        /// Inverse of E2BusMeasvalBytesToDouble, using the same signed/unsigned grouping. value *
        /// factor is truncated by the cast, not rounded. Example: 25.0 * 100 is stored as 2500. A
        /// NaN value, index 0, index 0xFF or a null buffer leaves the buffer untouched.
        /// </summary>
        public void E2BusMeasvalDoubleToBytes(Device device, double value, int e2MvIndex, byte[] buffer, int startIndex, double factor, bool reverseByteOrder = false)
        {
            if (Double.IsNaN(value) || 0 == e2MvIndex || 0xff == e2MvIndex || null == buffer)
            {
                return;
            }
            switch (e2MvIndex)
            {
                case 1:
                case 2:
                case 3:
                case 11:
                case 52:
                case 53:
                case 54:
                case 55:
                case 65:
                case 66:
                case 153:
                case 154:
                case 155:
                case 162:
                case 163:
                case 164:
                case 171:
                case 172:
                case 173:
                case 174:
                case 175:
                case 176:
                case 183:
                case 184:
                case 185:
                case 186:
                case 187:
                case 188:
                case 189:
                case 190:
                case 191:
                    // The short cast truncates toward zero. Example: -12.345 × 100 = -1234.5 is
                    // stored as -1234.
                    ByteConverter.CopyToArray((short)(value * factor), buffer, startIndex);
                    break;
                case 4:
                case 5:
                case 10:
                case 20:
                case 21:
                case 22:
                case 23:
                case 30:
                case 31:
                case 40:
                case 50:
                case 51:
                case 56:
                case 57:
                case 60:
                case 61:
                case 62:
                case 63:
                case 64:
                case 67:
                case 68:
                case 70:
                case 72:
                case 73:
                case 74:
                case 75:
                case 76:
                case 79:
                case 80:
                case 81:
                case 82:
                case 83:
                case 84:
                case 85:
                case 86:
                case 87:
                case 88:
                case 89:
                case 90:
                case 100:
                case 101:
                case 156:
                case 157:
                case 158:
                case 159:
                case 160:
                case 161:
                case 165:
                case 166:
                case 167:
                case 168:
                case 169:
                case 170:
                case 177:
                case 178:
                case 179:
                case 180:
                case 181:
                case 182:
                default:
                    // Example: 20.0 with factor 1000 stores the unsigned word 20000.
                    ByteConverter.CopyToArray((ushort)(value * factor), buffer, startIndex);
                    break;
            }
            return;
        }

        /// <summary>
        /// Writes back only what changed. The cached output area is copied, the block is re-encoded
        /// into the copy, and then each run of consecutive differing bytes is sent as a single
        /// write. Cached index i sits at device address 1 + i, because the cache was read starting
        /// at output-area address 0x01. Example: if cached bytes 7 to 10 differ, one 4-byte write
        /// goes to address 8.
        /// </summary>
        private void setPhysicalOutput_WriteToOutputAreaMemory(DeviceE2Bus devE2, PhysOutput physOut)
        {
            // The re-encoding works on a fresh copy, so the cache still holds the device state to
            // compare against. It expects OutputAreaRawData and OutputAreaBlocks to be filled, as
            // they are after the outputs were read from the area.
            var newOutputArea = new byte[devE2.OutputAreaTotalSize];
            for (int i = 0; i < devE2.OutputAreaTotalSize; i++)
            {
                newOutputArea[i] = devE2.OutputAreaRawData[i];
            }
            if (physOut is AnalogOutput)
            {
                AnalogOutput aout = (AnalogOutput)physOut;
                // Only a writeable block of the same hardware port is targeted. Without one,
                // nothing is written and the cache stays unchanged.
                var ablock = devE2.OutputAreaBlocks.FirstOrDefault(a => a is E2OutputAreaBlockAnalog && a.HWPortId == physOut.HWPortId && a.BlockWriteable);
                if (null == ablock || !(ablock is E2OutputAreaBlockAnalog))
                {
                    return;
                }

                encodeOutputAreaBlock_Analog(devE2, ref newOutputArea, ablock as E2OutputAreaBlockAnalog, aout);
            }

            int realStartIdx = 0;
            IList<byte> diffData = null;
            for (int i = 0; i < newOutputArea.Length; i++)
            {
                if (newOutputArea[i] != devE2.OutputAreaRawData[i])
                {
                    if (null == diffData)
                    {
                        diffData = new List<byte>();
                        realStartIdx = i;
                    }
                    diffData.Add(newOutputArea[i]);
                }
                else
                {
                    if (null != diffData)
                    {
                        // A run is flushed as soon as an unchanged byte follows it. Example:
                        // cached bytes 3 and 4 differing and byte 5 equal produce one 2-byte write
                        // at address 4.
                        E2WriteBytesOutputArea(devE2, (byte)(1 + realStartIdx), diffData.ToArray());
                        diffData = null;
                    }
                }
            }
            if (null != diffData)
            {
                // Flushes a run that reaches the end of the area.
                E2WriteBytesOutputArea(devE2, (byte)(1 + realStartIdx), diffData.ToArray());
                diffData = null;
            }

            // The cache is replaced only after every write has returned. A write that throws
            // leaves the old raw data in place, so the next diff is still taken against the last
            // state known to be on the device.
            devE2.OutputAreaRawData = newOutputArea;
        }

        /// <summary>
        /// Writes the new type, measurand index and both ranges into the copy at the block's
        /// offset. The failsafe value at +5 is not rewritten. The output type byte at +3 is only
        /// rewritten when the requested type differs from the block's current one.
        /// </summary>
        private void encodeOutputAreaBlock_Analog(DeviceE2Bus devE2, ref byte[] newOutputArea, E2OutputAreaBlockAnalog ablock, AnalogOutput aout)
        {
            // blockIdx indexes newOutputArea, the same offset that decoding recorded.
            int blockIdx = ablock.BlockOffset;
            int rawTypeIdx = -1;
            if (ablock.PhysType != aout.Type)
            {
                ablock.PhysType = aout.Type;
                switch (aout.Type)
                {
                    case PhysOutputType.I:
                        ablock.OutputTypeCode = 0x64; //100
                        ablock.PhysOutputRangeFactor = 1000;
                        rawTypeIdx = 172;
                        break;
                    case PhysOutputType.U:
                        ablock.OutputTypeCode = 0x6e; //110
                        ablock.PhysOutputRangeFactor = 1000;
                        rawTypeIdx = 153;
                        break;
                }
                newOutputArea[blockIdx + 3] = (byte)ablock.OutputTypeCode;
            }
            else
                rawTypeIdx = (PhysOutputType.I == ablock.PhysType) ? 172 : ((PhysOutputType.U == ablock.PhysType) ? 153 : -1);

            double e2_mv_index_base_factor;
            // The index comes from the new code. If nothing matches, 0 is written at +4, and both
            // range writes below leave their bytes unchanged because index 0 is ignored.
            int mviBase10 = MVCodeToE2MVIndex(devE2, aout.Code, out e2_mv_index_base_factor);
            ablock.MVCode = aout.Code;
            ablock.MVFactor = e2_mv_index_base_factor;
            newOutputArea[blockIdx + 4] = (byte)mviBase10;

            // The block object is updated in place, so the cached block list reflects the request
            // before the device write happens.
            ablock.MeasRange = aout.MVRange;
            E2BusMeasvalDoubleToBytes(devE2, ablock.MeasRange.Min, mviBase10, newOutputArea, blockIdx + 7, e2_mv_index_base_factor);
            E2BusMeasvalDoubleToBytes(devE2, ablock.MeasRange.Max, mviBase10, newOutputArea, blockIdx + 9, e2_mv_index_base_factor);

            ablock.PhysRange = aout.PhysRange;
            // Example: a current range of 4 to 20 with factor 1000 stores 4000 and 20000 as signed
            // words under index 172.
            E2BusMeasvalDoubleToBytes(devE2, ablock.PhysRange.Min, rawTypeIdx, newOutputArea, blockIdx + 11, ablock.PhysOutputRangeFactor);
            E2BusMeasvalDoubleToBytes(devE2, ablock.PhysRange.Max, rawTypeIdx, newOutputArea, blockIdx + 13, ablock.PhysOutputRangeFactor);
        }

        /// <summary>
        /// Only analog outputs are written. Output-area probes send the changed bytes of the whole
        /// area. Other probes write a 4-byte min/max pair to EE memory, and only for the humidity
        /// and temperature classes.
        /// </summary>
        protected override void setPhysicalOutput_Internal(Device device, PhysOutput output, int outIdx, PhysOutput oldPhysOutput)
        {
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return;
            }
            if (output is AnalogOutput)
            {
                AnalogOutput aout = (AnalogOutput)output;
                bool oldWasAnalog = oldPhysOutput is AnalogOutput;
                AnalogOutput aoutOld = oldWasAnalog ? (AnalogOutput)oldPhysOutput : null;

                if (E2IsOutputAreaMemorySupported(device))
                {
                    setPhysicalOutput_WriteToOutputAreaMemory(devE2, aout);
                }
                else
                {
                    // Just write data if there are changes
                    if (null == aoutOld || aout.MVRange.Min != aoutOld.MVRange.Min || aout.MVRange.Max != aoutOld.MVRange.Max)
                    {
                        byte e2BusEEMemAddr;
                        int sourceMVIndex;
                        MVCode sourceMVCode;
                        float sourceMVFactor;
                        // Address and scaling come from the same port configuration that the read
                        // path uses, so a value read back decodes with the same factor.
                        getPhysicalOutputs_EuEMemSettings(device, aout.PortId, out e2BusEEMemAddr, out sourceMVIndex, out sourceMVCode, out sourceMVFactor);

                        byte[] buffer = new byte[4];
                        switch (MVEnumerator.GetClass(aout.Code))
                        {
                            case MVClass.Humidity:
                                MeasValue measHumidityMin = new MeasValue(aout.Code, MVOrigin.Any, aout.MVRange.Min, sourceMVCode);
                                MeasValue measHumidityMax = new MeasValue(aout.Code, MVOrigin.Any, aout.MVRange.Max, sourceMVCode);
                                // Example: 2500 is stored little-endian as C4 09.
                                int humidityMin = (int)Round(measHumidityMin.Value * sourceMVFactor);
                                int humidityMax = (int)Round(measHumidityMax.Value * sourceMVFactor);
                                buffer[0] = (byte)(humidityMin & 0xff);
                                buffer[1] = (byte)((humidityMin >> 8) & 0xff);
                                buffer[2] = (byte)(humidityMax & 0xff);
                                buffer[3] = (byte)((humidityMax >> 8) & 0xff);
                                E2WriteBytesEuE(device, e2BusEEMemAddr, buffer);
                                break;
                            // Temperature uses the same little-endian min/max layout as humidity.
                            case MVClass.Temperature:
                                MeasValue measTemperatureMin = new MeasValue(aout.Code, MVOrigin.Any, aout.MVRange.Min, sourceMVCode);
                                MeasValue measTemperatureMax = new MeasValue(aout.Code, MVOrigin.Any, aout.MVRange.Max, sourceMVCode);
                                int temperatureMin = (int)Round(measTemperatureMin.Value * sourceMVFactor);
                                int temperatureMax = (int)Round(measTemperatureMax.Value * sourceMVFactor);
                                buffer[0] = (byte)(temperatureMin & 0xff);
                                buffer[1] = (byte)((temperatureMin >> 8) & 0xff);
                                buffer[2] = (byte)(temperatureMax & 0xff);
                                buffer[3] = (byte)((temperatureMax >> 8) & 0xff);
                                E2WriteBytesEuE(device, e2BusEEMemAddr, buffer);
                                break;
                        }
                    }
                }
            }
        }

        protected override IList<Probe> scanForIntelligentProbes(Device device, int probesToScan, bool factorySerialNumber = false)
        {
            return null; //not supported
        }

        protected override bool hasDisplay(Device device)
        {
            return false;
        }

        protected override void factoryReset(Device device)
        {
            // Resets the customer calibration of every class.
            this.resetCustomerCalibration(device, MVClass.Global);
        }

        protected override bool canFactoryReset(Device device)
        {
            return false; //not supported
        }

        protected override void reboot(Device device)
        {
            throw new CommProtException(this, "Reboot not supported by device.");
        }

        protected override bool canReboot(Device device)
        {
            return false; //not supported
        }

        #region Air Pressure
        /// <summary>
        /// In the regions below, the getters throw CommProtException and the matching setters
        /// return without touching the device.
        /// </summary>
        protected override MeasValue getAirPressure(Device device)
        {
            throw new CommProtException(this, "GetAirPressure not supported by device.");
        }

        protected override void setAirPressure(Device device, MeasValue value)
        {
            return;
        }
        #endregion
        #region Self Observation Cycle Time
        protected override TimeSpanObj getAutoAdjustmentCycleTime(Device device)
        {
            throw new CommProtException(this, "GetAutoAdjustmentCycleTime not supported by device.");
        }

        protected override void setAutoAdjustmentCycleTime(Device device, TimeSpanObj value)
        {
            return;
        }
        #endregion
        #region Output Freeze Time
        protected override TimeSpanObj getOutputFreezeTime(Device device)
        {
            throw new CommProtException(this, "GetOutputFreezeTime not supported by device.");
        }

        protected override void setOutputFreezeTime(Device device, TimeSpanObj value)
        {
            return;
        }
        #endregion
        #region HumiditySensorProperties
        protected override bool getHumiditySensorProperties(Device device, out double capacity76, out double coefficient)
        {
            throw new CommProtException(this, "GetHumiditySensorProperties not supported by device.");
        }

        protected override void setHumiditySensorProperties(Device device, double capacity76, double coefficient)
        {
            return;
        }
        #endregion
        #region HumiditySensorOffsetGain
        protected override bool getHumiditySensorOffsetGain(Device device, out double offset, out double gain)
        {
            throw new CommProtException(this, "GetHumiditySensorOffsetGain not supported by device.");
        }

        protected override void setHumiditySensorOffsetGain(Device device, double offset, double gain)
        {
            return;
        }
        #endregion
        #region TemperatureSensorProperties
        protected override bool getTemperatureSensorProperties(Device device, byte index, out double r0, out double coefficient)
        {
            throw new CommProtException(this, "GetTemperatureSensorProperties not supported by device.");
        }

        protected override void setTemperatureSensorProperties(Device device, byte index, double r0, double coefficient)
        {
            return;
        }
        #endregion
        #region TemperatureSensorResistanceOffset
        protected override bool getTemperatureSensorResistanceOffset(Device device, out double offset)
        {
            throw new CommProtException(this, "GetTemperatureSensorResistanceOffset not supported by device.");
        }

        protected override void setTemperatureSensorResistanceOffset(Device device, double offset)
        {
            return;
        }
        #endregion
        #region AutoRecoveryDuration
        protected override bool getAutoRecoveryDuration(Device device, DurationType type, out TimeSpanObj value, out bool enabled)
        {
            throw new CommProtException(this, "GetAutoRecoveryDuration not supported by device.");
        }

        protected override void setAutoRecoveryDuration(Device device, DurationType type, TimeSpanObj value, bool enabled)
        {
            return;
        }
        #endregion
        #region AutoRecoveryHumidityTriggerValue
        protected override bool getAutoRecoveryHumidityTriggerValue(Device device, out MeasValue value, out bool enabled)
        {
            throw new CommProtException(this, "GetAutoRecoveryHumidityTriggerValue not supported by device.");
        }

        protected override void setAutoRecoveryHumidityTriggerValue(Device device, MeasValue value, bool enabled)
        {
            return;
        }
        #endregion
        #region WaterContentParamtersAB
        protected override bool getWaterContentParametersAB(Device device, out double paramA, out double paramB)
        {
            throw new CommProtException(this, "GetWaterContentParametersAB not supported by device.");
        }

        protected override void setWaterContentParametersAB(Device device, double paramA, double paramB)
        {
            return;
        }
        #endregion
        #region WaterContentParamtersC1ToC4
        protected override bool getWaterContentParametersC1ToC4(Device device, out double paramC1, out double paramC2, out double paramC3, out double paramC4)
        {
            throw new CommProtException(this, "GetWaterContentParametersC1ToC4 not supported by device.");
        }

        protected override void setWaterContentParametersC1ToC4(Device device, double paramC1, double paramC2, double paramC3, double paramC4)
        {
            return;
        }
        #endregion
        #region OilName
        protected override string getOilName(Device device)
        {
            throw new CommProtException(this, "GetOilName not supported by device.");
        }

        protected override void setOilName(Device device, string name)
        {
            return;
        }
        #endregion
        #region SorptionIsotherm
        protected override bool getSorptionIsotherm(Device device, out double a0, out double a1, out double a2, out double a3, out double a4, out MeasValue temp)
        {
            throw new CommProtException(this, "GetSorptionIsotherm not supported by device.");
        }
        
        protected override void setSorptionIsotherm(Device device, double a0, double a1, double a2, double a3, double a4, MeasValue temp)
        {
            return;
        }
        #endregion
        
        #region Customer Scaling
        /// <summary>
        /// Answers from the availability bytes alone, without device traffic. CATSMVCfgAvail bits 0
        /// to 3 map to humidity, temperature, pressure and Specific, and CATSGenCfgAvail bit 0 maps
        /// to Global.
        /// </summary>
        protected override bool isCustomerCalibrationSupported(Device device, MVClass mvClass, bool hideGlobalIfAnyOtherAvailable = true)
        {
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return false;
            }

            switch (mvClass)
            {
                case MVClass.Global:
                    // Global calibration is hidden when any per-class calibration flag in the low
                    // nibble is set.
                    if (hideGlobalIfAnyOtherAvailable && (devE2.CATSMVCfgAvail & 0x0F) != 0)
                    {
                        return false;
                    }
                    return IS_FLAGGED(devE2.CATSGenCfgAvail, 0x01);
                case MVClass.Humidity:
                    if (IS_FLAGGED(devE2.CATSMVCfgAvail, 0x01))
                    {
                        return true;
                    }
                    // Type 7 offers calibration for every measurand it reports.
                    if (7 == devE2.ProbeType)
                    {
                        // Example: MeasValsAvail 0x03 on type 7 enables both humidity and
                        // temperature, even with CATSMVCfgAvail at 0.
                        byte measValsAvail = (byte)(devE2.MeasValsAvail & 0x0f);
                        if (0x01 == (measValsAvail & 0x01))
                        {
                            return true;
                        }
                    }
                    return false;
                case MVClass.Temperature:
                    if (IS_FLAGGED(devE2.CATSMVCfgAvail, 0x02))
                    {
                        return true;
                    }
                    if (7 == devE2.ProbeType)
                    {
                        byte measValsAvail = (byte)(devE2.MeasValsAvail & 0x0f);
                        if (0x02 == (measValsAvail & 0x02))
                        {
                            return true;
                        }
                    }
                    return false;
                case MVClass.Pressure:
                    return IS_FLAGGED(devE2.CATSMVCfgAvail, 0x04);
                case MVClass.Specific:
                    return IS_FLAGGED(devE2.CATSMVCfgAvail, 0x08);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Type 7 compares stored calibration words with fixed reference words. Other types treat a
        /// plausible timestamp in customer memory as proof of calibration and return its date.
        /// </summary>
        protected override bool isCustomerCalibrated(Device device, MVClass mvClass, out DateTime? dateOfCalibration, bool hideGlobalIfAnyOtherAvailable = true)
        {
            dateOfCalibration = null;

            if (!this.isCustomerCalibrationSupported(device, mvClass, hideGlobalIfAnyOtherAvailable))
            {
                return false;
            }
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return false;
            }

            if (7 == devE2.ProbeType)
            {
                byte[] buffer;
                switch (mvClass)
                {
                    case MVClass.Humidity:
                        // Reads 16 bytes from EE address 0x14. Humidity uses the words at offsets
                        // 0x02, 0x06, 0x0A and 0x0E, and temperature those at 0x00, 0x04, 0x08 and
                        // 0x0C.
                        if (E2ReadBytesEuE(device, 0x14, 16, out buffer))
                        {
                            int gainHMin = ByteConverter.ToInt16(buffer, 0x02, false);
                            int gainHMax = ByteConverter.ToInt16(buffer, 0x06, false);
                            int gainPtHMin = ByteConverter.ToInt16(buffer, 0x0a, false);
                            int gainPtHMax = ByteConverter.ToInt16(buffer, 0x0e, false);
                            // Anything other than these four stored words counts as calibrated.
                            if (1000 != gainHMin || 1000 != gainHMax || 7600 != gainPtHMin || 7600 != gainPtHMax)
                            {
                                return true;
                            }
                        }
                        return false;
                    case MVClass.Temperature:
                        if (E2ReadBytesEuE(device, 0x14, 16, out buffer))
                        {
                            int gainTMax = ByteConverter.ToInt16(buffer, 0x00, false);
                            int gainTMin = ByteConverter.ToInt16(buffer, 0x04, false);
                            int gainPtTMax = ByteConverter.ToInt16(buffer, 0x08, false);
                            int gainPtTMin = ByteConverter.ToInt16(buffer, 0x0C, false);
                            if (-2000 != gainTMax || -2000 != gainTMin || 6000 != gainPtTMax || 6000 != gainPtTMin)
                            {
                                return true;
                            }
                        }
                        return false;
                    default:
                        return false;
                }
            }

            // Timestamps are three bytes each: 0x80 for Global, then 0x83, 0x86, 0x89 and 0x8C for
            // the four classes. Any other class keeps 0 and reports false.
            byte addr = 0x00;
            switch (mvClass)
            {
                case MVClass.Global:
                    addr = 0x80;
                    break;
                case MVClass.Humidity:
                    addr = 0x83;
                    break;
                case MVClass.Temperature:
                    addr = 0x86;
                    break;
                case MVClass.Pressure:
                    addr = 0x89;
                    break;
                case MVClass.Specific:
                    addr = 0x8c;
                    break;
            }

            if (0 != addr)
            {
                byte[] buffer;
                //Get timestamp
                if (E2ReadBytesCustomer(device, addr, 0x03, out buffer) &&
                    0x00 != buffer[0] && 0x01 != buffer[0] && 0xff != buffer[0] && 0x55 != buffer[0] &&
                    buffer[1] >= 1 && buffer[1] <= 12 &&
                    buffer[2] >= 1 && buffer[2] <= 31)
                {
                    // Year bytes 0x00, 0x01, 0xFF and 0x55 count as "no timestamp". The date
                    // written by a reset (2000-01-01, year byte 0) therefore reads as not
                    // calibrated.
                    dateOfCalibration = new DateTime(buffer[0] + 2000, buffer[1], buffer[2]);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Global resets the four classes one after another. A class outside those five is ignored.
        /// </summary>
        protected override void resetCustomerCalibration(Device device, MVClass mvClass)
        {
            MVCode mvCode = MVCode.None;
            switch (mvClass)
            {
                case MVClass.Global:
                    this.resetCustomerCalibration(device, MVClass.Humidity);
                    this.resetCustomerCalibration(device, MVClass.Temperature);
                    this.resetCustomerCalibration(device, MVClass.Pressure);
                    this.resetCustomerCalibration(device, MVClass.Specific);
                    return;
                case MVClass.Humidity:
                    mvCode = MVCode.RH__PCT;
                    break;
                case MVClass.Temperature:
                    mvCode = MVCode.TEMP__DEG_K;
                    break;
                case MVClass.Pressure:
                    mvCode = MVCode.Pressure;
                    break;
                case MVClass.Specific:
                    mvCode = MVCode.TdTf__DEG_C;
                    break;
            }
            if (MVCode.None == mvCode)
            {
                return;
            }
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return;
            }
            // Probe type 7 is calibrated through a single 4-byte write to EE address 0x3D. Adapter
            // compare is switched off for that write and restored afterwards.
            if (7 == devE2.ProbeType)
            {
                // Both buffers share the layout of multiPointCalibrationSetPoint__EE07: a zero
                // word followed by the same selector byte twice.
                byte[] buffer = new byte[4];
                bool useBlockWriteWithAdapterCompare = devE2.E2UseBlockWriteWithAdapterCompare;
                switch (mvClass)
                {
                    case MVClass.Humidity:
                        buffer[0] = 0x00; buffer[1] = 0x00; buffer[2] = 0x08; buffer[3] = buffer[2];
                        devE2.E2UseBlockWriteWithAdapterCompare = false;
                        E2WriteBytesEuE(device, 0x3d, buffer);
                        devE2.E2UseBlockWriteWithAdapterCompare = useBlockWriteWithAdapterCompare;
                        break;
                    case MVClass.Temperature:
                        buffer[0] = 0x00; buffer[1] = 0x00; buffer[2] = 0x80; buffer[3] = buffer[2];
                        devE2.E2UseBlockWriteWithAdapterCompare = false;
                        E2WriteBytesEuE(device, 0x3d, buffer);
                        devE2.E2UseBlockWriteWithAdapterCompare = useBlockWriteWithAdapterCompare;
                        break;
                }
                return;
            }

            // Other types reset a class only when it has an offset/gain record, as shown by the
            // matching CAOffsGainCfgAvail bit.
            switch (mvClass)
            {
                case MVClass.Humidity:
                    if (!IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x01))
                    {
                        return;
                    }
                    break;
                case MVClass.Temperature:
                    if (!IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x02))
                    {
                        return;
                    }
                    break;
                case MVClass.Pressure:
                    if (!IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x04))
                    {
                        return;
                    }
                    break;
                case MVClass.Specific:
                    if (!IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x08))
                    {
                        return;
                    }
                    break;
            }
            MeasValue lo = null;
            MeasValue hi = null;
            var min = 0.0;
            var max = 0.0;

            // The normal range is preferred as the reset points. The range of the first analog
            // output of the same class is used only when no range is known.
            if (GetMeasValueRange(device, 0, mvCode, RangeType.Factory, out min, out max))
            { 
                lo = new MeasValue(mvCode, MVOrigin.Any, min);
                hi = new MeasValue(mvCode, MVOrigin.Any, max);
            }
            if (null == lo || null == hi)
            {
                IList<PhysOutput> outs = GetPhysicalOutputs(device);
                AnalogOutput aout = (AnalogOutput)outs.FirstOrDefault(o => (MVEnumerator.GetClass(o.Code)).Equals(mvClass));
                if (null != aout)
                {
                    lo = new MeasValue(aout.Code, MVOrigin.Any, aout.MVRange.Min, mvCode);
                    hi = new MeasValue(aout.Code, MVOrigin.Any, aout.MVRange.Max, mvCode);
                }
            }
            if (null != lo && null != hi)
            {
                CalData00 cd = new CalData00();
                cd.offset = 0.0;
                cd.gain = 1.0;
                cd.ptLo = lo.Value;
                cd.ptHi = hi.Value;
                // Offset 0, gain 1, and points at the measurand's normal limits make the neutral
                // calibration. The timestamp's year byte 0 is what isCustomerCalibrated rejects.
                cd.timestamp = new DateTime(2000, 1, 1);
                // writeCustomerCalData scales and stores the record and then writes the
                // timestamps.
                writeCustomerCalData(device, mvCode, cd);
            }
        }

        /// <summary>
        /// Encodes offset, gain and the two points as four words at the class's customer address.
        /// It then writes the class timestamp and, when Global calibration is offered, the global
        /// one at 0x80. Type 7 probes are left untouched.
        /// </summary>
        protected override void writeCustomerCalData(Device device, MVCode mvCode, CalData calData)
        {
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return;
            }

            if (7 == devE2.ProbeType)
            {
                return; // not supported
            }

            CalData00 cd = null;
            if (calData is CalData00)
            {
                cd = calData as CalData00;
            }

            if (MVCode.None == mvCode)
            {
                return; // nothing to do
            }
            // The probe keeps its temperature calibration under its kelvin value, where reset and
            // multi-point calibration read and write it.
            if (MVClass.Temperature == MVEnumerator.GetClass(mvCode))
            {
                mvCode = MVCode.TEMP__DEG_K;
            }

            byte addrGainOffset = 0;
            byte addrTimestamp = 0;
            // The class factor scales the offset and the points: 100 for humidity, temperature and
            // pressure, 1 for Specific. Without an offset/gain record it stays 100 but is not
            // used.
            double factor = 100.0;
            MVClass mvClass = MVEnumerator.GetClass(mvCode);
            switch (mvClass)
            {
                case MVClass.Humidity:
                    if (IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x01))
                    {
                        addrGainOffset = 0x40;
                        factor = 100.0;
                    }
                    // The default of hiding Global only matters for the Global class, so this
                    // check is the plain per-class flag.
                    if (isCustomerCalibrationSupported(devE2, mvClass))
                    {
                        addrTimestamp = 0x83;
                    }
                    break;
                case MVClass.Temperature:
                    if (IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x02))
                    {
                        addrGainOffset = 0x48;
                        factor = 100.0;
                    }
                    if (isCustomerCalibrationSupported(devE2, mvClass))
                    {
                        addrTimestamp = 0x86;
                    }
                    break;
                case MVClass.Pressure:
                    if (IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x04))
                    {
                        addrGainOffset = 0x50;
                        factor = 100.0;
                    }
                    if (isCustomerCalibrationSupported(devE2, mvClass))
                    {
                        addrTimestamp = 0x89;
                    }
                    break;
                case MVClass.Specific:
                    if (IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x08))
                    {
                        addrGainOffset = 0x58;
                        factor = 1.0;
                    }
                    if (isCustomerCalibrationSupported(devE2, mvClass))
                    {
                        addrTimestamp = 0x8c;
                    }
                    break;
            }

            if (0x00 != addrGainOffset)
            {
                double offset = cd.offset;
                double gain = cd.gain;
                double ptLo = cd.ptLo;
                double ptHi = cd.ptHi;
                // Type 8 firmware below 2 stores the temperature offset relative to a different
                // zero point. Example: gain 1.01 and offset 0.5 become 1.01 × 273.15 + 0.5 -
                // 273.15 = 3.2315. The read path applies the inverse.
                if (MVClass.Temperature == MVEnumerator.GetClass(mvCode) && 0x08 == devE2.ProbeType && devE2.FwVerMajor < 0x02)
                {
                    offset = gain * 273.15 + offset - 273.15;
                }
                var buffer = new List<byte>();
                // Offset is stored as a signed word scaled by factor. Gain is stored as an
                // unsigned word scaled by 32768, so gain 1.0 is 32768 and the largest value that
                // fits is just under 2.0.
                ByteConverter.AppendToList((Int16)Round(offset * factor), buffer);
                ByteConverter.AppendToList((UInt16)Round(gain * 32768.0), buffer);
                byte[] b16 = new byte[2];
                double e2_mv_index_base_factor;
                int mviBase10 = MVCodeToE2MVIndex(device, mvCode, out e2_mv_index_base_factor);
                // The measurand's index only decides between signed and unsigned words here. The
                // divisor is the class factor, not the index factor.
                E2BusMeasvalDoubleToBytes(devE2, ptLo, mviBase10, b16, 0, factor);
                buffer.Add(b16[0]);
                buffer.Add(b16[1]);
                E2BusMeasvalDoubleToBytes(devE2, ptHi, mviBase10, b16, 0, factor);
                buffer.Add(b16[0]);
                buffer.Add(b16[1]);
                // One 8-byte write: offset, gain, low point and high point, two bytes each, in the
                // order ByteConverter appends them.
                E2WriteBytesCustomer(device, addrGainOffset, buffer.ToArray());
            }
            // The class timestamp needs both an address and a timestamp on the record.
            if (0x00 != addrTimestamp && cd.timestamp != null && isCustomerCalibrationSupported(device, MVEnumerator.GetClass(mvCode)))
            {
                //Write TimeStamp
                var timestamp = (DateTime)cd.timestamp;
                var b3 = new byte[3];
                // The year is stored as an offset from 2000 in one byte. Years outside 2000 to
                // 2255 wrap.
                b3[0] = (byte)(timestamp.Year - 2000);
                b3[1] = (byte)timestamp.Month;
                b3[2] = (byte)timestamp.Day;
                E2WriteBytesCustomer(device, addrTimestamp, b3);
            }
            // The Global timestamp at 0x80 is written for any class while Global calibration is
            // available, whether or not other classes would hide it.
            if (null != cd.timestamp && isCustomerCalibrationSupported(device, MVClass.Global, false))
            {
                //Write TimeStamp
                var timestamp = (DateTime)cd.timestamp;
                var b3 = new byte[3];
                b3[0] = (byte)(timestamp.Year - 2000);
                b3[1] = (byte)timestamp.Month;
                b3[2] = (byte)timestamp.Day;
                E2WriteBytesCustomer(device, 0x80, b3);
            }
            // force re-reading of value next time
            device.LastMeasVals = null;
        }

        /// <summary>
        /// Reads the 8-byte record, scales it back and attaches the class timestamp, falling back
        /// to the Global one. Returns null for type 7, for classes without a record, or when the
        /// read fails.
        /// </summary>
        protected override CalData00 readCustomerCalData00(Device device, MVCode mvCode)
        {
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return null;
            }
            CalData00 cd = null;

            if (7 == devE2.ProbeType)
            {
                return null; // not supported
            }
            // The probe keeps its temperature calibration under its kelvin value, where reset and
            // multi-point calibration read and write it.
            if (MVClass.Temperature == MVEnumerator.GetClass(mvCode))
            {
                mvCode = MVCode.TEMP__DEG_K;
            }

            byte addrGainOffset = 0;
            byte addrTimestamp = 0;
            double factor = 100.0;
            MVClass mvClass = MVEnumerator.GetClass(mvCode);
            switch (mvClass)
            {
                case MVClass.Humidity:
                    if (IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x01))
                    {
                        addrGainOffset = 0x40;
                        factor = 100.0;
                    }
                    if (isCustomerCalibrationSupported(devE2, mvClass, true))
                    {
                        addrTimestamp = 0x83;
                    }
                    break;
                case MVClass.Temperature:
                    if (IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x02))
                    {
                        addrGainOffset = 0x48;
                        factor = 100.0;
                    }
                    if (isCustomerCalibrationSupported(devE2, mvClass, true))
                    {
                        addrTimestamp = 0x86;
                    }
                    break;
                case MVClass.Pressure:
                    if (IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x04))
                    {
                        addrGainOffset = 0x50;
                        factor = 100.0;
                    }
                    if (isCustomerCalibrationSupported(devE2, mvClass, true))
                    {
                        addrTimestamp = 0x89;
                    }
                    break;
                case MVClass.Specific:
                    if (IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x08))
                    {
                        addrGainOffset = 0x58;
                        factor = 1.0;
                    }
                    if (isCustomerCalibrationSupported(devE2, mvClass, true))
                    {
                        addrTimestamp = 0x8c;
                    }
                    break;
            }
            byte[] buffer;
            if (0x00 != addrGainOffset &&
                E2ReadBytesCustomer(device, addrGainOffset, 0x08, out buffer))
            {
                cd = new CalData00();
                
                // first 4 Bytes: Gain and Offset
                cd.offset = ByteConverter.ToInt16(buffer, 0, false);
                // Raw words are scaled back after decoding. Gain is divided by 32768; offset and
                // both points are divided by factor only when factor is above 1. The points are
                // decoded with factor 1.0 for that reason.
                cd.gain   = ByteConverter.ToUInt16(buffer, 2, false);

                // second 2 x 2 bytes: PT Lo and Hi
                double e2_mv_index_base_factor;
                int mviBase10 = MVCodeToE2MVIndex(device, mvCode, out e2_mv_index_base_factor);
                cd.ptLo = E2BusMeasvalBytesToDouble(devE2, mviBase10, buffer, 4, 1.0);
                cd.ptHi = E2BusMeasvalBytesToDouble(devE2, mviBase10, buffer, 6, 1.0);

                // Example: a stored gain word 32768 becomes 1.0, and an offset word -25 with
                // factor 100 becomes -0.25.
                cd.gain /= 32768.0;

                // With factor 1 (Specific) the words are used unscaled.
                if (factor > 1)
                {
                    cd.offset /= factor;            
                    cd.ptLo /= factor;
                    cd.ptHi /= factor;
                }
                if (MVClass.Temperature == MVEnumerator.GetClass(mvCode) && 0x08 == devE2.ProbeType && devE2.FwVerMajor < 0x02)
                {
                    // Inverse of the type 8 (firmware < 2) temperature offset conversion in
                    // writeCustomerCalData.
                    cd.offset = cd.offset + 273.15 - (cd.gain * 273.15);
                }
            }
            // Unlike isCustomerCalibrated, year bytes 0x00 and 0x01 are accepted here, so a reset
            // record still gets a timestamp.
            if (null != cd &&
                0x00 != addrTimestamp &&
                E2ReadBytesCustomer(device, addrTimestamp, 0x03, out buffer) &&
                0xff != buffer[0] && 0x55 != buffer[0] &&
                buffer[1] >= 1 && buffer[1] <= 12 &&
                buffer[2] >= 1 && buffer[2] <= 31)
            {
                cd.timestamp = new DateTime(buffer[0] + 2000, buffer[1], buffer[2]);
            }
            // Falls back to the Global timestamp only when the class stamp was missing or
            // implausible.
            if (null != cd && null == cd.timestamp && isCustomerCalibrationSupported(devE2, MVClass.Global, false))
            {
                if (E2ReadBytesCustomer(device, 0x80, 3, out buffer) &&
                    0xff != buffer[0] && 0x55 != buffer[0] &&
                    buffer[1] >= 1 && buffer[1] <= 12 &&
                    buffer[2] >= 1 && buffer[2] <= 31)
                {
                    cd.timestamp = new DateTime(buffer[0] + 2000, buffer[1], buffer[2]);
                }
            }
            return cd;
        }
        #endregion

        #region Autoadjustment
        /// <summary>
        /// Only the Specific class can auto-adjust, and only with customer memory and
        /// SpCondCfgAvail bit 0.
        /// </summary>
        protected override IList<MVClass> getAutoAdjustmentSupportedMVClasses(Device device)
        {
            var advMvClasses = new List<MVClass>();
            this.EnsureConnection(device.Port);
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return null;
            }

            if (E2IsCustomerMemorySupported(devE2))
            {
                if (!IS_FLAGGED(devE2.SpCondCfgAvail, 0x01))
                {
                    return advMvClasses;
                }
                advMvClasses.Add(MVClass.Specific);
            }
            return advMvClasses;
        }

        /// <summary>
        /// Bit 0 of customer byte 0xD9 reports a running adjustment. The mvClass argument is not
        /// consulted, and any read exception counts as not adjusting.
        /// </summary>
        protected override bool isAutoAdjusting(Device device, MVClass mvClass)
        {
            this.EnsureConnection(device.Port);
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return false;
            }
            byte[] buffer = null;
            if (E2IsCustomerMemorySupported(devE2))
            {
                if (!IS_FLAGGED(devE2.SpCondCfgAvail, 0x01))
                {
                    return false;
                }
                try
                {
                    if (E2ReadBytesCustomer(devE2, 0xd9, 0x01, out buffer)
                        && IS_FLAGGED(buffer[0], 0x01))
                    {
                        return true;
                    }
                }
                catch
                {
                    // nop
                }
            }
            return false;
        }

        /// <summary>
        /// Writes 0x01 to customer byte 0xD9, which also sets the byte's other bits to 0. A failed
        /// write is reported as false instead of being thrown.
        /// </summary>
        protected override bool startAutoAdjustment(Device device, MVClass mvClass)
        {
            this.EnsureConnection(device.Port);
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return false;
            }
            if (E2IsCustomerMemorySupported(devE2))
            {
                if (!IS_FLAGGED(devE2.SpCondCfgAvail, 0x01))
                {
                    return false;
                }
                try
                {
                    var buffer = new byte[1];
                    buffer[0] = 0x01;
                    E2WriteBytesCustomer(devE2, 0xd9, buffer);
                    return true;
                }
                catch
                {
                    // nop
                }
            }
            return false;
        }
        #endregion

        #region Measurement Intervals
        /// <summary>
        /// Requires MeasurementInterval entries in the configuration. Without them, an empty list
        /// is returned before any device access.
        /// </summary>
        protected override IList<KeyValuePair<MVClass, double>> getMeasurementIntervals(Device device)
        {
            IList<KeyValuePair<MVClass, double>> ret = new List<KeyValuePair<MVClass, double>>();
            IList<MeasurementIntervalData> list;
            GetMeasurementIntervalsData(device, out list);
            if (list == null || list.Count == 0)
            {
                return ret;
            }
            
            this.EnsureConnection(device.Port);
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return null;
            }
            double? measurementInterval = null;
            byte[] buffer = null;
            if (E2IsCustomerMemorySupported(devE2))
            {
                if (!IS_FLAGGED(devE2.GenCfgAvail, 0x10))
                {
                    return ret;
                }
                try
                {
                    // BitConverter decodes the two bytes in the host's byte order.
                    if (E2ReadBytesCustomer(devE2, 0xc6, 0x02, out buffer))
                    {
                        // The interval is stored in units of 0.1 s. Example: 25 reads as 2.5 s.
                        measurementInterval = BitConverter.ToUInt16(buffer, 0);
                        measurementInterval = measurementInterval == null ? null : (double?)(measurementInterval.Value / 10.0);
                    }
                }
                catch
                {
                    // nop
                }
            }
            if (measurementInterval == null)
            {
                return ret;
            }
            // Every class from the configuration reports the same device-wide interval.
            foreach (var v in list)
            {
                if (v.MVClass != MVClass.None)
                {
                    ret.Add(new KeyValuePair<MVClass, double>(v.MVClass, measurementInterval.Value));
                }
            }
            return ret;
        }

        /// <summary>
        /// Entries whose class has no configured MeasurementInterval are skipped. MinValue and
        /// MaxValue are not checked here, and any write that throws turns the result false while
        /// the loop carries on.
        /// </summary>
        protected override bool setMeasurementIntervals(Device device, IList<KeyValuePair<MVClass, double>> measIntv)
        {
            IList<MeasurementIntervalData> list;
            GetMeasurementIntervalsData(device, out list);
            if (list == null || list.Count == 0)
            {
                return false;
            }
            
            this.EnsureConnection(device.Port);
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return false;
            }

            if (!this.E2IsCustomerMemorySupported(devE2))
            {
                return false; // Feature is not supported
            }
            if (!IS_FLAGGED(devE2.GenCfgAvail, 0x10))
            {
                return false;
            }
            bool retVal = true;
            // All classes share the single word at 0xC6, so the last matching entry in measIntv is
            // what remains on the device.
            foreach (var kvp in measIntv)
            {
                var data = list.FirstOrDefault(e => e.MVClass == kvp.Key);
                if (data != null)
                {
                    var value = kvp.Value;

                    try
                    {
                        // Unit is in second, but default unit is 0.1s / 100ms
                        var intValue = (UInt16)Round(value * 10.0f);

                        byte[] buffer = new byte[2];
                        buffer[0] = (byte)(intValue & 0xff);
                        buffer[1] = (byte)((intValue >> 8) & 0xff);

                        E2WriteBytesCustomer(devE2, 0xc6, buffer);
                    }
                    catch
                    {
                        retVal = false;
                    }
                }
            }
            return retVal;
        }

        #endregion
        
        /// <summary>
        /// Backs up the customer calibrations so that the first point can start from them. A failed
        /// backup leaves BackupData unset without failing the initialisation.
        /// </summary>
        protected override MultiPtCalData multiPointCalibrationInit(Device device, MVClass mvClass, int calibrationType, int numberOfPoints)
        {
            MultiPtCalData mpcd = new MultiPtCalDataE2Bus(device, mvClass, calibrationType, numberOfPoints);
            if (mpcd != null)
            {
                try
                {
                    mpcd.BackupData = this.backup(device, BackupRestoreMode.CustomerCalibrations);
                }
                catch (Exception)
                {
                }
            }
            return mpcd;
        }

        /// <summary>
        /// Each call derives the internal code, scale and addresses for the class again. A missing
        /// measured value is taken from a raw read. Type 7 probes are handed to their own path;
        /// otherwise new offset/gain data is computed and written for calibration types 0 and 1.
        /// </summary>
        protected override void multiPointCalibrationSetPoint(MultiPtCalData mpcd, int pointNumber, MeasValue reference, MeasValue measured)
        {
            DeviceE2Bus devE2 = (DeviceE2Bus)mpcd.Device;
            var mpcde2 = (MultiPtCalDataE2Bus)mpcd;
            switch (mpcd.MVClass)
            {
                case MVClass.Humidity:
                    mpcd.codeInternal = MVCode.RH__PCT;
                    mpcde2.commaShiftFactor = 100.0;
                    if (IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x01))
                    {
                        mpcde2.addressData = 0x40;
                    }
                    if (isCustomerCalibrationSupported(devE2, mpcd.MVClass))
                    {
                        mpcde2.addressTimestamp = 0x83;
                    }
                    break;
                case MVClass.Temperature:
                    mpcd.codeInternal = MVCode.TEMP__DEG_K;
                    mpcde2.commaShiftFactor = 100.0;
                    if (IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x02))
                    {
                        mpcde2.addressData = 0x48;
                    }
                    if (isCustomerCalibrationSupported(devE2, mpcd.MVClass))
                    {
                        mpcde2.addressTimestamp = 0x86;
                    }
                    break;
                case MVClass.Pressure:
                    mpcd.codeInternal = MVCode.Pressure;
                    mpcde2.commaShiftFactor = 100.0;
                    if (IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x04))
                    {
                        mpcde2.addressData = 0x50;
                    }
                    if (isCustomerCalibrationSupported(devE2, mpcd.MVClass))
                    {
                        mpcde2.addressTimestamp = 0x89;
                    }
                    break;
                case MVClass.Specific:
                    mpcd.codeInternal = MVCode.TdTf__DEG_C;
                    mpcde2.commaShiftFactor = 1.0;
                    if (IS_FLAGGED(devE2.CAOffsGainCfgAvail, 0x08))
                    {
                        mpcde2.addressData = 0x58;
                    }
                    if (isCustomerCalibrationSupported(devE2, mpcd.MVClass))
                    {
                        mpcde2.addressTimestamp = 0x8c;
                    }
                    break;
                default:
                    throw new ArgumentException("Unknown measurand for calibration!");
            }
            // Probe type 7 needs no customer-memory address, because it is calibrated through EE
            // memory.
            if (0 == mpcde2.addressData && 7 != devE2.ProbeType)
            {
                throw new NotSupportedException("Unsupported measurand for calibration!");
            }
            if (null == measured)
            {
                // A raw value of the internal code from probe 1 stands in when the caller passes
                // no measurement.
                measured = GetMeasValue(devE2, MVType.Raw, 1, mpcd.codeInternal, MVOrigin.Any);
            }

            if (7 == devE2.ProbeType)
            {
                switch (mpcd.MVClass)
                {
                    case MVClass.Humidity:
                        multiPointCalibrationSetPoint__EE07(devE2, MVCode.RH__PCT, reference, measured);
                        return;
                    case MVClass.Temperature:
                        multiPointCalibrationSetPoint__EE07(devE2, MVCode.TEMP__DEG_C, reference, measured);
                        return;
                }
            }

            if (0 == mpcd.CalibrationType || 1 == mpcd.CalibrationType)
            {
                var ctd = (MultiPtCalData.CalType00)mpcde2.CalTypeData;
                ctd.lastCalData = null;
                // On the first point, the calibration saved by multiPointCalibrationInit is the
                // baseline. For later points, or without a backup, it is read from the device.
                if (1 == pointNumber && mpcd.BackupData != null &&
                    mpcd.BackupData.CalDatas != null)
                {
                    // CalDatas is searched by class key. A pair without a CalData00 value leaves
                    // lastCalData null, and the record is then read from the device.
                    var cdp = mpcd.BackupData.CalDatas.FirstOrDefault(x => x.Key == mpcd.MVClass);
                    if (cdp.Value is CalData00)
                    {
                        ctd.lastCalData = cdp.Value as CalData00;
                    }
                }
                if (null == ctd.lastCalData)
                {
                    // Read fresh for every later point, so each point builds on what the previous
                    // point wrote.
                    ctd.lastCalData = readCustomerCalData00(devE2, mpcd.codeInternal);
                }

                if (null == ctd.lastCalData)
                {
                    throw new CommProtException(this, "exception.readcustomercaldata.failed");
                }
            }

            // CalType00 and CalType01
            if (0 == mpcd.CalibrationType || 1 == mpcd.CalibrationType)
            {
                double gainOffset, gain, ptLo, ptHi;
                // The shared helper returns offset, gain and both points in engineering units.
                multiPointCalibrationSetPoint__CalType00_01(mpcd, pointNumber, reference, measured, out gainOffset, out gain, out ptLo, out ptHi);
                CalData00 cd = new CalData00();
                cd.offset = gainOffset;
                cd.gain = gain;
                cd.ptLo = ptLo;
                cd.ptHi = ptHi;
                // DateTime.Now, local time, becomes the stored calibration stamp.
                cd.timestamp = DateTime.Now;
                
                // Example: gain 1.5 scales to 49152 and passes, while gain 2.0 gives 65536 and is
                // rejected. Offset 400 with factor 100 gives 40000 and is rejected too.
                gain *= 32768.0;
                if (mpcde2.commaShiftFactor > 1)
                {
                    gainOffset *= mpcde2.commaShiftFactor;
                    ptLo *= mpcde2.commaShiftFactor;
                    ptHi *= mpcde2.commaShiftFactor;
                }
                gainOffset = Round(gainOffset);
                gain = Round(gain);
                // The range check works on the rounded, scaled copies. cd itself is written
                // unscaled, because writeCustomerCalData scales it again.
                if (gainOffset < -32767.0 || gainOffset > 32767.0 || gain < 0 || gain > 65535)
                {
                    throw new CommProtException(this, "exception.customer.adjustment.values.out.of.range");
                }
                writeCustomerCalData(devE2, mpcd.codeInternal, cd);
            }

            mpcd.LastCompletedPoint = pointNumber;
            return;
        }

        /// <summary>
        /// Type 7 calibration point: reference × 100 as Int16, then a selector byte written twice.
        /// The selector depends on whether the reference is in the lower or upper half of the
        /// normal range. Example: range 0 to 100 % and reference 30 % gives 0x01, 0x01.
        /// </summary>
        private void multiPointCalibrationSetPoint__EE07(
            DeviceE2Bus devE2, MVCode codeInternal,
            MeasValue reference, MeasValue measured)
        {
            reference.EnsureMVCode(codeInternal);
            measured.EnsureMVCode(codeInternal);

            double refMin, refMax;
            GetMeasValueRange(devE2, 0, codeInternal, RangeType.Factory, out refMin, out refMax);
            double refAvr = refMin + (refMax - refMin) / 2.0;

            var buffer = new List<byte>();
            // Example: a reference of 23.5 gives the word 2350.
            ByteConverter.AppendToList((Int16)Round(reference.Value * 100.0), buffer);

            switch (codeInternal)
            {
                case MVCode.TEMP__DEG_C:
                    if (reference.Value <= refAvr)
                    {
                        buffer.Add(0x10);
                    }
                    else
                    {
                        buffer.Add(0x20);
                    }
                    break;
                case MVCode.RH__PCT:
                    if (reference.Value <= refAvr)
                    {
                        buffer.Add(0x01);
                    }
                    else
                    {
                        buffer.Add(0x02);
                    }
                    break;
            }
            // Repeats the selector byte, giving four bytes in total, like the reset buffer in
            // resetCustomerCalibration.
            buffer.Add(buffer.Last());

            // The flag is saved and restored around the write, so the calibration write always
            // goes out as a plain write.
            bool useBlockWriteWithAdapterCompare = devE2.E2UseBlockWriteWithAdapterCompare;
            devE2.E2UseBlockWriteWithAdapterCompare = false;
            E2WriteBytesEuE(devE2, 0x3d, buffer.ToArray());
            devE2.E2UseBlockWriteWithAdapterCompare = useBlockWriteWithAdapterCompare;
        }

        protected override IList<Jumper> getResponseTimeJumper(Device device)
        {
            var list = new List<Jumper>();
            return list;
        }

        protected override void setResponseTimeJumper(Device device, Jumper jumper)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Replaces the list rather than merging into it; null clears it. The direct cast throws
        /// for a device that is not a DeviceE2Bus.
        /// </summary>
        public void SetE2AdapterDisabledCommands(Device device, IList<byte> disabledCommands)
        {
            DeviceE2Bus devE2 = (DeviceE2Bus)device;
            if (null == disabledCommands)
            {
                disabledCommands = new List<byte>();
            }
            devE2.DisabledE2AdapterCommands = disabledCommands;
        }

        /// <summary>
        /// Reads every available measurand. The command timeout is raised to 2000 ms and
        /// auto-retries are turned off for the duration, and both are restored in the finally
        /// block. Block command 0x58 is tried first unless it was disabled for this device.
        /// Otherwise the values are read one by one, with up to three rounds and a pause of at most
        /// one second between them.
        /// </summary>
        private IList<MeasValue> E2ReadAllMeasValues(DeviceE2Bus devE2)
        { 
            var mvCodes = new MVCode[] { MVCode.RH__PCT, MVCode.TEMP__DEG_K, MVCode.Pressure, MVCode.TdTf__DEG_C };
            MeasValue mv;
            int retry = 3; // 3 retries
            IList<MeasValue> mvList = null;
            uint old = CmdTimeoutMSec;
            uint oldAuto = CmdTimeoutAutoRetries;

            CmdTimeoutMSec = 2000;
            CmdTimeoutAutoRetries = 0; // We're retrying manually.
            try
            {
                for (; ;)
                {
                    // Only the low nibble counts: bit 0 humidity, bit 1 TemperatureK, bit 2
                    // pressure, bit 3 the dew-point code. This order must match mvCodes, because
                    // both are walked with a one-bit shift per entry.
                    byte availBits = (byte)(devE2.MeasValsAvail & 0x0f);
                    // With no availability bits, no command is sent and an empty list is returned.
                    // getMeasValue stores that empty list, and an empty cache is refreshed on the
                    // next call.
                    if (0 == availBits)
                    {
                        break;
                    }

                    // A successful block read returns directly, without the status filtering
                    // below, because E2ReadMeasValues applies the status itself.
                    if (!devE2.DisabledE2AdapterCommands.Contains(0x58) && E2ReadMeasValues(devE2, availBits, out mvList))
                    {
                        return mvList;
                    }

                    mvList = new List<MeasValue>();
                    foreach (var mvc in mvCodes)
                    {
                        if (0x01 == (availBits & 1))
                        {
                            // Each value costs two main-command reads.
                            mv = E2ReadMeasValue_Legacy(devE2, mvc);
                            if (null != mv)
                            {
                                mvList.Add(mv);
                            }
                        }
                        availBits >>= 1;
                    }

                    if (mvList.Count > 0)
                    {
                        // Special treatment due to error states causing errorenous MVs to be transmitted.
                        // Those errorenous MVs should not be used.
                        byte status = (byte)(~E2ReadStatusByte(devE2) & (devE2.MeasValsAvail & 0x0f));
                        var timestamp = DateTime.UtcNow;
                        foreach (var mvc in mvCodes)
                        {
                            MeasValue tmp = mvList.FirstOrDefault(v => v.Code == mvc);
                            if (null != tmp)
                            {
                                if (0x01 != (status & 1))
                                {
                                    mvList.Remove(tmp);
                                }
                                else
                                {
                                    // All surviving values share one timestamp. getMeasValue
                                    // judges the cache age by the first value only.
                                    tmp.TimestampUtc = timestamp;
                                }
                            }
                            status >>= 1;
                        }

                        // Returned even when filtering emptied it. Only an empty legacy read leads
                        // to another round.
                        return mvList;
                    }

                    retry--;
                    if (retry <= 0)
                    {
                        break;
                    }
                    // Example: a minimum interval of 250 waits 250 ms between rounds. Three rounds
                    // mean at most two waits.
                    Thread.Sleep(Math.Min((int)getMinimumMeasInterval(devE2), 1000));
                }
            }
            finally
            {
                CmdTimeoutMSec = old;
                CmdTimeoutAutoRetries = oldAuto;
            }
            // Reached when nothing is available or all three rounds came back empty.
            return new List<MeasValue>();
        }

        /// <summary>
        /// Reads one legacy measurand as two main-command bytes, low then high, and scales it with
        /// the fixed divisor of E2MeasValWord2Float.
        /// </summary>
        private MeasValue E2ReadMeasValue_Legacy(DeviceE2Bus devE2, MVCode mvCode)
        {
            switch (mvCode)
            {
                case MVCode.RH__PCT:
                    if (!IS_FLAGGED(devE2.MeasValsAvail, 0x01))
                    {
                        return null;
                    }
                    break;
                case MVCode.TEMP__DEG_K:
                    if (!IS_FLAGGED(devE2.MeasValsAvail, 0x02))
                    {
                        return null;
                    }
                    break;
                case MVCode.Pressure:
                    if (!IS_FLAGGED(devE2.MeasValsAvail, 0x04))
                    {
                        return null;
                    }
                    break;
                case MVCode.TdTf__DEG_C:
                    if (!IS_FLAGGED(devE2.MeasValsAvail, 0x08))
                    {
                        return null;
                    }
                    break;
            }
            byte lsbCmd = 0x00;
            byte msbCmd = 0x00;
            ushort coded = 0;
            switch (mvCode)
            {
                case MVCode.RH__PCT:
                    lsbCmd = 0x81;
                    msbCmd = 0x91;
                    break;
                case MVCode.TEMP__DEG_K:
                    lsbCmd = 0xA1;
                    msbCmd = 0xB1;
                    break;
                case MVCode.Pressure:
                    lsbCmd = 0xC1;
                    msbCmd = 0xD1;
                    break;
                case MVCode.TdTf__DEG_C:
                    lsbCmd = 0xE1;
                    msbCmd = 0xF1;
                    break;
            }
            byte[] lsb;
            byte[] msb;
            // If either byte read fails, coded stays 0 and a value of 0 is returned, not null.
            // Example: low 0x34 and high 0x12 give 0x1234 = 4660, which for humidity is 46.60.
            if (E2ReadByteMainCmd(lsbCmd, out lsb) &&
                E2ReadByteMainCmd(msbCmd, out msb))
            {
                coded = msb[0];
                coded *= 256;
                coded += lsb[0];
            }
            return new MeasValue(mvCode, MVOrigin.Measured, E2MeasValWord2Float(devE2, mvCode, coded));
        }

        /// <summary>
        /// Fixed divisors that match the default MVMapping factors. The word is always treated as
        /// unsigned here, unlike the block read, which follows the index table.
        /// </summary>
        private double E2MeasValWord2Float(DeviceE2Bus devE2, MVCode mvCode, ushort wE2Value)
        {
            double value = double.NaN;
            switch (mvCode)
            {
                case MVCode.RH__PCT:
                    value = wE2Value / 100.0;
                    break;
                case MVCode.TEMP__DEG_K:
                    value = wE2Value / 100.0;
                    break;
                case MVCode.Pressure:
                    value = wE2Value / 1000.0;
                    break;
                case MVCode.TdTf__DEG_C:
                    value = wE2Value;
                    break;
            }
            return value;
        }

        /// <summary>
        /// Returns 0xFF on a failed read, which E2ReadAllMeasValues treats as every status bit set.
        /// </summary>
        private byte E2ReadStatusByte(DeviceE2Bus devE2)
        {
            byte[] buffer;
            if (!E2ReadByteMainCmd(0x71, out buffer))
            {
                return 0xff;
            }
            return buffer[0];
        }

        #region HELPER
        //This is a function to test which mask bits are active, e.g. for mask 0x06: active are 0x02 and 0x04
        protected bool IS_FLAGGED(byte value, byte mask)
        {
            // A mask of 0 always counts as flagged.
            return ((value & mask) == mask);
        }
        #endregion


        #region E2Bus Methods

        public bool E2ReadAdapterVersion(string port)
        {
            this.EnsureConnection(port);
            byte[] data = null;
            EE31Result result = EE31Result.Invalid;

            // The adapter is given a short pause and a 300 ms timeout without retries, so that a
            // port without an adapter is rejected quickly.
            Thread.Sleep(200);

            var old = CmdTimeoutMSec;
            var oldAuto = CmdTimeoutAutoRetries;
            CmdTimeoutMSec = 300;
            CmdTimeoutAutoRetries = 0;
            try
            {
                // Any non-IO exception leaves the result Invalid, which fails the check below.
                result = SendCmd(0x5a, null, out data);
            }
            catch (IOException)
            {
                return false;
            }
            catch
            {
                // nop
            }
            finally
            {
                CmdTimeoutMSec = old;
                CmdTimeoutAutoRetries = oldAuto;
            }

            // A valid reply is exactly three bytes: status 0, major, minor.
            if (EE31Result.ACK == result &&
                3 == data.Length &&
                0 == data[0])
            {
                E2AdapterVersionMajor = data[1];
                E2AdapterVersionMinor = data[2];
                return true;
            }
            return false;
        }

        public bool E2SetAdapterSpeed(string port, int frequency)
        {   //################ frequency in Hertz ################
            this.EnsureConnection(port);
            //# check if our value fits in the speed byte (which has a resolution of 50Hz)
            if (frequency < 350 || frequency > 12750)
            {
                return false;
            }
            IList<byte> data = new List<byte>();
            // One byte in 50 Hz steps. Example: 2000 Hz is sent as 40. The accepted range 350 to
            // 12750 keeps the byte between 7 and 255.
            data.Add((byte)(frequency / 50));
            byte[] ack = null;
            EE31Result result = EE31Result.Invalid;
            try
            {
                // Non-ACK replies and non-IO exceptions both give false. The callers here ignore
                // the result.
                result = SendCmd(0x54, data.ToArray(), out ack);
                if (EE31Result.ACK == result)
                {
                    return true;
                }
            }
            catch (IOException)
            {
                return false;
            }
            catch
            {
                // nop
            }
            return false;
        }

        public bool E2SetAdapterVoltage(string port, double voltage)
        {
            this.EnsureConnection(port);
            //check if our value fits in the voltage byte (which has a resolution of 23,4mV)
            if (voltage < 0.0 || voltage > 9.0)
            {
                return false;
            }
            IList<byte> data = new List<byte>();
            if (voltage >= 6.0)
            {
                data.Add(0xff);
            }
            else
            {
                // One byte in 23.4 mV steps. Example: 5.0 V is sent as 213. Anything from 6 V up
                // is sent as 0xFF.
                data.Add((byte)(voltage / 0.0234));
            }
            byte[] ack = null;
            EE31Result result = EE31Result.Invalid;
            try
            {
                result = SendCmd(0x52, data.ToArray(), out ack);
                if (EE31Result.ACK == result)
                {
                    return true;
                }
            }
            catch (IOException)
            {
                return false;
            }
            catch
            {
                // nop
            }
            return false;
        }

        /// <summary>
        /// Request: the selected keys 1 to 4 become bits 0 to 3, shifted into the high nibble of
        /// data[1]. Response: byte 0 must be 0, then two bytes per value, and the last byte is the
        /// status, giving an even total length. Example: a 8-byte reply carries (8 - 2) / 2 = 3
        /// values.
        /// </summary>
        public bool E2ReadMeasValues(Device device, byte availBits, out IList<MeasValue> mvList)
        {
            mvList = null;
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return false;
            }

            byte[] buffer = null;
            EE31Result result = EE31Result.Invalid;
            byte maskReq = 0;

            // mvs holds the selection in reply order, with 1-based positions as keys.
            IDictionary<int, E2MeasValDefinition> mvs = new Dictionary<int, E2MeasValDefinition>();

            foreach (var mvDef in devE2.CfgE2MeasValDefinition)
            {
                if (0 == mvDef.Value.E2ValidityMask || IS_FLAGGED(availBits, mvDef.Value.E2ValidityMask))
                {
                    switch (mvDef.Key) // Keys 1-4 is a direct mapping of bits 0-3 in the result byte.
                    {
                        case 1:
                            maskReq |= 0x01;
                            break;
                        case 2:
                            maskReq |= 0x02;
                            break;
                        case 3:
                            maskReq |= 0x04;
                            break;
                        case 4:
                            maskReq |= 0x08;
                            break;
                    }
                    // Selected definitions are renumbered 1, 2, 3… in dictionary enumeration
                    // order. The n-th renumbered entry reads the n-th word of the reply, so that
                    // order must match the bit order the device answers in.
                    mvs.Add(mvs.Count() + 1, mvDef.Value);
                }
            }
            // Example: keys 1 and 2 selected give 0x03, which is shifted to 0x30.
            maskReq <<= 4;

            var oldTimeout = CmdTimeoutMSec;
            var oldAutoRetry = CmdTimeoutAutoRetries;

            try
            {
                CmdTimeoutMSec = 2000;
                CmdTimeoutAutoRetries = 0; // We're retrying in another way.
                try
                {
                    byte[] data = new byte[3];
                    data[1] = maskReq;
                    // The minimum measurement interval is sent in units of ten, truncated into one
                    // byte. data[0] stays 0.
                    data[2] = (byte)(this.getMinimumMeasInterval(device) / 10);
                    result = SendCmd(0x58, data, out buffer);
                }
                catch (IOException)
                {
                    // Passed on to the caller. E2ReadAllMeasValues does not catch it, so it also
                    // leaves getMeasValue.
                    throw;
                }
                catch
                {
                    //nop
                }
                // buffer is only examined after an ACK, so a null buffer from a failed send is
                // never touched.
                if (EE31Result.ACK == result && buffer.Length >= 2 && (buffer.Length % 2 == 0) && 0 == buffer[0])
                {
                    int cnt = (buffer.Length - 2) / 2;

                    byte status = buffer[buffer.Length - 1];
                    // A set bit here means the device did not flag that measurand. Definitions
                    // with validity mask 0 are always taken.
                    byte statusMask = (byte)(~status & availBits); // 1 == measurement failed
                    
                    mvList = new List<MeasValue>();
                    foreach (var mv in mvs)
                    {
                        int i = mv.Key - 1;
                        if (i >= cnt)
                        {
                            // A reply shorter than the selection is treated as failure as a whole,
                            // even if earlier values were already decoded.
                            return false; // out of bounds
                        }
                        if (0 == mv.Value.E2ValidityMask || IS_FLAGGED(statusMask, mv.Value.E2ValidityMask))
                        {
                            // Word i sits at 1 + 2i, after the leading zero byte. Example: the
                            // second selected value reads bytes 3 and 4.
                            double mvVal = E2BusMeasvalBytesToDouble(devE2, mv.Value.MVIndex, buffer, 1 + (i * 2), mv.Value.MVFactor);
                            var mvVal2 = new MeasValue(mv.Value.MVCode, MVOrigin.Measured, mvVal);
                            if (null != mvVal2)
                            {
                                mvList.Add(mvVal2);
                            }
                        }
                    }
                    // Values that fail the status test are left out, but the call still succeeds.
                    return true;
                }
                return false;
            }
            finally
            {
                CmdTimeoutMSec = oldTimeout;
                CmdTimeoutAutoRetries = oldAutoRetry;
            }
        }

        /// <summary>
        /// Raw variant: returns the unscaled words and the status byte without applying any
        /// definitions. status stays 0xFF when the call fails.
        /// </summary>
        public bool E2ReadMeasValues(Device device, byte bitsReqMeasVals, out ushort[] measVals, out byte status)
        {
            byte[] buffer = null;
            EE31Result result = EE31Result.Invalid;
            measVals = null;
            status = 0xff;

            // Requested values go into the high nibble.
            bitsReqMeasVals <<= 4;
            var oldTimeout = CmdTimeoutMSec;
            var oldAutoRetry = CmdTimeoutAutoRetries;
            CmdTimeoutMSec = 2000;
            CmdTimeoutAutoRetries = 0;
            try
            {
                byte[] data = new byte[3];
                data[1] = bitsReqMeasVals;
                data[2] = (byte)(this.getMinimumMeasInterval(device) / 10);
                result = SendCmd(0x58, data, out buffer);
            }
            catch (IOException)
            {
                throw;
            }
            catch
            {
                // nop
            }
            finally
            {
                CmdTimeoutMSec = oldTimeout;
                CmdTimeoutAutoRetries = oldAutoRetry;
            }
            if (EE31Result.ACK == result && buffer.Length >= 2 && (buffer.Length % 2 == 0) && 0 == buffer[0])
            {
                int cnt = (buffer.Length - 2) / 2;
                measVals = new ushort[cnt];
                for (int i = 0; i < cnt; i++)
                {
                    measVals[i] = ByteConverter.ToUInt16(buffer, 1 + (i * 2), false);
                }
                status = buffer[buffer.Length - 1];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Command 0x51 carries a one-byte selector. It is used for type, subtype, status,
        /// availability and the legacy value bytes. Only TimeoutException is caught here; other
        /// exceptions reach the caller.
        /// </summary>
        public bool E2ReadByteMainCmd(byte ctrl, out byte[] data)
        {
            data = null;
            byte[] buffer = null;
            try
            {
                // A valid main-command reply is exactly two bytes: status 0 and one data byte.
                if (EE31Result.ACK != SendCmd(0x51, new byte[] { ctrl }, out buffer) || 2 != buffer.Length || 0 != buffer[0])
                {
                    return false;
                }
            }
            catch (TimeoutException)
            {
                return false;
            }

            // After the length check, data is always exactly one byte long.
            data = new byte[buffer.Length - 1];
            Array.Copy(buffer, 1, data, 0, buffer.Length - 1);
            return true;
        }

        /// <summary>
        /// Customer memory is read in chunks of at most 64 bytes. For each chunk the timeout is
        /// scaled by 1 + n/16 (a 64-byte chunk gets 5× the base), auto-retries are off, and two
        /// attempts are made. The target offset is cast to byte, so cnt must stay below 256.
        /// </summary>
        public bool E2ReadBytesCustomer(Device device, byte addr, int cnt, out byte[] data)
        {
            data = null;
            byte[] buffer = null;

            // When ReadBytesCustomerRequestStatusByte is true, a status-byte read goes out before
            // the transfer, and its result is ignored.
            var requestStatusByte = XmlHelper.GetAttributeAsBoolean(device.XmlDataDeviceCfg, "ReadBytesCustomerRequestStatusByte", "//CommProt/E2Bus", false);
            if (requestStatusByte)
            {
                E2ReadStatusByte((DeviceE2Bus)device);
            }

            int a = addr;
            int cnt2 = cnt;
            data = new byte[cnt];
            while (cnt2 > 0)
            {
                // Chunks are at most 64 bytes.
                byte cnt2b = (byte)((cnt2 > 64) ? 64 : cnt2);
                uint oldCmdTimeout = this.CmdTimeoutMSec;
                uint oldCmdTimeoutAutoRetries = this.CmdTimeoutAutoRetries;

                // Example: a base of 1000 ms and a 20-byte chunk give 1000 × (1 + 1.25) = 2250 ms.
                this.CmdTimeoutMSec = (uint)(this.CmdTimeoutMSec * (1.0 + (cnt2b / 16.0)));
                this.CmdTimeoutAutoRetries = 0;

                bool commSuccess = false;
                int retry = 2; // 2 tries
                while (!commSuccess && retry > 0)
                {
                    try
                    {
                        // Sub-command 0x51 selects customer memory. The reply must carry one
                        // leading byte plus exactly the requested count.
                        if (EE31Result.ACK == SendCmd(0x55, new byte[] { 0x51, (byte)a, cnt2b }, out buffer) && cnt2b == (buffer.Length - 1))
                        {
                            commSuccess = true;
                        }
                    }
                    catch (Exception)
                    {
                        // nop
                    }
                    finally
                    {
                        retry--;
                    }
                }

                // Restore previous values
                this.CmdTimeoutMSec = oldCmdTimeout;
                this.CmdTimeoutAutoRetries = oldCmdTimeoutAutoRetries;

                // A chunk that fails twice fails the whole read. data then stays allocated and
                // partly filled.
                if (!commSuccess)
                {
                    return false;
                }

                // Copies the chunk behind the previous ones; the target offset is the distance
                // from the start address.
                Array.Copy(buffer, 1, data, (byte)(a - addr), buffer.Length - 1);
                cnt2 -= cnt2b;
                a += cnt2b;
            }
            return true;
        }

        public void E2WriteBytesCustomer(Device device, byte addr, byte[] data)
        {
            E2WriteBytesCustomer(device, addr, data, data.Length);
        }

        /// <summary>
        /// Writes in chunks of at most 64 bytes. Command 0x56 is a plain write; 0x57 makes the
        /// adapter compare and needs the extra 0x02 and password bytes. The timeout is base × (1 +
        /// n/16) × 3 × (delay/80, but at least 1). Example: 100 ms base, 64 bytes, 80 ms delay
        /// gives 1500 ms. Without adapter compare, the whole range is read back and compared
        /// afterwards.
        /// </summary>
        public void E2WriteBytesCustomer(Device device, byte addr, byte[] data, int cnt)
        {
            if (data.Length < cnt)
            {
                throw new CommProtException(this, "E2WriteBytesCustomer: data.Length < cnt!");
            }
            // WaitTimePreWriteMSec defaults to 80 and is cast to a byte before it is sent.
            byte preWriteDelay = (byte)XmlHelper.GetAttributeAsInt(device.XmlDataDeviceCfg, "WaitTimePreWriteMSec", "//CommProt/E2Bus", 80);
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return;
            }
            byte command = 0x56; // simply write
            int a = addr;
            int cnt2 = cnt;
            while (cnt2 > 0)
            {
                byte cnt2b = (byte)((cnt2 > 64) ? 64 : cnt2);
                var data2 = new List<byte>();
                // 0x10 addresses customer memory in the write header. Output-area writes use 0x20
                // and EE writes 0x00.
                data2.Add(0x10);
                data2.Add((byte)a); // addr
                data2.Add(preWriteDelay); // Delay
                if (devE2.E2UseBlockWriteWithAdapterCompare)
                {
                    command = 0x57; // Write with verify
                    data2.Add(0x02);
                    data2.Add(devE2.WmsaPwd);
                }
                for (int i = 0; i < cnt2b; i++)
                {
                    // Chunk bytes are taken from data at the same distance from addr as the target
                    // address.
                    data2.Add(data[(a - addr) + i]);
                }

                var oldCmdTimeout = this.CmdTimeoutMSec;
                var oldCmdTimeoutAutoRetries = this.CmdTimeoutAutoRetries;
                this.CmdTimeoutMSec = (uint)(this.CmdTimeoutMSec * (1.0 + (cnt2b / 16.0)) * 3.0 * (Math.Max(preWriteDelay, (byte)80) / 80.0));
                this.CmdTimeoutAutoRetries = 0;

                bool commSuccess = true;
                try
                {
                    byte[] ack;
                    if (EE31Result.ACK != SendCmd(command, data2.ToArray(), out ack))
                    {
                        // A negative reply whose first byte is 0xFF is resent exactly once. Any
                        // other failure ends the chunk as failed.
                        if (null != ack && ack.Length > 0 && 0xff == ack[0])
                        {
                            // ACK with deviation, retry once.
                            if (EE31Result.ACK != SendCmd(command, data2.ToArray(), out ack))
                            {
                                commSuccess = false;
                            }
                        }
                        else
                        {
                            commSuccess = false;
                        }
                    }
                }
                catch (TimeoutException)
                {
                    // Only timeouts become a failure here. Other exceptions from SendCmd propagate
                    // after the finally block has restored the timeout.
                    commSuccess = false;
                }
                finally
                {
                    // Restore previous values
                    this.CmdTimeoutMSec = oldCmdTimeout;
                    this.CmdTimeoutAutoRetries = oldCmdTimeoutAutoRetries;
                }

                if (!commSuccess)
                {
                    throw new CommProtException(this, "E2WriteBytesCustomer: SendCmd failed!");
                }

                cnt2 -= cnt2b;
                a += cnt2b;
            }
            if (!devE2.E2UseBlockWriteWithAdapterCompare)
            {
                // verify
                byte[] check;
                // Verification compares the whole data array against the cnt bytes read back, so
                // it only passes when data.Length equals cnt.
                if (!E2ReadBytesCustomer(device, addr, cnt, out check)
                    || !data.SequenceEqual(check))
                {
                    throw new CommProtException(this, "E2WriteBytesCustomer: Verify failed!");
                }
            }
        }

        // "Customer Memory" and "EE Memory" are using EXACTLY the same command, BUT different addressing.
        public bool E2ReadBytesOutputArea(Device device, byte addr, int cnt, out byte[] data)
        {
            data = null;
            byte[] buffer = null;

            var requestStatusByte = XmlHelper.GetAttributeAsBoolean(device.XmlDataDeviceCfg, "ReadBytesOutputAreaRequestStatusByte", "//CommProt/E2Bus", false);
            if (requestStatusByte)
            {
                E2ReadStatusByte((DeviceE2Bus)device);
            }

            int a = addr;
            int cnt2 = cnt;
            data = new byte[cnt];
            while (cnt2 > 0)
            {
                byte cnt2b = (byte)((cnt2 > 64) ? 64 : cnt2);
                uint oldCmdTimeout = this.CmdTimeoutMSec;
                uint oldCmdTimeoutAutoRetries = this.CmdTimeoutAutoRetries;

                this.CmdTimeoutMSec = (uint)(this.CmdTimeoutMSec * (1.0 + (cnt2b / 16.0)));
                this.CmdTimeoutAutoRetries = 0;

                bool commSuccess = false;
                int retry = 2; // 2 tries
                while (!commSuccess && retry > 0)
                {
                    try
                    {
                        if (EE31Result.ACK == SendCmd(0x55, new byte[] { 0x61, (byte)a, cnt2b }, out buffer) && cnt2b == (buffer.Length - 1))
                        {
                            commSuccess = true;
                        }
                    }
                    catch (Exception)
                    {
                        // nop
                    }
                    finally
                    {
                        retry--;
                    }
                }

                // Restore previous values
                this.CmdTimeoutMSec = oldCmdTimeout;
                this.CmdTimeoutAutoRetries = oldCmdTimeoutAutoRetries;

                if (!commSuccess)
                {
                    return false;
                }

                Array.Copy(buffer, 1, data, (byte)(a - addr), buffer.Length - 1);
                cnt2 -= cnt2b;
                a += cnt2b;
            }
            return true;
        }

        // "Customer Memory" and "EE Memory" are using EXACTLY the same command, BUT different addressing.
        public void E2WriteBytesOutputArea(Device device, byte addr, byte[] data)
        {
            E2WriteBytesOutputArea(device, addr, data, data.Length);
        }

        /// <summary>
        /// Mirrors E2WriteBytesCustomer, using header byte 0x20 and reading back through
        /// E2ReadBytesOutputArea.
        /// </summary>
        public void E2WriteBytesOutputArea(Device device, byte addr, byte[] data, int cnt)
        {
            if (data.Length < cnt)
            {
                throw new CommProtException(this, "E2WriteBytesOutputArea: data.Length < cnt!");
            }
            byte preWriteDelay = (byte)XmlHelper.GetAttributeAsInt(device.XmlDataDeviceCfg, "WaitTimePreWriteMSec", "//CommProt/E2Bus", 80);
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return;
            }
            byte command = 0x56; // simply write
            int a = addr;
            int cnt2 = cnt;
            while (cnt2 > 0)
            {
                byte cnt2b = (byte)((cnt2 > 64) ? 64 : cnt2);
                var data2 = new List<byte>();
                data2.Add(0x20);
                data2.Add((byte)a); // addr
                data2.Add(preWriteDelay); // Delay
                if (devE2.E2UseBlockWriteWithAdapterCompare)
                {
                    command = 0x57; // Write with verify
                    data2.Add(0x02);
                    data2.Add(devE2.WmsaPwd);
                }
                for (int i = 0; i < cnt2b; i++)
                {
                    data2.Add(data[(a - addr) + i]);
                }

                var oldCmdTimeout = this.CmdTimeoutMSec;
                var oldCmdTimeoutAutoRetries = this.CmdTimeoutAutoRetries;
                this.CmdTimeoutMSec = (uint)(this.CmdTimeoutMSec * (1.0 + (cnt2b / 16.0)) * 3.0 * (Math.Max(preWriteDelay, (byte)80) / 80.0));
                this.CmdTimeoutAutoRetries = 0;

                bool commSuccess = true;
                try
                {
                    byte[] ack;
                    if (EE31Result.ACK != SendCmd(command, data2.ToArray(), out ack))
                    {
                        if (null != ack && ack.Length > 0 && 0xff == ack[0])
                        {
                            // ACK with deviation, retry once.
                            if (EE31Result.ACK != SendCmd(command, data2.ToArray(), out ack))
                            {
                                commSuccess = false;
                            }
                        }
                        else
                        {
                            commSuccess = false;
                        }
                    }
                }
                catch (TimeoutException)
                {
                    commSuccess = false;
                }
                finally
                {
                    // Restore previous values
                    this.CmdTimeoutMSec = oldCmdTimeout;
                    this.CmdTimeoutAutoRetries = oldCmdTimeoutAutoRetries;
                }

                if (!commSuccess)
                {
                    throw new CommProtException(this, "E2WriteBytesOutputArea: SendCmd failed!");
                }

                cnt2 -= cnt2b;
                a += cnt2b;
            }
            if (!devE2.E2UseBlockWriteWithAdapterCompare)
            {
                // verify
                byte[] check;
                if (!E2ReadBytesOutputArea(device, addr, cnt, out check)
                    || !data.SequenceEqual(check))
                {
                    throw new CommProtException(this, "E2WriteBytesOutputArea: Verify failed!");
                }
            }
        }

        // "Customer Memory" and "EE Memory" are using EXACTLY the same command, BUT different addressing.
        public bool E2ReadBytesEuE(Device device, byte addr, int cnt, out byte[] data)
        {
            return E2ReadBytesEuE(device, getWMSAPwd(device), addr, cnt, out data);
        }

        /// <summary>
        /// Sends the password first and then reads in chunks of at most 64 bytes with sub-command
        /// 0x01. Diagnostic messages are produced only when DiagnosticOutputsLevel is above 0.
        /// </summary>
        private bool E2ReadBytesEuE(Device device, byte pwd, byte addr, int cnt, out byte[] data)
        {
            data = null;
            byte[] buffer = null;

            if (0 < DiagnosticOutputsLevel)
            {
                DiagnosticMsg("E2ReadBytesEuE", "Start");
            }

            #region Security Handling
            try
            {
                // Every EE memory read first sends the password through command 0x50. A rejected
                // or timed-out password fails the read before any data is requested.
                if (EE31Result.ACK != SendCmd(0x50, new byte[] { 0x80, 0x00, pwd }))
                {
                    if (0 < DiagnosticOutputsLevel)
                    {
                        DiagnosticMsg("E2ReadBytesEuE", "ERROR setting WMSA password!");
                    }
                    return false;
                }
            }
            catch (TimeoutException)
            {
                if (0 < DiagnosticOutputsLevel)
                {
                    DiagnosticMsg("E2ReadBytesEuE", "Timeout setting WMSA password!");
                }
                return false;
            }
            #endregion

            bool requestStatusByte = 
                XmlHelper.GetAttributeAsBoolean(device.XmlDataDeviceCfg, "ReadBytesEuERequestStatusByte", "//CommProt/E2Bus", false);
            if (requestStatusByte)
            {
                if (0 < DiagnosticOutputsLevel)
                {
                    DiagnosticMsg("E2ReadBytesEuE", "Reading status byte...");
                }
                E2ReadStatusByte((DeviceE2Bus)device);
            }

            int a = addr;
            int cnt2 = cnt;
            data = new byte[cnt];
            while (cnt2 > 0)
            {
                byte cnt2b = (byte)((cnt2 > 64) ? 64 : cnt2);
                uint oldCmdTimeout = this.CmdTimeoutMSec;
                uint oldCmdTimeoutAutoRetries = this.CmdTimeoutAutoRetries;

                this.CmdTimeoutMSec = (uint)(this.CmdTimeoutMSec * (1.0 + (cnt2b / 16.0)));
                this.CmdTimeoutAutoRetries = 0;

                bool commSuccess = false;
                int retry = 2; // 2 tries
                while (!commSuccess && retry > 0)
                {
                    if (0 < DiagnosticOutputsLevel)
                    {
                        DiagnosticMsg("E2ReadBytesEuE",
                            "Fetching block; address " + a + ", size " + cnt2b + ", timeout " + this.CmdTimeoutMSec);
                    }

                    try
                    {
                        if (EE31Result.ACK == SendCmd(0x55, new byte[] { 0x01, (byte)a, cnt2b }, out buffer) && cnt2b == (buffer.Length - 1))
                        {
                            commSuccess = true;
                        }
                    }
                    catch (Exception)
                    {
                        // nop
                    }
                    finally
                    {
                        retry--;
                    }
                }

                // Restore previous values
                this.CmdTimeoutMSec = oldCmdTimeout;
                this.CmdTimeoutAutoRetries = oldCmdTimeoutAutoRetries;

                if (!commSuccess)
                {
                    if (0 < DiagnosticOutputsLevel)
                    {
                        DiagnosticMsg("E2ReadBytesEuE", "Aborted!");
                    }
                    return false;
                }

                // Uses the same copy arithmetic as customer reads: each chunk lands at its
                // distance from the start address.
                Array.Copy(buffer, 1, data, (byte)(a - addr), buffer.Length - 1);
                cnt2 -= cnt2b;
                a += cnt2b;
            }
            if (0 < DiagnosticOutputsLevel)
            {
                DiagnosticMsg("E2ReadBytesEuE", "Finished successfully.");
            }
            return true;
        }

        // "Customer Memory" and "EE Memory" are using EXACTLY the same command, BUT different addressing.
        public void E2WriteBytesEuE(Device device, byte addr, byte[] data)
        {
            E2WriteBytesEuE(device, addr, data, data.Length);
        }

        /// <summary>
        /// Unlike the other writers, this one sends the password first, and a rejected or timed-out
        /// password throws CommProtException before any data is sent.
        /// </summary>
        public void E2WriteBytesEuE(Device device, byte addr, byte[] data, int cnt)
        {
            if (data.Length < cnt)
            {
                throw new CommProtException(this, "E2WriteBytesEuE: data.Length < cnt!");
            }
            #region Security Handling
            try
            {
                // The password goes out even for a device that is not a DeviceE2Bus, whose write
                // then ends right after the delay.
                if (EE31Result.ACK != SendCmd(0x50, new byte[] { 0x80, 0x00, getWMSAPwd(device) }))
                {
                    throw new CommProtException(this, "E2WriteBytesEuE: Send WMSA failed!");
                }
            }
            catch (TimeoutException)
            {
                throw new CommProtException(this, "E2WriteBytesEuE: Send WMSA failed!");
            }
            #endregion
            byte preWriteDelay = (byte)XmlHelper.GetAttributeAsInt(device.XmlDataDeviceCfg, "WaitTimePreWriteMSec", "//CommProt/E2Bus", 80);
            // The configured pre-write delay is also waited out here, once, before the first
            // chunk.
            Thread.Sleep(preWriteDelay);
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return;
            }
            byte command = 0x56; // simply write
            int a = addr;
            int cnt2 = cnt;
            while (cnt2 > 0)
            {
                byte cnt2b = (byte)((cnt2 > 64) ? 64 : cnt2);
                var data2 = new List<byte>();
                // Header 0x00 addresses EE memory.
                data2.Add(0x00);
                data2.Add((byte)a); // addr
                data2.Add(preWriteDelay); // Delay
                if (devE2.E2UseBlockWriteWithAdapterCompare)
                {
                    command = 0x57; // Write with verify
                    data2.Add(0x02);
                    data2.Add(devE2.WmsaPwd);
                }
                for (int i = 0; i < cnt2b; i++)
                {
                    data2.Add(data[a - addr + i]);
                }

                var oldCmdTimeout = this.CmdTimeoutMSec;
                var oldCmdTimeoutAutoRetries = this.CmdTimeoutAutoRetries;
                this.CmdTimeoutMSec = (uint)(this.CmdTimeoutMSec * (1.0 + (cnt2b / 16.0)) * 3.0 * (Math.Max(preWriteDelay, (byte)80) / 80.0));
                this.CmdTimeoutAutoRetries = 0;

                bool commSuccess = true;
                try
                {
                    byte[] ack;
                    if (EE31Result.ACK != SendCmd(command, data2.ToArray(), out ack))
                    {
                        if (null != ack && ack.Length > 0 && 0xff == ack[0])
                        {
                            // ACK with deviation, retry once.
                            if (EE31Result.ACK != SendCmd(command, data2.ToArray(), out ack))
                            {
                                commSuccess = false;
                            }
                        }
                        else
                        {
                            commSuccess = false;
                        }
                    }
                }
                catch (TimeoutException)
                {
                    commSuccess = false;
                }
                finally
                {
                    // restore previous values
                    this.CmdTimeoutMSec = oldCmdTimeout;
                    this.CmdTimeoutAutoRetries = oldCmdTimeoutAutoRetries;
                }

                if (!commSuccess)
                {
                    throw new CommProtException(this, "E2WriteBytesEuE: SendCmd failed!");
                }

                cnt2 -= cnt2b;
                a += cnt2b;
            }

            if (!devE2.E2UseBlockWriteWithAdapterCompare)
            {
                // For probe type 7, writes to 0x3D are never read back. Those are the calibration
                // writes made with adapter compare turned off.
                if (7 == devE2.ProbeType && 0x3D == addr)
                {
                    return;
                }

                // verify
                byte[] check;
                if (!E2ReadBytesEuE(device, addr, cnt, out check)
                    || !data.SequenceEqual(check))
                {
                    throw new CommProtException(this, "E2WriteBytesEuE: Verify failed!");
                }
            }
        }
        #endregion //E2Bus Methods

        #region Helper

        /// <summary>
        /// A pure flag check with no device traffic.
        /// </summary>
        public bool E2IsCustomerMemorySupported(Device device)
        {
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return false;
            }
            if (!devE2.FwReadOfCustMem)
            {
                return false;
            }
            // Type 8 probes whose firmware major is at most 1 and minor at most 2 are treated as
            // having no customer memory, even when the version was read from it.
            if (devE2.ProbeType == 0x08 && devE2.FwVerMajor <= 0x01 && devE2.FwVerMinor <= 0x02)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Types 0x01, 0x10 and 0xA0 need coded firmware of at least 3001000. A device without
        /// customer memory returns false without caching that result, so the check repeats on later
        /// calls.
        /// </summary>
        public bool E2IsOutputAreaMemorySupported(Device device)
        {
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return false;
            }
            // OutputAreaTotalSize acts as a cache: -1 means not checked yet, 0 means no output
            // area, and a positive value is the size in bytes.
            if (devE2.OutputAreaTotalSize >= 0)
            {
                return (0 != devE2.OutputAreaTotalSize);
            }

            byte[] buffer;
            switch (devE2.ProbeType)
            {
                case 0x01:
                case 0x10:
                case 0xA0:
                    if (devE2.FirmwareVersionCoded < 3001000)
                    {
                        devE2.OutputAreaTotalSize = 0;
                        return false;
                    }
                    break;
                default:
                    break;
            }

            if (!E2IsCustomerMemorySupported(device))
            {
                return false;
            }
            // Address 0x00 holds the total size in the first byte. Both bytes equal to 0x00, 0xFF
            // or 0x55 are taken as "no output area", and that result is cached.
            if (!E2ReadBytesOutputArea(device, 0x00, 2, out buffer) ||
                2 != buffer.Length ||
                0x00 == buffer[0] || 0xff == buffer[0] || 0x55 == buffer[0] ||
                0x00 == buffer[1] || 0xff == buffer[1] || 0x55 == buffer[1])
            {
                devE2.OutputAreaTotalSize = 0;
                return false;
            }
            // Only the first byte becomes the size. The second byte is checked only for the
            // invalid patterns.
            devE2.OutputAreaTotalSize = buffer[0];
            return true;
        }

        // Get probe type code
        protected bool ReadDeviceType(out int devType)
        {
            devType = 0;
            int buffer16bit = 0;
            byte[] buffer = null;

            if (!E2ReadByteMainCmd(0x11, out buffer))
            {
                return false;
            }
            // Example: low byte 0xAF and high byte 0x01 give 0x1AF = 431.
            buffer16bit += buffer[0];

            if (!E2ReadByteMainCmd(0x41, out buffer))
            {
                return false;
            }
            // A high byte of 0x55 or 0xFF is ignored, so the type then comes from the low byte
            // alone.
            if (buffer[0] != 0x55 && buffer[0] != 0xff) // only add 256 if no error state
            {
                buffer16bit += buffer[0] * 256;
            }
            devType = buffer16bit;
            return true;
        }

        // Get probe sub type key
        protected bool ReadDeviceSubType(out int devSubType)
        {
            devSubType = 0;
            byte[] buffer = null;

            if (!E2ReadByteMainCmd(0x21, out buffer))
            {
                return false;
            }
            devSubType = buffer[0];
            return true;
        }

        /// <summary>
        /// Configuration attributes win when both address and length are non-zero. Otherwise a
        /// per-type factory address with 16 bytes (12 for type 0x39) is used. For customer serials
        /// the per-type table has no address, so false is returned.
        /// </summary>
        public bool GetSerialNumberAdressEuEMemory(Device device, bool fromFactory, out byte serNrAddress, out byte serNrLength)
        {
            serNrAddress = 0x00;
            serNrLength = 0x10; // 16
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return false;
            }
            if (device.XmlDataDeviceCfg != null)
            {
                byte addr = 0;
                byte len = 0;
                if (fromFactory)
                {
                    addr = (byte)XmlHelper.GetAttributeAsInt(
                        device.XmlDataDeviceCfg, "FactorySerialAddress", "//CommProt/E2Bus", 0x00);
                    len = (byte)XmlHelper.GetAttributeAsInt(
                        device.XmlDataDeviceCfg, "FactorySerialMaxLength", "//CommProt/E2Bus", 0x00);
                }
                else
                {
                    addr = (byte)XmlHelper.GetAttributeAsInt(
                        device.XmlDataDeviceCfg, "CustomerSerialAddress", "//CommProt/E2Bus", 0x00);
                    len = (byte)XmlHelper.GetAttributeAsInt(
                        device.XmlDataDeviceCfg, "CustomerSerialMaxLength", "//CommProt/E2Bus", 0x00);
                }
                if (0 != addr && 0 != len)
                {
                    serNrAddress = addr;
                    serNrLength = len;
                    return true;
                }
            }
            switch (devE2.ProbeType)
            {
                case 0x03:
                    if (!fromFactory)
                    {
                        return false;
                    }
                    serNrAddress = 0x70;
                    return true;
                case 0x06:
                    if (!fromFactory)
                    {
                        return false;
                    }
                    serNrAddress = 0xc0;
                    return true;
                case 0x07:
                    if (!fromFactory)
                    {
                        return false;
                    }
                    serNrAddress = 0x84;
                    return true;
                case 0x08:
                    if (!fromFactory)
                    {
                        return false;
                    }
                    serNrAddress = 0x70;
                    return true;
                case 0x17:
                    if (!fromFactory)
                    {
                        return false;
                    }
                    serNrAddress = 0x06;
                    return true;
                case 0x2E:
                    if (!fromFactory)
                    {
                        return false;
                    }
                    serNrAddress = 0xC0;
                    return true;
                case 0x39:
                    serNrLength = 0x0C;
                    if (!fromFactory)
                    {
                        return false;
                    }
                    serNrAddress = 0xc0;
                    return true;
                case 0x63:
                    // The high nibble of the subtype selects the variant.
                    byte subKey = (byte)(devE2.ProbeSubType / 16);
                    if (0x08 == subKey)
                    {
                        if (!fromFactory)
                        {
                            return false;
                        }
                        serNrAddress = 0xc0;
                        return true;
                    }
                    if (!fromFactory)
                    {
                        return false;
                    }
                    serNrAddress = 0x06;
                    return true;
                case 0x01:
                case 0x10:
                case 0x3C:
                case 0x96:
                case 0xA0:
                case 0x1AF:
                case 0x1B9:
                case 0x1C3:
                case 0x1D7:
                    if (!fromFactory)
                    {
                        return false;
                    }
                    serNrAddress = 0xf0;
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A customer serial comes from 16 bytes at customer address 0xA0 when customer memory and
        /// GenCfgAvail bit 0 are present. Everything else reads EE memory at the address from
        /// GetSerialNumberAdressEuEMemory.
        /// </summary>
        private string ReadSerialNumber(DeviceE2Bus devE2, bool fromFactory = false)
        {
            this.EnsureConnection(devE2.Port);
            bool commSuccess = false;
            byte[] buffer = null;

            if (!fromFactory && E2IsCustomerMemorySupported(devE2))
            {
                if (!IS_FLAGGED(devE2.GenCfgAvail, 0x01))
                {
                    return null;
                }
                commSuccess = E2ReadBytesCustomer(devE2, 0xA0, 16, out buffer);
            }
            else
            {
                byte serNrAddress;
                byte serNrLength;
                bool serNrAddressAvailable = GetSerialNumberAdressEuEMemory(devE2, fromFactory, out serNrAddress, out serNrLength);
                // A missing customer serial address falls back to the factory address.
                if (!serNrAddressAvailable && !fromFactory)
                {
                    serNrAddressAvailable = GetSerialNumberAdressEuEMemory(devE2, true, out serNrAddress, out serNrLength);
                }
                if (serNrAddressAvailable)
                {
                    switch (devE2.ProbeType)
                    {
                        case 0x03:
                            commSuccess = E2ReadBytesEuE(devE2, serNrAddress, serNrLength, out buffer);
                            // If the type 3 serial area is unset, the serial is built from the
                            // numeric word at 0x40, e.g. "EE03-12345".
                            if (!commSuccess || 0xff == buffer[0])
                            {
                                UInt32 serInt = 0;
                                byte[] serBytes;
                                commSuccess = E2ReadBytesEuE(devE2, 0x40, 4, out serBytes);
                                if (commSuccess)
                                {
                                    serInt = ByteConverter.ToUInt32(serBytes, 0, false);
                                    string eloSer = string.Format("EE03-{0}", serInt);
                                    buffer = new byte[eloSer.Length];
                                    Array.Copy(Encoding.ASCII.GetBytes(eloSer), buffer, eloSer.Length);
                                }
                            }
                            break;
                        default:
                            commSuccess = E2ReadBytesEuE(devE2, serNrAddress, serNrLength, out buffer);
                            break;
                    }
                }
            }
            if (!commSuccess || null == buffer)
            {
                return null;
            }
            return StringHelper.ExtractStringContent(buffer);
        }

        /// <summary>
        /// Throws when no EE address is known, which happens for a customer serial on a device
        /// without customer memory unless CustomerSerialAddress and CustomerSerialMaxLength are
        /// configured.
        /// </summary>
        private void WriteSerialNumber(DeviceE2Bus devE2, bool fromFactory, byte[] newSerial)
        {
            this.EnsureConnection(devE2.Port);
            byte serNrAddress;
            byte serNrLength;

            // Written where ReadSerialNumber reads it: a customer serial in the customer memory.
            if (!fromFactory && E2IsCustomerMemorySupported(devE2))
            {
                byte[] custSer = new byte[16];
                // The customer serial is cut or zero-padded to 16 bytes.
                Array.Copy(newSerial, custSer, Math.Min(custSer.Length, newSerial.Length));
                E2WriteBytesCustomer(devE2, 0xA0, custSer);
                return;
            }
            if (!GetSerialNumberAdressEuEMemory(devE2, fromFactory, out serNrAddress, out serNrLength))
            {
                throw new CommProtException(this, "No serial number address defined!");
            }
            // The serial is cut or zero-padded to the configured length.
            byte[] ser = new byte[serNrLength];
            Array.Copy(newSerial, ser, Math.Min(serNrLength, newSerial.Length));

            // Data null-filled to fit into serial-nr-space
            E2WriteBytesEuE(devE2, serNrAddress, ser);
        }

        // Get fw version
        private bool ReadFirmwareVersion(DeviceE2Bus devE2)
        {
            this.EnsureConnection(devE2.Port);
            byte[] buffer = null;
            devE2.FwVerMajor = 0;
            devE2.FwVerMinor = 0;
            devE2.FwReadOfCustMem = false;
            devE2.CAOffsGainCfgAvail = 0;
            devE2.CASavePtCfgAvail = 0;
            devE2.CATSGenCfgAvail = 0;
            devE2.CATSMVCfgAvail = 0;
            devE2.GenCfgAvail = 0;
            devE2.ModeCfgAvail = 0;
            devE2.SpCondCfgAvail = 0;
            // Customer memory address 0x00 holds the firmware version. A version of all 0x00, all
            // 0x55 or all 0xFF means customer memory is absent, and the per-type EE memory
            // fallback below is used.
            if (E2ReadBytesCustomer(devE2, 0x00, 2, out buffer))
            {
                if ((buffer[0] != 0) || (buffer[1] != 0))
                {
                    if ((buffer[0] != 0x55) || (buffer[1] != 0x55))
                    {
                        if ((buffer[0] != 0xff) || (buffer[1] != 0xff))
                        {
                            devE2.FwVerMajor = buffer[0];
                            devE2.FwVerMinor = buffer[1];
                            // Example: major 1 and minor 5 are shown as " 1.05".
                            devE2.FirmwareVersion = string.Format("{0,2}.{1,2:00}", devE2.FwVerMajor, devE2.FwVerMinor);
                            devE2.FirmwareVersionCoded = Device.BuildFirmwareVersionCoded((uint)devE2.FwVerMajor, (uint)devE2.FwVerMinor, 0u);
                            devE2.FwReadOfCustMem = true;

                            // Since FwReadOfCustMem was just set, this can only be false for the
                            // older type 8 firmware.
                            if (!E2IsCustomerMemorySupported(devE2))
                            {
                                // Without full customer memory support, only four availability
                                // bytes are read, and an unset first byte still counts as success
                                // with all flags left at 0.
                                if (!E2ReadBytesCustomer(devE2, 0x03, 4, out buffer) ||
                                    0xff == buffer[0] || 0x55 == buffer[0])
                                {
                                    return true;
                                }
                            }
                            else
                            {
                                // Full support reads seven bytes. A failed read here fails the
                                // version step.
                                if (!E2ReadBytesCustomer(devE2, 0x03, 7, out buffer))
                                {
                                    return false;
                                }
                            }

                            devE2.CAOffsGainCfgAvail = buffer[0];
                            devE2.CASavePtCfgAvail = buffer[1];
                            devE2.CATSGenCfgAvail = buffer[2];
                            devE2.CATSMVCfgAvail = buffer[3];
                            if (buffer.Length >= 7)
                            {
                                devE2.GenCfgAvail = buffer[4];
                                devE2.ModeCfgAvail = buffer[5];
                                devE2.SpCondCfgAvail = buffer[6];
                            }
                            return true;
                        }
                    }
                }
            }
            // EE memory fallbacks by type. Other types, and type 99 variants other than 1 and 8,
            // fail identification here.
            if (3 == devE2.ProbeType)
            {
                // Type 3 stores only a major number.
                if (!E2ReadBytesEuE(devE2, 0x44, 1, out buffer))
                {
                    return false;
                }
                devE2.FwVerMajor = buffer[0];
                devE2.FwVerMinor = 0;
                devE2.FirmwareVersion = string.Format("{0,2}.{1,2:00}", devE2.FwVerMajor, devE2.FwVerMinor);
                devE2.FirmwareVersionCoded = Device.BuildFirmwareVersionCoded((uint)devE2.FwVerMajor, (uint)devE2.FwVerMinor, 0u);
                return true;
            }
            else if (7 == devE2.ProbeType)
            {
                if (!E2ReadBytesEuE(devE2, 0x80, 4, out buffer))
                {
                    return false;
                }
                // Each pair of bytes is two ASCII digits combined as nibbles. Example:
                // "0","2","1","5" gives major 2 and minor 0x15 = 21.
                devE2.FwVerMajor = (buffer[0] - 0x30) * 16 + (buffer[1] - 0x30);
                devE2.FwVerMinor = (buffer[2] - 0x30) * 16 + (buffer[3] - 0x30);
                devE2.FirmwareVersion = string.Format("{0,2}.{1,2:00}", devE2.FwVerMajor, devE2.FwVerMinor);
                devE2.FirmwareVersionCoded = Device.BuildFirmwareVersionCoded((uint)devE2.FwVerMajor, (uint)devE2.FwVerMinor, 0u);
                return true;
            }
            else if (23 == devE2.ProbeType)
            {
                if (!E2ReadBytesEuE(devE2, 0x02, 4, out buffer))
                {
                    return false;
                }
                devE2.FwVerMajor = (buffer[0] - 0x30) * 16 + (buffer[1] - 0x30);
                devE2.FwVerMinor = (buffer[2] - 0x30) * 16 + (buffer[3] - 0x30);
                devE2.FirmwareVersion = string.Format("{0,2}.{1,2:00}", devE2.FwVerMajor, devE2.FwVerMinor);
                devE2.FirmwareVersionCoded = Device.BuildFirmwareVersionCoded((uint)devE2.FwVerMajor, (uint)devE2.FwVerMinor, 0u);
                return true;
            }
            else if (99 == devE2.ProbeType)
            {
                byte subKey = (byte)(devE2.ProbeSubType / 16);
                if (1 == subKey)
                {
                    if (!E2ReadBytesEuE(devE2, 0x02, 4, out buffer))
                    {
                        return false;
                    }
                    devE2.FwVerMajor = (buffer[0] - 0x30) * 16 + (buffer[1] - 0x30);
                    devE2.FwVerMinor = (buffer[2] - 0x30) * 16 + (buffer[3] - 0x30);
                    devE2.FirmwareVersion = string.Format("{0,2}.{1,2:00}", devE2.FwVerMajor, devE2.FwVerMinor);
                    devE2.FirmwareVersionCoded = Device.BuildFirmwareVersionCoded((uint)devE2.FwVerMajor, (uint)devE2.FwVerMinor, 0u);
                    return true;
                }
                else if (8 == subKey)
                {
                    // Variant 8 succeeds without reading a version, leaving FwVerMajor and
                    // FwVerMinor at 0.
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The unit flag lives in one EE byte named by E01FlagAddr and E01FlagMask. With either
        /// attribute at 0, the unit stays Undefined and true is returned.
        /// </summary>
        protected override bool ReadSettingSIUS(Device device)
        {
            device.SIUS = SIUSUnit.Undefined;
            this.EnsureConnection(device.Port);

            byte addr = (byte)XmlHelper.GetAttributeAsInt(device.XmlDataDeviceCfg, "E01FlagAddr", "//CommProt/E2Bus", 0);
            byte mask = (byte)XmlHelper.GetAttributeAsInt(device.XmlDataDeviceCfg, "E01FlagMask", "//CommProt/E2Bus", 0);
            if (0 == addr || 0 == mask)
            {
                return true; // leave unknown
            }

            byte[] buffer = null;
            try
            {
                if (!E2ReadBytesEuE(device, addr, 1, out buffer))
                {
                    return false;
                }
            }
            catch (TimeoutException)
            {
                // One retry after a timeout.
                if (!E2ReadBytesEuE(device, addr, 1, out buffer))
                {
                    return false;
                }
            }
            // US needs every mask bit set; a partly set mask reads as SI.
            if (IS_FLAGGED(buffer[0], mask))
            {
                device.SIUS = SIUSUnit.US;
            }
            else
            {
                device.SIUS = SIUSUnit.SI;
            }
            return true;
        }

        protected override bool WriteSettingSIUS(Device device, SIUSUnit siusUnit)
        {
            this.EnsureConnection(device.Port);
            byte addr = (byte)XmlHelper.GetAttributeAsInt(device.XmlDataDeviceCfg, "E01FlagAddr", "//CommProt/E2Bus", 0);
            byte mask = (byte)XmlHelper.GetAttributeAsInt(device.XmlDataDeviceCfg, "E01FlagMask", "//CommProt/E2Bus", 0);
            if (0 == addr || 0 == mask)
            {
                return true; // leave unknown
            }
            byte[] buffer = null;
            if (!E2ReadBytesEuE(device, addr, 1, out buffer))
            {
                return false;
            }
            // Clears the masked bits before setting them, so other bits of the byte are kept.
            buffer[0] &= (byte)~mask;
            if (SIUSUnit.US == siusUnit)
            {
                buffer[0] |= mask;
            }
            // Example: byte 0x35 with mask 0x04 and SI becomes 0x31.
            E2WriteBytesEuE(device, addr, buffer, 1);
            device.SIUS = siusUnit;
            return true;
        }

        protected byte getWMSAPwd(Device device)
        {
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return 0;
            }
            // A password from the configuration is stored on the device. The per-type fallback
            // below is returned, not stored.
            if (0 == devE2.WmsaPwd && null != device.XmlDataDeviceCfg)
            {
                devE2.WmsaPwd = (byte)XmlHelper.GetAttributeAsInt(
                    device.XmlDataDeviceCfg, "WMSA", "//CommProt/E2Bus", 0x00);
            }
            if (0 == devE2.WmsaPwd)
            {
                // A type not listed here gets 0.
                switch (devE2.ProbeType)
                {
                    case 0x03:
                        return 64;
                    case 0x06:
                        return 192;
                    case 0x07:
                        return 64;
                    case 0x08:
                        return 112;
                    case 0x17:
                        return 127;
                    case 0x2e:
                        return 192;
                    case 0x39:
                        return 192;
                    case 0x63:
                        return 112;
                    case 0x01:
                    case 0x10:
                    case 0x3C:
                    case 0x96:
                    case 0xA0:
                    case 0x1AF:
                    case 0x1B9:
                    case 0x1C3:
                    case 0x1D7:
                        return 240;
                }
            }
            return devE2.WmsaPwd;
        }

        /// <summary>
        /// Maps an index byte to a code and to the divisor between stored word and value. Several
        /// indices share a code with different divisors. Unknown indices return None with divisor
        /// 1.
        /// </summary>
        public MVCode E2MVIndexToMVCode(Device device, int e2MVIdx, out double factor)
        {
            switch (e2MVIdx)
            {
                case   1: factor = 100;   return MVCode.TEMP__DEG_C;
                case   2: factor = 100;   return MVCode.TEMP__DEG_F;
                case   3: factor =  10;   return MVCode.TEMP__DEG_C;
                case   4: factor = 100;   return MVCode.TEMP__DEG_K;
                case   5: factor =  10;   return MVCode.TEMP__DEG_F;
                // Example: index 3 with raw 235 gives 23.5 °C, and index 1 with raw 2350 gives the
                // same value.
                case  10:
                case  11: factor = 100;   return MVCode.RH__PCT;
                case  20: factor = 1000;  return MVCode.Pressure;
                case  21: factor =   10;  return MVCode.SpecificHumidity;
                case  22: factor =  100;  return MVCode.r__G_KG;
                case  23: factor =   10;  return MVCode.h__KJ_KG;
                case  30: factor =    1;  return MVCode.TdTf__DEG_C;
                case  31: factor =    1;  return MVCode.Td__DEG_C;
                // A divisor below 1 scales the raw word up: index 32 with raw 5 gives 50.
                case  32: factor =  0.1;  return MVCode.TdTf__DEG_C;
                case  33: factor =  0.1;  return MVCode.Td__DEG_C;
                case  40: factor =  100;  return MVCode.CO2;
                case  50: factor =    1;  return MVCode.ElectricConductivity;
                case  51: factor =    1;  return MVCode.ElectricConductivity2;
                case  52: factor =  100;  return MVCode.MixingRatio2;
                case  53: factor =  100;  return MVCode.Enthalpy2;
                case  54: factor =  100;  return MVCode.DewPointPressure_Tdf2;
                case  55: factor =  100;  return MVCode.DewPointPressure_Td2;
                case  56: factor =   10;  return MVCode.WaterContent_AH;
                case  57: factor =   10;  return MVCode.WaterContent_WV;
                case  58: factor =   10;  return MVCode.WaterContent_h2o_ppmmolar;
                case  59: factor =   10;  return MVCode.WaterContent_h2o_ppm_massbased;
                case  60: factor =    1;  return MVCode.WaterContent_h2o_ppmmolar;
                case  61: factor =    1;  return MVCode.WaterContent_h2o_ppm_massbased;
                case  62: factor =   10;  return MVCode.WaterContent_ppmwet;
                case  63: factor = 0.01;  return MVCode.WaterContent_ppmwet_compl;
                case  64: factor =   10;  return MVCode.WaterContent_ppmdry;
                case  65: factor =  100;  return MVCode.WaterTemperature;
                case  66: factor =  100;  return MVCode.WaterElectricConductivity;
                case  67: factor = 10000; return MVCode.Oxygen;
                case  68: factor =  100;  return MVCode.OxygenPpm;
                case  69: factor =  100;  return MVCode.Fm;
                case  70: factor =    1;  return MVCode.Fm;
                case  72: factor =  100;  return MVCode.DewPointPressure_Tdf_Hyp7mb;
                case  73: factor =  100;  return MVCode.DewPointPressure_Tdf_Hyp7mb2;
                case  74: factor =  100;  return MVCode.DewPointPressure_Tdf_Hyp7mb3;
                case  75: factor =  0.1;  return MVCode.S;
                case  76: factor =    1;  return MVCode.S;
                case  79: factor =  100;  return MVCode.AtmCorrPsmhPagV0;
                case  80: factor =    1;  return MVCode.Mc_BF;
                case  81: factor =   10;  return MVCode.Mc_Barf;
                case  82: factor =  100;  return MVCode.Mc_LBF;
                case  83: factor =    1;  return MVCode.Mc_BF3;
                case  84: factor =  100;  return MVCode.Mc_BSK;
                case  85: factor =    1;  return MVCode.Mc_BMai;
                case  86: factor =   10;  return MVCode.Mc_LBarf;
                case  87: factor =   10;  return MVCode.Mc_LBF3;
                case  88: factor =  100;  return MVCode.Mc_S1;
                case  89: factor =  100;  return MVCode.Mc_S2;
                case  90: factor =   10;  return MVCode.Mc_GT;
                case 100: factor =    1;  return MVCode.DewPointPressure_Tdf_Light;
                case 101: factor =    1;  return MVCode.DewPointPressure_Td_Light;
                case 130: factor =  100;  return MVCode.Symbol_RefType;
                case 131: factor =   10;  return MVCode.Symbol_RefType;
                case 132: factor =    1;  return MVCode.Symbol_RefType;
                case 133: factor =  0.1;  return MVCode.Symbol_RefType;
                case 134: factor = 0.01;  return MVCode.Symbol_RefType;
                case 153: factor = 1000;  return MVCode.Symbol_V_Eff_P_V;
                case 154: factor =    1;  return MVCode.Symbol_V_Eff_P_V;
                case 155: factor = 0.001; return MVCode.Symbol_V_Eff_P_V;
                case 159: factor = 10000; return MVCode.Symbol_V_Rms_V;
                case 160: factor =    1;  return MVCode.Symbol_V_Rms_V;
                case 161: factor =  0.1;  return MVCode.Symbol_V_Rms_V;
                case 171: factor = 1e6;   return MVCode.Symbol_V_Eff_P;
                case 172: factor = 1000;  return MVCode.Symbol_V_Eff_P;
                case 173: factor =    1;  return MVCode.Symbol_V_Eff_P;
                default: factor = 1; return MVCode.None;
            }
        }

        public int MVCodeToE2MVIndex(Device device, MVCode mvCode, out double factor)
        {
            // Lower indices are tried first, so the first supported index whose mapping matches
            // wins. Returns 0 with factor 1 when nothing matches.
            int i;
            switch (mvCode)
            {
                case MVCode.TEMP__DEG_C:
                    i = 1;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    i = 3;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.TEMP__DEG_F:
                    i = 2;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    i = 5;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.TEMP__DEG_K:
                    i = 4;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.RH__PCT:
                    i = 10;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    i = 11;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.Pressure:
                    i = 20;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.SpecificHumidity:
                    i = 21;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.r__G_KG:
                    i = 22;
                    // Returned without checking support.
                    factor = 100;
                    return i;
                case MVCode.h__KJ_KG:
                    i = 23;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.TdTf__DEG_C:
                    i = 30;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    i = 32;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.Td__DEG_C:
                    i = 31;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    i = 33;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.CO2:
                    // Also returned without a support check.
                    i = 40;
                    factor = 100;
                    return i;
                case MVCode.ElectricConductivity:
                    i = 50;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.ElectricConductivity2:
                    i = 51;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.MixingRatio2:
                    i = 52;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.Enthalpy2:
                    i = 53;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.DewPointPressure_Tdf2:
                    i = 54;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.DewPointPressure_Td2:
                    i = 55;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.WaterContent_AH:
                    i = 56;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.WaterContent_WV:
                    i = 57;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.WaterContent_h2o_ppmmolar:
                    i = 58;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    i = 60;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.WaterContent_h2o_ppm_massbased:
                    i = 59;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    i = 61;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.WaterContent_ppmwet:
                    i = 62;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.WaterContent_ppmwet_compl:
                    i = 63;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.WaterContent_ppmdry:
                    i = 64;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.WaterTemperature:
                    i = 65;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.WaterElectricConductivity:
                    i = 66;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.Oxygen:
                    i = 67;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.OxygenPpm:
                    i = 68;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.Fm:
                    i = 69;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    i = 70;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.DewPointPressure_Tdf_Hyp7mb:
                    i = 72;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.DewPointPressure_Tdf_Hyp7mb2:
                    i = 73;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.DewPointPressure_Tdf_Hyp7mb3:
                    i = 74;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.S:
                    i = 75;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    i = 76;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.AtmCorrPsmhPagV0:
                    i = 79;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.Mc_BF:
                    i = 80;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.Mc_Barf:
                    i = 81;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.Mc_LBF:
                    i = 82;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.Mc_BF3:
                    i = 83;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.Mc_BSK:
                    i = 84;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.Mc_BMai:
                    i = 85;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.Mc_LBarf:
                    i = 86;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.Mc_LBF3:
                    i = 87;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.Mc_S1:
                    i = 88;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.Mc_S2:
                    i = 89;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.Mc_GT:
                    i = 90;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.DewPointPressure_Tdf_Light:
                    i = 100;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.DewPointPressure_Td_Light:
                    i = 101;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.Symbol_RefType:
                    i = 130;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    i = 131;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    i = 132;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    i = 133;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    i = 134;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.Symbol_V_Eff_P_V:
                    i = 153;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    i = 154;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    i = 155;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.Symbol_V_Rms_V:
                    i = 159;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    i = 160;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    i = 161;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
                case MVCode.Symbol_V_Eff_P:
                    i = 171;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    i = 172;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    i = 173;
                    if (IsE2MVIndexSupported(device, i) && mvCode == E2MVIndexToMVCode(device, i, out factor)) { return i; }
                    break;
            }
            // Every case that finds no supported, matching index ends here.
            factor = 1.0;
            return 0;
        }

        /// <summary>
        /// Caches the parsed lists on the device, dropping unparsable entries silently. An index
        /// listed as Unsupported is always rejected, even when it also appears as Supported.
        /// </summary>
        public bool IsE2MVIndexSupported(Device device, int e2MVIdx)
        {
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return false;
            }
            if (null != devE2.CfgMeasIndicesSupported)
            {
                // The byte cast means an index above 255 is compared by its low byte.
                if (devE2.CfgMeasIndicesUnsupported != null && devE2.CfgMeasIndicesUnsupported.Contains((byte)e2MVIdx))
                {
                    return false;
                }
                // An empty Supported list allows every index not listed as Unsupported.
                if (devE2.CfgMeasIndicesSupported.Count == 0 || devE2.CfgMeasIndicesSupported.Contains((byte)e2MVIdx))
                {
                    return true;
                }
                return false;
            }
            IList<byte> s = new List<byte>();
            IList<byte> u = new List<byte>();

            var xpath = "//CommProt/E2BusProtocol/MeasurementIndices";
            XPathNavigator navi = XmlHelper.AdjustNaviIfNeeded(devE2.XmlDataDeviceCfg, xpath);
            string str1 = navi.GetAttribute("Supported", string.Empty);
            string str2 = navi.GetAttribute("Unsupported", string.Empty);

            // Example: Supported "4,10" with an empty Unsupported list allows only indices 4 and
            // 10.
            foreach (var indxs in str1.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    s.Add(ByteConverter.Parse(indxs));
                }
                catch { }
            }
            foreach (var indxu in str2.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    u.Add(ByteConverter.Parse(indxu));
                }
                catch { }
            }

            devE2.CfgMeasIndicesSupported = s;
            devE2.CfgMeasIndicesUnsupported = u;
            // Terminates because both lists are now set.
            return IsE2MVIndexSupported(devE2, e2MVIdx);
        }

        /// <summary>
        /// Parses MeasurementInterval children into class, min and max. Entries without MVClass are
        /// skipped, and missing bounds default to 0.0.
        /// </summary>
        protected override void GetMeasurementIntervalsData(Device device, out IList<MeasurementIntervalData> measIntervalData)
        {
            measIntervalData = null;
            DeviceE2Bus devE2 = device as DeviceE2Bus;
            if (null == devE2)
            {
                return;
            }
            // Parsed once, then cached on the device.
            if (null != devE2.CfgMeasIntervals)
            {
                measIntervalData = devE2.CfgMeasIntervals;
                return;
            }
            measIntervalData = new List<MeasurementIntervalData>();

            var xpath = "//CommProt/E2BusProtocol/MeasurementIntervals";
            XPathNavigator navi = XmlHelper.AdjustNaviIfNeeded(device.XmlDataDeviceCfg, xpath);
            XPathNodeIterator intervalNavis = navi.SelectChildren("MeasurementInterval", string.Empty);
            foreach (XPathNavigator intervalNavi in intervalNavis)
            {
                var mvClass = intervalNavi.GetAttribute("MVClass", string.Empty);
                var min = intervalNavi.GetAttribute("MinValue", string.Empty);
                var max = intervalNavi.GetAttribute("MaxValue", string.Empty);
                if (string.IsNullOrEmpty(mvClass))
                {
                    continue;
                }
                if (string.IsNullOrEmpty(min))
                {
                    min = "0.0";
                }
                if (string.IsNullOrEmpty(max))
                {
                    max = "0.0";
                }

                var data = new MeasurementIntervalData();
                // getMeasurementIntervals later skips entries whose class is None.
                data.MVClass = MVClassHelper.ParseSafe(mvClass);
                data.MinValue = DoubleConverter.ParseInvariantCulture(min);
                data.MaxValue = DoubleConverter.ParseInvariantCulture(max);
                measIntervalData.Add(data);
            }
            devE2.CfgMeasIntervals = measIntervalData;
        }

        #endregion //Helper
    }
}
