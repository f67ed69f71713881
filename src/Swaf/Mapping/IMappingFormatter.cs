/*
 * Turns a key object into its formatted object form.
 */
namespace Swaf.Mapping
{
	public interface IMappingFormatter
	{
		object format(object key);
	}
}
