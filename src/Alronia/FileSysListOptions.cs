namespace Alronia
{
	/// <summary>
	/// Options for listing the files of a file-system cache.
	/// </summary>
	public class FileSysListOptions : Articles.ArticleListOptions
	{
	}
}
