// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvents that call their persistent and runtime listeners.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        // A listener set up on the object itself (as a scene or prefab would): target, method name and an optional fixed argument.
        [Serializable]
        private sealed class PersistentCall
        {
            public Object Target;
            public string Method;
            public bool HasArgument;
            public object Argument;
        }

        // Copied with the object on Instantiate; runtime listeners are not.
        private List<PersistentCall> _persistent = new List<PersistentCall>();

        public int GetPersistentEventCount() => _persistent.Count;
        public Object GetPersistentTarget(int index) => _persistent[index].Target;
        public string GetPersistentMethodName(int index) => _persistent[index].Method;

        // Used by scene builders in place of the editor: adds a persistent call, with a fixed argument or none.
        public void AddPersistentListener(Object target, string methodName) =>
            _persistent.Add(new PersistentCall { Target = target, Method = methodName });

        public void AddPersistentListener(Object target, string methodName, object argument) =>
            _persistent.Add(new PersistentCall { Target = target, Method = methodName, HasArgument = true, Argument = argument });

        protected void InvokePersistent(object[] eventArgs)
        {
            foreach (PersistentCall call in _persistent.ToArray())
            {
                if (call.Target == null) continue;
                object[] args = call.HasArgument ? new[] { call.Argument } : eventArgs;
                MethodInfo method = Find(call.Target.GetType(), call.Method, args);
                if (method == null && !call.HasArgument) method = Find(call.Target.GetType(), call.Method, args = new object[0]);
                if (method != null) method.Invoke(call.Target, args);
            }
        }

        private static MethodInfo Find(Type type, string name, object[] args)
        {
            foreach (MethodInfo m in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (m.Name != name) continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length != args.Length) continue;
                bool fits = true;
                for (int i = 0; i < ps.Length; i++)
                    if (args[i] != null && !ps[i].ParameterType.IsInstanceOfType(args[i])) fits = false;
                if (fits) return m;
            }
            return null;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        [NonSerialized] private readonly List<UnityAction> _calls = new List<UnityAction>();

        public void AddListener(UnityAction call) => _calls.Add(call);

        public void Invoke()
        {
            InvokePersistent(new object[0]);
            foreach (UnityAction call in _calls.ToArray()) call();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        [NonSerialized] private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => _calls.Add(call);

        public void Invoke(T0 arg0)
        {
            InvokePersistent(new object[] { arg0 });
            foreach (UnityAction<T0> call in _calls.ToArray()) call(arg0);
        }
    }
}
