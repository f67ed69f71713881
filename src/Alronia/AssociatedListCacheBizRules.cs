using System;
using System.Text;
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;

namespace Alronia
{
    public class AssociatedListCacheBizRules : BaseBizRules
    {
        /// <summary>Update the associated list cache with display text for the specified associated bizobjects.</summary>
        /// <param name="bizObjs">Bizobj list containing associated bizobjs like employees or courses.</param>
        /// <param name="fieldName">Field name in associated bizobjs that contains the display text to cache.</param>
        public void updateAssociatedListCacheText(
                IApplication app, IRuleContext context, 
                Swaf.BGuid.Guid associatedId, IBizObjList bizObjs, 
                String fieldName, String colName
            ) 
        {
            StringBuilder sb = new StringBuilder(1024);
            foreach(IBizObj assocObj in bizObjs) {
                sb.Append(assocObj.get(fieldName)).Append(", ");
            }

            // The trailing ", " is trimmed, so items A and B give "A, B". An empty list gives "".
            String displayText = sb.Length == 0 ? "" : sb.ToString(0, sb.Length - 2);

            FlexiMap parms = new FlexiMap();
            parms["bizObjId"] = associatedId;
            parms["colValue"] = displayText;
            parms["colName"] = colName;
            // Update is tried first, and a row is added only when no row was updated. This keeps
            // one cache row per id and column.
            int numAffected = (int)app.appData.get("DA.Alronia.UpdateAssociatedListCache", parms);
            if(numAffected == 0) {numAffected = (int)app.appData.get("DA.Alronia.AddAssociatedListCache", parms);}
        }
    }
}
