// Stand-in for UnityEvent: persistent calls (target object and method name) survive Instantiate
// like serialized events; runtime listeners do not.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Events
{
    [Serializable]
    public class PersistentCall
    {
        public Object target;
        public string methodName;
    }

    [Serializable]
    public abstract class UnityEventBase
    {
        public List<PersistentCall> persistentCalls = new List<PersistentCall>();
        public void AddPersistentListener(Object target, string methodName) =>
            persistentCalls.Add(new PersistentCall { target = target, methodName = methodName });

        protected void InvokePersistent(params object[] args)
        {
            foreach (PersistentCall call in persistentCalls.ToArray())
            {
                if (!call.target) continue;
                Type[] types = args.Select(a => a?.GetType()).ToArray();
                // Unlike Unity, which resolves persistent calls against the event's declared
                // argument types and caches them, this stub looks the method up by reflection on
                // every invoke, taking the first method whose name, parameter count and runtime
                // argument types fit.
                MethodInfo method = call.target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == call.methodName && m.GetParameters().Length == args.Length &&
                        m.GetParameters().Select(p => p.ParameterType).Zip(types, (p, a) => a == null || p.IsAssignableFrom(a)).All(ok => ok))
                    ?? call.target.GetType().GetMethod(call.methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                // Like Unity, a call may name a method without parameters (the event's arguments are then dropped).
                method?.Invoke(call.target, method.GetParameters().Length == 0 ? null : args);
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        [NonSerialized] private UnityAction<T0> listeners;
        public void AddListener(UnityAction<T0> call) => listeners += call;
        public void Invoke(T0 arg0) { InvokePersistent(arg0); listeners?.Invoke(arg0); }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        [NonSerialized] private UnityAction<T0, T1> listeners;
        public void AddListener(UnityAction<T0, T1> call) => listeners += call;
        public void Invoke(T0 arg0, T1 arg1) { InvokePersistent(arg0, arg1); listeners?.Invoke(arg0, arg1); }
    }
}
