/*
 * Generates the C# source of a formatter class that fills a business object or a business object
 * list from query results, for embedding into the generated data access class. The public
 * constructor receives a regex match on the formatter name and the factory's argument array. It
 * takes the closure kind, the spec and an optional merge mode from the match, makes sure the
 * shared spec pattern exists, and calls setupClass. setupClass resolves the bizobj definition and
 * fills the BizObjFormatterTemplate by emptying the blocks that do not apply. It then builds one
 * nested formatter per child in the spec through the protected constructor and embeds each child's
 * class text. FormatterClassCode and FormatterClassName expose the result to the factory.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml;
using Swaf;
using Swaf.CodeGen;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.DataAccess;
using Swaf.Resource;

namespace Swaf.DataAccess.AdoNet
{
	public class NewAdoNetBizObjFormatter: INewDataFormatter
	{
		// must provide a constructor that takes a Match and an Object[]
		protected CodeClass m_formatter;
		protected static string s_findCodeXPath = "FormatterInfo/code[@for='{0}' and @on='{1}']";
		
		/// <summary>
		/// Shared by all instances and set lazily by the public constructor. setupClass reads its
		/// group 1 as the type name and group 2 as the nested child spec. setupClass needs this
		/// field set, so the protected constructor depends on a public one having run first.
		/// </summary>
		static protected Regex s_bizObjSpecPattern = null;

		/// <summary>
		/// Matches word characters followed by one trailing digit. For example, "orders1" gives
		/// group 1 "orders".
		/// </summary>
		static protected Regex s_MethodNameMatch = new Regex("^(\\w+)\\d$");
		
		/// <summary>
		/// If the argument checks fail, nothing is set up and m_formatter stays null.
		/// </summary>
		public NewAdoNetBizObjFormatter(Match mr, Object[] extraInfo)
		{
			if (extraInfo != null && extraInfo.Length == 3 &&  extraInfo[0] is XmlElement && extraInfo[1] is XmlCatalogContainerNode.NameInfo && extraInfo[2] is AdoNetDataAccessFactory)
			{
				IApplication app = Application.currentApp;
				XmlElement req = extraInfo[0] as XmlElement;
				XmlCatalogContainerNode.NameInfo catalogName = extraInfo[1] as XmlCatalogContainerNode.NameInfo;
				AdoNetDataAccessFactory daCatInst = extraInfo[2] as AdoNetDataAccessFactory;

				// spec can be any bizobj type
				// <bizObjSpec> => 
				//     one of (BizObj or bizObjList)
				//    for each child in spec we create a new concrete version of this object with the children
				string closureOp = mr.Groups[1].Value;
				// Group 1 selects list or object at the top level, and group 2 is the full spec
				// passed to setupClass.
				String bizObjSpec = mr.Groups[2].Value;
				MergeOption mergeType = MergeOption.none;
				string mergeName = null;
				// Groups.Count reflects the regex's group count, not whether the merge groups
				// matched. Any value starting with "match" selects matchMerge and everything else
				// merge.
				if (mr.Groups.Count >= 5)
				{
					mergeType = (mr.Groups[3].Value.ToLower().StartsWith("match") ? MergeOption.matchMerge : MergeOption.merge);
					mergeName = mr.Groups[4].Value;
				}
				// Double-checked so that only the first construction builds the pattern under the
				// lock, and later ones skip the lock.
				if (s_bizObjSpecPattern == null)
				{
					lock (GetType())
					{
						if (s_bizObjSpecPattern == null)
						{
							s_bizObjSpecPattern = Application.currentApp.resMgr.knownGoodPattern("{starts-with}{optional-ws}{optional ,}{optional-ws}({identifier}){optional-ws}{optional-balanced()}{optional-ws}");
						}
					}
				}

				// A top-level formatter has no parent definition and no parent class name.
				setupClass(closureOp, mergeType, mergeName, bizObjSpec, null, null, req);
			}
		}

		/// <summary>
		/// Used only for child specs, with the parent's definition and generated class name.
		/// </summary>
		protected NewAdoNetBizObjFormatter(String bizObjType, MergeOption merge, String mergeName, String bizObjSpec, IBizObjDefinition parent, String parentClassName, XmlElement req)
		{
			setupClass(bizObjType, merge, mergeName, bizObjSpec, parent, parentClassName, req);
		}

		protected void setupClass(String bizObjType, MergeOption merge, String mergeName, String bizObjSpec, IBizObjDefinition parent, String parentClassName, XmlElement req)
		{			
			IApplication app = Application.currentApp;
			// When the spec does not match, the method does nothing and m_formatter stays null.
			Match match = s_bizObjSpecPattern.Match(bizObjSpec);
			
			if (match.Success)
			{
				// get the groups of interest
				String bizObjTypeName = match.Groups[1].Value;
				String restOfSpec = match.Groups[2].Value;

				// Compared case-insensitively. Children pass "" here, so for them only the
				// parent's field type at 486 to 513 can make a list.
				bool makeList = (String.Compare(bizObjType,"bizobjlist",true) == 0);
				//decide if list or object
				//link to biz object
				IBizObjDefinition bizObjDef = null;
				if (parent != null)
				{
					// we are being used to build a subtree					
					// use the subtree spec name to find the subObject in the parent biz def and then link to that via metadata
					IBizObjField result = parent.getField(bizObjTypeName, true);
					if (result != null)
					{
						if (result.BizType == BizFieldType.BizObjList)
						{
							bizObjDef = ((IBizObjList)result.SampleValue).objectType;
							makeList = true;
						}
						else if(result.BizType == BizFieldType.BizObj)
						{
							bizObjDef = ((IBizObj)result.SampleValue).type;
							makeList = false;
						}
						else if(result.BizType == BizFieldType.Method)
						{
							// handle methodName1 => methodName
							match = s_MethodNameMatch.Match(bizObjTypeName);
							if (match.Success)
							{
								result = parent.getField(match.Groups[1].Value, true);
								if (result != null)
								{
									if (result.BizType == BizFieldType.BizObjList)
									{
										bizObjDef = ((IBizObjList)result.SampleValue).objectType;
										makeList = true;
									}
									else if(result.BizType == BizFieldType.BizObj)
									{
										bizObjDef = ((IBizObj)result.SampleValue).type;
										makeList = false;
									}
								}
							}
						}
					}
				}
				else
				{
					// we are being used to build a top level bizobj or bizobjlist
					// there is no parent and we just are trying to set this 
					// we can use the name as the bizobj type
					bizObjDef = app.bizObjMgr.getDefinition(bizObjTypeName);
				}
				// if we didnt find any valid biz object at this point throw
				if (bizObjDef == null)
				{
					throw new BadBizObjTypeException(bizObjTypeName);
				}
				
				// build the code class around the template
				m_formatter = new CodeClass("Swaf.DataAccess.CodeTemplates.BizObjFormatterTemplate");
				// Assigning "" to a block removes it from the generated class, which is how every
				// unused branch below is dropped.
				m_formatter.CodeBlocks["Using"].GeneratedContents = "";
				m_formatter.CodeBlocks["$ClassName"].GeneratedContents = bizObjTypeName + "Formatter";
				m_formatter.CodeBlocks["UpperName"].setFormatedContents(bizObjTypeName.ToUpper());
				m_formatter.CodeBlocks["BizObjTypeName"].setFormatedContents(bizObjDef.Name);
				m_formatter.CodeBlocks["ReaderColNames"].GeneratedContents = "";
				// Emits "true" or "false" into the template.
				m_formatter.CodeBlocks["RequiresParentName"].GeneratedContents = (parent != null).ToString().ToLower();
				// special code in the data access call for var definitions
				XmlNode cust = req.SelectSingleNode(String.Format(s_findCodeXPath, "vars", bizObjTypeName));
				m_formatter.CodeBlocks["CustomDek"].GeneratedContents = (cust == null ? "" : cust.InnerText);
				XmlNode customPostEach = req.SelectSingleNode(String.Format(s_findCodeXPath, "postEach", bizObjTypeName));
				if (customPostEach == null)
				{
					m_formatter.CodeBlocks["CustomBizObjProcessing"].GeneratedContents = "";
				}
				else
				{
					m_formatter.CodeBlocks["CustomBizObjProcessing"].CodeBlocks["Code"].GeneratedContents = customPostEach.InnerText;				
				}
				if (!makeList)
				{
					// Single object: every list block is removed. The merge choice keeps
					// formatBizObjMerge or formatBizObj, never both.
					m_formatter.CodeBlocks["formatBizObjList"].GeneratedContents = "";
					m_formatter.CodeBlocks["formatBizObjListMerge"].GeneratedContents = "";
					if (merge == MergeOption.none)
					{
						m_formatter.CodeBlocks["formatBizObjMerge"].GeneratedContents = "";
					}
					else
					{
						m_formatter.CodeBlocks["formatBizObjMerge"].setFormatedContents(mergeName);
						m_formatter.CodeBlocks["formatBizObj"].GeneratedContents = "";
					}
					m_formatter.CodeBlocks["FormatReturnList"].GeneratedContents = "";
					m_formatter.CodeBlocks["getBizObjMerge"].GeneratedContents = "";
					m_formatter.CodeBlocks["getBizObjList"].GeneratedContents = "";
					m_formatter.CodeBlocks["getBizObjList2"].GeneratedContents = "";
					m_formatter.CodeBlocks["BizObjListDek"].GeneratedContents = "";
					m_formatter.CodeBlocks["MergeBizObjListDek"].GeneratedContents = "";
					if (parent == null)
					{
						m_formatter.CodeBlocks["getBizObjObj"].GeneratedContents = "";
					}
					else
					{
						m_formatter.CodeBlocks["getBizObjObj"].CodeBlocks["HasParent"].setFormatedContents(bizObjTypeName);
					}
					m_formatter.CodeBlocks["PreList"].GeneratedContents = "";
					m_formatter.CodeBlocks["PostList"].GeneratedContents = "";
				}
				else
				{
					// List: the merge choice keeps either MergeBizObjListDek or BizObjListDek, and
					// every single-object block is removed.
					if (merge != MergeOption.none)
					{
						m_formatter.CodeBlocks["BizObjListDek"].GeneratedContents = "";
					}
					else 
					{
						m_formatter.CodeBlocks["MergeBizObjListDek"].GeneratedContents = "";
					}
					m_formatter.CodeBlocks["formatBizObj"].GeneratedContents = "";
					m_formatter.CodeBlocks["formatBizObj2"].GeneratedContents = "";
					m_formatter.CodeBlocks["formatBizObjMerge"].GeneratedContents = "";
					// A plain list-creation body exists only for a top-level list without merge.
					// It uses the custom bizObjListType code if present, or else the default code
					// formatted with the type name.
					if (parent == null && merge == MergeOption.none)
					{
						XmlNode listCreate = req.SelectSingleNode(String.Format(s_findCodeXPath, "bizObjListType", bizObjTypeName));
						if (listCreate == null)
						{
							m_formatter.CodeBlocks["formatBizObjList"].CodeBlocks["CreateListTypeCustomCode"].setFormatedContents(bizObjTypeName);
						}
						else
						{
							m_formatter.CodeBlocks["formatBizObjList"].CodeBlocks["CreateListTypeCustomCode"].GeneratedContents = listCreate.InnerText;
						}
					}	
					else
					{
						m_formatter.CodeBlocks["formatBizObjList"].GeneratedContents = "";
					}
					m_formatter.CodeBlocks["FormatReturnObj"].GeneratedContents = "";
					m_formatter.CodeBlocks["getBizObjObj"].GeneratedContents = "";
					if (merge == MergeOption.none)
					{
						m_formatter.CodeBlocks["getBizObjMerge"].GeneratedContents = "";
						m_formatter.CodeBlocks["formatBizObjListMerge"].GeneratedContents = "";
						if (parent == null)
						{
							m_formatter.CodeBlocks["getBizObjList"].CodeBlocks["setupList"].GeneratedContents = "";
						}
						else
						{
							m_formatter.CodeBlocks["getBizObjList"].CodeBlocks["setupList"].setFormatedContents(bizObjTypeName);
						}
					}
					else
					{
						m_formatter.CodeBlocks["formatBizObjListMerge"].setFormatedContents(mergeName);									
						m_formatter.CodeBlocks["getBizObjList"].GeneratedContents = "";
						// matchMerge also drops getBizObjList2, which plain merge keeps.
						if (merge == MergeOption.matchMerge)
						{
							m_formatter.CodeBlocks["getBizObjList2"].GeneratedContents = "";
						}
					}
				}	
	
				// the below calls fixup the bizobj 
				//Key Fields
				if (bizObjDef.KeyFields.Count == 1)
				{
					m_formatter.CodeBlocks["SingleFieldKey"].setFormatedContents(((IBizObjField)bizObjDef.KeyFields[0]).Name.ToUpper());
					m_formatter.CodeBlocks["MultiFieldKeyPre"].GeneratedContents = "";
					m_formatter.CodeBlocks["MultiFieldKey"].GeneratedContents = "";
					m_formatter.CodeBlocks["MultiFieldKeyPost"].GeneratedContents = "";
				}
				else
				{
					m_formatter.CodeBlocks["SingleFieldKey"].GeneratedContents = "";
					m_formatter.CodeBlocks["MultiFieldKey"].setFormatedContents(((IBizObjField)bizObjDef.KeyFields[0]).Name.ToUpper());
					for (int ix = 1; ix < bizObjDef.KeyFields.Count; ix++)
					{
						m_formatter.CodeBlocks["MultiFieldKey"].appendFormatedContents(((IBizObjField)bizObjDef.KeyFields[ix]).Name.ToUpper());					
					}
				}
				
				// Concrete Type identifier
				XmlNode typesFromVarInfo =  req.SelectSingleNode("FormatterInfo/@" + bizObjTypeName + "TypeField");
				if (typesFromVarInfo == null)
				{
					XmlNode specType = req.SelectSingleNode(String.Format(s_findCodeXPath,"bizObjType",bizObjTypeName));
					if (specType == null)
					{
						m_formatter.CodeBlocks["CreateHomoType"].setFormatedContents(bizObjDef.Name);
						m_formatter.CodeBlocks["CreateTypeFromField"].GeneratedContents = "";
					}
					else
					{
						m_formatter.CodeBlocks["CreateHomoType"].GeneratedContents = "";
						m_formatter.CodeBlocks["CreateTypeFromField"].GeneratedContents = "";
						m_formatter.CodeBlocks["CreateTypeCustomCode"].GeneratedContents = specType.InnerText;
					}
				}
				else
				{
					m_formatter.CodeBlocks["CreateHomoType"].GeneratedContents = "";
					m_formatter.CodeBlocks["CreateTypeFromField"].setFormatedContents(typesFromVarInfo.InnerText);
				}
				
				// setup constructor
				if (parent == null)
				{
					m_formatter.CodeBlocks["ParentNode"].GeneratedContents = "";
					m_formatter.CodeBlocks["ConstructorParam"].GeneratedContents = "";
					m_formatter.CodeBlocks["SetupParam"].GeneratedContents = "";
				}
				else
				{
					// A child formatter takes its parent's generated class as a constructor
					// parameter and parent field, which matches the "Formatter(this)" call emitted
					// at 706.
					m_formatter.CodeBlocks["ParentNode"].CodeBlocks["Type"].GeneratedContents = parentClassName;
					m_formatter.CodeBlocks["ConstructorParam"].CodeBlocks["Type"].GeneratedContents = parentClassName;
				}

				bool gotChild = false;

				// loop through and setup as many children that are in the spec
				// as there are		
				while (restOfSpec != null && restOfSpec.Length > 0)
				{
					match = app.resMgr.matches(s_bizObjSpecPattern, restOfSpec);
					if (match != null && match.Success)
					{
						// Group.Value is never null, so the child spec is always rebuilt as
						// name(group 2). For example, a child "Orders" without nested children is
						// passed as "Orders()".
						NewAdoNetBizObjFormatter subSpec = new NewAdoNetBizObjFormatter("", MergeOption.none, null, (match.Groups[2].Value == null ? match.Groups[1].Value : match.Groups[1].Value + "(" + match.Groups[2].Value + ")"), bizObjDef, m_formatter.CodeBlocks["$ClassName"].GeneratedContents, req);
						String childBizObjName = match.Groups[1].Value;
						if (!gotChild)
						{
							// The first child sets these blocks, and later children append further
							// copies of them.
							m_formatter.CodeBlocks["AddChildNode"].setFormatedContents(childBizObjName, childBizObjName + "Formatter(this)");
							m_formatter.CodeBlocks["ChildNodeInfoTypes"].setFormatedContents(subSpec.FormatterClassCode);
						}
						else
						{
							m_formatter.CodeBlocks["AddChildNode"].appendFormatedContents(childBizObjName, childBizObjName + "Formatter(this)");
							m_formatter.CodeBlocks["ChildNodeInfoTypes"].appendFormatedContents(subSpec.FormatterClassCode);
						}
						gotChild = true;
						// match.Length covers everything the pattern consumed, including leading
						// separators and whitespace, so the next pass starts at the following
						// child.
						restOfSpec = restOfSpec.Substring(match.Length);	
					}
					else
					{
						break;
					}
				}
				
				// cleanup code 
				if (!gotChild)
				{
					m_formatter.CodeBlocks["AddChildNode"].GeneratedContents = "";
					m_formatter.CodeBlocks["ChildNodeInfoTypes"].GeneratedContents = "";
				}
			}			
		}

		public String FormatterClassCode
		{
			get
			{
				// Regenerates the class text on every read.
				return m_formatter.generateClassText();
			}
		}

		public string FormatterClassName
		{
			get
			{
				return m_formatter.CodeBlocks["$ClassName"].GeneratedContents;
			}
		}
		
	}
}
