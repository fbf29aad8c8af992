/*
 * Connects an event, or a public field of delegate type, found by name on the source's runtime
 * type, to a named instance method of the target. Both public methods pass the member's delegate
 * type to CreateFor. CreateFor reads that type's Invoke parameters and looks for a target method
 * with exactly those parameter types.
 */
using System;
using System.Linq;
using System.Reflection;

namespace BasicTool
{
    /// <summary>Binds events and delegate fields, found on the source's runtime type, to a method of the target, public or not.</summary>
    public static class HandleBinding
    {
        private static Delegate CreateFor(Type delegateType, object target, string methodName)
        {
            Type[] parameters = delegateType.GetMethod("Invoke").GetParameters().Select(p => p.ParameterType).ToArray();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            // It walks from the most derived class upward using DeclaredOnly, so a private method
            // in a base class is still found, and a declaration in a derived class wins.
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(methodName, flags, null, parameters, null);
                if (method != null)
                    return Delegate.CreateDelegate(delegateType, target, method);
            }
            throw new MissingMethodException(target.GetType().FullName, methodName);
        }

        public static void EventBinding(this object source, string eventName, object target, string methodName)
        {
            // GetEvent with just a name finds public events only; an unknown name leaves ev null.
            EventInfo ev = source.GetType().GetEvent(eventName);
            ev.AddEventHandler(source, CreateFor(ev.EventHandlerType, target, methodName));
        }

        public static void DelegateBinding(this object source, string fieldName, object target, string methodName)
        {
            FieldInfo field = source.GetType().GetField(fieldName);
            field.SetValue(source, CreateFor(field.FieldType, target, methodName));
        }
    }
}
