/*
 * Factory entry point for business objects: builds sources, single objects and lists from a type
 * name and SourceType, and hands out definitions and iterators by name.
 */
using System.Collections;

namespace Swaf.BizObj
{
	public interface IBizObjManager
	{
		IBizObjSource createSource(SourceType type, string info);
		IBizObjSource createSource(SourceType type, string info, string extraInfo);
		IBizObj create(string type);

		IBizObjDefinition getDefinition(string type);
		IBizObjDefinition checkForDefinition(string type);

		IList Definitions 
		{
			get;
		}

		IBizObjList createList(string objectType);
		IBizObjList createList(SourceType srcType, string objectType);
		IBizObjList createList(SourceType srcType, string sourceInfo, string objectType, string listInfo);

		IBizObjIterator getIterator(string iteratorSetName);

	}
}
