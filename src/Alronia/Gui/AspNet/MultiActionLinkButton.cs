/*
 * Wraps a child control named "btn", which may be a LinkButton or an ImageButton, plus an optional
 * "post" label, and fires a list of actions when the button is clicked. A click triggers each
 * enabled action. The button's enabled state and the control's visibility follow the actions and
 * are recomputed whenever one raises ActionChanged. setupControls runs before the children are
 * used, so actions can be added before OnLoad.
 */
using System;
using System.Collections.Generic;
using Swaf.Gui.AspNet2;
using Swaf.Gui;
using System.Web.UI.WebControls;
using System.Web.UI;
using Swaf.Container;
using System.Security.Principal;
using System.Collections;

namespace Alronia.Gui.AspNet
{
    public class MultiActionLinkButton : Swaf.Gui.AspNet2.UserControl
    {
        protected string m_txt = "";
        /// <summary>
        /// Image shown once the image button has been clicked; the image before that comes from
        /// Text.
        /// </summary>
        protected string m_imageOnUrl = "img/next_on.gif";
        protected bool m_isLast = false;
        protected IList m_actions = new ArrayList();
        protected bool m_hideOnDisabled = true;
        /// <summary>
        /// At most one of these two is non-null, depending on the type of the "btn" child.
        /// </summary>
        protected LinkButton m_linkActionButton;
        protected ImageButton m_imageActionButton;
        protected Label m_post;

        /**************************************************************
         * For manually setting up/1st time UI control load
         */
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Handlers are attached only after setupControls has refreshed the child references.
            setupControls();
            if (m_linkActionButton != null)
                m_linkActionButton.Click += new EventHandler(ActionButton_Click);
            if( m_imageActionButton != null )
                m_imageActionButton.Click += new ImageClickEventHandler(m_imageActionButton_Click);
        }

        protected void setupControls()
        {
            // Runs on every call, from OnLoad, the Text getter and setupStateFromActions. The
            // lookups below are repeated each time, so the fields match the current children.
            createControls();
            m_post = (Label)FindControl("post");
            m_linkActionButton = FindControl("btn") as LinkButton;
            if (m_linkActionButton != null)
                m_linkActionButton.Text = m_txt;
            m_imageActionButton = FindControl("btn") as ImageButton;
            if( m_imageActionButton != null )
                m_imageActionButton.ImageUrl = m_txt;
            if (m_post != null && m_isLast)
                m_post.Visible = false;
        }

        public string ImageOnURL
        {
            get
            {
                return m_imageOnUrl;
            }
            set
            {
                m_imageOnUrl = value;
            }
        }

        /**
         * 
         * If true, hides the post button
         */
        public bool isLast
        {
            set
            {
                m_isLast = value;
            }
        }

        /**
         * If button has already been setup, then just returns its text.  Otherwise, returns internal text string
         */
        public string Text
        {
            get
            {
                // For a link button the text comes back from the control; for an image button
                // m_txt is returned.
                setupControls();
                if (m_linkActionButton != null)
                    return m_linkActionButton.Text;
                else
                    return m_txt;
            }
            set
            {
                m_txt = value;
            }
        }

        /**
         * If true, when the last action gets disabled, the control hides itself
         */
        public bool HideOnDisabled
        {
            get
            {
                return m_hideOnDisabled;
            }
            set
            {
                m_hideOnDisabled = value;
            }
        }


        private void m_imageActionButton_Click(object sender, ImageClickEventArgs e)
        {
            m_imageActionButton.ImageUrl = ImageOnURL;
            triggerAction();
        }

        private void ActionButton_Click(object sender, EventArgs e)
        {
            triggerAction();
        }

        /**
         * Triggers all enabled actions
         */
        protected virtual void triggerAction()
        {
            foreach (IAction oneAction in m_actions)
            {
                if (oneAction.Enabled)
                    oneAction.trigger();
            }
        }

        /**
         * Adds an action to the control
         */
        public void addAction(IAction action)
        {
            m_actions.Add(action);
            action.ActionChanged += new ActionChanged(m_action_ActionChanged);
            setupStateFromActions();
        }

        /**
         * Sets the buttons enabled based on if any action is enabled
         */
        protected void setupStateFromActions()
        {
            setupControls();
            // The control is enabled if any action is enabled. With A disabled and B enabled, the
            // button is enabled and shown. With no actions, or all of them disabled, it is
            // disabled and hidden while HideOnDisabled keeps its default of true.
            bool enable = false;
            foreach (IAction oneAction in m_actions)
            {
                if (oneAction.Enabled)
                {
                    enable = true;
                    break;
                }
            }
            if (m_linkActionButton != null)
                m_linkActionButton.Enabled = enable;
            if( m_imageActionButton != null )
                m_imageActionButton.Enabled = enable;

            if (!enable)
                Visible = !m_hideOnDisabled;
            else
                Visible = true;
        }

        private void m_action_ActionChanged(object sender, ActionChangeType type)
        {
            setupStateFromActions();
        }

    }
}
