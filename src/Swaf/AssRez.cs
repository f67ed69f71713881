/*
 * Keeps one shared registry of embedded resources gathered from assemblies, so callers can open a
 * resource by a short key without knowing which assembly holds it. addAssembly stores each
 * assembly once under its full name and maps every manifest resource name, optionally with leading
 * dotted segments removed, to an AssResource. getResource and getRezString turn a key back into a
 * stream or text by finding the recorded assembly again. All callers share the registry through
 * Instance, so the order of addAssembly calls decides which resource wins a key.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using Swaf;

namespace Swaf
{
    public class AssRez
    {
        /// <summary>
        /// Pairs the full manifest resource name with the full name of the assembly it came from;
        /// both are needed to open the stream again.
        /// </summary>
        public class AssResource
        {
            public string RezName;
            public string AssName;

            public AssResource(string rezName, string assName)
            {
                RezName = rezName;
                AssName = assName;
            }
        }

        /// long name, not stripped
        protected  Dictionary<string, AssResource> m_resources = new Dictionary<string, AssResource>();
        /// ass name
        protected Dictionary<string, Assembly> m_rezAssemblies = new Dictionary<string, Assembly>();

        /// <summary>
        /// Created when the class is first used, so every caller shares the same two dictionaries.
        /// </summary>
        protected static AssRez s_assRez = new AssRez();

        public static AssRez Instance { get { return s_assRez; } }

        public void addAssembly(String assName)
        {
            addAssembly(assName, 0);
        }

        /// <summary>
        /// If Cmn.findAssembly returns null the call does nothing and no error is raised.
        /// </summary>
        public void addAssembly(string assName, int stripDepth)
        {
            Assembly ass = Cmn.findAssembly(assName);
            if(ass != null)
                addAssembly(ass, stripDepth);
        }

        public void addAssembly(Assembly ass)
        {
            addAssembly(ass, 0);
        }

        public void addAssembly(Assembly ass, int stripDepth)
        {
            {
                String assname = ass.FullName;
                if (Application.currentApp != null)
                    Application.currentApp.Log.println(99998, "Loading resources from assembly {0}", assname);
                // An assembly already registered under the same full name is skipped entirely,
                // even if a different stripDepth is passed this time.
                if (!m_rezAssemblies.ContainsKey(assname))
                {
                    m_rezAssemblies[assname] = ass;
                    String[] rezNames = ass.GetManifestResourceNames();
                    
                    if (Application.currentApp != null)
                        Application.currentApp.Log.println(99998, "Found {0} resources in assembly {1}", rezNames.Length, assname);
                    foreach (String longName in rezNames)
                    {
                        String strippedName = longName;
                        if (stripDepth > 0)
                        {

                            // Drops everything up to and including the stripDepth-th dot: with
                            // depth 2, "Swaf.Resources.config.xml" becomes "config.xml"; a name
                            // with fewer dots than the depth is kept whole.
                            int count = 0;
                            for (int i = 0; i < longName.Length; i++)
                            {
                                if (longName[i] == '.' && ++count == stripDepth)
                                {
                                    strippedName = longName.Substring(i + 1);
                                    break;
                                }
                            }
                        }
                        // When two resources map to the same key, the one registered first is kept.
                        if (!m_resources.ContainsKey(strippedName))
                            m_resources.Add(strippedName, new AssResource(longName, assname));
                    }
                }
            }
        }

        public bool rezExist(string name)
        {
            return m_resources.ContainsKey(name);
        }

        /// <summary>
        /// Returns null for an unknown key; otherwise opens the stream from the assembly recorded
        /// for that resource, loading and caching it only if it is not already registered.
        /// </summary>
        public Stream getResource(string name)
        {
            Stream rval = null;
            AssResource foundAss = null;
            if(m_resources.TryGetValue(name, out foundAss))
            {
                Assembly s = null;
                if (!m_rezAssemblies.TryGetValue(foundAss.AssName, out s))
                {
                    s = Assembly.LoadFrom(foundAss.AssName);
                    m_rezAssemblies.Add(foundAss.AssName, s);
                }
                if (s != null)
                    rval = s.GetManifestResourceStream(foundAss.RezName);
            }

            return rval;
        }

        /// <summary>
        /// Reads the whole resource as text; for an unknown key getResource gives null and the
        /// StreamReader constructor throws ArgumentNullException.
        /// </summary>
        public String getRezString(string name)
        {
            using (TextReader tr = new StreamReader(getResource(name)))
            {
                return tr.ReadToEnd();
            }
        }

        public Dictionary<string, AssResource>.KeyCollection KnownResourceNames { get { return m_resources.Keys; } }
    }

}
