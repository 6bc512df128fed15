/*
 * Holds the rules that decide what a command may do in a given player state, and the full command
 * list sent to clients. Allowed says whether a command runs now, CanDefer whether it may wait for
 * the player instead of failing, and StateText gives each state a readable text. The sets are
 * fixed and compared with ordinal, case-sensitive matching.
 */
using System;
using System.Collections.Generic;

namespace TalteTor
{
    /// <summary>
    /// Policy values that can be checked without the game running.
    /// </summary>
    public static class FoxyPolicy
    {
        /// <summary>
        /// The server rejects any command not in this list as unknown_command; several of these are
        /// still refused as unsupported when they run.
        /// </summary>
        public static readonly string[] Commands =
        {
            "ping", "status", "cleanup", "announce",
            "spawn_attackers", "monkey_killers", "npc_to_pig", "spawn_vehicle",
            "delete_player_vehicle", "set_wanted", "max_wanted", "clear_wanted",
            "explode_vehicles", "give_weapon", "remove_weapons", "heal", "ragdoll",
            "kill_player", "invincible", "super_jump", "slow_motion", "drunk", "jail",
            "black_hole", "earthquake", "meteor_shower", "fireworks", "random_teleport",
            "spawn_ramp", "koth_start", "koth_stop", "koth_reset", "koth_tp_top",
            "truck_crash", "break_vehicle", "break_vehicles", "chiliad_start",
            "chiliad_stop", "chiliad_reset", "chiliad_tp_start", "chiliad_tp_finish",
            "ramp_vehicles", "log_rain", "koth_obstacles",
            "survive_start", "survive_stop", "speedbomb_start", "speedbomb_stop", "speedbomb_limit",
            "fivestars_start", "fivestars_stop", "parkour_start", "parkour_stop",
            "parkour_back", "parkour_skip",
            "megaramp_start", "megaramp_stop", "megaramp_boost", "megaramp_car",
            "megaramp_turbo", "megaramp_obstacles",
            "zombies_start", "zombies_stop",
            "gangwar_start", "gangwar_stop", "gang_allies", "minigame_time",
            "ballas_squad", "ballas_car"
        };

        /// <summary>
        /// These run in every state, including "blocked" and "dead".
        /// </summary>
        public static readonly HashSet<string> AlwaysAllowed = new HashSet<string>(
            new[] { "ping", "status", "cleanup" }, StringComparer.Ordinal);

        /// <summary>
        /// Besides the always-allowed ones, these are the only commands that run while the player
        /// has no control.
        /// </summary>
        public static readonly HashSet<string> VisualOnly = new HashSet<string>(
            new[] { "announce", "fireworks", "heal", "clear_wanted" }, StringComparer.Ordinal);

        /// <summary>
        /// These are never deferred, even with Defer set; when the state does not allow them, they
        /// fail at once.
        /// </summary>
        public static readonly HashSet<string> NeverDefer = new HashSet<string>(
            new[] { "kill_player", "random_teleport" }, StringComparer.Ordinal);

        /// <summary>
        /// Example: "fireworks" runs with "no_control" but not with "paused"; under "blocked" only
        /// ping, status and cleanup pass.
        /// </summary>
        public static bool Allowed(string cmd, string state)
        {
            if (AlwaysAllowed.Contains(cmd) || state == "ok")
                return true;
            return state == "no_control" && VisualOnly.Contains(cmd);
        }

        public static bool CanDefer(string cmd)
        {
            // Always-allowed commands never have to wait, so they are excluded as well.
            return !NeverDefer.Contains(cmd) && !AlwaysAllowed.Contains(cmd);
        }

        public static string StateText(string state)
        {
            switch (state)
            {
                case "ok": return "listo";
                case "loading": return "cargando o pantalla en negro";
                case "paused": return "juego en pausa";
                case "cutscene": return "cinematica";
                case "switching": return "cambio de personaje";
                case "dead": return "jugador muerto o reapareciendo";
                case "arrested": return "jugador arrestado";
                case "no_control": return "jugador sin control";
                // States without a text, such as "blocked", come back unchanged; null becomes "?".
                default: return state ?? "?";
            }
        }
    }
}
