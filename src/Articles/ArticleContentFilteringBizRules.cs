/*
 * Enforces per-user-group HTML content filters on article text and provides data access for the
 * filter records. filterArticleContentUpdate finds the current user's group, loads that group's
 * filter for the article type, and passes each changed text field through filterContent.
 * filterContent walks every tag matched by s_htmlBlock, copies the text between tags, and decides
 * per tag whether to keep it, drop only the tag, or suppress everything up to its balanced closing
 * tag. The remaining public methods read, add, update or delete filter records through app.appData
 * keys.
 */
#region Using directives

using System;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Text.RegularExpressions;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Alronia;

#endregion

namespace Articles
{
	public class ArticleContentFilteringBizRules : BaseBizRules
	{
		/// <summary>
		/// Only fields that are dirty are filtered, so unchanged stored content is never rewritten.
		/// Nothing happens when the article is null, the user has no groups, or no filter exists
		/// for the group and type.
		/// </summary>
		public void filterArticleContentUpdate(IApplication app, IRuleContext context, IApplication app2, IRuleContext context2, IBizObj article)
		{
			if (article != null)
			{
				// Only the first returned group is used to choose the filter, even if the user
				// belongs to several.
				IBizObjList userUserGroup = context.RuleGroup.execute(context, "getUserUserGroups", CurrentUser["id"]).CallResults as IBizObjList;

				if (userUserGroup != null && userUserGroup.numElements > 0)
				{
					String articleType = "Article";

					// The type is "Forum" only when treeName equals "Forum" exactly; every other
					// tree, including a null one, maps to "Article".
					if ("Forum".CompareTo(article["treeName"]) == 0)
						articleType = "Forum";

					FlexiMap args = new FlexiMap();
					
					args.put("userGroupId", userUserGroup[0]["id"]);
					args.put("articleType", articleType);

					IBizObj filter = app.appData["DA.ArticleContentFiltering.GetArticleContentFilter", args] as IBizObj;

					if (filter != null)
					{
						if (article.isDirty("body"))
							article["body"] = filterContent(app, (string) article["body"], filter);

						if (article.isDirty("summary"))
							article["summary"] = filterContent(app, (string) article["summary"], filter);

						if (article.isDirty("title"))
							article["title"] = filterContent(app, (string) article["title"], filter);

						if (article.isDirty("baseCaption"))
							article["baseCaption"] = filterContent(app, (string) article["baseCaption"], filter);

						if (article.isDirty("bodyTranslation"))
							article["bodyTranslation"] = filterContent(app, (string) article["bodyTranslation"], filter);

						if (article.isDirty("summaryTranslation"))
							article["summaryTranslation"] = filterContent(app, (string) article["summaryTranslation"], filter);

						if (article.isDirty("titleTranslation"))
							article["titleTranslation"] = filterContent(app, (string) article["titleTranslation"], filter);

						if (article.isDirty("captionTranslation"))
							article["captionTranslation"] = filterContent(app, (string) article["captionTranslation"], filter);
					}
				}
			}
		}

		public string filterAllHtml(IApplication app, IRuleContext context, string content)
		{
			// Uses the filter stored under the fixed appData key, and returns the input unchanged
			// if that entry is missing or is not a business object.
			IBizObj filter = app.appData["StripAllHtmlFilter"] as IBizObj;

			if (filter != null)
				return filterContent(app, content, filter);
			else
				return content;
		}

		/// <summary>
		/// Returns content untouched when the filter is null or content is empty. In the tag pass,
		/// keep is false while a disallowed element's whole body is being suppressed, and keepTag
		/// is false when only the current tag is dropped but the text around it stays.
		/// </summary>
		public static string filterContent(IApplication app, string content, IBizObj filter)
		{
			if (filter != null && !Cmn.IsEmpty(content))
			{
				// The flag is the inverse of stripDisallowedAndSave. When that field is false, any
				// tag that turns keep off makes the method throw instead of quietly removing the
				// element.
				bool stripDisallowed = !((bool) filter["stripDisallowedAndSave"]);
				bool allowNoHtmlExceptSpecified = (bool) filter["allowNothingButSpecified"];
				bool textOnly = (bool) filter["textOnly"];
				StringBuilder sb = new StringBuilder(content.Length);

				// In s_htmlBlock, group 1 is the tag name, group 2 has one capture per attribute
				// name, and group 3 has one capture per value. Valueless attributes capture an
				// empty group 3, so index i in group 2 lines up with index i in group 3.
				MatchCollection htmlBlocks = s_htmlBlock.Matches(content);

				bool keep = true;
				int lastPos = 0;
				string matchType = null;
				string startMatchType = null;
				string endMatchType = null;
				int depth = 0;
				int cutPos = -1;
				bool keepForTable = false;
				bool keepForAnchor = false;

				foreach (Match match in htmlBlocks)
				{
					// In text-only mode each br tag becomes a single space, and the text before it
					// is flushed first.
					if (string.Compare(match.Groups[1].Value, "br", true) == 0 && textOnly)
					{
						sb.Append(processWordReplacement(content.Substring(lastPos, match.Index - lastPos), filter));
						sb.Append(" ");
					}
					else
					{
						// While suppressing, nested tags of the same type raise depth and closing
						// tags lower it. For example, object, object, /object, /object gives depth
						// 1, 2, 1, 0, and copying resumes only at 0.
						if (!keep)
						{
							if (match.Groups[0].Value.StartsWith(startMatchType, StringComparison.CurrentCultureIgnoreCase))
									depth++;
							else if (match.Groups[0].Value.StartsWith(endMatchType, StringComparison.CurrentCultureIgnoreCase))
							{
								if (--depth == 0) // balanced, done, otherwise just keep ignoring stuff
								{
									keep = true;
									if (cutPos != -1)
									{
										// objAt spans from the opening object tag through the end
										// of its closing tag.
										string objAt = content.Substring(cutPos, match.Index + match.Length - cutPos);

										if (matchType == "object")
										{
											// see if it contains an embed that is allowed
											int iEmbed = objAt.IndexOf("<embed", StringComparison.CurrentCultureIgnoreCase);
											int iEmbedEnd = objAt.IndexOf("</embed>", StringComparison.CurrentCultureIgnoreCase);

											if (iEmbed != -1 && iEmbedEnd != -1)
											{
												// The 8 is the length of "</embed>", so the cut
												// includes the whole closing tag. The embed is run
												// through filterContent again, so the same rules
												// decide whether it survives.
												string embed = objAt.Substring(iEmbed, iEmbedEnd + 8 - iEmbed);

												sb.Append(filterContent(app, embed, filter));
											}
										}

										cutPos = -1;
									}
								}
							}
						}
						else
						{
							// Copies the text between the previous tag and this one. When keep is
							// false this line is skipped but lastPos still advances, which is how
							// suppressed inner text is dropped.
							sb.Append(processWordReplacement(content.Substring(lastPos, match.Index - lastPos), filter));

							bool keepTag = true;

							if (keep)
							{
								// note that for textOnly, the logic:
								// don't duplicate the tag (as done below)
								// put a space anywhere something was removed
								// remove all tags that will be cut out anyway below:
								//   table, tr, td, p, div, span, a, ul, ol, li, h1, h2, h3 ...
								// should get it about right, and it reuses all the code/logic here
								if (Cmn.IsFalse(filter["allowClientScripts"]) && match.Groups[0].Value.StartsWith("<script", StringComparison.CurrentCultureIgnoreCase))
								{
									keep = false;
									setupMatchTypes("script", out matchType, out startMatchType, out endMatchType, out depth);
								}

								// Any attribute whose name starts with "on" drops the tag. In
								// strict mode it also turns keep off, which leads to the exception
								// below.
								if (Cmn.IsFalse(filter["allowClientScripts"]))
									for (int i = 0; i < match.Groups[2].Captures.Count; i++)
										if (match.Groups[2].Captures[i].Value.StartsWith("on", StringComparison.CurrentCultureIgnoreCase))
										{
											keepTag = false;
											if (stripDisallowed)
												keep = false;
										}

								if (Cmn.IsFalse(filter["allowIFrames"]) && match.Groups[0].Value.StartsWith("<iframe", StringComparison.CurrentCultureIgnoreCase))
								{
									keep = false;
									setupMatchTypes("iframe", out matchType, out startMatchType, out endMatchType, out depth);
								}

								if (Cmn.IsFalse(filter["allowExternalImages"]) && match.Groups[0].Value.StartsWith("<img", StringComparison.CurrentCultureIgnoreCase))
								{
									for (int i = 0; i < match.Groups[2].Captures.Count; i++)
										if (string.Compare(match.Groups[2].Captures[i].Value, "src", true) == 0 && match.Groups[3].Captures[i].Value.IndexOf(':') != -1)
										{
											keepTag = false;
											if (stripDisallowed)
												keep = false;
											setupMatchTypes("img", out matchType, out startMatchType, out endMatchType, out depth);

											break;
										}
								}

								// With tables disallowed, all table structure tags are removed.
								// The closing table tag and each opening td leave a separator
								// ("<br/>", or a space in text-only mode), so cell contents are
								// not run together.
								if (Cmn.IsFalse(filter["allowTables"]))
								{
									if (match.Groups[0].Value.StartsWith("<table", StringComparison.CurrentCultureIgnoreCase))
									{
										keepTag = false;
										keepForTable = true;
									}
									else if (match.Groups[0].Value.StartsWith("</table", StringComparison.CurrentCultureIgnoreCase))
									{
										sb.Append(textOnly ? " " : "<br/>");
										keepTag = false;
										keepForTable = false;
									}
									else if (keepForTable && (string.Compare(match.Groups[1].Value, "tr", true) == 0 || string.Compare(match.Groups[1].Value, "td", true) == 0 ||
										string.Compare(match.Groups[1].Value, "th", true) == 0 || string.Compare(match.Groups[1].Value, "tbody", true) == 0 ||
										string.Compare(match.Groups[1].Value, "col", true) == 0 || string.Compare(match.Groups[1].Value, "colgroup", true) == 0))
									{
										if (match.Groups[0].Value.StartsWith("<td", StringComparison.CurrentCultureIgnoreCase))
											sb.Append(textOnly ? " " : "<br/>");

										keepTag = false;
									}
								}

								// Strips p (with p ending being a <br/>), b, u, i, div, span, h1, h2, h3
								if (Cmn.IsFalse(filter["allowPBUIH"]))
								{
									// The heading test accepts any two-character tag name starting
									// with h.
									if (string.Compare(match.Groups[1].Value, "p", true) == 0 || string.Compare(match.Groups[1].Value, "b", true) == 0 ||
										string.Compare(match.Groups[1].Value, "u", true) == 0 || string.Compare(match.Groups[1].Value, "i", true) == 0 ||
										string.Compare(match.Groups[1].Value, "div", true) == 0 || string.Compare(match.Groups[1].Value, "span", true) == 0 ||
										(match.Groups[1].Value.StartsWith("h", StringComparison.CurrentCultureIgnoreCase) && match.Groups[1].Value.Length == 2))
										keepTag = false;

									// Closing p, div and two-character h tags become a line break,
									// so paragraph boundaries survive after the tags themselves
									// are removed.
									if ((string.Compare(match.Groups[1].Value, "p", true) == 0 || string.Compare(match.Groups[1].Value, "div", true) == 0 ||
													(match.Groups[1].Value.StartsWith("h", StringComparison.CurrentCultureIgnoreCase) && match.Groups[1].Value.Length == 2)) && match.Groups[0].Value[1] == '/')
										sb.Append(textOnly ? " " : "<br/>");
								}

								// Strips ul, ol, li
								if (Cmn.IsFalse(filter["allowLists"]))
								{
									if (string.Compare(match.Groups[1].Value, "ul", true) == 0 || string.Compare(match.Groups[1].Value, "ol", true) == 0 ||
										string.Compare(match.Groups[1].Value, "li", true) == 0)
										keepTag = false;

									if (string.Compare(match.Groups[1].Value, "li", true) == 0 && match.Groups[0].Value[1] == '/')
										sb.Append(textOnly ? " " : "<br/>");
								}

								if (string.Compare(match.Groups[1].Value, "a", true) == 0)
								{
									if (textOnly || Cmn.IsFalse(filter["allowExternalAnchors"]))
									{
										// allow local to remain
										if (match.Groups[0].Value.StartsWith("</") && keepForAnchor) // strip only if we kept it
										{
											// and if we did keep it (remember that for textOnly, href="" will be used as default for /, since href isn't kept below
											keepTag = false;
											keepForAnchor = false;
										}
										else
										{
											for (int i = 0; i < match.Groups[2].Captures.Count; i++)
												if (textOnly || (string.Compare(match.Groups[2].Captures[i].Value, "href", true) == 0 && match.Groups[3].Captures[i].Value.IndexOf(':') != -1))
												{
													// we need to remove </a>, only keeping it for local
													keepTag = false;
													keepForAnchor = true;

													break;
												}
										}
									}
								}
								else
								{
									bool keepObjectTag;

									if (match.Groups[0].Value.StartsWith("<object", StringComparison.CurrentCultureIgnoreCase))
									{
										keepObjectTag = false;
										bool hadClassId = false;

										for (int i = 0; i < match.Groups[2].Captures.Count; i++)
										{
											// When a classid attribute is found, the object counts
											// as flash only if its value equals one of the two
											// fixed class-id strings; the search then stops.
											// Without a classid, a type of
											// application/x-shockwave-flash marks it as flash.
											if (string.Compare(match.Groups[2].Captures[i].Value, "classid", true) == 0)
											{
												hadClassId = true;
												keepObjectTag = (string.Compare(match.Groups[3].Captures[i].Value, "clsid:D27CDB6E-AE6D-11cf-96B8-444553540000", true) == 0 ||
													string.Compare(match.Groups[3].Captures[i].Value, "D27CDB6E-AE6D-11cf-96B8-444553540000", true) == 0);

												break;
											}
											else if (string.Compare(match.Groups[2].Captures[i].Value, "type", true) == 0 &&
												string.Compare(match.Groups[3].Captures[i].Value, "application/x-shockwave-flash", true) == 0)
											{
												keepObjectTag = true;
											}
										}

										// for objects, first check flash, and anything else
										bool keepBaseObject = (hadClassId && !keepObjectTag && (bool) filter["allowOtherObjects"]) ||
											(keepObjectTag && (bool) filter["allowFlashObjects"]);

										if (!keepBaseObject)
										{
											keep = false;
											setupMatchTypes("object", out matchType, out startMatchType, out endMatchType, out depth);

											// Reduced, this sets cutPos when there is no classid
											// and flash or YouTube objects are allowed, or when
											// the classid matched flash and YouTube objects are
											// allowed. At the balanced closing tag, any embed
											// inside the cut-out object is then re-filtered and
											// possibly kept.
											if (!((hadClassId || !(Cmn.IsTrue(filter["allowFlashObjects"]) || Cmn.IsTrue(filter["allowYouTubeFlashObjects"]))) &&
												((!hadClassId || keepObjectTag == false) || !Cmn.IsTrue(filter["allowYouTubeFlashObjects"]))))
											{
												cutPos = match.Index;
											}
										}
									}
									else if (match.Groups[0].Value.StartsWith("<embed", StringComparison.CurrentCultureIgnoreCase))
									{
										keepObjectTag = false;
										bool youTubeTag = false;

										// An embed is kept in three cases: it is flash with a src
										// under the YouTube prefix and YouTube objects are
										// allowed; it is non-YouTube flash and allowFlashObjects
										// is set; or it is non-flash and allowOtherObjects is set.
										// Anything else is suppressed.
										for (int i = 0; i < match.Groups[2].Captures.Count; i++)
										{
											if (string.Compare(match.Groups[2].Captures[i].Value, "type", true) == 0 &&
												string.Compare(match.Groups[3].Captures[i].Value, "application/x-shockwave-flash", true) == 0)
											{
												keepObjectTag = true;
											}
											else if (string.Compare(match.Groups[2].Captures[i].Value, "src", true) == 0 && match.Groups[3].Captures[i].Value.StartsWith(
												"http://www.youtube.com/", StringComparison.CurrentCultureIgnoreCase))
											{
												youTubeTag = true;
											}
										}

										if (!(keepObjectTag && youTubeTag && Cmn.IsTrue(filter["allowYouTubeFlashObjects"])) &&
											!(keepObjectTag && !youTubeTag && Cmn.IsTrue(filter["allowFlashObjects"])) &&
											!(!keepObjectTag && Cmn.IsTrue(filter["allowOtherObjects"])))
										{
											keep = false;
											setupMatchTypes("embed", out matchType, out startMatchType, out endMatchType, out depth);
										}
									}
									else
									{
										// Tags other than anchors, objects and embeds are dropped
										// here, even ones the earlier checks let through.
										if (allowNoHtmlExceptSpecified) // here if all html tags not specified in filter string are removed
											keepTag = false;
									}
								}
							}

							// A tag is copied only when both flags still allow it.
							if (keep && keepTag)
								sb.Append(match.Groups[0].Value);
						}
					}
					
					// Advances past this tag in every branch, so the next slice of text starts
					// right after it.
					lastPos = match.Index + match.Length;

					// here if all html containing tags not permitted are removed (error thrown)
					if (stripDisallowed && !keep)
						throw new ArticlesException(String.Format("Illegal content in article update: {0}", match.Groups[0].Value));
				}

				// Appends the text after the last tag, or the whole input when there were no tags.
				sb.Append(content.Substring(lastPos));

				content = sb.ToString();
			}

			// Applied after the tag pass whenever the filter asks for it, so each run of
			// whitespace, including newlines, becomes one space.
			if (filter != null && (bool) filter["shrinkWhitespace"])
			{
				Regex ReBigWhitespace = new Regex ( @"\s+" );
				content = ReBigWhitespace.Replace(content, " ");
			}

			return content;
		}

		public static string processWordReplacement(string source, IBizObj filter)
		{
			return source;
		}

		/// <summary>
		/// Prepares suppression of an element of the given type. Its open and close prefixes are
		/// used for depth counting, and depth starts at 1 for the tag just matched.
		/// </summary>
		public static void setupMatchTypes(string type, out string matchType, out string startMatchType, out string endMatchType, out int depth)
		{
			matchType = type;
			startMatchType = "<" + type;
			endMatchType = "</" + type;
			depth = 1;
		}

		public IBizObjList getArticleContentFilters(IApplication app, IRuleContext context, Swaf.BGuid.Guid userGroupId)
		{
			FlexiMap args = new FlexiMap();

			args.put("userGroupId", userGroupId);


			return app.appData["DA.ArticleContentFiltering.GetArticleContentFilters", args] as IBizObjList;
		}

		public IBizObj getArticleContentFilter(IApplication app, IRuleContext context, Swaf.BGuid.Guid id)
		{
			FlexiMap args = new FlexiMap();

			args.put("id", id);


			return app.appData["DA.ArticleContentFiltering.GetArticleContentFilter", args] as IBizObj;
		}

		public void deleteArticleContentFilter(IApplication app, IRuleContext context, Swaf.BGuid.Guid id)
		{
			FlexiMap args = new FlexiMap();

			args.put("id", id);

			// Deletion happens by assigning the argument map to the delete key in appData.
			app.appData["DA.ArticleContentFiltering.DeleteArticleContentFilter"] = args;
		}

		public void updateArticleContentFilter(IApplication app, IRuleContext context, IBizObj filter)
		{
			// New filters go to the add key and existing ones to the update key, based on isNew.
			if (filter.isNew)
				app.appData["DA.ArticleContentFiltering.AddArticleContentFilter"] = filter;
			else
				app.appData["DA.ArticleContentFiltering.UpdateArticleContentFilter"] = filter;
		}

		public IBizObjList getArticleFilterArticleTypes(IApplication app, IRuleContext context)
		{

			return app.appData["AllowableArticleTypesForContentFiltering"] as IBizObjList;
		}

		// Define the regular expression for the match.
		protected static Regex s_htmlBlock = new Regex(@"</?([a-zA-Z_0-9:]+)(?:(?:\s+([\w:-]+)(?:\s*=\s*(?:""(?<3>.*?)""|'(?<3>.*?)'|(?<3>[^'"">\s]+))|(?<3>)))+\s*|\s*)/?>");
	}
}
