/*
 * Edits the slides of one slide show through the slide rules. New slides are built by the type
 * chosen in AddNewItem, whose options list every entry of the SlideShowSlideTypes factory, and are
 * placed under the process's pid at the end. The current object is cached in process state under
 * curObj; selecting or saving clears the cache so the next read comes from the base class.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.UI;

using Swaf;
using Articles;
using Swaf.BizRule;
using Swaf.BizObj;
using Swaf.Security;
using Swaf.Gui;
using Swaf.BGuid;
using SlideShow;

namespace SlideShow.Gui
{
	public class SlideShowSlidesEditorBizProc : BaseBusinessProcess
	{
		public SlideShowSlidesEditorBizProc(ActiveBizProc procState) : base(procState)
		{
			// Default type for new slides until addNewItem chooses another.
			m_newItemType = BizObjTypeName;
		}

		protected string m_newItemType;

		protected override void setupRuleNames()
		{
			m_getBizObjListRule = "getSlideShowSlides";
			m_updateBizObjRule = "updateSlideShowSlide";
			m_deleteBizObjRule = "deleteSlideShowSlide";
		}

		public override Privileges CurrentEditPrivilege
		{
			get
			{
				return this.CurrentPrincipal.getPrivilege("AppFunctions.ManageSlideShows");
			}
		}

		protected override string BizObjTypeName
		{
			get
			{
				return "SimpleImageSlideShowSlide";
			}
		}

		public override IBizObj createNewBizObj()
		{
			// The factory nickname in m_newItemType picks the slide type, which builds the empty
			// object that the lines below fill in.
			IBizObj newBizObj = ((ISlideShowSlideType)SlideFactory.createFromNickName(m_newItemType)).createBizObj();
			newBizObj.put("id", new Swaf.BGuid.Guid());
			newBizObj.put("parentId", m_procState["pid"]);
			newBizObj.put("treeName", "SlideShow");
			newBizObj.put("counts.author.id", this.CurrentUser["id"]);
			newBizObj.put("companyId", ActiveCompanyId);
			// Positions are one-based: with 4 slides, the new one gets pos 5.
			int nextPos = this.SourceBizObjs.numElements + 1;
			newBizObj.put("pos", nextPos);
			return newBizObj;
		}

		private IClassFactory SlideFactory { get { return this.App.factories["SlideShowSlideTypes"]; } }

		public void addNewItem( object itemType )
		{
			m_newItemType = (string) itemType;
			base.addNewBizObj();
		}

		protected List<IActionParameter> calcValidSlideTypes()
		{
			int count = SlideFactory.entries.Count;
			List<IActionParameter> ret = new List<IActionParameter>();
			foreach( DictionaryEntry entry in SlideFactory.entries )
			{
				ret.Add(new GenericActionParam(((DotNetClassInfo) entry.Value).DisplayName, entry.Key.ToString()));
			}

			return ret;
		}

		/// <summary>
		/// The key is read before the base call, then the cache and retrieved data are cleared and
		/// the same object is selected again, so it is reloaded.
		/// </summary>
		protected override void afterUpdateBizObj(IResults rc, IBizObj bizObj, bool refreshOnly, bool fullProcessing)
		{
			object keyValue = bizObj.KeyValue;
			base.afterUpdateBizObj (rc, bizObj, refreshOnly, fullProcessing);
			this.State.State["curObj"] = null;
			clearRetrievedData();
			base.selectBizObj(keyValue);
		}

		protected override void setupActions()
		{
			base.setupActions ();
			m_actions.addAction(new GenericAction("AddNewItem", false, false, this, new ActionParamTrigger(this.addNewItem), calcValidSlideTypes()));
		}

		/// <summary>
		/// AddNewItem is enabled exactly when the base AddBizObj action is.
		/// </summary>
		public override void updateActionState()
		{
			base.updateActionState ();
			(Actions["AddNewItem"] as GenericAction).Availability = (Actions["AddBizObj"] as GenericAction).Availability;
		}

		/// <summary>
		/// Reuses the cached object when one is present; otherwise it loads through the base class
		/// and caches the result.
		/// </summary>
		protected override void getCurrentBizObj()
		{
			IBizObj curObj = this.State.State["curObj"] as IBizObj;
			if( curObj == null )
			{
				base.getCurrentBizObj();
				this.State.State["curObj"] = m_currentBizObj;
			}
			else m_currentBizObj = curObj;
		}

		public override IBizObj selectBizObj(object keyValue, object source)
		{
			this.State.State["curObj"] = null;
			return base.selectBizObj (keyValue, source);
		}
	}
}
