/*
 * Stores action sessions in a two-level map, first by action name and then by session name, where
 * each entry wraps the session. Adding builds an action's inner map on first use. Lookup,
 * existence checks and removal walk both levels and report a missing name without throwing. Both
 * levels compare keys with VariableEngine.VariableNameComparer, so action and session names match
 * the way variable names do.
 */
using System;
using System.Collections.Generic;

namespace AutoMate.VariableEngine.ActionSessions
{
    public class ActionSessionManager
    {
        /// <summary>
        /// Outer keys are action names and inner keys are session names. An inner map stays in
        /// place after its last session is removed, so DoesActionSessionExist then returns false.
        /// </summary>
        private Dictionary<string, Dictionary<string, ActionSessionItem>> m_ActionSessionNames = 
            new Dictionary<string, Dictionary<string, ActionSessionItem>>(VariableEngine.VariableNameComparer);

        public void AddActionSession(string ActionName,
                                     UInt32 StepNumber,
                                     ActionSession anActionSession
                                     )
        {
            if (string.IsNullOrEmpty(ActionName))
                throw new Exception("Missing ActionName");
            if (anActionSession == null)
                throw new Exception("An ActionSession object must be provided");
            if (string.IsNullOrEmpty(anActionSession.SessionName))
                throw new Exception("The SessionName property of the ActionSession object must be provided");

            Dictionary<string, ActionSessionItem> Sessions;
            // The inner map is created only the first time an action is added. For example, adding
            // sessions "S1" and then "S2" under "Copy" gives one inner map with two entries.
            if (!m_ActionSessionNames.TryGetValue(ActionName, out Sessions))
            {
                Sessions = new Dictionary<string, ActionSessionItem>(VariableEngine.VariableNameComparer);
                m_ActionSessionNames.Add(ActionName, Sessions);
            }
            ActionSessionItem theActionSessionItem = new ActionSessionItem(ActionName,
                                                                           StepNumber,
                                                                           anActionSession);
            // Dictionary.Add throws ArgumentException if this session name is already registered
            // under the same action, so a duplicate is rejected rather than replaced.
            Sessions.Add(anActionSession.SessionName, theActionSessionItem);

        }

        public void RemoveActionSession(string ActionName,
                                        ActionSession anActionSession
                                        )
        {
            // A null session is ignored. Otherwise the call goes to the string overload, which
            // throws on an empty action or session name, and its bool result is discarded.
            if (anActionSession != null)
                RemoveActionSession(ActionName, anActionSession.SessionName);
        }


        public bool DoesActionSessionExist(string ActionName,
                                           string SessionName
                                           )
        {
            bool bRetVal = false;
            if (string.IsNullOrEmpty(ActionName))
                throw new Exception("Missing ActionName");
            if (string.IsNullOrEmpty(SessionName))
                throw new Exception("Missing SessionName");
            Dictionary<string, ActionSessionItem> Sessions;
            if (m_ActionSessionNames.TryGetValue(ActionName, out Sessions))
            {
                bRetVal = Sessions.ContainsKey(SessionName);
            }
            return bRetVal;


        }

        public bool RemoveActionSession(string ActionName,
                                        string SessionName)
        {
            if(string.IsNullOrEmpty(ActionName))
                throw new Exception("Missing ActionName");
            if (string.IsNullOrEmpty(SessionName))
                throw new Exception("Missing SessionName");

            Dictionary<string, ActionSessionItem> Sessions;
            // Because of short-circuit evaluation, Remove runs only when the action exists. True
            // means a session was actually removed, and false covers either a missing action or a
            // missing session.
            return m_ActionSessionNames.TryGetValue(ActionName, out Sessions) && Sessions.Remove(SessionName);
        }

        public ActionSession RetrieveActionSession(string ActionName,
                                                   string SessionName)
        {
            if (string.IsNullOrEmpty(ActionName))
                throw new Exception("Missing ActionName");
            if (string.IsNullOrEmpty(SessionName))
                throw new Exception("Missing SessionName");
            Dictionary<string, ActionSessionItem> Sessions;
            ActionSessionItem ActionSessionItem;
            // A missing action and a missing session both return null, so callers cannot tell the
            // two cases apart.
            if (!m_ActionSessionNames.TryGetValue(ActionName, out Sessions) || !Sessions.TryGetValue(SessionName, out ActionSessionItem))
                return null;
            return ActionSessionItem.theActionSession;
        }
    }
}
