/*
 * Abstract base for action sessions, whose name is set once in the constructor through a readonly
 * field.
 */
namespace AutoMate.VariableEngine.ActionSessions
{
    public abstract class ActionSession
    {
        public readonly string SessionName;
        public ActionSession(string theSessionName)
        {
            this.SessionName = theSessionName;
        }
    }
}
