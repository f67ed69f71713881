/*
 * Lists the three call protocols that can be chosen: HttpGet, HttpPost and HttpSoap.
 */
using Swaf.BizObj;
using Swaf.Container;
using Swaf.External;
using System.ComponentModel.Design.Serialization;
using Swaf.CodeGen;
using Swaf.Validation;
using Swaf.BizRule;
using Swaf.DataAccess;
using Swaf.Storage;

namespace Swaf.Call {
	public enum ProtocolEnum{ HttpGet, HttpPost, HttpSoap }
}
