using System;
using System.Web.Services.Protocols;
using System.Security.Permissions;

namespace Swaf.Call
{
  /// <summary>
  /// This attribute is placed on a web method to attach the 
  /// SoapMessageAccessClientExtension to it.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method)]
  public class SoapMessageAccessClientExtensionAttribute : SoapExtensionAttribute
  {
    /// <summary>
    /// The priority stays 0 unless set on the attribute.
    /// </summary>
    private int priority;

    /// <summary>
    /// This ties the attribute to the extension class that the SOAP runtime creates for each marked
    /// web method.
    /// </summary>
    public override Type ExtensionType
    {
      get {return typeof( SoapMessageAccessClientExtension );}
    }

    public override int Priority
    {
      get {return priority; }
      set {priority = value;}
    }
  }
}
