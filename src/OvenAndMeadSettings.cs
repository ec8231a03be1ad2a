/*
 * Speeds up cooking on the cooking racks and the stone oven, enlarges the oven to a configured
 * number of slots, and lengthens the Ratatosk tonic and boosts stamina regeneration while it is
 * active. The CookingStation Awake prefix attaches a runtime component to each matching station.
 * That component records the original cook times and gives the station fresh conversion entries.
 * The UpdateCooking prefix then reapplies the multipliers, and for the oven the capacity, on every
 * cooking update, so changed config values apply to stations already built. The potion side works
 * in two steps: the SE_Stats Setup prefix spots the tonic's effect by name hash and caches that
 * hash, and the stamina postfix reads the cache.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace quadeto;

internal static class OvenAndMeadSettings
{
    private static ConfigEntry<int> Capacity;
    private static ConfigEntry<float> OvenTime, CookingTime, RatatoskDuration, RatatoskStaminaRegen;
    /// <summary>
    /// Stays unset until Setup has seen the tonic's effect once, and the stamina postfix does
    /// nothing before then.
    /// </summary>
    private static int _ratatoskEffectHash;
    private static bool _ratatoskEffectKnown;

    internal static void Initialize(ConfigFile config)
    {
        CookingTime = config.Bind(
            "Processing",
            "CookingTimeMultiplier",
            0.5f,
            new ConfigDescription(
                "Tempo de cozinhar nas grelhas sobre fogo, incluindo a estação de ferro. 0.5 é metade; 1 mantém original. O prazo para queimar também escala proporcionalmente. Fornos de pedra usam StoneOvenTimeMultiplier. Sincronizado e bloqueado pelo servidor.",
                new AcceptableValueRange<float>(0.1f, 10f)));
        Capacity = config.Bind(
            "Processing",
            "StoneOvenCapacity",
            10,
            new ConfigDescription(
                "Quantidade de itens simultâneos no forno de pedra. Slots ocupados acima de um novo limite são preservados até retirar a comida. Sincronizado e bloqueado pelo servidor.",
                new AcceptableValueRange<int>(1, 30)));
        OvenTime = config.Bind(
            "Processing",
            "StoneOvenTimeMultiplier",
            0.5f,
            new ConfigDescription(
                "Tempo de assar no forno de pedra: 0.5 é metade; 1 mantém original. Também reduz proporcionalmente o prazo para queimar. Combustível, receitas e outros equipamentos de cozinha não mudam. Sincronizado e bloqueado pelo servidor.",
                new AcceptableValueRange<float>(0.1f, 10f)));
        RatatoskDuration = config.Bind(
            "Potions",
            "RatatoskDurationMultiplier",
            1.5f,
            new ConfigDescription(
                "Duração do Tonic of Ratatosk: 1.5 transforma 10 minutos em 15; 1 preserva original. Não altera velocidade, outras poções ou cooldown. Aplica ao consumir a poção. Sincronizado e bloqueado pelo servidor.",
                new AcceptableValueRange<float>(0.1f, 10f)));
        RatatoskStaminaRegen = config.Bind(
            "Potions",
            "RatatoskStaminaRegenMultiplier",
            1.5f,
            new ConfigDescription(
                "Multiplica a taxa final de recuperação de stamina somente enquanto o Tonic of Ratatosk estiver ativo. 1.5 recupera 50% mais stamina por segundo; 1 preserva original. Combina com outros bônus sem acumular alterações. Não muda stamina máxima, consumo ou atraso inicial da recuperação. Sincronizado e bloqueado pelo servidor.",
                new AcceptableValueRange<float>(0.1f, 10f)));
    }

    /// <summary>
    /// Stations are told apart by prefab name alone, so other cooking stations get no runtime
    /// component.
    /// </summary>
    private static bool IsOven(CookingStation station)
    {
        return Utils.GetPrefabName(station.gameObject) == "piece_oven";
    }

    private static bool IsCookingRack(CookingStation station)
    {
        string prefabName = Utils.GetPrefabName(station.gameObject);
        return prefabName == "piece_cookingstation" || prefabName == "piece_cookingstation_iron";
    }

    /// <summary>
    /// Keeps the original cook times for a rack so the multiplier is always applied to them and
    /// never to an already scaled value.
    /// </summary>
    internal sealed class CookingRuntime : MonoBehaviour
    {
        private CookingStation _station;
        /// <summary>
        /// Index i holds the original time of m_conversion[i], since both lists are filled in the
        /// same loop.
        /// </summary>
        private readonly List<float> _times = new();
        internal void Initialize(CookingStation station)
        {
            _station = station;
            // Fresh entries are built so the per-station writes in Apply land on objects this
            // component created.
            List<CookingStation.ItemConversion> conversions = new();
            foreach (CookingStation.ItemConversion conversion in station.m_conversion)
            {
                _times.Add(conversion.m_cookTime);
                conversions.Add(new CookingStation.ItemConversion
                {
                    m_from = conversion.m_from,
                    m_to = conversion.m_to,
                    m_cookTime = conversion.m_cookTime
                });
            }
            station.m_conversion = conversions;
            Apply();
        }
        /// <summary>
        /// Example: an original time of 20 s with multiplier 0.5 gives 10 s on every call, not 10,
        /// then 5, then 2.5.
        /// </summary>
        internal void Apply()
        {
            for (int i = 0; i < _times.Count; ++i)
                _station.m_conversion[i].m_cookTime = _times[i] * CookingTime.Value;
        }
    }

    internal sealed class StoneOvenRuntime : MonoBehaviour
    {
        /// <summary>
        /// Accessors for the station's m_ps and m_as arrays, which are refilled with one component
        /// per slot when the slot array changes.
        /// </summary>
        private static readonly AccessTools.FieldRef<CookingStation, ParticleSystem[]> Smoke = AccessTools.FieldRefAccess<CookingStation, ParticleSystem[]>("m_ps");
        private static readonly AccessTools.FieldRef<CookingStation, AudioSource[]> Audio = AccessTools.FieldRefAccess<CookingStation, AudioSource[]>("m_as");
        /// <summary>
        /// Holds the original slots plus every clone made so far. It only grows, and the station's
        /// arrays are set to its first desired entries.
        /// </summary>
        private readonly List<Transform> _slots = new();
        private readonly List<ParticleSystem> _done = new(), _burnt = new();
        private readonly List<float> _times = new();
        private CookingStation _station;
        internal void Initialize(CookingStation station)
        {
            _station = station;
            _slots.AddRange(station.m_slots);
            _done.AddRange(station.m_donePS);
            _burnt.AddRange(station.m_burntPS);
            List<CookingStation.ItemConversion> conversions = new();
            foreach (CookingStation.ItemConversion conversion in station.m_conversion)
            {
                _times.Add(conversion.m_cookTime);
                conversions.Add(new()
                {
                    m_from = conversion.m_from,
                    m_to = conversion.m_to,
                    m_cookTime = conversion.m_cookTime
                });
            }
            station.m_conversion = conversions;
            Apply(false);
        }
        internal void Apply(bool rebuild)
        {
            // With no original slots there is no template to clone, and the modulo below would
            // divide by zero.
            if (_slots.Count == 0) return;
            int desired = OvenAndMeadSettings.Capacity.Value;
            // Occupied slots are read as "slot0" through "slot29" from the network data. Lowering
            // capacity from 10 to 5 while "slot7" holds food gives desired 8, so that food stays
            // reachable.
            ZDO zdo = GetComponent<ZNetView>()?.GetZDO();
            if (zdo != null)
                for (int i = 0; i < 30; ++i)
                    if (zdo.GetString("slot" + i, "") != "")
                        desired = Math.Max(desired, i + 1);
            while (_slots.Count < desired)
            {
                // Each clone copies an existing slot's transform under the same parent, cycling
                // through the first m_slots.Length entries.
                Transform source = _slots[_slots.Count % _station.m_slots.Length];
                Transform clone = UnityEngine.Object.Instantiate(source, source.parent, false);
                clone.name = "quadeto_OvenSlot" + _slots.Count;
                // The children copied from the source slot are removed. SetActive(false) hides
                // them at once because Destroy only takes effect at the end of the frame.
                foreach (Transform child in clone)
                {
                    child.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(child.gameObject);
                }
                _slots.Add(clone);
                // The done and burnt effects grow in step with the slots, using the first effect
                // as the template. An empty list stays empty and is later assigned as an empty
                // array.
                if (_done.Count > 0) _done.Add(CloneEffect(_done[0]));
                if (_burnt.Count > 0) _burnt.Add(CloneEffect(_burnt[0]));
            }
            // The arrays are reassigned only when the slot count changes, so most updates skip
            // this step.
            if (_station.m_slots.Length != desired)
            {
                _station.m_slots = _slots.GetRange(0, desired).ToArray();
                _station.m_donePS = _done.Count == 0 ? Array.Empty<ParticleSystem>() : _done.GetRange(0, desired).ToArray();
                _station.m_burntPS = _burnt.Count == 0 ? Array.Empty<ParticleSystem>() : _burnt.GetRange(0, desired).ToArray();
                // Called from Awake with false, which leaves m_ps and m_as alone. Called from
                // UpdateCooking with true, which rebuilds them from each slot's own components so
                // their indexes match the new slots.
                if (rebuild)
                {
                    Smoke(_station) = Array.ConvertAll(_station.m_slots, slot => slot.GetComponent<ParticleSystem>());
                    Audio(_station) = Array.ConvertAll(_station.m_slots, slot => slot.GetComponent<AudioSource>());
                }
            }
            for (int i = 0; i < _times.Count; ++i)
                _station.m_conversion[i].m_cookTime = _times[i] * OvenAndMeadSettings.OvenTime.Value;
        }
        /// <summary>
        /// The copy is stopped and cleared so an effect that was playing on the template does not
        /// start showing on an empty slot.
        /// </summary>
        private static ParticleSystem CloneEffect(ParticleSystem source)
        {
            ParticleSystem clone = UnityEngine.Object.Instantiate(source, source.transform.parent, false);
            clone.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            return clone;
        }
    }

    /// <summary>
    /// Runs as a prefix so the slot arrays and conversions are already replaced when the station's
    /// own Awake code runs.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), "Awake")]
    private static class AwakePatch
    {
        [HarmonyPrefix]
        private static void Prefix(CookingStation __instance)
        {
            if (IsOven(__instance))
                __instance.gameObject.AddComponent<StoneOvenRuntime>().Initialize(__instance);
            else if (IsCookingRack(__instance))
                __instance.gameObject.AddComponent<CookingRuntime>().Initialize(__instance);
        }
    }

    /// <summary>
    /// Reapplying on each cooking update picks up new or server-synced config values. The
    /// null-conditional skips stations that never got a runtime.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
    private static class UpdatePatch
    {
        [HarmonyPrefix]
        private static void Prefix(CookingStation __instance)
        {
            if (IsOven(__instance))
                __instance.GetComponent<StoneOvenRuntime>()?.Apply(true);
            else if (IsCookingRack(__instance))
                __instance.GetComponent<CookingRuntime>()?.Apply();
        }
    }

    /// <summary>
    /// Lengthens only the status effect whose name hash matches the consume effect of the MeadHasty
    /// item prefab.
    /// </summary>
    [HarmonyPatch(typeof(SE_Stats), "Setup")]
    private static class PotionPatch
    {
        [HarmonyPrefix]
        private static void Prefix(SE_Stats __instance)
        {
            // Any missing link in the chain yields null, and the patch then leaves the effect
            // unchanged.
            StatusEffect baseStatus = ObjectDB.instance?.GetItemPrefab("MeadHasty")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_consumeStatusEffect;
            if (ReferenceEquals(baseStatus, null) || __instance.NameHash() != baseStatus.NameHash()) return;
            _ratatoskEffectHash = baseStatus.NameHash();
            _ratatoskEffectKnown = true;
            // Starts from the template's duration rather than the instance's, so repeated Setup
            // calls do not stack: 600 s × 1.5 gives 900 s.
            __instance.m_ttl = baseStatus.m_ttl * RatatoskDuration.Value;
        }
    }

    /// <summary>
    /// Multiplies the final regen multiplier after the original method has run. For example, 1.2
    /// from other effects × 1.5 gives 1.8.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStaminaRegen))]
    private static class RatatoskStaminaPatch
    {
        [HarmonyPostfix]
        private static void Postfix(SEMan __instance, ref float staminaMultiplier)
        {
            float multiplier = RatatoskStaminaRegen.Value;
            if (multiplier != 1f && _ratatoskEffectKnown && __instance.HaveStatusEffect(_ratatoskEffectHash)) staminaMultiplier *= multiplier;
        }
    }
}
