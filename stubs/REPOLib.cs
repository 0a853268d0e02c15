// Stand-in for REPOLib: networked events delivered on the next frame to this client when the
// options reach it, the registered enemies and their spawning. Its plugin registers "REPOLib"
// with the loader.
using System;
using System.Collections.Generic;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace REPOLib
{
    [BepInPlugin("REPOLib", "REPOLib", "2.1.0")]
    public sealed class Plugin : BaseUnityPlugin { }
}

namespace REPOLib.Modules
{
    public static class NetworkingEvents
    {
        public static readonly RaiseEventOptions RaiseAll = new RaiseEventOptions { Receivers = ReceiverGroup.All };
        public static readonly RaiseEventOptions RaiseMasterClient = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
    }

    public sealed class NetworkedEvent
    {
        private static byte _nextCode = 1;

        /// <summary>Every event raised in this process, in order: its name and content.</summary>
        public static List<(string Name, object Content)> Raised { get; } = new List<(string, object)>();

        private readonly Action<EventData> _handler;

        public NetworkedEvent(string name, Action<EventData> eventAction)
        {
            Name = name;
            EventCode = _nextCode++;
            _handler = eventAction;
        }

        public string Name { get; }
        public byte EventCode { get; }

        // Singleplayer counts as this client alone, being its own master.
        public void RaiseEvent(object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            Raised.Add((Name, eventContent));
            bool reachesMe = raiseEventOptions.Receivers switch
            {
                ReceiverGroup.All => true,
                ReceiverGroup.MasterClient => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient,
                _ => false,
            };
            if (!reachesMe) return;
            var data = new EventData { Code = EventCode, CustomData = eventContent };
            PlayerLoop.NextFrame(() => _handler(data));
        }
    }

    public static class Enemies
    {
        private static readonly List<EnemySetup> _all = new List<EnemySetup>();

        public static IReadOnlyList<EnemySetup> AllEnemies => _all;

        public static void RegisterEnemy(EnemySetup setup)
        {
            if (!_all.Contains(setup)) _all.Add(setup);
        }

        public static void Clear() => _all.Clear();

        /// <summary>Instantiates the setup's spawn prefabs at the pose, gives their views ids and
        /// adds them to the director's spawned list.</summary>
        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned)
        {
            var spawned = new List<EnemyParent>();
            if (enemySetup == null) return spawned;
            foreach (PrefabRef prefabRef in enemySetup.spawnObjects)
            {
                GameObject prefab = prefabRef?.Prefab;
                if (prefab == null) continue;
                GameObject copy = UnityEngine.Object.Instantiate(prefab, position, rotation);
                foreach (PhotonView view in copy.GetComponentsInChildren<PhotonView>(true))
                    view.ViewID = PhotonNetwork.AllocateViewID();
                EnemyParent parent = copy.GetComponent<EnemyParent>();
                if (parent == null) continue;
                if (EnemyDirector.instance != null) EnemyDirector.instance.enemiesSpawned.Add(parent);
                spawned.Add(parent);
            }
            return spawned;
        }
    }
}
