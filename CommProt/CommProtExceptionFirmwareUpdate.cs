/*
 * Exception with a fixed message that carries the update info and copies its Device onto the base
 * exception, so fwInfo must not be null.
 */
namespace CommProt
{
    public class CommProtExceptionFirmwareUpdate : CommProtException
    {
        public FirmwareUpdateProcessInfo FirmwareUpdateInfo
        {
            get;
            internal set;
        }

        public CommProtExceptionFirmwareUpdate(ACommProtBase commProt, FirmwareUpdateProcessInfo fwInfo)
            : base(commProt, "Trigger firmware update")
        {
            this.FirmwareUpdateInfo = fwInfo;
            this.Device = fwInfo.Device;
        }
    }
}
