/*
 * Turns the local player's petting of a tamed animal into a message shown to everyone. A host
 * broadcasts it directly. A client first completes a Hello/Welcome handshake with the server, then
 * reports the animal's ZDO id; the server checks that the reporting player's character is near
 * that animal, limits how often each peer may report, and replies whether it broadcast. While the
 * reply is outstanding, the client holds the vanilla petting display and shows it if the server
 * declines or stays silent past the timeout. Handlers are registered for each peer from a Harmony
 * postfix on ZRoutedRpc.AddPeer.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GetondabarMod
{
    internal sealed class SharedPetMessages
    {
        const string Hello = "Selvevia.Getondabar.Hello.v1";
        const string Welcome = "Selvevia.Getondabar.Welcome.v1";
        const string Report = "Selvevia.Getondabar.Pet.v1";
        const string Result = "Selvevia.Getondabar.PetResult.v1";

        internal const string ShowMessage = "ShowMessage";
        /// <summary>
        /// Seconds of unscaled time a client waits for a Result before showing the vanilla display.
        /// </summary>
        const float ReplyTimeout = 2f;
        /// <summary>
        /// Maximum distance between the player and the pet on the server; it is compared squared,
        /// so 144.
        /// </summary>
        const float ReportRange = 12f;
        readonly Plugin plugin;
        /// <summary>
        /// Set only when Welcome arrives on the current server connection; while it is null,
        /// UsesServerRules is false and clients do not report.
        /// </summary>
        ZRpc server;
        int nextRequest;
        /// <summary>
        /// Stays ordered by Deadline, because entries are appended with a fixed timeout on unscaled
        /// time; Update relies on this by expiring only from the front.
        /// </summary>
        readonly List<PendingPet> pending = new();
        /// <summary>
        /// Scratch buffer reused by Receive and emptied after each search.
        /// </summary>
        readonly List<ZDO> nearbyObjects = new();

        sealed class PendingPet
        {
            internal int Id;
            internal Character Player;
            internal System.Action ShowVanilla;
            internal float Deadline;
        }

        internal SharedPetMessages(Plugin plugin)
        {
            this.plugin = plugin;
        }
        internal bool UsesServerRules => server != null && server == ZNet.instance?.GetServerRPC();
        internal static bool IsHosting => ZNet.instance && ZNet.instance.IsServer() && ZNet.IsOpenServer();

        static readonly SimulationDistance ReportSectors = new(1, 0, true);

        [HarmonyPatch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.AddPeer))]
        internal static class PeerPatch
        {
            static void Postfix(ZNetPeer peer)
            {
                if (Plugin.Instance != null && ZNet.instance)
                    Plugin.Instance.SharedMessages.Register(peer);
            }
        }

        /// <summary>
        /// Returns false only when the caller should handle petting itself: the player is not the
        /// local player, or there is neither hosting nor a completed handshake. A true result means
        /// the event was broadcast, shown the vanilla way, or deferred.
        /// </summary>
        internal bool TryShare(Tameable pet, Character player, System.Action showVanilla = null)
        {
            if (!player || player != Player.m_localPlayer)
                return false;
            var hosting = IsHosting;
            if (!hosting && !UsesServerRules)
                return false;
            var petZdo = pet.GetComponent<ZNetView>()?.GetZDO();
            if (hosting)
            {
                if (petZdo == null || !Broadcast(pet, petZdo))
                    showVanilla?.Invoke();
                return true;
            }
            // When the pet has no ZDO, or 16 requests are already waiting, the vanilla display is
            // shown at once.
            if (petZdo == null || pending.Count >= 16)
            {
                showVanilla?.Invoke();
                return true;
            }
            // Ids strictly increase, so the server's PeerRequests rejects repeated or out-of-order
            // ids. The counter restarts at 0 on each new server connection, which gets a fresh
            // PeerRequests.
            var id = ++nextRequest;
            // With no fallback, the report is still sent, but its Result finds no entry and is
            // ignored.
            if (showVanilla != null)
                pending.Add(new PendingPet { Id = id, Player = player, ShowVanilla = showVanilla,
                    Deadline = Time.unscaledTime + ReplyTimeout });
            server.Invoke(Report, id, petZdo.m_uid.UserID, petZdo.m_uid.ID);
            return true;
        }

        internal sealed class PeerRequests
        {
            int lastId;
            float windowEnd;
            int count;

            /// <summary>
            /// Accepts at most 4 increasing ids per one-second window, which opens at the first
            /// request after the previous window ends. Requests at 0, 0.2, 0.4 and 0.6 pass, 0.8
            /// fails, and 1.0 opens a new window. A rejected id still advances lastId.
            /// </summary>
            internal bool Accept(int id, float now)
            {
                if (id <= lastId)
                    return false;
                lastId = id;
                if (now >= windowEnd)
                {
                    windowEnd = now + 1f;
                    count = 0;
                }
                if (count >= 4)
                    return false;
                count++;
                return true;
            }
        }

        internal void Update()
        {
            if (pending.Count == 0)
                return;
            // If the handshake is lost or there is no local player, queued fallbacks are dropped
            // without being shown.
            if (!UsesServerRules || !Player.m_localPlayer)
            {
                pending.Clear();
                return;
            }
            while (pending.Count > 0 && pending[0].Deadline <= Time.unscaledTime)
                Finish(0, false);
        }

        void Finish(int index, bool displayed)
        {
            var item = pending[index];
            pending.RemoveAt(index);
            // The vanilla display runs only when nothing was broadcast and the same local player
            // still exists.
            if (!displayed && item.Player && item.Player == Player.m_localPlayer)
                item.ShowVanilla();
        }

        void Register(ZNetPeer peer)
        {
            var rpc = peer.m_rpc;
            if (ZNet.instance.IsServer())
            {
                var requests = new PeerRequests();
                var negotiated = false;
                // negotiated makes the server answer only the first Hello, and causes Reports to
                // be ignored until that Hello arrives.
                rpc.Register(Hello, (ZRpc connection) =>
                {
                    if (negotiated)
                        return;
                    negotiated = true;
                    connection.Invoke(Welcome);
                });
                rpc.Register<int, long, uint>(Report, (ZRpc connection, int id, long petCreator, uint petId) =>
                {
                    // Reports are dropped if a different plugin instance has replaced this one.
                    if (negotiated && Plugin.Instance == plugin && requests.Accept(id, Time.unscaledTime))
                        connection.Invoke(Result, id, Receive(peer, petCreator, petId));
                });
                return;
            }
            if (rpc != ZNet.instance.GetServerRPC())
                return;
            // Clears state from any earlier connection before the new handshake starts.
            server = null;
            nextRequest = 0;
            pending.Clear();
            rpc.Register(Welcome, (ZRpc connection) =>
            {
                if (connection == ZNet.instance?.GetServerRPC())
                    server = connection;
            });
            rpc.Register<int, bool>(Result, (ZRpc connection, int id, bool displayed) =>
            {
                if (connection != server || !UsesServerRules)
                    return;
                var index = pending.FindIndex(pet => pet.Id == id);
                if (index >= 0)
                    Finish(index, displayed);
            });
            // Hello is sent only after the Welcome and Result handlers are registered.
            rpc.Invoke(Hello);
        }

        bool Receive(ZNetPeer peer, long petCreator, uint petId)
        {
            var scene = ZNetScene.instance;
            var zdos = ZDOMan.instance;
            // A false result is sent back to the client, which then shows the vanilla display.
            if (!plugin.MessagesEnabled || plugin.Store.Document.Rules.Count == 0 ||
                peer.m_characterID.IsNone() || (petCreator == 0 && petId == 0) ||
                !scene || zdos == null || !ZoneSystem.instance)
                return false;
            var characterZdo = zdos.GetZDO(peer.m_characterID);
            // The character must be owned by the reporting peer and use a Player prefab, so a peer
            // can only report on its own character.
            if (characterZdo == null || characterZdo.GetOwner() != peer.m_uid)
                return false;
            var prefab = scene.GetPrefab(characterZdo.GetPrefab());
            if (!prefab || !prefab.GetComponent<Player>())
                return false;
            nearbyObjects.Clear();
            // The pet is searched for only among objects in the sectors around the player's
            // sector.
            zdos.FindSectorObjects(characterZdo.GetSector(), ReportSectors, nearbyObjects, null);
            var petZdo = nearbyObjects.Find(candidate =>
                candidate.m_uid.ID == petId && candidate.m_uid.UserID == petCreator);
            nearbyObjects.Clear();
            if (petZdo == null || !(Vector3.SqrMagnitude(characterZdo.GetPosition() - petZdo.GetPosition()) <= ReportRange * ReportRange))
                return false;
            var instance = scene.FindInstance(petZdo);
            // If the pet is not instantiated on the server, its prefab supplies the Tameable
            // settings.
            var instanceObject = instance ? instance.gameObject : scene.GetPrefab(petZdo.GetPrefab());
            var tameable = instanceObject ? instanceObject.GetComponent<Tameable>() : null;
            return tameable && Broadcast(tameable, petZdo);
        }

        bool Broadcast(Tameable pet, ZDO petZdo)
        {
            // Untamed animals are rejected unless their prefab starts tamed.
            if (!plugin.MessagesEnabled || !pet.GetComponent<Character>() ||
                (!pet.m_startsTamed && !petZdo.GetBool(ZDOVars.s_tamed, false)))
                return false;
            var tamedName = petZdo.GetString(ZDOVars.s_tamedName, "");
            var message = RuleEngine.Match(plugin.Store.Document.Rules, tamedName,
                Utils.GetPrefabName(pet.gameObject));
            // A null match means no rule applies, so nothing is broadcast.
            if (message == null || ZRoutedRpc.instance == null)
                return false;
            // Commandable pets show their message at the top left, and other pets in the center.
            var type = pet.m_commandable ? MessageHud.MessageType.TopLeft : MessageHud.MessageType.Center;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, ShowMessage, (int)type, message);
            return true;
        }
    }
}
