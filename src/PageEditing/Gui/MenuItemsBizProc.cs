/*
 * Edits menu items held only in the in-memory source list, with no rules named, and matches them
 * by their "rid" value. Saving an existing item updates it, and if its type changed a
 * type-specific builder rebuilds it. Saving a new item inserts it and renumbers every item's row.
 */
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Security;
using System.Text.RegularExpressions;

namespace PageEditing.Gui
{
    public class MenuItemsBizProc : BaseBusinessProcess
    {
        public MenuItemsBizProc(ActiveBizProc procState) : base(procState) { }

        protected static Regex s_titleCheck = new Regex(@"#&lt;#div style='margin-left:(\d+)px'#&gt;#(?'text'.*?)#&lt;#/div#&gt;#");

        protected override void setupRuleNames()
        {
        }

        public override Privileges CurrentEditPrivilege
        {
            get { return base.CurrentPrincipal.getPrivilege("AppFunctions.ManageCompanyConfiguration"); }
        }

        public override IBizObj createNewBizObj()
        {
            IBizObj ret = base.createNewBizObj();
            // The rid is the list count at creation, so with three items the new one gets 3.
            ret.put("rid", this.SourceBizObjs.numElements);
            return ret;
        }

        public override IResults updateBizObj(IBizObj obj, bool callAfterUpdate)
        {
            bool found = false;

            int rid = (int)obj.get("rid");
            for (int i = 0; i < this.SourceBizObjs.numElements; i++)
                if ((int)this.SourceBizObjs[i].get("rid") == rid)
                {
                    if (obj.isDirty("type"))
                    {
                        // The builder is looked up by the new type name and returns a replacement
                        // object, which takes the old one's place in the list; the rest of the
                        // method then works on the replacement.
                        IMenuItemBuilder builder = Application.globalApp.factories["MenuItemBuilders"].createFromNickName((string) obj.get("type"), new object[0]) as IMenuItemBuilder;
                        IBizObj newObj = builder.changeTypeOfBizObj(this.App,
                            obj,
                            (string)obj.get("type"));
                        this.SourceBizObjs[i] = newObj;
                        this.SourceBizObjs.refresh();
                        obj = newObj;
                    }
                    found = true;
                    break;
                }

            if (!found)
            {
                if (Cmn.IsEmpty(obj.get("row")))
                    this.SourceBizObjs.Add(obj);
                else
                    this.SourceBizObjs.Insert(int.Parse(obj.get("row").ToString()), obj);
                // Rows are renumbered 0, 1, 2 in list order so they match positions after the
                // insert.
                int row = 0;
                foreach (IBizObj newObj in this.SourceBizObjs)
                    newObj.put("row", row++);
            }

            // When the text matches s_titleCheck, only the captured 'text' group is kept.
            string txt = (string)obj.get("text");
            Match m = s_titleCheck.Match(txt);
            if (m.Success)
                obj.put("text", m.Groups["text"].Value);

            return null;
        }
    }
}
