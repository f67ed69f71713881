/*
 * These tests start the site once through TestSite.App and check framework behaviour through the
 * public surface it offers: rule execution, macro resolution, background expiration, string
 * replacement, business object lists and cursors, crypto sessions, and ASP.NET controls rendered
 * outside any request. Most tests share the one application object, so its rules, definitions,
 * macros and log are common state. Nested helper classes implement framework interfaces or
 * subclass framework types with fixed behaviour, or expose protected members, so a test can see
 * how the framework calls into them. Observers added through logMessages stay attached to the
 * shared log for the rest of the run.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Linq;
using System.Web.UI;
using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Gui.AspNet2;
using Xunit;

namespace Alronia.Tests
{
	public class FrameworkStartTests
	{
		[Fact]
		public void ApplicationStartsFromTheSiteConfigAndRunsARule()
		{
			// execute reports a failing rule through ExceptionInfo on its results, so a null there
			// means the rule itself ran.
			IResults rc = TestSite.App.ruleMgr.execute("shouldShowCultureSelection", new object[0]);
			Assert.Null(rc.ExceptionInfo);
			// The rule reads the ShouldShowCultureSelection macro that the config sets to false.
			Assert.Equal(false, rc.CallResults);
		}

		[Fact]
		public void AnUnknownRuleNameIsAnsweredWithAnError()
		{
			IResults rc = null;
			// rc is assigned inside the lambda, so it stays null when execute throws; the
			// assertion accepts the error either thrown or carried in ExceptionInfo.
			var ex = Record.Exception(() => rc = TestSite.App.ruleMgr.execute("noSuchRuleAnywhere", new object[0]));
			Assert.True(ex is BadRuleNameException || (rc != null && rc.ExceptionInfo is BadRuleNameException),
				"expected BadRuleNameException, got " + (ex ?? rc.ExceptionInfo));
		}

		[Fact]
		public void MacrosResolveThroughOtherMacrosAndTheStartParameters()
		{
			// $LogFile$ is defined through another macro and the site root given at start, so the
			// result only matches when nested macros are expanded too.
			string logFile = TestSite.App.resMgr.resolve("$LogFile$");
			Assert.Equal(TestSite.SiteRoot + "App_Data/Logs/logInfo.txt", logFile);
			// Text without a $name$ macro comes back unchanged.
			Assert.Equal("no macro here", TestSite.App.resMgr.resolve("no macro here"));
		}

		/// <summary>A node whose check always fails.</summary>
		class FailingNode : IExpireNode
		{
			public void clear() {}
			/// <summary>
			/// Throws on every sweep, so the manager has to carry on past a node whose check fails.
			/// </summary>
			public void check() { throw new InvalidOperationException("check failed"); }
			public INameAddressSupport container { get; set; }
			/// <summary>
			/// Never reports expiry, so the node stays registered for the whole test.
			/// </summary>
			public bool isExpired { get { return false; } }
		}

		/// <summary>A node that expires at its first check.</summary>
		class ExpiringNode : IExpireNode
		{
			/// <summary>
			/// Incremented with Interlocked because the sweeper calls check on its own thread while
			/// the test thread reads the count.
			/// </summary>
			public int Checks;
			public void clear() {}
			public void check() { Interlocked.Increment(ref Checks); }
			public INameAddressSupport container { get; set; }
			public bool isExpired { get { return Checks > 0; } }
		}

		[Fact]
		public void ExpiringNodesAreCheckedWhenAnEarlierNodeFailsItsCheck()
		{
			Assert.NotNull(TestSite.App);
			// The manager type is looked up by name in Cmn's assembly, failing loudly if it is
			// absent, and created with nonPublic true so a non-public constructor can be used.
			Type type = typeof(Cmn).Assembly.GetType("Swaf.ExpirationManager", true);
			object expirer = Activator.CreateInstance(type, true);
			FailingNode failing = new FailingNode();
			ExpiringNode expiring = new ExpiringNode();
			// failing is added before expiring, so a sweep reaches the failing node first.
			type.GetMethod("addItem").Invoke(expirer, new object[] { failing });
			type.GetMethod("addItem").Invoke(expirer, new object[] { expiring });
			// The sweeper checks once a second.
			for (int i = 0; i < 50 && expiring.Checks == 0; i++)
				Thread.Sleep(100);
			// The loop above waits at most 50 × 100 ms = 5 s, about five sweeps, and stops at the
			// first check; expecting exactly 1 also rejects a node checked twice in that time.
			Assert.Equal(1, expiring.Checks);
			// Keeps failing reachable up to here, so it cannot be collected while the sweeps run.
			GC.KeepAlive(failing);
		}

		[Fact]
		public void AnExpiredChangeJournalNodeLetsGoOfItsFileWatchers()
		{
			// A real temporary file gives the node something to watch; it is deleted at the end.
			string file = Path.GetTempFileName();
			WeakReference node = null;
			// Made and cleared on a thread of its own, so no stack frame here still holds it.
			Thread maker = new Thread(() => { var expiring = new ChangeJournalExpireNode(file, "value"); expiring.clear(); node = new WeakReference(expiring); });
			maker.Start();
			maker.Join();
			// Collecting, running finalizers and collecting again also reclaims objects freed only
			// after their finalizers ran; a live reference afterwards means something, such as a
			// watcher's event handler, still holds the cleared node.
			GC.Collect();
			GC.WaitForPendingFinalizers();
			GC.Collect();
			Assert.False(node.IsAlive);
			File.Delete(file);
		}

		[Fact]
		public void ReplacingAKeyThatOverlapsItselfReplacesEachWholeMatch()
		{
			Hashtable replacements = new Hashtable();
			replacements["aa"] = "b";
			// Matches do not overlap: "aa" covers the first two characters of "aaa", the third "a"
			// is left over, giving "ba".
			Assert.Equal("ba", Cmn.replace(replacements, "aaa"));
			replacements["aa"] = "";
			// With an empty replacement the same single match is removed, leaving "a".
			Assert.Equal("a", Cmn.replace(replacements, "aaa"));
		}

		[Fact]
		public void ADateTimeIsMadeFromASingleDateTime()
		{
			DateTime when = new DateTime(2024, 5, 6, 7, 8, 9, 123);
			// The value includes milliseconds, so the created DateTime has to equal the argument
			// exactly, not just to the second.
			Assert.Equal(when, Cmn.createType(typeof(DateTime), new Type[] { typeof(DateTime) }, new object[] { when }, true));
		}

		[Fact]
		public void AnXmlFieldNotYetWrittenKeepsTheValuePutInIt()
		{
			// The node sits over an empty <Category/> element, so the name field has no XML yet;
			// get must return what put stored even before anything is written to the document.
			IBizObjDefinition def = TestSite.App.bizObjMgr.getDefinition("Category");
			var doc = new System.Xml.XmlDocument();
			doc.LoadXml("<Category/>");
			var node = new Swaf.BizObj.xml.XmlDotNetNode((IBizObjField)def.Fields["name"], new Swaf.BizObj.xml.XmlBusinessObject(def, doc.DocumentElement));
			node.put("name", "Teas");
			Assert.Equal("Teas", node.get("name"));
		}

		[Fact]
		public void AUserAgentsVersionsAreReadAlsoUnderACommaDecimalCulture()
		{
			// Windows NT 5.1 maps to "XP".
			Assert.Equal("XP", new UserAgent("Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)").winVersion);
			CultureInfo before = Thread.CurrentThread.CurrentCulture;
			// de-DE uses a comma as the decimal separator, so reading "6.0" or "5.0" with the
			// current culture would misread them; the parsing must not depend on culture.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				UserAgent agent = new UserAgent("Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.0)");
				Assert.Equal(6.0f, agent.ieVersion);
				Assert.Equal("2000", agent.winVersion);
			}
			finally
			{
				// Restored in finally so later tests on this thread run under the original
				// culture.
				Thread.CurrentThread.CurrentCulture = before;
			}
		}

		[Fact]
		public void AVersionedValueReadsItsNewValueAfterItIsWritten()
		{
			// The value is written twice through the indexer and once through
			// INameAddressSupport.put; each read must return the latest write.
			Swaf.Versioning.HashVersioningDictionary dict = new Swaf.Versioning.HashVersioningDictionary();
			dict["greeting"] = "hello";
			Assert.Equal("hello", dict["greeting"]);
			dict["greeting"] = "welcome";
			Assert.Equal("welcome", dict["greeting"]);
			((Swaf.Container.INameAddressSupport)dict).put("greeting", "hi");
			Assert.Equal("hi", dict["greeting"]);
		}

		[Fact]
		public void AConfigFileElementWithANamespacePrefixKeepsItsLocalName()
		{
			string file = Path.GetTempFileName();
			try
			{
				// The prefix x is bound to urn:test, so the element's qualified name and local
				// name differ.
				File.WriteAllText(file, "<config xmlns:x='urn:test'><x:item name='a'/></config>");
				Swaf.Xml.LineInfoXmlDocument doc = new Swaf.Xml.LineInfoXmlDocument();
				doc.Load(file);
				System.Xml.XmlElement item = (System.Xml.XmlElement)doc.DocumentElement.FirstChild;
				// LocalName drops the prefix while Name keeps it.
				Assert.Equal("item", item.LocalName);
				Assert.Equal("x:item", item.Name);
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void ASerializedCursorDeserializesToItsList()
		{
			IBizObjList users = TestSite.App.bizObjMgr.createList("User");
			IBizObj user = TestSite.App.bizObjMgr.create("User");
			user.put("userName", "cursorUser");
			users.Add(user);
			// Only the cursor over the list is serialized; deserializing by its type name must
			// give back an IBizObjList holding the same element.
			Serialization.SerializationInfo info = Serialization.serialize(users.createCursor());
			IBizObjList back = (IBizObjList)Serialization.deserialize(info.TypeName, info.SerialObject);
			Assert.Equal(1, back.numElements);
			Assert.Equal("cursorUser", back[0].get("userName"));
		}

		[Fact]
		public void EachMessageOfATripleDesOrRc2SessionDecryptsInAnotherSessionOfItsKey()
		{
			// Both handlers go through the same steps.
			foreach (Swaf.Crypto.ICryptoHandler handler in new Swaf.Crypto.ICryptoHandler[] { new Swaf.Crypto.TripleDESCryptoHandler(), new Swaf.Crypto.RC2CryptoHandler() })
			{
				object[] key = handler.generateKey();
				Swaf.Crypto.ICrypto session = handler.startCryptoSession(key);
				// A second session on the same key; decrypting the messages in reverse order shows
				// each one decrypts on its own, with no state chained from one message to the
				// next.
				Swaf.Crypto.ICrypto other = handler.startCryptoSession(key);
				string first = session.encrypt("the first message");
				string second = session.encrypt("the second message");
				Assert.Equal("the second message", other.decrypt(second));
				Assert.Equal("the first message", other.decrypt(first));

				foreach (string text in new[] { "the first file", "the second file" })
				{
					MemoryStream file = new MemoryStream();
					// Cast to CryptoStream for FlushFinalBlock, which writes the final padded
					// block; without it the stream would be cut short and fail to decrypt.
					var writer = (System.Security.Cryptography.CryptoStream)session.createCryptoStream(file);
					byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
					writer.Write(bytes, 0, bytes.Length);
					writer.FlushFinalBlock();
					// The same two sessions are reused for each file, so stream encryption must
					// not carry state over from earlier messages or files.
					Stream reader = other.createCryptoStream(new MemoryStream(file.ToArray(), false));
					Assert.Equal(text, new StreamReader(reader).ReadToEnd());
				}
			}
		}

		/// <summary>
		/// Arguments come in id, description pairs, stepping by two; an odd count would index past
		/// the end.
		/// </summary>
		static Swaf.BizObj.IBizObjList DynamicAppFunctions(params string[] idsAndDescriptions)
		{
			Swaf.BizObj.IBizObjList list = TestSite.App.bizObjMgr.createList("DynamicAppFunction");
			for (int i = 0; i < idsAndDescriptions.Length; i += 2)
			{
				// insertNew adds the object to the list as well as returning it.
				Swaf.BizObj.IBizObj obj = list.insertNew();
				obj.put("id", idsAndDescriptions[i]);
				obj.put("description", idsAndDescriptions[i + 1]);
			}
			return list;
		}

		[Fact]
		public void ACursorMovedBackFromTheLastElementReachesBof()
		{
			Swaf.BizObj.IBizObjList list = DynamicAppFunctions("a", "Alpha", "b", "Beta");
			var cursor = new Swaf.BizObj.basic.FullBizObjCursor(list);
			cursor.moveLast();
			int steps = 0;
			// From the last of two elements, one step back reaches the first and a second reaches
			// bof, so two steps are expected; the cap of 10 stops a cursor that never reports bof.
			while (!cursor.bof && steps < 10)
			{
				cursor.movePrevious();
				steps++;
			}
			Assert.True(cursor.bof);
			Assert.Equal(2, steps);
		}

		[Fact]
		public void AnIndexedListFiltersNullFieldsAndForgetsRemovedObjects()
		{
			// The third object's description is set to null, so the filter must pass over a null
			// field without failing.
			Swaf.BizObj.IBizObjList src = DynamicAppFunctions("a", "Alpha", "b", "Beta", "c", "Alpha");
			src[2].put("description", null);
			// "description=alpha" matches "Alpha", so this filter does not depend on case; of a, b
			// and c only a passes, since c's description is now null.
			var indexed = new Swaf.BizObj.basic.IndexedFullBizObjList(src, "id", "description=alpha");
			Swaf.BizObj.IBizObjList asList = indexed;
			Assert.Equal(1, indexed.numElements);
			Assert.Equal("a", asList[0].get("id"));

			// With an empty filter all three objects show in id order, so index 1 is b.
			indexed.Filter = "";
			Swaf.BizObj.IBizObj b = asList[1];
			Assert.Equal("b", b.get("id"));
			// Removing through the indexed list also removes b from src, and resorting must not
			// bring it back: both lists end with 2.
			indexed.Remove(b);
			indexed.Sort = "id";
			Assert.Equal(2, indexed.numElements);
			Assert.Equal(2, src.numElements);
			foreach (Swaf.BizObj.IBizObj obj in src)
				Assert.NotSame(b, obj);
		}

		[Fact]
		public void AMasterBaseListFindsTheBaseObjectOfAMasterMatchAndEmptiesOnClear()
		{
			Swaf.BizObj.IBizObjList master = DynamicAppFunctions("a", "Alpha", "b", "Beta");
			Swaf.BizObj.IBizObjList baseList = DynamicAppFunctions("b", "Beta in base");
			var list = new Swaf.BizObj.MasterBaseBizObjList(Swaf.BizObj.MasterBaseBizObjListDisplayOption.blended,
				master, baseList, null, null);
			// The master's b matches "Beta", but the blended list answers with the base list's
			// object for b, whose own description differs; a has no base object, so the master's a
			// is returned.
			Assert.Same(baseList[0], list.search("description", "Beta"));
			Assert.Same(master[0], list.search("description", "Alpha"));

			// After Clear the list is empty and a search that matched before returns null.
			list.Clear();
			Assert.Equal(0, list.numElements);
			Assert.Null(list.search("description", "Beta"));
		}

		[Fact]
		public void TheParametersDecoratorNamesEveryListedParameter()
		{
			// Parameters are written as name(Type, description) and separated by commas; the comma
			// inside each parenthesis must not split a parameter, so exactly 2 result.
			var deco = new BizRuleParamDecorator("parameters", "pageSize(Int, rows a page), name(String, a title)", null);
			Assert.Equal(2, deco.RuleParams.Count);
			Assert.Equal("pageSize", deco.RuleParams[0].Name);
			Assert.Equal("name", deco.RuleParams[1].Name);
			Assert.Equal("String", deco.RuleParams[1].FactoryType);
		}

		[Fact]
		public void TheBizObjListAddressOfBizObjRulesGivesTheListOfItsRule()
		{
			Assert.NotNull(TestSite.App);
			var doc = new System.Xml.XmlDocument();
			doc.LoadXml("<BizObjRules getBizObjListRule=\"getMenuTypes\"/>");
			// The "bizobjlist" address runs the rule named in getBizObjListRule and returns its
			// list.
			var list = (IBizObjList)new BizObjRules(doc.DocumentElement).get("bizobjlist");
			Assert.Equal("MainMenu", list[0].get("id"));
		}

		[Fact]
		public void AFieldPutThroughBizObjRulesIsReadBack()
		{
			Assert.NotNull(TestSite.App);
			var doc = new System.Xml.XmlDocument();
			doc.LoadXml("<BizObjRules getBizObjDetailRule=\"getFilterSortCriteriaFromSearchTerm\"/>");
			// The detail rule is called with these parameters; "bizobj.filterIsAnd" addresses a
			// field of the bizobj it returns.
			var node = new BizObjRules(doc.DocumentElement) { BizObjDetailRuleParams = new object[] { "term", false } };
			node.put("bizobj.filterIsAnd", true);
			Assert.Equal(true, node.get("bizobj.filterIsAnd"));
		}

		class ThrowingOnStartMonitor : IRuleMonitor
		{
			/// <summary>
			/// Set on completion so the test can wait for a notification delivered on another
			/// thread.
			/// </summary>
			public readonly System.Threading.ManualResetEvent Completed = new System.Threading.ManualResetEvent(false);
			public void ruleEnqueued(System.DateTime enqueueTime, int callId, bool isNewRuleset, string ruleName, object callParams) { }
			/// <summary>
			/// Throws on every start notification.
			/// </summary>
			public void ruleStarted(System.DateTime startTime, int callId, string ruleName, object callParams) { throw new System.InvalidOperationException("monitor failed"); }
			public void ruleCompleted(System.DateTime completeTime, int callId, string ruleName) { Completed.Set(); }
			public void ruleFailed(System.DateTime failTime, int callId, string ruleName, System.Exception errInfo) { }
		}

		[Fact]
		public void AMonitorThatThrowsDoesNotStopLaterNotifications()
		{
			var monitors = new Swaf.BizRule.ThreadedQueue.ThreadedCompositeMonitor();
			var monitor = new ThrowingOnStartMonitor();
			monitors.addMonitor(monitor);
			monitors.ruleStarted(System.DateTime.Now, 1, "someRule", null);
			monitors.ruleCompleted(System.DateTime.Now, 1, "someRule");
			// A notification may arrive on another thread, so this waits up to 5 s instead of
			// checking at once.
			Assert.True(monitor.Completed.WaitOne(5000), "the completion was never delivered");
		}

		static string render(Control c)
		{
			var text = new StringWriter();
			// Renders into a string without a page or request.
			c.RenderControl(new HtmlTextWriter(text));
			return text.ToString();
		}

		[Fact]
		public void ControlsOfOneTypeRenderTheirOwnHtml()
		{
			// Two framework controls of one type (so of one content name), each with its own html, on no page.
			var first = new Swaf.Gui.AspNet2.UserControl { RawHtml = "<p>first</p>" };
			// Each control carries its own markup; both must render their own text although they
			// share a type.
			var second = new Swaf.Gui.AspNet2.UserControl { RawHtml = "<p>second</p>" };
			Assert.Contains("<p>first</p>", render(first));
			Assert.Contains("<p>second</p>", render(second));
		}

		[Fact]
		public void TemplatesWithAServerControlWithoutIdOrAMethodCallInsideAControlAreParsed()
		{
			// The markup holds a server div with no id and a label containing <%=Text%>.
			var content = new HtmlBlockContent();
			new HtmlControlHelper(null, new Swaf.Gui.AspNet2.UserControl()).processContent(content,
				new StringReader("<p>a</p><div runat=\"server\">x</div><asp:Label runat=\"server\" id=\"l\"><%=Text%></asp:Label>"), null);
			// Both server controls are kept, the method call inside the label stays part of it.
			Assert.Equal(2, content.Content.OfType<ServerControlPageContent>().Count());
			// The <%= %> call stays part of the label, so no separate method call entry appears at
			// the top level.
			Assert.Empty(content.Content.OfType<MethodCallPageContent>());
		}

		/// <summary>An observer that keeps the messages of the log entries it is given.</summary>
		class LogMessages : CountingCall
		{
			/// <summary>
			/// A BlockingCollection because the log may call the observer on another thread.
			/// </summary>
			public readonly System.Collections.Concurrent.BlockingCollection<string> Messages = new System.Collections.Concurrent.BlockingCollection<string>();
			/// <summary>
			/// p[0] is the log entry as a dictionary; prefixing "" turns a null message into an
			/// empty string.
			/// </summary>
			public override object call(params object[] p) { Messages.Add("" + ((IDictionary)p[0])["message"]); return null; }

			/// <summary>Whether a message containing the text is logged within five seconds.</summary>
			public bool logs(string text)
			{
				string message;
				// Each take waits up to 5 s for a message; messages that do not match are consumed
				// and dropped, and the search gives up only when none arrive within 5 s.
				while (Messages.TryTake(out message, 5000))
					if (message.Contains(text))
						return true;
				return false;
			}
		}

		static LogMessages logMessages()
		{
			// Each call attaches a new observer to the shared application log; it stays attached
			// after the test.
			var messages = new LogMessages();
			((Swaf.Logging.BaseLog)TestSite.App.Log).addObserver(messages);
			return messages;
		}

		[Fact]
		public void AControlWhoseTemplateRuleFailsLogsTheFailure()
		{
			LogMessages messages = logMessages();
			// The template rule does not exist; rendering must log the failure instead of
			// throwing.
			var control = new Swaf.Gui.AspNet2.UserControl { ID = "ruled", TemplateBizrule = "noSuchTemplateRule" };
			render(control);
			Assert.True(messages.logs("Unable to create the controls of Swaf.Gui.AspNet2.UserControl 'ruled'"));
		}

		/// <summary>A form of one bizobj whose file field is read from an upload control.</summary>
		class UploadForm : BaseBizObjUserControl
		{
			public IBizObj Edited;
			/// <summary>
			/// Always edits the same bizobj, whatever control is passed, and leaves baseCtlId as it
			/// is.
			/// </summary>
			protected override IBizObj getBizObjFromControl(Control ctl, ref string baseCtlId) { return Edited; }
			/// <summary>
			/// Exposes the protected updateBizObjField to the test.
			/// </summary>
			public void update(Control ctl) { updateBizObjField(ctl); }
		}

		[Fact]
		public void AFieldThatCannotTakeItsControlsValueIsLogged()
		{
			// The control's ID "data" names the FileSysFile field to update, which is why both
			// quoted names in the expected message are 'data'.
			LogMessages messages = logMessages();
			// Outside a request the upload control has no posted file to read.
			new UploadForm { Edited = TestSite.App.bizObjMgr.create("FileSysFile") }.update(new System.Web.UI.HtmlControls.HtmlInputFile { ID = "data" });
			Assert.True(messages.logs("Unable to update bizobj field 'data' from control 'data'"));
		}

		/// <summary>A control whose template names a label it builds itself.</summary>
		class LabelHost : Swaf.Gui.AspNet2.UserControl, IParentCreateControlHelper
		{
			/// <summary>
			/// Builds a Label with ID "title" whatever the element content or properties.
			/// </summary>
			public Control createCreate(string elementContent, IDictionary originalProperties) { return new System.Web.UI.WebControls.Label { ID = "title" }; }
		}

		[Fact]
		public void AServerControlCreatedWithoutAnIdPostfixKeepsItsPlainId()
		{
			var host = new LabelHost();
			var content = new HtmlBlockContent();
			new HtmlControlHelper(null, host).processContent(content,
				new StringReader("<asp:Label runat=\"server\" id=\"title\">x</asp:Label>"), null);
			// Creating the controls through the host puts the label it builds into the host's
			// Controls; its ID must stay "title" with nothing appended.
			content.Content.OfType<ServerControlPageContent>().Single().createControls(TestSite.App, host, null, null, new ArrayList());
			Assert.Equal("title", host.Controls.OfType<System.Web.UI.WebControls.Label>().Single().ID);
		}

		/// <summary>An observer that counts the entries it is given.</summary>
		class CountingCall : Swaf.Call.ICall
		{
			public int Calls;
			public string Id { get { return null; } }
			public Swaf.Call.CallParamOption ParamHandling { get; set; }
			public bool WorksWithMultiCall { get { return false; } }
			public object[] CallParams { get; set; }
			public Swaf.Call.CallDistanceType CallDistance { get { return Swaf.Call.CallDistanceType.inDomain; } }
			public string Method { get { return ""; } }
			/// <summary>
			/// Counts calls without locking, so it suits only calls made on one thread.
			/// </summary>
			public virtual object call(params object[] p) { Calls++; return null; }
		}

		[Fact]
		public void ALogObserverKeepsItsConfiguredThresholdOnceStartupIsComplete()
		{
			Assert.NotNull(TestSite.App);
			var observer = new CountingCall();
			// The observer gets entries through LogCall with a threshold of 5.
			var logCall = new Swaf.Logging.LogCall(observer, 5, true);
			logCall.startupComplete();
			logCall.call(new Hashtable { { "isStartup", false }, { "level", 4 } });
			logCall.call(new Hashtable { { "isStartup", false }, { "level", 5 } });
			// After startupComplete only the level 5 entry reaches the observer, so entries below
			// the threshold are dropped.
			Assert.Equal(1, observer.Calls);
		}

		[Fact]
		public void ACallQueuedTwiceRunsEachTimeWithItsOwnParameters()
		{
			Assert.NotNull(TestSite.App);
			var seen = new ArrayList();
			var queue = new Swaf.Call.PollingCallbackQueue();
			// ObjectCall targets seen.Add; CallbackQueueCall queues each call with its own
			// arguments instead of running it.
			var queued = new Swaf.Call.CallbackQueueCall(queue, new Swaf.Call.ObjectCall(seen, "Add"));
			queued.call("first");
			queued.call("second");
			// Nothing reaches seen until the queue is polled; both queued calls then run in order,
			// each with its own argument.
			queue.pollQueue(null, EventArgs.Empty);
			Assert.Equal(new object[] { "first", "second" }, seen.ToArray());
		}

		[Fact]
		public void AFailingCommandTriggerReachesTheCallerAndRunsOnce()
		{
			int runs = 0;
			var action = new Swaf.Gui.GenericAction("colour", true, false, p => { runs++; throw new InvalidOperationException("trigger failed"); }, "blue");
			var command = new Swaf.Gui.Command(null, action, "blue", new Hashtable());
			// The handler's exception must reach the caller of triggerSelection, and runs == 1
			// shows it was not retried.
			Assert.Throws<InvalidOperationException>(() => command.triggerSelection());
			Assert.Equal(1, runs);
		}

		[Fact]
		public void ADisabledActionButtonRendersADisabledButton()
		{
			var page = new Page();
			var button = new Swaf.Gui.AspNet2.ActionButton { ID = "save", Text = "Save", Enabled = false };
			// The button is added to a page before rendering.
			page.Controls.Add(button);
			Assert.Contains("disabled='disabled'", render(button));
		}

		/// <summary>A layout that lets its cells be removed.</summary>
		class RemovableCellLayout : Swaf.Gui.SpreadsheetLayoutAlg
		{
			/// <summary>
			/// Exposes the protected removeCell.
			/// </summary>
			public void remove(Swaf.Gui.Cell cell) { removeCell(cell); }
		}

		/// <summary>A cell in the first row and column with a fixed natural size.</summary>
		class FixedCell : Swaf.Gui.Cell
		{
			readonly NumericPair m_size;
			/// <summary>
			/// Rect(1, 1, 1, 1) puts the cell in row 1, column 1; equal minimum and maximum fix its
			/// size.
			/// </summary>
			public FixedCell(int width, int height) : base(new Rect(1, 1, 1, 1)) { m_size = new NumericPair(width, height); }
			public override NumericPair MinSize { get { return m_size; } }
			public override NumericPair MaxSize { get { return m_size; } }
		}

		[Fact]
		public void ARemovedCellNoLongerSizesItsRowAndColumn()
		{
			var layout = new RemovableCellLayout();
			var wide = new FixedCell(50, 40);
			layout.addCell(new FixedCell(10, 20));
			layout.addCell(wide);
			layout.remove(wide);
			// Only the 10 × 20 cell remains, so column 1 is 10 wide and row 1 is 20 high; had the
			// removed cell still counted, they would be 50 and 40.
			layout.recalc(new Rect(0, 0, 100, 100));
			Assert.Equal(10, layout.getRowCol(Swaf.Gui.RowColType.colType, 1).RowColSize);
			Assert.Equal(20, layout.getRowCol(Swaf.Gui.RowColType.rowType, 1).RowColSize);
		}
	}
}
