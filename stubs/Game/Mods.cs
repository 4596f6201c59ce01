// Stand-in for the ModdingForDummies mod (factions and unit templates) and the base PriviTix
// plug-in, which creates the Marvel faction once it has initialised.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Landfall.TABS;
using UnityEngine;

namespace ModdingForDummies.TABSSimp
{
    public static class Mod
    {
        public static readonly List<Faction> Factions = new List<Faction>();

        public static Faction GetFaction(string name) { return Factions.FirstOrDefault(f => f.Name == name); }

        public static Faction CreateFaction(string name, Sprite icon)
        {
            var f = new Faction { Name = name, Icon = icon };
            Factions.Add(f);
            return f;
        }
    }

    public class Faction
    {
        public string Name;
        public Sprite Icon;
        public bool Visible { get; set; } = true;
        public readonly List<UnitTemplate> Units = new List<UnitTemplate>();

        // A copy of the game's base unit under a new name; null when there is no such base.
        public UnitTemplate NewUnit(string name, string baseUnitName)
        {
            UnitBlueprint b = UnitBlueprint.GetBase(baseUnitName);
            if (b == null) return null;
            var t = new UnitTemplate { internalObject = b.Clone(name) };
            Units.Add(t);
            return t;
        }
    }

    // Each setting writes into the cloned blueprint.
    public class UnitTemplate
    {
        public UnitBlueprint internalObject;

        public string Name { get { return internalObject.Name; } }
        public float Health { get { return internalObject.health; } set { internalObject.health = value; } }
        public float Speed { get { return internalObject.movementSpeed; } set { internalObject.movementSpeed = value; } }
        public float Mass { get { return internalObject.massMultiplier; } set { internalObject.massMultiplier = value; } }
        public float Size { get { return internalObject.sizeMultiplier; } set { internalObject.sizeMultiplier = value; } }
        public float Balance { get { return internalObject.balanceMultiplier; } set { internalObject.balanceMultiplier = value; } }
        public int Cost { get { return internalObject.cost; } set { internalObject.cost = value; } }
        public Sprite Icon { get { return internalObject.sprite; } set { internalObject.sprite = value; } }
    }
}

namespace PriviTix
{
    [BepInPlugin("gallevia.privitix", "PriviTix", "1.0.0")]
    public class Launcher : BaseUnityPlugin
    {
        public static Launcher Instance;
        public bool initialized;

        void Awake() { Instance = this; }

        // Initialises on its first frame: the Marvel faction is there from then on.
        void Update()
        {
            if (initialized) return;
            if (ModdingForDummies.TABSSimp.Mod.GetFaction("Marvel") == null) ModdingForDummies.TABSSimp.Mod.CreateFaction("Marvel", null);
            initialized = true;
            Logger.LogInfo("PriviTix initialised: faction Marvel ready.");
        }
    }

    // Web hits on a unit: a shock or a hold stops it.
    public class WebStatus : MonoBehaviour
    {
        public bool Shock, Held;
    }

    // The base plug-in's marker for synthetic units; Ultron adds it to its bodies.
    public class StrangeImmunity : MonoBehaviour
    {
    }
}
