namespace CommProt
{
    /// <summary>
    /// A fixed pair of a minimum and a maximum value.
    /// </summary>
    public class MinMax<T>
    {
        #region public properties
        public T Min { get; private set; }
        public T Max { get; private set; }
        #endregion

        #region ctor(s)
        public MinMax(T min, T max)
        {
            Min = min;
            Max = max;
        }
        #endregion
    }
}
