/*
 * Static helpers for reflection-driven code. They cover method, property, field, constructor and
 * static-member calls, type and assembly lookup, string utilities, array resizing, simple console
 * or file logging, and a performance-counter facade. Most reflection failures are wrapped in
 * ReflectionException, which carries the class name and a signature text. findType is the shared
 * entry point for resolving type names: callCtor, findAndCallCtor, callStatic and classExists go
 * through it, and it caches each resolved Type in a static FlexiMap. callPropertySet can convert
 * values through callCtor and createType, and it reads enum members through callStatic.
 */
namespace Swaf {
	using System;
	using System.Text;
	using System.Collections;
	using System.IO;
	using System.Diagnostics;
	using System.Xml;
	using System.Runtime.Serialization;
	using System.Reflection;

	using Swaf.Container;
	using Swaf.Logging;
	using Swaf.Instrumentation;

	public  class Cmn {
		/// <summary>
		/// Shared zero-length array that callers can pass where an empty argument list is needed.
		/// </summary>
		public static readonly object[] EmptyObjectArray = new object[0];

		/// <summary>
		/// Counter facade over the application's instrumentation object. Each public method does
		/// nothing while s_instrMgr is null, and any exception from a counter is swallowed so
		/// instrumentation never interrupts the caller.
		/// </summary>
		public class PerfMon {
			protected static IAppInstrumentation s_instrMgr ;
			/// <summary>
			/// Reads the manager from the application data only when it is not yet cached. Returns
			/// null when no instrumentation object is registered.
			/// </summary>
			static IPerformanceCounter getCounter(string counter) {
				if(s_instrMgr==null ) s_instrMgr = Application.currentApp.appData["sysObjs-AppInstrumentation"] as IAppInstrumentation ;
				if(s_instrMgr != null){
					return s_instrMgr.getCounter(counter) ;
				}
				return null ;
			}
			public static void incrementCounter(string counter) {
				try {
					if(s_instrMgr == null ) return ;
					IPerformanceCounter ctr = getCounter(counter) ;
					// Locking on the shared manager serializes counter updates from concurrent
					// threads.
					lock(s_instrMgr){
						if(ctr!=null) ctr.increment()  ;
					}
				}
				catch (Exception) {
				}
			}
			public static void incrementCounter(string counter,long incrementValue) {
				try {
					if(s_instrMgr == null ) return ;
					IPerformanceCounter ctr = getCounter(counter) ;
					lock(s_instrMgr){
						if(ctr!=null) ctr.incrementBy(incrementValue) ;
					}
				}
				catch (Exception) {
				}
			}
			public static void decrementCounter(string counter) {
				try {
					if(s_instrMgr == null ) return  ;
					IPerformanceCounter ctr = getCounter(counter) ;
					lock(s_instrMgr){
						if(ctr!=null) ctr.decrement() ;
					}
				}
				catch (Exception) {
				}
			}
			public static void decrementCounter(string counter,long decrementValue) {
				try {
					if(s_instrMgr == null ) return ;
					IPerformanceCounter ctr = getCounter(counter) ;
					lock(s_instrMgr){
						if(ctr!=null) ctr.decrementBy(decrementValue) ;
					}
				}
				catch (Exception) {
				}
			}

		}

		[Serializable]
		public class ReflectionException : BaseException {
			protected internal Exception m_inner ;
			protected internal string m_className ;
			protected internal string m_signature ;

			public ReflectionException(string className, string signature) : base(className + ": " + signature) {
				m_inner = null ;
				m_className = className ;
				m_signature = signature ;
			}
			public ReflectionException(SerializationInfo info, StreamingContext context) : base(info, context) {
			}
			public ReflectionException(string className, string signature, Exception innerException) : base(className + ": " + signature, innerException) {
				m_className = className ;
				m_signature = signature ;
			}
			public ReflectionException(Exception except, string className, string signature) : base(signature, except) {
				m_inner = except ;
				m_className = className ;
				m_signature = signature ;
			}
			public virtual Exception exception() {
				return this.InnerException ;
			}
			public virtual string className() {
				return m_className ;
			}
			public virtual string signature() {
				return m_signature ;
			}
		}

		/// <summary>
		/// Holds the last timestamp prefix written, so lines in the same minute can be marked with
		/// "&gt;&gt;&gt; " instead.
		/// </summary>
		private static string writeLogTimestamp_ = null ; //need to avoid retriving timestamp if called msi-consequetively.
		private static FlexiMap s_classTypes = new FlexiMap() ;

		/// <summary>
		/// The level counts frames from this method: 0 is getCaller itself and 1 is its caller. The
		/// result looks like "Ns.Type.Method".
		/// </summary>
		public static string getCaller(int level) {
			StackFrame sf = new StackFrame(level,true) ;
			MethodBase m = sf.GetMethod() ;
			string cm = m.Name ;
			string cc = m.ReflectedType.FullName ;
			return string.Format("{0}.{1}",cc,cm) ;
		}

		public static void oldWriteLog(string message){
			oldWriteLog(message,true) ;
		}
    
		/// <summary>
		/// Nothing is written while logFile_ is null. With newLine, the first line in a given
		/// minute gets the "date time: " prefix and later lines in that minute get "&gt;&gt;&gt; ".
		/// Without newLine, the text is appended with no prefix or line end.
		/// </summary>
		public static void oldWriteLog(string message, bool newLine){
			if(logFile_ != null){
				if(newLine){
					String msg = timestamp() + ": ";
					if(msg.Equals(writeLogTimestamp_)) msg = ">>> " ; else writeLogTimestamp_ = msg ;
					logFile_.WriteLine(msg + message);
				}
				else {
					logFile_.Write(message);
				}
			}
		}

		/// <summary>
		/// Null parts are replaced by "" in the caller's array. A separator is added between
		/// neighbouring parts unless the left part ends with one or the right part begins with one;
		/// an empty left part still gets one. For example, ("C:\dir", "f.txt") gives
		/// "C:\dir\f.txt". Where the platform separator is not '/', forward slashes are then turned
		/// into backslashes.
		/// </summary>
		public static string pathCombine(params string[] parts) {
			int capacity = 0;
			for (int i = 0; i < parts.Length; ++i) {
				if (parts[i] == null) {
					parts[i] = "";
				}
				capacity += (parts[i].Length + 1);
			}
			StringBuilder saPath = new StringBuilder(capacity);
			for (int i = 0; i < parts.Length; ++i) {
				if (parts[i] == null) {
					parts[i] = "";
				}
				saPath.Append(parts[i]);
				if ((i < parts.Length - 1) 
					&& (parts[i].Length == 0 || parts[i][parts[i].Length-1] != Path.DirectorySeparatorChar ) 
					&& !(parts[i+1].Length > 0 && parts[i+1][0] == Path.DirectorySeparatorChar)){
					saPath.Append(Path.DirectorySeparatorChar);
				}
			}
			if(Path.DirectorySeparatorChar != '/')
				saPath.Replace('/', '\\');
			return saPath.ToString();
		}

		/// <summary>
		/// Only strings are checked for length. Any other object counts as empty only when null.
		/// </summary>
		public static bool IsEmpty(object v){
			return (v is String) ? IsEmpty((String)v) : (v == null) ;
		}

		public static bool IsEmpty(String v){
			return (v == null) || (v.Length == 0)  ;
		}

		// When v is not empty, its text is put in val.
		public static bool IsEmpty(object v, ref string val){
			bool empty = IsEmpty(v);
			if(!empty) val = v.ToString();
			return empty;
		}

		public static void padBuffer(StringBuilder buff, string pad, int count){
			for(int i = 0; i < count; i++) buff.Append(pad);
		}

		/// <summary>
		/// A bool is returned as is, and a string is parsed case-insensitively. Anything else,
		/// including null or "yes", gives false.
		/// </summary>
		public static bool IsTrue(object v){
			if(v is bool){
				return (bool)v  ;
			}
			bool result = false ;
			if(v is string){
				bool.TryParse((string)v,out result);
			}
			return result ;
		}
		/// <summary>
		/// This is not the mirror of IsTrue for unparsable input. null, "yes" or a number all give
		/// true here, because the parse result stays false.
		/// </summary>
		public static bool IsFalse(object v){
			if(v is bool){
				return !((bool)v)  ;
			}
			bool result = false ;
			if(v is string){
				bool.TryParse((string)v,out result);
			}
			return !result ;
		}
		/// <summary>
		/// attrs is an n-by-2 table with attribute names in column 0; found values are written into
		/// column 1. A missing attribute leaves its row unchanged, or throws when asked. Rows
		/// before the missing one are already filled when that happens.
		/// </summary>
		public static void  getAttributes(XmlElement el, string[,] attrs, bool throwExceptionOnAttrNotFound) {
			for(int i=0; i<attrs.GetLength(0); i++) {
				XmlAttribute a = el.GetAttributeNode(attrs[i,0]);
				if(a != null)
					attrs[i,1] = a.Value;
				else if(throwExceptionOnAttrNotFound)
					throw new System.Exception("The needed attribute '" + attrs[i,0] + "' was not specified");
			}
		}
    
		public static System.IO.TextWriter logFile {
			get {return logFile_;}
			set {logFile_=value;}
		}
		/// <summary>
		/// Defaults to console output. Setting it to null silences oldWriteLog.
		/// </summary>
		protected internal static System.IO.TextWriter logFile_ = Console.Out;

		/// <summary>
		/// Consider using ILog for logging instead of timestamp directly
		/// </summary>
		/// <returns></returns>
		public static string timestamp() {
			// Uses the culture's short date and time formats, so the resolution is one minute.
			DateTime dt = DateTime.Now;
			return dt.ToShortDateString() + " " + dt.ToShortTimeString();
		}


		/// <summary>
		/// COM objects are called late-bound by name. Otherwise the method is looked up by exact
		/// parameter types, including non-public ones. If no method matches, GetMethod returns null
		/// and the call returns null without invoking anything. Failures are wrapped in
		/// ReflectionException with a signature such as "Ns.T.run(System.String, System.Int32)".
		/// </summary>
		public static object callMethod(
			object onThis,
			System.String name,
			Type[] paramTypes,
			object[] paramValues
			)
		{
			object retVal = null;
			Type cl = null;
			MethodInfo mi = null;
			bool invoked = false ;
			try
			{
				cl = onThis.GetType();
				try {
					if(cl.Name.Equals("__ComObject")){
						retVal = cl.InvokeMember(name,BindingFlags.InvokeMethod,null,onThis,paramValues);
						return retVal ;
					}
					mi = cl.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
						null, CallingConventions.Any, paramTypes, null);
				}
				catch(Exception){
					// For COM objects there is no fallback. The rethrow reaches the outer handler,
					// which wraps it.
					if(cl.Name.Equals("__ComObject")) throw ;
					// GetMethod throws on ambiguous overloads; the fallback tries methods with the
					// same name and argument count until one succeeds, and ignores failures.
					MethodInfo[] ma = cl.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
					for(int i = 0 ; i < ma.Length ; i++){
						MethodInfo tmp = ma[i] ;
						if(tmp.Name.CompareTo(name)==0 && tmp.GetParameters().Length == paramValues.Length){
							try {
								retVal = tmp.Invoke(onThis,paramValues);
								invoked = true ;
								break ;
							}
							catch(Exception){}
						}
					}
				}
				// The exact-signature method is used only when the fallback loop did not already
				// succeed.
				if(!invoked && mi != null) retVal = mi.Invoke(onThis,paramValues);
			}
			catch(Exception e)
			{
				string className = (cl == null) ? "(unknown class)" : cl.FullName;
				string signature = (mi == null) ? className + "." + name + "(" + Cmn.join(", ",paramTypes) + ")": mi.ToString();
				throw new ReflectionException(e,className, signature);
			}
       
			return retVal;
		}

		/// <summary>
		/// Keys are property names. A child element whose property cannot be built is skipped, and
		/// a repeated name overwrites the earlier entry.
		/// </summary>
		public static IDictionary getPropertyList(XmlNodeList def, bool ignorePropertyExceptions) {
			IProperty prop;
			IDictionary props = new Hashtable() ;
			foreach (XmlNode cnode in def) {
				if (cnode is XmlElement) {
					try {
						prop = new BaseProperty((XmlElement)cnode,ignorePropertyExceptions) ;
						props[prop.name] = prop ;
					}catch(Exception ){}
				}
			}
			return props;
		}
		/// <summary>
		/// names and vals are parallel arrays, so vals needs at least names.Length entries.
		/// </summary>
		public static void setProperties(object onThis, string[] names, object[] vals) {
			int len = names.Length;
			for (int i =0; i < len; i++) {
				callPropertySet(onThis,names[i],vals[i]);
			}
		}
		public static void setProperties(object onThis, IList list) {
			foreach (IProperty prop in list) {
				prop.callSet(onThis);
			}
		}
		public static void setProperties(object onThis, IDictionary  list) {
			foreach (DictionaryEntry  prop in list) {
				callPropertySet(onThis,prop.Key.ToString(),prop.Value) ;
			}
		}
		/// <summary>
		/// Only writable properties are returned, public and non-public alike, each holding its
		/// current value read through callPropertyGet.
		/// </summary>
		public static IList getProperties(object onThis) {
			IList ret = new ArrayList() ;
			Type cl = null ;
			cl = onThis.GetType();
			PropertyInfo[] allProps = cl.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
			IProperty prop;
			foreach (PropertyInfo propInfo in allProps) {
				if (propInfo.CanWrite == true) {
					prop = new BaseProperty(propInfo.Name, callPropertyGet(onThis,propInfo.Name),false,true);
					ret.Add(prop);
				}
			}
			return ret;
		}
		//call a property set given the name of the setter if its there  
		public static void callPropertySet(
			object onThis,
			System.String name,
			object val
			)
		{
			// No type conversion is attempted on this path.
			callPropertySet(onThis,name,val,false) ;
		}

		// With throwOnError false, a value that cannot be converted or set is skipped.
		public static void callPropertySet(object onThis, string name, object val, bool convertValue, bool throwOnError)
		{
			try { callPropertySet(onThis,name,val,convertValue) ; }
			catch(Exception) { if(throwOnError) throw ; }
		}

		/// <summary>
		/// A BaseProperty value applies itself. Otherwise a property is looked up
		/// case-insensitively, with a field as the fallback. If neither exists, nothing is set and
		/// no error is raised.
		/// </summary>
		public static void callPropertySet(
			object onThis,
			System.String name,
			object val,
			bool convertValue
			)
		{
			Type cl = null;
			PropertyInfo pi = null;
			FieldInfo fi = null ;
			try
				{
					if( val is BaseProperty){
						((BaseProperty)val).callSet(onThis) ;
						return ;
					}
					cl = onThis.GetType();
					pi = cl.GetProperty(name,
						BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
					if (pi == null)
						fi = cl.GetField(name,
							BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

					// Conversion builds the property's type from the value through callCtor. For
					// example, an int property given "42" resolves System.Int32, and createType
					// calls Int32.Parse("42").
					if(convertValue && pi!=null && val != null && pi.PropertyType != val.GetType()){
						string typeName = pi.PropertyType.FullName ; 
						Type[] paramTypes = new Type[] {val.GetType()} ;
						val = callCtor(typeName,paramTypes,new object[] {val}) ;
					}
					try {
						if(pi != null)pi.SetValue(onThis,val,null);
						else if(fi != null)fi.SetValue(onThis,val);
					} catch(Exception){
						//ok, it failed, need to check if enums are involved:
						string valStr = val.ToString() ;
						// When setting fails, text such as "Color.Red" is read through callStatic
						// as the static member Red of the property's type, which covers enum
						// values. Text without a dot is set as the raw string.
						int dotPos = valStr.LastIndexOf(".") ;
						if(dotPos > 0){
							object enumValue = callStatic(pi.PropertyType.AssemblyQualifiedName,valStr.Substring(dotPos+1),new Type[] {},new object[] {});
							pi.SetValue(onThis,enumValue,null);
						}
						else pi.SetValue(onThis,valStr,null);
					}
				}catch(InvalidPropertyException ){
					throw ;
				}
				catch(Exception e)
				{
					string className = (cl == null) ? "(unknown class)" : cl.FullName;
					string signature = (pi == null) ? className + "." + name : pi.ToString();
					throw new ReflectionException(e,className, signature);
				}
		}

		public static object callPropertyGet(object onThis, System.String name, object[] indexerParam) {
			return callPropertyGet(onThis, name, indexerParam, true);
		}

		/// <summary>
		/// COM objects are read late-bound. Otherwise a case-insensitive property is tried first,
		/// then a field. With throwException false, a missing member or any error yields null.
		/// </summary>
		public static object callPropertyGet(object onThis, System.String name, object[] indexerParam, bool throwException)
		{
			Type cl = null;
			PropertyInfo pi = null;
			FieldInfo fi = null ;
			try
			{
				cl = onThis.GetType();
				if(cl.Name.Equals("__ComObject")){
					return cl.InvokeMember(name,BindingFlags.GetProperty | BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic,null,onThis,indexerParam);
				}
				
				pi = cl.GetProperty(name,
					BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
				if (pi == null)
					fi = cl.GetField(name,
						BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

				if (pi != null)
					return pi.GetValue(onThis, indexerParam);
				else if (fi != null)
					return fi.GetValue(onThis);
				else if (throwException)
					throw new ReflectionException(cl.FullName, name) ;
			}catch(ReflectionException ){throw ;}
			catch(Exception e)
			{
				if(throwException){
					string className = (cl == null) ? "(unknown class)" : cl.FullName;
					string signature = (pi == null) ? className + "." + name : pi.ToString();
					throw new ReflectionException(e,className, signature);
				}
			}
			return null ;
		}
		public static object callPropertyGet(object onThis, System.String name, bool throwException) {
			return callPropertyGet(onThis, name, null, throwException);
		}
		public static object callPropertyGet(object onThis, System.String name) {
			// No indexer arguments are passed, and errors throw.
			return callPropertyGet(onThis, name, (object[])null);
		}

		/// <summary>
		/// The handler method is found by name among the observer's public methods. The delegate is
		/// built by invoking the first constructor of the event's handler type with the observer
		/// and the method's function pointer. A missing event or method ends up wrapped in
		/// ReflectionException.
		/// </summary>
		public static void addEventObserver(object onThis, string eventName, object observer, string observerMethod){
			Type cl = null;
			EventInfo ei = null;
			try{
				cl = onThis.GetType();
				ei = cl.GetEvent(eventName);
				Type observerType = observer.GetType();
				MethodInfo handlerMethod = observerType.GetMethod(observerMethod);
				ConstructorInfo[] ctors = ei.EventHandlerType.GetConstructors();
				if(ctors != null){
					ei.AddEventHandler(onThis,(Delegate)ctors[0].Invoke(new object[] {observer,handlerMethod.MethodHandle.GetFunctionPointer()}));
				}
			}
			catch(Exception e){
				string className = (cl == null) ? "(unknown class)" : cl.FullName;
				string signature = (ei == null) ? className + "." + eventName : ei.ToString();
				throw new ReflectionException(e,className, signature);
			}
		}

		public static void internalError(string message) {
			throw new ApplicationException(message);
		}

		/// <summary>
		/// paramTypes[i] pairs with paramValues[i]. Signatures are tried in order without throwing,
		/// and the first non-null instance wins. If the class is missing or every attempt yields
		/// null, this throws.
		/// </summary>
		public static object findAndCallCtor(string classname, Type[][] paramTypes, object[][] paramValues){
			Type cl = findType(classname); 
			object retVal = null ;

			if(cl != null) {
				for(int i = 0 ; i < paramTypes.Length ; i++){
					retVal = createType(cl,paramTypes[i],paramValues[i],false);
					if(retVal != null) return retVal ; 
				}
			}
			throw new ReflectionException(classname, String.Format("Able to load assembly, but cannot find class with name {0}",classname)) ;
		}

		public static object callCtor(string classname) {
			return callCtor(classname,new Type[] { }, new object[] { });
		}

		/// <summary>
		/// Unlike findAndCallCtor, construction errors propagate as ReflectionException.
		/// </summary>
		public static object callCtor(string classname, Type[] paramTypes, params object[] paramValues) {
			object retVal = null ;
			Type cl = findType(classname); 

			if(cl != null) retVal = createType(cl,paramTypes,paramValues,true);
			else throw new ReflectionException(classname, "Able to load assembly, but cannot find class with given name") ;
			return retVal;
		}

		public static string join (string s, object[] a) {return join(s,a.GetEnumerator());  
		}

		/// <summary>
		/// Elements are appended through StringBuilder.Append(object). For example, join(", ",
		/// {1,2,3}) gives "1, 2, 3", and an empty sequence gives "".
		/// </summary>
		public static string join (string s, IEnumerator i) {
			StringBuilder sb = new StringBuilder() ;
			bool first = true ;
			while (i.MoveNext()) {
				if(!first) sb.Append(s) ;
				first = false ;
				sb.Append(i.Current);
			}
			return(sb.ToString(0,sb.Length)) ;
		}

		/// <summary>
		/// Only the first occurrence is replaced: ("a-b-c", "-", "+") gives "a+b-c".
		/// </summary>
		public static string replaceOneLiteral(string s, string target, string replacement) {
			int start = s.IndexOf(target);
			return (start == -1 ? s : s.Substring(0,start) + replacement + s.Substring(start+target.Length));
		}

		/// <summary>
		/// Every occurrence of every key is recorded, including overlapping ones, because each
		/// search restarts one character after the previous match start. The matches are sorted by
		/// position and the output is rebuilt left to right. l2 only sizes the builder. For
		/// example, {"$a":"1"} on "x$a$a" gives "x11" and sets changed.
		/// </summary>
		protected static string replace(IDictionary replacements, string source, out bool changed) {
			ArrayList l = new ArrayList();
			int l2 = source.Length;
			int index = 0;
			foreach (string key in replacements.Keys) {
				index = 0;
				while((index = source.IndexOf(key,index)) != -1) {
					string value = (string)replacements[key];
					l2 += 	value.Length-key.Length;
					l.Add(new ReplaceOccurance(index,key.Length,value.Length,value)) ;
					if (++index >= source.Length) break;
				}
			}
			if (l.Count != 0) {
				l.Sort();
				StringBuilder sb = new StringBuilder(l2 < 0 ? 0 : l2);
				index = 0;
				int x;
				foreach (ReplaceOccurance o in l) {
					x = o.position-index;
					// A match overlapping an earlier one gives a negative x and is skipped.
					if(x < 0) continue;
					sb.Append(source.Substring(index,x));;
					sb.Append(o.replaceText);
					index += o.paramLen+ x;
				}
				sb.Append(source.Substring(index));
				changed= true;
				return sb.ToString();
			} else {
				changed= false;
				return source;
			}
		}

		/// <summary>
		/// Passes repeat until one finds no key, so replacement text that contains a key is
		/// expanded again. For example, {"A":"B","B":"c"} turns "A" into "B", then into "c".
		/// </summary>
		public static string replaceAll(IDictionary replacements, string source) {
			string v = source;
			bool changed = true;
			while (changed) {
				v = replace(replacements, v, out changed);
			} 			
			return v;
		}
		public static string replace(IDictionary replacements, string source) {
			bool changed = false;
			return replace(replacements, source, out changed);
		}

		/// <summary>
		/// Ordering uses position only, which is what the rebuild loop in replace needs.
		/// </summary>
		class ReplaceOccurance : IComparable{
			public int position;
			public int paramLen;
			public int replaceLen;
			public string replaceText ;
			public ReplaceOccurance(int position, int paramLen, int replaceLen,string replaceText) {
				this.position = position ;
				this.paramLen = paramLen ;
				this.replaceLen = replaceLen ;
				this.replaceText = replaceText ;
			}
			public int CompareTo(object obj){
				if(((ReplaceOccurance)obj).position == position) return 0 ;
				return position < ((ReplaceOccurance)obj).position  ? -1 : 1;
			}
		}
		/// <summary>
		/// A count of zero gives "".
		/// </summary>
		public static string repeat(string s, int count){
			StringBuilder sb  = new StringBuilder(s.Length*count);
			while(count-- > 0){
				sb.Append(s);
			}
			return sb.ToString();
		}
		/// <summary>
		/// The first character is the delimiter. For example, "|a|b" gives {"a","b"} and ",x,,y"
		/// gives {"x","","y"}. Results for non-empty strings are cached in a shared table, and
		/// later calls with the same string return the same array instance.
		/// </summary>
		protected internal static System.Collections.IDictionary tokenizeOnFirstChar_ = new System.Collections.Hashtable() ;
		public static IList tokenizeOnFirstChar( string s) {
			if(s == null)s = "" ;
			IList result = (IList)tokenizeOnFirstChar_[s] ;
			if(result == null){
				if(s.Length == 0) result = new string[0]; 
				else {
					result = s.Substring(1).Split(new char[] {s[0]}) ;
					tokenizeOnFirstChar_[s] = result ; 
				}
			}
			return result ;
		}
		/// <summary>
		/// The new array keeps the element type. Shrinking truncates, and growing leaves default
		/// values, so an int[3] copied to length 5 ends with two zeros.
		/// </summary>
		public static object copyArray(object origArray,int newLength){
			int origLength = ((Array)origArray).Length ;
			Type arrayElemType = origArray.GetType().GetElementType() ;
			object newArray = System.Array.CreateInstance(arrayElemType,newLength) ;
			Array.Copy((Array)origArray,0,(Array)newArray,0,Math.Min(origLength,newLength)) ;
			return newArray ;
		}
		/// <summary>
		/// Returns a new array one longer, with elem in the last slot. The original array is
		/// unchanged.
		/// </summary>
		public static object appendToArray(Array origArray, object elem){
			int origLength = origArray.Length ;
			Type elemType = origArray.GetType().GetElementType() ;
			Array newArray = System.Array.CreateInstance(elemType,origLength+1) ;
			Array.Copy((Array)origArray,0,(Array)newArray,0,origLength) ;
			newArray.SetValue(elem,origLength) ;
			return newArray ;
		}

		/// <summary>
		/// Only direct children are searched. The first one whose Name matches is returned, or null
		/// when none does.
		/// </summary>
		public static XmlElement findChildWithName(XmlElement parent, string name) {
			for(XmlNode n = parent.FirstChild ; n != null ; n = n.NextSibling){
				if(n.Name.Equals(name)){
					return (XmlElement)n ;
				}
			}
			return null ;
		}

		/// <summary>
		/// Type.GetType is tried first. For "Type,Assembly" names, the RootLoadAssembly macro's
		/// assembly is tried next (a trailing ".exe" is dropped), then a partial-name load, then a
		/// file load. ".dll" is appended when the name has no .dll or .exe ending, so
		/// "My.Foo,MyLib" loads "MyLib.dll". Load failures throw. Only found types are cached under
		/// the dash-separated key, so a failed lookup is retried on the next call.
		/// </summary>
		public static Type findType(string classname) {
			string hashKey = classname.Replace('.','-') ;
			Type result = (Type)s_classTypes.get(hashKey) ;
			if(result == null){
				result = Type.GetType(classname);
				if(result == null){
					int commaPos = classname.IndexOf(',');
					if(commaPos != -1) {
						Assembly assem = null ;
						string assemblyName = null ;
						string rootAssembly = Application.currentApp.resMgr.getMacro("RootLoadAssembly") ;
						string typeName = classname.Substring(0,commaPos);
						if(!Cmn.IsEmpty(rootAssembly)){
							try{
								if(rootAssembly.EndsWith(".exe")) rootAssembly = rootAssembly.Substring(0,rootAssembly.Length-4); ;
								assem = Assembly.Load(rootAssembly) ;
								result = assem.GetType(typeName) ;
								if(result == null) assem = null ;
							}
							catch(Exception ){assem = null ;}
						}
						if(assem == null){
							string currentDir = System.IO.Directory.GetCurrentDirectory() ;
							assemblyName = classname.Substring(commaPos+1) ;
							string assemblyExt = assemblyName.Substring(assemblyName.Length-4) ; 
							if(String.Compare(assemblyExt,".dll",false) != 0 && String.Compare(assemblyExt,".exe",false) != 0) assemblyName += ".dll" ;
							try {
								string assemblyShortName = classname.Substring(commaPos+1) ;
								assem = Assembly.LoadWithPartialName(assemblyShortName) ;
								if(assem == null) assem = Assembly.LoadFrom(assemblyName) ;
							}
							catch(Exception e){
								throw new ReflectionException(classname.Substring(0,commaPos),String.Format("Unable to load assembly '{0}'.",assemblyName),e);
							}
						}
						if(assem != null) result = assem.GetType(typeName) ;
						else throw new ReflectionException(typeName,String.Format("Unable to load assembly '{0}'.",assemblyName)) ;
					}
				}
				if(result != null) s_classTypes.put(hashKey,result) ;
			}
			return result ;
		}

		/// <summary>
		/// An already loaded assembly matches when the requested name starts with its simple name
		/// plus ".exe" or ".dll", chosen from the request's ending. For example, "Foo.dll" matches
		/// a loaded "Foo, Version=...". Otherwise the last four characters are dropped and Load,
		/// partial-name load and file load are tried in turn. Failures are logged and return null
		/// instead of throwing.
		/// </summary>
		public static Assembly findAssembly(string assName) {
			Application.currentApp.Log.println(LoggingLevels.Low,"Will look for assembly {0}",assName) ;
			String assEnd = ".dll";
			if(assName.EndsWith(".exe",System.StringComparison.CurrentCultureIgnoreCase)) assEnd = ".exe" ; 
			Assembly result = null ;
			//Search to see if we have a previously loaded assembly that fits the bill.
			Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
			foreach(Assembly ass in assemblies){
				string assNameShort = ass.FullName ;
				assNameShort =  assNameShort.Substring(0,assNameShort.IndexOf(',')) + assEnd;
				if(assName.StartsWith(assNameShort)) return ass ;
			}
			Application.currentApp.Log.println(LoggingLevels.Low,"Couldnt find assembly {0} loaded already",assName) ;
			assName = assName.Substring(0,assName.Length-4) ;
			Application.currentApp.Log.println(LoggingLevels.Low,"Will try to load assembly {0} by load",assName) ;
			Application.currentApp.Log.println(LoggingLevels.Low,"Current directory is {0}",System.IO.Directory.GetCurrentDirectory()) ;
			try {
				result = System.Reflection.Assembly.Load(assName) ;
			}
			catch(Exception e){
				Application.currentApp.Log.println(LoggingLevels.Low,"Could not load assembly due to: {0}",e) ;
			}
			if(result == null){
				try {
					result = System.Reflection.Assembly.LoadWithPartialName(assName) ;
					if(result == null) result = System.Reflection.Assembly.LoadFrom(assName) ;
				}
				catch(Exception ){}
			}
			if(result == null){
				Application.currentApp.Log.println(LoggingLevels.Low,"Never could load assembly needed: {0}",assName) ;
			}
			return result ;
		}

		public static object createType(Type theType, string theVal) {
			return createType(theType,new System.Type[] {typeof(System.String)},new object[] {theVal},true) ;
		}

		/// <summary>
		/// For string, the first value's text is returned, or null for a null value. Reference
		/// types use the constructor matching paramTypes. Enums are parsed case-insensitively from
		/// the first value. Other value types use their static Parse(string): with no values,
		/// common primitives return zero, false or a default, and the rest parse "". When nothing
		/// matches, any public constructor with the right argument count is tried. With
		/// throwException false, failures yield null.
		/// </summary>
		public static object createType(Type classType, Type[] paramTypes, object[] paramValues, bool throwException) {
			MethodBase constructor = null ;
			object retVal = null ;
			if(classType.FullName == "System.String"){
				if(paramValues.Length > 0){
					if(paramValues[0] == null) return null ;
					return paramValues[0].ToString() ;
				}
			}
			if (!classType.IsValueType ) {
				constructor = classType.GetConstructor(paramTypes);
			}else {
				//Value types dont evidently have constructors
				if(classType.IsEnum){
					//Enums are created by passing string value of enum
					if(paramValues.Length != 0) return System.Enum.Parse(classType,paramValues[0].ToString(),true) ;
					else return null ;
				}
				constructor = classType.GetMethod("Parse",new System.Type[] {typeof(System.String)});
				if(paramValues.Length == 0){
					//if its one of the core types, return nonempty value by default for parsing
					if(classType == typeof(int)) return 0 ;
					else if(classType ==  typeof(short)) return (short)0 ;
					else if(classType == typeof(long)) return (long)0 ;
					else if(classType == typeof(double)) return 0.0 ;
					else if(classType == typeof(bool)) return false ;
					else if(classType == typeof(byte)) return (byte)0 ;
					else if(classType == typeof(System.DateTime)) return new System.DateTime() ;
					else if(classType == typeof(System.Char)) return '\0' ;
					paramValues = new object[] {""};
				}
				// A DateTime passed directly is returned as is.
				else if(classType == typeof(System.DateTime) && paramValues[0] is System.DateTime) return paramValues[0] ;
				else if(paramValues.Length != 1){
					// Several arguments reduce to the first one's string form.
					paramValues = new object[] {paramValues[0].ToString()};
				}
			}
			if(constructor == null){
				ConstructorInfo[] constructorInfos = classType.GetConstructors() ;
				for(int i = 0 ; i < constructorInfos.Length ; i++){
					try {
						if(constructorInfos[i].GetParameters().Length == paramValues.Length) return constructorInfos[i].Invoke(paramValues) ; 
					}
					catch(Exception){}
				}
				if(throwException) throw new ReflectionException(classType.Name,String.Format("Able to load assembly, and find class type, but cannot find constructor or 'Parse' method that takes the param types '{0}'",paramTypes)) ;
			}
			else {
				try {
					if(constructor.IsConstructor)
						retVal = ((ConstructorInfo)constructor).Invoke(paramValues);
					else if(constructor.IsStatic)
						retVal = constructor.Invoke(null,paramValues) ;
				}
				catch(Exception e){
					// A null first argument turns a failed construction into null instead of an
					// error. A TargetInvocationException is unwrapped so the cause thrown inside
					// the constructor is reported.
					if(paramValues != null && paramValues.Length != 0 && paramValues[0]==null) return null ;
					if(e is TargetInvocationException && e.InnerException != null)
						e = e.InnerException ;

					if(throwException) throw new ReflectionException(e,classType.Name,"Unable to create instance of given class type because an exception was thrown during construction") ;
				}
			}
			return retVal ;
		}

		public static object callStatic(
			string classname,
			string methodname,
			Type[] paramTypes,
			params object[] paramValues
			)
		{
			object retVal = null;
			Type cl = findType(classname) ;

			if(cl != null){
				// The first public static member with that name decides the outcome. A method is
				// invoked with the given values and the binder picks the overload. A property or
				// field is read and the values are ignored, which is how enum members are fetched.
				MemberInfo[] mbi = cl.GetMember(methodname,BindingFlags.Public | BindingFlags.Static) ;
				if(mbi.Length > 0){
					if(mbi[0].MemberType == MemberTypes.Method) 
						retVal = cl.InvokeMember(methodname,BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod,null,null,paramValues) ;
					else if(mbi[0].MemberType == MemberTypes.Property)
						retVal = ((PropertyInfo)mbi[0]).GetValue(null,new object[] {}) ;
					else if(mbi[0].MemberType == MemberTypes.Field)
						retVal = ((FieldInfo)mbi[0]).GetValue(null) ;
					else
						throw new ReflectionException(classname,"Unable to load assembly for static method call") ;
				}
				else throw new ReflectionException(classname,"Able to load assembly, but cannot find static method with given name") ;
			}
			else {
				throw new ReflectionException(classname,"Unable to load assembly for static method call") ;
			}

			return retVal;
		}
		/// <summary>
		/// Any lookup failure, including an assembly that cannot be loaded, gives false.
		/// </summary>
		public static bool classExists(string classname) {
			try {
				Type cl = findType(classname);
				return cl != null ;
			}
			catch(Exception ){}
			return false ;
		}
	}

	/// <summary>
	/// Extension-method forms of Cmn.IsEmpty and Cmn.IsFalse with the same rules.
	/// </summary>
	public static class CmnExtensions {
		public static bool IsEmpty(this string v) { return Cmn.IsEmpty(v); }
		public static bool IsFalse(this object v) { return Cmn.IsFalse(v); }
	}
}
