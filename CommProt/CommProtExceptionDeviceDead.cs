/*
 * Subclass that adds no data, so only its type sets it apart from the base exception.
 */
namespace CommProt
{
    public class CommProtExceptionDeviceDead : CommProtException
    {
        public CommProtExceptionDeviceDead(ACommProtBase commProt, string message)
            : base(commProt, message)
        {
        }
    }
}
