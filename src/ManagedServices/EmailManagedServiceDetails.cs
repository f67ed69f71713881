using Alronia;

using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;

namespace ManagedServices
{
    public partial class EmailManagedServiceDetails : IManagedServiceDetails
    {
        // No e-mail service rules exist, so no rule names are supplied either.
        public string GetDetailsBizRule { get { return null; } }
        public string UpdateBizRule { get { return null; } }
        public string DeleteBizRule { get { return null; } }

        public string DetailsDisplayTemplate
        {
            // This service type supplies no display template.
            get { return null; }
        }
    }
}
