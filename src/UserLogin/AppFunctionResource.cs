/*
 * Represents one application function as a security resource with a name and an effective
 * privilege. It is built either directly or from an AppFunction business object, whose id becomes
 * the name and whose privilege field is cast to Privileges.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Web;
using System.Net.Mail;
using System.Runtime.Serialization;

using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Security;
using Alronia;

namespace UserLogin
{
    [Serializable]
    class AppFunctionResource : ResourceBase
    {
        public AppFunctionResource(String name, Privileges effPrivilege)
            : base(name, effPrivilege)
        {
            m_nodeName = "AppFunction";
        }

        // Made by the "Resources" factory from each AppFunction of the AppFunctions resource set.
        public AppFunctionResource(IBizObj appFunction)
            : this(appFunction.get("id").ToString(), (Privileges)(int)appFunction.get("privilege"))
        {
        }

        /// <summary>
        /// Restores a serialized instance through the base class.
        /// </summary>
        public AppFunctionResource(SerializationInfo info, StreamingContext context) : base(info, context) { }

        /// <summary>
        /// Returns a new AppFunctionResource, so instances made through this override keep this
        /// type and its AppFunction node name.
        /// </summary>
        override protected IResource newInstance(String name, Privileges effPrivilege)
        {
            return new AppFunctionResource(name, effPrivilege);
        }

    } // End of AppFunctionResource
} // End of UserLogin namespace
