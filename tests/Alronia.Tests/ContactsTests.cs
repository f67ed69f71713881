/*
 * Runs the contacts, media, mapping, CRM, social, backup, site-sync and managed-service rules
 * against the shared test database, each test going through the rule calls and reading results
 * back. Several helpers build inputs: map turns name/value pairs into rule parameters, newContact
 * builds an unsaved contact with one primary address, and mediaOriginal writes blank PNGs into the
 * media store. LocalServer and the SalesForce, commerce and WMI helpers answer on loopback ports
 * or through files, so calls that go to outside services can be checked. withCompanySettings
 * changes the cached company in place and puts every old value back in a finally block, so later
 * tests see the original settings.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Security;
using Xunit;
using BGuid = Swaf.BGuid;

namespace Alronia.Tests
{
	/// <summary>The contacts modules (Contacts, SalesForce, Facebook, GoogleMap, MediaCache, BackupRestoreDeploy, ManagedServices) through their rules.</summary>
	[Collection("database")]
	public class ContactsTests : AdminRuleTests
	{
		/// <summary>
		/// Root folder that the media, backup and WMI tests write under; the media cache reads its
		/// originals from the media/originals folder below it.
		/// </summary>
		static readonly string s_mediaStore = TestSite.MediaStore;

		/// <summary>
		/// Binding to port 0 makes the OS pick an unused loopback port; the listener is stopped at
		/// once so a helper server can bind that number itself.
		/// </summary>
		static int freePort()
		{
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			return port;
		}

		/// <summary>
		/// Expects an even count of arguments, alternating name and value; with an odd count the
		/// last name has no value and indexing i + 1 throws. For example, map("a", 1, "b", 2) puts
		/// a=1 and b=2.
		/// </summary>
		static FlexiMap map(params object[] namesAndValues)
		{
			var m = new FlexiMap();
			for (int i = 0; i < namesAndValues.Length; i += 2)
				m.put((string)namesAndValues[i], namesAndValues[i + 1]);
			return m;
		}

		/// <summary>
		/// Asks for up to 10000 contacts of the Main company, so a contact added by a test is
		/// expected to be in the one page returned.
		/// </summary>
		static IBizObjList contactsOfMain()
		{
			return (IBizObjList)run("getContacts", map("companyId", Main, "listDetailLevel", DetailLevel.basicDetails, "pageSize", 10000), null);
		}

		/// <summary>
		/// An HTTP server on 127.0.0.1 standing in for an outside service: answer(method, url, body) gives the
		/// content type and body of the reply. As an HTTP proxy it also takes requests for other hosts (absolute urls).
		/// </summary>
		class LocalServer : IDisposable
		{
			/// <summary>
			/// Bound to loopback only; with port 0 the OS picks the port and Url reports the actual
			/// one.
			/// </summary>
			readonly TcpListener m_listener;
			/// <summary>
			/// Takes method, url and body and returns an array whose element 0 is the Content-Type
			/// and element 1 is the reply body.
			/// </summary>
			readonly Func<string, string, string, string[]> m_answer;

			/// <summary>
			/// The accept loop starts on a background thread in the constructor, so the server is
			/// answering as soon as the object exists and does not keep the test process alive.
			/// </summary>
			public LocalServer(Func<string, string, string, string[]> answer, int port = 0)
			{
				m_answer = answer;
				m_listener = new TcpListener(IPAddress.Loopback, port);
				m_listener.Start();
				new Thread(serve) { IsBackground = true }.Start();
			}

			/// <summary>
			/// Reads the port back from the bound endpoint, so it gives the real number even when
			/// the constructor was given 0.
			/// </summary>
			public string Url { get { return "http://127.0.0.1:" + ((IPEndPoint)m_listener.LocalEndpoint).Port; } }

			/// <summary>
			/// Handles one connection at a time and always replies 200 with Connection: close, then
			/// disposes the client; one request is served per connection.
			/// </summary>
			void serve()
			{
				try
				{
					while (true)
						using (TcpClient c = m_listener.AcceptTcpClient())
						{
							NetworkStream s = c.GetStream();
							string head = "", line;
							// Header lines are read until the first empty line, which ends the
							// HTTP head; the body is read separately below.
							while ((line = readLine(s)).Length > 0)
								head += line + "\n";
							// The request line is "METHOD URL VERSION", so splitting on spaces
							// puts the method in element 0 and the path, or an absolute url when
							// used as a proxy, in element 1.
							string[] request = head.Split(' ');
							int length = 0;
							foreach (string h in head.Split('\n'))
								if (h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
									length = int.Parse(h.Substring(15).Trim());
								else if (h.StartsWith("Expect: 100-continue", StringComparison.OrdinalIgnoreCase))
									s.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"), 0, 25);
							byte[] body = new byte[length];
							// Read can return fewer bytes than asked for, so it is called again
							// until the whole declared length has arrived.
							for (int n = 0; n < length; )
								n += s.Read(body, n, length - n);
							string[] reply = m_answer(request[0], request[1], Encoding.UTF8.GetString(body));
							byte[] rb = Encoding.UTF8.GetBytes(reply[1]);
							// Content-Length is the UTF-8 byte count of the body, not its
							// character count, so replies with non-ASCII text still end in the
							// right place.
							byte[] rh = Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 200 OK\r\nContent-Type: {0}\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n", reply[0], rb.Length));
							s.Write(rh, 0, rh.Length);
							s.Write(rb, 0, rb.Length);
						}
				}
				catch (Exception)
				{
				}
			}

			/// <summary>
			/// Reads a single byte at a time so nothing past the header line is taken from the
			/// stream, leaving the body for the loop above. Carriage returns are dropped; end of
			/// stream returns what was read, or an empty string that ends the header loop.
			/// </summary>
			static string readLine(Stream s)
			{
				StringBuilder b = new StringBuilder();
				int c;
				while ((c = s.ReadByte()) != -1 && c != '\n')
					if (c != '\r')
						b.Append((char)c);
				return b.ToString();
			}

			public void Dispose()
			{
				// Stopping the listener makes the blocked AcceptTcpClient throw, and the catch in
				// serve ends the background thread.
				m_listener.Stop();
			}
		}

		/// <summary>The cached active company (as the rules read it) with some settings changed while the action runs.</summary>
		static void withCompanySettings(Action action, params object[] namesAndValues)
		{
			// The cached company object is changed in place, which is what the rules read, so no
			// save is needed for the settings to take effect.
			IBizObj company = (IBizObj)run("getCachedCompanyInfo", Main);
			// Old values sit at the odd index of each pair, mirroring namesAndValues, so restoring
			// reads old[i + 1] for the name at i.
			object[] old = new object[namesAndValues.Length];
			for (int i = 0; i < namesAndValues.Length; i += 2)
			{
				old[i + 1] = company.get((string)namesAndValues[i]);
				company.put((string)namesAndValues[i], namesAndValues[i + 1]);
			}
			try
			{
				action();
			}
			finally
			{
				// Runs even when the action or an assertion throws, so a failing test does not
				// leave changed settings in the cache for other tests.
				for (int i = 0; i < namesAndValues.Length; i += 2)
					company.put((string)namesAndValues[i], old[i + 1]);
			}
		}

		static IBizObj newContact(string first, string last, string city)
		{
			IBizObj c = App.bizObjMgr.create("Contact");
			c.put("companyId", Main);
			c.put("firstName", first);
			c.put("lastName", last);
			c.put("fileAs", first + " " + last);
			c.put("email", first.ToLower() + "@example.com");
			// The address is added as a new element of the contact's addresses list; the checks on
			// it use addresses.[0] and defaultAddress.
			IBizObj a = c.get("addresses") as IBizObj == null ? ((IBizObjList)c.get("addresses")).insertNew() : null;
			a.put("street1", "1 Main St");
			a.put("city", city);
			a.put("isPrimary", true);
			return c;
		}

		[Fact]
		public void AContactIsAddedReadUpdatedAndDeleted()
		{
			// A six-hex-digit suffix from a fresh GUID keeps the last name unique between runs
			// sharing the database.
			string last = "Tester" + Guid.NewGuid().ToString("N").Substring(0, 6);
			IBizObj c = newContact("Ann", last, "Springfield");
			run("updateContact", c, false);
			object id = c.get("id");

			IBizObj back = (IBizObj)run("getContactDetail", id);
			Assert.False(back.isNew);
			Assert.Equal(last, back.get("lastName"));
			// uniqueTitle is expected to be first and last name joined with no space, for example
			// "AnnTester1a2b3c".
			Assert.Equal("Ann" + last, back.get("uniqueTitle"));
			Assert.Equal(1, ((IBizObjList)back.get("addresses")).numElements);
			Assert.Equal("Springfield", back.get("addresses.[0].city"));
			Assert.Equal("Springfield", back.get("defaultAddress.city"));

			back.put("phone", "555-0100");
			back.put("addresses.[0].city", "Shelbyville");
			run("updateContact", back, false);
			// getContactDetail is called with the id's string form here to check that it accepts
			// that as well as the id object.
			back = (IBizObj)run("getContactDetail", id.ToString());
			Assert.Equal("555-0100", back.get("phone"));
			Assert.Equal("Shelbyville", back.get("addresses.[0].city"));

			Assert.Contains(System.Linq.Enumerable.Cast<IBizObj>(contactsOfMain()), x => id.Equals(x.get("id")));

			run("deleteContact", id);
			// After deletion the detail rule is expected to return a new, empty contact rather
			// than null, so isNew is true and lastName is "".
			back = (IBizObj)run("getContactDetail", id);
			Assert.True(back.isNew);
			Assert.Equal("", back.get("lastName"));
		}

		[Fact]
		public void AContactKeepsItsNumberedTitleWhenSavedAgain()
		{
			string last = "Twin" + Guid.NewGuid().ToString("N").Substring(0, 6);
			run("updateContact", newContact("Ann", last, "Springfield"), false);
			IBizObj twin = newContact("Ann", last, "Springfield");
			run("updateContact", twin, false);
			IBizObj back = (IBizObj)run("getContactDetail", twin.get("id"));
			// The second contact with the same names gets "2" appended to its unique title, since
			// the unsuffixed title is taken by the first.
			Assert.Equal("Ann" + last + "2", back.get("uniqueTitle"));
			// An article is created under the numbered title so the check below can see the title
			// still points to the same article after the contact is saved again.
			IBizObj page = (IBizObj)run("createArticleFromUniqueId", "Articles", "", "Ann" + last + "2", null);
			run("updateArticle", page);

			back.put("phone", "555-0100");
			run("updateContact", back, false);
			Assert.Equal("Ann" + last + "2", back.get("uniqueTitle"));
			Assert.Equal(page.get("id"), run("getArticleIdFromUniqueTitle", "Ann" + last + "2", "Articles"));
		}
	
		/// <summary>
		/// Writes a blank PNG of the given size into the media originals under relPath, making any
		/// folders needed, and returns the full path.
		/// </summary>
		static string mediaOriginal(string relPath, int width, int height)
		{
			string path = Path.Combine(s_mediaStore, "media", "originals", relPath);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			using (Bitmap bm = new Bitmap(width, height))
				bm.Save(path, System.Drawing.Imaging.ImageFormat.Png);
			return path;
		}

		[Fact]
		public void MediaDirectoriesAndTheirItemsAreListed()
		{
			string dir = "d" + Guid.NewGuid().ToString("N").Substring(0, 6);
			mediaOriginal(dir + "/one.png", 40, 30);
			mediaOriginal(dir + "/sub/two.png", 20, 10);
			// A file the filter takes that is no image is left out of the items.
			File.WriteAllText(Path.Combine(s_mediaStore, "media", "originals", dir, "sub", "notes.png"), "no image");

			IBizObjList dirs = (IBizObjList)run("getMediaItemDirectories", "media");
			// The first directory listed is expected to be the root, named "Root".
			Assert.Equal("Root", dirs[0].get("name"));
			// Directory keys are colon-separated paths from the root; dir/sub is ":" + dir +
			// ":sub" with depth 2.
			IBizObj d = dirs.search("keyName", ":" + dir);
			// Only one.png lies directly in dir; two.png is in sub, so fileCount and totalL1 are
			// both 1.
			Assert.Equal(1, d.get("fileCount"));
			Assert.Equal(1, d.get("totalL1"));
			IBizObj sub = dirs.search("keyName", ":" + dir + ":sub");
			Assert.Equal(":" + dir, sub.get("parentName"));
			Assert.Equal(2, sub.get("depth"));

			// deepFiles takes in subfolders too, so both images are listed, named by their path
			// relative to the originals folder.
			IBizObjList items = (IBizObjList)run("getMediaItemsFromDirectory", "media", MediaCache.ImageListType.deepFiles, dir);
			Assert.Equal(2, items.numElements);
			IBizObj one = items.search("name", dir + "/one.png");
			Assert.Equal(40, one.get("width"));
			Assert.Equal(30, one.get("height"));
			// The original now carries its size in its name.
			Assert.True(File.Exists(Path.Combine(s_mediaStore, "media", "originals", dir, "one.40x30.png")));
		}

		[Fact]
		public void MediaDirectoriesAreMadeRenamedAndDeleted()
		{
			string dir = "d" + Guid.NewGuid().ToString("N").Substring(0, 6);
			// A new directory under the root, as MediaDirectoryBizProc makes it.
			IBizObj made = App.bizObjMgr.create("MediaItemDirectory");
			made.put("cacheName", "media");
			made.put("parentName", ":");
			made.put("name", dir);
			run("updateMediaDirectory", made);
			IBizObj listed = ((IBizObjList)run("getMediaItemDirectories", "media")).search("keyName", ":" + dir);

			// Saving a listed directory under a new name renames it; the old key is then expected
			// to be gone.
			listed.put("name", dir + "b");
			run("updateMediaDirectory", listed);
			IBizObjList dirs = (IBizObjList)run("getMediaItemDirectories", "media");
			Assert.Null(dirs.search("keyName", ":" + dir));
			run("deleteMediaDirectory", dirs.search("keyName", ":" + dir + "b"));
			Assert.Null(((IBizObjList)run("getMediaItemDirectories", "media")).search("keyName", ":" + dir + "b"));
		}

		[Fact]
		public void AChartDrawsAColumnPerObjectOfAList()
		{
			string dir = "c" + Guid.NewGuid().ToString("N").Substring(0, 6);
			mediaOriginal(dir + "/one.png", 40, 30);
			mediaOriginal(dir + "/two.png", 20, 10);
			IBizObjList images = (IBizObjList)run("getMediaItemsFromDirectory", "media", MediaCache.ImageListType.filesOnly, dir);

			// A 200 by 120 column chart with one series whose element takes its value from each
			// item's width field and its label from name.
			var chart = new EvvoTo.MsChartBizObjListDisplay { DisplayType = EvvoTo.ChartType.Column, Width = 200, Height = 120 };
			var widths = new EvvoTo.ListFieldSeries { TextField = "name" };
			widths.Items.Add(new EvvoTo.SeriesElement { Text = "width", ValueField = "width" });
			chart.Series.Add(widths);
			// showBizObjs is given the list through a cursor; the null first argument and false
			// last one are passed as they are.
			chart.showBizObjs(null, images.createCursor(), false);
			var html = new StringWriter();
			chart.RenderControl(new System.Web.UI.HtmlTextWriter(html));

			// The image: one column per image, the 40 wide one twice as tall as the 20 wide one.
			string png = System.Text.RegularExpressions.Regex.Match(html.ToString(), "src=\"data:image/png;base64,([^\"]+)\"").Groups[1].Value;
			using (var bm = new Bitmap(new MemoryStream(Convert.FromBase64String(png))))
			{
				Assert.Equal(new Size(200, 120), bm.Size);
				int[] drawn = new int[2];
				for (int x = 0; x < bm.Width; x++)
					for (int y = 0; y < bm.Height; y++)
						if (bm.GetPixel(x, y).ToArgb() != Color.White.ToArgb())
							drawn[x * 2 / bm.Width]++;
				Assert.NotEqual(0, drawn[0] + drawn[1]);
				// Non-white pixels are counted per half; widths 40 and 20 are expected to make one
				// half's count exactly twice the other's, for example 800 and 400.
				Assert.Equal(2 * Math.Min(drawn[0], drawn[1]), Math.Max(drawn[0], drawn[1]));
			}
		}

		[Fact]
		public void AnAddedImageIsShrunkToTheLargestSizeAndScaledPerAdjustment()
		{
			string name = "big" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".png";
			IBizObj img = App.bizObjMgr.create("Image");
			img.put("file.name", name);
			using (Bitmap bm = new Bitmap(1000, 500))
			using (MemoryStream ms = new MemoryStream())
			{
				bm.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
				img.put("file.data", new Binary(ms.ToArray()));
			}
			Assert.Equal(true, run("addImage", "media", img));
			// A 1000 by 500 image is expected to shrink to 800 by 400, the cache's largest size,
			// keeping the 2:1 ratio.
			Assert.Equal(800, img.get("width"));
			Assert.Equal(400, img.get("height"));

			using (Alronia.MediaStream thumb = (Alronia.MediaStream)run("getImage", "images.media.Thumb." + name))
			using (Bitmap bm = new Bitmap(thumb.DataStream))
				Assert.Equal(new Size(100, 50), bm.Size);

			IBizObj details = (IBizObj)run("getImageCacheDetails", "media", true);
			Assert.True(Convert.ToBoolean(details.get("isDefault")));
			Assert.Equal("media", ((IBizObj)run("getCompanyDefaultMediaCache")).get("id"));
			// Sizes are read from the first scaling's adjustments; Medium is 400 wide and
			// "_origional" is expected to be present as spelled.
			IBizObjList sizes = (IBizObjList)details.get("scalings.[0].adjustments");
			Assert.Equal(400, sizes.search("name", "Medium").get("width"));
			Assert.NotNull(sizes.search("name", "_origional"));
		}
	
		[Fact]
		public void ContactTypesKeepTheirMapPin()
		{
			IBizObj type = App.bizObjMgr.create("ContactType");
			// fresh gives a unique name so repeated runs don't clash with types left by earlier
			// runs.
			type.put("name", fresh("Supplier"));
			run("updateContactType", type);
			IBizObj back = ((IBizObjList)run("getContactTypes")).search("id", type.get("id"));
			// A type saved with no pin is expected to get the default MapPin image url.
			Assert.Equal("/img/media/MapPin/default.png", back.get("mapImageUrl"));

			back.put("mapImageUrl", "/img/pins/MapPin/truck.png");
			run("updateContactType", back);
			back = ((IBizObjList)run("getContactTypes")).search("id", type.get("id"));
			// mapImageName is expected to be the file name taken from the end of mapImageUrl.
			Assert.Equal("truck.png", back.get("mapImageName"));
			Assert.Equal("/img/pins/MapPin/truck.png", back.get("mapImageUrl"));

			run("deleteContactType", type.get("id"));
			Assert.Null(((IBizObjList)run("getContactTypes")).search("id", type.get("id")));
		}

		[Fact]
		public void AddressTypesAreArticlesOfTheirOwnTree()
		{
			IBizObj type = App.bizObjMgr.create("AddressType");
			type.put("title", fresh("Warehouse"));
			type.put("mapImageUrl", "/img/media/MapPin/house.png");
			// The pin url is given when saving, and the listed type is expected to carry its file
			// name and the full url.
			run("updateAddressType", type);

			IBizObj back = ((IBizObjList)run("getAddressTypes")).search("id", type.get("id"));
			Assert.Equal("house.png", back.get("mapImageName"));
			Assert.Equal("/img/media/MapPin/house.png", back.get("mapImageUrl"));

			run("deleteAddressType", type.get("id"));
			Assert.Null(((IBizObjList)run("getAddressTypes")).search("id", type.get("id")));
		}

		[Fact]
		public void ContactTypesCanCarryCategories()
		{
			IBizObjList types = (IBizObjList)run("getCategoryAssociableTypes");
			// ContactType is expected among the types that categories can be attached to, under
			// the display name "Contact Type".
			Assert.Equal("Contact Type", types.search("bizObjType", "ContactType").get("displayName"));
			Assert.Equal("Contacts.Gui.AspNet.ContactCategorySetRWDisplay",
				((IBizObj)run("getCategoryAssociableTypeDetails", "ContactType")).get("associatedObjPickerTemplate"));
		}

		[Fact]
		public void AMailMergeSendsEachContactItsOwnMail()
		{
			// Starts the test mail catcher so sent messages can be found by their text below.
			TestMail.Start();
			IBizObj c = newContact("Mel", fresh("Merge"), "Capital City");
			run("updateContact", c, false);

			IBizObj mail = App.bizObjMgr.create("Article");
			// Placeholders are field names between dollar signs, filled per contact; "Hello
			// $firstName$" becomes "Hello Mel".
			mail.put("title", "Hello $firstName$");
			mail.put("body", "Dear $firstName$ $lastName$");
			// With null criteria the merge goes to the contacts of the listing, including the one
			// just saved.
			run("processMailMerge", map("mail", mail, "criteria", null, "listDetailLevel", DetailLevel.basicDetails, "pageSize", 10000));

			// The message is found by its filled body text; its envelope recipient is the
			// contact's email and its sender is the site's admin address.
			string sent = TestMail.Find("Dear Mel " + c.get("lastName"));
			Assert.Contains("Subject: Hello Mel", sent);
			Assert.Contains("X-RcptTo: mel@example.com", sent);
			Assert.Contains("X-MailFrom: admin@site.example", sent);
		}
	
		[Fact]
		public void ScarfingAContactPageAddsTheContactOnce()
		{
			// Two fresh external ids, each answered by the local server with a page holding a
			// different full name.
			string extId = fresh("p"), extId2 = fresh("p");
			using (LocalServer site = new LocalServer((m, url, b) => new string[] { "text/html",
				url == "/people/" + extId ? "<html><h1 class='n'>Rex Scarfield</h1></html>"
				: url == "/people/" + extId2 ? "<html><h1 class='n'>Mary Ann Scarfield</h1></html>" : "<html>none</html>" }))
			{
				IBizObj scarf = App.bizObjMgr.create("ContactScarf");
				scarf.put("id", fresh("scarf"));
				// $extId$ in the url is replaced by the id passed to spiderScarfContact, so each
				// call asks the local server for /people/<id>.
				scarf.put("contactDetailsPageUrl", site.Url + "/people/$extId$");
				// The named group fullName holds the text of the h1, which is split into first and
				// last name.
				scarf.put("baseContactDetailRegex", "<h1 class='n'>(?'fullName'[^<]+)</h1>");
				run("spiderScarfContact", scarf, extId, 0, 0);
				// The same id is spidered twice; the count of new contacts staying at 1 shows the
				// second visit adds nothing.
				run("spiderScarfContact", scarf, extId, 0, 0);

				Assert.Equal(1, scarf.get("runtime.totalNewContactsFound"));
				IBizObj c = (IBizObj)run("getContactDetailFromExtId", extId);
				Assert.Equal("Rex", c.get("firstName"));
				Assert.Equal("Scarfield", c.get("lastName"));
				// the words after the first name make the last name, one space between them
				run("spiderScarfContact", scarf, extId2, 0, 0);
				// For "Mary Ann Scarfield" the first word is the first name and the remaining
				// words, "Ann Scarfield", the last name.
				Assert.Equal("Ann Scarfield", ((IBizObj)run("getContactDetailFromExtId", extId2)).get("lastName"));
			}
		}

		[Fact]
		public void AContactIsSentToSalesForceAndItsRecordUpdated()
		{
			IBizObj c = newContact("Sal", fresh("Force"), "Springfield");
			c.put("companyName", "Acme");
			c.put("phone", "555-0101");
			run("updateContact", c, false);
			// The SalesForce helper listens on a free port, and SALESFORCE_URL points the
			// SalesForce rules at its login url.
			int port = freePort();
			using (var crm = new SalesForceStandIn.SalesForceStandIn(port))
			{
				crm.AddUser("crmuser", "pw");
				Environment.SetEnvironmentVariable("SALESFORCE_URL", SalesForceStandIn.SalesForceStandIn.LoginUrl(port));
				try
				{
					// The contact is sent using the helper's user and password set on the cached
					// company only for this call.
					withCompanySettings(() => run("updateSalesForceContact", run("getContactDetail", c.get("id")), true, false),
						"settings.salesForceUserId", "crmuser", "settings.salesForcePassword", "pw");
					IBizObj contact = (IBizObj)run("getContactDetail", c.get("id"));
					string id = (string)contact.get("salesForceId");
					// The record stored under the id returned by the send is expected to be a
					// Contact with the contact's city and company.
					Assert.Equal("Contact", crm.Record(id)["type"]);
					Assert.Equal("Springfield", crm.Record(id)["City"]);
					Assert.Equal("Acme", crm.Record(id)["Company"]);

					// sent again, the record kept under its id is updated
					contact.put("phone", "555-0102");
					withCompanySettings(() => run("updateSalesForceContact", contact, true, false),
						"settings.salesForceUserId", "crmuser", "settings.salesForcePassword", "pw");
					Assert.Equal("555-0102", crm.Record(id)["Phone"]);
					// a wrong password sends nothing
					contact.put("salesForceId", "");
					withCompanySettings(() => run("updateSalesForceContact", contact, true, false),
						"settings.salesForceUserId", "crmuser", "settings.salesForcePassword", "wrong");
					Assert.Equal("", contact.get("salesForceId"));
				}
				finally
				{
					// Cleared in finally so later tests never reach the helper after it has been
					// disposed.
					Environment.SetEnvironmentVariable("SALESFORCE_URL", null);
				}
			}
		}

		[Fact]
		public void AnAddressIsGeocodedThroughTheMapService()
		{
			// The web proxy passes maps.google.com on to the commerce stand-in's geocoder.
			int port = freePort();
			using (var places = new CommerceStandIn.CommerceStandIn(port))
			{
				// The geocoder answers zip 62704 with latitude 39.78 and longitude -89.65.
				places.AddPlace("62704", 39.78, -89.65);
				string dir = Path.Combine(s_mediaStore, fresh("web"));
				Directory.CreateDirectory(dir);
				// The web sites run with a forward rule sending maps.google.com requests to the
				// helper's port, so geocoding reaches it.
				CmsTests.withWebSites(dir, () =>
				{
					IBizObj c = newContact("Geo", fresh("Coder"), "Springfield");
					c.put("addresses.[0].stateProvince", "IL");
					c.put("addresses.[0].zipCode", "62704");
					// A map key is set on the cached company only while the contact is saved,
					// which is when the address is geocoded.
					withCompanySettings(() => run("updateContact", c, false), "settings.googleMapKey", "k1");
					IBizObj back = (IBizObj)run("getContactDetail", c.get("id"));
					// The coordinates are read back as strings with the helper's decimals.
					Assert.Equal("39.78", back.get("addresses.[0].latitude"));
					Assert.Equal("-89.65", back.get("addresses.[0].longitude"));
				}, "--forward maps.google.com=http://127.0.0.1:" + port);
			}
		}

		[Fact]
		public void CompanySettingsAreSavedAndReadBackByTheCodeUsingThem()
		{
			IBizObj company = (IBizObj)run("getCompany", Main);
			// The clone keeps the settings before the change so the finally block can save them
			// back whatever happens.
			IBizObj before = (IBizObj)company.Clone();
			company.put("settings.analyticsCode", "UA-1234-5");
			company.put("settings.salesForceUserId", "crmuser");
			company.put("settings.facebook.article.showLike", true);
			company.put("settings.facebook.article.likeStyle", "standard");
			company.put("settings.fedex.accountNum", "510087020");
			try
			{
				run("updateCompany", company);
				// Values saved with updateCompany are expected in the cached copy that the rules
				// read, not only in the database.
				IBizObj active = (IBizObj)run("getCachedCompanyInfo", Main);
				Assert.Equal("UA-1234-5", active.get("settings.analyticsCode"));
				Assert.Equal("crmuser", active.get("settings.salesForceUserId"));
				Assert.Equal("510087020", active.get("settings.fedex.accountNum"));
				// an article with no like option of its own shows the button as the company's settings say
				IBizObj article = App.bizObjMgr.create("Article");
				// A fresh id means the article has no like option of its own, so the company's
				// facebook settings decide.
				article.put("id", new BGuid.Guid());
				IBizObj fb = (IBizObj)run("getFacebookLikeitOptions", article, null, null, "article");
				Assert.Equal(true, fb.get("show"));
				Assert.Equal(true, fb.get("showFaces"));
			}
			finally
			{
				run("updateCompany", before);
			}
		}

		[Fact]
		public void TheModulesSettingsDisplaysFollowTheCompanySettings()
		{
			// The settings template is expected to end with the three module displays,
			// comma-separated in this order.
			Assert.EndsWith("SalesForce.Gui.AspNet.CompanySettingsDisplay,GoogleMap.Gui.AspNet.GoogleMapSettingsDisplay,GoogleAnalytics.Gui.AspNet.GoogleAnalyticsDisplay",
				(string)run("getCompanySettingsDisplayTemplate", null, Privileges.Edit, "", ""));
		}

		[Fact]
		public void AnArticleShowsItsLikeButtonAsItsOwnOptionSays()
		{
			IBizObj article = App.bizObjMgr.create("Article");
			article.put("id", new BGuid.Guid());
			article.put("title", "Likeable");
			IBizObj option = App.bizObjMgr.create("FacebookLikitOptions");
			option.put("bizObjId", article.get("id"));
			// A show option of 1 on the article's own like option turns the button on regardless
			// of company settings.
			option.put("bizObjShowOption", 1);
			run("updateBizObjFacebookLikeOption", option);

			IBizObj fb = (IBizObj)run("getFacebookLikeitOptions", article, null, null, "article");
			Assert.Equal(true, fb.get("show"));
			Assert.Equal(1, fb.get("bizObjShowOption"));
			// The open graph tags are expected to carry the article's title and the type passed
			// in.
			Assert.Equal("Likeable", fb.get("tags.title"));
			Assert.Equal("article", fb.get("tags.type"));
			Assert.Equal("button_count", fb.get("layout"));

			// A show option of -1 hides the button; with no meta tags wanted the options rule
			// returns null.
			option.put("bizObjShowOption", -1);
			run("updateBizObjFacebookLikeOption", option);
			Assert.Null(run("getFacebookLikeitOptions", article, null, null, "article"));
			// With alwaysIncludeMetaTags on, options are returned for the meta tags but with show
			// false.
			withCompanySettings(() => Assert.Equal(false, ((IBizObj)run("getFacebookLikeitOptions", article, null, null, "article")).get("show")),
				"settings.facebook.alwaysIncludeMetaTags", true);
		}
	
		[Fact]
		public void ABackupOfTheCompanyRestoresItsContacts()
		{
			IBizObj c = newContact("Bea", fresh("Kup"), "Brockway");
			run("updateContact", c, false);
			IBizObj backup = App.bizObjMgr.create("CompanyBackup");
			backup.put("comments", "before cleanup");
			backup.put("includeContacts", true);
			backup.put("includeUsers", true);
			backup = (IBizObj)run("createCompanyBackup", backup);
			string id = (string)backup.get("id");
			// With contacts and users included, the backup is expected to hold at least two files.
			Assert.True((int)backup.get("filesInBackup") >= 2);
			Assert.NotNull(((IBizObjList)run("getCompanyBackups")).search("id", id));

			run("deleteContact", c.get("id"));
			IBizObj details = (IBizObj)run("getCompanyBackupDetails", id);
			Assert.Equal("before cleanup", details.get("comments"));
			Assert.Equal("main", details.get("origionalBackupCompanies.[0].shortName"));
			((IBizObjList)details.get("restoreCompanies")).Add(run("getCompany", Main));
			run("restoreCompanyBackup", details);
			Assert.Equal(c.get("lastName"), ((IBizObj)run("getContactDetail", c.get("id"))).get("lastName"));
			// the restore deletes and re-adds each user, with the groups written in the backup
			Assert.NotNull(((IBizObjList)run("getUserUserGroups", Admin)).search("name", "Administrators"));

			run("deleteCompanyBackup", id);
			Assert.Null(((IBizObjList)run("getCompanyBackups")).search("id", id));
			// A relative path built from the deleted backup's id is expected to give null rather
			// than details.
			Assert.Null(run("getCompanyBackupDetails", "../../" + id));
		}

		[Fact]
		public void SiteSyncsAreAddedReadChangedAndDeleted()
		{
			IBizObj sync = App.bizObjMgr.create("SiteSync");
			sync.put("name", fresh("Sync"));
			sync.put("serverUrl", "sites.example:8080");
			sync.put("direction", "Download");
			sync.put("syncMode", "Manual");
			sync.put("localCompanyId", Main);
			// lastGoodSync is expected to come back as dataOptions.backupSince when the sync is
			// read.
			sync.put("lastGoodSync", new DateTime(2020, 5, 1, 12, 0, 0));
			sync.put("dataOptions.includeContacts", true);
			run("updateSiteSync", sync);
			Assert.NotNull(((IBizObjList)run("getSiteSyncs")).search("id", sync.get("id")));
			// Checked before this sync is marked primary; the rule is expected to return null
			// here.
			Assert.Null(run("doDataSyncWithPrimarySyncSettings"));

			IBizObj back = (IBizObj)run("getSiteSyncDetail", sync.get("id"));
			Assert.Equal("sites.example:8080", back.get("serverUrl"));
			Assert.Equal(true, back.get("dataOptions.includeContacts"));
			Assert.Equal(new DateTime(2020, 5, 1, 12, 0, 0), back.get("dataOptions.backupSince"));

			// Saving with isPrimarySync true and the direction changed; the new direction is
			// expected to stick.
			back.put("isPrimarySync", true);
			back.put("direction", "Both");
			run("updateSiteSync", back);
			Assert.Equal("Both", ((IBizObj)run("getSiteSyncDetail", sync.get("id"))).get("direction"));

			run("deleteSiteSync", sync.get("id"));
			Assert.Null(((IBizObjList)run("getSiteSyncs")).search("id", sync.get("id")));
		}

		[Fact]
		public void VideoSnapshotsGoToTheVideosHiddenFramesFolder()
		{
			string video = mediaOriginal(fresh("clip") + ".wmv", 2, 2);
			run("getVideoSnapshots", video, 0.0, 4);
			DirectoryInfo frames = new DirectoryInfo(Path.Combine(Path.GetDirectoryName(video), "frames", Path.GetFileName(video) + ".frames"));
			Assert.True(frames.Exists);
		}

		[Fact]
		public void ANewLocalSiteNeedsAStarterDatabaseBackup()
		{
			IBizObj site = App.bizObjMgr.create("CompanySwitchOptions");
			site.put("companyShortName", fresh("local"));
			// The dbbackups folder exists but holds no starter backup, so setup is expected to
			// fail for that reason.
			Directory.CreateDirectory(Path.Combine(s_mediaStore, "dbbackups"));
			Exception e = Assert.Throws<Exception>(() => run("setupNewLocalSite", site));
			// The rule call's exception wraps the SiteSyncSetupFailure as its inner exception,
			// which carries the reason.
			Assert.Equal(BackupRestoreDeploy.SiteSyncSetupFailure.FailureType.CannotFindStarterSiteDbBackupFile,
				((BackupRestoreDeploy.SiteSyncSetupFailure)e.InnerException).FailureReason);
		}
	
		[Fact]
		public void ASubSiteIsClonedIntoANewCompany()
		{
			IBizObj c = newContact("Clo", fresh("Ning"), "Cloneton");
			run("updateContact", c, false);
			IBizObj clone = App.bizObjMgr.create("SiteClone");
			clone.put("companyId", Main);
			clone.put("newCompanyShortName", fresh("cl"));
			clone.put("newCompanyName", "Cloned site");
			// Domain names for the clone are its short name plus ".example".
			clone.put("newCompanyDomainNames", clone.get("newCompanyShortName") + ".example");
			try
			{
				run("cloneSubSite", clone);
			}
			finally
			{
				// The clone's copy of the site pages goes to a folder of the site root.
				string pages = Path.Combine(TestSite.SiteRoot, (string)clone.get("newCompanyShortName"));
				// Deleted in finally so the copied site pages are removed even when cloning
				// throws.
				if (Directory.Exists(pages))
					Directory.Delete(pages, true);
			}
			IBizObj company = (IBizObj)run("getCompanyByShortName", clone.get("newCompanyShortName"));
			Assert.Equal("Cloned site", company.get("name"));
			Assert.Equal(Main, company.get("parentId"));
			Assert.Equal(clone.get("newCompanyShortName") + ".example", company.get("settings.domainNames"));
			// The clone's contacts are listed by the new company's id and are expected to include
			// the contact saved before cloning.
			IBizObjList contacts = (IBizObjList)run("getContacts", map("companyId", company.get("id"), "listDetailLevel", DetailLevel.basicDetails, "pageSize", 10000), null);
			Assert.Contains(System.Linq.Enumerable.Cast<IBizObj>(contacts), x => c.get("lastName").Equals(x.get("lastName")));
		}
	
		[Fact]
		public void ADatabaseIsBackedUpAndRestoredUnderAnotherName()
		{
			IBizObj c = newContact("Dee", fresh("Bak"), "Backupton");
			run("updateContact", c, false);
			string copy = fresh("copy");
			IBizObj info = App.bizObjMgr.create("SqlServerDbInfo");
			// The database name is resolved from the resource macro so the backup is of the
			// database the tests use.
			info.put("dbName", App.resMgr.resolve("$SqlServerDatabase$"));
			info.put("backupLocation", Path.Combine(s_mediaStore, copy + ".bak"));
			Directory.CreateDirectory(s_mediaStore);
			run("backupSqlServerDb", info);
			info.put("dbName", copy);
			run("restoreSqlServerDb", info);
			// Restoring again to the same name, which now exists, is expected to throw.
			Assert.Throws<Exception>(() => run("restoreSqlServerDb", info));

			// The connection string is built from the host and port macros with the copy's name as
			// catalog, to read the restored data directly.
			using (var con = new System.Data.SqlClient.SqlConnection(App.resMgr.resolve("Data Source=$SqlServerHost$,$SqlServerPort$;Initial Catalog=")
				+ copy + ";User ID=sa;Password=sa;Encrypt=false"))
			using (var cmd = new System.Data.SqlClient.SqlCommand("SELECT lastName FROM Contacts WHERE id = @id", con))
			{
				cmd.Parameters.AddWithValue("@id", c.get("id").ToString());
				con.Open();
				Assert.Equal(c.get("lastName"), cmd.ExecuteScalar());
			}
		}

		/// <summary>The host's SQL Server instances and the IIS site's host name bindings, through the WMI stand-in (WMI_STANDIN_FILE).</summary>
		[Fact]
		public void SqlServerInstancesAreListedAndTheSiteBoundToEveryDomainName()
		{
			// The WMI helper reads and writes this XML file, named in WMI_STANDIN_FILE, as its
			// store of namespaces and instances.
			string wmi = Path.Combine(s_mediaStore, fresh("wmi") + ".xml");
			Directory.CreateDirectory(s_mediaStore);
			string prop = "<Instance class='SqlServiceAdvancedProperty'><ServiceName>MSSQL$SALES</ServiceName><SQLServiceType>1</SQLServiceType><PropertyName>{0}</PropertyName><PropertyStrValue>{1}</PropertyStrValue></Instance>";
			// One SQL Server service, instanceID MSSQL10.SALES, plus an IIS site named Alronia
			// with one binding to old.example.
			File.WriteAllText(wmi, "<Wmi><Namespace path='root\\Microsoft\\sqlserver'><Instance class='__namespace'><Name>ComputerManagement</Name></Instance>"
				+ "<Instance class='__namespace'><Name>ComputerManagement10</Name></Instance></Namespace><Namespace path='root\\Microsoft\\sqlserver\\ComputerManagement10'>"
				+ string.Format(prop, "instanceID", "MSSQL10.SALES") + string.Format(prop, "Version", "10.50.1600.1") + string.Format(prop, "SKUNAME", "Express Edition")
				+ "</Namespace><Namespace path='root\\WebAdministration'><Instance class='Site'><Name>Alronia</Name><Bindings><BindingElement><BindingInformation>*:80:old.example</BindingInformation></BindingElement></Bindings></Instance></Namespace></Wmi>");
			Environment.SetEnvironmentVariable("WMI_STANDIN_FILE", wmi);
			var resMgr = (Swaf.Resource.ResourceManager)App.resMgr;
			try
			{
				// The instance is expected to be listed by name SALES with the version and edition
				// given by its properties.
				IBizObj sql = ((IBizObjList)run("getSqlServerInstances"))[0];
				Assert.Equal("SALES", sql.get("instanceName"));
				Assert.Equal("10.50.1600.1", sql.get("version"));
				Assert.Equal("Express Edition", sql.get("edition"));

				// The macro names the IIS site to bind; it must match the site name in the XML
				// file.
				resMgr.defineMacro("IIsSiteName", "Alronia");
				run("setupAllWebSiteDomainNameBindings");
				// The helper rewrites the file, so the bindings are checked in its text: an http
				// binding for localhost, old.example gone.
				string bindings = File.ReadAllText(wmi);
				Assert.Contains("<BindingInformation>*:80:localhost</BindingInformation>", bindings);
				Assert.Contains("<Protocol>http</Protocol>", bindings);
				Assert.DoesNotContain("old.example", bindings);
			}
			finally
			{
				// The macro and variable are reset in finally; without the variable no instances
				// are expected to be listed.
				resMgr.defineMacro("IIsSiteName", "");
				Environment.SetEnvironmentVariable("WMI_STANDIN_FILE", null);
			}
			Assert.Equal(0, ((IBizObjList)run("getSqlServerInstances")).numElements);
		}

		[Fact]
		public void AContactsManagedServicesAreListed()
		{
			BGuid.Guid contactId = new BGuid.Guid();
			IBizObj service = App.bizObjMgr.create("ManagedService");
			service.put("id", new BGuid.Guid());
			service.put("contactId", contactId);
			service.put("type", "WebSite");
			service.put("name", "www.example.com");
			// The service is added straight through the data access call, which is expected to
			// return 1.
			Assert.Equal(1, App.appData.get("DA.ManagedServices.AddManagedService", service));

			IBizObjList services = (IBizObjList)run("getManagedServicesForContact", contactId);
			Assert.Equal("www.example.com", services.search("id", service.get("id")).get("name"));
			// A WebSite service has no display template of its own, so null is expected.
			Assert.Null(run("getManagedServiceDetailsDisplayTemplate", services[0], Privileges.ReadOnly, "", "page"));
			// a service type without rules of its own keeps its basic details and saves them
			Assert.Equal("www.example.com", ((IBizObj)run("getManagedServiceDetails", service.get("id"))).get("name"));
			IBizObj second = App.bizObjMgr.create("ManagedService");
			second.put("id", new BGuid.Guid());
			second.put("contactId", contactId);
			second.put("type", "WebSite");
			second.put("name", "shop.example.com");
			run("updateManagedService", second);
			Assert.Equal("shop.example.com", ((IBizObj)run("getManagedServiceDetails", second.get("id"))).get("name"));
			// The delete goes through the rule manager directly.
			App.ruleMgr.execute("deleteManagedService", second.get("id"));

			App.ruleMgr.execute("deleteManagedService", service.get("id"));
			Assert.Null(((IBizObjList)run("getManagedServicesForContact", contactId)).search("id", service.get("id")));
		}
	}
}
