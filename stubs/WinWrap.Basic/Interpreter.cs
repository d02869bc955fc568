// Part of the stand-in for WinWrap Basic, a commercial script engine that no registry serves.
// Runs parsed procedures: names resolve to the running procedure's parameters, the engine's extension objects and
// methods, the loaded procedures, and last the root extension object (a DynamicObject) through TryGetMember,
// TrySetMember and TryInvokeMember. Operators take VB's semantics from Microsoft.VisualBasic.CompilerServices.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Microsoft.VisualBasic.CompilerServices;
using WinWrap.Basic.Classic;

namespace WinWrap.Basic
{
    internal class Interpreter
    {
        /// <summary>The object scripts reach as Debug.</summary>
        private sealed class DebugObject { }

        private sealed class Frame
        {
            public readonly Dictionary<string, object> Locals = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            public ParsedModule Module;
        }

        private sealed class GetBinder : GetMemberBinder
        {
            public GetBinder(string name) : base(name, true) { }
            public override DynamicMetaObject FallbackGetMember(DynamicMetaObject target, DynamicMetaObject errorSuggestion) => throw new NotSupportedException();
        }

        private sealed class SetBinder : SetMemberBinder
        {
            public SetBinder(string name) : base(name, true) { }
            public override DynamicMetaObject FallbackSetMember(DynamicMetaObject target, DynamicMetaObject value, DynamicMetaObject errorSuggestion) => throw new NotSupportedException();
        }

        private sealed class InvokeBinder : InvokeMemberBinder
        {
            public InvokeBinder(string name, int count) : base(name, true, new CallInfo(count)) { }
            public override DynamicMetaObject FallbackInvokeMember(DynamicMetaObject target, DynamicMetaObject[] args, DynamicMetaObject errorSuggestion) => throw new NotSupportedException();
            public override DynamicMetaObject FallbackInvoke(DynamicMetaObject target, DynamicMetaObject[] args, DynamicMetaObject errorSuggestion) => throw new NotSupportedException();
        }

        private static readonly DebugObject Debug = new DebugObject();
        private readonly BasicNoUIObj _engine;

        public Interpreter(BasicNoUIObj engine)
        {
            _engine = engine;
        }

        public object CallProcedure(Procedure procedure, IList<object> args)
        {
            if (args.Count != procedure.Parameters.Count)
                throw new ArgumentException($"Wrong number of arguments for '{procedure.Name}'.");
            var frame = new Frame { Module = procedure.Owner };
            for (int i = 0; i < args.Count; i++) frame.Locals[procedure.Parameters[i]] = args[i];
            if (procedure.IsFunction) frame.Locals[procedure.Name] = null;
            // Statements run strictly one after another, with no branch, loop, Exit or On Error
            // handling, so the first exception ends the call; WinWrap Basic, being VBA-compatible,
            // has all of these.
            foreach (Statement statement in procedure.Body)
            {
                _engine.RaiseTrace(statement.Text);
                if (statement.Value != null) Assign(statement.Target, Evaluate(statement.Value, frame), frame);
                else Evaluate(statement.Target, frame);
            }
            return procedure.IsFunction ? frame.Locals[procedure.Name] : null;
        }

        public object Evaluate(Node node)
        {
            return Evaluate(node, new Frame());
        }

        private object Evaluate(Node node, Frame frame)
        {
            switch (node)
            {
                case Literal literal:
                    return literal.Value;
                case NameRef name:
                    return Resolve(name.Name, null, frame);
                case MemberRef member:
                    return Member(Evaluate(member.Target, frame), member.Name, null);
                case Apply apply:
                    object[] args = apply.Args.Select(a => Evaluate(a, frame)).ToArray();
                    if (apply.Target is NameRef applied) return Resolve(applied.Name, args, frame);
                    if (apply.Target is MemberRef appliedMember) return Member(Evaluate(appliedMember.Target, frame), appliedMember.Name, args);
                    return Index(Evaluate(apply.Target, frame), args);
                case Unary unary:
                    object operand = Evaluate(unary.Operand, frame);
                    return unary.Op == "Not" ? Operators.NotObject(operand) : Operators.NegateObject(operand);
                default:
                    var binary = (Binary)node;
                    return Operate(binary.Op, Evaluate(binary.Left, frame), Evaluate(binary.Right, frame));
            }
        }

        private static object Operate(string op, object left, object right)
        {
            switch (op)
            {
                case "^": return Operators.ExponentObject(left, right);
                case "*": return Operators.MultiplyObject(left, right);
                case "/": return Operators.DivideObject(left, right);
                case "\\": return Operators.IntDivideObject(left, right);
                case "Mod": return Operators.ModObject(left, right);
                case "+": return Operators.AddObject(left, right);
                case "-": return Operators.SubtractObject(left, right);
                case "&": return Operators.ConcatenateObject(left, right);
                case "=": return Operators.CompareObjectEqual(left, right, false);
                case "<>": return Operators.CompareObjectNotEqual(left, right, false);
                case "<": return Operators.CompareObjectLess(left, right, false);
                case ">": return Operators.CompareObjectGreater(left, right, false);
                case "<=": return Operators.CompareObjectLessEqual(left, right, false);
                case ">=": return Operators.CompareObjectGreaterEqual(left, right, false);
                case "And": return Operators.AndObject(left, right);
                default: return Operators.OrObject(left, right);
            }
        }

        /// <summary>Reads a name, or calls it with args where args are given.</summary>
        private object Resolve(string name, object[] args, Frame frame)
        {
            if (frame.Locals.TryGetValue(name, out object local)) return args == null ? local : Index(local, args);
            if (string.Equals(name, "Debug", StringComparison.OrdinalIgnoreCase)) return Debug;
            if (string.Equals(name, "SetLocale", StringComparison.OrdinalIgnoreCase))
            {
                int previous = CultureInfo.CurrentCulture.LCID;
                CultureInfo.CurrentCulture = new CultureInfo(Conversions.ToInteger(args?.FirstOrDefault()));
                return previous;
            }
            if (name.Length > 0 && _engine.ExtensionObjects.TryGetValue(name, out object named)) return args == null ? named : Index(named, args);
            foreach (object extension in _engine.Extensions)
            {
                MethodInfo method = FindMethod(extension.GetType(), name);
                if (method != null) return Invoke(extension, method, args ?? new object[0]);
            }
            Procedure procedure = _engine.FindProcedure(name, frame.Module);
            if (procedure != null) return CallProcedure(procedure, args ?? new object[0]);

            _engine.ExtensionObjects.TryGetValue(string.Empty, out object root);
            if (root == null) throw new MissingMemberException($"'{name}' is not defined.");
            return Member(root, name, args);
        }

        private object Member(object target, string name, object[] args)
        {
            if (target == null) throw new NullReferenceException($"Object variable not set: cannot read '{name}'.");
            if (target == Debug)
            {
                // Print here joins its arguments with no separator; in VBA-style Basic, commas
                // between Print items move the output to the next print zone.
                if (string.Equals(name, "Print", StringComparison.OrdinalIgnoreCase))
                    _engine.RaiseDebugPrint(string.Concat((args ?? new object[0]).Select(Conversions.ToString)));
                else if (string.Equals(name, "Clear", StringComparison.OrdinalIgnoreCase))
                    _engine.RaiseDebugClear();
                else
                    throw new MissingMemberException($"Member 'Debug.{name}' not found.");
                return null;
            }

            object result;
            if (target is DynamicObject dynamic)
            {
                bool found = args == null
                    ? dynamic.TryGetMember(new GetBinder(name), out result)
                    : dynamic.TryInvokeMember(new InvokeBinder(name, args.Length), args, out result);
                if (!found) throw new MissingMemberException($"Member '{target.GetType().FullName}.{name}' not found.");
                return result;
            }

            Type type = target.GetType();
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
            PropertyInfo property = type.GetProperty(name, flags);
            FieldInfo field = type.GetField(name, flags);
            if (property != null || field != null)
            {
                result = property != null ? property.GetValue(target) : field.GetValue(target);
                return args == null || args.Length == 0 ? result : Index(result, args);
            }
            MethodInfo method = FindMethod(type, name);
            if (method != null) return Invoke(target, method, args ?? new object[0]);
            throw new MissingMemberException($"Member '{type.FullName}.{name}' not found.");
        }

        private static MethodInfo FindMethod(Type type, string name)
        {
            return type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.DeclaringType != typeof(object) && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private static object Invoke(object target, MethodInfo method, object[] args)
        {
            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length != args.Length)
                throw new ArgumentException($"Wrong number of arguments for '{method.Name}'.");
            object[] converted = new object[args.Length];
            for (int i = 0; i < args.Length; i++) converted[i] = Convert(args[i], parameters[i].ParameterType);
            try
            {
                return method.Invoke(target, converted);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        private static object Convert(object value, Type type)
        {
            return value == null || type == typeof(object) || type.IsInstanceOfType(value) ? value : Conversions.ChangeType(value, type);
        }

        private static object Index(object target, object[] args)
        {
            int[] indexes = args.Select(Conversions.ToInteger).ToArray();
            if (target is Array array) return array.GetValue(indexes);
            if (target is IList list && indexes.Length == 1) return list[indexes[0]];
            throw new InvalidOperationException("Type mismatch: the value is not an array.");
        }

        private void Assign(Node target, object value, Frame frame)
        {
            switch (target)
            {
                case NameRef name when frame.Locals.ContainsKey(name.Name):
                    frame.Locals[name.Name] = value;
                    break;
                case NameRef name:
                    if (name.Name.Length > 0 && _engine.ExtensionObjects.TryGetValue(name.Name, out object named))
                        throw new MissingMemberException($"'{named.GetType().FullName}.{name.Name}' cannot be assigned.");
                    _engine.ExtensionObjects.TryGetValue(string.Empty, out object root);
                    SetMember(root, name.Name, value);
                    break;
                case MemberRef member:
                    SetMember(Evaluate(member.Target, frame), member.Name, value);
                    break;
                case Apply apply:
                    object container = Evaluate(apply.Target, frame);
                    int[] indexes = apply.Args.Select(a => Conversions.ToInteger(Evaluate(a, frame))).ToArray();
                    if (container is Array array) array.SetValue(Convert(value, array.GetType().GetElementType()), indexes);
                    else if (container is IList list && indexes.Length == 1) list[indexes[0]] = value;
                    else throw new InvalidOperationException("Type mismatch: the value is not an array.");
                    break;
                default:
                    throw new InvalidOperationException("The left side of the assignment cannot be assigned.");
            }
        }

        private static void SetMember(object target, string name, object value)
        {
            if (target == null) throw new NullReferenceException($"Object variable not set: cannot assign '{name}'.");
            if (target is DynamicObject dynamic)
            {
                if (!dynamic.TrySetMember(new SetBinder(name), value))
                    throw new MissingMemberException($"Member '{target.GetType().FullName}.{name}' cannot be assigned.");
                return;
            }
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
            PropertyInfo property = target.GetType().GetProperty(name, flags);
            FieldInfo field = target.GetType().GetField(name, flags);
            if (property != null && property.GetSetMethod() != null) property.SetValue(target, Convert(value, property.PropertyType));
            else if (field != null && !field.IsInitOnly) field.SetValue(target, Convert(value, field.FieldType));
            else throw new MissingMemberException($"Member '{target.GetType().FullName}.{name}' cannot be assigned.");
        }
    }
}
