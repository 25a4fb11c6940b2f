/*
 * Data about a pending firmware update: hardware code, mandatory flag, candidate firmwares, port
 * settings, the device and a flag for multiple devices found. The setters are internal, so only
 * this assembly fills it in. Both flags start false, and the other properties stay null until they
 * are set.
 */
using System.Collections.Generic;

namespace CommProt
{
    public class FirmwareUpdateProcessInfo
    {
        public string HWCode
        {
            get;
            internal set;
        }

        public bool IsUpdateMandatory
        {
            get;
            internal set;
        }

        public IList<FirmwareUpdateDefinition> SuitableFirmwares
        {
            get;
            internal set;
        }

        public ComPortSettingsWithPort ComPortSettingsWithPort
        {
            get;
            internal set;
        }

        public Device Device
        {
            get;
            internal set;
        }

        public bool MultipleDevicesFound
        {
            get;
            internal set;
        }

        public FirmwareUpdateProcessInfo()
        {
            this.IsUpdateMandatory = false;
            this.MultipleDevicesFound = false;
        }
    }
}
