/*
 * Handler signature taking the sender and ArrayCreatedArgs event data.
 */
namespace AutoMate.VariableEngine
{
    public delegate void ArrayCreatedHandler(object sender, ArrayCreatedArgs args);
}
