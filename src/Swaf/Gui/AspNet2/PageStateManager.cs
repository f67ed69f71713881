using Swaf;

using System;
using System.ComponentModel;
using System.Collections.Generic;

namespace Swaf.Gui.AspNet2
{
    
    /// <summary>
    /// Helper class for managing the page states of IPages.
    /// Figures out if the current page and its parent pages are popups, then either uses the app's popup stack session key
    /// or the default active page stack.
    /// </summary>
    public static class PageStateManager
    {
        private static int s_maxPages = 5 ;
        public static string getPageStateSessionId(string viewName)
        {
            // A null view name counts as a normal page; a name counts as a popup when it starts or
            // ends with "popup.aspx" or ends with "popupchild.aspx".
            return (viewName == null || (!viewName.EndsWith("popup.aspx") && !viewName.StartsWith("popup.aspx") && !viewName.EndsWith("popupchild.aspx"))) ? "ActivePageState" : "PopupPageState";
        }

        public static bool isPopupState(string viewName)
        {
            return getPageStateSessionId(viewName) == "PopupPageState";
        }

        /// <summary>
        /// Gets the page state for the specified view name from the session's page state stack.
        /// Only a limited number of page states are kept; the oldest is dropped when the stack grows too large.
        /// </summary>
        /// <param name="forceNew"> If false, we look for a state named viewName on the stack.
        ///  If true, a new state is created for viewName.  Popups always use the single top popup state,
        ///  which is cleared first when forceNew is true.</param>
        public static ViewOfflineState getState(string viewName, bool forceNew)
        {
            ViewOfflineState currentState = null;
            StateInfo state = App.sessionData[getPageStateSessionId(viewName)] as StateInfo;
            bool isPopup = isPopupState(viewName);
            
            if (state == null)
                App.sessionData[getPageStateSessionId(viewName)] = state = new StateInfo();

            if (isPopup)
            {
                if (forceNew)
                    state.PageStates.Clear();
                
                if( state.PageStates.Count == 0)
                    state.PageStates.Add(currentState = new ViewOfflineState(viewName));
                
                // Popups always share the one state at index 0, whatever view asks for it.
                return state.PageStates[0];
            }
            else
            {
                if (!forceNew)
                {
                    // Searches backward from the current position, so going back to an earlier
                    // page reuses its state and moves Pos there.
                    for (int i = state.Pos; i >= 0; i--)
                    {
                        ViewOfflineState s = state.PageStates[i];

                        // if this is basing off of loading a child, we're done at the current position
                        if (i == state.Pos && (viewName == null || viewName.EndsWith("child.aspx")))
                            return s;

                        if (s.PageId == viewName)
                        {
                            state.Pos = i;
                            return s;
                        }
                    }

                    // if we didn't find it anywhere in the stack, try to find it not in front of our current position... we may have jumped to Main
                    for (int i = state.Pos + 1; i < state.PageStates.Count; i++)
                    {
                        ViewOfflineState s = state.PageStates[i];
                        if (s.PageId == viewName)
                        {
                            state.Pos = i;
                            return s;
                        }
                    }
                }
                else
                {
                    // Asking again for the page already on top replaces its state instead of
                    // stacking a duplicate.
                    if (state.PageStates.Count > 0 && state.PageStates[state.PageStates.Count - 1].PageId == viewName)
                        state.PageStates[state.PageStates.Count - 1] = currentState = new ViewOfflineState(viewName);
                    else
                        state.PageStates.Add(currentState = new ViewOfflineState(viewName));

                    state.Pos = state.PageStates.Count - 1;
                }

                // make sure we don't keep lots and lots of pages in sess memory
                if (state.PageStates.Count > s_maxPages)
                {
                    state.PageStates.RemoveAt(0);
                    state.Pos--;
                }
                
                System.Diagnostics.Debug.Assert(currentState != null);
                // When a non-forced lookup finds no match, currentState is still null, so null is
                // returned.
                return currentState;
            }
        }
        public static IApplication App { get { return Swaf.Application.currentApp; } }
    }
    [Serializable]
    public class StateInfo : IDescriptive
    {
        public List<ViewOfflineState> PageStates = new List<ViewOfflineState>();
        /// <summary>
        /// -1 means empty; otherwise it is the index of the current page in PageStates.
        /// </summary>
        public int Pos = -1;

        #region IDescriptive Members

        public string ShortName
        {
            get { return ""; }
        }

        public string MediumName
        {
            get { return ""; }
        }

        public string Description
        {
            get 
            {
                foreach (ViewOfflineState s in PageStates)
                {
                    if (s.PageId != "")
                        break;
                }

                return "";
            }
        }

        #endregion
    }
}
