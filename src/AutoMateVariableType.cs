/*
 * Kinds of variable. Nothing is the zero value, so an unassigned field of this type reads Nothing.
 */
using System;
namespace AutoMate.VariableEngine
{
    public enum AutoMateVariableType
    {
        Nothing,
        Variable,
        Array,
        Dataset,
        Structure,
        COMObject,
        AssemblyObject,
        Typeless,
        Session,
        FunctionReference,
    }
}
