/*
 * Renders a list of business objects as a Pelvoto ajax client control tied to the first parent
 * process in its widget state, and carries client edits back to that process. processControl
 * suffixes each field control's ID with a type index and records whether any updatable field
 * exists, which OnPreRender publishes in a data-options JSON attribute. setState stores the BizObj
 * elements the client sent, and updateBizObjs shows the cursor and then lets processClientMods
 * apply those edits, selections and deselections. getState cuts this control's html out of the
 * page between its comment markers, splits off the script, and adds selection script for each
 * combo.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Security;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Pelvoto;

namespace Alronia.Gui.AspNet.Ajax
{
	[ParseChildren(false)]
	public class ComplexBizObjListDisplay : Swaf.Gui.AspNet2.ComplexBizObjListDisplay, IAjaxClientControl
	{
		public ComplexBizObjListDisplay() {}
		public ComplexBizObjListDisplay(ActiveWidget widget) : base(widget) {}

		/// <summary>
		/// BizObj elements from the last client state that had an event; processClientMods applies
		/// them and clears this field.
		/// </summary>
		protected XmlNodeList m_clientBizObjMods = null;
		protected bool m_hasUpdatableFieldControls = false;
		protected bool m_mySelectEvent = false;
		protected StringBuilder m_extraCode = null;
		protected bool m_useBulkUpdate = false;
		protected bool m_isPartOfParentAjaxControl = false;

		/// <summary>
		/// Static field initializers run before this body whatever their textual position, so the
		/// dictionary already exists. Lower-case type names map to 0 through 9 in order, for
		/// example checkbox to 2.
		/// </summary>
		static ComplexBizObjListDisplay()
		{
			int i = 0;
			s_fieldTypeArrayIndex.Add("textbox", i++);
			s_fieldTypeArrayIndex.Add("hiddenfield", i++);
			s_fieldTypeArrayIndex.Add("checkbox", i++);
			s_fieldTypeArrayIndex.Add("dropdowncalendar", i++);
			s_fieldTypeArrayIndex.Add("nitobicomboboxbizobjlistdisplay", i++);
			s_fieldTypeArrayIndex.Add("combo", i++);
			s_fieldTypeArrayIndex.Add("radiobutton", i++);
			s_fieldTypeArrayIndex.Add("dropdownlist", i++);
			s_fieldTypeArrayIndex.Add("editableimage", i++);
			s_fieldTypeArrayIndex.Add("readonlytext", i++);
		}

		protected static Dictionary<string, int> s_fieldTypeArrayIndex = new Dictionary<string, int>();

		protected internal static string s_pelvotoComboSetupScriptx = "{0}var c = pelvoto.loadComponent('{1}_{2}_cm');var ds =c.GetList().GetXmlDataSource();if({3})c.GetList().GetPage(0, 0);setSelectedRowByKey(c,'{4}');";
		protected internal static string s_pelvotoComboSetupScript = "{0}var c = pelvoto.loadComponent('{1}');setComboSelectedRowByKey(c,'{2}');";

		protected override void AddParsedSubObject(object obj) 
		{
			base.AddParsedSubObject(obj);
		}

		public bool IsPartOfParentAjaxControl
		{
			get { return m_isPartOfParentAjaxControl; }
			set { m_isPartOfParentAjaxControl = value; }
		}

		public override void showBizObjs(IBusinessProcess bizproc,  Swaf.BizObj.IBizObjCursor cursor, bool inContextOfOwnSelect)
		{
			base.showBizObjs(bizproc, cursor, inContextOfOwnSelect);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			// Stored only when absent, so a value saved by an earlier request is kept.
			if(State.State.get("m_useBulkUpdate") == null)
				State.State.put("m_useBulkUpdate", m_useBulkUpdate);
		}

		public override void updateBizObjs(IBizObjCursor cur)
		{
			showBizObjs(null, cur, false);
			// processClientMods does nothing while m_bizObjCursor or the stored mods are null.
			processClientMods();
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);

			bool usingArtForm = Cmn.IsTrue(LocalMacros["usingArtForm"]);
			string parentId = null;
			ActiveBizProc parentBP = null;

			if(State.ParentBizProcIds != null && State.ParentBizProcIds.Count > 0)
				parentId = State.ParentBizProcIds[0];

			if(parentId != null)
				parentBP = BPC.getActiveBizProc(parentId);

			if(parentBP == null)
				throw new BaseException(string.Format("Cannot find parent bizproc for bizObjListDisplay {0} using parent id of {1}", WidgetId, parentId));

			// An ArtForm layout always counts as updatable. Doubled braces are literal, so for
			// example parent bp1, template list and 10 elements give {"parentBizProc": "bp1",
			// "template": "list", "maxElements": 10, ...}.
			bool updateable = m_hasUpdatableFieldControls;
			if(usingArtForm)
				updateable = true;

			Attributes.Add("data-options", string.Format("{{\"parentBizProc\": \"{0}\", \"template\": \"{1}\", \"maxElements\": {2}, \"hasArtForm\": {3}, \"isUpdateable\": {4}}}",
				parentBP.BizProc.Id, ContentName, realMaxElements(), usingArtForm.ToString().ToLower(), (updateable ? "true" : "false")));
		}

		/// <summary>
		/// Render this control to the output parameter specified.
		/// </summary>
		/// <param name="writer"> The HTML writer to write out to </param>
		protected override void Render(HtmlTextWriter writer)
		{
			CssClass +=" ksg-ui ksg-asp-articles";
			writer.Write("<!--{0}-->", ClientID);

			base.Render(writer);

			writer.Write("<!--{0}-->", ClientID);
		}

		public bool UseBulkUpdate
		{
			get {return (bool)getOffline("m_useBulkUpdate");}
			set {putOffline("m_useBulkUpdate", value);}
		}

		#region Client Control Implementation

		public bool NeedToGenerateHtmlWithServerControls
		{
			get {return true;}
		}

		#region SetState

		public virtual void setState(XmlElement clientState)
		{
			ActiveBizProc parentBP = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
			// The event name comes from the root of the client document, lower-cased. It marks
			// this control's own select only when the root bizProcId equals the parent id.
			string eventType = clientState.OwnerDocument.DocumentElement.GetAttribute("event").ToLower();
			if(clientState.OwnerDocument.DocumentElement.GetAttribute("bizProcId").CompareTo(parentBP.BizProc.Id) == 0)
			{
				if(eventType.CompareTo("bizobjselected") == 0)
					m_mySelectEvent = true;
			}

			// GetAttribute returns an empty string for a missing attribute, so without an event
			// name the template, the mods and maxElements keep their earlier values.
			if(eventType != null && eventType.Length > 0)
			{
				if(clientState.GetAttribute("template") != "")
					m_readOnlyTemplate = clientState.GetAttribute("template");

				m_clientBizObjMods = clientState.SelectNodes("BizObj");

				if(!Cmn.IsEmpty(clientState.GetAttribute("maxElements")))
					MaxElements = clientState.GetAttribute("maxElements");
			}
		}

		#endregion SetState

		#region GetState

		public virtual void getState(XmlElement clientState, string pageHtml)
		{
			clientState.SetAttribute("template", ContentName);
			clientState.SetAttribute("maxElements", MaxElements.ToString());

			if(pageHtml != null)
			{
				StringBuilder bodyScriptSb = new StringBuilder();
				// The ClientID markers written by Render bound this control's html, and "$" is
				// escaped because it is a regex anchor. Without a marker pair no html attribute is
				// set, but combos are still handled.
				Regex reg = new Regex(string.Format("<!--{0}-->(.*?)<!--{0}-->", ClientID.Replace("$", @"\$")), RegexOptions.IgnoreCase | RegexOptions.Singleline);
				Match m = reg.Match(pageHtml);
				if(m.Success)
				{
					StringBuilder htmlSb = new StringBuilder();
					string inner = m.Groups[1].Value;

					reg = new Regex(@"<script.*?>(.*?)</script>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
					MatchCollection matches = reg.Matches(inner);
					int curPos = 0;

					foreach(Match scriptMatch in matches)
					{
						htmlSb.Append(inner.Substring(curPos, scriptMatch.Index - curPos));
						bodyScriptSb.Append(scriptMatch.Groups[1].Value);

						curPos = scriptMatch.Index + scriptMatch.Length;
					}

					htmlSb.Append(inner.Substring(curPos));
					clientState.SetAttribute("html", htmlSb.ToString());
				}

				foreach(Control c in Controls)
				{
					Combo cmb = c as Combo;
					if(cmb != null)
					{
						// Format for combos is: <fieldName>_<index>_<indexType> ex: Title_4_0  (1st indexType is 0, 2nd is 1, etc.)
						reg = new Regex(@"(.*)_(\d+)_(\d+)$");
						m = reg.Match(c.ID);
						if(m.Success)
						{
							int index = int.Parse(m.Groups[2].Value);
							if(index >= 0 && index < m_bizObjCursor.Source.numElements)
							{
								IBizObj bizObj = m_bizObjCursor.Source[index];
								string fieldName = m.Groups[1].Value.Replace('_', '.');
								bodyScriptSb.AppendFormat(s_pelvotoComboSetupScript, clientState.GetAttribute("script"), cmb.ClientID, bizObj.get(fieldName));
							}
						}
					}
				}

				clientState.SetAttribute("script", bodyScriptSb.ToString());
			}
		}

		#endregion GetState

		#region Client Mods

		protected virtual void processClientMods()
		{
			// Both a cursor and stored mods are needed. The mods are cleared at the end, so each
			// set is applied once.
			if(m_bizObjCursor != null && m_clientBizObjMods != null)
			{
				ActiveBizProc parentBP = BPC.getActiveBizProc(this.State.ParentBizProcIds[0]);
				IBizObjList newList = m_bizObjCursor.Source;
				if(m_selectedBizObjs == null && newList is MasterBaseBizObjList)
					m_selectedBizObjs = ((MasterBaseBizObjList)newList).BaseList;
				
				IBizObjList updatedList =	App.bizObjMgr.createList(newList.objectType.Name);
				IBizObjList updatedSelectList = null;
				IBizObjList updatedUnselectList = null;

				string keyFieldName = newList.objectType.KeyFieldNames;
				IBizObj theObj = null;
				int count = 0;

				foreach(XmlElement el in m_clientBizObjMods)
				{
					// With no key field, elements match objects by position. Otherwise the element
					// needs the key attribute, and an unknown key gets a new object from the
					// parent process. An exception here leaves theObj null and the element is
					// skipped.
					if(keyFieldName.Length == 0 ||  el.HasAttribute(keyFieldName))
					{
						theObj = null;
						try
						{
							if(keyFieldName.Length == 0)
								theObj = newList[count++];
							else
							{
								object keyValue = updatedList.objectType.convertValueToKeyType(el.GetAttribute(keyFieldName));
								theObj = newList.search(keyFieldName, keyValue);
								if(theObj == null)
								{
									theObj = parentBP.BizProc.createNewBizObj();
									theObj.put(keyFieldName, keyValue);
								}
							}
						}
						catch(Exception)
						{
						}

						bool objChanged = false;

						if(theObj != null)
						{
							// Child elements, with names mapped through LocalMacros, are stored as
							// XmlElement values and always count as a change.
							foreach(XmlNode node in el.ChildNodes)
							{
								if(node is XmlElement)
								{
									XmlElement theNode = (XmlElement)node;
									string nodeName = theNode.Name;
									if(LocalMacros.Contains(nodeName))
										nodeName = LocalMacros[nodeName].ToString();

									objChanged = true;

									theObj.put(nodeName, theNode);
								}
							}

							foreach(XmlAttribute attr in el.Attributes)
							{
								try
								{
									// Underscores become dots, so Author_Name sets Author.Name,
									// and only a null or textually different value counts as a
									// change. Names starting with an underscore are acted on only
									// for _select.
									string attrName = attr.Name.Replace('_', '.');
									if(attr.Name[0] != '_')
									{
										object origVal = theObj.get(attrName);
										if(origVal == null || string.Compare(attr.Value, origVal.ToString()) != 0)
										{
											objChanged = true;
											theObj.put(attrName, attr.Value);
										}
									}
									else
									{
										if(attr.Name.CompareTo("_select") == 0)
										{
											bool select = false;
											// Unparsable text counts as false. An object joins the
											// select list only when it is not already selected,
											// and joins the unselect list only when it is
											// selected.
											bool.TryParse(attr.Value, out select);

											if(select)
											{
												if(m_selectedBizObjs == null ||
													 m_selectedBizObjs == null ||
													 m_selectedBizObjs.search(theObj.type.KeyFieldNames, theObj.KeyValue) == null)
												{
													if(updatedSelectList == null)
														updatedSelectList = App.bizObjMgr.createList(theObj.type.Name);
													updatedSelectList.Add(theObj);
												}
											}
											else
											{
												if(m_selectedBizObjs != null &&
													(m_selectedBizObjs != null &&
													m_selectedBizObjs.search(theObj.type.KeyFieldNames, theObj.KeyValue) != null))
												{
													if(updatedUnselectList == null)
														updatedUnselectList = App.bizObjMgr.createList(theObj.type.Name);
													updatedUnselectList.Add(theObj);
												}
											}
										}
									}
								}
								catch(Exception)
								{
								}
							}
						}


						if(objChanged)
						{
							updatedList.Add(theObj);

							// With bulk update the changed objects go to the parent in a single
							// updateBizObjs call after the loop instead.
							if(!UseBulkUpdate)
								parentBP.BizProc.updateBizObj(theObj);
						}
					}
				}

				if(UseBulkUpdate && updatedList.numElements > 0)
					parentBP.BizProc.updateBizObjs(updatedList);


				if(updatedUnselectList != null || updatedSelectList != null)
					parentBP.BizProc.bizObjCheckedChanged(updatedUnselectList, updatedSelectList);

				m_clientBizObjMods = null;
			}
		}

		#endregion Client Mods

		#region Ajax Event

		/// <summary>
		///  Process ajax event sent from client
		/// </summary>
		/// <param name="eventInfo"></param>
		public void processAjaxEvent(XmlElement eventInfo)
		{
			string eventName = eventInfo.GetAttribute("event");
			// Only this exact, case-sensitive name is handled; its value goes to selectBizObj with
			// this control as the source.
			if("bizObjSelected".CompareTo(eventName) == 0)
			{
				string value = eventInfo.GetAttribute("value");
				ActiveBizProc parentBP = BPC.getActiveBizProc(this.State.ParentBizProcIds[0]);
				parentBP.BizProc.selectBizObj(value, this);
			}
		}

		#endregion Ajax Event

		#endregion Client Control Implementation

		public bool CreateOnLoad
		{
			set {m_createActiveOnLoad = value;}
		}
		
		protected IApplication App
		{
			get {return Swaf.Application.currentApp;}
		}
		
		protected StringBuilder ExtraCode
		{
			get
			{
				if(m_extraCode == null)
					m_extraCode = new StringBuilder();
				return m_extraCode;
			}
		}

		protected override bool processControl(IBizObj obj, Control ctl, string fldName, ref string fldValue)
		{
			if(base.processControl(obj, ctl, fldName, ref fldValue))
			{
				// Read-only text set to never be editable is left alone.
				if(!(ctl is Swaf.Gui.AspNet2.ReadOnlyText && ((Swaf.Gui.AspNet2.ReadOnlyText)ctl).ContentEditable == Swaf.Gui.AspNet2.ReadOnlyText.EditOption.Never))
				{
					if(ctl is Label && ((Label)ctl).CssClass.Contains("ArtForm"))
					{
						string accnInfo = (string)LocalMacros[fldName.Replace('.', '_') + "In"];
						// The label ID is used before the type suffix is added, and the last
						// argument is the hidden-field index 1.
						ExtraCode.AppendFormat("var x = $ntb('{0}_{2}_{3}_{4}'); if(x != null)showArtFormData($ntb('{0}_{1}'), x.value);", 
							ClientID, ctl.ID, accnInfo, Index, s_fieldTypeArrayIndex["hiddenfield"]);
					}
				
					int ctlIndex = -1;
					string ctlType = ctl.GetType().Name.ToLower();;
					// A known type gets its index as suffix, so a TextBox "Title" becomes
					// "Title_0". Any mapped type except a hidden field marks the list updatable.
					if(s_fieldTypeArrayIndex.TryGetValue(ctlType, out ctlIndex))
					{
						ctl.ID = string.Concat(ctl.ID, "_", ctlIndex);
						if(ctlType.CompareTo("hiddenfield") != 0)
							m_hasUpdatableFieldControls = true;

						if(ctl is DropDownList)
							((ITextControl)ctl).Text = fldValue;
					}
				}

				return true;
			}

			return false;
		}
	}
}
