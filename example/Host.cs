/*
 * The part of BepInEx and the game, on the stand-in: the world, the plug-in loaded as BepInEx does,
 * a host and a client player, pets, turns and petting.
 */
using UnityEngine;

namespace GetondabarMod
{
    internal static class Host
    {
        /// <summary>
        /// The server game. While it is ZNet.instance, m_openServer makes IsServer and IsOpenServer
        /// true.
        /// </summary>
        internal static readonly ZNet Server = new() { m_openServer = true };
        static Player hostPlayer;
        static Player clientPlayer;

        internal static void Start()
        {
            ZNet.CreateWorld();
            // Spawn finds a prefab by name, so each one must be in ZNetScene's list first. Only
            // the wolf is commandable.
            Prefab("Player").AddComponent<Player>();
            Prefab("Wolf").AddComponent<Tameable>().m_commandable = true;
            Prefab("Boar").AddComponent<Tameable>();
            // AddComponent runs the plug-in's Awake at once and adds it to the list whose Update
            // each Time.Frame calls.
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            // The owners 1 and 2 become each ZDO's UserID, so the host player's GetOwner gives 1
            // and the client's gives 2. Connect uses the client's ZDO.
            hostPlayer = ZNetScene.instance.Spawn("Player", new Vector3(0, 0, 0), 1).GetComponent<Player>();
            clientPlayer = ZNetScene.instance.Spawn("Player", new Vector3(0, 0, 2), 2).GetComponent<Player>();
        }

        static GameObject Prefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Character>();
            ZNetScene.instance.m_prefabs.Add(prefab);
            return prefab;
        }

        /// <summary>
        /// Every pet is owned by the host (1) and stands at x on the x axis. With tamed false, the
        /// game's own Interact gives false.
        /// </summary>
        internal static Tameable Pet(string prefab, string name, float x, bool tamed = true)
        {
            var pet = ZNetScene.instance.Spawn(prefab, new Vector3(x, 0, 0), 1);
            var zdo = pet.GetComponent<ZNetView>().GetZDO();
            zdo.Set(ZDOVars.s_tamed, tamed);
            zdo.Set(ZDOVars.s_tamedName, name);
            return pet.GetComponent<Tameable>();
        }

        internal static void HostsTurn()
        {
            ZNet.instance = Server;
            Player.m_localPlayer = hostPlayer;
        }

        /// <summary>
        /// ZNet.Connect leaves ZNet.instance set to the new client game. A null server gives a
        /// client with no server peer.
        /// </summary>
        internal static void Connect(ZNet server)
        {
            ZNet.Connect(server, new ZNet(), clientPlayer.GetComponent<ZNetView>().GetZDO());
            Player.m_localPlayer = clientPlayer;
        }

        internal static bool Pets(Tameable pet) => pet.Interact(Player.m_localPlayer, false, false);
    }
}
