/*
 * Discovers, identifies and re-checks devices on one registered serial port on top of
 * ACommProtBase. scan and busScan try each entry of ComPortSettingsForScan in turn, send discovery
 * packets and stop at the first settings entry that yields devices. Every reply that carries ACK
 * goes through IdentifyDevice, which parses the reply and, when SwitchToProtocol is 177, reads the
 * firmware version, serial number and comm parameters. CmdTimeoutMSec and CmdTimeoutAutoRetries
 * are shared instance state: most methods save them, shorten them for their own packets and then
 * restore them, so overlapping calls would see each other's values. BuildNewDiscoveryId is called
 * after each settings entry or discovery burst.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace CommProt
{
  public partial class CommProtEE31 : ACommProtBase
  {
    #region Native fields

    private SerialPort serPort;
    DateTime timestampLastTx = new DateTime();

    private readonly object __lock_serPort = new object();
    private readonly object __lock_SendCmdMultiResponse = new object();

    #endregion

    #region Native C'tor

    /// <summary>
    /// Sets the defaults for this protocol and adds an even-parity entry to ComPortSettingsForScan,
    /// so scan, busScan and queryDevice with a null cps also try that parity.
    /// </summary>
    public CommProtEE31()
      : base()
    {
      // These are the normal command defaults of 2000 ms with one automatic retry; the discovery
      // methods below overwrite them for short bursts and restore these values afterwards.
      this.CmdTimeoutMSec = 2000;
      this.CmdTimeoutAutoRetries = 1;

      this.IncludeNetworkAddress = true;
      this.SwitchToProtocol = 177;
      this.SwitchBackToNativeProtocol = true;

      this.ComPortSettingsForScan.Add(new ComPortSettings() { Parity = Parity.Even });
    }

    #endregion

    #region Native properties

    public bool IncludeNetworkAddress { get; set; }
    /// <summary>
    /// Passed as the protocol argument of the discovery packets in scan, busScan and
    /// revitalizeDevice; IdentifyDevice does the full read-out only when this value is 177, the
    /// default.
    /// </summary>
    public byte SwitchToProtocol { get; set; }
    /// <summary>
    /// When false, disposeProtocolForCurrentComPort returns at once and sends nothing.
    /// </summary>
    public bool SwitchBackToNativeProtocol { get; set; }

    #endregion

    #region Native methods

    /// <summary>
    /// For each settings entry already tried on the registered port, reopens the port with it and
    /// sends three discovery packets with the value 176 at timeouts of 200, 100 and 10 ms with no
    /// auto retries. All replies and exceptions are ignored.
    /// </summary>
    protected override void disposeProtocolForCurrentComPort()
    {
      if (!this.SwitchBackToNativeProtocol)
        return;

      // ToList takes a snapshot, so the loop runs over a fixed list while
      // ensureNeededComPortSettings changes the current settings.
      IList<ComPortSettingsWithPort> cpsToRetrieve = this.ComPortSettingsTried.Where(cpsp => cpsp.Port.Equals(this.RegisteredPort)).ToList();

      Thread.Sleep(200);

      base.BuildNewDiscoveryId(100);

      foreach (ComPortSettings cps in cpsToRetrieve)
      {
        ensureNeededComPortSettings(cps);

        IList<EE31CmdResponseData> fwVersionList = null;

        uint cmdTimeoutMSec = this.CmdTimeoutMSec;
        uint cmdTimeoutAutoRetries = this.CmdTimeoutAutoRetries;

        this.CmdTimeoutMSec = 200;
        this.CmdTimeoutAutoRetries = 0;

        try
        {
          Thread.Sleep(50);
          this.SendTransmitterDiscoveryPacket(0, 0, 176, out fwVersionList);
        }
        catch { }

        this.CmdTimeoutMSec = 100;
        try
        {
          this.SendTransmitterDiscoveryPacket(0, 0, 176, out fwVersionList);
        }
        catch { }

        this.CmdTimeoutMSec = 10;
        try
        {
          this.SendTransmitterDiscoveryPacket(0, 0, 176, out fwVersionList);
        }
        catch { }

        // The saved values are restored here without a finally block; this is reached because the
        // three sends above swallow every exception.
        this.CmdTimeoutMSec = cmdTimeoutMSec;
        this.CmdTimeoutAutoRetries = cmdTimeoutAutoRetries;

        base.BuildNewDiscoveryId(1);
      }
    }

    /// <summary>
    /// Decides by the lower-cased control id whether a UI control is offered for the device. An id
    /// that matches no branch returns true, and so does "calibrationreset" when the MVClass
    /// attribute is missing or empty.
    /// </summary>
    protected override bool mayShowUIControl(Device device, string controlId, IDictionary<string, string> attribs)
    {
      string controlIdLower = controlId.ToLower();
      if (controlIdLower.Equals("displaysettings"))
      {
        return device.HasDisplayModule;
      }
      else if (controlIdLower.Equals("reboot"))
      {
        return device.SupportsReboot;
      }
      else if (controlIdLower.Equals("calibrationreset"))
      {
        // The order matters: no write access blocks the control before the attribute is even
        // looked at.
        if (device.ResetCustomerAdjustmentsLimitation == ResetCustomerAdjustmentsLimitation.NoAdjustmentWriteAccess)
          return false;
        string mvClassString;
        if ((attribs != null) && attribs.TryGetValue("MVClass", out mvClassString) && (mvClassString.Length > 0))
        {
          MVClass mvClass = MVClassHelper.ParseSafe(mvClassString);
          // With the limitation CalibrationOnly, an RPM class is refused while other classes pass.
          // With RpmOnly it is the other way round. Classes that pass are then checked by
          // isCustomerCalibrationSupported.
          if (MVClass.RPM == mvClass)
          {
            if (ResetCustomerAdjustmentsLimitation.CalibrationOnly == device.ResetCustomerAdjustmentsLimitation)
              return false;
          }
          else
          {
            if (ResetCustomerAdjustmentsLimitation.RpmOnly == device.ResetCustomerAdjustmentsLimitation)
              return false;
          }

          return this.isCustomerCalibrationSupported(device, mvClass, true);
        }
      }
      else if (controlIdLower.Equals("showdevicemvcoderanges"))
      {
        //EE04 device neither supports ReadMeasurementValue nor SetMeasurementValue(-code) commands
        //--> Test to show MV-code-ranges doesn't make sense.
        //
        //DD38 device neither supports ReadMeasurementValue nor SetMeasurementValue(-code) commands
        //--> Test to show MV-code-ranges doesn't make sense.
        //
        //EE3x device do have "tta" and "ttr"/"ttc" variables. Their first- and -final chars
        //indicate the paramter set for Set[Reference|Trap]SpeedValue().
        //If all chars aren't zero: DIAS-Device is able to set speed.
        //If all chars are zero: DIAS-Device is not able to set speed.
        //In this case test to show MV-code-ranges doesn't make sense.
        if (device.ShowDeviceMVCodeRanges == null)
          return true;
        else if (device.ShowDeviceMVCodeRanges.Count == 0)
          return false;
        return true;
      }
      else if (controlIdLower.Equals("changecommparameters"))
      {
        return true;
      }
      else if (controlIdLower.Equals("getmeasurementinterval"))
      {
        // Shown only when at least one measurement interval is reported for the device.
        IList<KeyValuePair<MVClass, double>> miList = this.GetMeasurementIntervals(device);

        if ((miList == null) || (miList.Count == 0))
          return false;
        return true;
      }
      else if (controlIdLower.Equals("changedevicename"))
      {
        // Any non-null name, including an empty string, allows the control.
        string productName = this.GetDeviceName(device);
        if (productName != null)
          return true;
        return false;
      }
      else if (controlIdLower.Equals("autoadjustment"))
      {
        // Shown when at least one measured value class supports auto adjustment.
        IList<MVClass> mvClassList = this.GetAutoAdjustmentSupportedMVClasses(device);

        if ((mvClassList != null) && (mvClassList.Count() > 0))
          return true;
        return false;
      }

      return true;
    }

    protected override int getProtocolId()
    {
      // Fixed id returned for this protocol class.
      return 200;
    }

    /// <summary>
    /// Finds devices that answer a broadcast-style discovery, with progress reported once per
    /// settings entry. With two entries the progress goes 0 and then 50. The abort flag is cleared
    /// on entry and checked only before each settings entry, not inside the retry rounds.
    /// </summary>
    protected override IList<Device> scan(int expectedCnt, out FirmwareUpdateProcessInfo fwNeeded, uint scanTimeoutMSec)
    {
      IList<Device> devices = new List<Device>();
      fwNeeded = null;
      this.AbortTimeConsumingOperation = false;

      // A timeout of 0 means the 500 ms default for each discovery round.
      if (scanTimeoutMSec == 0)
        scanTimeoutMSec = 500;
      int i = 0;

      foreach (ComPortSettings cps in this.ComPortSettingsForScan)
      {
        OnTimeConsumingOperation(null, (double)i++ / (double)this.ComPortSettingsForScan.Count * 100d);
        if (this.AbortTimeConsumingOperation)
          break;
        ensureNeededComPortSettings(cps);

        // The counter grows only on rounds that add no device and resets whenever a round adds
        // one, so the loop ends after three empty rounds in a row. Example: the rounds new, empty,
        // new, empty, empty, empty make six rounds.
        for (int retry = 0; retry < 3; )
        {
          // each round handles only the replies it received itself
          IList<EE31CmdResponseData> fwVersionList = null;
          uint cmdTimeoutMSec = this.CmdTimeoutMSec;
          uint cmdTimeoutAutoRetries = this.CmdTimeoutAutoRetries;

          this.CmdTimeoutMSec = scanTimeoutMSec;
          this.CmdTimeoutAutoRetries = 0;

          try
          {
            Thread.Sleep(50);
            // Sent to bus address 0 with 20 as the second argument. busScan and revitalizeDevice
            // pass 0 there instead.
            this.SendTransmitterDiscoveryPacket(0, 20, this.SwitchToProtocol, out fwVersionList);
          }
          catch (Exception ex)
          {
            if (this.DiagnosticOutputsLevel > 0)
            {
              this.DiagnosticMsg("scan", "SendTransmitterDiscoveryPacket Exception: " + ex.Message);
            }
          }
          finally
          {
            this.CmdTimeoutMSec = cmdTimeoutMSec;
            this.CmdTimeoutAutoRetries = cmdTimeoutAutoRetries;
          }

          bool newDeviceAdded = false;

          if (fwVersionList != null)
          {
            foreach (EE31CmdResponseData fwVersion in fwVersionList)
            {
              if (EE31Result.ACK == fwVersion.Result)
              {
                Thread.Sleep(50);
                // A firmware need found earlier in the scan is kept when later devices identify.
                FirmwareUpdateProcessInfo deviceFwNeeded;
                // Passing the devices found so far lets IdentifyDevice drop a duplicate. A later
                // non-null firmware need replaces an earlier one. Exceptions thrown by
                // IdentifyDevice are not caught here, so they end the scan.
                Device device = this.IdentifyDevice(this.RegisteredPort, fwVersion, devices, out deviceFwNeeded);
                if (deviceFwNeeded != null)
                  fwNeeded = deviceFwNeeded;
                if (device != null)
                {
                  devices.Add(device);
                  newDeviceAdded = true;
                }
                Thread.Sleep(50);
                // The acknowledgement is sent for every ACK reply, whether identification returned
                // a device or null.
                this.SendTransmitterDiscoveryACK(device);
              }
            }
          }

          // An expectedCnt of 0 means no limit, so only the retry counter ends the rounds.
          if ((expectedCnt != 0) && (devices.Count >= expectedCnt))
            break;

          if (!newDeviceAdded)
            retry++;
          else
            retry = 0; // keep retrying as long as new devices respond
        }

        base.BuildNewDiscoveryId(1);

        // The first settings entry that finds any device ends the search; later entries are not
        // tried.
        if (devices.Count != 0)
          break;
      }

      // The devices are returned sorted by bus address, whatever order they answered in.
      return devices.OrderBy(d => d.BusAddr).ToList();
    }

    /// <summary>
    /// Probes each bus address from minBusAddr to maxBusAddr, both included, with up to three
    /// discovery attempts per address. Example: addresses 1 to 3 cost at most nine packets, each
    /// after a 50 ms pause plus the timeout. If maxBusAddr is below minBusAddr, no packet is sent
    /// and the next settings entry is tried.
    /// </summary>
    protected override IList<Device> busScan(int minBusAddr, int maxBusAddr, out FirmwareUpdateProcessInfo fwNeeded, uint scanTimeoutMSec)
    {
      IList<Device> devices = new List<Device>();
      fwNeeded = null;
      this.AbortTimeConsumingOperation = false;

      // A timeout of 0 means 750 ms, longer than the 500 ms that scan uses.
      if (scanTimeoutMSec == 0)
        scanTimeoutMSec = 750;
      int i = 0;

      foreach (ComPortSettings cps in this.ComPortSettingsForScan)
      {
        OnTimeConsumingOperation(null, (double)i++ / (double)this.ComPortSettingsForScan.Count * 100d);
        if (this.AbortTimeConsumingOperation)
          break;
        ensureNeededComPortSettings(cps);

        for (int busAddr = minBusAddr; busAddr <= maxBusAddr; busAddr++)
        {
          EE31CmdResponseData fwVersion = null;

          // Retries stop at the first attempt that yields an ACK reply, and only the first ACK
          // reply in that list is used.
          for (uint retry = 3; (fwVersion == null) && (retry > 0); retry--)
          {
            IList<EE31CmdResponseData> fwVersionList = null;

            uint cmdTimeoutMSec = this.CmdTimeoutMSec;
            uint cmdTimeoutAutoRetries = this.CmdTimeoutAutoRetries;

            this.CmdTimeoutMSec = scanTimeoutMSec;
            this.CmdTimeoutAutoRetries = 0;

            try
            {
              Thread.Sleep(50);
              this.SendTransmitterDiscoveryPacket(busAddr, 0, this.SwitchToProtocol, out fwVersionList);

              if (fwVersionList != null)
              {
                foreach (EE31CmdResponseData fwv in fwVersionList)
                {
                  if (EE31Result.ACK == fwv.Result)
                  {
                    fwVersion = fwv;
                    break;
                  }
                }
              }
            }
            catch (Exception ex)
            {
              if (this.DiagnosticOutputsLevel > 0)
              {
                this.DiagnosticMsg("busScan", "SendTransmitterDiscoveryPacket Exception: " + ex.Message);
              }
            }
            finally
            {
              this.CmdTimeoutMSec = cmdTimeoutMSec;
              this.CmdTimeoutAutoRetries = cmdTimeoutAutoRetries;
            }
          }

          if (fwVersion != null)
          {
            Thread.Sleep(50);
            // A firmware need found at an earlier address is kept.
            FirmwareUpdateProcessInfo deviceFwNeeded;
            // Unlike scan, no acknowledgement is sent after identification here.
            Device device = this.IdentifyDevice(this.RegisteredPort, fwVersion, devices, out deviceFwNeeded);
            if (deviceFwNeeded != null)
              fwNeeded = deviceFwNeeded;
            if (device != null)
            {
              devices.Add(device);
            }
          }
        }

        base.BuildNewDiscoveryId(1);

        if (devices.Count != 0)
          break;
      }

      return devices.OrderBy(d => d.BusAddr).ToList();
    }

    /// <summary>
    /// Builds a device for a known bus address and product id without discovery. It uses only cps
    /// when one is given, otherwise every scan settings entry, and returns the first device whose
    /// firmware version can be read.
    /// </summary>
    protected override Device queryDevice(int busAddr, string productId, string productVariationId, ComPortSettings cps)
    {
      IList<ComPortSettings> cpsToScan = new List<ComPortSettings>();

      if (null != cps)
        cpsToScan.Add(cps);
      else
        cpsToScan = this.ComPortSettingsForScan;

      foreach (ComPortSettings cpsParam in cpsToScan)
      {
        ensureNeededComPortSettings(cpsParam);

        DeviceEE31 device = new DeviceEE31(this.RegisteredPort, busAddr, this.GetProtocolId(), productId, "", productVariationId);

        device.ComPortSettingsActive = this.CurrentComPortSettings;
        device.ComPortSettingsCustomer = this.CurrentComPortSettings;

        // revitalizeDevice sends the discovery packets that wake the device before the firmware
        // read that follows.
        this.revitalizeDevice(device);

        Thread.Sleep(50);
        bool success = false;
        for (int cnt = 3; (!success) && (cnt > 0); cnt--)
        {
          try
          {
            if (this.ReadFirmwareVersion(device))
              success = true;
          }
          catch (System.IO.IOException)
          {
            // An IOException ends the whole query with null, so no further settings entries are
            // tried. Other exceptions are logged and retried.
            return null;
          }
          catch (Exception ex)
          {
            if (this.DiagnosticOutputsLevel > 0)
            {
              this.DiagnosticMsg("queryDevice", "ReadFirmwareVersion Exception: " + ex.Message);
            }
          }
        }
        if (success)
        {
          success = false;
          string serialNumber = null;
          for (int cnt = 3; (!success) && (cnt > 0); cnt--)
          {
            try
            {
              serialNumber = this.ReadSerialNumber(device, this.IdentifyUsingFactorySerialNumber);
              // An empty serial is accepted only on the last attempt. Example: empty at cnt 3 and
              // at cnt 2 retries, and empty at cnt 1 is kept, so the device may end up with an
              // empty serial.
              if ((cnt <= 1) || !String.IsNullOrEmpty(serialNumber))
                success = true;
            }
            catch (System.IO.IOException)
            {
              return null;
            }
            catch (Exception ex)
            {
              if (this.DiagnosticOutputsLevel > 0)
              {
                this.DiagnosticMsg("queryDevice", "ReadSerialNumber Exception: " + ex.Message);
              }
            }
          }
          // Reached only when all three reads threw. The method then returns null instead of
          // moving to the next settings entry.
          if (!success)
          {
            device.SerialNumber = "";
            return null;
          }
          device.SerialNumber = serialNumber;

          try
          {
            // A failure to read the customer comm parameters is logged but does not drop the
            // device.
            this.ReadCustomerCommParameters(device);
          }
          catch (Exception ex)
          {
            if (this.DiagnosticOutputsLevel > 0)
            {
              this.DiagnosticMsg("queryDevice", "ReadCustomerCommParameters Exception: " + ex.Message);
            }
          }

          return device;
        }
      }

      return null;
    }

    /// <summary>
    /// Sends two discovery packets to the device's bus address at timeouts of 100 and then 50 ms
    /// with no auto retries, ignoring replies and errors, then restores the timeouts. It returns
    /// true whether or not the device answered.
    /// </summary>
    protected override bool revitalizeDevice(Device device)
    {
      //Device closed its comport corresponding to transition into SetBusAddressing- /
      //SetToNoBusAddress mode (either by a PC command or power off/on).
      //In order to access DIAS-device this method opens RegisteredPort using
      //device's ComPortSettingsPrimary.

      //Send "goto active mode" bits. Device in bus conf mode is woken up immediately.
      //
      IList<EE31CmdResponseData> fwVersionList = null;

      uint cmdTimeoutMSec = this.CmdTimeoutMSec;
      uint cmdTimeoutAutoRetries = this.CmdTimeoutAutoRetries;

      this.CmdTimeoutMSec = 100;
      this.CmdTimeoutAutoRetries = 0;

      try
      {
        Thread.Sleep(50);
        this.SendTransmitterDiscoveryPacket(device.BusAddr, 0, this.SwitchToProtocol, out fwVersionList);
      }
      catch {  }

      this.CmdTimeoutMSec = 50;
      try
      {
        this.SendTransmitterDiscoveryPacket(device.BusAddr, 0, this.SwitchToProtocol, out fwVersionList);
      }
      catch { }

      this.CmdTimeoutMSec = cmdTimeoutMSec;
      this.CmdTimeoutAutoRetries = cmdTimeoutAutoRetries;

      base.BuildNewDiscoveryId(1);

      return true;
    }

    /// <summary>
    /// Throws CommProtExceptionDeviceDead when the serial read fails, or when a non-empty stored
    /// serial now reads as empty. It throws CommProtExceptionDeviceReplaced when the serials
    /// differ. Devices that are not DeviceEE31 are not checked.
    /// </summary>
    protected override void verifyDeviceAliveAndSameId(Device device)
    {
      DeviceEE31 deviceEE31 = device as DeviceEE31;
      if (deviceEE31 == null)
        return;

      string serialNumberOld = deviceEE31.SerialNumber;
      string serialNumberNew = null;
      try
      {
        serialNumberNew = this.ReadSerialNumber(deviceEE31, this.IdentifyUsingFactorySerialNumber);
      }
      catch
      {
        throw new CommProtExceptionDeviceDead(this, "exception.device.dead") { Device = deviceEE31 };
      }
      if (!string.IsNullOrEmpty(serialNumberOld) && string.IsNullOrEmpty(serialNumberNew))
      {
        throw new CommProtExceptionDeviceDead(this, "exception.device.dead") { Device = deviceEE31 };
      }
      // Two empty serials compare equal and pass. An empty stored serial followed by a non-empty
      // read counts as a replacement.
      if (!serialNumberOld.Equals(serialNumberNew))
      {
        throw new CommProtExceptionDeviceReplaced(this, "exception.device.replaced") { Device = deviceEE31, SerialBefore = serialNumberOld, SerialAfter = serialNumberNew };
      }
    }

    /// <summary>
    /// Leaves serial null for a device that is not DeviceEE31, after an IOException, or when all
    /// three reads threw. As in queryDevice, an empty value is accepted on the last attempt.
    /// </summary>
    protected override void getFactoryOrCustomerSerialNumber(Device device, bool fromFactory, out string serial)
    {
      serial = null;
      DeviceEE31 deviceEE31 = device as DeviceEE31;
      if (deviceEE31 == null)
        return;

      bool success = false;
      string serial2 = null;
      for (int cnt = 3; (!success) && (cnt > 0); cnt--)
      {
        try
        {
          serial2 = this.ReadSerialNumber(deviceEE31, fromFactory);
          if ((cnt <= 1) || !String.IsNullOrEmpty(serial2))
            success = true;
        }
        catch (System.IO.IOException)
        {
          return;
        }
        catch (Exception ex)
        {
          if (this.DiagnosticOutputsLevel > 0)
          {
            this.DiagnosticMsg("getFactoryOrCustomerSerialNumber", "ReadSerialNumber Exception: " + ex.Message);
          }
        }
      }
      if (!success)
        return;

      serial = serial2;
    }

    /// <summary>
    /// Writes the serial as bytes from StringHelper.StringToByteArray with up to three attempts. An
    /// IOException is rethrown at once, other exceptions are retried, and devices that are not
    /// DeviceEE31 are skipped silently.
    /// </summary>
    protected override void setFactoryOrCustomerSerialNumber(Device device, bool fromFactory, string serial)
    {
      DeviceEE31 deviceEE31 = device as DeviceEE31;
      if (deviceEE31 == null)
        return;

      bool success = false;
      for (int cnt = 3; (!success) && (cnt > 0); cnt--)
      {
        try
        {
          this.WriteSerialNumber(deviceEE31, fromFactory, StringHelper.StringToByteArray(serial));
          success = true;
        }
        catch (System.IO.IOException)
        {
          throw;
        }
        catch (Exception ex)
        {
          if (this.DiagnosticOutputsLevel > 0)
          {
            this.DiagnosticMsg("setFactoryOrCustomerSerialNumber", "WriteSerialNumber Exception: " + ex.Message);
          }
          // the last try's failure goes to the caller
          if (cnt == 1)
            throw;
        }
      }
    }
    #endregion

    #region Private methods
    /// <summary>
    /// Turns one discovery reply into a device, or returns null. A reply whose tagged block passes
    /// the length, marker and CRC checks and carries 174 is handled as another product: the method
    /// only sets a mandatory firmware need or throws, then returns null. Otherwise the serial taken
    /// from the reply names the device. When SwitchToProtocol is 177, the method reads firmware
    /// version, serial and comm parameters, with OnIdentifyDevice checkpoints 1 to 5 that can
    /// cancel identification by returning false.
    /// </summary>
    private DeviceEE31 IdentifyDevice(string port, EE31CmdResponseData responseData, IList<Device> devicesFound, out FirmwareUpdateProcessInfo fwNeeded)
    {
      fwNeeded = null;
      if ((responseData == null) || (responseData.Response == null) || (responseData.FoundFrame == null))
        return null;
      byte nativeProtocol = 0;

      byte[] response = responseData.Response;
      byte[] FirmwareVersionAllowedPattern =
        new byte[2] { 0x00, 222 };
      // Only the first match of the two-byte pattern is used as index i for the fixed offsets
      // below.
      List<int> indexOfFirmwareTag = response.IndexOfSequence(FirmwareVersionAllowedPattern, 0);

      if (indexOfFirmwareTag.Count > 0)
      { //Firmware tag found
        int i = indexOfFirmwareTag[0];
        // The layout is taken relative to i: native protocol at i+4, type at i+5, protocol type at
        // i+6 and a little-endian CRC at i+7 and i+8. The length test requires the CRC to be the
        // last two bytes. Example: with i=3 the reply must be exactly 12 bytes long.
        int protocolTypeIndex = i + 6;
        int crcIndex = protocolTypeIndex + 1;
        int responseLength = response.Count();
        if (responseLength == crcIndex + 2)
        { //CRC16 test
          // The CRC is computed over the found frame without its last three bytes and compared
          // with the CRC stored in the reply.
          UInt16 crcCalc = CalcCRC16.GetCRC16(responseData.FoundFrame, responseData.FoundFrame.Count() - 3);
          UInt16 crcResponse = ByteConverter.ToUInt16(responseData.Response, crcIndex, bigEndian: false);
          if ((237 == responseData.Response[protocolTypeIndex]) &&
            (crcResponse == crcCalc))
          { //Known EE31 device codes and crc matches
            nativeProtocol = responseData.Response[protocolTypeIndex - 2];
            byte eeType = responseData.Response[protocolTypeIndex - 1];
            if ((174 == nativeProtocol) ||
              (174 == eeType))
            { //EE18-device (or other EE-product) responded.
              if (35 == responseData.Response[0])
              {
                //Read type descriptor out of firmware version response
                int eeTypeStart = i;
                string eeTypeString = null;
                // The match position selects the encoding of the type. At 3, bytes 1 and 2 are a
                // little-endian number, so 0x34 then 0x12 gives 4660. At 5, bytes 1 to 4 are text
                // read as hex after a "0x" prefix.
                if (3 == eeTypeStart)
                {
                  UInt16 eeTypeUInt16 = ByteConverter.ToUInt16(responseData.Response,
                    1, bigEndian: false);
                  eeTypeString = eeTypeUInt16.ToString();
                }
                if (5 == eeTypeStart)
                {
                  string eeTypeHexString = "0x" + StringHelper.ExtractStringContent(responseData.Response, 1, 4);
                  eeTypeString =
                    UInt16Converter.Parse(eeTypeHexString).ToString();
                }

                if (eeTypeString != null)
                {
                  OnRequestOnlineFirmwareFilesCheck(eeTypeString, null, 0);
                  IList<FirmwareUpdateDefinition> suitableFirmwares =
                    FirmwareUpdateDefinition.GetSuitableFirmwareUpdateDefinitions(eeTypeString, this.AvailableFirmwares);
                  if (suitableFirmwares.Count != 0)
                  {
                    ComPortSettingsWithPort cp = new ComPortSettingsWithPort(port, this.CurrentComPortSettings);
                    fwNeeded = new FirmwareUpdateProcessInfo();
                    fwNeeded.ComPortSettingsWithPort = cp;
                    fwNeeded.HWCode = eeTypeString;
                    fwNeeded.IsUpdateMandatory = true;
                    fwNeeded.SuitableFirmwares = suitableFirmwares;
                    fwNeeded.Device = null;
                    fwNeeded.MultipleDevicesFound = false;
                  }
                  else
                  {
                    // Having no firmware for this type ends identification with an exception
                    // instead of returning null.
                    throw new CommProtException(this, "exception.device.firmware.needed.unavailable", new object[] { eeTypeString });
                  }
                }
              }
              return null;
            } //EE18-device (or other EE-product) responded.
          } //Known EE31 device codes and crc matches
        } //CRC16 test
      }//Firmware tag found

      // Add Serialnumber to EE31
      string serialNumber = string.Empty;

      // A 5-byte reply starting with 4 has its first byte dropped. Any other reply is used whole
      // as the serial string.
      if (5 == responseData.Response.Length && 4 == responseData.Response[0])
      {
        serialNumber = StringHelper.ExtractStringContent(responseData.Response, 1, responseData.Response.Length - 1);
      }
      else
      {
        serialNumber = StringHelper.ExtractStringContent(responseData.Response);
      }
      string productVariationId = string.Empty;
      DeviceEE31 devEE31 = new DeviceEE31(port, responseData.RxBusAddr, this.GetProtocolId(), serialNumber, "", productVariationId);
      devEE31.ComPortSettingsActive = this.CurrentComPortSettings;
      devEE31.ComPortSettingsCustomer = this.CurrentComPortSettings;
      devEE31.DiasNativeProtocol = nativeProtocol;

      // With any other protocol value the device is returned with only the data taken from the
      // reply, and none of the checkpoints run.
      if (177 != this.SwitchToProtocol)
        return devEE31;

      if (!this.OnIdentifyDevice(1, devEE31))
        return null;

      bool success = false;
      for (int cnt = 3; (!success) && (cnt > 0); cnt--)
      {
        try
        {
          // Same retry rule as queryDevice: an IOException gives up at once, and other exceptions
          // get up to three attempts.
          if (this.ReadFirmwareVersion(devEE31))
            success = true;
        }
        catch (System.IO.IOException)
        {
          return null;
        }
        catch (Exception ex)
        {
          if (this.DiagnosticOutputsLevel > 0)
          {
            this.DiagnosticMsg("IdentifyDevice", "ReadFirmwareVersion Exception: " + ex.Message);
          }
        }
      }
      if (!success)
        return null;

      if (!this.OnIdentifyDevice(2, devEE31))
        return null;

      success = false;
      string serialnumber = null;
      for (int cnt = 3; (!success) && (cnt > 0); cnt--)
      {
        try
        {
          // This read replaces the serial taken from the discovery reply.
          serialnumber = this.ReadSerialNumber(devEE31, this.IdentifyUsingFactorySerialNumber);
          if ((cnt <= 1) || !String.IsNullOrEmpty(serialnumber))
            success = true;
        }
        catch (System.IO.IOException)
        {
          return null;
        }
        catch (Exception ex)
        {
          if (this.DiagnosticOutputsLevel > 0)
          {
            this.DiagnosticMsg("IdentifyDevice", "ReadSerialNumber Exception: " + ex.Message);
          }
        }
      }
      if (!success)
      {
        devEE31.SerialNumber = "";
        return null;
      }
      devEE31.SerialNumber = serialnumber;

      if (devicesFound != null)
      {
        // A device with the same ProductId and SerialNumber as one already found is dropped as a
        // duplicate.
        if (devicesFound.FirstOrDefault(d => d.ProductId == devEE31.ProductId && d.SerialNumber == devEE31.SerialNumber) != null)
          return null;
      }

      if (!this.OnIdentifyDevice(3, devEE31))
        return null;

      if (!String.IsNullOrEmpty(devEE31.HWCode))
      {
        OnRequestOnlineFirmwareFilesCheck(devEE31.HWCode, devEE31.ProductId, devEE31.FirmwareVersionCoded);
        uint minFirmwareVersionCoded = 0;
        // Without OfferOnlyNewerFirmwareUpdates the minimum version is 0, so firmware of any
        // version for this HWCode is offered.
        if (this.OfferOnlyNewerFirmwareUpdates)
          minFirmwareVersionCoded = devEE31.FirmwareVersionCoded;
        IList<FirmwareUpdateDefinition> suitableFirmwares =
          FirmwareUpdateDefinition.GetSuitableFirmwareUpdateDefinitions(devEE31.HWCode, this.AvailableFirmwares, minFirmwareVersionCoded);
        if (suitableFirmwares.Count != 0)
          devEE31.FirmwareUpdatePossibleTo = suitableFirmwares;
      }

      if (!this.OnIdentifyDevice(4, devEE31))
        return null;

      try
      {
        this.ReadCustomerCommParameters(devEE31);
      }
      catch (Exception ex)
      {
        if (this.DiagnosticOutputsLevel > 0)
        {
          this.DiagnosticMsg("IdentifyDevice", "ReadCustomerCommParameters Exception: " + ex.Message);
        }
      }

      if (!this.OnIdentifyDevice(5, devEE31))
        return null;

      try
      {
        // The device is returned only if OnRequestAttachConfig completes. An exception there is
        // logged and gives null.
        this.OnRequestAttachConfig(devEE31);
        return devEE31;
      }
      catch (Exception ex)
      {
        if (this.DiagnosticOutputsLevel > 0)
        {
          this.DiagnosticMsg("IdentifyDevice", "OnRequestAttachConfig Exception: " + ex.Message);
        }
      }

      return null;
    }

    /// <summary>
    /// Sends command 0xF1 with a 1000 ms timeout and two auto retries, restoring the saved values
    /// in finally. It returns true only for an ACK; an exception is logged and reported as false,
    /// and response may still be null.
    /// </summary>
    private bool cmd0xF1(byte[] param, out byte[] response, int busAddr, byte[] rawDataToTx = null)
    {
      byte cmd = 0xF1;

      response = null;

      uint cmdTimeoutMSec = this.CmdTimeoutMSec;
      uint cmdTimeoutAutoRetries = this.CmdTimeoutAutoRetries;

      this.CmdTimeoutMSec = 1000;
      this.CmdTimeoutAutoRetries = 2;

      EE31Result result = EE31Result.Invalid;
      try
      {
        result = this.SendCmd(cmd, param, busAddr, out response, rawDataToTx);
      }
      catch (Exception ex)
      {
        if (this.DiagnosticOutputsLevel > 0)
        {
          this.DiagnosticMsg("cmd0xF1", "Exception: " + ex.Message);
        }
      }
      finally
      {
        this.CmdTimeoutMSec = cmdTimeoutMSec;
        this.CmdTimeoutAutoRetries = cmdTimeoutAutoRetries;
      }
      if (EE31Result.ACK != result)
        return false;

      return true;
    }
    #endregion
  }
}
