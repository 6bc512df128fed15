/*
 * Holds the configuration and shared state for the shrapnel scripts. The constructor reads
 * scripts\Shrapnel.ini into static fields and falls back to the given defaults when a key is
 * absent. The other scripts read those fields every tick. ProjectileShrapnel iterates the two
 * enums to query projectiles and explosions. projPOS and projShrapnelTimer carry the explosion
 * point and its start time from ProjectileShrapnel to Shrapnel.
 */
using GTA;
using GTA.Math;
using GTA.UI;
using System;
using System.Diagnostics;

public class Setup : Script
{
    /// <summary>
    /// Explosion type numbers passed to IS_EXPLOSION_IN_SPHERE; each member is tested against each
    /// tracked projectile every tick, so every added member adds one native call per projectile.
    /// </summary>
    public enum Explosions
    {
        EXPLOSION_GRENADE = 0,
        EXPLOSION_GRENADELAUNCHER = 1,
        EXPLOSION_STICKYBOMB = 2,
        EXPLOSION_ROCKET = 4,
        EXPLOSION_TANKSHELL = 5,
        EXPLOSION_TANKER = 31,
        EXPLOSION_PLANE_ROCKET = 32,
        EXPLOSION_VEHICLE_BULLET = 33,
        EXPLOSION_FIREWORK = 38,
        EXPLOSION_PROXMINE = 40,
        EXPLOSION_PIPEBOMB = 43,
    }
    /// <summary>
    /// Weapon hashes given to the projectile-distance natives; the uint base is needed because
    /// several values exceed the int range.
    /// </summary>
    public enum ProjectileWeapons : uint
    {
        WEAPON_GRENADE = 2481070269,
        WEAPON_STICKYBOMB = 741814745,
        WEAPON_RPG = 2982836145,
        WEAPON_GL = 2726580491,
        WEAPON_HOMING = 1672152130,
        WEAPON_PIPEBOMB = 3125143736,
        WEAPON_PROXMINE = 2874559379,
        WEAPON_FIREWORK = 2138347493,
    }
    /// <summary>
    /// Selectable bullet types; values are cast directly to the library's WeaponHash, so each
    /// number must be a weapon hash the game accepts.
    /// </summary>
    public enum WeaponHash : uint
    {
        pistol = 453432689,
        pistol_mk2 = 3219281620,
        combatpistol = 1593441988,
        appistol = 584646201,
        stungun = 911657153,
        pistol50 = 2578377531,
        snspistol = 3218215474,
        snspistol_mk2 = 2285322324,
        heavypistol = 3523564046,
        vintagepistol = 137902532,
        flaregun = 1198879012,
        marksmanpistol = 3696079510,
        revolver = 3249783761,
        revolver_mk2 = 3415619887,
        doubleaction = 2548703416,
        raypistol = 2939590305,
        ceramicpistol = 727643628,
        navyrevolver = 2441047180,
        gadgetpistol = 1470379660,
        microsmg = 324215364,
        smg = 736523883,
        smg_mk2 = 2024373456,
        assaultsmg = 4024951519,
        combatpdw = 171789620,
        machinepistol = 3675956304,
        minismg = 3173288789,
        raycarbine = 1198256469,
        assaultrifle = 3220176749,
        assaultrifle_mk2 = 961495388,
        carbinerifle = 2210333304,
        carbinerifle_mk2 = 4208062921,
        advancedrifle = 2937143193,
        specialcarbine = 3231910285,
        specialcarbine_mk2 = 2526821735,
        bullpuprifle = 2132975508,
        bullpuprifle_mk2 = 2228681469,
        compactrifle = 1649403952,
        mg = 2634544996,
        combatmg = 2144741730,
        combatmg_mk2 = 3686625920,
        gusenberg = 1627465347,
        sniperrifle = 100416529,
        heavysniper = 205991906,
        heavysniper_mk2 = 177293209,
        marksmanrifle = 3342088282,
        marksmanrifle_mk2 = 1785463520,
        rpg = 2982836145,
        grenadelauncher = 2726580491,
        grenadelauncher_smoke = 1305664598,
        minigun = 1119849093,
        firework = 2138347493,
        railgun = 1834241177,
        hominglauncher = 1672152130,
        compactlauncher = 125959754
    }

    /// <summary>
    /// Explosion point written by ProjectileShrapnel and used as the origin of every shrapnel
    /// bullet.
    /// </summary>
    public static Vector3 projPOS;
    /// <summary>
    /// Reset and started at each detected explosion; Shrapnel fires while it runs and less than
    /// shrapnelTimer has elapsed, then stops it.
    /// </summary>
    public static Stopwatch projShrapnelTimer = new Stopwatch();
    public static Stopwatch vehicleShrapnelTimer = new Stopwatch();
    /// <summary>
    /// Bullets fired on each tick inside the window, so the total count grows with both this and
    /// shrapnelTimer.
    /// </summary>
    public static int shrapnelAmount;
    /// <summary>
    /// Window length in milliseconds, compared against the stopwatch's ElapsedMilliseconds.
    /// </summary>
    public static int shrapnelTimer;
    /// <summary>
    /// Damage is drawn with Random.Next(min, max), whose upper bound is exclusive: the defaults 45
    /// and 100 give 45 to 99.
    /// </summary>
    public static int shrapnelDamageMin;
    public static int shrapnelDamageMax;
    /// <summary>
    /// Passed to World.ShootBullet as the bullet speed; defaults to -1.
    /// </summary>
    public static float shrapnelSpeed;
    public static WeaponHash bulletType;

    public Setup()
    {
        ScriptSettings settings = ScriptSettings.Load("scripts\\Shrapnel.ini");
        shrapnelAmount = settings.GetValue<int>("OPTIONS", "Shrapnel Amount (If increasing, 'Shrapnel Timer' may also need to be increased):", 10);
        shrapnelTimer = settings.GetValue<int>("OPTIONS", "Shrapnel Timer (Timer for how long shrapnel can be fired. This is the time the shrapnel shoots after the explosion):", 100);
        shrapnelDamageMin = settings.GetValue<int>("OPTIONS", "Minimum Amount Of Damage Caused By Shrapnel:", 45);
        shrapnelDamageMax = settings.GetValue<int>("OPTIONS", "Maximum Amount Of Damage Caused By Shrapnel:", 100);
        shrapnelSpeed = settings.GetValue<float>("OPTIONS", "Shrapnel Speed (Mainly for projectiles):", -1.0f);
        bulletType = settings.GetValue<WeaponHash>("OPTIONS", "Bullet Type (Use the list provided to choose the bullet type):", WeaponHash.pistol);
    }
}
