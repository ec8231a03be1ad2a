// Stand-in of Unity's SceneManagement and Events (plain; not Unity's code).
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        internal int m_handle;
        public bool IsValid() => m_handle != 0;
    }

    public static partial class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { m_handle = 1 };
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract partial class UnityEventBase { }

    public partial class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> m_calls = new();
        public void AddListener(UnityAction call) => m_calls.Add(call);
        /// <summary>
        /// Only listeners added at runtime exist in this stub, and none can be removed. Unity also
        /// invokes persistent listeners.
        /// </summary>
        public void Invoke() { foreach (UnityAction c in m_calls.ToArray()) c(); }
    }

    public partial class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> m_calls = new();
        public void AddListener(UnityAction<T0> call) => m_calls.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> c in m_calls.ToArray()) c(arg0); }
    }
}
