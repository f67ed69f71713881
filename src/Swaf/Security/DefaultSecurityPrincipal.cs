/*
 * Security principal that grants everything: it reports membership in every role, total privileges
 * for any resource, and claims to contain every field. The get overloads return the principal
 * itself for a null or empty name and TOTAL_PRIV for any other name, ignoring extra arguments.
 * Construction, including from serialized data, is left to the base class, except that the XML
 * form replaces the additional information with an empty FlexiMap.
 */
using System.Security.Principal;
using System.Xml;
using Swaf.Call;
using Swaf.Container;
using System;
using System.Runtime.Serialization;

namespace Swaf.Security
{
   /// <summary>
   /// Summary description for DefaultSecurityPrincipal.
   /// </summary>
   [Serializable()]
	public class DefaultSecurityPrincipal : SecurityPrincipalBase
	{

      public DefaultSecurityPrincipal(string UserName,
         INameAddressSupport additionalInfo,
         ICall rolesCall) : 
         base(UserName, additionalInfo, rolesCall)
      {}

      public DefaultSecurityPrincipal(XmlElement ele) : base(ele)
      {
         // Assigned after the base constructor runs, so whatever the base stored here is replaced
         // by this empty map.
         this.m_additionalInfo = new FlexiMap();
      }

      public DefaultSecurityPrincipal(SerializationInfo info, StreamingContext context) :
         base(info, context)
      {}


      public override bool isUserInRole(string roleName)
      {
         return true;
      }

      //
      // return total privileges against any given resource
      //
      public override Privileges getPrivilege(string resourceName)
      {
         // everything and anything
         return (SecurityPrincipalBase.TOTAL_PRIV);
      }


      /// <summary>
      /// The flag is ignored; the answer is the same as the one-argument overload.
      /// </summary>
      public override Privileges getPrivilege(string resourceName, bool useDefaultIfNeeded)
      {
         // everything and anything
         return (SecurityPrincipalBase.TOTAL_PRIV);
      }



       public override bool containsField(string nameAddress)
       {
           return true;
       }

       public override object get(string nameAddress)
       {
           // An empty address refers to the principal itself; the other two overloads keep the
           // same rule.
           if (nameAddress == null || nameAddress.Length == 0)
           { return this; }

           return SecurityPrincipalBase.TOTAL_PRIV;
       }

       public override object get(string nameAddress, object oneArg)
       {
            if (nameAddress == null || nameAddress.Length == 0)
            { return this; }

            return SecurityPrincipalBase.TOTAL_PRIV;
       }

       public override object get(string nameAddress, params object[] infoArgs)
       {
            if (nameAddress == null || nameAddress.Length == 0)
            { return this; }

            return SecurityPrincipalBase.TOTAL_PRIV;
       }


   }
}
