using Alronia;

using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.BecComponents;
using Swaf.Container;

namespace ManagedServices
{
    public partial class EmailManagedServiceDetails : IManagedServiceDetails
    {
        public string DetailsDisplayTemplate
        {
            // This service type supplies no display template.
            get { return null; }
        }
    }
}
