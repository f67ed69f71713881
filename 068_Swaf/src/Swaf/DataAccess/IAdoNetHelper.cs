/*
 * Contract through which each database supplies parameter handling to the ADO.NET layer. It covers
 * adding named, typed, sized and directional command parameters, reading their values back by
 * name, and deciding whether a parameter allows output mapping.
 */
using System.Diagnostics;
using System.Data;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using Swaf.CodeGen;
using Swaf.Validation;
using Swaf.External;
using Swaf.BizRule;
using Swaf.Storage;

using paramDir = System.Data.ParameterDirection;
using D = Swaf.Diagnostics.Debug;

namespace Swaf.DataAccess{
	// tell the adoNet implementation about how to create parameters for this DB..

	public interface IAdoNetHelper{
		void addCommandParam( IApplication app, IDbCommand cmd, string name, string type, int size, paramDir dir);
		/// <summary>
		/// Overload of the call above that also passes a value for the parameter.
		/// </summary>
		void addCommandParam( IApplication app, IDbCommand cmd, string name, string type, int size, paramDir dir, object val);
		object getParamValue(IDataParameterCollection parameters, string paramName);
		bool allowParamOutputMapping(IDataParameterCollection parameters, string paramName);
	}

}
