namespace CommProt
{
    /// <summary>
    /// A setting value together with the source that set it.
    /// </summary>
    public class SettingWithSource<T>
    {
        #region public properties
        public T Value { get; set; }
        public SettingSource Source { get; set; }
        #endregion

        #region ctor(s)
        public SettingWithSource(T value, SettingSource source)
        {
            Value = value;
            Source = source;
        }
        #endregion
    }
}
