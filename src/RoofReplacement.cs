/*
 * Lets a player who holds Ctrl while placing a catalogued roof piece swap a whole connected roof
 * to that piece's family instead of placing it. The Harmony prefix on Player.TryPlacePiece finds
 * the aimed roof piece and hands it to Replace. Replace gathers the roof through a breadth-first
 * search over shared snap points and maps each member to the target family's equivalent shape. It
 * then runs every permission and cost check before any change, places all new pieces, and destroys
 * them again if one cannot be found. Only after that does it charge materials, remove the old
 * pieces and return their recoverable materials. Enabled stays null until Initialize binds it, and
 * the prefix treats null as disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace quadeto
{
    internal static class RoofReplacement
    {
        /// <summary>
        /// Only bounds the neighbour query in the search; a candidate must still share a snap point
        /// to join.
        /// </summary>
        private const float   NearbyPieceRadius      = 8f;
        /// <summary>
        /// Largest gap, in world units, at which two snap points count as the same point;
        /// ShareSnapPoint compares it squared.
        /// </summary>
        private const float   SnapTolerance          = 0.15f;
        /// <summary>
        /// Upper bound on the connected component; once exceeded, TryFindConnectedRoof returns
        /// false and Replace stops before changing anything.
        /// </summary>
        private const int     MaximumConnectedRoofs  = 2000;
        /// <summary>
        /// May resolve to null; CanReplace then skips this extra removal check.
        /// </summary>
        private static readonly System.Reflection.MethodInfo CheckCanRemovePiece =
            AccessTools.Method(typeof(Player), "CheckCanRemovePiece", new[] { typeof(Piece) });
        /// <summary>
        /// When null, FindAimedPiece falls back to the named piece layers.
        /// </summary>
        private static readonly System.Reflection.FieldInfo RemoveRayMask =
            AccessTools.Field(typeof(Player), "m_removeRayMask");
        private static readonly System.Reflection.FieldInfo Eye =
            AccessTools.Field(typeof(Player), "m_eye");
        /// <summary>
        /// When null, FindAimedPiece uses a range of 10.
        /// </summary>
        private static readonly System.Reflection.FieldInfo MaxPlaceDistance =
            AccessTools.Field(typeof(Player), "m_maxPlaceDistance");
        private static ConfigEntry<bool> Enabled;

        internal static void Initialize(ConfigFile config)
        {
            // Defaults to false, so replacement stays off until the config enables it.
            Enabled = config.Bind("Building", "CtrlClickReplaceConnectedRoofs", false,
                "Ctrl + clique em uma telha nativa substitui todas as telhas diretamente interligadas " +
                "pelo material da telha selecionada, preservando forma, posição e rotação quando existe " +
                "uma peça equivalente. Exige no inventário o custo total da nova cobertura. " +
                "Sincronizado e bloqueado pelo servidor.");
        }

        /// <summary>
        ///     Casts a ray from the camera against the remove ray layers and
        ///     returns the Piece that was hit, provided it lies within the
        ///     player's placement distance.
        ///
        ///     Falls back to vanilla hover detection when there is no camera
        ///     or nothing suitable was hit.
        /// </summary>
        private static Piece FindAimedPiece(Player player)
        {
            var camera = GameCamera.instance;
            if (camera != null)
            {
                // Reads the player's own remove mask so the ray hits the same layers that removal
                // would.
                int mask = RemoveRayMask != null
                    ? (int)RemoveRayMask.GetValue(player)
                    : LayerMask.GetMask("piece", "piece_nonsolid");
                // The ray reaches 50 units, but the hit point must still pass the placement-range
                // test below.
                if (Physics.Raycast(camera.transform.position, camera.transform.forward,
                        out var hit, 50f, mask))
                {
                    var eye      = Eye?.GetValue(player) as Transform;
                    var maxRange = MaxPlaceDistance != null
                        ? (float)MaxPlaceDistance.GetValue(player)
                        : 10f;

                    // Without an eye transform the range test is skipped; otherwise the hit must
                    // be strictly closer than the maximum place distance.
                    if (eye == null || Vector3.Distance(hit.point, eye.position) < maxRange)
                    {
                        // The collider can sit on a child object, so the Piece is looked up
                        // through the parents.
                        var piece = hit.collider.GetComponentInParent<Piece>();
                        if (piece != null)
                            return piece;
                    }
                }
            }

            return player.GetHoveringPiece();
        }

        /// <summary>
        /// All-or-nothing swap: every member is mapped and validated and the full cost checked
        /// before the first new piece is placed.
        /// </summary>
        private static void Replace(Player player, Piece firstRoof, string targetFamily)
        {
            // Any change happens only after the full component is known, so an oversized roof is
            // rejected untouched.
            if (!TryFindConnectedRoof(firstRoof, out var orderedMembers))
            {
                player.Message(MessageHud.MessageType.Center, "Roof is too large to replace safely.");
                return;
            }

            var replacements = new List<Replacement>();
            foreach (var member in orderedMembers)
            {
                // Members the catalogue cannot describe are left in place.
                if (!RoofPieceCatalog.TryDescribe(PrefabName(member), out string family, out string shape))
                    continue;
                // Pieces already in the target family need no replacement, so a mixed roof
                // converts only its other pieces.
                if (string.Equals(family, targetFamily, StringComparison.OrdinalIgnoreCase))
                    continue;

                // One shape with no equivalent in the target family cancels the whole replacement,
                // not just that piece.
                string replacementPrefab = RoofPieceCatalog.Equivalent(targetFamily, shape);
                var replacementObject    = replacementPrefab == null || ZNetScene.instance == null ? null :
                    ZNetScene.instance.GetPrefab(replacementPrefab);
                var replacementPiece     = replacementObject != null ? replacementObject.GetComponent<Piece>() : null;
                if (replacementPiece == null)
                {
                    player.Message(MessageHud.MessageType.Center, "No equivalent roof piece exists for this shape.");
                    return;
                }
                replacements.Add(new Replacement(member, replacementPiece, replacementPrefab));
            }

            // Reached when every described member already belongs to the target family.
            if (replacements.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, "This connected roof already uses the selected material.");
                return;
            }

            // CanReplace shows its own message, so this loop only stops at the first piece that
            // fails.
            foreach (var replacement in replacements)
                if (!CanReplace(player, replacement.OldPiece, replacement.NewPiece))
                    return;

            // Building is free when placement cost is off, the no-cost cheat is on, or every new
            // piece's free-build global key is set.
            bool noCost = player.PlacementCostDisabled ||
                          player.NoCostCheat() ||
                          replacements.All(item => ZoneSystem.instance != null &&
                              ZoneSystem.instance.GetGlobalKey(item.NewPiece.FreeBuildKey()));
            // Costs are summed over all replacements so a single inventory check covers the whole
            // roof.
            var neededMaterials = AggregateBuildCosts(replacements);
            if (!noCost && !InventoryHas(player.GetInventory(), neededMaterials))
            {
                ShowMissingMaterials(player, neededMaterials);
                return;
            }

            var createdPieces = new List<Piece>();
            try
            {
                foreach (var replacement in replacements)
                {
                    // Each new piece takes the exact position and rotation of the piece it
                    // replaces.
                    player.PlacePiece(replacement.NewPiece,
                        replacement.OldPiece.transform.position,
                        replacement.OldPiece.transform.rotation,
                        false,
                        player.NoCostCheat());

                    // The created piece is found by searching around the old one; passing
                    // createdPieces keeps an earlier match from being claimed twice.
                    var created = FindPlacedPiece(replacement, createdPieces);
                    if (created == null)
                        throw new InvalidOperationException("The replacement roof piece was not created.");
                    createdPieces.Add(created);
                }
            }
            catch (Exception error)
            {
                // Keep the proven roof intact and remove every roof created
                // by this failed atomic replacement.
                foreach (var created in createdPieces)
                    if (created != null && ZNetScene.instance != null)
                        ZNetScene.instance.Destroy(created.gameObject);
                // The caught exception's message goes to the log while the player only sees a
                // short notice.
                Plugin.Log.LogWarning("Roof replacement rolled back: " + error.Message);
                player.Message(MessageHud.MessageType.Center, "Roof replacement failed. The original roof was preserved.");
                return;
            }

            // Charge only after every replacement exists, then remove the
            // old roof and return its recoverable materials.
            if (!noCost)
                foreach (var cost in neededMaterials)
                    player.GetInventory().RemoveItem(cost.Key, cost.Value);
            // Recovered materials are read while the old pieces still exist, before Remove runs on
            // them.
            var recovered = noCost ? null : CollectRecoveredMaterials(replacements);
            foreach (var replacement in replacements)
                replacement.OldPiece.GetComponent<WearNTear>().Remove(true);
            if (!noCost)
                foreach (var item in recovered)
                    GiveOrDrop(player, item.Key, item.Value);

            // Builds "piece" for a count of 1 and "pieces" otherwise, such as "Replaced 3
            // connected roof pieces.".
            var message = $"Replaced {replacements.Count} connected roof piece" +
                          $"{(replacements.Count == 1 ? string.Empty : "s")}.";
            player.Message(MessageHud.MessageType.Center, message);
        }

        /// <summary>
        /// Checks run in order, and the first failing one shows its message and returns false; the
        /// reflected removal check returns false without a message here.
        /// </summary>
        private static bool CanReplace(Player player, Piece oldPiece, Piece newPiece)
        {
            // Both WearNTear and ZNetView must be present, because Replace later calls Remove
            // through WearNTear.
            if (oldPiece == null || !oldPiece.m_canBeRemoved || !oldPiece.CanBeRemoved() ||
                oldPiece.GetComponent<WearNTear>() == null ||
                oldPiece.GetComponent<ZNetView>() == null)
            {
                player.Message(MessageHud.MessageType.Center, "A connected roof piece cannot be removed safely.");
                return false;
            }

            // No-build and private-area access are tested at the old piece's position, where the
            // new piece will stand.
            var origin = oldPiece.transform.position;
            if (Location.IsInsideNoBuildLocation(origin))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_nobuildzone");
                return false;
            }
            if (!PrivateArea.CheckAccess(origin, 0f, true, false))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                return false;
            }
            if (CheckCanRemovePiece != null && !(bool)CheckCanRemovePiece.Invoke(player, new object[] { oldPiece }))
                return false;
            // The crafting station must be in range of the player rather than the piece, unless
            // the NoWorkbench global key is set.
            if (newPiece.m_craftingStation != null &&
                CraftingStation.HaveBuildStationInRange(newPiece.m_craftingStation.m_name,
                    player.transform.position) == null &&
                !(ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingstation");
                return false;
            }
            if (!string.IsNullOrEmpty(newPiece.m_dlc) && !DLCMan.instance.IsDLCInstalled(newPiece.m_dlc))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_dlcrequired");
                return false;
            }
            return true;
        }

        /// <summary>
        ///     Breadth-first component search through Valheim's snap graph.
        ///     A scenery roof beside the house is ignored because it has no
        ///     shared snap point with the selected cover.
        /// </summary>
        private static bool TryFindConnectedRoof(Piece first, out List<Piece> connected)
        {
            connected = new List<Piece>();
            // Seeding seen with the start piece keeps it from being queued a second time from a
            // neighbour.
            var seen = new HashSet<Piece> { first };
            var queue = new Queue<Piece>();
            // Caches snap points per piece so each piece's list is fetched at most once per
            // search.
            var snapCache = new Dictionary<Piece, List<Transform>>();
            queue.Enqueue(first);
            while (queue.Count > 0)
            {
                var piece = queue.Dequeue();
                // The count is checked after adding, so exactly 2000 pieces pass and the 2001st
                // makes the search fail.
                connected.Add(piece);
                if (connected.Count > MaximumConnectedRoofs)
                    return false;
                var nearby = new List<Piece>();
                Piece.GetAllPiecesInRadius(piece.transform.position, NearbyPieceRadius, nearby);
                foreach (var candidate in nearby)
                {
                    if (candidate == null || seen.Contains(candidate))
                        continue;
                    // Only catalogued roof pieces can join, so walls or beams touching the roof do
                    // not spread the search.
                    if (!RoofPieceCatalog.TryDescribe(PrefabName(candidate), out _, out _))
                        continue;
                    if (!ShareSnapPoint(piece, candidate, snapCache))
                        continue;
                    seen.Add(candidate);
                    queue.Enqueue(candidate);
                }
            }
            return true;
        }

        /// <summary>
        /// True when any snap point of one piece lies within SnapTolerance of any snap point of the
        /// other; comparing squared lengths (0.15² = 0.0225) avoids a square root.
        /// </summary>
        private static bool ShareSnapPoint(Piece first, Piece second,
            Dictionary<Piece, List<Transform>> cache)
        {
            var firstSnaps  = SnapPoints(first, cache);
            var secondSnaps = SnapPoints(second, cache);
            const float squaredTolerance = SnapTolerance * SnapTolerance;
            foreach (var left in firstSnaps)
                foreach (var right in secondSnaps)
                    if ((left.position - right.position).sqrMagnitude <= squaredTolerance)
                        return true;
            return false;
        }

        /// <summary>
        /// Fills and stores the list on first use; later calls for the same piece return the cached
        /// list.
        /// </summary>
        private static List<Transform> SnapPoints(Piece piece,
            Dictionary<Piece, List<Transform>> cache)
        {
            if (!cache.TryGetValue(piece, out var snaps))
            {
                snaps = new List<Transform>();
                piece.GetSnapPoints(snaps);
                cache[piece] = snaps;
            }
            return snaps;
        }

        /// <summary>
        /// Sums requirements per shared item name; two new pieces each needing 2 of one item give a
        /// total of 4. Requirements with no name or an amount of zero or less are skipped.
        /// </summary>
        private static Dictionary<string, int> AggregateBuildCosts(
            IEnumerable<Replacement> replacements)
        {
            var costs = new Dictionary<string, int>();
            foreach (var replacement in replacements)
                foreach (var requirement in replacement.NewPiece.m_resources)
                {
                    string name   = requirement?.m_resItem?.m_itemData?.m_shared?.m_name;
                    int    amount = requirement?.GetAmount(0) ?? 0;
                    if (string.IsNullOrEmpty(name) || amount <= 0)
                        continue;
                    costs.TryGetValue(name, out int existing);
                    costs[name] = existing + amount;
                }
            return costs;
        }

        /// <summary>
        /// An empty cost table always passes.
        /// </summary>
        private static bool InventoryHas(Inventory inventory, Dictionary<string, int> costs)
        {
            return costs.All(cost => inventory.CountItems(cost.Key) >= cost.Value);
        }

        /// <summary>
        /// Shows only the shortfall per item: needing 10 and holding 4 shows "6 de" plus the
        /// localized name, sorted by that name.
        /// </summary>
        private static void ShowMissingMaterials(Player player, Dictionary<string, int> costs)
        {
            var inventory = player.GetInventory();
            var lines = costs
                .Select(cost => new
                {
                    Name = Localization.instance != null
                        ? Localization.instance.Localize(cost.Key)
                        : cost.Key,
                    Amount = Mathf.Max(0, cost.Value - inventory.CountItems(cost.Key))
                })
                .Where(item => item.Amount > 0)
                .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(item => $"{item.Amount} de {item.Name}");

            player.Message(MessageHud.MessageType.Center,
                "Material Insuficiente." + "\n\n" + string.Join("\n", lines));
        }

        /// <summary>
        /// Narrows a 0.25 search radius to a piece of the new prefab name within 0.03 units and 0.2
        /// degrees of the old one; returns null when none matches.
        /// </summary>
        private static Piece FindPlacedPiece(Replacement replacement, List<Piece> alreadyCreated)
        {
            var nearby = new List<Piece>();
            Piece.GetAllPiecesInRadius(replacement.OldPiece.transform.position, 0.25f, nearby);
            return nearby.FirstOrDefault(candidate =>
                candidate != null &&
                candidate != replacement.OldPiece &&
                !alreadyCreated.Contains(candidate) &&
                string.Equals(PrefabName(candidate), replacement.NewPrefabName, StringComparison.OrdinalIgnoreCase) &&
                Vector3.Distance(candidate.transform.position, replacement.OldPiece.transform.position) < 0.03f &&
                Quaternion.Angle(candidate.transform.rotation, replacement.OldPiece.transform.rotation) < 0.2f);
        }

        /// <summary>
        /// Sums recoverable requirements of the old pieces, keyed by item prefab, using m_amount
        /// rather than GetAmount.
        /// </summary>
        private static Dictionary<GameObject, int> CollectRecoveredMaterials(
            IEnumerable<Replacement> replacements)
        {
            var result = new Dictionary<GameObject, int>();
            foreach (var replacement in replacements)
            {
                var piece = replacement.OldPiece;
                foreach (var requirement in piece.m_resources)
                {
                    if (requirement?.m_resItem == null || !requirement.m_recover)
                        continue;
                    int amount = requirement.m_amount;
                    // Pieces not placed by a player return a third, at least one: 5 gives 1 and 2
                    // gives 1.
                    if (!piece.IsPlacedByPlayer())
                        amount = Mathf.Max(1, amount / 3);
                    if (amount <= 0)
                        continue;
                    var prefab = ObjectDB.instance.GetItemPrefab(
                        Utils.GetPrefabName(requirement.m_resItem.name));
                    // Items whose prefab ObjectDB cannot find are silently dropped from the
                    // refund.
                    if (prefab == null)
                        continue;
                    result.TryGetValue(prefab, out int existing);
                    result[prefab] = existing + amount;
                }
            }
            return result;
        }

        /// <summary>
        /// Adds the amount in chunks no larger than the item's maximum stack; 120 with a stack size
        /// of 50 goes as 50, 50 and 20.
        /// </summary>
        private static void GiveOrDrop(Player player, GameObject prefab, int amount)
        {
            var template = prefab.GetComponent<ItemDrop>()?.m_itemData;
            // Prefabs without an ItemDrop give nothing.
            if (template == null)
                return;
            var inventory = player.GetInventory();
            while (amount > 0)
            {
                int stackAmount = Mathf.Min(amount, template.m_shared.m_maxStackSize);
                var item = template.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack      = stackAmount;
                item.m_worldLevel = (byte)Game.m_worldLevel;
                // The count is taken before and after AddItem, and the difference shows how much
                // the inventory actually took.
                int before = inventory.CountItems(item.m_shared.m_name);
                inventory.AddItem(item);
                // Clamping keeps the result between 0 and the chunk size even if the count moves
                // in other ways.
                int added = Mathf.Clamp(inventory.CountItems(item.m_shared.m_name) - before, 0, stackAmount);
                int leftover = stackAmount - added;
                // Whatever did not fit is dropped one unit above and in front of the player; if 30
                // of 50 fit, 20 are dropped.
                if (leftover > 0)
                {
                    var drop = template.Clone();
                    drop.m_dropPrefab = prefab;
                    ItemDrop.DropItem(drop, leftover, player.transform.position + Vector3.up +
                        player.transform.forward, Quaternion.identity);
                }
                amount -= stackAmount;
            }
        }

        private static bool ControlHeld()
        {
            // Either Ctrl key counts.
            return Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftControl);
        }

        private static string PrefabName(Piece piece)
        {
            // A null piece yields an empty name rather than throwing.
            return piece == null ? string.Empty : Utils.GetPrefabName(piece.gameObject);
        }

        /// <summary>
        ///     Prefix on Player.TryPlacePiece: when enabled and Ctrl is held
        ///     while placing a catalogued roof piece, the aimed roof and every
        ///     roof connected to it are replaced with the placed piece's
        ///     material instead of placing a new piece.  Normal placement
        ///     without Ctrl still runs unchanged.
        /// </summary>
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        private static class ReplaceRoofPatch
        {
            /// <summary>
            /// Returning true lets vanilla TryPlacePiece run; returning false skips it.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix(Player __instance, Piece __0, ref bool __result)
            {
                // Any failed precondition falls through to vanilla placement, including calls for
                // players other than the local one.
                if (Enabled == null ||
                    !Enabled.Value ||
                    __instance != Player.m_localPlayer ||
                    !ControlHeld() ||
                    __0 == null)
                    return true;

                // The placed piece's family becomes the target material; pieces outside the
                // catalogue place normally.
                if (!RoofPieceCatalog.TryDescribe(PrefabName(__0), out string targetFamily, out _))
                    return true;

                // From here on vanilla placement is always skipped, and the caller is told that
                // nothing was placed.
                __result = false;
                var hovered = FindAimedPiece(__instance);
                if (hovered == null || !RoofPieceCatalog.TryDescribe(
                    PrefabName(hovered), out _, out _))
                {
                    // Shown when nothing is aimed at or the aimed piece is not a catalogued roof
                    // piece.
                    __instance.Message(MessageHud.MessageType.Center, "Mire em uma telha compatível.");
                    return false;
                }

                Replace(__instance, hovered, targetFamily);
                return false;
            }
        }

        /// <summary>
        /// Pairs an existing roof instance with the prefab Piece that replaces it; FindPlacedPiece
        /// uses NewPrefabName to recognise the placed copy.
        /// </summary>
        private sealed class Replacement
        {
            internal readonly Piece  OldPiece;
            internal readonly Piece  NewPiece;
            internal readonly string NewPrefabName;

            internal Replacement(Piece oldPiece, Piece newPiece, string newPrefabName)
            {
                OldPiece      = oldPiece;
                NewPiece      = newPiece;
                NewPrefabName = newPrefabName;
            }
        }
    }
}
