/*
 * Builds the C# source of a data-reader formatter class by filling a code template (a CodeClass),
 * keyed on a business-object spec such as a type name followed by child specs. The public
 * constructor takes the regex match and the request XML, factory info and factory objects, then
 * hands off to setupClass. setupClass resolves the business-object definition, empties or fills
 * template blocks by list/single, merge mode, key shape and parent presence, and pulls custom code
 * from the request's FormatterInfo element. Each child spec is turned into a nested formatter
 * whose generated class text is embedded in this one, with the current definition as its parent.
 * The static spec pattern is set lazily by the public constructor and read by setupClass, so a
 * public construction must come first.
 */
using System;
using System.Data.OracleClient;
using System.Xml.Schema;
using System.Xml;
using System.Text.RegularExpressions;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.CodeGen;

namespace Swaf.DataAccess.AdoNet {
	/// <summary>
	/// Summary description for NewAdoNetBizObjFormatter.
	/// </summary>
	public class NewAdoNetBizObjFormatter : INewDataFormatter {




		/// <summary>
		/// Group 1 of the match becomes the bizObjType (only "bizobjlist" matters to setupClass)
		/// and group 2 becomes the spec parsed by s_bizObjSpecPattern.
		/// </summary>
		public NewAdoNetBizObjFormatter(Match mr, Object[] extraInfo) {

			// Unless extraInfo holds exactly these three types in this order, nothing is set up
			// and m_formatter stays null, so both properties would then throw.
			if ( extraInfo != null
					&& extraInfo.Length == 3
					&& extraInfo[0] is XmlElement
					&& extraInfo[1] is XmlCatalogContainerNode.NameInfo
					&& extraInfo[2] is AdoNetDataAccessFactory) {
				
				IApplication	app = Application.currentApp;

				XmlElement	req = (XmlElement) extraInfo[0];
				XmlCatalogContainerNode.NameInfo	knownInfo 
					= (XmlCatalogContainerNode.NameInfo) extraInfo[1];
				AdoNetDataAccessFactory	fact = (AdoNetDataAccessFactory) extraInfo[2];

				String	queryName = mr.Groups[1].Value;

				String	type = mr.Groups[2].Value;
				MergeOption	merge = MergeOption.none;
				String	mergeName = null;

				// Groups.Count comes from the pattern, not from what matched. An unmatched group 3
				// yields an empty string, which selects merge. Only a value starting with
				// "match", in any case, selects matchMerge.
				if (mr.Groups.Count >= 5) {
					merge = mr.Groups[3].Value.ToLower().StartsWith("match") ? MergeOption.matchMerge : MergeOption.merge;

					mergeName = mr.Groups[4].Value;
				}

				// Double-checked lazy set-up under a lock, so concurrent first constructions build
				// the shared static pattern only once; setupClass needs it already set.
				if (s_bizObjSpecPattern == null) {
					lock (GetType()) {
						if (s_bizObjSpecPattern == null)
							s_bizObjSpecPattern = app.resMgr.knownGoodPattern(@"{starts-with}{optional-ws}{optional ,}{optional-ws}({identifier}){optional-ws}{optional-balanced()}{optional-ws}");
					}
				}

				setupClass(queryName, merge, mergeName, type, null, null, req);

			}
		}

		/// <summary>
		/// Used for child specs; relies on s_bizObjSpecPattern having been set by an earlier public
		/// construction.
		/// </summary>
		protected NewAdoNetBizObjFormatter(string bizObjType, MergeOption merge, string mergeName
					, String bizObjSpec, IBizObjDefinition parent, String parentClassName, XmlElement req) { 
			setupClass(bizObjType, merge, mergeName, bizObjSpec, parent, parentClassName, req);
		}

		protected void setupClass(string bizObjType, MergeOption merge, string mergeName
				, String bizObjSpec, IBizObjDefinition parent, String parentClassName, XmlElement req) { 
			
			IApplication	app = Application.currentApp;

			// A spec that does not match leaves m_formatter unset, with no exception.
			Match	mr = s_bizObjSpecPattern.Match(bizObjSpec);
			if (mr.Success) {

				String	type = mr.Groups[1].Value;
				String	children = mr.Groups[2].Value;

				// Case-insensitive compare; for child formatters bizObjType is "", so the list
				// flag then comes only from the parent's field type.
				bool	isList
					= ( string.Compare(bizObjType, "bizobjlist", true) == 0);

				IBizObjDefinition	bizDef = null;
				XmlNode	formatterVar;

				// With a parent, the spec names a field of the parent. A Method field is retried
				// without one trailing digit, so "orders1" looks up "orders".
				if (parent != null) {
					IBizObjField	field = parent.getField(type, true);

					if (field != null)
						if (field.BizType == BizFieldType.BizObjList) {
							bizDef = ((IBizObjList) field.SampleValue).objectType;
							isList = true;

						} else if (field.BizType == BizFieldType.BizObj) {
							bizDef = ((IBizObj) field.SampleValue).type;
							isList = false;

						} else if (field.BizType == BizFieldType.Method) {

							// might be named {name}1
							mr = s_MethodNameMatch.Match(type);
							if (mr.Success) {
								field = parent.getField(mr.Groups[1].Value, true);
								if (field != null) {
									if (field.BizType == BizFieldType.BizObjList) {
										bizDef = ((IBizObjList) field.SampleValue).objectType;
										isList = true;

									} else if (field.BizType == BizFieldType.BizObj) {
										bizDef = ((IBizObj) field.SampleValue).type;
										isList = false;

									}
								}
							}
						}
				} else
					bizDef = app.bizObjMgr.getDefinition(type);

				// Thrown both for an unknown top-level type and for a child field that is not a
				// business object or list.
				if (bizDef == null)
					throw new BadBizObjTypeException(type);

				// From here, setting GeneratedContents to "" empties a template block, while
				// setFormatedContents fills it with the given values.
				m_formatter = new CodeClass(@"Swaf.DataAccess.CodeTemplates.BizObjFormatterTemplate");
				m_formatter.CodeBlocks["Using"].GeneratedContents = "";

				m_formatter.CodeBlocks["$ClassName"].GeneratedContents
					= type + "Formatter";
				
				m_formatter.CodeBlocks["UpperName"].setFormatedContents(
					new Object[] { type.ToUpper() } );

				m_formatter.CodeBlocks["BizObjTypeName"].setFormatedContents(
					new Object[] { bizDef.Name } );

				m_formatter.CodeBlocks["ReaderColNames"].GeneratedContents = "";

				m_formatter.CodeBlocks["RequiresParentName"].GeneratedContents = ( (parent != null) ? "true" : "false" );

				// s_findCodeXPath with "vars" and a type of "Order" selects
				// FormatterInfo/code[@for='vars' and @on='Order'].
				formatterVar = req.SelectSingleNode(
					String.Format(s_findCodeXPath, "vars", type));

				m_formatter.CodeBlocks["CustomDek"].GeneratedContents
					= (formatterVar == null) ? "" : formatterVar.InnerText;

				formatterVar = req.SelectSingleNode(
					String.Format(s_findCodeXPath, "postEach", type));

				if (formatterVar == null)
					m_formatter.CodeBlocks["CustomBizObjProcessing"].GeneratedContents = "";
				else
					m_formatter.CodeBlocks["CustomBizObjProcessing"].CodeBlocks["Code"].GeneratedContents
						= formatterVar.InnerText;


				// Single-object formatters drop every list block and both list declarations; a
				// merge swaps formatBizObj for formatBizObjMerge, filled with mergeName.
				if (!isList) {

					m_formatter.CodeBlocks["formatBizObjList"].GeneratedContents = "";
					m_formatter.CodeBlocks["formatBizObjListMerge"].GeneratedContents = "";
					if (merge == MergeOption.none)
						m_formatter.CodeBlocks["formatBizObjMerge"].GeneratedContents = "";
					else {
						m_formatter.CodeBlocks["formatBizObjMerge"].setFormatedContents(
							new Object[] { mergeName } );
						m_formatter.CodeBlocks["formatBizObj"].GeneratedContents = "";
					}

					m_formatter.CodeBlocks["FormatReturnList"].GeneratedContents = "";
					m_formatter.CodeBlocks["getBizObjMerge"].GeneratedContents = "";
					m_formatter.CodeBlocks["getBizObjList"].GeneratedContents = "";
					m_formatter.CodeBlocks["getBizObjList2"].GeneratedContents = "";
				
					m_formatter.CodeBlocks["BizObjListDek"].GeneratedContents = "";
					m_formatter.CodeBlocks["MergeBizObjListDek"].GeneratedContents = "";
			
					if (parent == null)
						m_formatter.CodeBlocks["getBizObjObj"].GeneratedContents = "";
					else
						m_formatter.CodeBlocks["getBizObjObj"].CodeBlocks["HasParent"].setFormatedContents(
							new Object[] { type } );
				
					m_formatter.CodeBlocks["PreList"].GeneratedContents = "";
					m_formatter.CodeBlocks["PostList"].GeneratedContents = "";

				} else {
					// Only one of the two list declarations survives, chosen by merge mode.
					if (merge != MergeOption.none)
						m_formatter.CodeBlocks["BizObjListDek"].GeneratedContents = "";
					else
						m_formatter.CodeBlocks["MergeBizObjListDek"].GeneratedContents = "";

					m_formatter.CodeBlocks["formatBizObj"].GeneratedContents = "";
					m_formatter.CodeBlocks["formatBizObj2"].GeneratedContents = "";
					m_formatter.CodeBlocks["formatBizObjMerge"].GeneratedContents = "";

					// The list-creation block is kept only for a top-level, non-merging list; its
					// custom bizObjListType code, if present, replaces the default filled with the
					// type name.
					if ((parent == null) && (merge == MergeOption.none)) {

						formatterVar = req.SelectSingleNode(
							String.Format(s_findCodeXPath, "bizObjListType", type ) );

						if (formatterVar == null) {
							m_formatter.CodeBlocks["formatBizObjList"].CodeBlocks["CreateListTypeCustomCode"]
								.setFormatedContents(new Object[] { type } );

						} else
							m_formatter.CodeBlocks["formatBizObjList"].CodeBlocks["CreateListTypeCustomCode"]
								.GeneratedContents = formatterVar.InnerText;

					} else
						m_formatter.CodeBlocks["formatBizObjList"].GeneratedContents = "";

					m_formatter.CodeBlocks["FormatReturnObj"].GeneratedContents = "";
					m_formatter.CodeBlocks["getBizObjObj"].GeneratedContents = "";

					if (merge == MergeOption.none) {
						m_formatter.CodeBlocks["getBizObjMerge"].GeneratedContents = "";
						m_formatter.CodeBlocks["formatBizObjListMerge"].GeneratedContents = "";

						// Only child lists fill setupList, with the field name.
						if (parent == null)
							m_formatter.CodeBlocks["getBizObjList"].CodeBlocks["setupList"].GeneratedContents = "";
						else
							m_formatter.CodeBlocks["getBizObjList"].CodeBlocks["setupList"].setFormatedContents(
								new Object[] { type } );

					} else {
						m_formatter.CodeBlocks["formatBizObjListMerge"].setFormatedContents(
							new Object[] { mergeName } );
						
						m_formatter.CodeBlocks["getBizObjList"].GeneratedContents = "";

						// merge keeps getBizObjList2, matchMerge drops it.
						if (merge == MergeOption.matchMerge)
							m_formatter.CodeBlocks["getBizObjList2"].GeneratedContents = "";
					}
				}

				{
					// Child formatters prefix key names with their field name, so field "Order"
					// with key "Id" yields "ORDERID"; top-level ones use the key name alone.
					String	id = ((parent == null) ? "" : type );

					// One key fills SingleFieldKey; otherwise each key name, uppercased and
					// prefixed, is added to MultiFieldKey in key order.
					if (bizDef.KeyFields.Count == 1) {
						id += ((IBizObjField) bizDef.KeyFields[0]).Name;

						m_formatter.CodeBlocks["SingleFieldKey"].setFormatedContents(
							new Object[] { id.ToUpper() } );

						m_formatter.CodeBlocks["MultiFieldKeyPre"].GeneratedContents = "";
						m_formatter.CodeBlocks["MultiFieldKey"].GeneratedContents = "";
						m_formatter.CodeBlocks["MultiFieldKeyPost"].GeneratedContents = "";

					} else {
						id = id.ToUpper();

						m_formatter.CodeBlocks["SingleFieldKey"].GeneratedContents = "";
						m_formatter.CodeBlocks["MultiFieldKey"].setFormatedContents(
							new Object[] { id + ((IBizObjField) bizDef.KeyFields[0]).Name.ToUpper() } );

						for (int  kf = 1; kf < bizDef.KeyFields.Count; kf++) {
							m_formatter.CodeBlocks["MultiFieldKey"].appendFormatedContents(
								new Object[] { id + ((IBizObjField) bizDef.KeyFields[kf]).Name.ToUpper() } );
						}
					}
				}

				// Precedence for how rows get their type: a FormatterInfo attribute named type +
				// "TypeField" first, then custom bizObjType code, then the fixed definition name.
				formatterVar = req.SelectSingleNode(
					"FormatterInfo/@" + type +"TypeField");
				if (formatterVar == null) {
					formatterVar = req.SelectSingleNode(
						String.Format(s_findCodeXPath, "bizObjType", type ) );
					
					if (formatterVar == null) {
						m_formatter.CodeBlocks["CreateHomoType"].setFormatedContents(
							new Object[] { bizDef.Name } );

						m_formatter.CodeBlocks["CreateTypeFromField"].GeneratedContents = "";
					} else {
						m_formatter.CodeBlocks["CreateHomoType"].GeneratedContents = "";
						m_formatter.CodeBlocks["CreateTypeFromField"].GeneratedContents = "";
						m_formatter.CodeBlocks["CreateTypeCustomCode"].GeneratedContents 
							= formatterVar.InnerText;
					}
				} else {
					m_formatter.CodeBlocks["CreateHomoType"].GeneratedContents = "";
					m_formatter.CodeBlocks["CreateTypeFromField"].setFormatedContents(
						new Object[] { formatterVar.InnerText } );

				}

				// Child formatters get the parent's generated class name in both parent blocks.
				if (parent == null) {
					m_formatter.CodeBlocks["ParentNode"].GeneratedContents = "";
					m_formatter.CodeBlocks["ConstructorParam"].GeneratedContents = "";
					m_formatter.CodeBlocks["SetupParam"].GeneratedContents = "";
				} else {
					m_formatter.CodeBlocks["ParentNode"].CodeBlocks
						["Type"].GeneratedContents = parentClassName;

					m_formatter.CodeBlocks["ConstructorParam"].CodeBlocks
						["Type"].GeneratedContents = parentClassName;
				}

				// Tracks whether any child was added, so the first child sets the blocks and later
				// ones append.
				bool	created = false;
				while (children != null && children.Length > 0) {
					mr = app.resMgr.matches(s_bizObjSpecPattern, children);
					if (mr != null && mr.Success) {
						// Each child gets no merge, this definition as parent and this class name,
						// and builds its whole subtree while being constructed.
						NewAdoNetBizObjFormatter	frmtr
							= new NewAdoNetBizObjFormatter("", MergeOption.none, null,
							((mr.Groups[2].Value == null) ? mr.Groups[1].Value
							: mr.Groups[1].Value + "(" + mr.Groups[2].Value + ")"), 
							bizDef, m_formatter.CodeBlocks["$ClassName"].GeneratedContents, req
							);
						string name = mr.Groups[1].Value;

						if (! created) {
							m_formatter.CodeBlocks["AddChildNode"].setFormatedContents(
								new Object[] { name, name + "Formatter(this)" } );

							m_formatter.CodeBlocks["ChildNodeInfoTypes"].setFormatedContents(
								new Object[] { frmtr.FormatterClassCode } );

						} else {
							m_formatter.CodeBlocks["AddChildNode"].appendFormatedContents(
								new Object[] { name, name + "Formatter(this)" } );

							m_formatter.CodeBlocks["ChildNodeInfoTypes"].appendFormatedContents(
								new Object[] { frmtr.FormatterClassCode } );
						}
						created = true;

						// Drops the text just matched; the loop ends when the string is used up or
						// a match fails.
						children = children.Substring(mr.Length);
					}
					else
						break;
				}

				// Without children both child blocks are emptied.
				if (! created) {
					m_formatter.CodeBlocks["AddChildNode"].GeneratedContents = "";
					m_formatter.CodeBlocks["ChildNodeInfoTypes"].GeneratedContents = "";
				}

			}
		}

		// *** Properties

		public String FormatterClassCode {
			// Regenerates the full class text on every read.
			get { return m_formatter.generateClassText(); }
		}

		public String FormatterClassName {
			get { return m_formatter.CodeBlocks["$ClassName"].GeneratedContents; }
		}

		// *** Members

		protected static String		s_findCodeXPath = "FormatterInfo/code[@for='{0}' and @on='{1}']";
		/// <summary>
		/// Shared by all instances; null until the first public construction.
		/// </summary>
		protected static Regex	s_bizObjSpecPattern = null;
		/// <summary>
		/// Matches a word ending in exactly one digit, capturing the part before it.
		/// </summary>
		protected static Regex	s_MethodNameMatch = new Regex(@"^(\w+)\d$");

		/// <summary>
		/// Template filled by setupClass; null if the constructor's checks or the spec match
		/// failed.
		/// </summary>
		protected CodeClass	m_formatter;

	}

}
