 
/*
 * Declares the three merge choices, none, merge and matchMerge, as a public enum in the ADO.NET
 * data-access namespace.
 */
using System.Data.SqlClient;

using Swaf.Container;
using Swaf.CodeGen;
using Swaf.Validation;
using Swaf.BizRule;
using Swaf.Call;
using Swaf.BizRule.ThreadedQueue;
using Swaf.DataAccess;
using Swaf.BizObj;
using Swaf.External;
using Swaf.RemoteAccess;
using Swaf.Gui;
using Swaf.Storage;
using Swaf.VSIP;
using Swaf.Resx;

namespace Swaf.DataAccess.AdoNet {
	public enum MergeOption{ none, merge, matchMerge }

}
