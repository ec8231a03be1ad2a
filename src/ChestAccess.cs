/*
 * Coordinates exclusive access to a batch of chests before an items transfer, so only one peer
 * changes a chest's contents at a time. Begin checks each chest: chests this client already owns
 * are leased at once, and for the others an RPC goes to the owner. The owner checks the requester,
 * writes a lease into the chest's ZDO, hands over ZDO ownership and replies with a token and data
 * revision. Update is polled until every request is settled, then calls the completion callback
 * with the usable chests and releases the leases. Harmony patches register the RPCs on each chest
 * and refuse vanilla open, stack and take-all requests from other peers while a lease is held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace quadeto;

internal static class ChestAccess
{
  private const string RequestRpc = "quadeto_RequestChestAccess";
  private const string ResponseRpc = "quadeto_ChestAccessResponse";
  private const string LeaseOwner = "quadeto.chest.leaseOwner";
  private const string LeaseToken = "quadeto.chest.leaseToken";
  private const string LeaseExpiry = "quadeto.chest.leaseExpiry";
  /// <summary>
  /// Seconds of real time, counted from Begin, for the whole operation to settle.
  /// </summary>
  private const float Timeout = 4f;
  /// <summary>
  /// Lease length in ZNet time: 8 seconds becomes TimeSpan.FromSeconds(8).Ticks, which is
  /// 80,000,000 ticks added to the current time.
  /// </summary>
  private const double LeaseSeconds = 8d;
  /// <summary>
  /// Reflection accessors reach private members of game types that are otherwise out of reach.
  /// </summary>
  private static readonly AccessTools.FieldRef<Container, ZNetView> View =
    AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
  private static readonly Func<Container, bool> Load =
    AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));
  private static readonly AccessTools.FieldRef<List<PrivateArea>> Wards =
    AccessTools.StaticFieldRefAccess<List<PrivateArea>>(AccessTools.Field(typeof(PrivateArea), "m_allAreas"));
  private static readonly Func<PrivateArea, bool> WardEnabled =
    AccessTools.MethodDelegate<Func<PrivateArea, bool>>(AccessTools.Method(typeof(PrivateArea), "IsEnabled"));
  private static readonly Func<PrivateArea, Vector3, float, bool> WardInside =
    AccessTools.MethodDelegate<Func<PrivateArea, Vector3, float, bool>>(AccessTools.Method(typeof(PrivateArea), "IsInside"));
  private static readonly Func<PrivateArea, long, bool> WardPermitted =
    AccessTools.MethodDelegate<Func<PrivateArea, long, bool>>(AccessTools.Method(typeof(PrivateArea), "IsPermitted"));

  [HarmonyPatch(typeof(Container), "Awake")]
  private static class RegisterPatch
  {
    [HarmonyPostfix]
    private static void Postfix(Container __instance)
    {
      ZNetView nview = View(__instance);
      if (nview == null || !nview.IsValid() || !QuickStack.IsChest(__instance)) return;
      nview.Register<ZPackage>(RequestRpc, (sender, package) => ReceiveRequest(__instance, sender, package));
      nview.Register<ZPackage>(ResponseRpc, (sender, package) => ReceiveResponse(__instance, sender, package));
    }
  }

  [HarmonyPatch]
  private static class OpenReservationPatch
  {
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
      yield return AccessTools.Method(typeof(Container), "RPC_RequestOpen");
      yield return AccessTools.Method(typeof(Container), "RPC_RequestStack");
      yield return AccessTools.Method(typeof(Container), "RPC_RequestTakeAll");
    }

    [HarmonyPrefix]
    private static bool Prefix(Container __instance, long uid, System.Reflection.MethodBase __originalMethod)
    {
      ZNetView nview = View(__instance);
      if (nview == null || !nview.IsValid() || !nview.IsOwner() ||
          !ReservedForAnother(nview.GetZDO(), uid)) return true;
      string response = __originalMethod.Name == "RPC_RequestStack" ? "RPC_StackResponse" :
        __originalMethod.Name == "RPC_RequestTakeAll" ? "RPC_TakeAllResponse" : "RPC_OpenResponse";
      nview.InvokeRPC(uid, response, false);
      return false;
    }
  }

  /// <summary>
  /// A new Request starts as Pending, the enum's zero value, which is the state of a request sent
  /// to a remote owner.
  /// </summary>
  private sealed class Request
  {
    /// <summary>
    /// Token pairs a response with its request; Owner is the peer that was asked, and responses
    /// from any other peer are ignored.
    /// </summary>
    internal Container Chest; internal int Token; internal long Owner;
    /// <summary>
    /// Revision is the owner's ZDO data revision when access was granted; the chest is loaded only
    /// once local data has reached it.
    /// </summary>
    internal uint Revision; internal float NextRetry;
    internal ChestAccessStatus Status;
  }

  /// <summary>
  /// One batch in flight; at most one exists at a time through _operation.
  /// </summary>
  private sealed class Operation
  {
    internal Player Player; internal float Radius; internal float Deadline;
    internal Action<List<Container>, HashSet<Container>> Complete;
    internal readonly List<Request> Requests = new List<Request>();
  }

  private static Operation _operation;
  private static int _nextToken;
  /// <summary>
  /// Set only while the completion callback runs, and cleared in its finally block.
  /// </summary>
  internal static List<Container> PreparedChests { get; private set; }
  internal static bool Busy => _operation != null || PreparedChests != null;

  internal static bool IsInUse(Container chest)
  {
    if (chest == null) return false;
    ZNetView nview = View(chest);
    // Combines the local in-use flag, whether the view is owned by another peer, and the ZDO's
    // in-use value.
    return ChestTransferRules.InUse(chest.IsInUse(),
      nview != null && nview.IsValid() && !nview.IsOwner(),
      nview?.GetZDO()?.GetInt(ZDOVars.s_inUse) == 1);
  }

  internal static bool CanMutate(Container chest)
  {
    // Mutation needs a chest that is not in use, is owned here, and has no lease held by another
    // peer.
    if (chest == null || IsInUse(chest)) return false;
    ZNetView nview = View(chest);
    return nview != null && nview.IsValid() && nview.IsOwner() &&
           !ReservedForAnother(nview.GetZDO(), ZNet.GetUID());
  }

  /// <summary>
  /// Lease expiry is stored and compared in ZNet time ticks, not in Unity's real-time clock.
  /// </summary>
  private static long NowTicks() => ZNet.instance.GetTime().Ticks;
  private static bool ReservedForAnother(ZDO zdo, long requester) =>
    ChestTransferRules.ReservedForAnother(zdo.GetLong(LeaseOwner), zdo.GetLong(LeaseExpiry),
      requester, NowTicks());
  /// <summary>
  /// The lease lives in the ZDO, so it travels with the chest to whichever peer becomes owner.
  /// </summary>
  private static void Reserve(ZDO zdo, long requester, int token)
  {
    zdo.Set(LeaseOwner, requester);
    zdo.Set(LeaseToken, token);
    zdo.Set(LeaseExpiry, NowTicks() + TimeSpan.FromSeconds(LeaseSeconds).Ticks);
  }

  internal static bool Begin(Player player, IEnumerable<Container> chests, float radius,
                             Action<List<Container>, HashSet<Container>> complete)
  {
    // Returns false without starting anything when a batch or callback is already active or the
    // player is not the local player.
    if (Busy || player == null || player != Player.m_localPlayer || ZNet.instance == null)
      return false;
    var operation = new Operation { Player = player, Radius = radius, Complete = complete,
      Deadline = Time.realtimeSinceStartup + Timeout };
    _operation = operation;
    // Distinct keeps a chest that is listed twice from getting two requests and two tokens.
    foreach (Container chest in chests.Distinct().ToList())
    {
      if (chest == null) continue;
      var request = new Request { Chest = chest, Token = ++_nextToken };
      operation.Requests.Add(request);
      ZNetView nview = View(chest);
      if (nview == null || !nview.IsValid() || !QuickStack.CanAccessChest(chest, player, radius))
        request.Status = ChestAccessStatus.Unavailable;
      else if (IsInUse(chest)) request.Status = ChestAccessStatus.InUse;
      else if (nview.IsOwner())
      {
        if (ReservedForAnother(nview.GetZDO(), ZNet.GetUID()))
          request.Status = ChestAccessStatus.InUse;
        else
        {
          Reserve(nview.GetZDO(), ZNet.GetUID(), request.Token);
          // The chest is already owned here, so it is reloaded from its ZDO and granted without a
          // round trip.
          Load(chest);
          request.Status = ChestAccessStatus.Granted;
        }
      }
      else SendRequest(operation, request);
    }
    // If every chest was settled locally, this call runs the completion callback before Begin
    // returns.
    Update();
    return true;
  }

  private static void SendRequest(Operation operation, Request request)
  {
    ZNetView nview = View(request.Chest);
    if (nview == null || !nview.IsValid()) { request.Status = ChestAccessStatus.Unavailable; return; }
    request.Owner = nview.GetZDO().GetOwner();
    // A ZDO with no owner has no peer to ask, so the chest is treated as unavailable.
    if (request.Owner == 0L) { request.Status = ChestAccessStatus.Unavailable; return; }
    // A pending request is sent again by Update after 0.75 seconds without a reply.
    request.NextRetry = Time.realtimeSinceStartup + 0.75f;
    // The write order must match the read order in ReceiveRequest: token, character ZDOID, player
    // id, radius.
    ZPackage package = new ZPackage();
    package.Write(request.Token);
    package.Write(operation.Player.GetZDOID());
    package.Write(operation.Player.GetPlayerID());
    package.Write(operation.Radius);
    nview.InvokeRPC(request.Owner, RequestRpc, package);
  }

  private static void ReceiveRequest(Container chest, long sender, ZPackage package)
  {
    ZNetView nview = View(chest);
    // Only the current owner can grant a lease and hand over ownership; other peers ignore the
    // request.
    if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
    int token = package.ReadInt();
    ZDOID characterId = package.ReadZDOID();
    long claimedPlayerId = package.ReadLong();
    float radius = package.ReadSingle();
    ZDO zdo = nview.GetZDO();
    ChestAccessStatus status = ChestAccessStatus.Unavailable;
    // On the server the requester's identity comes from the peer record. Otherwise the claimed
    // character ZDO must be owned by the sender and carry the claimed player id.
    ZNetPeer peer = ZNet.instance.IsServer() ? ZNet.instance.GetPeer(sender) : null;
    ZDOID authenticatedCharacterId = peer != null ? peer.m_characterID : characterId;
    ZDO playerZdo = ZDOMan.instance.GetZDO(authenticatedCharacterId);
    long playerId = peer != null ? peer.m_playerID : claimedPlayerId;
    bool requesterAuthenticated = ZNet.instance.IsServer()
      ? (peer != null && playerZdo != null && playerId != 0L)
      : (playerZdo != null && playerZdo.GetOwner() == sender &&
         playerZdo.GetLong(ZDOVars.s_playerID) == playerId);
    // The radius must be between 1 and 100; NaN is rejected because every comparison with NaN is
    // false. Distance is measured from the character ZDO's position, not from a position sent in
    // the package.
    if (playerZdo != null && requesterAuthenticated && !float.IsNaN(radius) && radius >= 1f && radius <= 100f &&
        QuickStack.IsChest(chest) && Vector3.Distance(playerZdo.GetPosition(), chest.transform.position) <= radius &&
        QuickStack.HasContainerAccess(chest, playerId) &&
        HasWardAccess(chest.transform.position, playerId))
    {
      // Granted only when the chest is idle and not leased to a peer other than the sender.
      status = (chest.IsInUse() || ReservedForAnother(zdo, sender))
        ? ChestAccessStatus.InUse : ChestAccessStatus.Granted;
    }
    if (status == ChestAccessStatus.Unavailable)
    {
      Plugin.Log.LogWarning(
        $"Chest access rejected for {chest.name}: sender={sender}, peerFound={peer != null}, characterFound={playerZdo != null}, authenticated={requesterAuthenticated}, claimedCharacterMatches={characterId.Equals(authenticatedCharacterId)}, claimedPlayerMatches={claimedPlayerId == playerId}, radius={radius:0.#}, distance={(playerZdo == null ? -1f : Vector3.Distance(playerZdo.GetPosition(), chest.transform.position)):0.#}, containerAccess={QuickStack.HasContainerAccess(chest, playerId)}, wardAccess={HasWardAccess(chest.transform.position, playerId)}.");
    }
    if (status == ChestAccessStatus.Granted)
    {
      // The lease is written first, and the ZDO is then pushed to the sender before ownership
      // changes, so the new owner receives the lease and the current contents.
      Reserve(zdo, sender, token);
      ZDOMan.instance.ForceSendZDO(sender, zdo.m_uid);
      zdo.SetOwner(sender);
    }
    ZPackage response = new ZPackage();
    response.Write(token);
    response.Write((int)status);
    // The requester waits until its copy of the ZDO reaches this revision before it loads the
    // chest.
    response.Write(zdo.DataRevision);
    nview.InvokeRPC(sender, ResponseRpc, response);
  }

  private static bool HasWardAccess(Vector3 position, long playerId)
  {
    // Access is allowed when no enabled ward covers the position. Otherwise at least one covering
    // ward must permit the player or have been created by that player.
    bool hasApplicableWard = false;
    foreach (PrivateArea area in Wards())
    {
      if (area == null || !WardEnabled(area) || !WardInside(area, position, 0f)) continue;
      hasApplicableWard = true;
      if (WardPermitted(area, playerId) ||
          area.GetComponent<Piece>()?.GetCreator() == playerId) return true;
    }
    return !hasApplicableWard;
  }

  private static void ReceiveResponse(Container chest, long sender, ZPackage package)
  {
    Operation operation = _operation;
    if (operation == null) return;
    int token = package.ReadInt();
    // Only the request with matching chest, token and asked owner is accepted. Replies to retried
    // sends are dropped once the request has left Pending.
    Request request = operation.Requests.Find(r => r.Chest == chest && r.Token == token && r.Owner == sender);
    if (request == null || request.Status != ChestAccessStatus.Pending) return;
    ChestAccessStatus status = (ChestAccessStatus)package.ReadInt();
    request.Revision = package.ReadUInt();
    // Granted becomes Synchronizing because ownership and data may not have arrived yet; any
    // status other than InUse or Granted counts as Unavailable.
    request.Status = status == ChestAccessStatus.InUse ? ChestAccessStatus.InUse :
      status == ChestAccessStatus.Granted ? ChestAccessStatus.Synchronizing : ChestAccessStatus.Unavailable;
    if (request.Status == ChestAccessStatus.Unavailable)
      Plugin.Log.LogWarning($"Chest access denied by owner for {chest.name} (owner={sender}).");
  }

  internal static void Update()
  {
    Operation operation = _operation;
    if (operation == null) return;
    // Losing the player, dying or teleporting cancels the batch and releases its leases.
    if (ZNet.instance == null || operation.Player == null || operation.Player != Player.m_localPlayer ||
        operation.Player.IsDead() || operation.Player.IsTeleporting())
    { Reset(); return; }
    foreach (Request request in operation.Requests)
    {
      if (request.Status != ChestAccessStatus.Pending && request.Status != ChestAccessStatus.Synchronizing) continue;
      if (request.Chest == null) { request.Status = ChestAccessStatus.Unavailable; continue; }
      ZNetView nview = View(request.Chest);
      if (nview == null || !nview.IsValid()) { request.Status = ChestAccessStatus.Unavailable; continue; }
      ZDO zdo = nview.GetZDO();
      // Promotion needs local ownership, data at least as new as the reported revision, and the
      // lease still carrying this client's UID and token.
      if (request.Status == ChestAccessStatus.Synchronizing && nview.IsOwner() &&
          zdo.DataRevision >= request.Revision && zdo.GetInt(LeaseToken) == request.Token &&
          zdo.GetLong(LeaseOwner) == ZNet.GetUID())
      {
        Load(request.Chest);
        request.Status = CanMutate(request.Chest) ? ChestAccessStatus.Granted : ChestAccessStatus.InUse;
        continue;
      }
      // The deadline is shared by all requests, so every unsettled request fails together once the
      // 4 seconds pass.
      if (Time.realtimeSinceStartup >= operation.Deadline)
      {
        request.Status = ChestAccessStatus.Unavailable;
        // The phase reported is request when Revision is still zero, and synchronization
        // otherwise.
        Plugin.Log.LogWarning($"Chest access timed out for {request.Chest.name} (owner={request.Owner}, phase={(request.Revision == 0U ? "request" : "synchronization")}).");
      }
      else if (request.Status == ChestAccessStatus.Pending &&
               Time.realtimeSinceStartup >= request.NextRetry) SendRequest(operation, request);
    }
    // Completion waits until no request is Pending or Synchronizing.
    if (operation.Requests.Any(r => r.Status == ChestAccessStatus.Pending ||
        r.Status == ChestAccessStatus.Synchronizing)) return;
    // Granted chests are checked again here, because ownership, use or distance may have changed
    // while other requests were still settling.
    List<Container> eligible = operation.Requests
      .Where(r => r.Status == ChestAccessStatus.Granted && CanMutate(r.Chest) &&
                  QuickStack.CanAccessChest(r.Chest, operation.Player, operation.Radius))
      .Select(r => r.Chest).ToList();
    var inUse = new HashSet<Container>(operation.Requests
      .Where(r => r.Status == ChestAccessStatus.InUse).Select(r => r.Chest));
    PreparedChests = eligible;
    try { operation.Complete(eligible, inUse); }
    catch (Exception ex) { Plugin.Log.LogError("Chest transfer failed: " + ex); }
    finally { PreparedChests = null; Release(operation); _operation = null; }
  }

  private static void Release(Operation operation)
  {
    foreach (Request request in operation.Requests)
    {
      if (request.Chest == null) continue;
      ZNetView nview = View(request.Chest);
      if (nview == null || !nview.IsValid() || !nview.IsOwner()) continue;
      ZDO zdo = nview.GetZDO();
      // Only leases this client holds under its own token are cleared; a lease held by another
      // peer or batch is kept.
      if (zdo.GetLong(LeaseOwner) == ZNet.GetUID() && zdo.GetInt(LeaseToken) == request.Token)
      {
        zdo.Set(LeaseOwner, 0L);
        zdo.Set(LeaseExpiry, 0L);
      }
    }
  }

  internal static void Reset()
  {
    // Release reads the local UID and ZDOs, so it is skipped when the network is gone.
    if (_operation != null && ZNet.instance != null) Release(_operation);
    _operation = null;
    PreparedChests = null;
  }
}

/// <summary>
/// Statuses cross the network as ints, so the order of members must match on every peer.
/// </summary>
internal enum ChestAccessStatus { Pending = 0, Granted, InUse, Unavailable, Synchronizing }
