// Stand-in for the game's own types (namespace Il2Cpp): its data assets, match, balls, bunnies, beetles, lobby UI and input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Il2Cpp
{
    public enum TeamType { None, Home, Away }
    public enum GameMode { Match }

    public sealed class DungBallDataSO : ScriptableObject
    {
        public int MaxSize = 5;
        public int NumRequiredBallsPastMaxToExplode = 3;
        public float BaseMass = 1f, GravityMult = 1f, MinLocalScale = 1f, MaxLocalScale = 3f;
        public LayerMask GroundMask;
        public DungBall DungBallPrefab;

        /// <summary>The game's ball data: the asset named Data_DungBall.</summary>
        internal static DungBallDataSO Current => UnityEngine.Object.Live.OfType<DungBallDataSO>().First(d => d.name == "Data_DungBall");
    }

    /// <summary>The game's stats struct, which the interop hands out as a wrapper object.</summary>
    public sealed class BeetleStats : Il2CppSystem.Object
    {
        public float MoveSpeed, JumpForce, HeadbuttCooldown, ShootBallForceMinSize, ShootBallForceMaxSize;
        internal BeetleStats Copy() => (BeetleStats)MemberwiseClone();
    }

    public sealed class BeetleStatsSO : ScriptableObject
    {
        private BeetleStats _data = new();

        /// <summary>A struct field: read and written as a copy.</summary>
        public BeetleStats Data { get => _data.Copy(); set => _data = value.Copy(); }
    }

    public sealed class GameModeSO : ScriptableObject
    {
        public GameMode Type;
        public int MatchDuration = 600;
    }

    public sealed class NetworkVariable<T>
    {
        public T Value;
    }

    public sealed class MapInitializer
    {
        public Vector3 SuddenDeathStartingBallSpawnPoint;
        public Vector3 GetSuddenDeathStartingBallSpawnPoint() => SuddenDeathStartingBallSpawnPoint;
    }

    public sealed class MatchStateController : MonoBehaviour
    {
        /// <summary>The running match; none outside one.</summary>
        public static MatchStateController Instance { get; set; }

        public MapInitializer MapInitializer;
        public int goalsRequired = 3;
        public float resetAfterGoalDelay = 5f;
        public readonly NetworkVariable<float> MatchSecondsRemaining = new();
        public readonly Dictionary<TeamType, Vector3> Goals = new();
        public readonly Dictionary<TeamType, int> Score = new() { [TeamType.Home] = 0, [TeamType.Away] = 0 };
        public bool TimerRunning;

        public Vector3 GetGoalPosition(TeamType team) => Goals[team];

        /// <summary>Starts the match from the scores and the Match mode's duration.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeMatch()
        {
            Score[TeamType.Home] = Score[TeamType.Away] = 0;
            MatchSecondsRemaining.Value = UnityEngine.Object.Live.OfType<GameModeSO>().First(m => m.Type == GameMode.Match).MatchDuration;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartMatchTimerCountdown() => TimerRunning = true;

        /// <summary>A team's kickoff ball, on its own half, a quarter of the way to the centre.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnStartingBallsAtTeam(TeamType team)
        {
            Vector3 goal = GetGoalPosition(team), centre = (Goals[TeamType.Home] + Goals[TeamType.Away]) * 0.5f;
            NetworkPrefabSpawner.Instance.SpawnDungBallAsServer(goal + (centre - goal) * 0.5f + Vector3.up, Vector3.zero, 1, 0UL, 0f, 0f, 0f);
        }

        /// <summary>The ball entered <paramref name="team"/>'s goal: the other side scores.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BallEnteredGoalHandler(TeamType team, int points)
            => Score[team == TeamType.Home ? TeamType.Away : TeamType.Home] += points;
    }

    public sealed class NetworkPrefabSpawner : MonoBehaviour
    {
        public static NetworkPrefabSpawner Instance { get; set; }

        /// <summary>A new ball of the given size at <paramref name="pos"/>, pushed by <paramref name="force"/>.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DungBall SpawnDungBallAsServer(Vector3 pos, Vector3 force, int size, ulong ownerClientId, float delay, float mergeCooldown, float spin)
        {
            var go = new GameObject("DungBall") { layer = 9 };
            go.transform.position = pos;
            go.AddComponent<BoxCollider>();
            go.AddComponent<Rigidbody>().linearVelocity = force;
            DungBall ball = go.AddComponent<DungBall>();
            ball.OwnerClientId = ownerClientId;
            ball.SetSize(size);
            return ball;
        }
    }

    public sealed class DungBall : MonoBehaviour
    {
        public int Size;
        public ulong OwnerClientId, LastTouchedBy;

        internal void SetSize(int size)
        {
            DungBallDataSO data = DungBallDataSO.Current;
            Size = size;
            float scale = Mathf.Lerp(data.MinLocalScale, data.MaxLocalScale, (size - 1f) / Math.Max(1, data.MaxSize - 1));
            transform.localScale = new Vector3(scale, scale, scale);
        }

        /// <summary>Grows by merging; past the max size, enough extra merges blow it up.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void IncrementSize_ServerRpc(int increment)
        {
            SetSize(Size + increment);
            DungBallDataSO data = DungBallDataSO.Current;
            if (Size - data.MaxSize >= data.NumRequiredBallsPastMaxToExplode) Destroy(gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddForce(Vector3 force)
        {
            Rigidbody body = GetComponent<Rigidbody>();
            body.linearVelocity += force;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void IRigidbodyForceRpcTarget_TryApplyForce(Vector3 force) => AddForce(force);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddForceAndTryChangeOwnership_ServerRpc(Vector3 force, ulong clientId) { AddForce(force); OwnerClientId = clientId; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryTakePossession_ServerRpc(ulong clientId) => OwnerClientId = clientId;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeOwnership_ServerRpc(ulong clientId) => OwnerClientId = clientId;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReportPlayerForceTouch_ServerRpc(ulong clientId) => LastTouchedBy = clientId;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TrySetLastTouchedPlayers(ulong clientId) => LastTouchedBy = clientId;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnReleaseCalled_ServerRpc() => OwnerClientId = 0UL;

        /// <summary>Something hit the ball: whoever's beetle it was touched it last.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCollisionEnter(Collision collision)
        {
            if (collision.gameObject.GetComponentInParent<BeetleActor>() is BeetleActor beetle) LastTouchedBy = beetle.OwnerClientId;
        }
    }

    public sealed class BunnySpawner : MonoBehaviour
    {
        public float spawnInterval = 15f, spawnIntervalSuddenDeath = 12f;
        public bool SuddenDeath;
        public float NextSpawnTime;

        /// <summary>A bunny hops in, and the next one is due one interval later.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnBunnyAndUpdateTime()
        {
            var go = new GameObject("Bunny");
            go.transform.position = transform.position;
            go.AddComponent<BunnyPathJumper>();
            NextSpawnTime = Time.time + (SuddenDeath ? spawnIntervalSuddenDeath : spawnInterval);
        }
    }

    public sealed class BunnyPathJumper : MonoBehaviour
    {
        public bool Dropped;

        /// <summary>The bunny drops its dung once, where it stands.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (Dropped) return;
            Dropped = true;
            NetworkPrefabSpawner.Instance.SpawnDungBallAsServer(transform.position, Vector3.zero, 1, 0UL, 0f, 0f, 0f);
        }
    }

    public sealed class BeetleActor : MonoBehaviour
    {
        public ulong OwnerClientId;
    }

    public sealed class GroundChecker : MonoBehaviour { public LayerMask groundMask; }
    public sealed class GroundRaycaster : MonoBehaviour { public LayerMask groundMask; }
    public sealed class GroundIndicator : MonoBehaviour { public LayerMask groundMask; }

    public sealed class CustomLobbyBotsUI : MonoBehaviour { }
    public sealed class CustomLobbyHostOptionsUI : MonoBehaviour { }

    public sealed class MenuScreen : MonoBehaviour
    {
        public void Show(bool animate) => gameObject.SetActive(true);
        public void Hide(bool animate) => gameObject.SetActive(false);
    }

    public sealed class PlayerInputManager
    {
        public sealed class GameControls
        {
            public readonly ActionsMap Actions = new();
        }

        public sealed class ActionsMap
        {
            private readonly InputActionMap _map = new();
            public InputActionMap Get() => _map;
        }

        public static GameControls Controls { get; } = new();

        /// <summary>The keys of the input locks taken; the game's input runs only while there are none.</summary>
        public static readonly HashSet<string> Locks = new();

        public static void AddKeyedGroupInputLock(string key, InputActionMap map, bool allowLockOnSelf)
        {
            Locks.Add(key);
            map.enabled = false;
        }

        public static void RemoveKeyedGroupInputLock(string key, InputActionMap map)
        {
            Locks.Remove(key);
            map.enabled = Locks.Count == 0;
        }
    }

    /// <summary>The game's lobby service: the room you are in, its data, and its members with theirs.</summary>
    public sealed class Lobby
    {
        /// <summary>The lobby you are in; none when not in one.</summary>
        public static Lobby Current { get; set; }
        public static string LocalPlayer { get; set; } = "You";

        public readonly string Owner;
        public readonly List<string> Members = new();
        private readonly Dictionary<string, string> _data = new();
        private readonly Dictionary<(string, string), string> _memberData = new();

        public Lobby(string owner) { Owner = owner; Members.Add(owner); }

        public bool IsOwner => Owner == LocalPlayer;
        public string GetData(string key) => _data.TryGetValue(key, out string v) ? v : "";
        public void SetData(string key, string value) => _data[key] = value;
        public IEnumerable<KeyValuePair<string, string>> Data => _data;
        public string GetMemberData(string member, string key) => _memberData.TryGetValue((member, key), out string v) ? v : "";

        /// <summary>Your own member data; <paramref name="member"/> is for the host playing another player's part.</summary>
        public void SetMemberData(string key, string value, string member = null) => _memberData[(member ?? LocalPlayer, key)] = value;
    }
}
