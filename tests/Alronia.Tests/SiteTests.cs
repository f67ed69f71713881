using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Xml;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Xunit;
using BGuid = Swaf.BGuid;

namespace Alronia.Tests
{
	/// <summary>The site's jobs, over HTTP against the started site (SiteFixture).</summary>
	[Collection("site")]
	public class SiteTests
	{
		static readonly Guid Admin = new Guid("a0000000-0000-4000-8000-000000000001"), Main = new Guid("c0000000-0000-4000-8000-000000000001");
		readonly SiteFixture m_site;

		public SiteTests(SiteFixture site) { m_site = site; }

		const string Countries = "/PelvotoLiveStreamHandler.aspx?br=getCountries&pvCols=englishName";

		string sessionId(SiteFixture.Answer a)
		{
			return a.Cookies.GetCookies(new Uri("http://127.0.0.1:" + m_site.Port))["ASP.NET_SessionId"].Value;
		}

		[Fact]
		public void SessionStateIsSavedAndRestored()
		{
			// A new session signs in the anonymous user and saves its state under session id + company.
			string id = sessionId(m_site.Get(Countries));
			Assert.Equal("anon", m_site.Sql("SELECT userName FROM SessionState WHERE sessionId = @p0", id + "main"));

			// A browser coming back with a session id whose state was saved gets that state and user back.
			string back = Guid.NewGuid().ToString("N").Substring(0, 24).ToUpper();
			Assert.NotNull(TestSite.App); // a FlexiMap is made through the application's factories
			var state = new FlexiMap();
			state["browserInfo"] = "back " + back;
			var bytes = new MemoryStream();
			new BinaryFormatter().Serialize(bytes, state);
			m_site.Sql("INSERT INTO SessionState (sessionId, userName, lastUpdated, sessionState) VALUES (@p0, 'admin', @p1, @p2)", back + "main", DateTime.UtcNow, bytes.ToArray());
			var cookies = new CookieContainer();
			cookies.Add(new Cookie("ASP.NET_SessionId", back, "/", "127.0.0.1"));
			Assert.Equal(200, m_site.Get(Countries, cookies).Status);
			Assert.Equal(back, sessionId(new SiteFixture.Answer { Cookies = cookies }));
			Assert.Equal(Admin, m_site.Sql("SELECT userId FROM UserLogins WHERE sessionId = @p0 AND browserInfo = @p1", back + "main", "back " + back));
		}

		/// <summary>A rule run on the site through its rule manager for other sites (/webrm.rem), as its seeded admin.</summary>
		object siteRule(string rule, params object[] p)
		{
			IBizObj user = TestSite.App.bizObjMgr.create("User");
			user.put("id", new BGuid.Guid(Admin.ToString()));
			user.put("userName", "admin");
			user.put("companyId", new BGuid.Guid(Main));
			user.put("activeCompanyId", new BGuid.Guid(Main));
			user.put("authenticated", true);
			// The remoting client channel (binary) is the one the framework's remote rule calls register.
			System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Swaf.Call.RemotingRuleMgrCall).TypeHandle);
			string url = "http://127.0.0.1:" + m_site.Port + "/webrm.rem";
			// Mono's remoting client holds a connection per remote call: the 2 allowed to a host are too few.
			System.Net.ServicePointManager.FindServicePoint(new Uri(url)).ConnectionLimit = 100;
			var site = (ISessionAppManagement)Activator.GetObject(typeof(ISessionAppManagement), url);
			IResults r = site.executeRule(Guid.NewGuid().ToString(), false, "admin", user, Guid.NewGuid().ToString(), "en", rule, p, false);
			if (r.ExceptionInfo != null)
				throw new Exception(rule + " failed on the site", r.ExceptionInfo);
			return r.CallResults;
		}

		[Fact]
		public void ArticlesAndProductsShowAtTheirFriendlyUrlsAndTheirDisplayAnswersAWidgetEvent()
		{
			string title = "Page " + Guid.NewGuid().ToString("N").Substring(0, 8), unique = title.Replace(' ', '-');
			IBizObj a = TestSite.App.bizObjMgr.create("Article");
			a.put("id", new BGuid.Guid());
			a.put("companyId", new BGuid.Guid(Main));
			a.put("parentId", new BGuid.Guid("e0000000-0000-4000-8000-000000000001")); // the seeded "Site-News"
			a.put("title", title);
			a.put("body", "<p>About " + title + "</p>");
			siteRule("updateArticle", a);
			IBizObj p = TestSite.App.bizObjMgr.create("eComProduct");
			p.put("id", new BGuid.Guid());
			p.put("title", "Mug " + title);
			p.put("body", "<p>A mug</p>");
			p.put("partId", unique);
			p.put("sellPrice", 12.5m);
			siteRule("updateProduct", p);

			// Each page shows the article or product its friendly url names (by unique title, as the site links them) through its business process.
			string shown = "<h1>" + title + "</h1><div><p>About " + title + "</p></div>";
			Assert.Contains(shown, m_site.Get("/articles/" + unique + ".aspx").Body);
			Assert.Contains(shown, m_site.Get("/articles/Site-News_" + unique + ".aspx").Body);
			Assert.Contains(shown, m_site.Get("/YellowPages/" + unique + ".aspx").Body);
			Assert.Contains(shown, m_site.Get("/Blogs/" + unique + ".aspx").Body);
			Assert.Contains("<h1>Mug " + title + "</h1><div><p>A mug</p></div>", m_site.Get("/products/Mug-" + unique + ".aspx").Body);

			// An event on the article's display (the page state under the friendly url) is answered with its state and
			// the id of the article its business process shows.
			SiteFixture.Answer page = m_site.Get("/articles/" + unique + ".aspx");
			string handler = Regex.Match(page.Body, @"new BizProcCoordinator\('[^']*', '([^']*)'\)").Groups[1].Value;
			SiteFixture.Answer e = m_site.Get(handler + "?pi=articles/" + unique.ToLower() + ".aspx", page.Cookies, null, "<Event id=\"article\" />");
			Assert.True(e.Status == 200, e.ToString());
			Assert.Equal("<AjaxResponse curId=\"" + a.get("id") + "\"><ControlStates><State id=\"article\" fields=\"\"><BizObj /></State></ControlStates></AjaxResponse>", e.Body);
		}

		[Fact]
		public void AViewsTrackedFieldsAreStoredOnceWithTheirBuiltInText()
		{
			// The view as the page localizer tracks it (ServerControlLocalizer) and pages hand it on, twice.
			string name = "view" + Guid.NewGuid().ToString("N");
			IBizObj view = TestSite.App.bizObjMgr.create("UiView");
			view.put("name", name);
			IBizObj field = ((IBizObjList)view.get("fields")).insertNew();
			field.put("fieldName", "|_title|Text");
			field.put("native.text", "Title");
			siteRule("addApplicationView", view);
			siteRule("addApplicationView", view);

			Assert.Equal(1, ((IBizObjList)siteRule("getUiViewControlFields", name)).numElements);
			IBizObjList texts = (IBizObjList)siteRule("getUiViewTranslationTexts", new BGuid.Guid("f0000000-0000-4000-8000-000000000001"));
			Assert.Equal("Title", texts.search("viewName", name).get("trans.text"));
		}

		[Fact]
		public void FriendlyUrlsAreRewrittenAlsoUnderACompanySitePath()
		{
			// rss/ID.aspx is answered by std/Rss.aspx.
			SiteFixture.Answer rss = m_site.Get("/rss/Site-News.aspx");
			Assert.True(rss.Body.Contains("<title>Site News</title>"), rss.ToString());

			// The seeded company of host newgui.localhost has the site path /NewGui.
			string host = m_site.NewGuiHost;
			Assert.Contains("Requested URL: /NewGui/std/ArticleView.aspx", m_site.Get("/articles/a1.aspx", host: host).Body);
			// Any other page path gets the site path in front.
			Assert.Contains("Requested URL: /NewGui/rss.aspx", m_site.Get("/rss.aspx", host: host).Body);
			// so does a page right under img, whose name is no company's short name
			Assert.Contains("Requested URL: /NewGui/img/a.aspx", m_site.Get("/img/a.aspx", host: host).Body);
		}

		[Fact]
		public void TheLiveStreamHandlerAnswersGridDataFromARule()
		{
			SiteFixture.Answer a = m_site.Get(Countries);
			Assert.True(a.Status == 200, a.ToString());
			Assert.Contains("<data total=\"7\">", a.Body);
			Assert.Contains("<e xi=\"6\" xk=\"US\" englishName=\"United States\" />", a.Body);
		}
	

		[Fact]
		public void RequestHandlerAnswersABusinessProcessEvent()
		{
			// The page (NewGui/std under the company's site path) puts its business processes into the session's
			// page state; the event names one of them and its method.
			string host = m_site.NewGuiHost;
			var cookies = m_site.Get("/std/AfterExternalCheckoutPaymentInfo.aspx", host: host).Cookies;
			SiteFixture.Answer a = m_site.Get("/AjaxRequestHandler.aspx?pi=std/afterexternalcheckoutpaymentinfo.aspx", cookies, host, "<Event id=\"checkout\" event=\"startWizard\" />");
			Assert.True(a.Status == 200, a.ToString());
			Assert.Equal("<AjaxResponse><ControlStates /></AjaxResponse>", a.Body);
			Assert.Equal(500, m_site.Get("/AjaxRequestHandler.aspx?pi=std/none.aspx", cookies, host, "<Event id=\"checkout\" event=\"startWizard\" />").Status);
			// A method that names none of the process's actions is not called.
			Assert.Equal(500, m_site.Get("/AjaxRequestHandler.aspx?pi=std/afterexternalcheckoutpaymentinfo.aspx", cookies, host, "<Event id=\"checkout\" event=\"setupRuleNames\" />").Status);
		}

		[Fact]
		public void RestServicesAnswerThroughTheDispatcher()
		{
			SiteFixture.Answer groups = m_site.Get("/rest/companyUserGroups");
			Assert.True(groups.Status == 200, groups.ToString());
			Assert.StartsWith("application/json", groups.Type);
			Assert.Contains("\"bizObjType\":\"UserGroup\"", groups.Body);
			Assert.Contains("\"name\":\"Anonymous\"", groups.Body);
			Assert.Contains("\"baseTitle\":\"Site News\"", m_site.Get("/rest/article/Site-News").Body);
			// A named parameter that names a decorator adds its part to the reply.
			SiteFixture.Answer stats = m_site.Get("/rest/siteSyncs?stats=all");
			Assert.StartsWith("{\"data\":{\"resourceUrl\":", stats.Body);
			Assert.Contains(",\"stats\":{\"elapsedTime\":", stats.Body);
			Assert.Equal(404, m_site.Get("/rest/nosuch").Status);
		}
	

		[Fact]
		public void RssAnswersTheSeededChannel()
		{
			SiteFixture.Answer a = m_site.Get("/rss.aspx?id=Site-News");
			Assert.True(a.Status == 200, a.ToString());
			var rss = new XmlDocument();
			rss.LoadXml(a.Body);
			Assert.Equal("Site News", rss.SelectSingleNode("/rss/channel/title").InnerText);
			XmlNodeList items = rss.SelectNodes("/rss/channel/item");
			Assert.Equal(2, items.Count);
			Assert.Equal("http://127.0.0.1:" + m_site.Port + "/articles/Site-News_First-products.aspx", items[0].SelectSingleNode("link").InnerText);
			Assert.Equal("The site is open", items[1].SelectSingleNode("description").InnerText);
		}

		[Fact]
		public void FileAndImageHandlersServeAFileAndAScaledImage()
		{
			string name = "t" + Guid.NewGuid().ToString("N");
			string appData = Path.Combine(TestSite.SiteRoot, "App_Data");
			string cache = Path.Combine(appData, "FileSys", "main", name), media = Path.Combine(appData, "Media", "media");
			try
			{
				// The file-system cache "name" of the company "main", folder docs.
				Directory.CreateDirectory(Path.Combine(cache, "docs"));
				File.WriteAllText(Path.Combine(cache, "docs", "note.txt"), "note " + name);
				SiteFixture.Answer file = m_site.Get("/filesys/" + name + "/docs/note.txt");
				Assert.True(file.Status == 200, file.ToString());
				Assert.Equal("note " + name, file.Body);
				Assert.Equal(404, m_site.Get("/filesys/" + name + "/docs/none.txt").Status);
				Assert.Contains("\"fileUrl\":\"/filesys/main/" + name + "/docs/note.txt\"", m_site.Get("/rest/fileSysFiles?cacheName=" + name + "&baseDirectory=docs").Body);

				// An original of the media cache "media", served at its Thumb size (100 x 100 at most).
				Directory.CreateDirectory(Path.Combine(media, "originals"));
				using (var bmp = new Bitmap(300, 200))
					bmp.Save(Path.Combine(media, "originals", name + ".png"), ImageFormat.Png);
				SiteFixture.Answer image = m_site.Get("/img/media/Thumb/" + name + ".png.image");
				Assert.True(image.Status == 200 && image.Type == "image/png", image.ToString());
				using (var thumb = new Bitmap(new MemoryStream(image.Data)))
					Assert.Equal(new Size(100, 67), thumb.Size);
			}
			finally
			{
				Directory.Delete(cache, true);
				foreach (string f in Directory.GetFiles(media, name + ".png", SearchOption.AllDirectories))
					File.Delete(f);
			}
		}
	}
}
