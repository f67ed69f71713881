/*
 * Declares whether a rule extension is a Pre extension or a Post extension.
 */
using Swaf.CodeGen;
using Swaf.External;
using Swaf.Validation;
using Swaf.BizObj;
using Swaf.BizRule.ThreadedQueue;
using Swaf.Resx;
using Swaf.Gui;
using Swaf.Call;

namespace Swaf.BizRule {
	public enum RuleExtensionType{ Pre, Post };
}
