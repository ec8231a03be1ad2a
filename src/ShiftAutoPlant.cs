/*
 * Turns a Shift-held planting click into a batch that keeps planting the same piece across
 * connected cultivated ground, spread over later frames. The TryPlacePiece prefix checks the first
 * placement and builds a Batch. The postfix activates that Batch only if the game actually placed
 * the first plant. Update then alternates between trying queued candidate cells through TryPlant
 * and advancing the plot search, within a per-call time and attempt budget. TryPlant drives the
 * game's own ghost update and TryPlacePiece while _placing is set, so the PieceRayTest prefix aims
 * at the planned spot and the stamina postfix returns zero. The static flags are shared by all
 * patches and cleared by Reset on disconnect.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace quadeto
{
    internal static partial class ShiftAutoPlant
    {
        /// <summary>
        /// Reflection handles for private Player and Humanoid members, resolved once when the class
        /// is first used; the delegates call those private methods directly.
        /// </summary>
        private static readonly FieldInfo GhostField = AccessTools.Field(typeof(Player), "m_placementGhost");
        private static readonly Action<Player, bool> UpdateGhost = AccessTools.MethodDelegate<Action<Player, bool>>(AccessTools.Method(typeof(Player), "UpdatePlacementGhost"));
        private static readonly Func<Player, bool> TakeInput = AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
        private static readonly Func<Humanoid, ItemDrop.ItemData> RightItem = AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(AccessTools.Method(typeof(Humanoid), "GetRightItem"));
        private static readonly Func<Player, ItemDrop.ItemData, float> PlaceDurability = AccessTools.MethodDelegate<Func<Player, ItemDrop.ItemData, float>>(AccessTools.Method(typeof(Player), "GetPlaceDurability"));
        /// <summary>
        /// Shared scratch buffer for overlap queries; HasSpacing rejects a completely full result
        /// and clears the used slots after each query.
        /// </summary>
        private static readonly Collider[] NearbyColliders = new Collider[1024];
        /// <summary>
        /// Measures the time spent in each Update call.
        /// </summary>
        private static readonly Stopwatch FrameTimer = new();
        private static ConfigEntry<bool> Enabled;
        private static ConfigEntry<float> Radius;
        private static ConfigEntry<int> MaxPlants;
        private static ManualLogSource Log;
        /// <summary>
        /// The active run; null when nothing is in progress. Only the click postfix sets it, and
        /// Finish or Reset clear it.
        /// </summary>
        private static Batch _batch;
        /// <summary>
        /// True only while TryPlant is inside the game's ghost update and placement, so the
        /// ray-test and stamina patches take over and the click prefix lets the call through.
        /// </summary>
        private static bool _placing;
        /// <summary>
        /// Raised around budget counts and batch placements; read through InventoryOnly.
        /// </summary>
        private static bool _inventoryOnly;
        /// <summary>
        /// Set when a batch starts and cleared by Update once Attack is released, so a still-held
        /// button cannot start a second batch.
        /// </summary>
        private static bool _blockUntilRelease;
        /// <summary>
        /// Terrain hit for the spot TryPlant is about to plant, handed to the game by the
        /// PieceRayTest prefix together with _targetHeightmap.
        /// </summary>
        private static RaycastHit _target;
        private static Heightmap _targetHeightmap;

        /// <summary>
        /// Stays true for the whole life of a batch, not only during single placements.
        /// </summary>
        internal static bool InventoryOnly => _inventoryOnly || _batch != null;

        internal static void Initialize(ConfigFile config, ManualLogSource log)
        {
            Log = log;
            Enabled = config.Bind("Farming", "ShiftAutoPlant", true, "Ao plantar segurando Shift, preenche o trecho conectado de terra cultivada com a planta selecionada. Usa somente recursos do inventário, respeita espaçamento, plantas existentes, bioma e permissões. Executa em lotes rápidos, sem espera entre plantas e sem gastar stamina, mantendo o gasto de durabilidade. Trocar a planta/ferramenta ou abrir menus cancela. False mantém o plantio original, incluindo stamina. Em multiplayer, o servidor sincroniza e bloqueia esta opção.");
            // The acceptable ranges clamp the radius to 2–50 m and the plant limit to 1–2000.
            Radius = config.Bind("Farming", "ShiftAutoPlantRadius", 25f, new ConfigDescription("Raio máximo em metros a partir do primeiro plantio para buscar o terreno cultivado conectado. Não atravessa trechos de solo não cultivado. Sincronizado e bloqueado pelo servidor.", new AcceptableValueRange<float>(2f, 50f)));
            MaxPlants = config.Bind("Farming", "ShiftAutoPlantMaxPlants", 1000, new ConfigDescription("Máximo de plantas por clique com Shift, incluindo a primeira. Também limitado pela quantidade inicial de recursos no inventário. Sincronizado e bloqueado pelo servidor.", new AcceptableValueRange<int>(1, 2000)));
        }

        internal static void Reset()
        {
            // Drops any batch without a message and clears every flag, so nothing carries into the
            // next session.
            _batch = null; _placing = false; _inventoryOnly = false; _blockUntilRelease = false; _targetHeightmap = null;
            // Also releases collider references left in the scratch buffer.
            Array.Clear(NearbyColliders, 0, NearbyColliders.Length);
        }

        /// <summary>
        /// Null when there is no ghost or the field does not hold a GameObject.
        /// </summary>
        private static GameObject Ghost(Player player) => GhostField.GetValue(player) as GameObject;
        private static bool ShiftHeld() => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

        /// <summary>
        /// Per-run state: the player, piece and tool that must stay selected, the origin and
        /// limits, the cost per plant, the plot search, the cells waiting to be tried and every
        /// position planted so far.
        /// </summary>
        private sealed class Batch
        {
            internal Player Player; internal Piece Piece; internal ItemDrop.ItemData Tool; internal Vector3 Origin;
            /// <summary>
            /// Planted starts at 1 to count the click that began the run; Limit is the smaller of
            /// the configured maximum and the starting inventory budget.
            /// </summary>
            internal float Radius, Spacing, GrowRadius; internal int Limit, Planted;
            internal Dictionary<string, int> Costs; internal ConnectedPlotSearch Search;
            internal readonly Queue<ConnectedPlotSearch.Cell> Candidates = new();
            internal readonly List<Vector3> PlacedPositions = new();
            /// <summary>
            /// Maps a search cell onto a grid of Search.Step around Origin, keeping Origin's
            /// height; for example, cell (2,-1) with Step 1.5 gives Origin + (3, 0, -1.5).
            /// </summary>
            internal Vector3 Point(ConnectedPlotSearch.Cell cell) => Origin + new Vector3(cell.X * Search.Step, 0f, cell.Z * Search.Step);
        }

        /// <summary>
        /// Sums the level-0 amount of each requirement by item name, so two entries for the same
        /// item merge; entries with no item or a zero amount are skipped.
        /// </summary>
        private static Dictionary<string, int> Costs(Piece piece)
        {
            var result = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (Piece.Requirement requirement in piece.m_resources)
                if (requirement.m_resItem != null && requirement.GetAmount(0) > 0)
                {
                    string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                    result.TryGetValue(name, out int amount);
                    // checked makes an overflowing total throw instead of wrapping.
                    result[name] = checked(amount + requirement.GetAmount(0));
                }
            return result;
        }

        /// <summary>
        /// Counts how many plants the inventory alone can pay for, by giving PlantingResourceBudget
        /// the cost table and an inventory counter. The inventory-only flag is raised for the count
        /// and then restored, even if the count throws, so a nested call keeps the caller's mode.
        /// </summary>
        private static int InventoryBudget(Player player, Dictionary<string, int> costs)
        {
            bool oldMode = _inventoryOnly;
            _inventoryOnly = true;
            try
            {
                return PlantingResourceBudget.Calculate(costs, name => player.GetInventory().CountItems(name, -1, true));
            }
            finally { _inventoryOnly = oldMode; }
        }

        /// <summary>
        /// Accepts only a ghost that carries a Plant and that the game reports as a valid
        /// placement; the ghost's health is refreshed before its status is read.
        /// </summary>
        private static bool HealthyGhost(Player player)
        {
            GameObject ghost = Ghost(player);
            Plant plant = ghost != null ? ghost.GetComponent<Plant>() : null;
            if (plant == null || player.GetPlacementStatus() != Player.PlacementStatus.Valid) return false;
            plant.UpdateHealth(11.0);
            return plant.GetStatus() == Plant.Status.Healthy;
        }

        /// <summary>
        /// A point passes only if it is at least Spacing away from every position this batch has
        /// planted, and clear of every other plant's grow radius. Distances are compared squared on
        /// the horizontal plane with a 0.001 tolerance, so a point exactly Spacing away is
        /// accepted.
        /// </summary>
        private static bool HasSpacing(Batch batch, Vector3 point)
        {
            foreach (Vector3 position in batch.PlacedPositions)
            {
                float dx = position.x - point.x, dz = position.z - point.z;
                if (dx * dx + dz * dz < batch.Spacing * batch.Spacing - 0.001f) return false;
            }
            // Searches GrowRadius + 10 m, so nearby plants with larger grow radii are still found.
            int count = Physics.OverlapSphereNonAlloc(point, batch.GrowRadius + 10f, NearbyColliders, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid"));
            // A full buffer means some plants may have been missed, so the point is rejected
            // rather than judged on a partial list.
            if (count == NearbyColliders.Length)
            {
                Array.Clear(NearbyColliders, 0, count);
                return false;
            }
            GameObject ghost = Ghost(batch.Player);
            try
            {
                for (int i = 0; i < count; i++)
                {
                    Plant existing = NearbyColliders[i].GetComponentInParent<Plant>();
                    // The player's own placement ghost carries a Plant too and must not block its
                    // own spot.
                    if (existing == null || (ghost != null && existing.gameObject == ghost)) continue;
                    Vector3 delta = existing.transform.position - point;
                    // Two plants need the sum of their grow radii plus 0.1 m; for example, radii
                    // 0.5 and 0.5 need 1.1 m, which is 1.21 squared.
                    float required = batch.GrowRadius + existing.m_growRadius + 0.1f;
                    if (delta.x * delta.x + delta.z * delta.z < required * required - 0.001f) return false;
                }
            }
            finally { Array.Clear(NearbyColliders, 0, count); }
            return true;
        }

        /// <summary>
        /// Tries one candidate. It first makes cheap checks: cultivated ground, spacing, water for
        /// pieces that forbid it, and terrain beneath the spot. It then lets the game place the
        /// piece and charges resources and durability itself. Returns false on any rejection, and
        /// the caller simply moves on.
        /// </summary>
        private static bool TryPlant(Batch batch, Vector3 point)
        {
            // CultivatedPoint supplies the heightmap and the point used from here on; the downward
            // ray from 2 m above fills _target for the ray-test patch.
            if (!CultivatedPoint(point, out _targetHeightmap, out Vector3 pickingPoint) || !HasSpacing(batch, pickingPoint) || batch.Piece.m_noInWater && Floating.GetLiquidLevel(pickingPoint) > pickingPoint.y ||
                !Physics.Raycast(pickingPoint + Vector3.up * 2f, Vector3.down, out _target, 4f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore)) return false;

            // With _placing set, the ghost update reads _target through the PieceRayTest prefix,
            // and the click prefix lets the placement through untouched.
            _placing = true;
            _inventoryOnly = true;
            try
            {
                UpdateGhost(batch.Player, true);
                GameObject ghost = Ghost(batch.Player);
                if (ghost == null || !HealthyGhost(batch.Player)) return false;
                Vector3 placementPoint = ghost.transform.position;
                Vector3 delta = placementPoint - pickingPoint;
                // The ghost can snap away from the requested spot. More than 0.1 m of horizontal
                // drift, or landing off cultivated ground or too close to a plant, rejects it.
                if (delta.x * delta.x + delta.z * delta.z > 0.01f || !CultivatedPoint(placementPoint, out _, out _) || !HasSpacing(batch, placementPoint)) return false;

                // Resources are checked again right before placing, since each plant spends them.
                if (!batch.Player.HaveRequirements(batch.Piece, Player.RequirementMode.CanBuild) || InventoryBudget(batch.Player, batch.Costs) < 1 ||
                    !batch.Player.TryPlacePiece(batch.Piece)) return false;
                // Resources for exactly one plant are charged after a successful placement.
                batch.Player.ConsumeResources(batch.Piece.m_resources, 0, -1, 1);
                // Durability drops by the game's placement cost times the global durability rate
                // and is floored at zero; stamina is zeroed by the stamina patch instead.
                if (batch.Tool.m_shared.m_useDurability)
                    batch.Tool.m_durability = Mathf.Max(0f, batch.Tool.m_durability - PlaceDurability(batch.Player, batch.Tool) * Game.m_durabilityRate);
                batch.PlacedPositions.Add(placementPoint);
                batch.Planted++;
                return true;
            }
            finally
            {
                // Always clears the flags and heightmap and refreshes the ghost normally, so a
                // rejected attempt leaves the ghost as the game would show it.
                _placing = false; _inventoryOnly = false; _targetHeightmap = null;
                UpdateGhost(batch.Player, false);
            }
        }

        /// <summary>
        /// Clears the run before messaging, so the batch is gone even if the message fails; only
        /// the local player gets the summary.
        /// </summary>
        private static void Finish(string reason)
        {
            Batch oldBatch = _batch;
            _batch = null;
            if (oldBatch != null && oldBatch.Player != null && oldBatch.Player == Player.m_localPlayer)
                oldBatch.Player.Message(MessageHud.MessageType.Center, $"Auto planting: {oldBatch.Planted} planted. {reason}");
        }

        /// <summary>
        /// Advances the active run by one slice per call. It cancels when the feature is off, the
        /// player is not local or cannot take input, the plant or tool changed, the player is
        /// teleporting, or the player is more than Radius + 5 m from the origin. It then stops on a
        /// broken tool, at the plant limit or on an empty budget.
        /// </summary>
        internal static void Update()
        {
            // Releasing Attack lifts the start block; this runs even when no batch is active.
            if (!ZInput.GetButton("Attack")) _blockUntilRelease = false;
            Batch batch = _batch;
            if (batch == null) return;
            if (!Enabled.Value || batch.Player == null || batch.Player != Player.m_localPlayer || !TakeInput(batch.Player) ||
                batch.Player.GetSelectedPiece() != batch.Piece || RightItem(batch.Player) != batch.Tool || batch.Player.IsTeleporting() ||
                Vector3.Distance(batch.Player.transform.position, batch.Origin) > batch.Radius + 5f)
            {
                Finish("Cancelled.");
                return;
            }
            if (batch.Tool.m_shared.m_useDurability && batch.Tool.m_durability <= 0f)
            {
                Finish("Repair your tool to continue.");
                return;
            }
            if (batch.Planted >= batch.Limit || InventoryBudget(batch.Player, batch.Costs) < 1)
            {
                Finish(batch.Planted >= batch.Limit ? "Planting limit reached." : "No more inventory resources.");
                return;
            }

            try
            {
                FrameTimer.Restart();
                int searchSteps = 0, attempts = 0;
                // Each call spends at most about 8 ms, 32 placement attempts and 512 search steps,
                // so a long search spreads across many calls.
                while (FrameTimer.Elapsed.TotalMilliseconds < 8.0 && attempts < 32)
                {
                    if (batch.Planted >= batch.Limit || InventoryBudget(batch.Player, batch.Costs) < 1 || batch.Tool.m_shared.m_useDurability && batch.Tool.m_durability <= 0f)
                    {
                        Finish("Inventory or tool limit reached.");
                        return;
                    }
                    // Queued candidates are tried before the search advances.
                    if (batch.Candidates.Count > 0)
                    {
                        TryPlant(batch, batch.Point(batch.Candidates.Dequeue()));
                        attempts++;
                    }
                    else
                    {
                        if (batch.Search.Complete || searchSteps >= 512) break;
                        // Advances the search one step, giving it a cultivated-ground test for
                        // cells and letting it add cells to Candidates.
                        batch.Search.Advance(1, cell => CultivatedPoint(batch.Point(cell), out _, out _), batch.Candidates);
                        searchSteps++;
                    }
                }
                // The run ends only when the search is done and no candidates remain; Truncated
                // picks the message.
                if (batch.Search.Complete && batch.Candidates.Count == 0)
                    Finish(batch.Search.Truncated ? "Search safety limit reached." : "No more valid spaces in this plot.");
            }
            catch (Exception ex)
            {
                // An exception stops the run, so it is logged once rather than thrown again on
                // every later call.
                Log.LogError($"Auto planting failed: {ex}");
                Finish("Stopped due to an error; check the log.");
            }
        }

        /// <summary>
        /// Intercepts the game's piece placement. Under Shift with a plain plant, it either blocks
        /// the click with a message or lets the original placement run and hands a prepared Batch
        /// to the postfix.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        private static class PlantClickPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Player __instance, Piece __0, ref bool __result, out Batch __state)
            {
                __state = null;
                // Calls from TryPlant, a disabled feature, other players and clicks without Shift
                // all use normal placement.
                if (_placing || !Enabled.Value || __instance != Player.m_localPlayer || !ShiftHeld()) return true;
                Plant plant = __0 != null ? __0.GetComponent<Plant>() : null;
                // Water pieces, attached plants and cost-free building (disabled costs, cheat, or
                // the piece's free-build global key) also use normal placement.
                if (plant == null || __0.m_waterPiece || plant.m_attachDistance > 0f || __instance.PlacementCostDisabled || __instance.NoCostCheat() ||
                    ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(__0.FreeBuildKey())) return true;
                // From here on, a blocked click reports failure to the caller.
                __result = false;
                // A running batch or a still-held button swallows the click entirely.
                if (_batch != null || _blockUntilRelease) return false;

                UpdateGhost(__instance, true);
                GameObject ghost = Ghost(__instance);
                // The ghost is refreshed first so its position is current; off cultivated ground
                // the click is an ordinary placement.
                if (ghost == null || !CultivatedPoint(ghost.transform.position, out _, out _)) return true;
                Dictionary<string, int> costs = Costs(__0);
                int budget = InventoryBudget(__instance, costs);
                if (budget < 1)
                {
                    __instance.Message(MessageHud.MessageType.Center, "Auto planting requires resources in your inventory.");
                    return false;
                }
                if (!HealthyGhost(__instance))
                {
                    __instance.Message(MessageHud.MessageType.Center, "This plant cannot grow in this position.");
                    return false;
                }
                ItemDrop.ItemData tool = RightItem(__instance);
                if (tool == null) return true;
                // Spacing is the largest of 0.75 m, twice the grow radius plus 0.1, and the space
                // requirement plus 0.1; for example, grow radius 0.5 and requirement 0 give 1.1 m.
                float spacing = Mathf.Max(0.75f, plant.m_growRadius * 2f + 0.1f, __0.m_spaceRequirement + 0.1f);
                __state = new Batch
                {
                    Player = __instance, Piece = __0, Tool = tool, Origin = ghost.transform.position,
                    Radius = Radius.Value, Spacing = spacing, GrowRadius = plant.m_growRadius,
                    Limit = Math.Min(MaxPlants.Value, budget), Costs = costs, Planted = 1,
                    Search = new ConnectedPlotSearch(ShiftAutoPlant.Radius.Value, spacing)
                };
                // The first spot must also pass the batch spacing test, which at this point only
                // checks other plants.
                if (!HasSpacing(__state, __state.Origin))
                {
                    __state = null;
                    __instance.Message(MessageHud.MessageType.Center, "Not enough space between plants.");
                    return false;
                }
                // Lets the original TryPlacePiece place the first plant; the Batch reaches the
                // postfix through __state.
                return true;
            }

            [HarmonyPostfix]
            private static void Postfix(bool __result, Batch __state)
            {
                // The batch starts only if the game placed the first plant.
                if (!__result || __state == null) return;
                // The first plant joins the placed list, so later spots keep Spacing from it.
                __state.PlacedPositions.Add(__state.Origin);
                _batch = __state;
                _blockUntilRelease = true;
                __state.Player.Message(MessageHud.MessageType.Center, "Auto planting started. Switch plant or tool to cancel.");
            }
        }

        /// <summary>
        /// While TryPlant runs, replaces the player's ray test with the planned terrain hit:
        /// TryPlant's point, normal and heightmap, with no piece or collider, reported as a hit.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.PieceRayTest))]
        private static class BatchTargetPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Player __instance, ref Vector3 __0, ref Vector3 __1, ref Piece __2, ref Heightmap __3, ref Collider __4, ref bool __result)
            {
                // Any other call, or a call for another player, runs the original.
                if (!_placing || _batch == null || __instance != _batch.Player) return true;
                __0 = _target.point; __1 = _target.normal; __2 = null; __3 = _targetHeightmap; __4 = null;
                __result = true;
                return false;
            }
        }

        /// <summary>
        /// Zeroes build stamina for the local player during batch placements. It also does so for a
        /// Shift-held Attack without SecondaryAttack, aimed at cultivated ground with a plant the
        /// click patch would batch.
        /// </summary>
        [HarmonyPatch(typeof(Player), "GetBuildStamina")]
        private static class AutoPlantStaminaPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Player __instance, ref float __result)
            {
                if (!Enabled.Value || __instance != Player.m_localPlayer) return;
                if (_placing) { __result = 0f; return; }
                if (!ShiftHeld() || !ZInput.GetButton("Attack") || ZInput.GetButton("SecondaryAttack")) return;
                Piece piece = __instance.GetSelectedPiece();
                Plant plant = piece != null ? piece.GetComponent<Plant>() : null;
                GameObject ghost = Ghost(__instance);
                // Mirrors the click prefix's eligibility rules.
                if (plant != null && !piece.m_waterPiece && plant.m_attachDistance <= 0f && !__instance.PlacementCostDisabled &&
                    !__instance.NoCostCheat() && !(ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) &&
                    ghost != null && CultivatedPoint(ghost.transform.position, out _, out _)) __result = 0f;
            }
        }

        /// <summary>
        /// Clears all batch state when the network object is destroyed, before its own teardown.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
        private static class DisconnectPatch
        {
            [HarmonyPrefix]
            private static void Prefix() => Reset();
        }
    }
}
