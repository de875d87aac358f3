/*
 * Carries every mod message over two Netcode named-message channels, each payload being a one-byte
 * opcode followed by fields written with a BinaryWriter and wrapped as one byte array. Clients
 * send SOp requests with ToServer, and HandleServer dispatches them on the server, often answering
 * or rebroadcasting as COp messages through ToClient or ToClients, which HandleClient decodes on
 * each receiver. When the host is the sender or a target, the message skips the wire and the
 * handler is called directly, so the host and remote clients run the same code paths. Fx plays at
 * once on the caller and is then forwarded, through the server when needed, to every other peer.
 * Handlers exist only after Register has run against a live NetworkManager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace JujutsuCompany
{
    // ======================================================================
    // NETWORK — two custom-messaging channels carrying every JJK message
    //   C→S : SOp  (requests / commands)        S→C : COp  (broadcasts)
    // Server/host always handles locally, and forwards to remote clients.
    // ======================================================================
    public static class Net
    {
        /// <summary>
        /// NM is null outside a session, so IsServer and Online treat null as false and callers
        /// need no null checks of their own.
        /// </summary>
        public static NetworkManager NM => NetworkManager.Singleton;
        public static bool IsServer => NM != null && NM.IsServer;
        public static bool Online   => NM != null && NM.IsListening;

        // Two named channels: client→server requests, server→client broadcasts.
        const string ToServerName = "JJK_ToServer";
        const string ToClientName = "JJK_ToClient";

        /// <summary>
        /// Lets Register detach earlier handlers before attaching new ones.
        /// </summary>
        static bool registered;

        /// <summary>Register named-message handlers. Safe to call repeatedly —
        /// it unregisters first so the handlers always point at the current code.</summary>
        public static void Register()
        {
            // Returns without setting the flag, so a later call can still register once the
            // manager exists.
            if (NM == null || NM.CustomMessagingManager == null) return;
            if (registered) Unregister();   // always land on the freshest code
            NM.CustomMessagingManager.RegisterNamedMessageHandler(ToServerName, OnServerMessage);
            NM.CustomMessagingManager.RegisterNamedMessageHandler(ToClientName, OnClientMessage);
            registered = true;
            Plugin.Log.LogInfo("JJK network handlers registered.");
        }

        public static void Unregister()
        {
            // Exceptions while detaching are swallowed so teardown cannot fail, and the flag below
            // is cleared either way.
            try
            {
                if (NM != null && NM.CustomMessagingManager != null)
                {
                    NM.CustomMessagingManager.UnregisterNamedMessageHandler(ToServerName);
                    NM.CustomMessagingManager.UnregisterNamedMessageHandler(ToClientName);
                }
            }
            catch { }
            registered = false;
        }

        // ---------------- envelope helpers ------------------------------
        static byte[] Build(Action<BinaryWriter> fill)
        {
            // Runs the caller's fill on a fresh writer and returns exactly the bytes written;
            // receivers must read fields in the same order. Flush pushes any buffered writer data
            // into the stream before ToArray copies it.
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                fill(bw);
                bw.Flush();
                return ms.ToArray();
            }
        }

        static void SendRaw(string name, ulong clientId, byte[] payload)
        {
            if (NM == null) return;
            // WriteValueSafe on a byte array writes a length prefix before the bytes, which is why
            // capacity adds headroom over the payload size and why ReadPayload reads it back as
            // one array. Reliable fragmented sequenced delivery lets payloads bigger than one
            // packet arrive whole and in send order.
            using (var w = new FastBufferWriter(payload.Length + 16, Unity.Collections.Allocator.Temp))
            {
                w.WriteValueSafe(payload);
                NM.CustomMessagingManager.SendNamedMessage(name, clientId, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        static void SendRawMany(string name, IReadOnlyList<ulong> ids, byte[] payload)
        {
            // An empty id list, such as a host with no remote players, sends nothing.
            if (NM == null || ids.Count == 0) return;
            using (var w = new FastBufferWriter(payload.Length + 16, Unity.Collections.Allocator.Temp))
            {
                w.WriteValueSafe(payload);
                NM.CustomMessagingManager.SendNamedMessage(name, ids, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        static byte[] ReadPayload(FastBufferReader reader)
        {
            reader.ReadValueSafe(out byte[] bytes);
            return bytes;
        }

        /// <summary>
        /// Leaves out the local client because every caller handles the local copy itself, and
        /// leaves out except so the peer that started a message is not echoed. The default
        /// ulong.MaxValue leaves out no one else.
        /// </summary>
        static List<ulong> OtherClients(ulong except = ulong.MaxValue)
        {
            var list = new List<ulong>();
            if (NM == null) return list;
            foreach (ulong id in NM.ConnectedClientsIds)
                if (id != NM.LocalClientId && id != except) list.Add(id);
            return list;
        }

        // ---------------- senders ---------------------------------------
        internal static void ToServer(SOp op, Action<BinaryWriter> fill = null)
        {
            if (!Online) return;
            // The opcode is cast to a byte, so SOp values must fit in one byte.
            byte[] buf = Build(w => { w.Write((byte)op); fill?.Invoke(w); });
            // On the host the request is handled in place with the local client id as sender;
            // otherwise it goes to client id 0, the server in Netcode.
            if (IsServer) HandleServer(NM.LocalClientId, buf);
            else SendRaw(ToServerName, 0, buf);
        }

        internal static void ToClients(COp op, Action<BinaryWriter> fill, ulong except = ulong.MaxValue)
        {
            if (!IsServer) return;
            // Only the server broadcasts, so on a plain client this returns silently.
            byte[] buf = Build(w => { w.Write((byte)op); fill(w); });
            SendRawMany(ToClientName, OtherClients(except), buf);
            // The host applies its own broadcast after sending, unless the host itself is the
            // excluded peer.
            if (except != NM.LocalClientId) HandleClient(buf);
        }

        internal static void ToClient(ulong clientId, COp op, Action<BinaryWriter> fill)
        {
            if (!IsServer) return;
            byte[] buf = Build(w => { w.Write((byte)op); fill(w); });
            // A message addressed to the host is handled in process instead of being sent.
            if (clientId == NM.LocalClientId) HandleClient(buf);
            else SendRaw(ToClientName, clientId, buf);
        }

        // ---- cosmetic FX: always local, plus forwarded to everyone else ---
        public static void Fx(Action<BinaryWriter> fill)
        {
            // The inner FX bytes carry no COp byte; FxHandler gets them directly, with true
            // marking that this peer started the effect.
            byte[] inner = Build(fill);
            try { FxHandler.Handle(inner, true); } catch (Exception e) { Plugin.Log.LogError("FX error: " + e); }
            if (!Online) return;
            // BinaryWriter.Write(byte[]) writes raw bytes with no length, so the length goes first
            // as an Int32 for ReadBytes on the other side. A client cannot reach other clients, so
            // it wraps the bytes in SOp.Relay and the server fans them out.
            if (IsServer) SendRawMany(ToClientName, OtherClients(), Build(w => { w.Write((byte)COp.Fx); w.Write(inner.Length); w.Write(inner); }));
            else ToServer(SOp.Relay, w => { w.Write(inner.Length); w.Write(inner); });
        }

        public static void BroadcastFxFromServer(Action<BinaryWriter> fill)
        {
            // Server-started FX goes through ToClients, so the host also plays it, through
            // HandleClient with the local flag false.
            byte[] inner = Build(fill);
            ToClients(COp.Fx, w => { w.Write(inner.Length); w.Write(inner); });
        }

        public static void BroadcastState()
        {
            // Serialized once, so every receiver gets the same snapshot.
            string blob = JJK.SerializeOwners();
            ToClients(COp.State, w => w.Write(blob));
        }

        public static void Notify(ulong clientId, string header, string body, bool warning)
        {
            ToClient(clientId, COp.Notify, w => { w.Write(header); w.Write(body); w.Write(warning); });
        }

        // ---------------- id helpers ------------------------------------
        public static PlayerControllerB PlayerFromClientId(ulong clientId)
        {
            // ClientPlayerList maps a client id to a player index; if the id is missing, a scan of
            // allPlayerScripts by actualClientId is tried before giving up with null.
            if (StartOfRound.Instance == null) return null;
            if (StartOfRound.Instance.ClientPlayerList.TryGetValue(clientId, out int idx))
                return JJK.PlayerByIndex(idx);
            // fallback: linear
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
                if (p != null && p.actualClientId == clientId) return p;
            return null;
        }

        public static NetworkObject FindNetObj(ulong id)
        {
            if (NM == null || NM.SpawnManager == null) return null;
            return NM.SpawnManager.SpawnedObjects.TryGetValue(id, out var no) ? no : null;
        }

        public static EnemyAI FindEnemy(ulong id)
        {
            var no = FindNetObj(id);
            // The conditional uses Unity's object truth test, so a destroyed object counts as
            // missing; EnemyAI may sit on a child of the network object.
            return no ? no.GetComponentInChildren<EnemyAI>() : null;
        }

        // ---------------- receive → server ------------------------------
        static void OnServerMessage(ulong sender, FastBufferReader reader)
        {
            // Exceptions are logged here rather than thrown back into Netcode's dispatch.
            try { HandleServer(sender, ReadPayload(reader)); }
            catch (Exception e) { Plugin.Log.LogError("JJK server message error: " + e); }
        }

        static void OnClientMessage(ulong sender, FastBufferReader reader)
        {
            try { HandleClient(ReadPayload(reader)); }
            catch (Exception e) { Plugin.Log.LogError("JJK client message error: " + e); }
        }

        static void HandleServer(ulong sender, byte[] payload)
        {
            using (var ms = new MemoryStream(payload))
            using (var br = new BinaryReader(ms))
            {
                // An opcode not matched below is ignored without error.
                var op = (SOp)br.ReadByte();
                if (Cfg.DebugLogging.Value) Plugin.Log.LogInfo($"[server] {op} from {sender}");
                switch (op)
                {
                    case SOp.RequestSync:
                    {
                        // Config and state go only to the requesting client, config first, and the
                        // sequenced channel keeps that order.
                        string cfg = Cfg.SerializeSynced();
                        ToClient(sender, COp.Config, w => w.Write(cfg));
                        string blob = JJK.SerializeOwners();
                        ToClient(sender, COp.State, w => w.Write(blob));
                        break;
                    }
                    case SOp.Buy:       JJK.ServerHandleBuy(sender, (Technique)br.ReadByte()); break;
                    case SOp.Reroll:    JJK.ServerHandleReroll(sender); break;
                    case SOp.Relay:
                    {
                        // Same length-prefixed shape that Fx writes for a relay.
                        int len = br.ReadInt32();
                        byte[] inner = br.ReadBytes(len);
                        byte[] outp = Build(w => { w.Write((byte)COp.Fx); w.Write(inner.Length); w.Write(inner); });
                        SendRawMany(ToClientName, OtherClients(sender), outp);
                        // A relay from the host came from its own Fx call, which already played
                        // it, so the host only plays relays from remote senders.
                        if (sender != NM.LocalClientId) FxHandler.Handle(inner, false);
                        break;
                    }
                    case SOp.KillEnemy:
                    {
                        ulong id = br.ReadUInt64(); bool kill = br.ReadBoolean();
                        var e = FindEnemy(id);
                        ServerOps.KillEnemy(e, kill);
                        // Everything except Charred (which keeps its body by design) despawns.
                        if (e != null && e.enemyType != null && e.enemyType.canDie && !Charred.HasBody(e) && Runner.Instance != null)
                            Runner.Instance.StartCoroutine(ServerOps.DespawnLater(e, 1.4f));
                        break;
                    }
                    case SOp.DespawnEnemy:
                    {
                        ulong id = br.ReadUInt64();
                        var e = FindEnemy(id);
                        // Despawns only a spawned network object; a missing or already despawned
                        // enemy is ignored.
                        if (e != null && e.NetworkObject != null && e.NetworkObject.IsSpawned)
                            RoundManager.Instance.DespawnEnemyOnServer(e.NetworkObject);
                        break;
                    }
                    case SOp.SpawnAlly:
                    {
                        string name = br.ReadString(); Vector3 pos = br.ReadV3(); float dur = br.ReadSingle();
                        // The cap field is optional: if no bytes remain after owner it becomes 0,
                        // so senders that leave it out still parse.
                        int owner = br.ReadInt32(); float cap = br.BaseStream.Position < br.BaseStream.Length ? br.ReadSingle() : 0f;
                        ServerOps.SpawnAlly(name, pos, dur, owner, cap);
                        break;
                    }
                    case SOp.AllyMode:
                    {
                        int idx = br.ReadInt32(); var mode = (AllyMode)br.ReadByte();
                        AllyRegistry.SetMode(idx, mode);
                        break;
                    }
                    case SOp.TeleportEnemy:
                    {
                        ulong id = br.ReadUInt64(); Vector3 pos = br.ReadV3();
                        // The server does not move the enemy itself; it rebroadcasts so every
                        // peer, host included, moves it in TeleportEnemyLocal.
                        ToClients(COp.TeleportEnemy, w => { w.Write(id); w.WriteV3(pos); });
                        break;
                    }
                    case SOp.TeleportPlayer:
                    {
                        int idx = br.ReadInt32(); Vector3 pos = br.ReadV3(); bool inside = br.ReadBoolean();
                        var p = JJK.PlayerByIndex(idx);
                        // Sent only to the client of the player at that index, which moves itself
                        // on receipt.
                        if (p != null) ToClient(p.actualClientId, COp.TeleportPlayer, w => { w.Write(idx); w.WriteV3(pos); w.Write(inside); });
                        break;
                    }
                    case SOp.MoveItem:
                    {
                        ulong id = br.ReadUInt64(); Vector3 pos = br.ReadV3();
                        ToClients(COp.MoveItem, w => { w.Write(id); w.WriteV3(pos); });
                        break;
                    }
                    case SOp.PurpleCast:
                    {
                        Vector3 o = br.ReadV3(); Vector3 d = br.ReadV3(); int owner = br.ReadInt32();
                        ServerOps.StartPurple(o, d, owner);
                        break;
                    }
                    case SOp.StunEnemy:
                    {
                        ulong id = br.ReadUInt64(); float t = br.ReadSingle();
                        ToClients(COp.StunEnemy, w => { w.Write(id); w.Write(t); });
                        break;
                    }
                    case SOp.HitEnemy:
                    {
                        ulong id = br.ReadUInt64(); int dmg = br.ReadInt32(); int hitter = br.ReadInt32();
                        var e = FindEnemy(id);
                        // Damage is applied on the server's copy only while the enemy is alive;
                        // unknown or dead targets are dropped.
                        if (e != null && !e.isEnemyDead)
                            e.HitEnemyOnLocalClient(dmg, Vector3.zero, JJK.PlayerByIndex(hitter), true, -1);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Runs on remote clients for network messages and on the host for its own broadcasts and
        /// targeted messages.
        /// </summary>
        static void HandleClient(byte[] payload)
        {
            using (var ms = new MemoryStream(payload))
            using (var br = new BinaryReader(ms))
            {
                var op = (COp)br.ReadByte();
                if (Cfg.DebugLogging.Value && op != COp.Fx) Plugin.Log.LogInfo($"[client] {op}");
                switch (op)
                {
                    case COp.State:
                        // The host is the source of ownership data, so it skips deserializing its
                        // own snapshot but still refreshes local state.
                        if (!IsServer) JJK.DeserializeOwners(br.ReadString());
                        JJK.RefreshLocal();
                        break;
                    case COp.Config:
                        // The host keeps its own config; only remote clients overwrite theirs with
                        // the synced values.
                        if (!IsServer) Cfg.ApplySynced(br.ReadString());
                        break;
                    case COp.Notify:
                        string h = br.ReadString(); string b = br.ReadString(); bool warn = br.ReadBoolean();
                        // Warnings show in red, other notices in violet.
                        Hud.Notify(h, b, warn ? new Color(1, .35f, .3f) : new Color(.75f, .55f, 1f));
                        break;
                    case COp.Fx:
                    {
                        int len = br.ReadInt32();
                        byte[] inner = br.ReadBytes(len);
                        // False marks that another peer started this effect.
                        FxHandler.Handle(inner, false);
                        break;
                    }
                    case COp.TeleportEnemy:
                    {
                        ulong id = br.ReadUInt64(); Vector3 pos = br.ReadV3();
                        var e = FindEnemy(id);
                        if (e != null) WorldOps.TeleportEnemyLocal(e, pos);
                        break;
                    }
                    case COp.TeleportPlayer:
                    {
                        int idx = br.ReadInt32(); Vector3 pos = br.ReadV3(); bool inside = br.ReadBoolean();
                        var p = JJK.Local;
                        // The index sent is compared to playerClientId, so only the client
                        // controlling that player teleports and the rest ignore the message.
                        if (p != null && (int)p.playerClientId == idx) WorldOps.TeleportLocalPlayer(pos, inside);
                        break;
                    }
                    case COp.MoveItem:
                    {
                        ulong id = br.ReadUInt64(); Vector3 pos = br.ReadV3();
                        var no = FindNetObj(id);
                        if (no != null) WorldOps.MoveItemLocal(no.GetComponent<GrabbableObject>(), pos);
                        break;
                    }
                    case COp.PurpleCast:
                    {
                        Vector3 o = br.ReadV3(); Vector3 d = br.ReadV3(); int owner = br.ReadInt32(); float charge = br.ReadSingle();
                        HollowPurpleFx.Begin(o, d, owner, charge);
                        break;
                    }
                    case COp.PurpleDetonate:
                    {
                        Vector3 at = br.ReadV3();
                        HollowPurpleFx.Detonate(at);
                        break;
                    }
                    case COp.AllyMark:
                    {
                        ulong spawnId = br.ReadUInt64(); int idx = br.ReadInt32();
                        AllyRegistry.MarkPending(spawnId, idx);
                        break;
                    }
                    case COp.StunEnemy:
                    {
                        ulong id = br.ReadUInt64(); float t = br.ReadSingle();
                        var e = FindEnemy(id);
                        // Types that cannot be stunned are skipped.
                        if (e != null && e.enemyType != null && e.enemyType.canBeStunned)
                            e.SetEnemyStunned(true, t);
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Vector3 goes over the wire as three floats, x then y then z, 12 bytes in all, and ReadV3
    /// reads them back in the same order.
    /// </summary>
    public static class BinExt
    {
        public static void WriteV3(this BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        public static Vector3 ReadV3(this BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }
}
