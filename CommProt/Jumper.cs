/*
 * Immutable record of a jumper: its id, whether it is set, and a timer value, all fixed by the
 * constructor.
 */
namespace CommProt {
    public class Jumper
    {
        #region public properties
        public int Id { get; private set; }
        public bool IsSet { get; private set; }
        public double Timer { get; private set; }
        #endregion

        #region ctor(s)
        public Jumper(int id, double timer, bool isSet)
        {
            Id = id;
            Timer = timer;
            IsSet = isSet;
        }
        #endregion
    }
}
