// Stand-in for the game's unit classes: units, their data and health, blueprints that spawn them,
// the team system's win groups, and the behaviour that keeps a living unit standing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum Team { Red = 0, Blue = 1 }

public enum DamageType { Default = 0, Piercing = 1, Blunt = 2, Magic = 3 }

public class DataHandler : MonoBehaviour
{
    public float health, maxHealth;
    public bool Dead;
    public HealthHandler healthHandler;
    public Rigidbody mainRig, hip;
    public Transform head, torso, footLeft, footRight;
    public Vector3 groundPosition;
}

public class HealthHandler : MonoBehaviour
{
    // Lowers health; the unit dies at 0.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(float damage, Vector3 direction, Landfall.TABS.Unit damager, DamageType damageType)
    {
        var unit = GetComponent<Landfall.TABS.Unit>();
        if (unit.dead) return;
        unit.data.health -= damage;
        if (unit.data.health <= 0f) Die(damager);
    }

    public void Die(Landfall.TABS.Unit damager)
    {
        var unit = GetComponent<Landfall.TABS.Unit>();
        if (unit.dead) return;
        unit.dead = unit.data.Dead = true;
        unit.data.health = Mathf.Min(unit.data.health, 0f);
        Landfall.TABS.TeamSystem.Leave(unit);
    }
}

// Holds the parts of a living unit upright on the ground; once the unit is dead it lets go and the
// parts fall.
public class StandingHandler : MonoBehaviour
{
    const float Friction = 10f;
    Landfall.TABS.Unit unit;
    Rigidbody hip;
    readonly List<Rigidbody> parts = new List<Rigidbody>();
    readonly List<Vector3> offsets = new List<Vector3>();
    float hipHeight;

    void Start()
    {
        unit = GetComponent<Landfall.TABS.Unit>();
        hip = unit.data.hip;
        foreach (Rigidbody rb in GetComponentsInChildren<Rigidbody>())
            if (rb != hip) { parts.Add(rb); offsets.Add(Quaternion.Inverse(transform.rotation) * (rb.position - hip.position)); }
        hipHeight = hip.position.y - transform.position.y;
    }

    void FixedUpdate()
    {
        if (unit.dead) { enabled = false; return; }
        Vector3 p = hip.position, v = hip.velocity;
        float ground;
        // On the ground (or sunk into it) the hip stands at its height and slides to a stop;
        // above it, the unit is in the air and gravity has it.
        if (Ground(p, out ground) && p.y <= ground + hipHeight + 0.05f)
        {
            p.y = ground + hipHeight;
            if (v.y < 0f) v.y = 0f;
            v -= new Vector3(v.x, 0f, v.z) * Mathf.Clamp01(Friction * Time.fixedDeltaTime);
        }
        hip.position = p;
        hip.rotation = transform.rotation;
        hip.velocity = v;
        hip.angularVelocity = Vector3.zero;
        for (int i = 0; i < parts.Count; i++)
        {
            if (!parts[i]) continue;
            parts[i].position = p + transform.rotation * offsets[i];
            parts[i].rotation = transform.rotation;
            parts[i].velocity = v;
        }
    }

    // The highest surface below p that belongs to no unit.
    static bool Ground(Vector3 p, out float y)
    {
        y = 0f;
        RaycastHit[] hits = Physics.SphereCastAll(p + Vector3.up * 0.5f, 0.01f, Vector3.down, 50f, ~0, QueryTriggerInteraction.Ignore);
        var floor = hits.Where(h => !h.collider.GetComponentInParent<Landfall.TABS.Unit>()).OrderBy(h => h.distance).ToList();
        if (floor.Count == 0) return false;
        y = floor[0].point.y;
        return true;
    }
}

namespace Landfall.TABS
{
    public class Unit : MonoBehaviour
    {
        public DataHandler data;
        public bool dead;
        public Team Team;
        public UnitBlueprint unitBlueprint;

        public void DestroyUnit()
        {
            TeamSystem.Leave(this);
            Destroy(gameObject);
        }

        void OnDestroy() { TeamSystem.Leave(this); }
    }

    public struct UnitPoolInfo { }

    public class UnitBlueprint
    {
        static readonly Dictionary<string, UnitBlueprint> bases = new Dictionary<string, UnitBlueprint>
        {
            { "Boxer", new UnitBlueprint { Name = "Boxer", health = 1000f, cost = 100, m_props = new[] { Prefab("Boxing gloves") } } }
        };

        public string Name;
        public float health = 100f, movementSpeed = 1f, massMultiplier = 1f, sizeMultiplier = 1f, balanceMultiplier = 1f;
        public int cost;
        public Sprite sprite;
        public GameObject[] m_props = new GameObject[0];
        public float minSizeRandom = 0.9f, maxSizeRandom = 1.1f;

        // A prop template: kept out of the scene.
        static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            return go;
        }

        // One of the game's own units, by name.
        public static UnitBlueprint GetBase(string name)
        {
            UnitBlueprint b;
            return bases.TryGetValue(name, out b) ? b : null;
        }

        public UnitBlueprint Clone(string name)
        {
            var copy = (UnitBlueprint)MemberwiseClone();
            copy.Name = name;
            copy.m_props = (GameObject[])m_props.Clone();
            return copy;
        }

        public GameObject[] Spawn(Vector3 position, Quaternion rotation, Team team, float size = 1f, UnitPoolInfo? poolInfo = null)
        {
            Unit unit;
            return Spawn(position, rotation, team, out unit, size, poolInfo);
        }

        // A root with Unit, DataHandler and HealthHandler, a few ragdoll parts, the props, and a
        // StandingHandler; the unit joins its team's win group.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject[] Spawn(Vector3 position, Quaternion rotation, Team team, out Unit unit, float size = 1f, UnitPoolInfo? poolInfo = null)
        {
            var root = new GameObject(Name);
            root.transform.SetPositionAndRotation(position, rotation);
            root.transform.localScale = Vector3.one * size * sizeMultiplier * UnityEngine.Random.Range(minSizeRandom, maxSizeRandom);
            unit = root.AddComponent<Unit>();
            DataHandler data = root.AddComponent<DataHandler>();
            unit.data = data;
            unit.Team = team;
            unit.unitBlueprint = this;
            data.healthHandler = root.AddComponent<HealthHandler>();
            data.maxHealth = data.health = health;
            data.hip = data.mainRig = Part(root, "Hip", new Vector3(0f, 1f, 0f), 30f).GetComponent<Rigidbody>();
            data.hip.gameObject.AddComponent<SphereCollider>().radius = 0.15f;
            data.torso = Part(root, "Torso", new Vector3(0f, 1.4f, 0f), 35f);
            var chest = data.torso.gameObject.AddComponent<CapsuleCollider>();
            chest.radius = 0.16f;
            chest.height = 0.55f;
            data.head = Part(root, "Head", new Vector3(0f, 1.78f, 0f), 10f);
            data.head.gameObject.AddComponent<SphereCollider>().radius = 0.12f;
            data.footLeft = Part(root, "FootLeft", new Vector3(-0.14f, 0.05f, 0f), 8f);
            data.footRight = Part(root, "FootRight", new Vector3(0.14f, 0.05f, 0f), 8f);
            foreach (Transform foot in new[] { data.footLeft, data.footRight })
                foot.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.12f, 0.1f, 0.26f);
            foreach (GameObject prop in m_props)
            {
                var p = new GameObject(prop.name);
                p.transform.SetParent(data.torso, false);
                p.AddComponent<MeshRenderer>();
            }
            root.AddComponent<StandingHandler>();
            TeamSystem.Join(unit);
            return new[] { root };
        }

        Transform Part(GameObject root, string name, Vector3 at, float mass)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = at;
            go.AddComponent<Rigidbody>().mass = mass * massMultiplier;
            go.AddComponent<MeshRenderer>();
            return go.transform;
        }
    }

    public class TeamSystem
    {
        // Per team, the living units that decide the battle.
        public Dictionary<Team, List<Unit>> m_winConditionUnits = new Dictionary<Team, List<Unit>>();

        static TeamSystem Current { get { return Unity.Entities.World.Active.GetOrCreateSystem<TeamSystem>(); } }

        internal static void Join(Unit u)
        {
            List<Unit> list;
            if (!Current.m_winConditionUnits.TryGetValue(u.Team, out list)) Current.m_winConditionUnits[u.Team] = list = new List<Unit>();
            list.Add(u);
        }

        internal static void Leave(Unit u)
        {
            foreach (List<Unit> list in Current.m_winConditionUnits.Values) list.Remove(u);
        }
    }
}

namespace Landfall.TABS.GameState
{
    public enum GameState { PlacementState = 0, BattleState = 1 }

    public class GameStateManager
    {
        public GameState GameState { get; private set; }

        public void EnterBattleState() { GameState = GameState.BattleState; }
        public void EnterPlacementState() { GameState = GameState.PlacementState; }
    }
}

namespace Unity.Entities
{
    public class World
    {
        readonly Dictionary<Type, object> systems = new Dictionary<Type, object>();

        public static World Active { get; } = new World();

        /// <summary>
        /// Any class with a parameterless constructor is accepted and simply constructed, whereas
        /// Unity.Entities limits this to system types and also runs their creation callback.
        /// </summary>
        public T GetOrCreateSystem<T>() where T : new()
        {
            object s;
            if (!systems.TryGetValue(typeof(T), out s)) systems[typeof(T)] = s = new T();
            return (T)s;
        }
    }
}

// The game's services, made on first request.
public static class ServiceLocator
{
    static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

    public static T GetService<T>() where T : class, new()
    {
        object s;
        if (!services.TryGetValue(typeof(T), out s)) services[typeof(T)] = s = new T();
        return (T)s;
    }
}
