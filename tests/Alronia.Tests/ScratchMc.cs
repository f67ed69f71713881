using System;
using System.IO;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Xunit;
namespace Alronia.Tests
{
	[Collection("database")]
	public class ScratchMc
	{
		[Fact]
		public void Print()
		{
			IApplication App = TestSite.App;
			var user = App.bizObjMgr.create("User"); user.put("activeCompanyId", new Swaf.BGuid.Guid("c0000000-0000-4000-8000-000000000001"));
			App.securityMgr.currentPrincipal = App.securityMgr.createPrincipal("admin", user, null);
			FlexiMap o = new FlexiMap(); o["listDetailLevel"] = DetailLevel.Expanded; o["pagesize"] = 200; o["companyId"] = user.get("activeCompanyId");
			IBizObjList contacts = (IBizObjList)App.ruleMgr.execute("getContacts", o, null).CallResults;
			var cur = contacts.createCursor();
			int n = 0; while (!cur.eof) { n++; cur.moveNext(); }
			IBizObjList page = App.bizObjMgr.createList("Contact");
			IBizObj c = App.bizObjMgr.create("Contact"); c.put("lastName", "X"); page.Add(c);
			StringWriter sw = new StringWriter(); page.getXml("setOnly", sw);
			File.AppendAllText("/tmp/mc/dbg.txt", "count=" + contacts.numElements + " cursor=" + n + " xml=" + sw + "\n");
		}
	}
}
