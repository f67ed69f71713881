using Swaf;
using Swaf.Config;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Resource;
using Swaf.Gui;
using Swaf.Logging;
using Swaf.Security;
using System;
using System.Collections;

namespace Swaf
{
	/// <summary>
	///  Basis for application architecture, for an application to be able to function it requires a reference to an IApplication
	/// Many implementors of this interface will also be <see cref="IDescriptive"/>
	/// </summary>
	public interface IApplication
	{
		/// <summary>
		/// Get application's Audit service. 
		/// </summary>
		IAudit Audit { get; }

		/// <summary>
		/// Get the application's Log service.  
		/// </summary>
		ILog Log { get; }

		/// <summary>
		/// Get the application's Trace service
		/// </summary>
		ITrace Trace { get; }

		/// <summary>
		/// Get the application's implementation of a BizObjectManager.  Note this can change over the life of the app 
		/// </summary>
		IBizObjManager bizObjMgr { get; }

		/// <summary>
		/// Get the application's implementation of a RuleManager.  Note this can change over the life of the app 
		/// </summary>
		IRuleManager ruleMgr { get; }

		/// <summary>
		/// Get the application's implementation of a ResourceManager.  Note this can change over the life of the app 
		/// </summary>
		 IResourceManager resMgr { get; }

		/// <summary>
		/// Get the application's implementation of a GuiManager.  Note this can change over the life of the app 
		/// </summary>
		IGuiManager guiMgr { get; }
	

		/// <summary>
		/// Get the application's implementation of a SecurityManager.  Note this can change over the life of the app 
		/// </summary>
		ISecurityManager securityMgr { get; }

		/// <summary>
		/// Everything has to somehow be able to store and retrieve information about an application, 
		/// so appData serves this purpose in exactly the same manner across the entire framework
		/// </summary>
		IMap appData { get; }

		/// <summary>
		/// exists for the same reasons as appData but for session specific info.
		/// </summary>
		IMap sessionData { get; }

		/// <summary>
		/// gets the session id 
		/// </summary>
		string sessionId { get; }

		/// <summary>
		/// gets the sessionInfo object for the app
		/// </summary>
		ISessionInfo sessionInfo { get; }

		/// <summary>
		/// True if there is a valid Session open, else false
		/// </summary>
		bool isValidSession { get; }

		/// <summary>
		/// tells whether or not this app is dependent on a gloabl parent app
		/// </summary>
		bool isTiedToRemoteGlobalApp { get; set; }

		/// <summary>
		/// True when the application is in Browse mode<br/>
		/// e.g. used by BizObject to not set 'lastModified info' when no data Modifications are going to occur  
		/// </summary>
		bool inBrowseMode { get; }

		/// <summary>
		/// gets the factory object for the app
		/// </summary>
		IDictionary factory { get; }

		/// <summary>
		/// Named class factories, looked up by factory name.
		/// </summary>
		IFactoryManager factories { get; }
	}

	/// <summary>
	/// Each IApplicationChild is delegated off to the appropriate Component Managing system which instantiates components and sets each component up with a reference
	/// to an IApplication, so that all objects that may eventually run in/under an application can reference their app through IApplication services.
	///  
	/// NOTE: Application Components that are not <see cref="IApplicationChild"/>, are still created through <see cref="IClassFactory"/> implementations, through 
	/// <see cref="IApplication"/> instances, but they will not automatically get back references to the applications that create them.
	/// </summary>
	public interface IApplicationChild : IApplication
	{
		/// <summary> 
		/// This method will be called by the GuiManager to allow implementing classes to initialize themselves before they are exposed.  
		/// </summary>
		/// <param name="app">The running Application instance</param>
		/// <param name="config">An instance of the applications Config Manager</param>
		void setupForConfig(IApplication app, Swaf.Config.IConfigManager config);
	}


	/// <summary>
	/// Equivalent of a form of Reflection dynamics; Many complex systems in the framework are sharing and using ClassFactory instances.
	/// </summary>
	public interface IClassFactory
	{
		/// <summary>
		/// Returns the 'name' of this class factory FOR DEBUGGING AND TRACING PURPOSES ONLY
		/// </summary>
		string Name { get; }

		/// <summary>
		/// Create an instance for the given registered nickname: key( usually the ClassFactory entry name), otherwise return null.
		/// </summary>
		/// <param name="nickName"> Key</param>
		/// <param name="createParams">An array of parameters to use for the constructor</param>
		/// <returns></returns>
		/// <exception cref="ArgumentException">thrown if nickName is null</exception>
		object createFromNickName(string nickName, params object[] createParams);
		
		/// <summary>
		/// Create an object using the given pattern.
		/// </summary>
		/// 
		/// <param name="pattern">
		///  This is the pattern of the form: ( 'Namespaces.ClassName[: Assembly][: SubClassName]' )
		///  Example: 'System.String : mscorlib'
		/// </param>
		/// <param name="createParams">An array of parameters to use for the constructor</param>
		/// <returns></returns>
		/// <exception cref="ArgumentException">thrown if pattern is null or in an illegal format</exception>
		object createFromPattern(string pattern, params object[] createParams);

		/// <summary> 
		/// Returns an <see cref="IDictionary"/> interface to the <b>READ-ONLY</b> underlying entries table/collection of this <see cref="IClassFactory"/> instance, 
		/// where 'read-only' means the underlying entries collection should not be added to/deleted from.  You cannot call setter operations(Add(),Remove(), etc.) on this dictionary as it's entries collection is read-only by intent.
		/// </summary>
		IDictionary entries { get; }
	}
	/// <summary>
	/// Wraps or replaces an instance produced by a class factory.
	/// </summary>
	public interface IDecorator
	{
		/// <summary>
		/// The <b>Name</b> of a decorator identifies the 'flavor / category' of the decorator, for instance: in an AppConfig an 
		/// <see cref="IProperty.name">IProperty name</see> can have Decorators: 'a' whose <b>Value</b> is 'shouldBeReadonly' and name is 'BaseStyle'
		/// and 'b' whose <b>Value</b> is 'is scrollable' and name is 'ExtraStyles'.  Any GUI style
		/// specific configuration implementation [i.e. looking for an "Xxx-Gui-Style" decorator] know to look for templates with decorators
		/// whose name is 'BaseStyle' afterwhich they will call its <see cref="Value"/> which should give them in the above example 'shouldBeReadonly'.
		/// </summary>
		string Name { get; }

		/// <summary>
		/// See <see cref="Name"/> above.
		/// </summary>
		string Value { get; }

		/// <summary>
		/// Returns true(a <b>standin</b>) if the instance returned by getInstance() is just a tool for its Factory to use 
		/// </summary>
		bool IsStandin { get; }

		/// <summary>
		/// May return the same instance it was asked to 'decorate' [preserving the type], or a more decorated version of the instance, [e.g. a wrapper that keeps the type], etc.
		/// It may not always return an object of exactly the same type, check the <see cref="IsStandin"/> property to see.
		/// 
		/// <p><b>NOTE:</b>DO NOT CALL DIRECTLY.
		/// This call will not work <b>unless</b> the caller is the ClassFactory libary or another <see cref="IDecorator"/> instance; in 
		/// either case the other instances works with this <see cref="IDecorator"/> in constructing the ClassFactory product instance to hand off to
		/// its caller.</p>
		/// </summary>
		object decorateInstance(object theInst);
	}

	/// <summary>
	/// Gaurantees access to generic descriptive information.  Can be used by any presentation system to obtain Descriptions
	/// of components, so that the infrastructure doesn't have to know about how help information is represented or
	/// generated.
	/// </summary>
	public interface IDescriptive
	{
		/// <summary>a short name for this component</summary>
		string ShortName { get; }

		/// <summary>a medium sized name for this componenet</summary>
		string MediumName { get; }

		/// <summary>returns a description of this component</summary>
		string Description { get; }
	}

	/// <summary>
	/// Gives class factories by their name.
	/// </summary>
	public interface IFactoryManager
	{
		/// <summary>
		/// The factoryName key is the factory name.
		/// </summary>
		IClassFactory this[string factoryName]{get;}
	}

	/// <summary>
	/// An <see cref="IProperty"/> is a configurable named (and valued) entity.  It's simply intended to be a string-for-string replacement, though 
	/// conceivablly it could be something more sophisticated, it's at least for the sake of discussion, the most basic building block
	/// </summary>
	public interface 	IProperty
	{
		/// <summary>
		/// Only used when composing a Config.  configObjInstance.Xml would not output ANY xml for a Property if false, where as (IProperty) otherPurePropRef.Xml
		/// will evaluate itself (will output xml for itself).  This is because in 'template configs' the actual configuration of a Property
		/// hasn't yet happened.
		/// </summary>
		bool isSerialized { get ; set ;}

		/// <summary>Used to find Config Properties based on name</summary>
		string name { get ; set ;}

		/// <summary>
		/// This is the primitive value of the Property, it could be an XML string a little string a number string, but it is definetly a string
		/// composition.
		/// </summary>
		object val { get ; set;}

		/// <summary>
		/// The intent here is that <see cref="IProperty">Config Props</see> are defined in terms of their use rather than their type (Class Hierarchy, towards 'Configuration As
		/// a Point of View' rather than 'Configuration as Data strutures'.  In a situation where there may possibly be a class hierarchy the place where that is
		/// solved is within this method, where there is a need to differentiate between alternate types of <see cref="IProperty"/>s, for instance in the 
		/// normal case the only thing this needs to do is exactly what class 'normal IProperty' does.
		///  <br>   A Portable-Config user <i>cannot</i> do anything to this method so the assumption is that the was configuration implementor is aware of 
		///  any alternate IPropert(y|ies) that exist in his system so can have this method switch on those types were neccessary.
		///  </br>	
		///  <c>void IProperty.callSet(object onThis)</c> 'callSets' this property on an object passed in, the callSet method is customized by implementing 
		///  classes (such as Property) for their specific semantics.
		/// </summary>
		void callSet(object onThis);
	}

	/// <summary>
	/// Provides a way to session control within an appliation
	/// </summary>
	public delegate void AppShutdownRequest(IApplication app);
	/// <summary>
	/// Raised to ask for an application to start.
	/// </summary>
	public delegate void AppStartRequest(IApplication app);

	/// <summary>
	/// this enum specifies the names of all the various buttons that can appear on the IAppHandler
	/// </summary>
	public enum AppHandlerButton
	{ 
		/// <summary>
		/// The only button value defined so far.
		/// </summary>
		OkButton
	}

	/// <summary>
	/// Application User Interface passned to an <see cref="IAppManagement"/> that enables an application to function
	/// </summary>
	public interface IAppHandler
	{
		/// <summary>
		/// The application name, which can be read or set.
		/// </summary>
		string appName{get;set;}

		string viewName{get;set;}

		/// <summary>
		/// buttons says which buttons the error display offers.
		/// </summary>
		void displayError(string title, string msg, string errorDetailsXML, AppHandlerButton buttons);

		void statusMessage(string msg);

		void messageBox(string title, string msg);

		/// <summary>
		/// viewName is the view to show next.
		/// </summary>
		void navigateToView(string viewName);
	}
	
	/// <summary>
	/// Manager for <see cref="IApplication">Applications</see>
	/// </summary>
	public interface IAppManagement : ISessionAppManagement
	{
		/// <summary>
		/// Open sessions, keyed as the implementation chooses.
		/// </summary>
		IDictionary Sessions { get; }

		void shutdown();

		/// <summary>
		/// Raised to ask for an application to shut down.
		/// </summary>
		event AppShutdownRequest OnAppShutdown;
		event AppStartRequest OnAppStart;
		/// <summary>
		/// Session events use delegates declared with ISessionAppManagement.
		/// </summary>
		event SessionShutdownRequest OnSessionShutdown;
		event SessionStartRequest OnSessionStart;

		
	}
}
