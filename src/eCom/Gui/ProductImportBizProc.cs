/*
 * Drives a product import screen that also offers export. The in-progress import object is created
 * once and kept in process state. Saving runs the import rule with the chosen input file attached,
 * while the Export action saves first and then runs the export rule with the chosen output
 * directory.
 */
using System.Collections.Generic;
using Swaf;
using Swaf.Gui;
using Swaf.Xml;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.BizRule;
using Swaf.Security;

namespace eCom.Gui {
	public class ProductImportBizProc : BaseBusinessProcess {
		public ProductImportBizProc(ActiveBizProc activeBP) : base(activeBP) {
			// Created only when absent, so an object already held in process state is reused.
			if (State.InProgressAddBizObj == null)
				State.InProgressAddBizObj = createNewBizObj();
		}

		#region property accessors
		public override Privileges CurrentEditPrivilege { get { return Privileges.Add; } }
		protected override string BizObjTypeName { get { return "ProductImport"; } }
		#endregion

		#region public methods
		public void export() {
			// Saving first pushes current entries into the object and runs the import rule, before
			// CurrentBizObj is read for export.
			updateBizObj(true);
			IBizObj imp = CurrentBizObj;
			imp.put("dir", m_procState.get("dir") as IBizObj);			//set the output directory

			IResults rslts = App.ruleMgr.execute("startProductExport", imp);
		}
		#endregion

		protected override void setupRuleNames() {
			m_updateBizObjRule = "startProductImport";

		}

		protected override object[] getUpdateBizRuleParameters(IBizObj bizObj) {
			IBizObj inFile = m_procState.get("file") as IBizObj;
			// The file is attached to the object itself before the base builds the rule arguments
			// from it.
			bizObj.put("file", inFile);		//set the input file
			return base.getUpdateBizRuleParameters(bizObj);
		}

		protected override bool shouldUpdateBizObj(List<IBizObjDisplay> detailDisplays) {
			// The update runs every time, whatever the detail displays hold.
			return true;
		}

		protected override void setupActions() {
			base.setupActions();
			Actions.addAction(new GenericAction("Export", true, new ActionTrigger(export), this));
		}
	}
}
