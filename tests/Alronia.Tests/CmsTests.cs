/*
 * Tests for the cms modules that run their rules as the admin of the seeded company, each call
 * going through the base class's run. Small helpers build saved records: articles, forum articles,
 * categories, slides and translations. bizProc builds a business process from a named factory, and
 * metaTagsWritten renders meta tags to text. Tests that read outside web sites go through
 * withWebSites, which starts the WebStandIn program under mono, makes it the default web proxy for
 * the body, and then restores the proxy, stops the process and deletes the data folder. Some tests
 * change the AppFunctions map of the principal the constructor set up.
 */
using System;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Security;
using Xunit;
using BGuid = Swaf.BGuid;

namespace Alronia.Tests
{
	/// <summary>The cms modules (articles, categories, calendars, slide shows, forums, ...) through their rules.</summary>
	[Collection("database")]
	public class CmsTests : AdminRuleTests
	{
		/// <summary>Rules run as the admin of the seeded company, allowed to manage articles.</summary>
		public CmsTests()
			: base("ReparentArticles", "ChangeArticleReparentingLock", "ManageArticles")
		{
		}

		/// <summary>A saved article of the Articles tree, under parentId (null: a root).</summary>
		static IBizObj article(string title, object parentId)
		{
			// The second argument is a parent path, and an empty one makes a root of the Articles
			// tree. CreatingFromAUniqueIdAddsTheMissingParents passes a slash-separated path
			// instead.
			IBizObj a = (IBizObj)run("createArticleFromUniqueId", "Articles", "", title, null);
			a.put("parentId", parentId);
			a.put("summary", "about " + title);
			// The parent and summary set after creation only reach the store through this update.
			// The object returned to the caller still carries the id and uniqueTitle given at
			// creation.
			run("updateArticle", a);
			return a;
		}

		static IBizObj detail(object id)
		{
			// The third argument is false here. ArticleTranslationsAreStoredSideBySide passes true
			// to get translatedTitles and translatedBodies. Tests expect null back for an article
			// that has been deleted for good.
			return (IBizObj)run("getArticleDetail", id, "Articles", false, DetailLevel.fullDetails, false, false, null);
		}

		static IBizObjList children(object parentId)
		{
			// Lists only the direct children of parentId in the Articles tree, with counts.
			// ChildArticlesAreListedInKeyOrderAndCounted adds includeSelf to get the parent as
			// well.
			FlexiMap options = new FlexiMap();
			options.put("parentId", parentId);
			options.put("objectTreeName", "Articles");
			options.put("listDetailLevel", DetailLevel.basicDetails);
			options.put("includeCounts", true);
			return (IBizObjList)run("getArticles", options, null);
		}

		/// <summary>A category saved in the set, its keyword the name in lower case.</summary>
		static IBizObj category(IBizObj set, string displayName)
		{
			IBizObj c = App.bizObjMgr.create("Category");
			c.put("id", new BGuid.Guid());
			c.put("categorySetId", set.get("id"));
			c.put("displayName", displayName);
			// For example, Zebra gets the keyword zebra, the word
			// ExtensionsRunAfterTheRulesTheyExtend puts in an article body to get a match.
			c.put("keyword", displayName.ToLower());
			run("updateCategorySetCategory", set, c, false);
			return c;
		}

		/// <summary>The business process the BizProcs factory makes for a page (here none) under the name, with the given state values.</summary>
		static Swaf.Gui.IBusinessProcess bizProc(string factoryName, params object[] state)
		{
			// The coordinator has no page behind it. The process is registered under the fixed
			// name bp, its factory chosen by FactoryName, and getActiveBizProc builds it from that
			// offline state.
			var bpc = new Swaf.Gui.AspNet2.BizProcCoordinator(null, new Swaf.Gui.ViewOfflineState("page"));
			Swaf.Gui.BizProcOfflineState s = bpc.addBizProcOfflineState(new Swaf.Gui.BizProcOfflineState("bp"));
			s.FactoryName = factoryName;
			// state is read in pairs, name then value. For example, ("pid", owner) stores owner
			// under pid.
			for (int i = 0; i < state.Length; i += 2)
				s.State.put((string)state[i], state[i + 1]);
			return bpc.getActiveBizProc("bp").BizProc;
		}

		[Fact]
		public void AnArticleIsCreatedUpdatedAndReadBack()
		{
			string title = fresh("Cms Article ");
			IBizObj a = article(title, null);

			// The unique title is the title with each space turned into a hyphen. For example,
			// "Cms Article " followed by ten hex digits becomes "Cms-Article-" followed by the
			// same digits.
			BGuid.Guid id = (BGuid.Guid)run("getArticleIdFromUniqueTitle", title.Replace(' ', '-'), "Articles");
			Assert.Equal(a.get("id"), id);
			IBizObj back = detail(id);
			Assert.Equal(title, back.get("title"));
			Assert.Equal("about " + title, back.get("summary"));
			Assert.Equal("Articles", back.get("treeName"));
			// A root article has depth 0.
			Assert.Equal(0, back.get("depth"));

			back.put("body", "<p>changed</p>");
			run("updateArticle", back);
			Assert.Equal("<p>changed</p>", detail(id).get("body"));
			// saving it again keeps its unique title; a new title gives a new one
			Assert.Equal(title.Replace(' ', '-'), detail(id).get("uniqueTitle"));
			// A fresh copy is read so that the rename is the only change this update makes.
			back = detail(id);
			back.put("title", title + " Renamed");
			run("updateArticle", back);
			// Renaming gives a new unique title built the same way: the old one plus "-Renamed".
			Assert.Equal(title.Replace(' ', '-') + "-Renamed", detail(id).get("uniqueTitle"));
		}

		[Fact]
		public void UserMessagesAnswerTheirArticlesWithTheValuesFilledIn()
		{
			IBizObj a = (IBizObj)run("createArticleFromUniqueId", "Articles", "", fresh("Info-Msg"), null);
			// $Name$ is a placeholder that the values map fills in when the article is read back
			// for a message.
			a.put("body", "<p>Saved $Name$.</p>");
			run("updateArticle", a);
			FlexiMap values = new FlexiMap();
			values.put("Name", "Blue Shirt");
			string missing = fresh("Error-Missing");
			// The second message names a title no article has, and it has no values.
			var msgs = new System.Collections.Generic.List<Swaf.Gui.UserMessage> {
				new Swaf.Gui.UserMessage((string)a.get("uniqueTitle"), values), new Swaf.Gui.UserMessage(missing, null) };

			// Results come back in the order of the messages.
			IBizObjList back = (IBizObjList)run("getArticlesFromUserMessages", msgs);
			Assert.Equal("<p>Saved Blue Shirt.</p>", back[0].get("body"));
			// A name the company has no article for gets a new system message article to edit.
			Assert.Equal("!!!" + missing, back[1].get("title"));
		}

		[Fact]
		public void CreatingFromAUniqueIdAddsTheMissingParents()
		{
			string top = fresh("Top"), mid = fresh("Mid"), leaf = fresh("Leaf");
			// Neither the top nor the mid part of the path exists yet, and the rule is expected to
			// create both as parents.
			IBizObj a = (IBizObj)run("createArticleFromUniqueId", "Articles", top + "/" + mid, leaf, null);
			run("updateArticle", a);

			IBizObj back = detail(a.get("id"));
			Assert.Equal(2, back.get("depth"));
			// keyName joins the names from the root down with carriage returns. For example, a
			// leaf at depth 2 gives top\rmid\rleaf.
			Assert.Equal(top + "\r" + mid + "\r" + leaf, back.get("keyName"));
			Assert.Equal(run("getArticleIdFromUniqueTitle", mid, "Articles"), back.get("parentId"));
			// ASC with true lists the path from the root down, including the article itself, so
			// three entries come back.
			IBizObjList path = (IBizObjList)run("getArticleParents", "Articles", a.get("id"), "ASC", true);
			Assert.Equal(new object[] { top, mid, leaf }, new object[] { path[0].get("name"), path[1].get("name"), path[2].get("name") });
		}

		static BGuid.Guid translation(string languageId)
		{
			// Saves a Translation record for the given language id and answers its new id. Each
			// call makes a separate translation with a unique name.
			IBizObj t = App.bizObjMgr.create("Translation");
			BGuid.Guid id = new BGuid.Guid();
			t.put("id", id);
			t.put("name", fresh("Translation "));
			t.put("language.id", new BGuid.Guid(languageId));
			run("createUpdateTranslation", t);
			return id;
		}

		[Fact]
		public void ArticleTranslationsAreStoredSideBySide()
		{
			IBizObj a = article(fresh("Translated"), null);
			// es and fr are two distinct translations, and updateArticleTranslation must be given
			// one of them.
			BGuid.Guid es = translation("d0000000-0000-4000-8000-000000000002"), fr = translation("d0000000-0000-4000-8000-000000000003");
			IBizObj edit = detail(a.get("id"));
			// One way in: set titleTranslation and translationId on the article and save it
			// through updateArticle.
			edit.put("titleTranslation", "Hola");
			edit.put("translationId", es);
			run("updateArticle", edit);
			edit = detail(a.get("id"));
			edit.put("titleTranslation", "Bonjour");
			edit.put("bodyTranslation", "<p>Salut</p>");
			// The other way in: updateArticleTranslation, with the translation id as a separate
			// argument. This one also sets a body translation.
			run("updateArticleTranslation", edit, fr);

			IBizObj back = (IBizObj)run("getArticleDetail", a.get("id"), "Articles", true, DetailLevel.fullDetails, false, false, null);
			IBizObjList titles = (IBizObjList)back.get("translatedTitles");
			// Each translated-title entry answers to short field names (i, v, l) and to long ones
			// (transId, val). l holds the language id the translation was made for.
			Assert.Equal("Hola", titles.search("i", es).get("v"));
			Assert.Equal("Bonjour", titles.search("transId", fr).get("val"));
			Assert.Equal(new BGuid.Guid("d0000000-0000-4000-8000-000000000003"), titles.search("i", fr).get("l"));
			Assert.Equal("<p>Salut</p>", ((IBizObjList)back.get("translatedBodies")).search("i", fr).get("v"));
			// The base title stays as it was, even though two translations of it were saved.
			Assert.Equal(a.get("title"), back.get("title"));
			// A translation id that matches no saved translation makes the rule fail.
			Assert.Throws<Exception>(() => run("updateArticleTranslation", edit, new BGuid.Guid()));
		}

		/// <summary>What MetaTagsDisplay writes for the meta tags the rule lists.</summary>
		static string metaTagsWritten(string rule, object ownerId)
		{
			// showBizObjs takes the rule's list as a cursor, with no parent process. RenderControl
			// writes into a string so the markup can be compared once trimmed.
			var display = new Seo.Gui.AspNet.MetaTagsDisplay();
			display.showBizObjs(null, ((IBizObjList)run(rule, ownerId)).createCursor(), false);
			var html = new System.IO.StringWriter();
			display.RenderControl(new System.Web.UI.HtmlTextWriter(html));
			return html.ToString().Trim();
		}

		[Fact]
		public void MetaTagsOfAnArticleAndOfAPageAreListedAndWritten()
		{
			object articleId = article(fresh("Tagged"), null).get("id");
			string page = fresh("Page");
			IBizObj tag = App.bizObjMgr.create("MetaTag");
			tag.put("id", new BGuid.Guid());
			tag.put("name", "keywords");
			tag.put("value", "tea, cups");
			// The same tag object is saved twice: first for the article by its id, then, with a
			// new id and name, for the page, which is keyed by its name string.
			run("updateArticleMetaTag", tag, articleId);
			tag.put("id", new BGuid.Guid());
			tag.put("name", "description");
			run("updatePageMetaTag", tag, page);

			Assert.Equal("<meta name=\"keywords\" content=\"tea, cups\" />", metaTagsWritten("getArticleMetaTags", articleId));
			Assert.Equal("<meta name=\"description\" content=\"tea, cups\" />", metaTagsWritten("getPageMetaTags", page));
			run("deletePageMetaTag", tag.get("id"));
			// With its one tag deleted, the page renders nothing.
			Assert.Equal("", metaTagsWritten("getPageMetaTags", page));
		}

		/// <summary>The rating widget of a Rating category property (RatingControl) shows the stored rating checked.</summary>
		[Fact]
		public void ARatingShowsItsStoredValueChecked()
		{
			var rating = new Alronia.Gui.AspNet.RatingControl();
			rating.SelectedValue = 3;
			var html = new System.IO.StringWriter();
			rating.RenderControl(new System.Web.UI.HtmlTextWriter(html));
			Assert.Contains("value='3' title='' checked='checked' />", html.ToString());
			// Only the radio for value 3 may carry checked, so exactly one checked= appears in the
			// markup.
			Assert.Equal(1, System.Text.RegularExpressions.Regex.Matches(html.ToString(), "checked=").Count);
		}

		/// <summary>The tree display (BizObjListTreeDisplay) shows a record under its listed parent, at the top when its parent is not listed, new records too, and leaves them as stored; a removed nested record leaves it.</summary>
		[Fact]
		public void ATreeDisplayShowsEachRecordUnderItsListedParent()
		{
			IBizObj shelf = article(fresh("Shelf"), null), book = article(fresh("Book"), shelf.get("id"));
			// Lists the children of shelf, so only book is in the list and shelf itself is not.
			IBizObjList list = children(shelf.get("id"));
			// note is a new, unsaved record in the list whose parent, book, is listed.
			IBizObj note = list.insertNew();
			note.put("id", new BGuid.Guid());
			note.put("title", "Note");
			note.put("parentId", book.get("id"));
			var tree = new Alronia.Gui.AspNet.BizObjListTreeDisplay { Page = new System.Web.UI.Page() };
			// The three names are the fields the tree reads for a node's text, its path and its
			// parent.
			tree.setupBaseData("title", "path", "parentId");
			tree.showBizObjs(null, list.createCursor(), false);
			// book's parent shelf is not in the list, so book becomes a top node. note's parent
			// book is listed, so note sits under it.
			Assert.Equal(book.get("title"), tree.Nodes[0].Text);
			Assert.Equal("Note", tree.Nodes[0].ChildNodes[0].Text);
			// list[0] is book, and showing the list leaves it stored (not new).
			Assert.False(list[0].isNew);
			// note's node is selected before removeBizObj. Afterwards book has no child nodes
			// left.
			tree.Nodes[0].ChildNodes[0].Selected = true;
			tree.removeBizObj(note);
			Assert.Empty(tree.Nodes[0].ChildNodes);
		}

		/// <summary>An action button on an Ajax page (Ajax.ActionButton) registers its client control and the state functions it uses.</summary>
		[Fact]
		public void AnAjaxActionButtonRegistersItsClientControl()
		{
			var bpc = new Swaf.Gui.AspNet2.BizProcCoordinator(null, new Swaf.Gui.ViewOfflineState("page"));
			// The button's action bp.DeleteBizObj refers to a process named bp, so one is
			// registered and activated from ArticleMetaTagBizProc before the page gets the
			// coordinator.
			bpc.addBizProcOfflineState(new Swaf.Gui.BizProcOfflineState("bp")).FactoryName = "ArticleMetaTagBizProc";
			bpc.getActiveBizProc("bp");
			var page = new Alronia.Gui.AspNet.Ajax.PelvotoBasePage { BPC = bpc };
			// The button is added to the page before preRender, so it can reach the page's
			// ClientScript and coordinator.
			var button = new PreRenderedActionButton { ID = "del" };
			page.Controls.Add(button);
			button.Actions = "bp.DeleteBizObj";
			button.preRender();
			// Two startup scripts are expected under the ActionButton type: one with the key
			// ActionGlobal and one with the button's own WidgetId.
			Assert.True(page.ClientScript.IsStartupScriptRegistered(typeof(Alronia.Gui.AspNet.Ajax.ActionButton), "ActionGlobal"));
			Assert.True(page.ClientScript.IsStartupScriptRegistered(typeof(Alronia.Gui.AspNet.Ajax.ActionButton), button.WidgetId));
		}

		class PreRenderedActionButton : Alronia.Gui.AspNet.Ajax.ActionButton
		{
			/// <summary>
			/// Exposes the protected OnPreRender so the test can run that step without a full page
			/// life cycle.
			/// </summary>
			public void preRender() { OnPreRender(EventArgs.Empty); }
		}

		[Fact]
		public void ExtensionsRunAfterTheRulesTheyExtend()
		{
			// Each of these answers contains something another module adds: Article as a category
			// associable type, and the blog settings display in the company settings template.
			Assert.NotNull(((IBizObjList)run("getCategoryAssociableTypes")).search("bizObjType", "Article"));
			Assert.Equal("Article", ((IBizObj)run("getCategoryAssociableTypeDetails", "Article")).get("displayName"));
			Assert.Contains(",Blog.Gui.AspNet.CompanyBlogSettingsDisplay", (string)run("getCompanySettingsDisplayTemplate", null, Privileges.Edit, "", ""));

			// saving an article matches it to the categories of its auto populated sets
			IBizObj owner = detail(article(fresh("Zoo"), null).get("id"));
			// With true as the third argument, the set is filled automatically. Saving the article
			// whose body mentions zebra then gives Zebra one match. The set made with false in
			// CategoriesOfASetAreAddedMatchedUpdatedAndDeleted has no matches until
			// associateBizObjToCategory is run.
			IBizObj set = (IBizObj)run("createNewCategorySetIfNotExist", owner.get("id"), "Animals", true, "Article");
			IBizObj zebra = category(set, "Zebra");
			owner.put("body", "<p>a zebra</p>");
			run("updateArticle", owner);
			Assert.Equal(1, ((IBizObjList)run("getCategorySetCategories", set.get("id"), true))[0].get("matchCount"));
		}

		[Fact]
		public void TheBlogUserTemplatesFirstInTheirChainGiveAnEmptyListWhileBlogsAreOff()
		{
			// Each rule gets null and an empty array, and is expected to answer an empty string.
			Assert.Equal("", run("getBlogUserSettingsTemplate", null, new object[0]));
			Assert.Equal("", run("getBlogUserLimitsTemplate", null, new object[0]));
		}

		[Fact]
		public void ADeletedCompanyTakesItsArticlesWithIt()
		{
			BGuid.Guid company = new BGuid.Guid();
			IBizObj c = App.bizObjMgr.create("Company");
			c.put("id", company);
			// The new company is a child of Main, and the article below belongs to it rather than
			// to Main.
			c.put("parentId", Main);
			c.put("name", fresh("Child "));
			c.put("shortName", fresh("c"));
			run("updateCompany", c);
			IBizObj a = App.bizObjMgr.create("Article");
			a.put("id", new BGuid.Guid());
			a.put("companyId", company);
			a.put("title", fresh("Child news"));
			run("updateArticle", a);
			// findArticle looks the article up under the new company. After deleteCompany the same
			// lookup is expected to give null.
			Assert.NotNull(run("findArticle", company, a.get("id"), null, null, "Articles", false));

			run("deleteCompany", company);
			Assert.Null(run("findArticle", company, a.get("id"), null, null, "Articles", false));
		}

		[Fact]
		public void ArticlesAreListedUnderAParentNamedByUniqueTitleAndANullArticleIsRefused()
		{
			IBizObj parent = article(fresh("Named"), null);
			article(fresh("Kid"), parent.get("id"));
			FlexiMap options = new FlexiMap();
			// parentId may also be a unique title string, and objectTreeName may be empty. Either
			// way the one child is expected.
			options.put("parentId", parent.get("uniqueTitle"));
			options.put("objectTreeName", "");
			options.put("listDetailLevel", DetailLevel.basicDetails);
			Assert.Equal(1, ((IBizObjList)run("getArticles", options, null)).numElements);
			// The cast makes params pass an array holding one null, not a null array, so the rule
			// itself gets a null article and fails.
			Assert.Throws<Exception>(() => run("updateArticle", (object)null));
		}

		[Fact]
		public void ChildArticlesAreListedInKeyOrderAndCounted()
		{
			IBizObj parent = article(fresh("Parent"), null);
			article("B child " + fresh(""), parent.get("id"));
			IBizObj a = article("A child " + fresh(""), parent.get("id"));

			FlexiMap options = new FlexiMap();
			options.put("parentId", parent.get("id"));
			// includeSelf puts the parent first. Its counts.totalL1 holds its two direct children.
			options.put("includeSelf", true);
			options.put("includeCounts", true);
			options.put("listDetailLevel", DetailLevel.basicDetails);
			IBizObjList list = (IBizObjList)run("getArticles", options, null);

			Assert.Equal(3, list.numElements);
			Assert.Equal(2, list[0].get("counts.totalL1"));
			// The "A child" article comes before the "B child" one even though it was created
			// later, so children are ordered by key rather than by creation.
			Assert.Equal(a.get("title"), list[1].get("title"));
			Assert.Equal(1, list[1].get("depth"));
		}

		[Fact]
		public void AnArticleMovesWithItsSubtreeToANewParent()
		{
			IBizObj from = article(fresh("From"), null), to = article(fresh("To"), null);
			IBizObj moved = article(fresh("Moved"), from.get("id"));
			IBizObj below = article(fresh("Below"), moved.get("id"));
			IBizObjList articles = App.bizObjMgr.createList("Article");
			articles.Add(moved);

			// Only moved is passed. below comes along as part of its subtree.
			run("moveArticlesToNewParent", to.get("id"), articles);

			Assert.Equal(0, children(from.get("id")).numElements);
			Assert.Equal(moved.get("id"), children(to.get("id"))[0].get("id"));
			IBizObj back = detail(below.get("id"));
			// below keeps depth 2 under its new root. Its keyName now starts with to's title: to,
			// moved and below joined by carriage returns.
			Assert.Equal(2, back.get("depth"));
			Assert.Equal(to.get("title") + "\r" + moved.get("title") + "\r" + below.get("title"), back.get("keyName"));
		}

		[Fact]
		public void ADeletedArticleCanBeUndeletedUntilItIsDeletedAgain()
		{
			IBizObj parent = article(fresh("Parent"), null);
			object id = article(fresh("Child"), parent.get("id")).get("id");
			IBizObjList deleted = App.bizObjMgr.createList("Article");
			deleted.Add(detail(id));

			// deleteArticles moves the article into the DeletedArticles tree, so it drops out of
			// its parent's children.
			run("deleteArticles", deleted);
			Assert.Equal("DeletedArticles", detail(id).get("treeName"));
			Assert.Equal(0, children(parent.get("id")).numElements);

			// undeleteArticle puts it back into Articles under the same parent.
			run("undeleteArticle", id);
			Assert.Equal("Articles", detail(id).get("treeName"));
			Assert.Equal(1, children(parent.get("id")).numElements);

			// After two deleteArticle calls on the same id, the detail read answers null.
			run("deleteArticle", id);
			run("deleteArticle", id);
			Assert.Null(detail(id));
		}

		[Fact]
		public void ACompanyBackupRestoresItsArticles()
		{
			IBizObj a = article(fresh("Kept"), null);
			IBizObj backup = App.bizObjMgr.create("CompanyBackup");
			backup.put("comments", "articles");
			// The backup is taken while the article still exists. Its id is what the later restore
			// and delete use.
			string id = (string)((IBizObj)run("createCompanyBackup", backup)).get("id");
			run("deleteArticle", a.get("id"));
			run("deleteArticle", a.get("id"));
			Assert.Null(detail(a.get("id")));

			// Before restoring, Main is added to the backup's restoreCompanies list; the summary
			// coming back shows that the restore brought the article back.
			IBizObj details = (IBizObj)run("getCompanyBackupDetails", id);
			((IBizObjList)details.get("restoreCompanies")).Add(run("getCompany", Main));
			run("restoreCompanyBackup", details);
			Assert.Equal(a.get("summary"), detail(a.get("id")).get("summary"));
			// The backup is deleted so it does not remain after the test.
			run("deleteCompanyBackup", id);
		}

		[Fact]
		public void AnAssociatedArticleIsCreatedOnceForItsItem()
		{
			BGuid.Guid item = new BGuid.Guid();
			string unique = fresh("Assoc");
			IBizObj first = (IBizObj)run("checkForAssociatedArticleCreateIfNeeded", "Blog", item, "Item blog", unique, null);
			// The second call with the same type, item and unique name answers the article made by
			// the first, so only one article is associated with the item.
			IBizObj again = (IBizObj)run("checkForAssociatedArticleCreateIfNeeded", "Blog", item, "Item blog", unique, null);

			Assert.Equal(first.get("id"), again.get("id"));
			IBizObjList associated = (IBizObjList)run("getArticlesAssociatedWithId", "Blog", item);
			Assert.Equal(1, associated.numElements);
			Assert.Equal("Item blog", associated[0].get("title"));
		}

		[Fact]
		public void SearchTermsBecomeFullTextFilters()
		{
			// Expects filters joined with or. There are three: blue is the second and the third
			// holds -Department, so the empty term between the two commas yields no filter.
			IBizObj criteria = (IBizObj)run("getArticleFilterSortCriteriaFromSearchTerm", "red,,blue", true);
			IBizObjList filters = (IBizObjList)criteria.get("filterOptions");

			Assert.Equal(false, criteria.get("filterIsAnd"));
			Assert.Equal(3, filters.numElements);
			Assert.Equal("fts", filters[1].get("criteria"));
			Assert.Equal("blue", filters[1].get("value"));
			Assert.Equal("-Department", filters[2].get("value"));
		}

		[Fact]
		public void FilesAreAttachedToAnArticleInGroups()
		{
			object articleId = article(fresh("Files"), null).get("id");
			IBizObj file = App.bizObjMgr.create("ArticleFileAttachment");
			file.put("id", new BGuid.Guid());
			file.put("articleId", articleId);
			// With an empty group id, adding the file leaves one attachment group for the article,
			// which the next read returns.
			file.put("fileGroupId", BGuid.Guid.Empty);
			file.put("fileCacheName", "docs");
			file.put("filePathName", "guide.pdf");
			run("addArticleAttachmentGroupFile", file);

			IBizObjList groups = (IBizObjList)run("getArticleAttachmentGroups", articleId);
			Assert.Equal(1, groups.numElements);
			object groupId = groups[0].get("id");
			// authorizedArticleId is changed on the group and saved, then read back through
			// getArticleAttachmentGroups.
			groups[0].put("authorizedArticleId", articleId);
			run("updateArticleAttachmentGroup", groups[0]);
			Assert.Equal(articleId, ((IBizObjList)run("getArticleAttachmentGroups", articleId))[0].get("authorizedArticleId"));
			IBizObj stored = App.bizObjMgr.create("FileSysFile");
			stored.put("name", "guide.pdf");
			stored.put("cacheName", "docs");
			// Stores 1500 zero bytes in the docs file cache. The path returned is used to remove
			// the stored file's folder afterwards.
			stored.put("data", new Binary(new byte[1500]));
			string path = (string)run("updateFileSysFile", stored);
			((FlexiMap)App.securityMgr.currentPrincipal.resourceSets.get("AppFunctions")).put("FileSysCache-" + Main + "docs", Privileges.ReadOnly);
			// The line above grants read rights on the docs cache through an app function named
			// FileSysCache- plus the company id plus the cache name, added to the AppFunctions map
			// the constructor created.
			IBizObj shown = ((IBizObjList)run("getArticleAttachmentGroupsWithFiles", articleId))[0];
			// The stored file's folder is removed right after the read, before the asserts, so a
			// failing assert cannot leave it behind.
			System.IO.Directory.Delete(System.IO.Path.GetDirectoryName(path), true);
			// 1500 bytes is shown as "1.5 KB".
			Assert.Equal("1.5 KB", shown.get("files.[0].size"));
			Assert.Equal(detail(articleId).get("title"), shown.get("displayArticle.title"));
			IBizObjList files = (IBizObjList)run("getArticleAttachmentGroupFiles", groupId);
			Assert.Equal("guide.pdf", files[0].get("filePathName"));
			// A pdf attachment gets an image url ending in /pdf.image.
			Assert.EndsWith("/pdf.image", (string)files[0].get("fileImageUrl"));

			file.put("description", "The guide");
			run("updateArticleAttachmentGroupFile", file);
			Assert.Equal("The guide", ((IBizObjList)run("getArticleAttachmentGroupFiles", groupId))[0].get("description"));
			run("deleteArticleAttachmentGroupFile", file.get("id"));
			Assert.Equal(0, ((IBizObjList)run("getArticleAttachmentGroupFiles", groupId)).numElements);
			run("deleteArticleAttachmentGroup", groupId);
			Assert.Equal(0, ((IBizObjList)run("getArticleAttachmentGroups", articleId)).numElements);

			// The primary media name is stored on the article as primaryPicture.name.
			run("addPrimaryMedia", "cover.jpg", articleId);
			Assert.Equal("cover.jpg", detail(articleId).get("primaryPicture.name"));
		}

		[Fact]
		public void ACompanyRssChannelRendersItsArticlesAsRss()
		{
			IBizObj root = article(fresh("News"), null);
			article("First story " + fresh(""), root.get("id"));
			article("Second story " + fresh(""), root.get("id"));
			IBizObj channel = App.bizObjMgr.create("RssFeed");
			channel.put("id", new BGuid.Guid());
			// The channel points at the root article. Its items are expected to be that article's
			// two children.
			channel.put("rootArticle.id", root.get("id"));
			run("updateCompanyRssChannel", channel);
			Assert.NotNull(((IBizObjList)run("getCompanyRssChannels", (object)null)).search("id", channel.get("id")));

			System.Xml.XmlDocument rss = new System.Xml.XmlDocument();
			// The article is named by its unique title, and the url is the request's. Item links
			// are expected to start with that url's scheme, host and port.
			rss.LoadXml((string)run("getArticleRss", root.get("uniqueTitle"), new Uri("http://localhost:8080/rss/x.aspx")));
			Assert.Equal(root.get("title"), rss.SelectSingleNode("/rss/channel/title").InnerText);
			System.Xml.XmlNodeList items = rss.SelectNodes("/rss/channel/item");
			// Two items come back, with the first story first.
			Assert.Equal(2, items.Count);
			Assert.StartsWith("First story", items[0].SelectSingleNode("title").InnerText);
			Assert.StartsWith("http://localhost:8080", items[0].SelectSingleNode("link").InnerText);

			run("deleteCompanyRssChannel", channel.get("id"));
			Assert.Null(((IBizObjList)run("getCompanyRssChannels", (object)null)).search("id", channel.get("id")));
		}

		[Fact]
		public void ArtFormAnswersAreCheckedStoredListedAndDeleted()
		{
			IBizObj form = App.bizObjMgr.create("ArticleForm");
			form.put("id", new BGuid.Guid());
			form.put("article.id", article(fresh("Form"), null).get("id"));
			// The attribute names carry suffixes (name_req_0, mail_email_), and mail_email_.title
			// gives the display name used in messages.
			form.put("formData", "<form name_req_0='Bob' mail_email_='bob@example.com' mail_email_.title='Mail' />");
			// null means this form passed every check the rule made.
			Assert.Null(run("updateUserArtFormData", form));
			// The stored data has the suffixed names shortened to name and mail, while the .title
			// attribute stays as given.
			Assert.Equal("<form mail_email_.title=\"Mail\" name=\"Bob\" mail=\"bob@example.com\" />", form.get("formData"));

			IBizObj response = ((IBizObjList)run("getUserArtFormResponses", form.get("article.id"))).search("id", form.get("id"));
			// The response is recorded for the signed-in user, admin.
			Assert.Equal("admin", response.get("user.userName"));
			// another article's responses leave it out
			Assert.Null(((IBizObjList)run("getUserArtFormResponses", article(fresh("Form"), null).get("id"))).search("id", form.get("id")));
			run("deleteUserArtFormResponse", form.get("id"));
			Assert.Null(((IBizObjList)run("getUserArtFormResponses", form.get("article.id"))).search("id", form.get("id")));
		}

		[Fact]
		public void AnArtFormWithABadValueIsNotStored()
		{
			IBizObj form = App.bizObjMgr.create("ArticleForm");
			form.put("id", new BGuid.Guid());
			form.put("article.id", article(fresh("Form"), null).get("id"));
			form.put("formData", "<form mail_email_='not a mail' mail_email_.title='Mail' />");
			// A bad value makes the rule answer a list of string pairs (field title, message)
			// instead of null, and nothing is stored.
			var messages = (System.Collections.Generic.List<string[]>)run("updateUserArtFormData", form);

			Assert.Equal(new[] { "Mail", "Invalid email" }, messages[0]);
			Assert.Null(((IBizObjList)run("getUserArtFormResponses", form.get("article.id"))).search("id", form.get("id")));
		}

		/// <summary>The link an article list display writes for an article without readMoreJump.</summary>
		[Fact]
		public void AListedArticleLinksToItsPageUnderTheListsPid()
		{
			FlexiMap row = new FlexiMap();
			row.put("readMoreJump", "");
			row.put("pid", "Site-News");
			row.put("uniqueId", fresh("Story-"));
			// readMoreJump is empty, so Cascade falls through to the built path. CalcArticleIds
			// joins pid and uniqueId with an underscore; for example, Site-News and Story-… give
			// Site-News_Story-….
			Assert.Equal("/articles/Site-News_" + row.get("uniqueId") + ".aspx",
				App.resMgr.resolve("$Cascade($readMoreJump$,$CmpSetting(sitePath)$/articles/$CalcArticleIds($pid$,$uniqueId$)$.aspx)$", row));
		}

		[Fact]
		public void FilterAllHtmlKeepsOnlyTheText()
		{
			// Tags are dropped, and the text of separate elements is kept with a space between, so
			// "Hello big world" comes out.
			Assert.Equal("Hello big world", ((string)run("filterAllHtml", "<p>Hello <b>big</b></p>\n<div>world</div>")).Trim());
			// an outside image goes, the text after it stays
			Assert.Equal("Hello world", ((string)run("filterAllHtml", "<img src=\"http://example.com/a.png\"><p>Hello</p> world")).Trim());
			// The same holds with an attribute that has no value and single-quoted src.
			Assert.Equal("Hello world", ((string)run("filterAllHtml", "<img alt src='http://example.com/a.png'><p>Hello</p> world")).Trim());
		}

		[Fact]
		public void CategoriesOfASetAreAddedMatchedUpdatedAndDeleted()
		{
			object owner = article(fresh("Owner"), null).get("id");
			IBizObj set = (IBizObj)run("createNewCategorySetIfNotExist", owner, "Colors", false, "Article");
			// Asking again for the same owner and name answers the existing set rather than a
			// second one.
			Assert.Equal(set.get("id"), ((IBizObj)run("createNewCategorySetIfNotExist", owner, "Colors", false, "Article")).get("id"));

			IBizObj red = category(set, "Red");
			// With true as the second argument the list is empty before any association. After
			// associating the article, it lists Red with one match.
			Assert.Equal(0, ((IBizObjList)run("getCategorySetCategories", set.get("id"), true)).numElements);

			run("associateBizObjToCategory", owner, red.get("id"), false);
			IBizObjList cats = (IBizObjList)run("getCategorySetCategories", set.get("id"), true);
			Assert.Equal(1, cats[0].get("matchCount"));
			cats[0].put("displayName", "Crimson");
			// Renaming goes through the same rule that added the category. The list read with
			// false then shows the new name.
			run("updateCategorySetCategory", set, cats[0], false);
			Assert.Equal("Crimson", ((IBizObjList)run("getCategorySetCategories", set.get("id"), false))[0].get("displayName"));

			run("deleteCategorySetCategory", red.get("id"));
			Assert.Equal(0, ((IBizObjList)run("getCategorySetCategories", set.get("id"), false)).numElements);
		}

		[Fact]
		public void AnItemsCategoriesAreListedAddedAndChosenThroughItsProcess()
		{
			object owner = article(fresh("Owner"), null).get("id");
			IBizObj set = (IBizObj)run("createNewCategorySetIfNotExist", owner, "Index", true, "Article");
			IBizObj red = category(set, "Red");

			// The page has no process to push the chosen category to; the list ends with a blank row for a new one.
			Swaf.Gui.IBusinessProcess cats = bizProc("AutoFindBizObjCategoriesBizProc", "pid", owner);
			// The source list holds Red plus the blank row, so two rows.
			Assert.Equal(2, cats.SourceBizObjs.numElements);
			IBizObj blue = cats.SourceBizObjs[1];
			blue.put("displayName", "Blue");
			blue.put("keyword", "blue");
			// Saving the blank row through the process adds Blue to the same set.
			Assert.Null(cats.updateBizObj(blue).ExceptionInfo);
			Assert.Equal(2, ((IBizObjList)run("getCategorySetCategories", set.get("id"), false)).numElements);

			// The id is passed as a string, and the selected record also becomes CurrentBizObj.
			Assert.Equal(red.get("id"), cats.selectBizObj(red.get("id").ToString(), null).get("id"));
			Assert.Equal(red.get("id"), cats.CurrentBizObj.get("id"));
		}

		[Fact]
		public void FilterSortCriteriaAreSavedForTheUser()
		{
			string group = fresh("Group");
			IBizObjList saves = (IBizObjList)run("getFilterSortSaves", group);
			// A group with no saves answers one new, blank save to fill in.
			Assert.True(saves.numElements == 1 && saves[0].isNew);

			IBizObj save = saves[0];
			save.put("groupName", group);
			save.put("name", "Mine");
			// The blank save already has one filter row, which is filled in here.
			IBizObj filter = ((IBizObjList)save.get("options.filterOptions"))[0];
			filter.put("field", "a.keyword");
			filter.put("criteria", "c");
			filter.put("value", "news");
			run("addUpdateFilterSortSave", save);

			IBizObj back = (IBizObj)run("getFilterSortSaveDetails", save.get("id"));
			// The save is tied to the signed-in user, Admin.
			Assert.Equal(Admin, back.get("associatedId"));
			Assert.Equal("news", ((IBizObjList)back.get("options.filterOptions"))[0].get("value"));
			back.put("name", "Renamed");
			run("addUpdateFilterSortSave", back);
			Assert.Equal("Renamed", ((IBizObjList)run("getFilterSortSaves", group))[0].get("name"));

			run("deleteFilterSortSave", save.get("id"));
			// After the delete, the group is back to a single new, blank save.
			Assert.True(((IBizObjList)run("getFilterSortSaves", group))[0].isNew);
		}

		[Fact]
		public void CalendarEventsAndTheirTypesAreKept()
		{
			// The calendar is an article, and its id is used as calendarId for the types and
			// events.
			BGuid.Guid calendar = (BGuid.Guid)article(fresh("Calendar"), null).get("id");
			IBizObj type = App.bizObjMgr.create("CalendarEventType");
			type.put("id", new BGuid.Guid());
			type.put("title", fresh("Meeting"));
			type.put("calendarId", calendar);
			type.put("backColor", "#ff0000");
			run("updateCalendarEventType", type);
			IBizObjList types = (IBizObjList)run("getCalendarEventTypes", calendar);
			Assert.Equal("#ff0000", types[0].get("backColor"));

			IBizObj ev = App.bizObjMgr.create("CalendarEvent");
			ev.put("id", new BGuid.Guid());
			ev.put("title", fresh("Kickoff"));
			ev.put("calendarId", calendar);
			ev.put("type.id", type.get("id"));
			ev.put("startTime", new DateTime(2030, 5, 1, 9, 0, 0));
			ev.put("endTime", new DateTime(2030, 5, 1, 10, 0, 0));
			run("updateCalendarEvent", ev);
			FlexiMap range = new FlexiMap();
			range.put("firstDate", new DateTime(2030, 5, 1));
			range.put("lastDate", new DateTime(2030, 5, 2));
			// The range from the first to the second day covers the event on the first day from 9
			// to 10.
			Assert.Equal(ev.get("id"), ((IBizObjList)run("getCalendarEventsInRange", calendar, range))[0].get("id"));
			range.put("firstDate", new DateTime(2030, 5, 2));
			// Starting the range on the second day leaves the event out.
			Assert.Equal(0, ((IBizObjList)run("getCalendarEventsInRange", calendar, range)).numElements);

			// The arguments after the calendar id are null, full details, false and -1, and all of
			// the calendar's events are expected.
			IBizObjList events = (IBizObjList)run("getCalendarEvents", calendar, null, DetailLevel.fullDetails, false, -1);
			Assert.Equal(ev.get("id"), events[0].get("id"));
			IBizObj back = (IBizObj)run("getCalendarEventDetails", ev.get("id"));
			Assert.Equal(new DateTime(2030, 5, 1, 9, 0, 0), back.get("startTime"));
			Assert.Equal(type.get("id"), back.get("type.id"));

			// The event goes before its type. Both lists are then empty.
			run("deleteCalendarEvent", ev.get("id"));
			run("deleteCalendarEventType", type.get("id"));
			Assert.Equal(0, ((IBizObjList)run("getCalendarEvents", calendar, null, DetailLevel.fullDetails, false, -1)).numElements);
			Assert.Equal(0, ((IBizObjList)run("getCalendarEventTypes", calendar)).numElements);
		}

		[Fact]
		public void SlideShowSettingsTravelInItsBody()
		{
			IBizObj show = App.bizObjMgr.create("SlideShow");
			show.put("id", new BGuid.Guid());
			show.put("title", fresh("Show"));
			show.put("treeName", "SlideShow");
			show.put("body", "<img src='a.jpg' />");
			show.put("width", 640);
			run("updateSlideShow", show);

			IBizObj listed = ((IBizObjList)run("getSlideShows")).search("id", show.get("id"));
			// The list shows the settings as a div in front of the body: width 640, with height
			// and slideDelay that were not set showing as 0 and 5000.
			Assert.Equal("<div class='syrorel-slideshow-info' width=\"640\" height=\"0\" slideDelay=\"5000\"></div><img src='a.jpg' />", listed.get("body"));
			IBizObj back = (IBizObj)run("getSlideShowDetails", show.get("id"), true);
			Assert.Equal(640, back.get("width"));
			// The details read with true take the settings back out of the body, leaving the width
			// on the record and the body as saved.
			Assert.Equal("<img src='a.jpg' />", back.get("body"));

			run("deleteSlideShow", show.get("id"));
			// Deleting moves the slide show into the DeletedSlideShow tree rather than removing
			// it.
			Assert.Equal("DeletedSlideShow", detail(show.get("id")).get("treeName"));
		}

		[Fact]
		public void SlidesOfASlideShowKeepTheirTypesFieldsAndOrder()
		{
			IBizObj show = App.bizObjMgr.create("SlideShow");
			show.put("id", new BGuid.Guid());
			show.put("title", fresh("Show"));
			show.put("treeName", "SlideShow");
			run("updateSlideShow", show);
			// flash gets position 2 and image position 1, so the read-back order is image first.
			IBizObj flash = slide("FlashMovieSlideShowSlide", show, 2), image = slide("SimpleImageSlideShowSlide", show, 1);
			flash.put("flashUrl", "/m.swf");
			flash.put("flWidth", 320);
			IBizObj layer = App.bizObjMgr.create("SlideAcrossSlideLayer");
			layer.put("id", new BGuid.Guid());
			layer.put("endLeft", 90);
			layer.put("body", "Hi");
			// The title has an ampersand, double quotes and an apostrophe, to check that it
			// survives being saved and read back twice.
			layer.put("title", "Ferries & \"tours\" O'Hara");
			((IBizObjList)flash.get("layers")).Add(layer);
			image.put("body", "<img src='a.jpg' />");
			run("updateSlideShowSlide", flash);
			run("updateSlideShowSlide", image);

			IBizObjList slides = (IBizObjList)run("getSlideShowSlides", show.get("id"));
			Assert.Equal(new object[] { image.get("id"), flash.get("id") }, new object[] { slides[0].get("id"), slides[1].get("id") });
			// Each slide comes back as the type it was made from.
			Assert.Equal("SimpleImageSlideShowSlide", slides[0].type.Name);
			Assert.Equal("<img src='a.jpg' />", slides[0].get("body"));
			IBizObj back = slides[1];
			Assert.Equal("FlashMovieSlideShowSlide", back.type.Name);
			Assert.Equal(new object[] { 2, "/m.swf", 320 }, new object[] { back.get("pos"), back.get("flashUrl"), back.get("flWidth") });
			IBizObj backLayer = ((IBizObjList)back.get("layers"))[0];
			Assert.Equal(new object[] { "SlideAcrossSlideLayer", layer.get("id"), 90, "Hi", layer.get("title") },
				new object[] { backLayer.type.Name, backLayer.get("id"), backLayer.get("endLeft"), backLayer.get("body"), backLayer.get("title") });
			// The slide as read is saved again unchanged, and the layer title must still match
			// after a second read.
			run("updateSlideShowSlide", back);
			back = ((IBizObjList)run("getSlideShowSlides", show.get("id")))[1];
			Assert.Equal(layer.get("title"), ((IBizObjList)back.get("layers"))[0].get("title"));

			run("deleteSlideShowSlide", image.get("id"));
			run("deleteSlideShowSlide", flash.get("id"));
			Assert.Equal(0, ((IBizObjList)run("getSlideShowSlides", show.get("id"))).numElements);
		}

		/// <summary>A new slide of the type, made as SlideShowSlidesEditorBizProc makes one.</summary>
		static IBizObj slide(string type, IBizObj show, int pos)
		{
			// Slide types come from the SlideShowSlideTypes factory by nickname, and each type
			// makes its own kind of record.
			IBizObj s = ((SlideShow.ISlideShowSlideType)App.factories["SlideShowSlideTypes"].createFromNickName(type)).createBizObj();
			s.put("id", new BGuid.Guid());
			s.put("parentId", show.get("id"));
			s.put("treeName", "SlideShow");
			s.put("pos", pos);
			return s;
		}

		[Fact]
		public void DynamicBizObjInstancesAreStored()
		{
			string typeName = fresh("Dyn");
			IBizObj value = App.bizObjMgr.create("DynamicBizObjValue");
			value.put("id", new BGuid.Guid());
			value.put("companyId", Main);
			value.put("typeName", typeName);
			// The stored instance wraps a StrOptionListOption record under the type name.
			value.put("bizObj", App.bizObjMgr.create("StrOptionListOption"));
			run("updateBizObjInstance", value);

			Assert.Equal(1, ((IBizObjList)run("getDynBizObjInstances", typeName)).numElements);
			// the admin list of the type shows it
			var instances = (Swaf.Gui.BaseBusinessProcess)bizProc("DynBizObjInstancesBizProc", "bizObjType", typeName);
			// The cast to BaseBusinessProcess is what gives access to getSourceBizObjsForParent.
			// With null as the parent, the instance saved above comes first.
			Assert.Equal(value.get("id"), instances.getSourceBizObjsForParent(null)[0].get("id"));
			IBizObj back = (IBizObj)run("getDynBizObjInstance", value.get("id"));
			back.put("typeName", typeName + "2");
			// Changing typeName and saving moves the instance to the list of the new name.
			run("updateBizObjInstance", back);
			Assert.Equal(1, ((IBizObjList)run("getDynBizObjInstances", typeName + "2")).numElements);
			run("deleteBizObjInstance", value.get("id"));
			Assert.Null(run("getDynBizObjInstance", value.get("id")));
		}

		[Fact]
		public void AZenneMexQuizIsKeptAndTakenByAUser()
		{
			IBizObj quiz = App.bizObjMgr.create("Test");
			quiz.put("id", new BGuid.Guid());
			quiz.put("uniqueTitle", fresh("Quiz"));
			quiz.put("treeName", "Test");
			// The quiz is a Test record in the Test tree, and the question is its child.
			quiz.put("subMetaType", "Exam");
			run("updateZenneMex", quiz);
			IBizObj question = App.bizObjMgr.create("YesNoFlowItem");
			question.put("id", new BGuid.Guid());
			question.put("title", fresh("Question"));
			question.put("parentId", quiz.get("id"));
			question.put("treeName", "Test");
			run("updateZenneMexItem", question);

			Assert.NotNull(((IBizObjList)run("getZenneMexs", "Test", true)).search("id", quiz.get("id")));
			Assert.Equal(quiz.get("uniqueTitle"), ((IBizObj)run("getZenneMex", quiz.get("id"), true)).get("title"));
			var items = (ZenneMex.ZenneMexTakeBizRules.TakeListResults)run("getZenneMexItemsForTake", quiz.get("id"), null);
			// For the quiz with its one question, two items are expected.
			Assert.Equal(2, items.Items.numElements);
			Assert.Equal(question.get("title"), ((IBizObj)run("getZenneMexItemDetailsForUserTake", question.get("id"), null)).get("title"));

			IBizObj take = App.bizObjMgr.create("ZenneMexTake");
			take.put("id", new BGuid.Guid());
			take.put("flow.id", quiz.get("id"));
			take.put("user.id", Admin);
			// Saved with false, the take stays uncompleted and is found as the user's open take
			// for the quiz.
			run("updateZenneMexUserTake", take, false);
			Assert.Equal(take.get("id"), ((IBizObj)run("getUncompletedZenneMexUserTake", Admin, quiz.get("id"))).get("id"));
			// The take was saved once already, so it is marked as not new before the second save,
			// which passes true and completes it.
			take.isNew = false;
			run("updateZenneMexUserTake", take, true);
			Assert.Null(run("getUncompletedZenneMexUserTake", Admin, quiz.get("id")));
			// Once completed, it is no longer the open take, and it has an end time.
			Assert.NotNull(((IBizObj)run("getZenneMexUserTake", take.get("id"))).get("endTime"));

			run("deleteZenneMex", quiz.get("id"), "Test");
			Assert.Null(((IBizObjList)run("getZenneMexs", "Test", true)).search("id", quiz.get("id")));
		}

		[Fact]
		public void MediaItemsBecomeArticlesUnderTheirParent()
		{
			IBizObj parent = article(fresh("Album"), null);
			IBizObjList media = App.bizObjMgr.createList("Image");
			media.insertNew().put("name", "beach.jpg");
			media.insertNew().put("name", "hill.jpg");
			// The parent is named by its unique title. Each media item becomes a child article, in
			// list order, titled by the file name with that file as its primary picture.
			run("generateArticleFromMedia", parent.get("uniqueTitle"), media);

			IBizObjList pictures = children(parent.get("id"));
			Assert.Equal(2, pictures.numElements);
			Assert.Equal("beach.jpg", pictures[0].get("title"));
			Assert.Equal("hill.jpg", pictures[1].get("primaryPicture.name"));
		}

		[Fact]
		public void AMediaItemIsReadWithItsImageProperties()
		{
			string name = fresh("pic") + ".png";
			IBizObj img = App.bizObjMgr.create("Image");
			img.put("file.name", name);
			using (System.Drawing.Bitmap bm = new System.Drawing.Bitmap(40, 30))
			using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
			{
				// A 40 by 30 bitmap is written as PNG into memory, so the image read back has a
				// known width.
				bm.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
				img.put("file.data", new Binary(ms.ToArray()));
			}
			run("addImage", "media", img);

			IBizObj item = (IBizObj)run("getMediaItemDetails", "media", name, null);
			Assert.Equal(40, item.get("width"));
			Assert.NotNull(item.get("imageProperties"));
			// The same image, found in the directory list, also gets image properties from
			// getImageFileInfo.
			IBizObj listed = ((IBizObjList)run("getMediaItemsFromDirectory", "media", MediaCache.ImageListType.filesOnly, "")).search("name", name);
			Assert.NotNull(((IBizObj)run("getImageFileInfo", listed)).get("imageProperties"));
		}

		[Fact]
		public void MediaDirectoriesAreEditedOnlyWithMediaManagement()
		{
			INameAddressSupport functions = (INameAddressSupport)App.securityMgr.currentPrincipal.resourceSets.get("AppFunctions");
			// The AppFunctions map belongs to this test's principal. With ReadOnly on
			// MediaCacheManagement, a new directory process offers neither delete nor update.
			functions.put("MediaCacheManagement", Privileges.ReadOnly);
			Swaf.Gui.IBusinessProcess dirs = bizProc("MediaDirectoryBizProc");
			Assert.Equal(Swaf.Gui.ActionAvailability.none, dirs.Actions["DeleteBizObj"].Availability);
			Assert.Equal(Swaf.Gui.ActionAvailability.none, dirs.Actions["UpdateBizObj"].Availability);
			functions.put("MediaCacheManagement", Privileges.Delete);
			// After raising it to Delete, a newly built process enables delete, so the
			// availability follows the privilege held when the process is built.
			Assert.Equal(Swaf.Gui.ActionAvailability.enabled, bizProc("MediaDirectoryBizProc").Actions["DeleteBizObj"].Availability);
		}

		[Fact]
		public void MenusOfASiteControlAreEditedInItsFile()
		{
			Assert.Equal("MainMenu", ((IBizObjList)run("getMenuTypes"))[0].get("id"));
			string dir = System.IO.Path.Combine(TestSite.SiteRoot, "SiteControls"), type = fresh("Menu");
			string file = System.IO.Path.Combine(dir, type + ".ascx");
			// made records whether this test created the folder, so that the finally block removes
			// the folder only in that case.
			bool made = !System.IO.Directory.Exists(dir);
			System.IO.Directory.CreateDirectory(dir);
			try
			{
				// The item comment must not count as an item, so two items are expected, with News
				// nested under Home at depth 1.
				System.IO.File.WriteAllText(file, "<div>\n<saj:Menu id=\"Main\" runat=\"server\"><prisator:MenuItem text=\"Home\" url=\"/\">"
					+ "<!-- a comment in an item --><prisator:MenuItem text=\"News\" url=\"/news\" /></prisator:MenuItem></saj:Menu>\n</div>\n");
				IBizObj info = (IBizObj)run("getMenuDetailsForEditing", type);
				IBizObj menu = ((IBizObjList)info.get("menus"))[0];
				IBizObjList items = (IBizObjList)menu.get("menuItems");
				Assert.Equal("Main", menu.get("id"));
				Assert.Equal(2, items.numElements);
				Assert.Equal(1, items[1].get("depth"));

				items[1].put("unknownAttributes.text", "Stories");
				// A title with quotes and angle brackets has to come back unchanged from the file.
				items[1].put("unknownAttributes.title", "\"Top\" <stories>");
				run("updateMenuForEditing", info);
				IBizObjList back = (IBizObjList)((IBizObjList)((IBizObj)run("getMenuDetailsForEditing", type)).get("menus"))[0].get("menuItems");
				Assert.Equal("Stories", back[1].get("unknownAttributes.text"));
				Assert.Equal("\"Top\" <stories>", back[1].get("unknownAttributes.title"));
				Assert.Equal("Home", back[0].get("unknownAttributes.text"));
				// the markup around the menu stays
				Assert.EndsWith("</saj:Menu>\n</div>\n", System.IO.File.ReadAllText(file));
			}
			finally
			{
				// The menu file is always removed, even when an assert fails.
				System.IO.File.Delete(file);
				if (made)
					System.IO.Directory.Delete(dir);
			}
		}

		[Fact]
		public void ForumThreadsAndPostsFormTheForumTree()
		{
			IBizObj set = forumArticle(fresh("Forum set"), null);
			IBizObj thread = forumArticle(fresh("Thread"), set.get("id"));
			IBizObj post = forumArticle(fresh("Post"), thread.get("id"));

			IBizObjList groups = (IBizObjList)run("getAllCompanyForumSetGroupsForParent");
			// The first group is the root entry whose id is kept in appData. Threads are listed,
			// posts are not.
			Assert.Equal(App.appData.get("ArticleParentDropDown-Root.id"), groups[0].get("id"));
			Assert.NotNull(groups.search("id", thread.get("id")));
			Assert.Null(groups.search("id", post.get("id")));
			FlexiMap options = new FlexiMap();
			options.put("parentId", thread.get("id"));
			options.put("objectTreeName", "Forum");
			options.put("listDetailLevel", DetailLevel.basicDetails);
			// Under the thread, the Forum tree holds its one post.
			Assert.Equal(1, ((IBizObjList)run("getArticles", options, null)).numElements);
		}

		[Fact]
		public void ReaderCommentsAreRelinkedAfterTheForumIsRecounted()
		{
			IBizObj set = forumArticle(fresh("Forum set"), null);
			IBizObj thread = forumArticle(fresh("Thread"), set.get("id"));
			forumArticle(fresh("Post"), thread.get("id"));
			// The thread is deleted, leaving its post uncounted once the forum is recounted.
			run("deleteArticle", thread.get("id"));
			IBizObj story = article(fresh("Story"), null);
			// A comments article titled "Reader Comments" plus the story id, at the forum root, is
			// what the cleanup relinks.
			IBizObj comments = forumArticle("Reader Comments" + story.get("id"), null);

			run("cleanupReaderComments");
			FlexiMap options = new FlexiMap();
			options.put("parentId", set.get("id"));
			options.put("objectTreeName", "Forum");
			options.put("includeSelf", true);
			options.put("includeCounts", true);
			options.put("listDetailLevel", DetailLevel.basicDetails);
			// After the cleanup, the set's second-level count no longer includes the deleted
			// thread's post.
			Assert.Equal(0, ((IBizObjList)run("getArticles", options, null))[0].get("counts.totalL2"));
			IBizObj back = detail(comments.get("id"));
			Assert.Equal("Reader Comments - " + story.get("title"), back.get("title"));
			// The comments article is retitled after the story, and its body becomes a link to the
			// story's page.
			Assert.Equal("<a href='/articles/" + story.get("uniqueTitle") + ".aspx'>Navigate to \"" + story.get("title") + "\"", back.get("body"));
			// a second run relinks only what is misfiled since
			IBizObj story2 = article(fresh("Story"), null);
			IBizObj comments2 = forumArticle("Reader Comments" + story2.get("id"), null);
			run("cleanupReaderComments");
			// The second run leaves the first comments article as it was, and relinks only the new
			// one.
			Assert.Equal(back.get("title"), detail(comments.get("id")).get("title"));
			Assert.Equal("Reader Comments - " + story2.get("title"), detail(comments2.get("id")).get("title"));
		}

		static IBizObj forumArticle(string title, object parentId)
		{
			// Unlike article, this saves straight into the Forum tree with a new id, so titles
			// need not be unique names.
			IBizObj a = App.bizObjMgr.create("Article");
			a.put("id", new BGuid.Guid());
			a.put("title", title);
			a.put("treeName", "Forum");
			a.put("parentId", parentId);
			run("updateArticle", a);
			return a;
		}

		/// <summary>Runs body with the stand-in of outside web sites, serving the files of dir (and more args), as the web proxy.</summary>
		internal static void withWebSites(string dir, Action body, string args = "")
		{
			// Port 0 lets the system pick a free port. The data folder and any extra arguments go
			// on the command line.
			var sites = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono",
				"\"" + System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebStandIn.exe") + "\" --port 0 --data \"" + dir + "\" " + args)
				{ UseShellExecute = false, RedirectStandardOutput = true });
			// The current default proxy is kept so the finally block can put it back.
			System.Net.IWebProxy proxy = System.Net.WebRequest.DefaultWebProxy;
			try
			{
				string listening = sites.StandardOutput.ReadLine();
				System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy("http://127.0.0.1:" + listening.Substring(listening.LastIndexOf(':') + 1));
				body();
			}
			finally
			{
				System.Net.WebRequest.DefaultWebProxy = proxy;
				// The process is stopped and waited for before the data folder, which the caller
				// created, is deleted.
				sites.Kill();
				sites.WaitForExit();
				System.IO.Directory.Delete(dir, true);
			}
		}

		static string site(string dir, string path, string content)
		{
			// Makes the folders for path under dir, writes the content and answers the file's
			// path.
			string file = System.IO.Path.Combine(dir, path);
			System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
			System.IO.File.WriteAllText(file, content);
			return file;
		}

		[Fact]
		public void YoutubeVideosOfAUserBecomeArticles()
		{
			string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), fresh("web")), user = fresh("user"), video = fresh("v");
			string title = fresh("Clip ");
			// The thumbnail is written at the path that matches its url under img.youtube.com.
			System.IO.File.WriteAllBytes(site(dir, "img.youtube.com/vi/" + video + "/default.jpg", ""), Convert.FromBase64String(
				"iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));
			// The user's file lists one video whose thumbnail url points at the file written
			// above.
			site(dir, user + ".xml", "<video_list><video><id>" + video + "</id><title>" + title + "</title><tags>fun clip</tags>"
				+ "<description>A clip</description><thumbnail_url>http://img.youtube.com/vi/" + video + "/default.jpg</thumbnail_url></video></video_list>");
			withWebSites(dir, () =>
			{
				IBizObj config = App.bizObjMgr.create("YoutubeArticleConfig");
				config.put("youTubeAccountName", user);
				config.put("baseArticleUniqueName", fresh("Tube"));
				run("uploadYoutubeArticles", config);

				// The new article is found by the video title with hyphens for spaces, and it
				// takes its summary, keyword and body from the video.
				IBizObj clip = detail(run("getArticleIdFromUniqueTitle", title.Replace(' ', '-'), "Articles"));
				Assert.Equal("A clip", clip.get("summary"));
				Assert.Equal("fun clip", clip.get("keyword"));
				Assert.Contains("youtube.com/v/" + video, (string)clip.get("body"));
				Assert.Equal("User You Tube Videos", detail(clip.get("parentId")).get("title"));

				// An account with no file makes the web program answer a failure, and the rule is
				// expected to fail.
				config.put("youTubeAccountName", fresh("nobody"));
				Assert.Throws<Exception>(() => run("uploadYoutubeArticles", config));
			});
		}

		[Fact]
		public void AForumSiteIsScarfedIntoTheForumTree()
		{
			string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), fresh("web"));
			// The groups page holds one group and one forum with id 7. The forum page is named
			// after that id through $extId$ in forumPageUrl.
			site(dir, "forum.example/index.html", "<h2 class='group' data-type='General'>Talk</h2>"
				+ "<a class='forum' href='f?id=7'>Cars</a><p>About cars</p><span>2024-01-02 10:00</span>");
			site(dir, "forum.example/forum-7.html", "<ul><li class='thread' id='31' by='bob'>Best car<i></i><b>0</b></li></ul>");
			IBizObj scarf = App.bizObjMgr.create("ForumScarfInfo");
			scarf.put("id", fresh("scarf"));
			scarf.put("forumGroupsUrl", "http://forum.example/index.html");
			scarf.put("forumPageUrl", "http://forum.example/forum-$extId$.html");
			scarf.put("groupRegex", "<h2 class='group' data-type='([^']+)'>([^<]+)</h2>");
			scarf.put("forumRegex", "<a class='forum' href='f\\?id=(?<id>\\d+)'>(?<title>[^<]+)</a><p>(?<desc>[^<]*)</p><span>(?<lastPostDate>[^<]*)</span>");
			scarf.put("forumPagesRegex", "page (?<lastPage>\\d+) of");
			scarf.put("threadRegex", "<li class='thread' id='(?<id>\\d+)' by='(?<threadUserId>\\w*)'>(?<title>[^<]+)<i>(?<lastUpdated>[^<]*)</i><b>(?<replies>\\d+)</b>");
			scarf.put("saveRuntimeLocation", System.IO.Path.Combine(dir, "runtime.xml"));
			scarf.put("schedulerRange", "60");
			// Each ignore list is given as a single comma.
			foreach (string ignore in new[] { "ignoreForumGroups", "ignoreForums", "ignoreUsers" })
				scarf.put(ignore, ",");
			withWebSites(dir, () =>
			{
				run("scarfForumSet", scarf);

				string id = (string)scarf.get("id");
				// Unique titles are the scarf id, a digit and an underscore followed by the
				// outside id. For example, the thread 31 is the scarf id plus 3_31 at depth 3, and
				// its forum is the scarf id plus 2_7.
				IBizObj thread = detail(run("getArticleIdFromUniqueTitle", id + "3_31", "Forum"));
				Assert.Equal("Best car", thread.get("title"));
				Assert.Equal(3, thread.get("depth"));
				IBizObj forum = detail(thread.get("parentId"));
				Assert.Equal(id + "2_7", forum.get("uniqueTitle"));
				Assert.Equal("About cars", forum.get("summary"));
				// The run writes its runtime record, which includes totalThreadsFound, to
				// saveRuntimeLocation.
				Assert.Contains("totalThreadsFound", System.IO.File.ReadAllText(System.IO.Path.Combine(dir, "runtime.xml")));
				// its next run is scheduled within the range (minutes)
				var scheduler = (Swaf.Scheduler.IScheduleManager)App.appData["sysObjs-Scheduler"];
				// The task is named scarfForum plus the scarf id, and it is removed so it does not
				// run after the test.
				Assert.NotNull(scheduler.getTask("scarfForum" + id));
				scheduler.removeTask("scarfForum" + id);
			});
		}
	}
}
