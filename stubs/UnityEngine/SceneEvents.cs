// Stand-in of Unity's SceneManagement and Events (plain; not Unity's code).
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        internal int m_handle;
        public string name => m_handle != 0 ? "main" : null;
        public bool isLoaded => m_handle != 0;
        public bool IsValid() => m_handle != 0;
    }

    public enum LoadSceneMode { Single, Additive }

    public static partial class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { m_handle = 1 };
        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract partial class UnityEventBase
    {
        public abstract int GetListenerCount();
    }

    public partial class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> m_calls = new();
        public void AddListener(UnityAction call) => m_calls.Add(call);
        public void RemoveListener(UnityAction call) => m_calls.Remove(call);
        public void RemoveAllListeners() => m_calls.Clear();
        public override int GetListenerCount() => m_calls.Count;
        public void Invoke() { foreach (UnityAction c in m_calls.ToArray()) c(); }
    }

    public partial class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> m_calls = new();
        public void AddListener(UnityAction<T0> call) => m_calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => m_calls.Remove(call);
        public void RemoveAllListeners() => m_calls.Clear();
        public override int GetListenerCount() => m_calls.Count;
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> c in m_calls.ToArray()) c(arg0); }
    }
}
