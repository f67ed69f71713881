/*
 * Keeps the name and value a decorator was configured with and reports them through virtual
 * members, ignoring otherInfo. decorateInstance returns its argument unchanged, so subclasses such
 * as DarSecurityDecorator override only what they need.
 */
using System;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.DataAccess;
using Swaf.Security;
using Swaf.Logging;
using Swaf.Config;

namespace Swaf
{
	[Serializable]
	public class GenericDecorator : IDecorator
	{
		// ========================
		// Protected Member Data
		// ========================
		protected string m_name;
		protected string m_val;


		// =============
		// Constructors
		// =============
		public GenericDecorator (string name, string val, object otherInfo)
		{
			this.m_name = name;
			this.m_val = val;
		}
		
		// ==================
		// External Methods
		// ==================

		public virtual object decorateInstance(object theInst){return theInst;}
		public virtual string Value {get{return m_val;}}
		public virtual string Name {get{return m_name;}}
		public virtual bool IsStandin	{get{return false;}}
	}
}
