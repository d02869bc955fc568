/*
 * Handler signature taking the sender and SessionCreatedArgs event data.
 */
namespace AutoMate.VariableEngine
{
    public delegate void SessionCreatedHandler(object sender, SessionCreatedArgs args);
}
