// Stand-in for ScriptHookRDR2DotNet (RDR2 script host API): RDR2.Native. Natives that only act inside the game
// are recorded in Host.Calls; those whose answers the mod reads, or that change what it reads, use Host's world.
using System;

namespace RDR2.Native
{
    public sealed class InputArgument
    {
        public readonly object Value;
        InputArgument(object value) { Value = value; }
        public static implicit operator InputArgument(int value) => new InputArgument(value);
        public static implicit operator InputArgument(float value) => new InputArgument(value);
    }

    public static class Function
    {
        public static void Call(ulong hash, params InputArgument[] args)
        {
            object[] v = Array.ConvertAll(args, a => a.Value);
            if (hash != 0xC4DC7418A44D6822) { Host.Rec("0x" + hash.ToString("X16"), v); return; }
            // START_ENTITY_FIRE. An invincible player does not catch fire.
            Host.On<Entity>((int)v[0], e => e.OnFire |= !(e == Host.Player && Host.Invincible));
        }
    }

    public static class ATTRIBUTE
    {
        public static void _SET_ATTRIBUTE_CORE_VALUE(int ped, int core, int value) => Host.On<Ped>(ped, p => p.Cores[core] = value);
    }

    public static class AUDIO
    {
        public static void SET_PED_IS_DRUNK(int ped, bool toggle) => Host.Rec("SET_PED_IS_DRUNK", ped, toggle);
    }

    public static class CAM
    {
        /// <summary>
        /// Always false here, whereas the game reports true while a fade-out is under way.
        /// </summary>
        public static bool IS_SCREEN_FADING_OUT() => false;
        public static void SHAKE_GAMEPLAY_CAM(string shakeName, float intensity) => Host.Rec("SHAKE_GAMEPLAY_CAM", shakeName, intensity);
        public static void STOP_GAMEPLAY_CAM_SHAKING(bool p0) => Host.Rec("STOP_GAMEPLAY_CAM_SHAKING", p0);
    }

    public static class CLOCK
    {
        /// <summary>
        /// Only the hour is kept and minute and second are ignored, while the game sets all three.
        /// </summary>
        public static void SET_CLOCK_TIME(int hour, int minute, int second) => Host.Hour = hour;
    }

    public static class ENTITY
    {
        public static void APPLY_FORCE_TO_ENTITY_CENTER_OF_MASS(int entity, int forceType, float x, float y, float z, bool p5, bool isDirectionRel, bool isForceRel, bool p8)
            => Host.Rec("APPLY_FORCE_TO_ENTITY_CENTER_OF_MASS", entity, forceType, x, y, z);
        public static bool DOES_ENTITY_EXIST(int entity) => Host.Get(entity) != null;
        public static int GET_ENTITY_MAX_HEALTH(int entity, bool p1) => Host.Get(entity)?.MaxHealth ?? 0;
        public static uint GET_ENTITY_MODEL(int entity) => Host.Get(entity)?.ModelHash ?? 0;
        /// <summary>
        /// The height becomes the fixed Host.Ground rather than the terrain under the entity, as it
        /// would in the game.
        /// </summary>
        public static void PLACE_ENTITY_ON_GROUND_PROPERLY(int entity, bool p1) => Host.On<Entity>(entity, e => e.Position.Z = Host.Ground);
        public static void SET_ENTITY_COLLISION(int entity, bool toggle, bool keepPhysics) => Host.Rec("SET_ENTITY_COLLISION", entity, toggle);
        public static void SET_ENTITY_COORDS(int entity, float x, float y, float z, bool xAxis, bool yAxis, bool zAxis, bool clearArea)
            => Host.On<Entity>(entity, e => e.Position = new Math.Vector3(x, y, z));
        public static void SET_ENTITY_DYNAMIC(int entity, bool toggle) => Host.Rec("SET_ENTITY_DYNAMIC", entity, toggle);
        public static void SET_ENTITY_HAS_GRAVITY(int entity, bool toggle) => Host.Rec("SET_ENTITY_HAS_GRAVITY", entity, toggle);
        public static void SET_ENTITY_HEALTH(int entity, int health, int killer) => Host.On<Entity>(entity, e => e.Health = health);
        public static void SET_ENTITY_MAX_HEALTH(int entity, int value) => Host.On<Entity>(entity, e => e.MaxHealth = value);
        public static void SET_ENTITY_ROTATION(int entity, float pitch, float roll, float yaw, int rotationOrder, bool p5)
            => Host.On<Entity>(entity, e => e.Rotation = new Math.Vector3(pitch, roll, yaw));
        public static void SET_ENTITY_VELOCITY(int entity, float x, float y, float z) => Host.Rec("SET_ENTITY_VELOCITY", entity, x, y, z);
    }

    public static class FIRE
    {
        public static void ADD_EXPLOSION(float x, float y, float z, int explosionType, float damageScale, bool isAudible, bool isInvisible, float cameraShake)
            => Host.Rec("ADD_EXPLOSION", x, y, z, explosionType);
        public static bool IS_ENTITY_ON_FIRE(int entity) => Host.Get(entity)?.OnFire ?? false;
        public static void START_SCRIPT_FIRE(float x, float y, float z, int p3, float p4, bool p5, string p6, float p7, int p8)
            => Host.Rec("START_SCRIPT_FIRE", x, y, z);
    }

    public static class GRAPHICS
    {
        public static void ANIMPOSTFX_PLAY(string effectName) => Host.Rec("ANIMPOSTFX_PLAY", effectName);
        public static void ANIMPOSTFX_STOP(string effectName) => Host.Rec("ANIMPOSTFX_STOP", effectName);
    }

    public static class HUD
    {
        public static void DISPLAY_HUD(bool toggle) => Host.Hud = toggle;
    }

    public static class LAW
    {
        public static void CLEAR_BOUNTY(int player) => Host.Bounty = 0;
        public static void CLEAR_PLAYER_PAST_CRIMES(int player) => Host.Rec("CLEAR_PLAYER_PAST_CRIMES", player);
        public static void CLEAR_WANTED_SCORE(int player) => Host.Rec("CLEAR_WANTED_SCORE", player);
        public static void SET_BOUNTY(int player, int bounty) => Host.Bounty = bounty;
    }

    public static class MISC
    {
        public static bool GET_MISSION_FLAG() => Host.Mission;
        public static void SET_TIME_SCALE(float timeScale) => Host.TimeScale = timeScale;
        public static void _FORCE_LIGHTNING_FLASH_AT_COORDS(float x, float y, float z, float p3) => Host.Rec("_FORCE_LIGHTNING_FLASH_AT_COORDS", x, y, z);
    }

    public static class MONEY
    {
        public static void _MONEY_DECREMENT_CASH_BALANCE(int amount) => Host.Cash -= amount;
        public static int _MONEY_GET_CASH_BALANCE() => Host.Cash;
        public static void _MONEY_INCREMENT_CASH_BALANCE(int amount, uint addReason) => Host.Cash += amount;
    }

    public static class PED
    {
        // Peds of groups with no relationship set are neutral (3) to each other.
        public static int GET_RELATIONSHIP_BETWEEN_PEDS(int ped1, int ped2)
            => Host.Get(ped1) is Ped a && Host.Get(ped2) is Ped b && Host.Relations.TryGetValue(Host.Pair(a.Group, b.Group), out int r) ? r : 3;
        /// <summary>
        /// Always false here; the game reports whether the ped is running away.
        /// </summary>
        public static bool IS_PED_FLEEING(int ped) => false;
        public static bool IS_PED_IN_COMBAT(int ped, int target) => Host.Get(ped) is Ped p && !p.IsDead && p.CombatTarget == target;
        public static bool IS_PED_ON_MOUNT(int ped) => Host.Get(ped) is Ped p && p.IsOnMount;
        public static void SET_BLOCKING_OF_NON_TEMPORARY_EVENTS(int ped, bool toggle) => Host.Rec("SET_BLOCKING_OF_NON_TEMPORARY_EVENTS", ped, toggle);
        public static void SET_PED_AS_GROUP_MEMBER(int ped, int groupId) => Host.Rec("SET_PED_AS_GROUP_MEMBER", ped, groupId);
        public static void SET_PED_COMBAT_ATTRIBUTES(int ped, int attributeIndex, bool enabled) => Host.Rec("SET_PED_COMBAT_ATTRIBUTES", ped, attributeIndex, enabled);
        public static void SET_PED_FLEE_ATTRIBUTES(int ped, int attributeFlags, bool enable) => Host.Rec("SET_PED_FLEE_ATTRIBUTES", ped, attributeFlags, enable);
        public static void SET_PED_GRAVITY(int ped, bool toggle) => Host.Rec("SET_PED_GRAVITY", ped, toggle);
        public static void SET_PED_KEEP_TASK(int ped, bool toggle) => Host.Rec("SET_PED_KEEP_TASK", ped, toggle);
        public static void SET_PED_RELATIONSHIP_GROUP_HASH(int ped, uint hash) => Host.On<Ped>(ped, p => p.Group = hash);
        public static void SET_PED_TO_RAGDOLL(int ped, int timeMin, int timeMax, int ragdollType, bool abortIfInjured, bool abortIfDead, string ragdollBlockingFlags)
            => Host.Rec("SET_PED_TO_RAGDOLL", ped, timeMin);
        public static void _EQUIP_META_PED_OUTFIT_PRESET(int ped, int presetId, bool p2) => Host.Rec("_EQUIP_META_PED_OUTFIT_PRESET", ped, presetId);
        public static void _SET_PED_DRUNKNESS(int ped, bool p1, float p2) => Host.Rec("_SET_PED_DRUNKNESS", ped, p1);
        public static void _SET_PED_PROMPT_NAME(int ped, string name) => Host.Rec("_SET_PED_PROMPT_NAME", ped, name);
        public static void _SET_PED_SCALE(int ped, float scale) => Host.On<Ped>(ped, p => p.Scale = scale);
        public static void _SET_RANDOM_OUTFIT_VARIATION(int ped, bool p1) => Host.Rec("_SET_RANDOM_OUTFIT_VARIATION", ped);
        public static void _UPDATE_PED_VARIATION(int ped, bool p1, bool p2, bool p3, bool p4, bool p5) => Host.Rec("_UPDATE_PED_VARIATION", ped);
    }

    public static class PLAYER
    {
        // The player's group is told by the player's index.
        public static int GET_PLAYER_GROUP(int player) => player;
        public static void SET_PLAYER_INVINCIBLE(int player, bool toggle) => Host.Invincible = toggle;
        /// <summary>
        /// The player argument is ignored and only Host.Player's model hash changes, whereas the
        /// game swaps the player's model.
        /// </summary>
        public static void SET_PLAYER_MODEL(int player, uint model, bool p2) => Host.Player.ModelHash = model;
    }

    public static class STREAMING
    {
        public static void REQUEST_COLLISION_AT_COORD(float x, float y, float z) => Host.Rec("REQUEST_COLLISION_AT_COORD", x, y, z);
    }

    public static class TASK
    {
        public static void TASK_COMBAT_PED(int ped, int targetPed, int p2, int p3) => Host.On<Ped>(ped, p => p.CombatTarget = targetPed);
        public static void TASK_LASSO_PED(int ped, int targetPed) => Host.Rec("TASK_LASSO_PED", ped, targetPed);
    }

    public static class WEAPON
    {
        public static void REMOVE_ALL_PED_WEAPONS(int ped, bool p1, bool p2) => Host.On<Ped>(ped, p => p.Weapons.Held.Clear());
        public static void _ADD_AMMO_TO_PED_BY_TYPE(int ped, uint ammoType, int amount, uint addReason)
            => Host.On<Ped>(ped, p => { p.Weapons.ByType.TryGetValue(ammoType, out int n); p.Weapons.ByType[ammoType] = n + amount; });
        public static void _REMOVE_ALL_PED_AMMO(int ped) => Host.On<Ped>(ped, p =>
        {
            p.Weapons.ByType.Clear();
            foreach (uint w in new System.Collections.Generic.List<uint>(p.Weapons.Held.Keys)) p.Weapons.Held[w] = 0;
        });
    }
}
