/*
 * Declares a callback type that takes a string key and an object value.
 */
namespace Swaf.Container {
	public delegate void mapChanged(string key, object val);
}
