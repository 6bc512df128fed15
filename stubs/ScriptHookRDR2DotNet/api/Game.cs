// Stand-in for ScriptHookRDR2DotNet (RDR2 script host API): Script, Game, Player, Global, Model and the hash enums.
using System;

namespace RDR2
{
    public abstract class Script
    {
        public event EventHandler Tick;
        public event EventHandler Aborted;
        public int Interval { get; set; }

        /// <summary>Host side: the runner raises these.</summary>
        public void RaiseTick() => Tick?.Invoke(this, EventArgs.Empty);
        public void RaiseAborted() => Aborted?.Invoke(this, EventArgs.Empty);
    }

    public static class Game
    {
        public static Player Player { get; } = new Player();
        public static bool IsLoading { get; set; }
        public static bool IsScreenFadedOut { get; set; }
        public static string Version => "stand-in";

        // Fades are instant in this world.
        public static void FadeScreenOut(int ms) => IsScreenFadedOut = true;
        public static void FadeScreenIn(int ms) => IsScreenFadedOut = false;
        public static void DisableAllControlsThisFrame() => Host.Rec("DisableAllControlsThisFrame");
        public static Global GetGlobalPtr(int index) => new Global(index);

        /// <summary>Jenkins one-at-a-time hash of the lower-cased name.</summary>
        public static uint Joaat(string name)
        {
            uint h = 0;
            foreach (char c in name.ToLowerInvariant()) { h += c; h += h << 10; h ^= h >> 6; }
            h += h << 3; h ^= h >> 11; h += h << 15;
            return h;
        }
    }

    public sealed class Player
    {
        public int Handle => 0;
        public Ped Character => Host.Player;
        public void SetSuperJumpThisFrame() => Host.Rec("SetSuperJumpThisFrame");
    }

    public struct Global
    {
        readonly int index;
        public Global(int index) { this.index = index; }
        public int GetInt() { Host.Globals.TryGetValue(index, out int v); return v; }
        public void SetInt(int value) => Host.Globals[index] = value;
    }

    public struct Model
    {
        readonly uint hash;
        public Model(uint hash) { this.hash = hash; }
        public Model(PedHash hash) : this((uint)hash) { }

        public int Hash => (int)hash;
        // Every model but 0 is in this world; it loads when asked.
        public bool IsValid => hash != 0;
        public bool IsInCdImage => hash != 0;
        public bool IsLoaded => Host.Loaded.Contains(hash);
        public bool Request(int timeout) { if (IsValid) Host.Loaded.Add(hash); return IsLoaded; }
    }

    public enum PedHash : uint { }
    public enum VehicleHash : uint { }
    public enum WeatherType : uint { }
    public enum eAmmoType : uint { }
    public enum eRelationshipType { }

    /// <summary>Only the names the mod reads (by prefix) are given; the other weapons are plain values.</summary>
    public enum eWeapon : uint
    {
        Lasso = 2055893578, MeleeKnife = 3676417164, MeleeMachete = 680856689, MeleeHatchet = 165751297,
        ThrownDynamite = 2790107742, ThrownMolotov = 1885857703, ThrownTomahawk = 2783539927, ThrownThrowingKnives = 3530657096,
    }
}
