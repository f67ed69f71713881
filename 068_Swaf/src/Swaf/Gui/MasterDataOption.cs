/*
 * Declares the master data options: unknown, none, listFromParentBizProc and listFromRule.
 */
using Swaf.BizObj;

namespace Swaf.Gui
{
	public enum MasterDataOption{unknown,none,listFromParentBizProc,listFromRule}
}
