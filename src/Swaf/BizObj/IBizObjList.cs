/*
 * A list of business objects that can be indexed by position and addressed by name, and that adds
 * its own object type, element count, cursors, keyed indexes and searches. It also gives its named
 * source and XML output, either from an options string or from the same flag set that
 * IBizObj.getXml takes.
 */
using System;
using System.Collections;
using System.Xml;
using Swaf.Container;

namespace Swaf.BizObj
{
    /// <summary>
    /// Defines a listing of IBizObj's.  Allows size inquiry and has an indexer.
    /// </summary>
    public interface IBizObjList : INameAddressSupport, ICloneable, IList
    {
        IBizObjDefinition objectType { get; }
        int numElements { get; }
        IBizObj this[int index] { get; set; }

        IBizObj insertNew();
        IBizObj insertNewMakeCopy(IBizObj obj);
        void removeAt(int index);
        IBizObjCursor createCursor();

        void refresh();
        /// <summary>
        /// Returns an IKeyedBizObjList built over the named field list, which supports Filter, Sort
        /// and key lookups.
        /// </summary>
        IKeyedBizObjList getIndex(string fieldList);
        void refreshIndexesFromBizObj(IBizObj insertedObj);
        IBizObj search(string keyFieldList, object key);
        /// <summary>
        /// The same as the two-argument search, with a findNearestMatch flag as its third argument.
        /// </summary>
        IBizObj search(string keyFieldList, object key, bool findNearestMatch);

        IBizObjSource Source { get; }

        string Name { get; set; }

        string Xml { get; }
        string getXml(string options);
        /// <summary>getXml(options), also written to the writer.</summary>
        string getXml(string options, System.IO.TextWriter writer);

        /// <summary>
        /// Takes the same flags as IBizObj.getXml, so a list and its objects can be written through
        /// the same XmlTextWriter.
        /// </summary>
        string getXml(string name, bool setOnly, bool dirtyOnly, bool newOnly, bool getBasic, bool getObjs, bool getILists, bool getSysVals, XmlTextWriter xmlOut);
        string getXml(string name, string decoInfo, bool setOnly, bool dirtyOnly, bool newOnly, bool getBasic, bool getObjs, bool getILists, bool getSysVals, XmlTextWriter xmlOut);
    }
}
