/*
 * Reads the MediaCacheOptions config element and keeps its one option,
 * resizeOriginalToLargestSizing. registerForConfig hooks a nested handler to that element. When
 * the element is processed, the handler checks its attributes and pushes the parsed value back
 * into the partner, which exposes it through a read-only property. Until then, or if the element
 * is absent, the option stays true.
 */
using Swaf.Config;
using Swaf;

namespace MediaCache
{
    public class MediaCacheConfigPartner : IConfigPartner
    {
#region config_handler_class

        public class MediaCacheOptionsConfigHandler : ConfigHandler
        {
            public MediaCacheOptionsConfigHandler(MediaCacheConfigPartner mgr)
            {
                m_mgr = mgr;
            }

            public override void executeBefore(IConfigElement configInfo)
            {
                // Attributes are checked against s_validOptions before any value is read.
                configInfo.checkIllegalAttributes(s_validOptions);

                // A missing attribute counts as "True", which matches the field's default.
                bool resize = Cmn.IsTrue(configInfo.getAttribute("resizeOriginalToLargestSizing", "True"));
                m_mgr.setResizingOption(resize);
            }

#region private_data

            protected MediaCacheConfigPartner m_mgr;
            private static string[] s_validOptions = new string[] { "resizeOriginalToLargestSizing" };

#endregion // private_data

        }

#endregion // config_handler_class

#region public_members

        public MediaCacheConfigPartner(IApplication app)
        {
        }

        public bool ResizeOriginalToLargestSizing
        {
            get 
            { 
                return m_resizeOriginalToLargestSizing; 
            }
        }

#endregion // public_members

#region internal_members

        /// <summary>
        /// Internal, so only code in this assembly, the nested handler included, can change the
        /// option.
        /// </summary>
        internal void setResizingOption(bool resize)
        {
            m_resizeOriginalToLargestSizing = resize;
        }

#endregion // internal_members

#region IConfigPartner Members

        public void registerForConfig(Swaf.Config.IConfigManager config)
        {
            config.registerHandler("...<MediaCacheOptions>", 
                new MediaCacheConfigPartner.MediaCacheOptionsConfigHandler(this));
        }

        public void checkConfigStatus()
        {
        }

#endregion

#region protected_members

        protected bool m_resizeOriginalToLargestSizing = true;

#endregion // protected_members
    }
}
