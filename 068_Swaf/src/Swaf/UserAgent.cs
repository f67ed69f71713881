/*
 * Parses a user-agent string into a browser version number, an operating-system label and a
 * runtime version string. Each part is extracted by its own regex inside its own try block. A part
 * that fails to match or parse therefore keeps its default, 0 or an empty string, without
 * affecting the others.
 */
using System;
using System.Text.RegularExpressions;

namespace Swaf{
	public class UserAgent
	{
        private float m_ieVersion;
        private string m_winVersion = ""; // 95 98 ME 2000 NT XP CE etc
        private string m_dotNetVersion = ""; // 1.1.34020 etc;

		public UserAgent(string agentInfo)
		{
            // IE Version
            try
            {
                // With no match, Groups[1] is empty and float.Parse throws, leaving the version at
                // 0; "MSIE 6.0;" gives 6.0.
                m_ieVersion = float.Parse(Regex.Match(agentInfo, "MSIE\\s+([^;]+);").Groups[1].ToString(), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (System.Exception e)
            { }
            // windows version
            try
            {
                string winVersion = System.Text.RegularExpressions.Regex.Match(agentInfo, "windows\\s+([^;)]+)[;)]", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Groups[1].ToString();
                if (winVersion.IndexOf("NT") != -1)
                {
                    // Example: a token "NT 5.1" gives v=5.1 and the label "XP"; 5.0 gives "2000",
                    // and lower values give "NT".
                    float v = float.Parse(System.Text.RegularExpressions.Regex.Match(winVersion, "([\\d.]+)").Groups[1].ToString(), System.Globalization.CultureInfo.InvariantCulture);
                    if (v >= 5.1f) 
                        m_winVersion = "XP";
                    else if (v == 5.0f) 
                        m_winVersion = "2000";
					else
						m_winVersion = "NT";
                }
                else if (winVersion.IndexOf("98") != -1)
                {
                    m_winVersion = "98";
                }
            }
            catch (System.Exception e)
            { }

            // .NET version
            try
            { 
                // Takes the text after the CLR marker up to the first ";" or ")", and keeps only
                // the first occurrence.
                m_dotNetVersion = System.Text.RegularExpressions.Regex.Match(agentInfo, "\\.NET\\s+CLR\\s+([^;)]+)[;)]", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Groups[1].ToString();
            }
            catch (System.Exception e)
            { }
		}

        public float ieVersion
        {
            get { return m_ieVersion; }
        }
        public string winVersion
        {
            get { return m_winVersion; }
        }
        public string dotNetVersion
        {
            get { return m_dotNetVersion; }
        }
	}
}
