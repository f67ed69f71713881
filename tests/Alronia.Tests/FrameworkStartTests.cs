using Swaf;
using Swaf.BizRule;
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
	}
}
