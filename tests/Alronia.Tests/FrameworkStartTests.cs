using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Threading;
using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Xunit;

namespace Alronia.Tests
{
	public class FrameworkStartTests
	{
		[Fact]
		public void ApplicationStartsFromTheSiteConfigAndRunsARule()
		{
			IResults rc = TestSite.App.ruleMgr.execute("shouldShowCultureSelection", new object[0]);
			Assert.Null(rc.ExceptionInfo);
			// The rule reads the ShouldShowCultureSelection macro that the config sets to false.
			Assert.Equal(false, rc.CallResults);
		}

		[Fact]
		public void AnUnknownRuleNameIsAnsweredWithAnError()
		{
			IResults rc = null;
			var ex = Record.Exception(() => rc = TestSite.App.ruleMgr.execute("noSuchRuleAnywhere", new object[0]));
			Assert.True(ex is BadRuleNameException || (rc != null && rc.ExceptionInfo is BadRuleNameException),
				"expected BadRuleNameException, got " + (ex ?? rc.ExceptionInfo));
		}

		[Fact]
		public void MacrosResolveThroughOtherMacrosAndTheStartParameters()
		{
			string logFile = TestSite.App.resMgr.resolve("$LogFile$");
			Assert.Equal(TestSite.SiteRoot + "App_Data/Logs/logInfo.txt", logFile);
			Assert.Equal("no macro here", TestSite.App.resMgr.resolve("no macro here"));
		}

		/// <summary>A node whose check always fails.</summary>
		class FailingNode : IExpireNode
		{
			public void clear() {}
			public void check() { throw new InvalidOperationException("check failed"); }
			public INameAddressSupport container { get; set; }
			public bool isExpired { get { return false; } }
		}

		/// <summary>A node that expires at its first check.</summary>
		class ExpiringNode : IExpireNode
		{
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
			Type type = typeof(Cmn).Assembly.GetType("Swaf.ExpirationManager", true);
			object expirer = Activator.CreateInstance(type, true);
			FailingNode failing = new FailingNode();
			ExpiringNode expiring = new ExpiringNode();
			type.GetMethod("addItem").Invoke(expirer, new object[] { failing });
			type.GetMethod("addItem").Invoke(expirer, new object[] { expiring });
			// The sweeper checks once a second.
			for (int i = 0; i < 50 && expiring.Checks == 0; i++)
				Thread.Sleep(100);
			Assert.Equal(1, expiring.Checks);
			GC.KeepAlive(failing);
		}

		[Fact]
		public void ReplacingAKeyThatOverlapsItselfReplacesEachWholeMatch()
		{
			Hashtable replacements = new Hashtable();
			replacements["aa"] = "b";
			Assert.Equal("ba", Cmn.replace(replacements, "aaa"));
			replacements["aa"] = "";
			Assert.Equal("a", Cmn.replace(replacements, "aaa"));
		}

		[Fact]
		public void AUserAgentsVersionsAreReadAlsoUnderACommaDecimalCulture()
		{
			Assert.Equal("XP", new UserAgent("Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)").winVersion);
			CultureInfo before = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				UserAgent agent = new UserAgent("Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.0)");
				Assert.Equal(6.0f, agent.ieVersion);
				Assert.Equal("2000", agent.winVersion);
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = before;
			}
		}

		[Fact]
		public void AVersionedValueReadsItsNewValueAfterItIsWritten()
		{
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
				File.WriteAllText(file, "<config xmlns:x='urn:test'><x:item name='a'/></config>");
				Swaf.Xml.LineInfoXmlDocument doc = new Swaf.Xml.LineInfoXmlDocument();
				doc.Load(file);
				System.Xml.XmlElement item = (System.Xml.XmlElement)doc.DocumentElement.FirstChild;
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
			Serialization.SerializationInfo info = Serialization.serialize(users.createCursor());
			IBizObjList back = (IBizObjList)Serialization.deserialize(info.TypeName, info.SerialObject);
			Assert.Equal(1, back.numElements);
			Assert.Equal("cursorUser", back[0].get("userName"));
		}
	}
}
