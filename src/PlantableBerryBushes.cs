/*
 * Turns harvestable berry bushes found among the scene's prefabs into cultivator build pieces that
 * cost 5 of the bush's own fruit. TryRegister does all the work. It is called from Harmony hooks
 * on scene and database startup, database reload, local player spawn and cultivator table
 * refreshes, and it can run many times safely because cached scene, table and prefab count let it
 * return early. Each clone is an inactive copy of its source bush. It is added to the scene's
 * prefab list, to the named-prefab dictionary under the hash of its prefixed name, and to the
 * cultivator table. The config toggle only flips m_enabled on the tracked pieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace quadeto
{
    internal static class PlantableBerryBushes
    {
        /// <summary>
        /// Fruit charged per planted bush; with m_recover false below, removing the bush refunds
        /// nothing.
        /// </summary>
        private const int FruitCost = 5;
        /// <summary>
        /// IsBerryBush rejects names with this prefix so clones are never cloned again, and
        /// prefixing gives each clone a hash distinct from its source.
        /// </summary>
        private const string Prefix = "quadeto_plant_";
        /// <summary>
        /// Accessor for ZNetScene's private name-hash dictionary, which TryRegister reads and
        /// writes directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> NamedPrefabs =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");
        /// <summary>
        /// Pieces created or adopted for the current scene instance; cleared when that instance
        /// changes.
        /// </summary>
        private static readonly List<Piece> Pieces = new List<Piece>();
        private static ConfigEntry<bool> Enabled;
        private static ZNetScene _scene;
        private static PieceTable _registeredTable;
        /// <summary>
        /// m_prefabs.Count after the last full scan; any other count forces a rescan for newly
        /// added prefabs.
        /// </summary>
        private static int _knownPrefabCount;
        /// <summary>
        /// Inactive parent for the clones, so they stay inactive in the hierarchy and only serve as
        /// templates.
        /// </summary>
        private static GameObject _prefabHolder;

        internal static void Initialize(ConfigFile config)
        {
            Enabled = config.Bind("Farming", "PlantBerryBushes", true,
                "Permite plantar com o cultivador arbustos frutíferos coletáveis identificados no mundo, incluindo framboesa, mirtilo/arando e outras berries disponíveis. Cada arbusto custa 5 frutos do mesmo tipo e mantém a coleta e o reaparecimento nativos. True por padrão; sincronizado e bloqueado pelo servidor.");
            // A runtime toggle just re-applies m_enabled to existing pieces; no rescan is done.
            Enabled.SettingChanged += (_, __) => UpdateAvailability();
        }

        /// <summary>
        /// Accepts a prefab whose name contains "bush" in any case and lacks Prefix, whose Pickable
        /// has a positive respawn time, and whose dropped item has shared data and "berry" or
        /// "fruit" in its name. Example: a bush dropping "Blueberries" with respawn 300 passes,
        /// while the same bush with respawn 0 fails.
        /// </summary>
        private static bool IsBerryBush(GameObject prefab, out Pickable pickable, out ItemDrop fruit)
        {
            pickable = null;
            fruit = null;
            if (prefab == null ||
                prefab.name.StartsWith(Prefix, StringComparison.Ordinal) ||
                prefab.name.IndexOf("bush", StringComparison.OrdinalIgnoreCase) < 0)
                return false;

            pickable = prefab.GetComponent<Pickable>();
            fruit = pickable?.m_itemPrefab?.GetComponent<ItemDrop>();
            string name = fruit?.gameObject.name;
            // name can't be null when IndexOf runs, because the m_shared check earlier in the
            // chain already proved fruit exists.
            return pickable != null &&
                   pickable.m_respawnTimeMinutes > 0f &&
                   fruit?.m_itemData?.m_shared != null &&
                   (name.IndexOf("berry", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("berries", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("fruit", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Yields null if the database, the Cultivator item, its ItemDrop or its build table is
        /// missing.
        /// </summary>
        private static PieceTable CultivatorTable(ObjectDB db)
        {
            ItemDrop cultivator = db?.GetItemPrefab("Cultivator")?.GetComponent<ItemDrop>();
            return cultivator?.m_itemData?.m_shared?.m_buildPieces;
        }

        private static void TryRegister()
        {
            ZNetScene scene = ZNetScene.instance;
            ObjectDB db = ObjectDB.instance;
            PieceTable table = CultivatorTable(db);
            // The singletons can come up in either order; a later hook retries, so returning here
            // is harmless.
            if (scene == null || db == null || table == null)
                return;
            Dictionary<int, GameObject> namedPrefabs = NamedPrefabs(scene);
            if (namedPrefabs == null)
                return;
            // New scene instance: strip pieces from the old table, purge destroyed entries, then
            // reset every cache so the full scan re-registers.
            if (_scene != scene)
            {
                if (_registeredTable != null)
                {
                    foreach (Piece piece in Pieces)
                        if (piece != null)
                            _registeredTable.m_pieces.Remove(piece.gameObject);
                    _registeredTable.m_pieces.RemoveAll(prefab => prefab == null);
                }
                _scene = scene;
                _prefabHolder = null;
                Pieces.Clear();
                _registeredTable = null;
                _knownPrefabCount = 0;
            }
            // Fast path: same table, unchanged prefab count and every tracked piece still alive
            // and in the table.
            if (_registeredTable == table &&
                _knownPrefabCount == scene.m_prefabs.Count &&
                Pieces.All(piece => piece != null && table.m_pieces.Contains(piece.gameObject)))
            {
                UpdateAvailability();
                return;
            }

            List<string> registered = new List<string>();
            // Iterates a snapshot because the loop appends clones to scene.m_prefabs.
            foreach (GameObject prefab in scene.m_prefabs.ToArray())
            {
                if (IsBerryBush(prefab, out Pickable _, out ItemDrop fruit))
                {
                    string name = Prefix + prefab.name;
                    int hash = name.GetStableHashCode();
                    // Clone already exists for this scene: re-add it to the table and tracking
                    // instead of cloning again, which would make namedPrefabs.Add throw on the
                    // duplicate key.
                    if (namedPrefabs.TryGetValue(hash, out GameObject existing))
                    {
                        Piece registeredPiece = existing?.GetComponent<Piece>();
                        if (registeredPiece != null && !table.m_pieces.Contains(existing))
                            table.m_pieces.Add(existing);
                        if (registeredPiece != null && !Pieces.Contains(registeredPiece))
                            Pieces.Add(registeredPiece);
                        continue;
                    }
                    if (_prefabHolder == null)
                    {
                        _prefabHolder = new GameObject("quadeto.PlantableBerryPrefabs");
                        _prefabHolder.SetActive(false);
                        _prefabHolder.transform.SetParent(scene.transform, false);
                    }
                    GameObject bush = UnityEngine.Object.Instantiate(prefab, _prefabHolder.transform, false);
                    bush.name = name;
                    // Reuses a Piece the source bush already has, otherwise adds one.
                    Piece piece = bush.GetComponent<Piece>() ?? bush.AddComponent<Piece>();
                    piece.m_name = fruit.m_itemData.m_shared.m_name;
                    piece.m_description = "Plant a regrowing berry bush.";
                    piece.m_icon = PickupCatalogSafety.SelectIcon(fruit.m_itemData.m_shared.m_icons, fruit.m_itemData.m_variant);
                    piece.m_category = Piece.PieceCategory.Misc;
                    // Placement is limited to cultivated ground, away from water, with 1.5 units
                    // of space.
                    piece.m_groundOnly = true;
                    piece.m_cultivatedGroundOnly = true;
                    piece.m_noInWater = true;
                    piece.m_canBeRemoved = true;
                    piece.m_spaceRequirement = 1.5f;
                    piece.m_resources = new[]
                    {
                        new Piece.Requirement
                        {
                            m_resItem = fruit,
                            m_amount = FruitCost,
                            m_recover = false
                        }
                    };
                    piece.m_enabled = Enabled.Value;
                    scene.m_prefabs.Add(bush);
                    namedPrefabs.Add(hash, bush);
                    table.m_pieces.Add(bush);
                    Pieces.Add(piece);
                    registered.Add(prefab.name);
                }
            }
            // Recorded so the next call can take the fast path.
            _registeredTable = table;
            _knownPrefabCount = scene.m_prefabs.Count;
            UpdateAvailability();
            if (registered.Count > 0)
                Plugin.Log.LogInfo("Plantable berry bushes registered: " + string.Join(", ", registered.ToArray()));
        }

        private static void UpdateAvailability()
        {
            // Hooks may fire before Initialize has bound the entry.
            if (Enabled == null)
                return;
            foreach (Piece piece in Pieces)
                if (piece != null)
                    piece.m_enabled = Enabled.Value;
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ScenePatch
        {
            [HarmonyPostfix]
            private static void Postfix() { TryRegister(); }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class DatabasePatch
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                TryRegister();
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class DatabaseReloadPatch
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                TryRegister();
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class SpawnedPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Player __instance)
            {
                // Only the local player's spawn triggers a check; other players' spawns are
                // ignored.
                if (__instance == Player.m_localPlayer)
                    TryRegister();
            }
        }

        [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
        private static class AvailablePiecesPatch
        {
            [HarmonyPrefix]
            private static void Prefix(PieceTable __instance)
            {
                // Runs as a prefix so missing pieces are restored before the cultivator table
                // computes what is available.
                if (__instance == CultivatorTable(ObjectDB.instance))
                    TryRegister();
            }
        }
    }
}
