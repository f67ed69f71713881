/*
 * Declares an ordered collection of business objects of one definition that is also an IList, a
 * name-addressable container and cloneable. It adds typed indexing, creation of new members,
 * cursors, keyed indexes, searches by field list, and XML output with the same flag set as
 * IBizObj.
 */
using System;
using System.Xml;
using System.Collections;
using Swaf.Container;

namespace Swaf.BizObj
{
	public interface IBizObjList : INameAddressSupport, ICloneable, IList 
	{ 
		IBizObjDefinition objectType {get;}
		int numElements {get;}

		/// <summary>
		/// Hides the untyped IList indexer so callers get an IBizObj without a cast.
		/// </summary>
		new IBizObj this[int index]
		{
			get;
			set;
		}

		IBizObj insertNew();
		IBizObj insertNewMakeCopy(IBizObj obj);

		void removeAt(int index);

		IBizObjCursor createCursor();
		void refresh();

		IKeyedBizObjList getIndex(string fieldList);
		void refreshIndexesFromBizObj(IBizObj insertedObj);

		IBizObj search(string keyFieldList, object key);
		IBizObj search(string keyFieldList, object key, bool findNearestMatch);

		IBizObjSource Source { get; }
		string Name {get; set;}
		string Xml { get; }
		string getXml(string options);

		string getXml(string name, bool setOnly, bool dirtyOnly, bool newOnly, bool getBasic, bool getObjs, bool getILists, bool getSysVals, XmlTextWriter xmlOut);
		string getXml(string name, string decoInfo, bool setOnly, bool dirtyOnly, bool newOnly, bool getBasic, bool getObjs, bool getILists, bool getSysVals, XmlTextWriter xmlOut);
	}

	
}
