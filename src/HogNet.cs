/*
 * Relays bike, stand, magnet and item events between Netcode peers over a single named custom
 * message channel. Each Send* method builds a byte array headed by a type byte and the local
 * client id, and Send prefixes a two-byte length and sends it to the server (from a client) or to
 * every other connected client (from the host). OnMsg reads that frame; on the host it checks the
 * embedded sender and forwards the message to the other clients, and then Handle dispatches on the
 * type byte. Busy is set while a message is being handled, so the guarded Send* methods stay
 * silent when Handle's side effects call them. Tick must run repeatedly so the handler is
 * registered on each new listening NetworkManager, and so Bikes and Dead are cleared once it
 * stops.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using GameNetcodeStuff;
using UnityEngine.InputSystem;
using Unity.Netcode;
using System.Runtime.CompilerServices;
using Unity.Netcode.Components;

namespace ZaldaFen.CompanyHog
{
    // ---------------- Mehrspieler: Netz-Nachrichten ----------------
    internal static class HogNet
    {
        /// <summary>
        /// Channel name shared by the handler registration in Tick and by every send.
        /// </summary>
        private const string Ch = "ZaldaFen.CompanyHog.Net";

        /// <summary>
        /// Type codes, written as the first byte of every message and switched on in Handle; when
        /// the host relays, MState keeps unreliable delivery and all other types go reliable.
        /// </summary>
        internal const byte MSpawn = 1, MState = 2, MMount = 3, MDismount = 4, MExplode = 5;
        internal const byte MDamage = 6, MMagnet = 7, MSteal = 8, MCan = 9, MDestroy = 10;
        internal const byte MPass = 11, MBag = 12, MCover = 13, MDisplay = 14, MRobot = 15, MShoot = 16;

        private static NetworkManager NM => NetworkManager.Singleton;
        /// <summary>
        /// True only while the manager is listening as server or as a connected client; every Send*
        /// returns early otherwise.
        /// </summary>
        internal static bool Online => NM != null && NM.IsListening && (NM.IsServer || NM.IsConnectedClient);
        /// <summary>
        /// Falls back to 0 when there is no NetworkManager.
        /// </summary>
        internal static ulong Me => NM != null ? NM.LocalClientId : 0UL;

        // Globale Eindeutigkeit von Bike-Ids: Client-Nr. (Low-15-Bits) + 16-Bit-Zaehler + Marker
        internal static int NewId()
        {
            // Counter is incremented first, so the first id uses counter 1; example: client 3,
            // counter 5 gives (3 << 16) | 5 | 0x40000000 = 0x40030005, positive and never 0, which
            // the id == 0 guards rely on.
            counter++;
            return (((int)(uint)Me & 0x7FFF) << 16) | (counter & 0xFFFF) | 0x40000000;
        }

        /// <summary>
        /// Remembers which manager instance holds the handler, so a different listening manager
        /// triggers re-registration in Tick.
        /// </summary>
        private static NetworkManager nmReg;
        private static bool registered;
        private static int counter;
        /// <summary>
        /// Set by Handle for the duration of one message; the Send* methods that check it return
        /// without sending.
        /// </summary>
        internal static bool Busy;
        /// <summary>
        /// Bikes keyed by their network id, looked up through Find.
        /// </summary>
        internal static readonly Dictionary<int, HogBike> Bikes = new Dictionary<int, HogBike>();
        /// <summary>
        /// Ids received in MDestroy; spawn and state messages for these ids are ignored, so a state
        /// packet arriving after destruction cannot recreate the bike.
        /// </summary>
        internal static readonly HashSet<int> Dead = new HashSet<int>();

        internal static void Tick()
        {
            NetworkManager n = NM;
            if (n == null || !n.IsListening)
            {
                // Runs only once per session end because registered flips to false.
                if (registered) { registered = false; Bikes.Clear(); Dead.Clear(); }
                return;
            }
            // Already registered on this very manager: nothing to do.
            if (registered && nmReg == n) return;
            CustomMessagingManager cm = n.CustomMessagingManager;
            if (cm == null) return;
            // Removes any handler left from an earlier registration before adding the new one;
            // failures here are ignored.
            try { cm.UnregisterNamedMessageHandler(Ch); } catch { }
            cm.RegisterNamedMessageHandler(Ch, OnMsg);
            nmReg = n;
            registered = true;
            Plugin.Log.LogInfo("[Netz] Mehrspieler-Kanal bereit (" + (n.IsServer ? "Host" : "Client " + n.LocalClientId) + ")");
        }

        /// <summary>
        /// except is a client id to skip; the default ulong.MaxValue matches no client. A client
        /// only ever sends to the server, which relays.
        /// </summary>
        private static void Send(byte[] data, bool reliable, ulong except = ulong.MaxValue)
        {
            NetworkManager n = NM;
            if (!Online || n.CustomMessagingManager == null) return;
            // Reliable messages keep their order; unreliable ones may be dropped.
            NetworkDelivery dv = reliable ? NetworkDelivery.ReliableSequenced : NetworkDelivery.UnreliableSequenced;
            try
            {
                if (n.IsServer)
                {
                    // The host skips itself, since the event was already applied locally, and
                    // skips the origin when relaying.
                    foreach (ulong id in n.ConnectedClientsIds)
                    {
                        if (id == n.LocalClientId || id == except) continue;
                        // Capacity covers the payload plus the two-byte length prefix.
                        using (FastBufferWriter w = new FastBufferWriter(data.Length + 8, Unity.Collections.Allocator.Temp))
                        { WLen(w, data.Length); w.WriteBytesSafe(data); n.CustomMessagingManager.SendNamedMessage(Ch, id, w, dv); }
                    }
                }
                else
                {
                    using (FastBufferWriter w = new FastBufferWriter(data.Length + 8, Unity.Collections.Allocator.Temp))
                    { WLen(w, data.Length); w.WriteBytesSafe(data); n.CustomMessagingManager.SendNamedMessage(Ch, NetworkManager.ServerClientId, w, dv); }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Netz] Senden: " + e.Message); }
        }
        /// <summary>
        /// Length as low byte then high byte; OnMsg reassembles it the same way.
        /// </summary>
        private static void WLen(FastBufferWriter w, int len) { w.WriteByteSafe((byte)(len & 0xFF)); w.WriteByteSafe((byte)((len >> 8) & 0xFF)); }

        /// <summary>
        /// Header is 9 bytes: the type byte and the 8-byte sender id, written little-endian by
        /// BinaryWriter, which is what ReadFrom and the host's length check expect.
        /// </summary>
        private static BinaryWriter Begin(byte type, out MemoryStream ms)
        { ms = new MemoryStream(); BinaryWriter w = new BinaryWriter(ms); w.Write(type); w.Write(Me); return w; }
        private static void W(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        private static void W(BinaryWriter w, Quaternion q) { w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); }
        private static Vector3 V(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        private static Quaternion Q(BinaryReader r) => new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        internal static void SendSpawn(HogBike b)
        {
            if (!Online || Busy) return;
            BinaryWriter w = Begin(MSpawn, out _);
            w.Write(b.netId); w.Write(b.scout);
            W(w, b.transform.position); W(w, b.transform.rotation);
            // The discarded out stream is reached again through BaseStream.
            Send(((MemoryStream)w.BaseStream).ToArray(), true);
        }
        /// <summary>
        /// Unlike the other senders, this one does not check Busy and sends unreliably; WriteState
        /// appends bike fields that ReadState must read back in the same order.
        /// </summary>
        internal static void SendState(HogBike b)
        {
            if (!Online) return;
            BinaryWriter w = Begin(MState, out _);
            w.Write(b.netId); w.Write(b.scout);
            W(w, b.transform.position); W(w, b.transform.rotation);
            b.WriteState(w);
            Send(((MemoryStream)w.BaseStream).ToArray(), false);
        }
        /// <summary>
        /// For messages that carry only a bike id, such as dismount, explode and destroy, which
        /// Handle reads as a single Int32.
        /// </summary>
        internal static void SendSimple(byte type, int id)
        {
            if (!Online || Busy || id == 0) return;
            BinaryWriter w = Begin(type, out _); w.Write(id);
            Send(((MemoryStream)w.BaseStream).ToArray(), true);
        }
        internal static void SendMount(HogBike b, PlayerControllerB p)
        {
            if (!Online || Busy || b.netId == 0) return;
            // -1 stands for no player.
            BinaryWriter w = Begin(MMount, out _); w.Write(b.netId); w.Write(p != null ? (int)p.playerClientId : -1);
            Send(((MemoryStream)w.BaseStream).ToArray(), true);
        }
        internal static void SendPass(HogBike b, PlayerControllerB p)
        {
            if (!Online || Busy || b.netId == 0) return;
            BinaryWriter w = Begin(MPass, out _); w.Write(b.netId); w.Write(p != null ? (int)p.playerClientId : -1);
            Send(((MemoryStream)w.BaseStream).ToArray(), true);
        }
        internal static void SendBag(int id, GrabbableObject can, bool stored)
        {
            if (!Online || Busy || id == 0 || can == null || can.NetworkObject == null) return;
            // The can is identified by its NetworkObjectId so that every peer can resolve it
            // through its SpawnManager.
            BinaryWriter w = Begin(MBag, out _); w.Write(id); w.Write(can.NetworkObject.NetworkObjectId); w.Write(stored);
            Send(((MemoryStream)w.BaseStream).ToArray(), true);
        }
        internal static void SendCover(int id, bool closed)
        {
            if (!Online || Busy || id == 0) return;
            BinaryWriter w = Begin(MCover, out _); w.Write(id); w.Write(closed);
            Send(((MemoryStream)w.BaseStream).ToArray(), true);
        }
        internal static void SendDisplay(PlayerControllerB p)
        {
            if (!Online || Busy) return;
            BinaryWriter w = Begin(MDisplay, out _); w.Write(p != null ? (int)p.playerClientId : -1);
            Send(((MemoryStream)w.BaseStream).ToArray(), true);
        }
        internal static void SendRobot(int stage, PlayerControllerB target, string say)
        {
            if (!Online || Busy) return;
            // A null text is sent as empty, since BinaryWriter cannot write a null string.
            BinaryWriter w = Begin(MRobot, out _); w.Write(stage); w.Write(target != null ? (int)target.playerClientId : -1); w.Write(say ?? string.Empty);
            Send(((MemoryStream)w.BaseStream).ToArray(), true);
        }
        internal static void SendShoot(PlayerControllerB target)
        {
            if (!Online || Busy) return;
            BinaryWriter w = Begin(MShoot, out _); w.Write(target != null ? (int)target.playerClientId : -1);
            Send(((MemoryStream)w.BaseStream).ToArray(), true);
        }
        /// <summary>
        /// Returns null when the object is not spawned here or has no GrabbableObject.
        /// </summary>
        private static GrabbableObject ItemById(ulong oid)
        {
            NetworkManager n = NM;
            if (n != null && n.SpawnManager != null && n.SpawnManager.SpawnedObjects.TryGetValue(oid, out NetworkObject no) && no != null)
                return no.GetComponent<GrabbableObject>();
            return null;
        }
        internal static void SendDamage(int id, float amount)
        {
            if (!Online || Busy) return;
            BinaryWriter w = Begin(MDamage, out _); w.Write(id); w.Write(amount);
            Send(((MemoryStream)w.BaseStream).ToArray(), true);
        }
        internal static void SendMagnet(bool on)
        {
            if (!Online || Busy) return;
            BinaryWriter w = Begin(MMagnet, out _); w.Write(on);
            Send(((MemoryStream)w.BaseStream).ToArray(), true);
        }
        internal static void SendSteal(int id)
        {
            if (!Online || Busy) return;
            // The handler reads this int as a player id for SetNet.
            BinaryWriter w = Begin(MSteal, out _); w.Write(id);
            Send(((MemoryStream)w.BaseStream).ToArray(), true);
        }
        internal static void SendCan(GrabbableObject g, float v)
        {
            if (!Online || Busy || g == null || g.NetworkObject == null) return;
            BinaryWriter w = Begin(MCan, out _); w.Write(g.NetworkObject.NetworkObjectId); w.Write(v);
            Send(((MemoryStream)w.BaseStream).ToArray(), true);
        }

        private static void OnMsg(ulong sender, FastBufferReader reader)
        {
            byte[] data;
            try
            {
                // Reads the two-byte length prefix written by WLen.
                reader.ReadByteSafe(out byte lo);
                reader.ReadByteSafe(out byte hi);
                int len = lo | (hi << 8);
                // Drops empty frames and any frame over 4096 bytes before allocating.
                if (len <= 0 || len > 4096) return;
                data = new byte[len];
                reader.ReadBytesSafe(ref data, len);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Netz] Lesen: " + e.Message); return; }

            NetworkManager n = NM;
            if (n != null && n.IsServer)
            {
                // Host drops frames shorter than the header and frames whose embedded sender
                // differs from the transport sender, then relays to every other client with the
                // same delivery as the type would have used originally.
                if (data.Length < 9 || ReadFrom(data) != sender) return;
                Send(data, data[0] != MState, sender);
            }
            // Runs on the host and on clients alike; handler errors are logged with the type byte.
            try { Handle(data); }
            catch (Exception e) { Plugin.Log.LogWarning("[Netz] Nachricht " + (data.Length > 0 ? data[0] : 0) + ": " + e); }
        }

        private static ulong ReadFrom(byte[] data)
        {
            ulong v = 0;
            // Rebuilds the little-endian ulong from bytes 8 down to 1; for example, bytes 1..8 =
            // 05 00 00 00 00 00 00 00 give 5.
            for (int i = 8; i >= 1; i--) v = (v << 8) | data[i];
            return v;
        }

        private static HogBike Find(int id) => Bikes.TryGetValue(id, out HogBike b) && b != null ? b : null;

        private static void Handle(byte[] data)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(data));
            byte type = r.ReadByte();
            ulong from = r.ReadUInt64();
            // A relayed copy of our own message is ignored.
            if (from == Me) return;

            Busy = true;
            try
            {
                switch (type)
                {
                    case MSpawn:
                        {
                            int id = r.ReadInt32(); bool sc = r.ReadBoolean();
                            Vector3 p = V(r); Quaternion q = Q(r);
                            // Spawns only if the id is neither known nor destroyed.
                            if (Find(id) == null && !Dead.Contains(id)) HogController.SpawnBike(p, q, sc, id);
                            break;
                        }
                    case MState:
                        {
                            int id = r.ReadInt32(); bool sc = r.ReadBoolean(); Vector3 p = V(r); Quaternion q = Q(r);
                            HogBike b = Find(id);
                            // A state for an unknown bike spawns it, so a peer that missed MSpawn
                            // still gets the bike.
                            if (b == null)
                            {
                                if (Dead.Contains(id)) break;
                                b = HogController.SpawnBike(p, q, sc, id);
                                if (b == null) break;
                            }
                            b.ReadState(r, p, q, from);
                            break;
                        }
                    case MMount:
                        { HogBike b = Find(r.ReadInt32()); int pid = r.ReadInt32(); if (b != null) b.NetMounted(Player(pid)); break; }
                    case MDismount:
                        { HogBike b = Find(r.ReadInt32()); if (b != null) b.NetDismounted(); break; }
                    case MBag:
                        { HogBike b = Find(r.ReadInt32()); GrabbableObject g = ItemById(r.ReadUInt64()); bool st = r.ReadBoolean();
                          if (b != null && g != null) b.SetBag(g, st, false); break; }
                    case MCover:
                        { HogBike b = Find(r.ReadInt32()); bool cl = r.ReadBoolean(); if (b != null && b.Trailer != null) b.Trailer.SetClosed(cl, false); break; }
                    case MDisplay:
                        { int pid = r.ReadInt32();
                          // Applied to every stand found in the scene.
                          foreach (HogStand s in UnityEngine.Object.FindObjectsOfType<HogStand>()) s.NetDisplaySit(pid >= 0 ? Player(pid) : null); break; }
                    case MRobot:
                        { int stage = r.ReadInt32(); int pid = r.ReadInt32(); string say = r.ReadString();
                          foreach (HogStand s in UnityEngine.Object.FindObjectsOfType<HogStand>()) s.NetRobot(stage, pid >= 0 ? Player(pid) : null, say); break; }
                    case MShoot:
                        { int pid = r.ReadInt32();
                          foreach (HogStand s in UnityEngine.Object.FindObjectsOfType<HogStand>()) s.NetShoot(pid >= 0 ? Player(pid) : null); break; }
                    case MPass:
                        { HogBike b = Find(r.ReadInt32()); int pid = r.ReadInt32(); if (b != null) b.NetPassenger(pid >= 0 ? Player(pid) : null); break; }
                    case MExplode:
                        { HogBike b = Find(r.ReadInt32()); if (b != null) b.NetExplode(); break; }
                    case MDamage:
                        { HogBike b = Find(r.ReadInt32()); float a = r.ReadSingle(); if (b != null && !b.remote) b.Damage(a, "Schlag"); break; }
                    case MMagnet:
                        { bool on = r.ReadBoolean(); if (HogMagnet.Instance != null) HogMagnet.Instance.NetSet(on); break; }
                    case MSteal:
                        { int pid = r.ReadInt32();
                          // Only the first bike flagged as display is stolen; the inner break
                          // leaves the loop.
                          foreach (HogBike b in UnityEngine.Object.FindObjectsOfType<HogBike>()) if (b != null && b.display) { b.Steal(); b.SetNet(pid, true); break; }
                          break; }
                    case MCan:
                        { ulong oid = r.ReadUInt64(); float v = r.ReadSingle();
                          NetworkManager n = NM;
                          NetworkObject no;
                          // Same lookup as ItemById, written inline.
                          if (n != null && n.SpawnManager != null && n.SpawnManager.SpawnedObjects.TryGetValue(oid, out no) && no != null)
                          { GrabbableObject g = no.GetComponent<GrabbableObject>(); if (g != null) HogFuelItem.SetContent(g, v); }
                          break; }
                    case MDestroy:
                        { int id = r.ReadInt32(); Dead.Add(id); HogBike b = Find(id);
                          if (b != null) UnityEngine.Object.Destroy(b.gameObject); break; }
                }
            }
            finally { Busy = false; }
        }

        /// <summary>
        /// Returns the player with this client id who is controlled or dead, or null when there is
        /// no round or no match.
        /// </summary>
        internal static PlayerControllerB Player(int clientId)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return null;
            foreach (PlayerControllerB p in sor.allPlayerScripts)
                if (p != null && (int)p.playerClientId == clientId && (p.isPlayerControlled || p.isPlayerDead)) return p;
            return null;
        }
    }
}
