using System.Linq;
using System.Configuration;
using System.Web.Configuration;

namespace Swaf.Gui.AspNet2 {
    /// <summary>
    /// A configuration section that provides Swaf.Gui.AspNet2 with remote script configuration options.
    /// </summary>
    public class RemoteScriptsSection : ConfigurationSection {

        /// <summary>
        /// "auto" lets the caller decide from the request, and for jQuery that means local on
        /// localhost hosts and remote elsewhere.
        /// </summary>
        public enum LocationOption {local, remote, auto}

        /// <summary>
        /// Gets the RemoteScriptsSection for the current application 
        /// </summary>
        public static RemoteScriptsSection CurrentSettings {
            get {
                // "~" opens the application root configuration. The section name
                // "scs.remoteScriptOptions" must match the name registered in web.config.
                Configuration config = WebConfigurationManager.OpenWebConfiguration("~");
                // This returns null when the section is not present, and callers treat null as
                // "use local scripts".
                return (RemoteScriptsSection)config.GetSection("scs.remoteScriptOptions");
            }
        }

    
        /// <summary>
        /// Constructs a RemoteScritpsSection.
        /// </summary>
        /// <param name="jquerySource"></param>
        /// <param name="otherScsSource"></param>
        public RemoteScriptsSection(LocationOption jquerySource, LocationOption otherScsSource) {
            JQuerySource = jquerySource;
            OtherScsSource = otherScsSource;
        }

        /// <summary>
        /// Constructs a RemoteScriptsSection.
        /// </summary>
        public RemoteScriptsSection() {}

        /// <summary>
        /// Gets or sets the source used to get jquery scripts.
        /// </summary>
        [ConfigurationProperty("jquerySource", DefaultValue = "auto")]
        [System.ComponentModel.Description("Wether to use the Google URI or a local URI.  If false, then the web site needs a js folder with the js files in it")]
        public LocationOption JQuerySource {
            // Both source settings default to "auto" when the attribute is left out.
            get { return (LocationOption)this["jquerySource"]; }
            set { this["jquerySource"] = value; }
        }

        /// <summary>
        /// Gets or sets the source used to get non jquery scs javascript.
        /// </summary>
        [System.ComponentModel.Description("Wether to use the ckeditor/pelvoto js from remote URI or a local URI.  If false, then the web site needs to include the ckeditor folder.")]
        [ConfigurationProperty("otherScsSource", DefaultValue = "auto")]
        public LocationOption OtherScsSource {
            get { return (LocationOption)this["otherScsSource"]; }
            set { this["otherScsSource"] = value; }
        }

        /// <summary>
        /// Gets or sets the server location that other Swaf.Gui.AspNet2 javascript can be found.
        /// </summary>
        [ConfigurationProperty("otherScsSourceLocation", DefaultValue = "")]
        [System.ComponentModel.Description("If using remote source for other scs javascript, what is the base URL to use for it.")]
        public string OtherScsSourceLocation {
            // The default is empty, and an empty value makes the plugin paths use the local "/js"
            // folder.
            get { return (string)this["otherScsSourceLocation"]; }
            set { this["otherScsSourceLocation"] = value; }
        }

    }
}
