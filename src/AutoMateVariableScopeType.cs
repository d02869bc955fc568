/*
 * Variable scope kinds. Undefined is zero, so an unset scope reads Undefined.
 */
using System;
namespace AutoMate.VariableEngine
{
    public enum AutoMateVariableScopeType
    {
        Undefined,
        Environment,
        System,
        Constant,
        Task,
        Local,
    }
}
