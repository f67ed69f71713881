/*
 * TestMail starts one SMTP server process with aiosmtpd on a free loopback port, stores each mail
 * it receives as a file in a temporary maildir, and points the site's SmtpPort macro at it; Find
 * then polls that maildir for a mail containing some text. MessagingTests start the server from
 * their constructor, run rules, scheduled tasks, messaging requests and listeners, and check mail
 * files, database rows or incoming socket connections. Nested messaging systems derive from
 * MessagingSystemBase to count opens and closes, hand out a single message, or fail every publish.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Swaf;
using Swaf.BizObj;
using Swaf.Scheduler;
using Xunit;

namespace Alronia.Tests
{
	/// <summary>
	/// An SMTP server for the tests (Debian's python3-aiosmtpd) on a free port of 127.0.0.1, started once, keeping what it
	/// receives in a maildir; the site's $SmtpPort$ points at it.
	/// </summary>
	public static class TestMail
	{
		/// <summary>
		/// A fresh GUID gives each process its own maildir; the same readonly string also serves as
		/// the lock object in Start.
		/// </summary>
		static readonly string s_dir = Path.Combine(Path.GetTempPath(), "alronia-mail-" + Guid.NewGuid().ToString("N"));
		static Process s_server;

		public static void Start()
		{
			// The lock and the null check make the server start only once, even when several test
			// classes construct at the same time.
			lock (s_dir)
			{
				if (s_server != null)
					return;
				// Binding port 0 makes the OS pick a free port, which is read and then released
				// for the server to bind.
				var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
				free.Start();
				int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
				free.Stop();
				// The Mailbox handler writes each received mail as a file into the maildir at
				// s_dir.
				s_server = Process.Start(new ProcessStartInfo("/usr/bin/python3",
					string.Format("-m aiosmtpd -n -l 127.0.0.1:{0} -c aiosmtpd.handlers.Mailbox \"{1}\"", port, s_dir)) { UseShellExecute = false });
				// stop is registered for both events so the server is killed and the maildir
				// removed however the run ends.
				AppDomain.CurrentDomain.DomainUnload += stop;
				AppDomain.CurrentDomain.ProcessExit += stop;
				// Waits until the maildir's "new" folder exists and the port accepts connections,
				// giving up after about 100 tries of 100 ms, roughly 10 s.
				for (int i = 0; !Directory.Exists(Path.Combine(s_dir, "new")) || !canConnect(port); i++)
				{
					if (i > 100)
						throw new InvalidOperationException("aiosmtpd did not start");
					Thread.Sleep(100);
				}
				((Swaf.Resource.ResourceManager)TestSite.App.resMgr).defineMacro("SmtpPort", port.ToString());
			}
		}

		/// <summary>
		/// Runs on both unload and exit; a second call finds the process gone and the folder
		/// deleted and does nothing.
		/// </summary>
		static void stop(object sender, EventArgs e)
		{
			if (!s_server.HasExited)
				s_server.Kill();
			if (Directory.Exists(s_dir))
				Directory.Delete(s_dir, true);
		}

		static bool canConnect(int port)
		{
			// A connection that opens and closes means the server is listening; a SocketException
			// means not yet.
			try { new System.Net.Sockets.TcpClient("127.0.0.1", port).Close(); return true; }
			catch (System.Net.Sockets.SocketException) { return false; }
		}

		/// <summary>The first mail received (headers and body as sent) that contains the text, waiting up to 10 s for it.</summary>
		public static string Find(string text)
		{
			// The sleep sits in the loop's step, so it follows each round that found nothing;
			// after 100 rounds, about 10 s, null is returned.
			for (int i = 0; i < 100; i++, Thread.Sleep(100))
			{
				// Every file in "new" is read again each round, and the first whose text contains
				// the search string wins.
				string mail = Directory.GetFiles(Path.Combine(s_dir, "new")).Select(File.ReadAllText).FirstOrDefault(m => m.Contains(text));
				if (mail != null)
					return mail;
			}
			return null;
		}
	}

	/// <summary>Mail through the SMTP server and work run by the scheduler.</summary>
	[Collection("database")]
	public class MessagingTests : AdminRuleTests
	{
		public MessagingTests()
		{
			// Each test instance calls Start, but only the first call starts the server.
			TestMail.Start();
		}

		[Fact]
		public void AContactInquiryIsMailedToTheCompany()
		{
			IBizObj c = App.bizObjMgr.create("Contact");
			c.put("companyId", Main);
			c.put("firstName", "Ina");
			// The last name returned by fresh goes into the mail subject, which Find searches for
			// below.
			c.put("lastName", fresh("Quirer"));
			c.put("email", "ina@example.com");
			c.put("phone", "555-0199");
			run("addContactInquiry", c);

			string mail = TestMail.Find("Contact inquiry from Ina " + c.get("lastName"));
			Assert.NotNull(mail);
			// The Mailbox handler records the envelope recipient in an X-RcptTo header, so this
			// checks where the mail was actually delivered.
			Assert.Contains("X-RcptTo: admin@localhost", mail);
			Assert.Contains("Email: ina@example.com", mail);
			Assert.Contains("Phone: 555-0199", mail);
			// The inquiry must also be saved: its phone reads back through getContactDetail by the
			// id it received.
			Assert.Equal("555-0199", ((IBizObj)run("getContactDetail", c.get("id"))).get("phone"));
		}

		/// <summary>
		/// The scheduler is kept in appData under "sysObjs-Scheduler".
		/// </summary>
		static IScheduleManager Scheduler { get { return (IScheduleManager)App.appData["sysObjs-Scheduler"]; } }

		[Fact]
		public void ASavedSiteSyncIsRunByTheSchedulerAtItsTime()
		{
			// This listener plays the remote site; the sync's serverUrl points at its port.
			TcpListener remote = new TcpListener(IPAddress.Loopback, 0);
			remote.Start();
			IBizObj sync = App.bizObjMgr.create("SiteSync");
			sync.put("name", fresh("Sync "));
			sync.put("serverUrl", "127.0.0.1:" + ((IPEndPoint)remote.LocalEndpoint).Port);
			sync.put("direction", "Download");
			// "in 1 sec" schedules a run about one second after saving.
			sync.put("syncMode", "in 1 sec");
			sync.put("localCompanyId", Main);
			sync.put("dataOptions.includeContacts", true);
			try
			{
				run("updateSiteSync", sync);
				// Saving registers a scheduler task named "sync" plus the sync's id.
				Assert.NotNull(Scheduler.getTask("sync" + sync.get("id")));
				// the scheduled doDataSync asks the saved site for its backup
				var accepted = remote.AcceptTcpClientAsync();
				// Allows up to 15 s for the scheduled run to connect; the first line of its
				// request must name /webrm.rem.
				Assert.True(accepted.Wait(15000));
				using (TcpClient c = accepted.Result)
					Assert.Contains("/webrm.rem", new StreamReader(c.GetStream()).ReadLine());
			}
			finally
			{
				remote.Stop();
				// Deleting the sync in finally keeps its scheduled task from outliving the test.
				run("deleteSiteSync", sync.get("id"));
			}
		}

		[Fact]
		public void TheConfiguredLoginIpCheckMarksALoginsAddressesChecked()
		{
			// A unique session key lets the query below find exactly this login's row.
			string key = "s" + Guid.NewGuid().ToString("N");
			var start = new System.Collections.Hashtable();
			start["browserInfo"] = "TestBrowser";
			start["userIP"] = "10.78.0.1";
			IApplication sApp = ((ISessionAppManagement)App).createSessionApplication(key, false, start);
			IBizObj user = App.bizObjMgr.create("User");
			user.put("userName", "admin@main");
			user.put("password", "admin");
			try
			{
				// loginUser runs with the session application as the current app; finally restores
				// the shared one.
				Application.currentApp = sApp;
				Assert.Null(sApp.ruleMgr.execute("loginUser", user).ExceptionInfo);
			}
			finally
			{
				Application.currentApp = App;
			}
			// Right after login the row's addresses are not yet checked.
			Assert.Equal(false, TestSite.Query("SELECT ipsValidated FROM UserLogins WHERE sessionId = @p", key));

			// The assertion right after assumes fireNow has finished the check when it returns.
			Scheduler.getTask("checkForUnvalidatedUserLoginIps").fireNow();
			Assert.Equal(true, TestSite.Query("SELECT ipsValidated FROM UserLogins WHERE sessionId = @p", key));
		}

		[Fact]
		public void AMessageRequestWithACommentInItsConfigIsMailed()
		{
			string name = fresh("Noted ");
			var doc = new System.Xml.XmlDocument();
			// The request XML holds a comment node among its children; $name$ and $email$ are
			// filled from the FlexiMap passed to execute.
			doc.LoadXml("<MessagingDataRequest type=\"Email\" provider=\"Smtp\">" +
				"<!-- a note on this message -->" +
				"<Message>Commented request for $name$</Message>" +
				"<Publish type=\"Queue\" connection=\"Smtp\" destination=\"$email$\" format=\"text\" />" +
				"<Properties><Property name=\"From\">$email$</Property><Property name=\"Subject\">Commented request for $name$</Property></Properties>" +
				"</MessagingDataRequest>");
			var request = new Swaf.DataAccess.Messaging.MessagingDataRequest(doc.DocumentElement, "Messages");
			var info = new Swaf.Container.FlexiMap();
			info.put("name", name);
			info.put("email", "admin@localhost");
			request.execute(info);
			Assert.NotNull(TestMail.Find("Commented request for " + name));
		}

		[Fact]
		public void AMailReplyGoesToTheOriginalsReplyToFromTheAddressItWasSentTo()
		{
			var original = new Swaf.Messaging.EmailMessage();
			original.To = "desk@localhost";
			original.ReplyTo = "ina@example.com";
			// The body starts with an EmailConnection whose host name is built from the SmtpHost
			// and SmtpPort macros, pointing the reply at the test server.
			original.Body = "<EmailConnection><HostName>$SmtpHost$:$SmtpPort$</HostName></EmailConnection>Question";
			string answer = fresh("Answer ");
			new Swaf.Messaging.SmtpMessagingSystem().reply(answer, "", new Swaf.Messaging.EmailMsg(original));
			string mail = TestMail.Find(answer);
			Assert.NotNull(mail);
			// The reply goes to the original's ReplyTo and is sent from the address the original
			// was sent to.
			Assert.Contains("X-RcptTo: ina@example.com", mail);
			Assert.Contains("From: desk@localhost", mail);
		}

		[Fact]
		public void AStringToBizObjFormatterGivenARawStringReadsItsList()
		{
			// The formatter is given a regex match on "Contacts" together with the raw XML string
			// of the list.
			var match = System.Text.RegularExpressions.Regex.Match("Contacts", "(.+)");
			var formatter = new Swaf.DataAccess.Messaging.StringToBizObjDataFormatter(match,
				new object[] { "<Contacts><Contact><firstName>Ina</firstName></Contact></Contacts>" });
			var list = (IBizObjList)formatter.format();
			Assert.NotNull(list);
			Assert.Equal(1, list.numElements);
			Assert.Equal("Ina", list[0].get("firstName"));
		}

		[Fact]
		public void AClonedQueueConnectionKeepsItsScheduleThreadsAndOutputOnly()
		{
			// Positional arguments; per the asserts below, "5 min" is the schedule interval, 7 the
			// maximum threads and 2 the minimum.
			var info = new Swaf.Messaging.QueueConnectionInfo("in", "Queue", "", "", "host", "", "1414", "qm",
				0, 0, 0, "5 min", 7, 2);
			info.OutputOnly = true;
			// Clone must copy these settings and OutputOnly, which is set after construction.
			var clone = (Swaf.Messaging.QueueConnectionInfo)info.Clone();
			Assert.Equal("5 min", clone.ScheduleInterval);
			Assert.Equal(7, clone.MaxThreads);
			Assert.Equal(2, clone.MinThreads);
			Assert.True(clone.OutputOnly);
		}

		/// <summary>A messaging system whose publishing fails, counting its opens and closes.</summary>
		class FailingPublishSystem : Swaf.Messaging.MessagingSystemBase
		{
			/// <summary>
			/// Counts opens and closes, so a test can check that each open is matched by a close.
			/// </summary>
			public int Opened, Closed;
			public override void beginTrans(Swaf.Messaging.IMessagingConnectionInfo connection) { }
			public override void rollback(Swaf.Messaging.IMessagingConnectionInfo connection) { }
			public override void commit(Swaf.Messaging.IMessagingConnectionInfo connection) { }
			protected override Swaf.Messaging.IMessage GetMessage(string source, int timeoutInMS) { return null; }
			protected override Swaf.Messaging.IMessage GetMessage(string source, object correlationID, int timeoutInMS) { return null; }
			protected override Swaf.Messaging.IMessage createMessage(string msgBody, System.Collections.IDictionary messageProperties) { return null; }
			protected override void open(string connectionName) { Opened++; }
			protected override void open(Swaf.Messaging.IMessagingConnectionInfo connection) { Opened++; }
			protected override void close() { Closed++; }
			/// <summary>
			/// Every publish overload throws, so each send fails after the connection is opened.
			/// </summary>
			protected override void publishMessage(Swaf.Messaging.IMessage objMessage, string destination) { throw new InvalidOperationException("queue is down"); }
			protected override void publishMessage(Swaf.Messaging.IMessage objMessage, string destination, string replyDestination, string replyConnection) { throw new InvalidOperationException("queue is down"); }
			protected override void publishReply(Swaf.Messaging.IMessage objMessage, string destination, Swaf.Messaging.IMessage originalMessage) { throw new InvalidOperationException("queue is down"); }
		}

		/// <summary>A messaging system that hands out one message and publishes nothing.</summary>
		class OneMessageSystem : FailingPublishSystem
		{
			public Swaf.Messaging.IMessage Message;
			/// <summary>
			/// Returns the message once and null afterwards, so the listener sees a single message.
			/// </summary>
			protected override Swaf.Messaging.IMessage GetMessage(string source, int timeoutInMS) { var message = Message; Message = null; return message; }
			/// <summary>
			/// Publishing succeeds here, so only the observer fails.
			/// </summary>
			protected override void publishMessage(Swaf.Messaging.IMessage objMessage, string destination) { }
		}

		/// <summary>A message observer whose handling always fails.</summary>
		public class FailingObserver
		{
			public int Calls;
			/// <summary>
			/// Counts each call before failing, so repeated delivery would show up in Calls.
			/// </summary>
			public object handle(object message) { Calls++; throw new InvalidOperationException("the order is not valid"); }
		}

		[Fact]
		public void AnObserverThatFailsOnAMessageRunsOnceForIt()
		{
			var message = new Swaf.Messaging.EmailMessage();
			message.Body = "an order";
			var system = new OneMessageSystem { Message = new Swaf.Messaging.EmailMsg(message) };
			var observer = new FailingObserver();
			var listener = new Swaf.Messaging.MessagingListener(system, "orders", "Smtp", "failed", "");
			listener.addObserver(new Swaf.Call.ObjectCall(observer, "handle"), "", false, null, "none", false);
			// The shared connection's QueueName is saved and put back in finally, so whatever
			// processing does to it does not reach other tests.
			var connection = (Swaf.Messaging.QueueConnectionInfo)App.appData.get("Messaging.Smtp");
			string queueName = connection.QueueName;
			try
			{
				// True means the listener took a message and processed it.
				Assert.True(listener.processSingleMessage());
			}
			finally
			{
				connection.QueueName = queueName;
			}
			// Exactly one call: the failing observer is not run again for the same message.
			Assert.Equal(1, observer.Calls);
		}

		[Fact]
		public void AFailedSendClosesTheConnectionItOpened()
		{
			var system = new FailingPublishSystem();
			var info = new Swaf.Messaging.QueueConnectionInfo("out", "Queue", "", "", "host", "", "1414", "qm");
			// The three send overloads each open a connection and then fail on publish.
			Assert.Throws<InvalidOperationException>(() => system.send("body", "none", "out", "Smtp", "text", new Swaf.Container.FlexiMap()));
			Assert.Throws<InvalidOperationException>(() => system.send("body", "none", info));
			Assert.Throws<InvalidOperationException>(() => system.send((Swaf.Messaging.IMessage)null, info));
			// Three opens matched by three closes: each failed send closes the connection it
			// opened.
			Assert.Equal(3, system.Opened);
			Assert.Equal(3, system.Closed);
		}
	}
}
