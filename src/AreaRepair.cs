/*
 * Extends the hammer repair to nearby pieces. After the local player's repair, each structure
 * within a configured radius of the hovered piece is repaired once, provided it passes the removal
 * check and ward access. A message then reports how many pieces were repaired.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace quadeto
{
    internal static class AreaRepair
    {
        /// <summary>
        /// Looked up by reflection; if the method is not found it stays null and CanRepair allows
        /// every piece.
        /// </summary>
        private static readonly MethodInfo CheckCanRemovePiece = AccessTools.Method(typeof(Player), "CheckCanRemovePiece", new[] { typeof(Piece) });
        private static ConfigEntry<float> RepairRadius;

        internal static void Initialize(ConfigFile config)
        {
            // The range is 0 to 20 metres; 0 turns off the area repair and leaves only the game's
            // single-piece repair.
            RepairRadius = config.Bind("Building", "RepairRadius", 3f,
                new ConfigDescription("Raio em metros que repara estruturas próximas ao usar o martelo. Use 0 para reparar somente a peça clicada.",
                    new AcceptableValueRange<float>(0f, 20f)));
        }

        private static bool CanRepair(Player player, Piece piece) =>
            CheckCanRemovePiece == null || (bool)CheckCanRemovePiece.Invoke(player, new object[] { piece });

        [HarmonyPatch(typeof(Player), nameof(Player.Repair))]
        private static class PlayerRepairPatch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == null || __instance != Player.m_localPlayer || RepairRadius == null || RepairRadius.Value <= 0f) return;

                Piece selected = __instance.GetHoveringPiece();
                // Without ward access at the hovered piece, nothing nearby is repaired.
                if (selected == null || !PrivateArea.CheckAccess(selected.transform.position, 0f, true)) return;

                int repaired = 0;
                // One structure can have several colliders in range; this set makes each WearNTear
                // count once.
                HashSet<WearNTear> repairedStructures = new HashSet<WearNTear>();

                foreach (Collider collider in Physics.OverlapSphere(
                             selected.transform.position,
                             RepairRadius.Value,
                             LayerMask.GetMask("piece", "piece_nonsolid")))
                {
                    WearNTear wear = collider.GetComponentInParent<WearNTear>();
                    if (wear == null || !repairedStructures.Add(wear)) continue;

                    Piece piece = wear.GetComponent<Piece>();
                    // The hovered piece is left to the original Repair call that this postfix
                    // follows.
                    if (piece == null || piece == selected || !CanRepair(__instance, piece) || !PrivateArea.CheckAccess(piece.transform.position, 0f, true)) continue;

                    // A piece is counted, and its placement effect shown, only when Repair reports
                    // success.
                    if (wear.Repair())
                    {
                        repaired++;
                        piece.m_placeEffect.Create(piece.transform.position, piece.transform.rotation, null, 1f, -1, __instance.GetZDOID());
                    }
                }

                if (repaired > 0)
                    __instance.Message(MessageHud.MessageType.TopLeft,
                        string.Format("Estruturas próximas reparadas: {0}", repaired));
            }
        }
    }
}
