/*
 * Keeps the remaining seconds of Rested and of finite potion effects across a normal logout. A
 * prefix on Player.Save writes them into the player's custom data under a key tied to the world
 * UID. A postfix on OnSpawned reads them back once and reapplies them, and a prefix on OnDeath
 * marks the player as dead and discards the stored values. The dead-player mark is shared by all
 * three hooks, so a save after death stores nothing and the next spawn of that instance skips
 * restoring.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace quadeto
{
    internal static class RestedPersistence
    {
        /// <summary>
        /// Stored format: "hash:seconds" pairs joined by semicolons, with floats in round-trip "R"
        /// form and the invariant culture.
        /// </summary>
        private const string KeyPrefix = "quadeto.buff.remaining.v1.";
        /// <summary>
        /// This older key stored an absolute UTC expiry in ticks. It is removed on every save and
        /// migrated on restore.
        /// </summary>
        private const string OldRestedKeyPrefix = "quadeto.rested.expiry.";
        private static readonly AccessTools.FieldRef<StatusEffect, float> EffectTime =
            AccessTools.FieldRefAccess<StatusEffect, float>("m_time");
        private static ConfigEntry<bool> RestedEnabled;
        private static ConfigEntry<bool> PotionsEnabled;
        private static Player _deadPlayer;
        /// <summary>
        /// Stays null until ZNet has been seen once; callers then store and restore nothing.
        /// </summary>
        private static string _lastWorldSuffix;

        internal static void Initialize(ConfigFile config)
        {
            RestedEnabled = config.Bind("Rested", "PersistAcrossLogout", true,
                "Preserva os segundos restantes do Descansado ao sair normalmente. O tempo fica pausado offline. Não força salvamentos periódicos.");
            PotionsEnabled = config.Bind("Potions", "PersistEffectsAcrossLogout", true,
                "Preserva os segundos restantes dos efeitos temporários de poções e tônicos, incluindo Ratatosk, ao sair normalmente. O tempo fica pausado offline. Não força salvamentos periódicos.");
        }

        // ZNet can be null inside Player.Save during some vanilla save paths;
        // keep writing under the last valid world UID instead of an "unknown" key.
        private static string WorldSuffix()
        {
            if (ZNet.instance != null)
                _lastWorldSuffix = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
            return _lastWorldSuffix;
        }

        /// <summary>
        /// Returns an empty set when potion persistence is off or ObjectDB is not ready, which
        /// limits persistence to Rested.
        /// </summary>
        private static HashSet<int> PotionEffectHashes()
        {
            HashSet<int> hashes = new HashSet<int>();
            if (!PotionsEnabled.Value || ObjectDB.instance == null) return hashes;
            // This includes Ratatosk and every other finite consumable effect.
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                StatusEffect status = prefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_consumeStatusEffect;
                // Effects with no positive time-to-live are never timed, so they are not
                // collected.
                if (status != null && status.m_ttl > 0f) hashes.Add(status.NameHash());
            }
            return hashes;
        }

        private static void StoreRemainingTime(Player player)
        {
            // Only the local player's own data is written.
            if (player == null || player != Player.m_localPlayer) return;
            string worldSuffix = WorldSuffix();
            if (worldSuffix == null) return;
            if (player.m_customData == null) player.m_customData = new Dictionary<string, string>();
            string key = KeyPrefix + worldSuffix;
            player.m_customData.Remove(OldRestedKeyPrefix + worldSuffix);

            // Never save a future death penalty as Rested on the corpse.
            if (player == _deadPlayer) { player.m_customData.Remove(key); return; }

            HashSet<int> potionHashes = PotionEffectHashes();
            List<string> stored = new List<string>();
            foreach (StatusEffect status in player.GetSEMan()?.GetStatusEffects() ?? new List<StatusEffect>())
            {
                if (status == null || status.m_ttl <= 0f) continue;
                int hash = status.NameHash();
                if ((RestedEnabled.Value && hash == SEMan.s_statusEffectRested) || potionHashes.Contains(hash))
                {
                    float remaining = status.GetRemaningTime();
                    // NaN, infinite and non-positive remainders are never written, so a restore
                    // never reads them from a save made here.
                    if (remaining > 0f && !float.IsNaN(remaining) && !float.IsInfinity(remaining))
                        stored.Add(hash.ToString(CultureInfo.InvariantCulture) + ":" + remaining.ToString("R", CultureInfo.InvariantCulture));
                }
            }

            // With nothing to keep, the key is removed, so an old value cannot be restored later.
            if (stored.Count == 0) player.m_customData.Remove(key);
            else player.m_customData[key] = string.Join(";", stored.ToArray());
        }

        private static void RestoreRemainingTime(Player player)
        {
            if (player == null || player != Player.m_localPlayer || player.m_customData == null) return;
            string worldSuffix = WorldSuffix();
            if (worldSuffix == null) return;
            string key = KeyPrefix + worldSuffix;
            string oldKey = OldRestedKeyPrefix + worldSuffix;

            // Compatibility with the earlier Rested-only value: migrate before reading.
            if (!player.m_customData.ContainsKey(key) && RestedEnabled.Value
                && player.m_customData.TryGetValue(oldKey, out string oldValue)
                && long.TryParse(oldValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out long oldExpiryTicks)
                && oldExpiryTicks > DateTime.UtcNow.Ticks && oldExpiryTicks <= DateTime.MaxValue.Ticks)
            {
                // Example: an expiry 600 seconds in the future becomes "hash:600" in the new
                // format, then is parsed like any other entry.
                float seconds = (float)TimeSpan.FromTicks(oldExpiryTicks - DateTime.UtcNow.Ticks).TotalSeconds;
                player.m_customData[key] = SEMan.s_statusEffectRested.ToString(CultureInfo.InvariantCulture) + ":" + seconds.ToString("R", CultureInfo.InvariantCulture);
            }
            player.m_customData.Remove(oldKey);
            if (!player.m_customData.TryGetValue(key, out string value)) return;
            // The key is removed before it is applied, so each stored value is restored at most
            // once.
            player.m_customData.Remove(key);

            HashSet<int> potionHashes = PotionEffectHashes();
            SEMan statuses = player.GetSEMan();
            if (statuses == null) return;
            foreach (string part in value.Split(';'))
            {
                string[] pair = part.Split(':');
                if (pair.Length != 2 || !int.TryParse(pair[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int hash)
                    || !float.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds)
                    || seconds <= 0f || float.IsNaN(seconds) || float.IsInfinity(seconds)
                    || !((RestedEnabled.Value && hash == SEMan.s_statusEffectRested) || potionHashes.Contains(hash)))
                    continue;

                // Skip any stored value larger than a day for Rested or ten times
                // the normal vanilla duration for other effects.
                StatusEffect prototype = ObjectDB.instance?.GetStatusEffect(hash);
                if (prototype == null || prototype.m_ttl <= 0f) continue;
                // Example: a potion with a 600-second ttl accepts up to 6000 stored seconds, and
                // Rested accepts up to 86400.
                float maximum = (hash == SEMan.s_statusEffectRested) ? 24f * 3600f : prototype.m_ttl * 10f;
                if (seconds > maximum) continue;
                StatusEffect status = statuses.GetStatusEffect(hash) ?? statuses.AddStatusEffect(hash, false, 0, 0f, 0);
                // Setting the ttl to the stored seconds and resetting the elapsed time to 0 makes
                // the remaining time exactly the stored value.
                if (status != null) { status.m_ttl = seconds; EffectTime(status) = 0f; }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Save))]
        private static class PlayerSavePatch
        {
            [HarmonyPrefix]
            private static void Prefix(Player __instance) { StoreRemainingTime(__instance); }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class PlayerSpawnedPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Player __instance)
            {
                // The marked instance clears the mark and skips restoring, so a death leaves
                // nothing behind.
                if (__instance == _deadPlayer) { _deadPlayer = null; return; } // fresh spawn after death
                RestoreRemainingTime(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        private static class PlayerDeathPatch
        {
            [HarmonyPrefix]
            private static void Prefix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                _deadPlayer = __instance;
                if (__instance.m_customData != null)
                {
                    string worldSuffix = WorldSuffix();
                    // Stored values are dropped right away, so nothing remains even if no further
                    // save runs before respawn.
                    if (worldSuffix != null) __instance.m_customData.Remove(KeyPrefix + worldSuffix);
                }
            }
        }

    }
}
