/*
 * Contract for fixing references against a type definition and appending errors to a buffer.
 */
using System.Text;

namespace Swaf.BizObj {

	internal interface IUnknownReference {
		void fixReferences( BizObjManager mgr, BizObjDefinition referencedType );
		void addError( StringBuilder buff );
	}
}
