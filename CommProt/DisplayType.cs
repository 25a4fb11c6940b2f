/*
 * Defines the two display layouts a value can choose: one line or two lines.
 */
namespace CommProt
{
    public enum DisplayType
    {
        oneline,
        twoline
    }
}
