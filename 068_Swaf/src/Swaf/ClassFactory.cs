using System;
using System.Collections;
using System.Text.RegularExpressions;

namespace Swaf {
	/// <summary>
	/// Class factory, takes a nick name and instantiates an object which is 'registered'
	/// by nick name in the factory mgr.  A class can only be instantiated
	/// by calling the create() method.  A class can only be registered once per factory.
	///
	/// The general usage pattern is:
	/// Add instances at application startup with unique nickname at application startup with 'register'
	/// Create instances on demand with 'create'.
	/// </summary>
	public class ClassFactory : MarshalByRefObject
	{
		/// <summary>
		/// Create Factory with no name.
		/// Init the factories data structures. 
		/// </summary>
		public ClassFactory() : this("<<Un-named factory>>") {
		}
			
		public ClassFactory(string factoryName) {
			m_factoryName = factoryName;
			// Nicknames are looked up case-insensitively, so "Foo" and "foo" name the same entry.
			m_classRegistryByNickName = new Hashtable(new CaseInsensitiveHashCodeProvider(), new CaseInsensitiveComparer());
			m_createOnly = new CreateOnlyFactoryImpl(this);
		}
		public string Name {get {return m_factoryName;}}
		public IDictionary entries {
			get {return new Swaf.Container.ReadOnlyDictionary(m_classRegistryByNickName);}
		}
	
		public IClassFactory CreateOnlyFactory {
			get {return m_createOnly;}
		}

		/// <summary>
		/// Register an assembly class for creation and return a class info object
		///		that allows further configuration. 
		/// </summary>
		/// <param name="fullyQualifiedClassName">assembly type composed of (works like type.GetType(assembly type name))
		///			[ClassName, ]SubTypeName, e.g., "MyLib.Data.CharDataType, MyLib"</param>
		/// <param name="uniqueName">a name within this factory used to instantiate the object
		///			If uniqueName is not passed, the class name is used, unless is contains a comma and then
		///			class name is used.</param>
		/// <returns>DotNetClassInfo if succesful, null or exception otherwise</returns>
		public virtual DotNetClassInfo add(string fullyQualifiedClassName, string uniqueName) {
			return add(fullyQualifiedClassName, uniqueName, null, true, null);
		}

		/// <summary>
		/// With no nickname, the text after the last dot of the part before any comma is used. For
		/// example, "MyLib.Data.CharDataType, MyLib" and "MyLib.Data.CharDataType" both give
		/// "CharDataType". This overload replaces an existing entry with the same nickname instead
		/// of throwing.
		/// </summary>
		public DotNetClassInfo add(string fullname, string nickname, object ctorparam, bool mutable,
			string staticFactoryMethod) {

			if (nickname == null) {
				int loc = fullname.IndexOf(",");
				if (loc == -1) {
					nickname = fullname.Substring(fullname.LastIndexOf('.') + 1);
				}
				else {
					string shortname = fullname.Substring(0, loc);
					nickname = shortname.Substring(shortname.LastIndexOf(".") + 1).Trim();
				}
			}

            DotNetClassInfo info = new DotNetClassInfo(fullname, nickname, mutable, staticFactoryMethod, ctorparam);
			m_classRegistryByNickName[nickname] = info;
			return info;
		}

		public DotNetClassInfo add(string nickname, object prototype) {
			// Registering by prototype refuses a nickname that is already in use.
			if (m_classRegistryByNickName[nickname] != null) {
				throw new Exception(string.Format("Class '{0}' already exists in class factory with nickName {1}",
					((DotNetClassInfo)m_classRegistryByNickName[nickname]).fullName,
					nickname));
			}

			DotNetClassInfo info = new DotNetClassInfo(prototype.GetType().Name, nickname, true, null, prototype);
			m_classRegistryByNickName[nickname] = info;

			return info;
		}


		/// <summary>
		/// Each registered nickname is used as a pattern. The first entry whose match spans the
		/// whole input creates the object. Hashtable order is unspecified, so overlapping patterns
		/// have no defined winner. Returns null when nothing matches.
		/// </summary>
		public object createFromPattern(string info, params object[] extraInfo) {
			object obj = null;
			Match rule;
			foreach(DotNetClassInfo ruleInfo in m_classRegistryByNickName.Values) {
				try {
					rule = Application.currentApp.resMgr.matches(ruleInfo.nickName, info);
					// A match as long as the input must start at index 0, so partial matches are
					// skipped.
					if (rule.Success && rule.Length == info.Length) {
						// The Match is handed over only when the pattern captured groups.
						if (rule.Groups.Count > 1) {
							obj = ruleInfo.create(rule, extraInfo);
						}
						else {
							obj = ruleInfo.create(extraInfo);
						}
						break;
					}
				}
				catch (Exception e){
					// Any failure, including one from matching, ends the search; later entries are
					// not tried.
					throw new ClassFactoryCreateException(m_factoryName, (string)info, e);
				}
			}

			return obj;
		}

		public DotNetClassInfo classFromNickName(string nickName) {
			return (DotNetClassInfo)m_classRegistryByNickName[nickName];
		}

		/// <summary>
		/// Callers given this view can only create objects and read entries, not register classes.
		/// </summary>
		protected internal class CreateOnlyFactoryImpl : MarshalByRefObject, IClassFactory
		{
			protected internal ClassFactory m_factory;
			public CreateOnlyFactoryImpl(ClassFactory factory) {
				m_factory = factory;
			}

			public string Name { get { return m_factory.Name; } }
			public object createFromNickName(string nickName, params object[] createParams) {
				try {
					DotNetClassInfo classInfo = m_factory.classFromNickName(nickName);
					if (classInfo != null) {
						return classInfo.create(createParams);
					}
				}
				catch(Exception e) {
					throw new ClassFactoryCreateException(m_factory.Name, nickName,
						e, m_factory.entries.Count);
				}
				// An unknown nickname throws instead of returning null.
				throw new ClassFactoryCreateException(m_factory.Name, nickName);
			}

			public object createFromPattern(string pattern, params object[] createParams) {
				return m_factory.createFromPattern(pattern, createParams);
			}

			public IDictionary entries {get { return m_factory.entries; } }
		}

		protected IDictionary m_classRegistryByNickName;
		protected IClassFactory m_createOnly;
		protected string m_factoryName;
	}
}
