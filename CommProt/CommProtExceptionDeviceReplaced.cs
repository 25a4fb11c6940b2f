/*
 * Subclass carrying two serial strings that are set after construction, since the constructor
 * takes only the protocol object and message.
 */
namespace CommProt
{
    public class CommProtExceptionDeviceReplaced : CommProtException
    {
        public string SerialBefore
        {
            get;
            set;
        }

        public string SerialAfter
        {
            get;
            set;
        }

        public CommProtExceptionDeviceReplaced(ACommProtBase commProt, string message)
            : base(commProt, message)
        {
        }
    }
}
