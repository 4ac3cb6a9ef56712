/*
 * Two-argument option callback, and whether an option's value is absent, optional or required.
 */
namespace Mono.Options
{
    public delegate void OptionAction<TKey, TValue>(TKey key, TValue value);

    public enum OptionValueType
    {
        None,
        Optional,
        Required
    }
}
