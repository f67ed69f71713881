/*
 * Supplies Facebook like-option details using the parent, associated, categories and contentType
 * values from procState. LikeItContext lowercases contentType and defaults to article. Both the
 * details parameters and the edit privilege name are built from that context. The details rule
 * runs only when the active company has a non-empty settings.facebook.appId.
 */
using System;

using Swaf;
using Swaf.BizObj;
using Swaf.Gui;
using Swaf.Security;


namespace Facebook.Gui
	{
	public class FacebookLikeitBizProc : BaseBusinessProcess
		{
		public FacebookLikeitBizProc(ActiveBizProc procState) : base(procState) {}

		protected override void setupRuleNames()
			{
			m_getBizObjDetailsRule = "getFacebookLikeitOptions";
			m_updateBizObjRule = "updateBizObjFacebookLikeOption";
			}

		protected override object[] getDetailsBizRuleParameters(object keyValue)
			{
			IBizObj		associated = m_procState.get("associated") as IBizObj;
			IBizObjList	categories = m_procState.get("categories") as IBizObjList;
			return new object[]{m_procState.get("parent"), associated, categories, LikeItContext};
			}

		public override Privileges CurrentEditPrivilege
			{
			get
				{
				// For example, contentType "Blog" looks up the privilege
				// AppFunctions.blogLikeOption.
				string		editPriv = "AppFunctions." + LikeItContext + "LikeOption";
				return CurrentPrincipal.getPrivilege(editPriv);
				}
			}

		protected override bool shouldCallGetBizObjDetailsRule(object[] ruleParams)
			{
			return (!Cmn.IsEmpty(ActiveCompany.get("settings.facebook.appId")));
			}

		protected string LikeItContext
			{
			get
				{
				string		context = m_procState.get("contentType") as string;
				if (Cmn.IsEmpty(context))
					context = "article";
				return context.ToLower();
				}
			}
		}
	}
