// Stand-in for ScriptHookVDotNet v2 (GTA V script host API): Game, Player and World over a plain world:
// flat open ground at one height, no interiors, every spot a street, and a game clock that moves when the host moves it.
using System;
using System.Collections.Generic;
using System.Linq;
using GTA.Math;
using GTA.Native;

namespace GTA
{
    public enum Relationship { Hate = 5 }
    public enum IntersectOptions { Map = 1 }
    public enum Control
    {
        Aim, Attack, Attack2, CharacterWheel, Context, ContextSecondary, Cover, Detonate, Duck, Enter, FrontendAccept, FrontendCancel,
        FrontendDown, FrontendLeft, FrontendRb, FrontendRight, FrontendUp, Jump, LookLeftRight, LookUpDown, MeleeAttack1, MeleeAttack2,
        MeleeAttackHeavy, MeleeAttackLight, MoveLeftRight, MoveUpDown, MultiplayerInfo, Phone, ReplayRecord, ReplaySnapmaticPhoto,
        ReplayStartStopRecording, ReplayStartStopRecordingSecondary, SaveReplayClip, SelectWeapon, SpecialAbility, SpecialAbilityPC,
        SpecialAbilitySecondary, Sprint, Talk, VehicleExit, VehicleHorn, VehicleRadioWheel
    }

    public struct RaycastResult
    {
        internal RaycastResult(bool hit) { DitHitAnything = hit; }
        public bool DitHitAnything { get; }
    }

    public sealed class Player
    {
        internal Player() { Character = new Ped(new Vector3(0f, 0f, World.GroundHeight)) { RelationshipGroup = World.AddRelationshipGroup("PLAYER") }; }

        public Ped Character { get; }
        public int Handle { get { return 0; } }
        public int Money { get; set; }
        public int WantedLevel { get; set; }
    }

    public static class Game
    {
        static readonly HashSet<Control> pressed = new HashSet<Control>();

        public static Player Player { get; internal set; }

        /// <summary>Host side: the controls held (and newly pressed) for the next tick.</summary>
        public static void Press(IEnumerable<Control> controls) { pressed.UnionWith(controls); }
        /// <summary>Host side: called after each tick; pressed controls are let go.</summary>
        public static void EndFrame() { pressed.Clear(); }

        public static bool IsControlPressed(int index, Control control) { return pressed.Contains(control); }
        public static bool IsControlJustPressed(int index, Control control) { return pressed.Contains(control); }
        /// <summary>Only the player's own gameplay would feel it, and nobody plays the game here.</summary>
        public static void DisableControlThisFrame(int index, Control control) { }
    }

    public static class World
    {
        public const float GroundHeight = 30f;
        public static readonly List<Entity> Entities = new List<Entity>();
        public static readonly List<Blip> Blips = new List<Blip>();
        internal static readonly HashSet<string> LoadedModels = new HashSet<string>();
        static readonly List<string> groups = new List<string>();
        static readonly HashSet<Tuple<int, int>> hate = new HashSet<Tuple<int, int>>();

        /// <summary>The in-game clock; the host moves it.</summary>
        public static DateTime CurrentDate { get; set; }
        /// <summary>Handle of the player's ped group (ped groups are counted apart from relationship groups).</summary>
        internal static int PlayerGroup { get { return 1; } }

        /// <summary>Host side, before the scripts start: an empty world with a new player on foot at the origin, and the clock at the real time.</summary>
        public static void Reset()
        {
            Entities.Clear(); Blips.Clear(); LoadedModels.Clear(); groups.Clear(); hate.Clear();
            UI.Notifications.Clear(); UI.Subtitles.Clear(); UI.Drawn.Clear(); Function.Calls.Clear(); Game.EndFrame();
            CurrentDate = DateTime.Now;
            Game.Player = new Player();
        }

        /// <summary>Host side: true when either group hates the other.</summary>
        public static bool Hates(int group, int other) { return hate.Contains(Tuple.Create(group, other)) || hate.Contains(Tuple.Create(other, group)); }

        public static int AddRelationshipGroup(string name)
        {
            if (!groups.Contains(name)) groups.Add(name);
            return groups.IndexOf(name) + 1;
        }

        public static void SetRelationshipBetweenGroups(Relationship relationship, int group1, int group2)
        {
            if (relationship == Relationship.Hate) hate.Add(Tuple.Create(group1, group2));
        }

        public static Ped CreatePed(Model model, Vector3 position) { return model.Request(0) ? new Ped(position) : null; }
        public static Vehicle CreateVehicle(Model model, Vector3 position) { return model.Request(0) ? new Vehicle(position) : null; }
        public static Blip CreateBlip(Vector3 position, float radius) { return new Blip(); }

        public static Ped[] GetAllPeds() { return Entities.OfType<Ped>().ToArray(); }
        public static Ped[] GetNearbyPeds(Vector3 position, float radius) { return Entities.OfType<Ped>().Where(p => (p.Position - position).Length() <= radius).ToArray(); }

        public static float GetGroundHeight(Vector3 position) { return GroundHeight; }
        public static float GetGroundHeight(Vector2 position) { return GroundHeight; }
        public static Vector3 GetNextPositionOnSidewalk(Vector3 position) { return new Vector3(position.X, position.Y, GroundHeight); }
        public static Vector3 GetNextPositionOnStreet(Vector3 position, bool unoccupied) { return new Vector3(position.X, position.Y, GroundHeight); }
        public static Vector3 GetSafeCoordForPed(Vector3 position, bool sidewalk) { return new Vector3(position.X, position.Y, GroundHeight); }

        /// <summary>The ground is the only surface, so only a ray that reaches it hits.</summary>
        public static RaycastResult Raycast(Vector3 source, Vector3 direction, float maxDistance, IntersectOptions options)
        {
            return new RaycastResult(source.Z >= GroundHeight && source.Z + direction.Z * maxDistance <= GroundHeight);
        }
    }
}
