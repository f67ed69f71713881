/*
 * Builds a menu-style command tree from XML or from a business process's actions, and runs
 * callbacks when a command is highlighted or selected. A Command element may bind to a process
 * action. A bare process name gives one child per action, while a process.action address binds to
 * that action alone, with one child per parameter option when it has any. Text and image come from
 * looks keyed by mode and state. Action change events keep Enabled and the option children up to
 * date and raise OnChange.
 */
using System;
using System.Collections;
using Swaf.Container;

namespace Swaf.Gui
{
	[Serializable()]
	public class Command : ICommand
	{
		protected enum CommandType { basicCommand, enumCommand, seperatorCommand };
		protected CommandType m_commandType;
		protected string m_commandState = "";
		protected bool m_enabled = true;
		
		protected class CommandLook
		{
			protected string m_text;
			protected string m_imageUrl;
			
			public CommandLook(string text, string imageUrl)
			{
				m_text = text;
				m_imageUrl = imageUrl;
			}
			
			public string Text
			{ get { return m_text; } }
		
			public string ImageUrl
			{ get { return m_imageUrl; } }
		}

		protected IList m_childCommands;
		protected IDictionary m_commandLooks;
		protected IList m_highlightTriggers = new ArrayList();
		protected IList m_selectTriggers = new ArrayList();
		protected ICommand m_parentCommand;
		protected object m_commandParam;

		/// <summary>
		/// A Command element reads its default look, an optional action binding, and nested Command
		/// and State elements. A Seperator element only sets the type, so its child list and looks
		/// stay null.
		/// </summary>
		public Command(IView view, System.Xml.XmlElement initInfo)
		{
			if (initInfo.Name.Equals("Command"))
			{
				m_childCommands = new ArrayList();
				m_commandLooks = new Hashtable();
				// The default look is stored under key "." (empty mode and state), which is the
				// last key findLook tries.
				m_commandLooks[buildLookKey("","")] = buildLook(initInfo);
				System.Xml.XmlAttribute actionNameAttr = initInfo.GetAttributeNode("forProcessAction");
				if (actionNameAttr != null)
					attachToProcessAction( view, actionNameAttr.Value );
				// This runs after attachToProcessAction, so nested Command elements are appended
				// to any children the binding created.
				processChildCommands( view, initInfo );
			}
			else if (initInfo.Name.Equals("Seperator"))
				m_commandType = CommandType.seperatorCommand;
		}
		
		/// <summary>
		/// Child for one parameter option. It shares the parent's looks dictionary and registers
		/// the action's trigger method, which attemptCallback calls with the option first.
		/// </summary>
		public Command(Command parent, IAction action, string paramOption, IDictionary looks)
		{
			m_commandLooks = looks;
			m_parentCommand = parent;
			m_commandParam = paramOption;
			m_enabled = action.Enabled;
			m_commandType = CommandType.basicCommand;
			registerTrigger(CommandMode.Selected, action, "trigger");
		}
		
		public Command(Command parent, IAction action)
		{
			m_commandLooks = new Hashtable();
			m_commandLooks[buildLookKey("","")] = new CommandLook(action.ShortName, "");
			m_parentCommand = parent;
			setupForSingleAction(action);
		}
		
		public event CommandChanged OnChange;
		
		public bool UseChildenAsStandins { get { return m_commandType == CommandType.enumCommand; } }
		
		public bool IsSeperator { get { return m_commandType == CommandType.seperatorCommand; } }
		
		/// <summary>
		/// Each trigger is a DynamicCall of the named method on callbackObj. Any mode other than
		/// Highlighted or Selected throws.
		/// </summary>
		public void registerTrigger(CommandMode mode, object callbackObj, string methodName)
		{
			switch (mode)
			{
				case CommandMode.Highlighted:	m_highlightTriggers.Add(new DynamicCall(callbackObj,methodName)); break;
				case CommandMode.Selected:		m_selectTriggers.Add(new DynamicCall(callbackObj,methodName)); break;
			default:
				throw new Exception(String.Format("Invalid CommandMode option: {0}", mode.ToString()));
			}
		}
		
		public IList Children { get { return m_childCommands; } }
		
		public string getText(CommandMode mode)
		{
			string text = "";
			CommandLook look = findLook(mode);
			// With a parameter, the look text is a format string: text "Open {0}" with parameter
			// "log" gives "Open log".
			if (look != null)
				text = m_commandParam == null ? look.Text : String.Format(look.Text, m_commandParam);
			return text;
		}
		
		public System.Uri getImageUrl(CommandMode mode)
		{
			System.Uri url = null;
			CommandLook look = findLook(mode);
			if (look != null && look.ImageUrl != null && look.ImageUrl.Length > 0)
				url = new System.Uri(look.ImageUrl, System.UriKind.RelativeOrAbsolute);
			return url;
		}
		
		public bool Enabled
		{
			get { return m_enabled; }
			set { m_enabled = value; if (OnChange != null) OnChange( this, CommandChangeType.Enabled ); }
		}
		
		public void triggerSelection()
		{
			foreach (DynamicCall call in m_selectTriggers)
				attemptCallback(call);
		}
				
		public void triggerHighlight()
		{
			foreach (DynamicCall call in m_highlightTriggers)
				attemptCallback(call);
		}
		
		/// <summary>
		/// First tries the callback with the command parameter; if there is none or the callback
		/// takes no such parameter, it calls with no arguments. Only a missing method of either
		/// form is passed over; a failure of the callback itself reaches the caller.
		/// </summary>
		protected void attemptCallback(DynamicCall call)
		{
			bool called = false;
			try
			{
				if (m_commandParam != null)
				{
					call.call(m_commandParam);
					called = true;
				}
			}
			catch(Swaf.BizRule.BadRuleCallException) { ; }
			
			if (!called)
			{
				try
				{
					call.call();
				}
				catch(Swaf.BizRule.BadRuleCallException) { ; }
			}
		}
		
		/// <summary>
		/// The key is mode and state joined by a dot, so ("Selected", "") gives "Selected.".
		/// </summary>
		protected string buildLookKey(string mode, string state)
		{
			return String.Format("{0}.{1}", mode, state);
		}
		
		protected CommandLook buildLook(System.Xml.XmlElement info)
		{
			return new CommandLook( info.GetAttribute("text"), info.GetAttribute("imageUrl") );
		}
		
		protected CommandLook findLook(CommandMode mode)
		{
			// Keys are tried most specific first: mode with state, then any mode with state, then
			// the default look. For Selected with an empty state, that checks "Selected.", "." and
			// ".".
			string[] checkOrder =
				{
					buildLookKey( mode.ToString(), this.m_commandState ),
					buildLookKey( "", this.m_commandState ),
					buildLookKey( "", "" )
				};
			
			foreach (string key in checkOrder)
				if (m_commandLooks.Contains( key ))
					return (CommandLook)m_commandLooks[ key ];
			
			System.Diagnostics.Debug.Assert( false, "Should never reach this point... Right?" );
			return null;
		}
		
		protected void attachToProcessAction(IView view, string actionName)
		{
			// The first part of the address names a business process in the view. A name with no
			// further part binds to the whole process.
			string actionBpName = NameAddress.getFirstAddress( actionName );
			IBusinessProcess bprocess = (IBusinessProcess)view.namedElement( actionBpName );
			if (bprocess == null)
				throw new Exception(String.Format("Invalid business process specifid for command: {0}", actionName));
			
			if (NameAddress.isSingleAddress(actionName))
			{
				m_childCommands = new ArrayList();
				m_commandType = CommandType.enumCommand;
				foreach (IAction action in bprocess.Actions.Values)
				{
					Command command = new Command( this, action );
					m_childCommands.Add( command );
				}
			}
			else
			{
				string actionActionName = NameAddress.getRemainingAddress( actionName );
				setupForSingleAction( bprocess.Actions[ actionActionName ] );
			}
		}
		
		protected void setupForSingleAction(IAction action)
		{
			System.Diagnostics.Debug.Assert( !(action == null) );
			m_enabled = action.Enabled;
			
			// An action with parameter options becomes an enumerated command with one child per
			// option. Otherwise, selecting the command calls the action's trigger method.
			if (action.ValidParameterOptions.Count > 0)
				setupFromEnumeratedAction( action );
			else
				setupFromSimpleAction( action );
			
			// This subscription keeps Enabled and the option children in step with later changes
			// to the action.
			action.ActionChanged += new ActionChanged( onActionChanged );
		}
		
		protected void setupFromEnumeratedAction(IAction action)
		{
			// The child list is replaced, so a rebuild after a parameter-options change drops the
			// old children.
			m_childCommands = new ArrayList();
			m_commandType = CommandType.enumCommand;
			foreach (string parm in action.ValidParameterOptions)
			{
				Command command = new Command( this, action, parm, m_commandLooks );
				m_childCommands.Add( command );
			}
		}
		
		protected void setupFromSimpleAction(IAction action)
		{
			m_commandType = CommandType.basicCommand;
			registerTrigger( CommandMode.Selected, action, "trigger" );
		}
		
		protected void processChildCommands(IView view, System.Xml.XmlElement initInfo)
		{
			foreach (System.Xml.XmlNode node in initInfo.ChildNodes)
			{
				System.Xml.XmlElement child = node as System.Xml.XmlElement;
				if (child == null)
					continue;
				if (child.Name.Equals("Command"))
				{
					Command command = new Command( view, child );
					m_childCommands.Add( command );
				}
				else if (child.Name.Equals("State"))
				{
					string state = child.GetAttribute("name");
					// A State element sets the look for that state in any mode. Its image comes
					// from the "image" attribute, not "imageUrl" as on the command itself.
					m_commandLooks[buildLookKey("",state)] = new CommandLook( child.GetAttribute( "text" ), child.GetAttribute( "image" ) );
				}
			}
		}
		
		private void onActionChanged(object sender, ActionChangeType type)
		{
			if (type == ActionChangeType.Enabled)
				Enabled = ((IAction)sender).Enabled;
			else if (type == ActionChangeType.ParameterOptions && m_commandType == CommandType.enumCommand)
			{
				setupFromEnumeratedAction((IAction)sender);
				if (OnChange != null)
					OnChange( this, CommandChangeType.DisplayInfo );
			}
		}
	}
}
