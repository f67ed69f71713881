/*
 * Declares three display choices for a list: mlOnly, blOnly and blended.
 */
using System.ComponentModel.Design.Serialization;
using Swaf.CodeGen;
using Swaf.External;
using Swaf.Validation;
using Swaf.BizRule;
using Swaf.Resx;

namespace Swaf.BizObj {
	public enum MasterBaseBizObjListDisplayOption { mlOnly, blOnly, blended }

}
