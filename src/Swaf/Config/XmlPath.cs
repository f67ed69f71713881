/*
 * Holds a public static array of four fixed name strings.
 */
namespace Swaf.Config
{
	public class XmlPath
	{
        public static string[] Paths = { "AppFeatures", "CallarelFeatures", "SwafFeatures", "BaseApplication" };
	}
}
