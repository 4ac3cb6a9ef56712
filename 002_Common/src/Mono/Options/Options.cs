using System.Security.Permissions;

namespace Mono.Options {
	/// <summary>
	/// Callback receiving a parsed option's key and value.
	/// </summary>
	public delegate void OptionAction<TKey, TValue>(TKey key, TValue value);

	public enum OptionValueType {
		None,
		Optional,
		Required,
	}
}
