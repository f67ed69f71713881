/*
 * Declares the service that creates business objects, lists, sources and iterators by type name,
 * and that defines, removes and looks up type definitions. BizObjDefinition.getField uses
 * getDefinition to follow the type of a compound field address.
 */
using System.Collections;
using Swaf.Container;

namespace Swaf.BizObj
{
    public interface IBizObjManager
    {
        IBizObjSource createSource( SourceType type, string info );

        IBizObjSource createSource( SourceType type, string info, string extraInfo );

        IBizObj create( string type );

        IBizObjDefinition getDefinition(string type);
        IBizObjDefinition checkForDefinition(string type);

        IList Definitions { get ;}

        IBizObjList createList( string objectType );

        IBizObjList createList( SourceType srcType, string objectType );

        IBizObjList createList( SourceType srcType, string sourceInfo, string objectType, string listInfo );

        IBizObjIterator getIterator( string iteratorSetName );

        void defineBizObjType( IBizObj defInfo );

        void undefineBizObjType( string typeName );
    }
}
