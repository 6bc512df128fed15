/*
 * Decides, once per tick, which queued commands may start for the player's current state. Commands
 * that cannot run yet and asked to wait are held in a deferred list until the player is available
 * again. Pump first serves that list, failing entries that expired and starting those the policy
 * now allows. It then takes new requests from the concurrent inbox, up to a per-tick look limit.
 * Starting and failing go through the caller's callbacks, so the gate owns only the deferred list,
 * which FailAll empties.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace TalteTor
{
    /// <summary>
    /// A command as parsed from the client. Id is null for commands the mod starts itself,
    /// ReceivedAt and TimeoutMs are TickCount milliseconds used for expiry, and Defer asks to wait
    /// for the player instead of failing.
    /// </summary>
    public sealed class Request
    {
        public string Id;
        public string Cmd;
        public Dictionary<string, object> Params;
        public string User;
        public int TimeoutMs;
        public int ReceivedAt;
        public bool Defer;
    }

    /// <summary>
    /// Reglas de entrega del canal principal.
    /// </summary>
    public sealed class FoxyGate
    {
        public const int MaxDeferred = 100;
        /// <summary>
        /// Bounds how many inbox entries one Pump dequeues, whether they start, fail or get
        /// deferred, so a long backlog is spread over several ticks.
        /// </summary>
        const int MaxLookPerTick = 20;

        readonly List<Request> deferred = new List<Request>();

        public int DeferredCount { get { return deferred.Count; } }

        public delegate void FailFn(Request r, string code, string message, string reason);

        /// <summary>
        /// Returns the number started. maxStart is shared by both phases, and canStart is asked
        /// before each start so the caller's job limit holds.
        /// </summary>
        public int Pump(
            ConcurrentQueue<Request> inbox, string state,
            int maxStart, Func<bool> canStart, Action<Request> start, FailFn fail)
        {
            int now = Environment.TickCount;
            int started = 0;

            // Lo que espera al jugador manda antes que lo nuevo.
            for (int i = 0; i < deferred.Count; )
            {
                Request d = deferred[i];
                // Subtracting TickCount values keeps the age right across wraparound; the failure
                // carries the state that kept the request waiting.
                if (now - d.ReceivedAt > d.TimeoutMs)
                {
                    deferred.RemoveAt(i);
                    fail(d, "player_unavailable", "Vencio esperando al jugador (" +
                         FoxyPolicy.StateText(state) + ")", state);
                    // No i++ here because RemoveAt shifted the next entry into slot i.
                    continue;
                }
                if (started < maxStart && FoxyPolicy.Allowed(d.Cmd, state) && canStart())
                {
                    deferred.RemoveAt(i);
                    started++;
                    start(d);
                    continue;
                }
                i++;
            }

            // Lo nuevo, hasta un limite por tick aunque la cola tenga 200 comandos.
            int considered = 0;
            // New requests only get the start budget the deferred ones left: with maxStart 4 and
            // three deferred starts, one new command can start this tick.
            while (started < maxStart && considered < MaxLookPerTick && canStart())
            {
                Request r;
                if (!inbox.TryDequeue(out r)) break;
                considered++;
                if (now - r.ReceivedAt > r.TimeoutMs)
                {
                    // The reason is null because expiring in the queue is not caused by the
                    // player's state.
                    fail(r, "expired", "Vencio en la cola", null); continue;
                }
                if (FoxyPolicy.Allowed(r.Cmd, state))
                {
                    started++;
                    start(r);
                    continue;
                }
                if (r.Defer && FoxyPolicy.CanDefer(r.Cmd))
                {
                    // Deferred requests are capped at MaxDeferred; past that they fail with
                    // queue_full instead of waiting.
                    if (deferred.Count >= MaxDeferred)
                        fail(r, "queue_full", "Demasiados comandos esperando al jugador", state);
                    else deferred.Add(r);
                    continue;
                }
                fail(r, "player_unavailable",
                     "Jugador no disponible: " + FoxyPolicy.StateText(state), state);
            }
            return started;
        }

        /// <summary>Falla todo lo que seguia esperando al jugador.</summary>
        public void FailAll(FailFn fail, string code, string message)
        {
            // Copied and cleared before any callback runs, so a callback that reaches the gate
            // sees an empty list.
            Request[] pend = deferred.ToArray();
            deferred.Clear();
            foreach (Request d in pend) fail(d, code, message, null);
        }
    }
}
