/*
 * Public or Private visibility. Public is zero, which makes it the default.
 */
namespace AutoMate.VariableEngine
{
   public enum AutoMateVariableVisibility
    {
       Public,
       Private
   }
}
