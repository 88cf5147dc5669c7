namespace Mono.Options
{
    /// <summary>
    /// Option callback taking a key and a value; the enum below marks whether an option's value is
    /// absent, optional or required.
    /// </summary>
    public delegate void OptionAction<TKey, TValue> (TKey key, TValue value);

    public enum OptionValueType {
        None,
        Optional,
        Required,
    }
}
