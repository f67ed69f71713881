/*
 * Adapts the base message resolver so that values are first applied by the application's resource
 * manager, which reads them through a dictionary wrapper; a null value source returns the message
 * untouched.
 */
using Swaf.Container;

namespace Swaf.Messaging{public class TextMessageResolver : BaseMessageResolver
    {
        public TextMessageResolver()
        {}

        // Formats using the resource manager, then runs BaseMessageResolver's $(key)$ resolution
        public override string format(string baseMessage, INameAddressSupport info)
        {
            if(info == null)
                return baseMessage;
            
            string formattedByResolver = Application.currentApp.resMgr.resolve(baseMessage, new NameAddressSupportDictionaryWrapper(info));

            return base.format(formattedByResolver, info);
        }
    }
}
