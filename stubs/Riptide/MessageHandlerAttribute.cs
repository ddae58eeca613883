// Replacement for the Riptide networking library, written for this project: only the members the scripts call, over TCP.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Riptide
{
    // On static methods: server handlers take (ushort fromClientId, Message), client handlers (Message).
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MessageHandlerAttribute(ushort messageId, byte groupId = 0) : Attribute
    {
        public ushort MessageId { get; } = messageId;
        public byte GroupId { get; } = groupId;
    }

    internal static class Handlers
    {
        // The group's static handlers shaped like T, from loaded assemblies that reference this one.
        internal static Dictionary<ushort, T> Find<T>(byte groupId) where T : Delegate
        {
            var shape = typeof(T).GetMethod("Invoke").GetParameters().Select(p => p.ParameterType);
            string own = typeof(Handlers).Assembly.GetName().Name;
            var found = new Dictionary<ushort, MethodInfo>();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic || (assembly.GetName().Name != own && assembly.GetReferencedAssemblies().All(a => a.Name != own)))
                    continue;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (MethodInfo method in types.SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)))
                {
                    var attribute = method.GetCustomAttribute<MessageHandlerAttribute>();
                    if (attribute?.GroupId != groupId || method.ReturnType != typeof(void)
                        || !method.GetParameters().Select(p => p.ParameterType).SequenceEqual(shape))
                        continue;
                    if (found.TryGetValue(attribute.MessageId, out MethodInfo other))
                        throw new InvalidOperationException($"[Riptide] Message id {attribute.MessageId} has two handlers: {other.DeclaringType}.{other.Name} and {method.DeclaringType}.{method.Name}");
                    found[attribute.MessageId] = method;
                }
            }
            return found.ToDictionary(p => p.Key, p => (T)p.Value.CreateDelegate(typeof(T)));
        }

        // Handlers and events run inside Update; one that throws is logged and the rest go on.
        internal static void Run(string what, Action action)
        {
            try { action(); }
            catch (Exception e) { UnityEngine.Debug.LogError($"[Riptide] {what} failed: {e}"); }
        }

        internal static void Dispatch<T>(Dictionary<ushort, T> handlers, Message message, Action<T> call)
        {
            if (handlers.TryGetValue(message.Id, out T handler))
                Run($"Handler of message id {message.Id}", () => call(handler));
            else
                UnityEngine.Debug.LogWarning($"[Riptide] No handler for message id {message.Id}");
        }
    }
}
