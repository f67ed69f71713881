using System;
using System.Text.RegularExpressions;
using System.Web;

namespace Swaf {
/// <summary>
/// This class provides you the flexibility to test the client to throw cookie for its authentication and
///  some feature that turns out to be supported by only certain client.
/// </summary>
/// <remarks>
/// Use this to check about which version of IE, Windows and .Net the user is using. Like IE( a 
/// version is smaller than 5 &amp; 5.5 will not support a cookie login), Windows (98 with IE 5 has
/// a problem with expanding a cell, and NT4.0 cannot support cookie login) and .Net.
/// </remarks>
public class UserAgent {
    private float m_ieVersion = 0;
    private String m_winVersion = "";
    private String m_dotNetVersion = "";

  /// <summary>
  /// This constructor stores IE, Windows and .Net version to m_ieVersion, m_winVersion and
  /// m_dotNetVersion respectivelly.
  /// </summary>
  /// <returns>
  /// No returns
  /// </returns>
  /// <param name="agentInfo">
  /// agentInfo takes the input of Request.UserAgent which is the information of the current
  /// computer's web browser.
  /// </param>
  /// <remarks>
  /// No remarks
  /// </remarks>
  public UserAgent( String agentInfo) {
    // Figure out the IE version.
    try {
      // Takes the text between "MSIE" and the next ';', e.g. "MSIE 5.5;" gives 5.5. A missing or
      // unparsable version leaves 0.
      m_ieVersion = Single.Parse(Regex.Match(agentInfo, @"MSIE\s+([^;]+);").Groups[1].ToString(), System.Globalization.CultureInfo.InvariantCulture);
    }
    catch ( Exception ) {
      // Igore an exception
    }
    // Figure out the Windows version
    try {
      // Takes the text after "Windows" up to ';' or ')', ignoring case, e.g. "Windows NT 5.1;"
      // gives "NT 5.1".
      String winVersion = Regex.Match(agentInfo, @"windows\s+([^;)]+)[;)]",RegexOptions.IgnoreCase).Groups[1].ToString();
      int pos;
      if ((pos = winVersion.IndexOf("NT")) != -1) {
        Single versionNum = Single.Parse(Regex.Match(winVersion,@"([\d.]+)").Groups[1].ToString(), System.Globalization.CultureInfo.InvariantCulture);
        // 5.1 and above map to XP, exactly 5 to 2000, and anything lower to NT; an NT string with
        // no number throws and leaves the value empty.
        if (versionNum >= 5.1f)
					m_winVersion = "XP";
				else if (versionNum == 5)
					m_winVersion = "2000";
				else
          m_winVersion = "NT";
      }
      else if (winVersion.IndexOf("98") != -1)
        m_winVersion = "98";
    }
    catch ( Exception ) {
      // Ignore an exception
    }
    // Figure out the .Net framework version if installed
    try {
      // Only the first ".NET CLR" entry is kept; with none, the value is an empty string.
      m_dotNetVersion = Regex.Match(agentInfo, @"\.NET\s+CLR\s+([^;)]+)[;)]",RegexOptions.IgnoreCase).Groups[1].ToString();
    }
    catch ( Exception ) {
      // Igore an exception
    }
  }
  /// <summary>
  /// Returns the IE version information of the current computer.
  /// </summary>
  /// <returns>
  /// No returns
  /// </returns>
  /// <param name="">
  /// No parameters
  /// </param>
  /// <remarks>
  /// No remarks
  /// </remarks>
  public float ieVersion {
    get {
      return m_ieVersion;
    }
  }

  /// <summary>
  /// Returns the Windows version information of the current computer.
  /// </summary>
  /// <returns>
  /// No returns
  /// </returns>
  /// <param name="">
  /// No parameters
  /// </param>
  /// <remarks>
  /// No remarks
  /// </remarks>
  public String winVersion {
    get {
      return m_winVersion;
    }
  }

  /// <summary>
  /// Returns the .Net CLR version information of the current computer.
  /// </summary>
  /// <returns>
  /// No returns
  /// </returns>
  /// <param name="">
  /// No parameters
  /// </param>
  /// <remarks>
  /// No remarks
  /// </remarks>
  public String dotNetVersion {
    get {
      return m_dotNetVersion;
    }
  }
}
}
