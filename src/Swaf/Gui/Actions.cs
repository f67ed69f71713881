using System.Collections.Generic;
using System.Web.UI;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.BGuid;
using Swaf.Security;

namespace Swaf.Gui {
/**
 * An action container, keyed by action id.
 */
public class Actions : Dictionary<string, IAction> {

	public void addAction(IAction action) {
		// Indexer assignment replaces any action already stored under the same id instead of
		// throwing.
		this[action.Id] = action;
	}
}
}
