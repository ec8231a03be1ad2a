/*
 * Lets the local player resize supported terrain-tool actions with Ctrl and the mouse wheel, and
 * applies that radius both to the placement preview and to the placement itself. Each Update call
 * tracks the selected piece, captures its original radius on a change of piece, turns accumulated
 * wheel input into single steps and writes the current radius into the placement ghost. A Harmony
 * patch on Player.PlacePiece writes that radius into the selected piece's own components just for
 * the duration of the call, then restores the saved values. The static selection fields are the
 * state shared between Update and that patch.
 */
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace quadeto
{
  internal static class DynamicFlattenRadius
  {
    private static ConfigEntry<bool> Enabled;
    private static ConfigEntry<float> MaximumRadius;
    /// <summary>
    /// Reads Player's private m_placementGhost field, the preview object shown while placing.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, GameObject> PlacementGhost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
    /// <summary>
    /// Piece whose radius is being tracked; when the selected piece differs, the original radius is
    /// captured again.
    /// </summary>
    private static Piece _selectedPiece;
    private static float _originalRadius;
    private static float _currentRadius;
    /// <summary>
    /// Wheel movement accumulated across calls until it is large enough to count as one step.
    /// </summary>
    private static float _scroll;

    internal static void Initialize(ConfigFile config)
    {
      Enabled = config.Bind("Terrain", "DynamicFlattenRadius", true, "Permite ajustar com Ctrl + roda do mouse o raio de Terraplanar, Cultivar, colocar grama e pavimentar com pedra. Trocar de função, ferramenta ou desconectar restaura o raio original. Sincronizado e bloqueado pelo servidor.");
      MaximumRadius = config.Bind("Terrain", "MaximumFlattenRadius", 10f, new ConfigDescription("Raio máximo, em metros, permitido para as ações de terreno compatíveis com Ctrl + roda do mouse. Cada passo altera 0,5 m. Sincronizado e bloqueado pelo servidor.", new AcceptableValueRange<float>(3f, 25f)));
    }

    /// <summary>
    /// Clears all selection state, so the next Update treats whatever is selected as new and
    /// recaptures its original radius.
    /// </summary>
    internal static void Reset()
    {
      _selectedPiece = null;
      _originalRadius = 0f;
      _currentRadius = 0f;
      _scroll = 0f;
    }

    internal static void Update()
    {
      Player player = Player.m_localPlayer;
      Piece piece = player ? player.GetSelectedPiece() : null;
      // Without a local player, the setting, a selected piece, a ghost or a supported terrain
      // action, any earlier adjustment is dropped rather than kept.
      if (Enabled == null || !Enabled.Value || piece == null || PlacementGhost(player) == null || !FlattenRadiusRules.IsSupportedTerrainAction(Utils.GetPrefabName(piece.gameObject)))
      {
        ResetSelection();
        return;
      }

      // Switching pieces discards the previous adjustment: the current radius restarts at the new
      // piece's original value.
      if (_selectedPiece != piece)
      {
        _selectedPiece = piece;
        _originalRadius = GetOriginalRadius(piece);
        _currentRadius = _originalRadius;
        _scroll = 0f;
      }

      // Applied on every call, not only after a change, so the ghost keeps showing the current
      // radius even when no wheel input arrives.
      ApplyPreview(player);
      // Wheel movement made without Ctrl or while a panel is open is discarded, so it cannot turn
      // into a step once Ctrl is pressed later.
      if (!ControlHeld() || IsUiBlocking())
      {
        _scroll = 0f;
        return;
      }

      _scroll += ZInput.GetMouseScrollWheel();
      // Any accumulated magnitude of at least 0.1 yields exactly one step in its direction, and
      // the remainder is dropped; for example 0.05 then 0.06 gives 0.11, so one step up.
      if (Mathf.Abs(_scroll) < 0.1f)
      {
        return;
      }
      int steps = _scroll > 0f ? 1 : -1;
      _scroll = 0f;
      float adjusted = FlattenRadiusRules.Adjust(_currentRadius, _originalRadius, MaximumRadius.Value, steps);
      // When Adjust returns the same radius, nothing is re-applied and no message is shown.
      if (Mathf.Approximately(adjusted, _currentRadius))
      {
        return;
      }
      _currentRadius = adjusted;
      ApplyPreview(player);
      // Shows the new radius with one decimal, for example "4.5 m", next to the action name
      // derived from the prefab.
      player.Message(MessageHud.MessageType.Center, $"Raio de {FlattenRadiusRules.ActionName(Utils.GetPrefabName(piece.gameObject))}: {_currentRadius:0.0} m", 0, null);
    }

    private static void ResetSelection()
    {
      _selectedPiece = null;
      _originalRadius = 0f;
      _currentRadius = 0f;
      _scroll = 0f;
    }

    /// <summary>
    /// Prefers the TerrainOp radius, falls back to a TerrainModifier, and uses 3 m when the piece
    /// has neither.
    /// </summary>
    private static float GetOriginalRadius(Piece piece)
    {
      TerrainOp terrainOp = piece.GetComponent<TerrainOp>();
      if (terrainOp != null)
      {
        return terrainOp.GetRadius();
      }
      TerrainModifier modifier = piece.GetComponent<TerrainModifier>();
      return modifier ? modifier.GetRadius() : 3f;
    }

    private static void ApplyPreview(Player player)
    {
      GameObject ghost = PlacementGhost(player);
      // The ghost's own prefab name is checked as well, so a ghost that is not a supported action
      // is left untouched.
      if (ghost == null || !FlattenRadiusRules.IsSupportedTerrainAction(Utils.GetPrefabName(ghost)))
      {
        return;
      }
      TerrainOp terrainOp = ghost.GetComponent<TerrainOp>();
      if (terrainOp != null)
      {
        Apply(terrainOp.m_settings, _currentRadius);
      }
      // The true argument includes inactive children, so every circle projector on the ghost shows
      // the current radius.
      CircleProjector[] projectors = ghost.GetComponentsInChildren<CircleProjector>(true);
      foreach (CircleProjector projector in projectors)
      {
        projector.m_radius = _currentRadius;
      }
    }

    /// <summary>
    /// Overwrites only the radii of operations these settings enable; radii of disabled operations
    /// keep their values. Null settings are ignored.
    /// </summary>
    private static void Apply(TerrainOp.Settings settings, float radius)
    {
      if (settings == null)
      {
        return;
      }
      if (settings.m_level)
      {
        settings.m_levelRadius = radius;
      }
      if (settings.m_raise)
      {
        settings.m_raiseRadius = radius;
      }
      if (settings.m_smooth)
      {
        settings.m_smoothRadius = radius;
      }
      if (settings.m_paintCleared)
      {
        settings.m_paintRadius = radius;
      }
    }

    /// <summary>
    /// TerrainModifier has no raise operation, so only the level, smooth and paint radii can
    /// change.
    /// </summary>
    private static void Apply(TerrainModifier modifier, float radius)
    {
      if (modifier.m_level)
      {
        modifier.m_levelRadius = radius;
      }
      if (modifier.m_smooth)
      {
        modifier.m_smoothRadius = radius;
      }
      if (modifier.m_paintCleared)
      {
        modifier.m_paintRadius = radius;
      }
    }

    private static bool ControlHeld()
    {
      return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
    }

    /// <summary>
    /// An open build menu, inventory, menu, console, text input, large map or focused chat each
    /// count as blocking.
    /// </summary>
    private static bool IsUiBlocking()
    {
      return Hud.IsPieceSelectionVisible() || InventoryGui.IsVisible() || Menu.IsActive() || Console.IsVisible() || TextInput.IsVisible() || (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large) || (Chat.instance != null && Chat.instance.HasFocus());
    }

    /// <summary>
    /// Snapshot of a piece's radii taken before they are overwritten for one placement. Restore
    /// writes the snapshot back once; the _restored flag turns later calls into no-ops.
    /// </summary>
    private sealed class PlacementState
    {
      private readonly TerrainOp _terrainOp;
      private readonly TerrainModifier _modifier;
      private readonly float _levelRadius;
      private readonly float _raiseRadius;
      private readonly float _smoothRadius;
      private readonly float _paintRadius;
      private bool _restored;

      /// <summary>
      /// Takes its values from the TerrainOp settings when they exist, otherwise from the
      /// TerrainModifier; values it cannot read stay 0.
      /// </summary>
      internal PlacementState(Piece piece)
      {
        _terrainOp = piece.GetComponent<TerrainOp>();
        _modifier = piece.GetComponent<TerrainModifier>();
        if (_terrainOp != null && _terrainOp.m_settings != null)
        {
          _levelRadius = _terrainOp.m_settings.m_levelRadius;
          _raiseRadius = _terrainOp.m_settings.m_raiseRadius;
          _smoothRadius = _terrainOp.m_settings.m_smoothRadius;
          _paintRadius = _terrainOp.m_settings.m_paintRadius;
        }
        else if (_modifier != null)
        {
          _levelRadius = _modifier.m_levelRadius;
          _smoothRadius = _modifier.m_smoothRadius;
          _paintRadius = _modifier.m_paintRadius;
        }
      }

      internal void Apply(float radius)
      {
        if (_terrainOp != null)
        {
          DynamicFlattenRadius.Apply(_terrainOp.m_settings, radius);
        }
        if (_modifier != null)
        {
          DynamicFlattenRadius.Apply(_modifier, radius);
        }
      }

      internal void Restore()
      {
        if (_restored)
        {
          return;
        }
        _restored = true;
        if (_terrainOp != null && _terrainOp.m_settings != null)
        {
          _terrainOp.m_settings.m_levelRadius = _levelRadius;
          _terrainOp.m_settings.m_raiseRadius = _raiseRadius;
          _terrainOp.m_settings.m_smoothRadius = _smoothRadius;
          _terrainOp.m_settings.m_paintRadius = _paintRadius;
        }
        if (_modifier != null)
        {
          _modifier.m_levelRadius = _levelRadius;
          _modifier.m_smoothRadius = _smoothRadius;
          _modifier.m_paintRadius = _paintRadius;
        }
      }
    }

    /// <summary>
    /// The prefix leaves __state null unless the local player places the tracked piece with a
    /// positive radius, so the postfix and finalizer then do nothing.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
    private static class PlacementScopePatch
    {
      [HarmonyPrefix]
      private static void Prefix(Player __instance, Piece piece, out PlacementState __state)
      {
        __state = null;
        if (Enabled == null || !Enabled.Value || __instance != Player.m_localPlayer || piece == null || piece != _selectedPiece || _currentRadius <= 0f)
        {
          return;
        }
        __state = new PlacementState(piece);
        __state.Apply(_currentRadius);
      }

      [HarmonyPostfix]
      private static void Postfix(PlacementState __state)
      {
        __state?.Restore();
      }

      /// <summary>
      /// The finalizer also runs when PlacePiece throws, so the piece still gets its radii back;
      /// after a normal return the Postfix has already restored them, and this call does nothing.
      /// </summary>
      [HarmonyFinalizer]
      private static void Finalizer(PlacementState __state)
      {
        __state?.Restore();
      }
    }
  }
}
