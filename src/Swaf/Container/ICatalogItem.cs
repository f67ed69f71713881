/*
 * An entry with catalog name, key, expiration and search path strings, plus a read-only cacheable
 * flag.
 */
namespace Swaf.Container
{
    public interface ICatalogItem
    {
        string catalogName { get; set; }

        string key { get; set; }

        string expiration { get; set; }

        string searchPath { get; set; }

        bool isCacheable { get; }
    }
}
