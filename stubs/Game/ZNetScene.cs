// Stand-in of the game's ZNetScene and its string hash (plain prefab registry, written from the plug-in's calls; not the game's code).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static partial class StringExtensionMethods
{
    /// <summary>
    /// FNV-1a over the string's UTF-16 chars; the game's own string hash uses a different formula,
    /// so hash values made here do not match the game's.
    /// </summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in s) h = (h ^ c) * 16777619;
            return (int)h;
        }
    }
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    Dictionary<int, GameObject> m_namedPrefabs = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    public GameObject GetPrefab(string name) =>
        m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject prefab) && prefab != null ? prefab
            : m_prefabs.FirstOrDefault(p => p != null && p.name == name);

    public List<string> GetPrefabNames() =>
        m_prefabs.Concat(m_namedPrefabs.Values).Where(p => p != null).Select(p => p.name).Distinct().ToList();

    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZDO zdo = go.GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null) ZDOMan.Remove(zdo);
        UnityEngine.Object.Destroy(go);
    }
}
