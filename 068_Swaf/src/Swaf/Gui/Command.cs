using System;
using System.Collections;
using System.Xml;

namespace Swaf.Gui
{
	public delegate void CommandChanged(object command, CommandChangeType cct);
	
	/// <summary>
	/// Menu command built from XML or from business-process actions; it is a basic (executable),
	/// enumerated (children stand in for it) or separator command.
	/// </summary>
	public class Command : ICommand
	{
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
			{
				get { return m_text; }
			}

			public string ImageUrl
			{
				get { return m_imageUrl; }
			}
		}

		protected enum CommandType {basicCommand, enumCommand, seperatorCommand};

		protected CommandType m_commandType;

		protected IList m_childCommands;

		protected string m_commandState = "";

		protected IDictionary m_commandLooks;

		protected ICommand m_parentCommand;

		protected object m_commandParam;

		protected bool m_enabled = true;

		/// <summary>
		/// Callbacks run on highlight and on selection; each holds a target object and a method
		/// name.
		/// </summary>
		protected IList m_highlightTriggers = new ArrayList();

		protected IList m_selectTriggers = new ArrayList();

		public event CommandChanged OnChange;

		/// <summary>
		/// Initializes this command object from the specified initialization element.
		/// </summary>
		/// <param name="view">The view that contains this command.</param>
		/// <param name="initInfo">Initialization xml element.</param>
		public Command(IView view, XmlElement initInfo)
		{
			// Only "Command" and "Seperator" elements are recognised; any other element name
			// leaves the command with no looks and no children.
			if(initInfo.Name.Equals("Command"))	//Command... main set of menu entries.
			{
				m_childCommands = new ArrayList();
				m_commandLooks = new Hashtable();

				//There will always be one here... the default look.
				//Other possible looks would be stored under pairs with a mode & state.
				m_commandLooks[buildLookKey("", "")] = buildLook(initInfo);

				//Look for 'forProcessActon' attribute.
				XmlAttribute forProcAttr;
				// The attribute is read before the child elements, so children added by the action
				// come before children from the XML.
				if((forProcAttr = initInfo.GetAttributeNode("forProcessAction")) != null)
				{
					attachToProcessAction(view, forProcAttr.Value);
				}

				//Look for child nodes... will be command and states(looks) combo.
				processChildCommands(view, initInfo);
			}
			else if(initInfo.Name.Equals("Seperator"))
			{
				m_commandType = CommandType.seperatorCommand;
				//This is supposed to be a seperator so the only thing we need to remember will be
				//the CommandType.
				//A command node with one of these types represents a static list of ICommands.
				//A command node with the CommandType.seperatorCommand type represents a place where
				//the contents of the list will appear... the used is free to interpret the meaning of
				//the seperator in their own way.
			}
		}

		/// <summary>
		/// Creates an enumerated child command of a parent command w/ a space parameter
		/// to use with an action for creating real command Action to actions.
		/// 
		/// Not really useful outside of the class as is.
		/// </summary>
		public Command(Command parent, IAction action, string paramOption, IDictionary looks)
		{
			//Use the hash from the parent command..
			m_commandLooks = looks;
			// The looks dictionary is shared with the parent, not copied, so a state look added to
			// one shows on all siblings.
			m_parentCommand = parent;

			//No childer at this level because we are at the bottom of the command hierarchy...
			//basic commands like this one don't have children... m_parent will be nonnull.

			m_commandParam = paramOption;
			// The enabled flag is copied once; these children do not subscribe to the action's
			// change events.
			m_enabled = action.Enabled;

			//BasicCommands are executable.
			m_commandType = CommandType.basicCommand;

			//Basic commands are not enumerated with no looks will have to rely on the enum
			//parent look or base command look to show up on the front end.
			registerTrigger(CommandMode.select, action, "trigger");
		}

		/// <summary>
		/// This command depends on a single action execCall... 
		/// </summary>
		public Command(Command parent, IAction action)
		{
			//Default hash... will have non-highlighted/standard entry by default.
			m_commandLooks = new Hashtable();
			// The default look uses the action's short name as text and an empty image url.
			m_commandLooks[buildLookKey("","")] =
				new CommandLook(action.ShortName, "");

			m_parentCommand = parent;

			setupForSingleAction(action);
		}

		#region public methods

        /// <summary>
        /// Only highlight and select are accepted; any other mode throws.
        /// </summary>
        public void registerTrigger(CommandMode mode, object callbackObj, string methodName)
        {
            switch (mode)
            {
                case CommandMode.highlight:
                    m_highlightTriggers.Add(new DynamicCall(callbackObj, methodName));
                    break;
                case CommandMode.select:
                    m_selectTriggers.Add(new DynamicCall(callbackObj, methodName));
                    break;
                default:
                    throw new Exception(string.Format("Invalid CommandMode option: {0}", mode.ToString()));
            }
        }

		public IList Children
		{
			get {return m_childCommands;}
		}

		public string getText(CommandMode mode)
		{
			string retval = "";

			CommandLook look = findLook(mode);

			if(look != null)
			{
                // For enumerated children the look text is a format string, so "Open {0}" with
                // parameter "a.txt" shows "Open a.txt".
                retval = (m_commandParam == null) ? look.Text : string.Format(look.Text, m_commandParam);
			}

			return retval;
		}

		public Uri getImageUrl(CommandMode mode)
		{
			Uri retval = null;

			CommandLook look = findLook(mode);

			if(look != null && look.ImageUrl != null && look.ImageUrl.Length > 0)
			{
				// An empty image url makes the Uri constructor throw, so looks without one return
				// no image.
				retval = new Uri(look.ImageUrl, UriKind.RelativeOrAbsolute);
			}

			return retval;
		}

		public bool Enabled
		{
			get {return m_enabled;}
			set
			{
				m_enabled = value;
				if(OnChange != null)
				{
					OnChange(this, CommandChangeType.Status);
				}
			}
		}

		public bool UseChildenAsStandins
		{
			get
			{
				return m_commandType == CommandType.enumCommand;
			}
		}

		public bool IsSeperator
		{
			get
			{
				return m_commandType == CommandType.seperatorCommand;
			}
		}

		public void triggerSelection()
		{
			foreach(DynamicCall c in m_selectTriggers)
			{
				attemptCallback(c);
			}
		}
		public void triggerHighlight()
		{
			foreach(DynamicCall c in m_highlightTriggers)
			{
				attemptCallback(c);
			}
		}

		#endregion

		#region protected methods

		/// <summary>
		/// Tries to callback with the first known enumerated parameter if it exists and
		/// tries to callback without parameters if there isn't.  Doesn't throw for a missing method
		/// because sometimes we might not know which situation we are in...
		/// </summary>
		/// <param name="call"></param>
		protected void attemptCallback(DynamicCall call)
		{
			// Tries the call with the command parameter first and falls back to no arguments if
			// there is no parameter or no method takes it; a failing trigger itself reaches the
			// caller.
			bool done = false;
			try
			{
				if(m_commandParam != null)
				{
					call.call(m_commandParam);
					done = true;
				}
			}
			catch(Swaf.BizRule.BadRuleCallException)
			{
			}

			if(! done)
			{
				try
				{
					call.call(new object[0]);
				}
				catch(Swaf.BizRule.BadRuleCallException)
				{
				}
			}

		}

		/// <summary>
		/// Keys are "mode.state"; the default look is ".".
		/// </summary>
		protected string buildLookKey(string mode, string state)
		{
			return string.Format("{0}.{1}", mode, state);
		}

		/// <summary>
		/// From a node containing 'text' and 'imageUrl' attributes,
		/// builds a command look object.
		/// </summary>
		protected CommandLook buildLook(XmlElement info)
		{
			return new CommandLook(info.GetAttribute("text"), info.GetAttribute("imageUrl"));
		}

		/// <summary>
		/// Returns null only if even the default "." look is absent.
		/// </summary>
		protected CommandLook findLook(CommandMode mode)
		{
			CommandLook retval = null;

			//That is, will attempt to find specific look, then will attempt to
			//find state independent look for mode then will attempt to find the
			//command look for no mode or state...
			string[] lookKeys =
				new string[3] {buildLookKey(mode.ToString(), m_commandState),
								buildLookKey("", m_commandState),
								buildLookKey("", ""),  };

			foreach(string k in lookKeys)
			{
				if(m_commandLooks.Contains(k))
				{
					retval = (CommandLook)m_commandLooks[k];
					break;
				}
			}

			return retval;
		}

		/// <summary>
		/// Initializes this command object from the specified actionName.
		/// </summary>
		/// <param name="view">The view that contains this command.</param>
		/// <param name="actionName">Fully qualified action name.</param>
		protected void attachToProcessAction(IView view, string actionName)
		{
			// The first part of a dotted name is the business process looked up in the view.
			string second = NameAddress.getFirstAddress(actionName);

			IBusinessProcess currentBp =
				(IBusinessProcess)view.namedElement(second);

			if(currentBp == null)
			{
				throw new Exception(string.Format("Invalid business process specifid for command: {0}",
					actionName));
			}

			// A bare process name lists every action of that process as a child command.
			if(NameAddress.isSingleAddress(actionName))
			{
				//We represent an enumerated list of commands so
				//make sure we have a child elements list.
				m_childCommands = new ArrayList();
				m_commandType = CommandType.enumCommand;

				//Just for now use a seperate flavor of constructor to avoid confusion...
				//Let's just use this constructor that creates the 'mother' command that
				//will have a standard imageUrl and text property...
				foreach(IAction a in currentBp.Actions.Values)
				{

					Command subCommand = new Command(this, a);
					m_childCommands.Add(subCommand);
				}

			}
			else	//Has an entry like A.B.C so lookup action straight away.
			{
				// A name like A.B.C looks up the action "B.C" within process A.
				setupForSingleAction(currentBp.Actions[NameAddress.getRemainingAddress(actionName)]);
			}
		}

		protected void setupForSingleAction(IAction action)
		{
			m_enabled = action.Enabled;

			//If action has virtual options, build the enumeration of the commands once.
			//We never rebuild the list... so each time useds clears the menu, we
			//rebuid each of these commands for display, but we don't regenerate the list.
			if(action.ValidParameterOptions.Count > 0)
			{
				setupFromEnumeratedAction(action);
			}
			else
			{
				setupFromSimpleAction(action);
			}
			// The handler is added each time this runs; it is never removed, so the action keeps
			// this command alive.
			action.ActionChanged += new ActionChanged(onActionChanged);
		}

		/// <summary>
		/// Replaces the child list, so a rebuild on option changes drops the old children.
		/// </summary>
		protected void setupFromEnumeratedAction(IAction action)
		{
			m_childCommands = new ArrayList();
			m_commandType = CommandType.enumCommand;
			foreach(string enumParam in action.ValidParameterOptions)
			{
                Command subCommand = new Command(this, action, enumParam, m_commandLooks);
				m_childCommands.Add(subCommand);
			}
		}

		protected void setupFromSimpleAction(IAction action)
		{
			m_commandType = CommandType.basicCommand;

			//Assumes the mode select since an action is being used
			//might need to add the ability to just use actions to list actions in the
			//future so we don't assume a specific mode.
			registerTrigger(CommandMode.select, action, "trigger");
		}

		protected void processChildCommands(IView view, XmlElement initInfo)
		{
			foreach(XmlNode childNode in initInfo.ChildNodes)
			{
				XmlElement commandNode = childNode as XmlElement;
				if(commandNode == null)
					continue;
				if(commandNode.Name.Equals("Command"))
				{
					m_childCommands.Add(new Command(view, commandNode));
				}
				else if(commandNode.Name.Equals("State"))
				{
					// State looks are keyed without a mode, so they match the second step of
					// findLook.
					m_commandLooks[buildLookKey("", commandNode.GetAttribute("name"))]
						= new CommandLook(commandNode.GetAttribute("text"),
						commandNode.GetAttribute("image"));
				}
			}
		}
		#endregion
	
		/// <summary>
		/// Callback from action when status has changed
		/// </summary>
		private void onActionChanged(object sender, ActionChangeType type)
		{
			// Parameter option changes only rebuild commands that are already enumerated; a basic
			// command does not become enumerated.
			if(type == ActionChangeType.Status)
			{
				Enabled = ((IAction)sender).Enabled;
			}
			else if(type == ActionChangeType.ValidParameterOptions)
			{
				if(m_commandType == CommandType.enumCommand)
				{
					setupFromEnumeratedAction((IAction)sender);

					if(OnChange != null)
					{
						OnChange(this, CommandChangeType.Children);
					}
				}
			}
		}
	}
}
