/*
 * Internal record that pairs an action name and a step number with an action session;
 * ActionSessionManager keeps one of these for each session name under each action. The fields are
 * readonly, so an item never changes after it is built.
 */
using System;

namespace AutoMate.VariableEngine.ActionSessions
{
    class ActionSessionItem
    {
        public readonly string ActionName;
        public readonly UInt32 DefinedAtStepNumber;
        public readonly ActionSession theActionSession;
        public ActionSessionItem(string theActionName,
                                 UInt32 StepNumber,
                                 ActionSession anActionSession
                                 )
        {
            this.ActionName = theActionName;
            this.DefinedAtStepNumber = StepNumber;
            this.theActionSession = anActionSession;
        }
    }
}
