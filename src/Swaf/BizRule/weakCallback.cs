/*
 * Calls a named method on an object without keeping that object alive. It holds only a
 * WeakReference, and doCallback does nothing once the target has been collected.
 */
using System;

namespace Swaf.BizRule
{
	public class WeakCallback
	{
		
		protected System.WeakReference m_mainCallback = null; 
		protected string m_method = null;

		public WeakCallback(object inst, string meth)
		{
            m_mainCallback = new WeakReference(inst);
            m_method = meth;
		}

        public bool IsAlive
        {
            get { return (m_mainCallback != null && m_mainCallback.IsAlive); }
        }

        public void doCallback(params object[] p)
        {
            object inst = null;
            // Target is copied into a local so the object stays reachable through the call, even
            // if collection would otherwise happen between the IsAlive check and the call.
            if(IsAlive && (inst = m_mainCallback.Target) != null)
            {
                Type[] types = new Type[p.Length];
                for (int i = 0; i < p.Length; i++)
                    types[i] = p[i].GetType();
                Cmn.callMethod(inst, m_method, types, p);
            }
        }
	}





}
