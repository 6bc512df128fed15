/*
 * Polls a command file on the game's tick, turns each new line into an in-game effect on the
 * player, nearby characters or the world, and records the last handled id in an output file so the
 * writing program knows what was consumed. A line has the form id|action|data|name|#, and any id
 * at or below the last handled one is skipped. Timed effects live in temporales: CorrerTemporales
 * runs their per-frame action and then their end action. Spawned entities are tracked in creados
 * and deleted on expiry or at the caps, and hostile spawns in bravos are re-ordered to attack
 * every 1.5 s. Every 2 s a heartbeat file gets version|state, and a timestamped log records what
 * happened.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using RDR2;
using RDR2.Math;
using RDR2.Native;
using RDR2.UI;
using Native = RDR2.Native;

namespace FoxyRDR2
{
    // Foxy para RDR2, lado del juego: lee las ordenes que otro programa deja en
    // un archivo y las hace dentro de RDR2.
    public class Mod : Script
    {
        /// <summary>
        /// Written into every heartbeat and into the first log line, so the other program can see
        /// which build is running.
        /// </summary>
        public const string Version = "0.2.6";

        /// <summary>
        /// Minimum gap between reads of the command file. AlTick compares Environment.TickCount
        /// against leerEn with this value.
        /// </summary>
        private const int LeerCadaMs = 100;
        private const int LatidoCadaMs = 2000;
        /// <summary>
        /// With a cap of 6, a file holding ten new lines is worked off over two reads about 100 ms
        /// apart, because the rest keep ids above hecho.
        /// </summary>
        private const int MaxPorVuelta = 6;     // ordenes por cada lectura
        /// <summary>
        /// Crear and Lluvia delete one older non-vehicle creation once this many live ones exist.
        /// The prop made by Ufo also counts as a non-vehicle.
        /// </summary>
        private const int MaxPeds = 14;         // personajes a la vez que crea Foxy
        /// <summary>
        /// Vehiculo enforces this cap separately, through the vehiculos flag of LimpiarCreados.
        /// </summary>
        private const int MaxVehiculos = 4;
        /// <summary>
        /// Lifetime given by Crear and Vehiculo. Lluvia uses 60 s and Ufo uses 45 s instead.
        /// </summary>
        private const int VidaCreadoMs = 300000; // lo que cree y no borre el efecto: 5 min
        /// <summary>
        /// Radius in meters used by Cercanos and VoltearVehiculos to decide what counts as nearby.
        /// </summary>
        private const float RadioCerca = 45f;

        // Variables globales del juego
        private const int GlobalPed = 35;
        /// <summary>
        /// Together with GlobalPed and GlobalModeloB, this is read and rewritten only by
        /// PonerModelo, and only when all three matched the player before the swap.
        /// </summary>
        private const int GlobalModeloA = 79;
        private const int GlobalModeloB = 1935632;
        /// <summary>
        /// Read by Honor, which refuses to write it unless the current value lies between -240 and
        /// 240.
        /// </summary>
        private const int GlobalHonor = 1347633;

        /// <summary>
        /// Resolved in the constructor. All four file paths below are built from it.
        /// </summary>
        private readonly string dir;
        /// <summary>
        /// Entrada is read, salida receives the last handled id, vivo receives the heartbeat, and
        /// the log is truncated on load and appended to by Anotar.
        /// </summary>
        private readonly string fEntrada, fSalida, fVivo, fLog;

        /// <summary>
        /// Lines are compared against this with &lt;=, so ids must rise in file order. A lower id
        /// placed after a higher one is never run.
        /// </summary>
        private int hecho;          // id de la ultima orden que ya se hizo (0 = ninguna)
        /// <summary>
        /// Each of these three holds the Environment.TickCount value of the last run of its step in
        /// AlTick.
        /// </summary>
        private int leerEn;
        private int latidoEn;
        private int limpiarEn;
        /// <summary>
        /// Counts lines written by Anotar in this session, for its cap.
        /// </summary>
        private int lineasLog;
        /// <summary>
        /// TickCount at which the current aviso text expires.
        /// </summary>
        private int avisoHasta;
        /// <summary>
        /// Relationship group hash created lazily by HacerEnemigo. A value of 0 means it has not
        /// been made yet. grupoAmigo works the same way in HacerAmigo.
        /// </summary>
        private uint grupoEnemigo;
        private uint grupoAmigo;
        /// <summary>
        /// True while Ceguera is running. It lets Estado ignore a faded-out screen that this code
        /// caused itself, so commands are not refused as "menu".
        /// </summary>
        private bool ciego;
        /// <summary>
        /// Player model saved by the first Transformar. A value of 0 means no restore is pending.
        /// Because the model is only saved while this is 0, a second transformation still returns
        /// to the human model.
        /// </summary>
        private uint modeloOriginal;
        /// <summary>
        /// TickCount of the last AzuzarBravos run.
        /// </summary>
        private int bravosEn;
        /// <summary>
        /// Active timed effects, at most one per id, as enforced by Poner.
        /// </summary>
        private readonly List<Temporal> temporales = new List<Temporal>();
        /// <summary>
        /// Spawned entities in creation order. LimpiarCreados relies on that order to delete the
        /// oldest first.
        /// </summary>
        private readonly List<Creado> creados = new List<Creado>();
        /// <summary>
        /// Hostile characters that AzuzarBravos keeps pushing back into combat. Dead or missing
        /// ones drop out of the list there.
        /// </summary>
        private readonly List<Ped> bravos = new List<Ped>();  // los que deben seguir atacando
        private readonly Random azar = new Random();

        /// <summary>
        /// Current subtitle text. DibujarAviso clears it to an empty string once it expires.
        /// </summary>
        private string aviso = "";
        /// <summary>
        /// Last diagnostic line logged by Estado, so a new line is only logged when the state
        /// changes.
        /// </summary>
        private string detalleAnotado = "";

        /// <summary>
        /// The constructor resolves the folder, skips commands already waiting, starts a fresh log
        /// and hooks the tick and abort events.
        /// </summary>
        public Mod()
        {
            // Fallback path, kept if the lookup below throws.
            dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "foxy");
            try
            {
                // Trailing separators are trimmed so GetFileName yields the last folder. A base of
                // "...\scripts\" gives "scripts" and the folder "...\scripts\foxy"; any other base
                // gets "scripts\foxy" appended.
                string basedir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
                dir = string.Equals(Path.GetFileName(basedir), "scripts",
                                    StringComparison.OrdinalIgnoreCase)
                    ? Path.Combine(basedir, "foxy")
                    : Path.Combine(basedir, "scripts", "foxy");
            }
            catch { /* nos quedamos con el de arriba */ }

            fEntrada = Path.Combine(dir, "foxy_entrada.txt");
            fSalida = Path.Combine(dir, "foxy_salida.txt");
            fVivo = Path.Combine(dir, "foxy_vivo.txt");
            fLog = Path.Combine(dir, "FoxyRDR2.log");

            // Errors are ignored. If the folder cannot be made, Leer returns "" and nothing runs.
            try { Directory.CreateDirectory(dir); } catch { }

            // Las ordenes que ya estaban escritas antes de cargar no se hacen.
            hecho = UltimoIdPendiente();
            // Writing the starting id tells the other program that earlier lines count as
            // consumed. Nothing is written when the file has no complete line and no previous id.
            if (hecho > 0) Escribir(fSalida, hecho.ToString(CultureInfo.InvariantCulture));
            // Empties the log at every load. lineasLog also starts at 0 here.
            try { File.WriteAllText(fLog, "", new UTF8Encoding(false)); } catch { }
            Anotar("FoxyRDR2 " + Version + " cargado. Carpeta: " + dir);

            // Interval is set to 0, so AlTick runs as often as the host allows. All pacing comes
            // from the timestamps compared inside AlTick.
            Tick += AlTick;
            Aborted += AlAbortar;
            Interval = 0;
        }

        // ------------------------------------------------------------ bucle ---

        private void AlTick(object sender, EventArgs e)
        {
            // TickCount is an int and can wrap. Each check below also fires when ahora < the
            // stored time, so a wrap triggers a run instead of stalling for weeks.
            int ahora = Environment.TickCount;

            // Timed effects run first and on every tick, because actions such as super jump or
            // disabling controls only last one frame.
            try { CorrerTemporales(ahora); }
            catch (Exception x) { Anotar("temporales: " + x.Message); }

            // Each step sits in its own try block, so one failure does not stop the heartbeat or
            // the command reading.
            try { DibujarAviso(ahora); }
            catch { }
            try { DibujarNombres(); } catch { }

            // latidoEn starts at 0, so the first tick writes the heartbeat at once. The content
            // is, for example, "0.2.6|partida".
            if (ahora - latidoEn >= LatidoCadaMs || ahora < latidoEn)
            {
                latidoEn = ahora;
                try { Escribir(fVivo, Version + "|" + Estado()); } catch { }
            }

            // LeerOrdenes only runs here, from the game's tick, so every native call it makes runs
            // on the script thread.
            if (ahora - leerEn >= LeerCadaMs || ahora < leerEn)
            {
                leerEn = ahora;
                try { LeerOrdenes(); }
                catch (Exception x) { Anotar("leer: " + x.Message); }
            }

            // Every 1.5 s, hostile creations that stopped fighting get their orders again.
            if (ahora - bravosEn >= 1500 || ahora < bravosEn)
            {
                bravosEn = ahora;
                try { AzuzarBravos(); } catch { }
            }

            // Routine cleanup with forzar 0, so only expired or vanished entities are removed.
            if (ahora - limpiarEn >= 5000 || ahora < limpiarEn)
            {
                limpiarEn = ahora;
                try { LimpiarCreados(ahora, false); } catch { }
            }
        }

        // Al cerrar el script: no se quedan efectos colgados y se borra lo creado.
        private void AlAbortar(object sender, EventArgs e)
        {
            // On abort, every end action runs, so scale, time scale, HUD, gravity, model and
            // screen fade are put back before the list is cleared.
            try
            {
                foreach (Temporal t in temporales)
                {
                    try { if (t.AlTerminar != null) t.AlTerminar(); } catch { }
                }
                temporales.Clear();
            }
            catch { }
            try { LimpiarCreados(0, true); } catch { }
            // The heartbeat reports "menu" so the other program stops treating the game as ready.
            try { Escribir(fVivo, Version + "|menu"); } catch { }
        }

        // --------------------------------------------------------- utilidades ---

        private Ped Yo()
        {
            // Returns null when there is no live character or when the query throws, and every
            // caller checks for null.
            try
            {
                Ped p = Game.Player.Character;
                return p != null && p.Exists() ? p : null;
            }
            catch { return null; }
        }

        // Una pregunta al juego: "si", "no" o el error, para que quede en el log.
        private string Senal(Func<bool> f)
        {
            // Exceptions become text instead of escaping, so Estado can keep going and log the
            // reason.
            try { return f() ? "si" : "no"; }
            catch (Exception x) { return "error(" + x.GetType().Name + ": " + x.Message + ")"; }
        }

        // "partida" / "menu" / "muerto". Se guarda un resultado por pregunta.
        private string Estado()
        {
            // Any of these three questions may come back as "error(...)". A failed player check
            // gives hay != "si" and so "menu", while a failed loading or fade check does not force
            // "menu".
            string load = Senal(() => Game.IsLoading);
            string fade = Senal(() => Game.IsScreenFadedOut);
            string hay = Senal(() => Yo() != null);

            // For example: loading "no", faded "si" with ciego true, player "si" gives "partida".
            // The same values with ciego false give "menu".
            string estado = (load == "si" || (fade == "si" && !ciego) || hay != "si")
                ? "menu" : "partida";

            string muerto = Senal(() => { Ped m = Yo(); return m != null && m.IsDead; });
            // "muerto" is only reported over "partida". A dead player during loading still counts
            // as "menu".
            if (estado == "partida" && muerto == "si") estado = "muerto";

            string diag = "estado=" + estado + " carga=" + load + " negro=" + fade
                        + " jugador=" + hay + " muerto=" + muerto;
            // Called from the heartbeat and from each Ejecutar, so logging only on change keeps
            // the log from filling up.
            if (diag != detalleAnotado) { detalleAnotado = diag; Anotar(diag); }
            return estado;
        }

        // El id mas alto entre lo que ya esta escrito en el archivo de ordenes y
        // lo ultimo hecho.
        private int UltimoIdPendiente()
        {
            // Applies the same "|#" filter as LeerOrdenes, so half-written lines without the
            // terminator are not counted.
            int alto = 0;
            string entrada = Leer(fEntrada), lin;
            foreach (string l in entrada.Split('\n'))
            {
                lin = l.Trim();
                if (!lin.EndsWith("|#", StringComparison.Ordinal)) continue;
                int id;
                if (int.TryParse(lin.Split('|')[0], NumberStyles.Integer,
                                 CultureInfo.InvariantCulture, out id) && id > alto)
                    alto = id;
            }
            int salida;
            if (int.TryParse(Leer(fSalida).Trim(), NumberStyles.Integer,
                             CultureInfo.InvariantCulture, out salida) && salida > alto)
                alto = salida;
            return alto;
        }

        // ------------------------------------------------------------ ordenes ---

        private void LeerOrdenes()
        {
            // The whole file is read on every pass and is not emptied here. Lines already handled
            // are filtered out by their id.
            string texto = Leer(fEntrada);
            if (texto.Length == 0) return;

            int hechasEsta = 0;
            foreach (string l in texto.Split('\n'))
            {
                string lin = l.Trim();
                // A line counts as complete only once it ends in "|#", so a line still being
                // written is left for a later pass.
                if (!lin.EndsWith("|#", StringComparison.Ordinal)) continue;

                string[] p = lin.Split('|');
                // "12|tumbar|5||#" splits into five parts, with the final "#" as the fifth, so
                // this is the shortest line accepted.
                if (p.Length < 5) continue;
                int id;
                if (!int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) continue;
                if (id <= hecho) continue;
                // The loop breaks before advancing hecho, so the line that hit the cap is read
                // again next time.
                if (hechasEsta >= MaxPorVuelta) break;   // el resto en la siguiente vuelta
                hechasEsta++;
                // hecho moves forward before the command runs, so a command that throws is not
                // tried again.
                hecho = id;

                string accion = p[1].Trim().ToLowerInvariant();
                string dato = p[2].Trim();
                string nombre = p[3].Trim();
                try
                {
                    string r = Ejecutar(accion, dato, nombre);
                    Anotar(id + " " + accion + (dato.Length > 0 ? " " + dato : "") + " [" + nombre + "] -> " + r);
                }
                catch (Exception x)
                {
                    // Una orden que falla se marca hecha igualmente y el motivo queda en el log.
                    Anotar(id + " NO SE HIZO " + accion + " " + dato + ": " + x.Message);
                }
            }

            // salida is rewritten only when at least one command was handled in this pass.
            if (hechasEsta > 0)
                Escribir(fSalida, hecho.ToString(CultureInfo.InvariantCulture));
        }

        // Devuelve lo que se hizo, para el log.
        private string Ejecutar(string accion, string dato, string nombre)
        {
            // ping needs no game state, so the other program can check the link even from the
            // menu.
            if (accion == "ping") return "pong";

            Ped yo = Yo();
            // Estado also rejects a screen faded out by Desmayo, because ciego stays false then.
            if (yo == null || Estado() == "menu") throw new Fallo("no hay partida (menu, cargando o cinematica)");

            // A notice is still allowed while the player is dead. Every action below needs a
            // living player.
            if (accion == "aviso")
                return Aviso(dato, nombre);

            if (yo.IsDead) throw new Fallo("el jugador esta muerto");

            // Hasta dos palabras: "normal", "gigante" o, en los que llevan cantidad,
            // "gigante 45".
            string[] partes = dato.ToLowerInvariant()
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // "gigante 45" gives cual "gigante" and extra "45". An empty dato gives "" for both,
            // so Entero falls back to its defaults.
            string cual = partes.Length > 0 ? partes[0] : "";
            string extra = partes.Length > 1 ? partes[1] : "";

            // Each case returns a short text for the log line. Unknown words throw, and
            // LeerOrdenes records them as not done.
            switch (accion)
            {
                // ---- cosas que les pasan al jugador ----
                case "matar": yo.Kill(); return "muerto";
                // Entero clamps the seconds: "99" becomes 30 and then 30000 ms, while "abc"
                // becomes 3 s.
                case "tumbar":
                    Tumbar(yo, Entero(cual, 3, 1, 30) * 1000);
                    return "al suelo";
                // The ragdoll comes first, so the upward velocity lifts a loose body.
                case "lanzar":
                    Tumbar(yo, 4000);
                    Native.ENTITY.SET_ENTITY_VELOCITY(yo.Handle, 0f, 0f, 22f);
                    return "por los aires";
                case "borracho":
                    return Borracho(yo, Entero(cual, 30, 5, 180));
                case "fuego":
                    return EnLlamas(yo);
                case "rayo":
                    { Vector3 p = yo.Position + yo.ForwardVector * 3f;
                      // The flash is placed 3 m ahead of the player. The explosion in the next
                      // case is placed 6 m ahead.
                      Native.MISC._FORCE_LIGHTNING_FLASH_AT_COORDS(p.X, p.Y, p.Z, -1f);
                      return "rayo"; }
                case "explosion":
                    { Vector3 p = yo.Position + yo.ForwardVector * 6f;
                      Native.FIRE.ADD_EXPLOSION(p.X, p.Y, p.Z, 27, 1f, true, false, 1f);
                      return "explosion"; }
                case "quitararmas":
                    Native.WEAPON.REMOVE_ALL_PED_WEAPONS(yo.Handle, true, true);
                    return "sin armas";
                case "sinmunicion":
                    Native.WEAPON._REMOVE_ALL_PED_AMMO(yo.Handle);
                    return "sin municion";

                // ---- cosas que aparecen ----
                case "banda":
                    return Banda(yo, cual, Entero(extra, 3, 1, 6), nombre);
                case "especial":
                    return Especial(yo, cual, nombre);
                case "zombis":
                    return Zombis(yo, Entero(cual, 4, 1, 6), nombre);
                case "rayos":
                    return Rayos(yo, cual);
                case "nuclear":
                    return Nuclear(yo);
                case "ufo":
                    return Ufo(yo);
                case "singravedad":
                    return SinGravedad(yo, Entero(cual, 8, 3, 20));
                case "transformar":
                    return Transformar(yo, cual, Entero(extra, 20, 5, 120));

                // ---- mas cosas del jugador ----
                case "honor":
                    return Honor(cual);
                case "municion":
                    return Municion(yo);
                case "todasarmas":
                    return TodasArmas(yo);
                case "ceguera":
                    return Ceguera(Entero(cual, 10, 2, 120));
                case "agotar":
                    Nucleos(yo, 0);
                    return "nucleos vacios";
                case "casimuerto":
                    Nucleos(yo, 0);
                    Native.ENTITY.SET_ENTITY_HEALTH(yo.Handle, 1, 0);
                    return "casi muerto";
                case "curar":
                    Nucleos(yo, 100);
                    Native.ENTITY.SET_ENTITY_HEALTH(yo.Handle, Native.ENTITY.GET_ENTITY_MAX_HEALTH(yo.Handle, false), 0);
                    return "curado";
                case "invencible":
                    return Invencible(Entero(cual, 30, 5, 180));
                case "camaralenta":
                    return CamaraLenta(Entero(cual, 10, 3, 60));
                case "supersalto":
                    return SuperSalto(Entero(cual, 30, 5, 180));
                case "congelar":
                    return Congelar(Entero(cual, 5, 1, 20));
                case "sinhud":
                    return SinHud(Entero(cual, 30, 5, 180));
                case "desmayo":
                    return Desmayo(yo);
                case "tamano":
                    return Tamano(yo, cual, Entero(extra, 30, 5, 180));
                case "teletransporte":
                    return Teletransporte(yo, cual);
                case "dinero":
                    return Dinero(Entero(cual, 0, -9999, 9999));
                case "recompensa":
                    // The amount is clamped to 0..9999 and multiplied by 100: "50" becomes 5000.
                    // Dinero uses the same ×100 scale.
                    Native.LAW.SET_BOUNTY(Game.Player.Handle, Entero(cual, 100, 0, 9999) * 100);
                    return "recompensa puesta";
                case "perdon":
                    Native.LAW.CLEAR_BOUNTY(Game.Player.Handle);
                    Native.LAW.CLEAR_WANTED_SCORE(Game.Player.Handle);
                    Native.LAW.CLEAR_PLAYER_PAST_CRIMES(Game.Player.Handle);
                    return "sin recompensa";
                case "arma":
                    return Arma(yo, cual);
                case "caballo":
                    // Made with enemigo false and not added to bravos, so it does not attack.
                    Crear((PedHash)2030804811u, Delante(yo, 4f), false, nombre);
                    return "caballo";
                case "vehiculo":
                    return Vehiculo(yo, cual);

                // ---- cosas que les pasan a los malos ----
                case "enemigos":
                    return Enemigos(yo, Entero(cual, 3, 1, 6), nombre);
                case "jefe":
                    return Jefe(yo, nombre);
                case "animal":
                    return Animal(yo, cual, Entero(extra, 1, 1, 4), nombre);
                case "mascota":
                    return Mascota(yo, cual, nombre);
                case "lluvia":
                    return Lluvia(yo, cual, nombre);
                case "todosatacan":
                    return TodosAtacan(yo);

                // ---- a todos los que estan cerca ----
                case "todosalsuelo":
                    { int n = 0; foreach (Ped p in Cercanos(yo)) { Tumbar(p, 6000); n++; } return n + " al suelo"; }
                // Ragdoll first, then a 25 m/s upward velocity, for each of up to 30 nearby
                // characters from Cercanos.
                case "peatonesalcielo":
                    { int n = 0; foreach (Ped p in Cercanos(yo)) { Tumbar(p, 6000); Native.ENTITY.SET_ENTITY_VELOCITY(p.Handle, 0f, 0f, 25f); n++; } return n + " por los aires"; }
                case "peatonesgigantes":
                    return PeatonesGigantes(yo, Entero(cual, 30, 5, 180));
                case "voltearvehiculos":
                    return VoltearVehiculos(yo);

                // ---- de la partida ----
                case "terremoto":
                    return Terremoto(Entero(cual, 10, 3, 30));
                case "clima":
                    return Clima(cual);
                case "hora":
                    return Hora(cual);

                default:
                    throw new Fallo("accion desconocida");
            }
        }

        /// <summary>
        /// If the call with a null last argument throws, it is retried with an empty string.
        /// </summary>
        private static void Tumbar(Ped p, int ms)
        {
            try { Native.PED.SET_PED_TO_RAGDOLL(p.Handle, ms, ms, 0, true, true, null); }
            catch { Native.PED.SET_PED_TO_RAGDOLL(p.Handle, ms, ms, 0, true, true, ""); }
        }

        // Prende el cuerpo.
        private static void Prender(int handle)
        {
            // Calls a native directly by its numeric hash, passing the handle and three fixed
            // arguments. Callers wrap it or let it throw.
            Function.Call(14185340575494793250ul, handle, 1f, 0, 0);
        }

        // Se prende al jugador y, si no arde, se vuelve a intentar cada poco.
        private string EnLlamas(Ped yo)
        {
            // The first attempt happens right away, and PedFireTicker retries start 500 ms later.
            // The 4 s window leaves room for the six retries at that spacing.
            PedFireTicker fuego = new PedFireTicker();
            fuego.Owner = this;
            Prender(yo.Handle);
            fuego.intentos = 0;
            fuego.siguiente = Environment.TickCount + 500;
            Poner("fuego", 4, fuego.Burn, null);
            return "en llamas";
        }

        /// <summary>
        /// Sets all three core indices, 0 to 2, to the same value. The commands use 0 to empty them
        /// and 100 to fill them.
        /// </summary>
        private static void Nucleos(Ped p, int valor)
        {
            for (int i = 0; i < 3; i++)
                Native.ATTRIBUTE._SET_ATTRIBUTE_CORE_VALUE(p.Handle, i, valor);
        }

        /// <summary>
        /// Poner is called before the effect is applied, so if the unguarded drunkenness call
        /// throws, the reset is still queued and runs at expiry.
        /// </summary>
        private string Borracho(Ped yo, int seg)
        {
            int h = yo.Handle;
            // El fin vuelve a buscar al jugador por si el personaje cambio, y cada
            // reset tolera error por su cuenta.
            Poner("borracho", seg, null, () =>
            {
                Ped n = Yo();
                // The handle taken at the start is used only when Yo finds no character at the
                // end.
                int p = n != null ? n.Handle : h;
                try { Native.PED._SET_PED_DRUNKNESS(p, false, 0f); } catch { }
                try { Native.AUDIO.SET_PED_IS_DRUNK(p, false); } catch { }
                try { Native.CAM.STOP_GAMEPLAY_CAM_SHAKING(true); } catch { }
                try { Native.GRAPHICS.ANIMPOSTFX_STOP("PlayerDrunk01"); } catch { }
            });
            Native.PED._SET_PED_DRUNKNESS(h, true, 1f);
            try { Native.AUDIO.SET_PED_IS_DRUNK(h, true); } catch { }
            try { Native.CAM.SHAKE_GAMEPLAY_CAM("DRUNK_SHAKE", 1f); } catch { }
            try { Native.GRAPHICS.ANIMPOSTFX_PLAY("PlayerDrunk01"); } catch { }
            return "borracho " + seg + " s";
        }

        /// <summary>
        /// A repeated command only moves the end time, because Poner replaces the entry instead of
        /// adding a second one.
        /// </summary>
        private string Invencible(int seg)
        {
            Poner("invencible", seg, null, () =>
            {
                try { Native.PLAYER.SET_PLAYER_INVINCIBLE(Game.Player.Handle, false); } catch { }
            });
            Native.PLAYER.SET_PLAYER_INVINCIBLE(Game.Player.Handle, true);
            return "invencible " + seg + " s";
        }

        private string CamaraLenta(int seg)
        {
            Poner("camaralenta", seg, null, () =>
            {
                try { Native.MISC.SET_TIME_SCALE(1f); } catch { }
            });
            // Slows the whole game to 0.4 of normal speed. The end action puts the scale back to
            // 1.
            Native.MISC.SET_TIME_SCALE(0.4f);
            return "camara lenta " + seg + " s";
        }

        private string SuperSalto(int seg)
        {
            // The native only lasts one frame, so it is called from the per-frame action, and no
            // end action is needed.
            Poner("supersalto", seg, delegate { Game.Player.SetSuperJumpThisFrame(); }, null);
            return "supersalto " + seg + " s";
        }

        private string Congelar(int seg)
        {
            // Controls come back on their own once the per-frame call stops at expiry.
            Poner("congelar", seg, delegate { Game.DisableAllControlsThisFrame(); }, null);
            return "sin controles " + seg + " s";
        }

        private string SinHud(int seg)
        {
            Poner("sinhud", seg, null, () =>
            {
                try { Native.HUD.DISPLAY_HUD(true); } catch { }
            });
            Native.HUD.DISPLAY_HUD(false);
            return "sin hud " + seg + " s";
        }

        private string Ceguera(int seg)
        {
            // The per-frame action fades out again whenever something has brought the screen back
            // during the blindness.
            Poner("ceguera", seg, delegate
            {
                // Solo se vuelve a cerrar si la pantalla no esta cerrada ni cerrandose.
                try
                {
                    if (!Game.IsScreenFadedOut && !Native.CAM.IS_SCREEN_FADING_OUT())
                        Game.FadeScreenOut(200);
                }
                catch { }
            }, () =>
            {
                ciego = false;
                try { Game.FadeScreenIn(800); } catch { }
            });
            // ciego is set before the fade so the next Estado still reports "partida". The end
            // action clears it.
            ciego = true;
            Game.FadeScreenOut(400);
            return "ceguera " + seg + " s";
        }

        /// <summary>
        /// The maximum is set first, then the current health, so both end at the given value.
        /// </summary>
        private static void Vida(Ped p, int vida)
        {
            try
            {
                Native.ENTITY.SET_ENTITY_MAX_HEALTH(p.Handle, vida);
                Native.ENTITY.SET_ENTITY_HEALTH(p.Handle, vida, 0);
            }
            catch { }
        }

        /// <summary>
        /// Giving and selecting are guarded separately, so a failed select still leaves the weapon
        /// given.
        /// </summary>
        private static void Dar(Ped p, eWeapon w, int balas)
        {
            try { p.Weapons.Give((uint)w, balas); } catch { }
            try { p.Weapons.Select((uint)w, true); } catch { }
        }

        // --------------------------------------------------- especiales ---

        private string Especial(Ped yo, string cual, string nombre)
        {
            // Each case spawns a hostile character at its own distance, with its own health and
            // weapon. All cases except lazo fall through to Bravo.
            Ped p;
            switch (cual)
            {
                case "vampiro":
                    p = Crear((PedHash)3646671741u, Alrededor(yo, 8f), true, nombre);
                    Vida(p, 1000);
                    Dar(p, (eWeapon)3676417164u, 1);   // cuchillo
                    break;
                case "policia":
                    p = Crear((PedHash)2115431565u, Alrededor(yo, 14f), true, nombre);
                    try { Native.PED._SET_PED_SCALE(p.Handle, 3f); } catch { }
                    Vida(p, 1500);
                    Dar(p, (eWeapon)379542007u, 200);
                    break;
                case "asesino":
                    p = Crear((PedHash)1655532652u, Alrededor(yo, 9f), true, nombre);
                    Vida(p, 600);
                    Dar(p, (eWeapon)680856689u, 1);    // machete
                    break;
                case "esqueleto":
                    p = Crear((PedHash)1282171014u, Alrededor(yo, 8f), true, nombre);
                    try
                    {
                        int[] trajes = { 31, 36, 46, 56, 68, 143, 144, 147 };
                        // Picks one of the listed outfit presets at random. The variation update
                        // after it applies the choice.
                        Native.PED._EQUIP_META_PED_OUTFIT_PRESET(p.Handle, trajes[azar.Next(trajes.Length)], false);
                        Native.PED._UPDATE_PED_VARIATION(p.Handle, false, true, true, true, false);
                    }
                    catch { }
                    Vida(p, 500);
                    Dar(p, (eWeapon)4153512116u, 1);
                    break;
                case "cavernicola":
                    p = Crear((PedHash)1282171014u, Alrededor(yo, 8f), true, nombre);
                    try
                    {
                        Native.PED._EQUIP_META_PED_OUTFIT_PRESET(p.Handle, 44, false);
                        Native.PED._UPDATE_PED_VARIATION(p.Handle, false, true, true, true, false);
                    }
                    catch { }
                    try { Native.PED._SET_PED_SCALE(p.Handle, 1.1f); } catch { }
                    Vida(p, 500);
                    Dar(p, (eWeapon)567069252u, 1);
                    break;
                // This case returns before Bravo, so AzuzarBravos never swaps its lasso task for a
                // combat task.
                case "lazo":
                    p = Crear((PedHash)1507038616u, Alrededor(yo, 9f), true, nombre);
                    Vida(p, 400);
                    Dar(p, (eWeapon)2055893578u, 1);   // lazo
                    try { p.Weapons.Select(2055893578u, true); } catch { }
                    try
                    {
                        Native.TASK.TASK_LASSO_PED(p.Handle, yo.Handle);
                        Native.PED.SET_PED_KEEP_TASK(p.Handle, true);
                    }
                    catch (Exception x) { Anotar("lazo: " + x.Message); }
                    return "lazo";
                default:
                    throw new Fallo("personaje desconocido");
            }
            Bravo(p);
            return cual;
        }

        private string Zombis(Ped yo, int n, string nombre)
        {
            for (int i = 0; i < n; i++)
            {
                // Model choice by index: i 0 uses the first hash, even i the second and odd i the
                // third, so n=4 gives first, third, second, third. The distances are 9, 11, 13 and
                // 15 m.
                Ped p = Crear((PedHash)(i == 0 ? -797523053 : (i % 2 == 0 ? -449588556 : 1282171014)),
                              Alrededor(yo, 9f + i * 2f), true, nombre);
                Vida(p, 300);
                try { Native.PED._SET_PED_DRUNKNESS(p.Handle, true, 1f); } catch { }
                Bravo(p);
            }
            return n + " zombis";
        }

        private string Rayos(Ped yo, string cual)
        {
            // At most 10 strikes, taken from the up-to-30 characters that Cercanos returns.
            int hechos = 0;
            foreach (Ped p in Cercanos(yo))
            {
                if (hechos >= 10) break;
                try
                {
                    int rel = Native.PED.GET_RELATIONSHIP_BETWEEN_PEDS(p.Handle, yo.Handle);
                    if (cual == "enemigos")
                    {
                        // In "enemigos" mode, only relationship values 4 or 5, or a character
                        // already fighting the player, qualify. Any other word skips only values 0
                        // and 1.
                        if (rel != 4 && rel != 5 && !Native.PED.IS_PED_IN_COMBAT(p.Handle, yo.Handle))
                            continue;
                    }
                    else
                    {
                        if (rel == 0 || rel == 1) continue;
                    }
                    Vector3 sp = p.Position;
                    Native.MISC._FORCE_LIGHTNING_FLASH_AT_COORDS(sp.X, sp.Y, sp.Z, -1f);
                    Tumbar(p, 5000);
                    // Health is set to 0 after the ragdoll, so every counted strike leaves a dead
                    // body.
                    Native.ENTITY.SET_ENTITY_HEALTH(p.Handle, 0, 0);
                    hechos++;
                }
                catch { }
            }
            // Throwing lets the log explain why nothing happened, instead of reporting "0 rayos".
            if (hechos == 0) throw new Fallo(cual == "enemigos" ? "no hay enemigos cerca" : "no hay nadie cerca");
            return hechos + " rayos";
        }

        private string Nuclear(Ped yo)
        {
            // The object is stepped by the per-frame action. Nine rings at 320 ms take about 2.9
            // s, which fits in the 4 s effect.
            NuclearBlast onda = new NuclearBlast();
            onda.Center = yo.Position;
            onda.anillo = 0;
            onda.siguiente = 0;
            try { Native.CAM.SHAKE_GAMEPLAY_CAM("LARGE_EXPLOSION_SHAKE", 1f); } catch { }
            Poner("nuclear", 4, onda.Detonate, () =>
            {
                try { Native.CAM.STOP_GAMEPLAY_CAM_SHAKING(true); } catch { }
            });
            return "explosion nuclear";
        }

        // Un objeto sin gravedad que sigue al jugador desde arriba, gira y lanza
        // rayos cerca de el; al acabar estalla y se borra.
        private string Ufo(Ped yo)
        {
            // The model is checked and loaded first, because creating a prop from an unloaded
            // model is not attempted.
            Model modelo = new Model(3374932707u);
            if (!modelo.IsValid || !modelo.IsInCdImage) throw new Fallo("este juego no tiene el objeto del ovni");
            if (!modelo.IsLoaded && !modelo.Request(3000)) throw new Fallo("el ovni no cargo a tiempo");

            Vector3 f = yo.ForwardVector;
            Vector3 pos = yo.Position + f * 12f;
            pos.Z = pos.Z + 12f;
            Prop ufo = World.CreatePropNoOffset(modelo, pos, true);
            if (ufo == null || !ufo.Exists()) throw new Fallo("no se pudo crear el ovni");
            // Tracked for 45 s, longer than the 30 s effect, so a leftover object is still deleted
            // by LimpiarCreados if the end action fails.
            creados.Add(new Creado { Target = ufo, Fin = Environment.TickCount + 45000, EsVehiculo = false });
            int h = ufo.Handle;
            try
            {
                Native.ENTITY.SET_ENTITY_DYNAMIC(h, true);
                // Without gravity, the velocity set below is all that moves the object.
                Native.ENTITY.SET_ENTITY_HAS_GRAVITY(h, false);
            }
            catch { }

            float giro = 0f;
            int mover = 0;
            int rayo = Environment.TickCount + 4000;
            Poner("ufo", 30, () =>
            {
                if (!Native.ENTITY.DOES_ENTITY_EXIST(h)) return;

                // Turns 5 degrees per tick, wrapping at 360.
                giro = (giro + 5f) % 360f;
                Native.ENTITY.SET_ENTITY_ROTATION(h, 0f, 0f, giro, 2, false);

                int t = Environment.TickCount;
                Ped p = Yo();
                if (p == null) return;

                // Se acerca al jugador con un margen aleatorio arriba
                if (t - mover >= 0)
                {
                    // A new target is chosen every 500 ms, up to 8 m off on each horizontal axis
                    // and 11 m above the player.
                    mover = t + 500;
                    Vector3 destino = p.Position + new Vector3(
                        (float)(azar.NextDouble() * 16 - 8), (float)(azar.NextDouble() * 16 - 8), 11f);
                    Vector3 camino = destino - ufo.Position;
                    float dist = (float)Math.Sqrt(camino.X * camino.X + camino.Y * camino.Y + camino.Z * camino.Z);
                    // Speed equals the distance, capped at 14 m/s: 5 m away gives 5 m/s, 30 m away
                    // gives 14 m/s. Below 0.1 m no velocity is set.
                    float v = Math.Min(14f, dist);   // se va rezagado si el jugador corre
                    if (dist > 0.1f)
                        Native.ENTITY.SET_ENTITY_VELOCITY(h, camino.X / dist * v, camino.Y / dist * v, camino.Z / dist * v);
                }

                // Un rayo cerca del jugador cada 4 s
                if (t - rayo >= 0)
                {
                    // The first strike comes 4 s after creation, matching the initial value of
                    // rayo.
                    rayo = t + 4000;
                    Vector3 q = AlSuelo(p.Position.Around(5f + (float)azar.NextDouble() * 6f));
                    Native.MISC._FORCE_LIGHTNING_FLASH_AT_COORDS(q.X, q.Y, q.Z, -1f);
                }
            }, () =>
            {
                try
                {
                    // The object may already be gone. Then it is neither exploded nor deleted, and
                    // creados drops it at the next cleanup.
                    if (!Native.ENTITY.DOES_ENTITY_EXIST(h)) return;
                    Vector3 x = ufo.Position;
                    Native.FIRE.ADD_EXPLOSION(x.X, x.Y, x.Z, 27, 1.0f, true, false, 1.0f);
                    ufo.Delete();
                }
                catch { }
            });
            return "ovni";
        }

        private string SinGravedad(Ped yo, int seg)
        {
            // Poner would replace the old end action without running it, which would leave the
            // previous group of characters without gravity. Quitar runs that end action first.
            Quitar("singravedad");   // si habia otro, se deshace antes
            // Los peatones cercanos tambien flotan.
            var otros = new List<int>();
            foreach (Ped p in Cercanos(yo))
            {
                // Up to 12 nearby characters are stored by handle. Each later call checks that the
                // handle still exists.
                if (otros.Count >= 12) break;
                otros.Add(p.Handle);
            }
            int inicio = Environment.TickCount;
            Action<bool> gravedad = delegate(bool con)
            {
                Ped p = Yo();
                try { if (p != null) Native.PED.SET_PED_GRAVITY(p.Handle, con); } catch { }
                foreach (int h in otros)
                    try { if (Native.ENTITY.DOES_ENTITY_EXIST(h)) Native.PED.SET_PED_GRAVITY(h, con); } catch { }
            };
            // Everyone is put into ragdoll for the whole effect, so the bodies float loose instead
            // of trying to walk.
            Tumbar(yo, seg * 1000);
            foreach (int h in otros)
            {
                try { Native.PED.SET_PED_TO_RAGDOLL(h, seg * 1000, seg * 1000, 0, true, true, ""); }
                catch { }
            }

            gravedad(false);
            // For the first 2.5 s everyone rises at 1.8 m/s, then drifts at 0.05 m/s until gravity
            // returns.
            Poner("singravedad", seg, () =>
            {
                // Primero suben deprisa y luego casi se quedan quietos
                float v = Environment.TickCount - inicio < 2500 ? 1.8f : 0.05f;
                Ped p = Yo();
                if (p != null) Native.ENTITY.SET_ENTITY_VELOCITY(p.Handle, 0f, 0f, v);
                foreach (int h in otros)
                    try { if (Native.ENTITY.DOES_ENTITY_EXIST(h)) Native.ENTITY.SET_ENTITY_VELOCITY(h, 0f, 0f, v); } catch { }
            }, () => gravedad(true));
            return "sin gravedad " + seg + " s";
        }

        private string Transformar(Ped yo, string cual, int seg)
        {
            // Refused during a mission. The checks that follow reject a model missing from the
            // game, a slow load, or a player who is mounted or in a vehicle.
            if (Native.MISC.GET_MISSION_FLAG()) throw new Fallo("hay una mision activa: sin transformaciones");
            PedHash h;
            switch (cual)
            {
                case "cerdo": h = (PedHash)1007418994u; break;
                case "tortuga": h = (PedHash)3887236794u; break;
                case "raton": h = (PedHash)989669666u; break;
                case "vaca": h = (PedHash)4244282910u; break;
                default: throw new Fallo("animal desconocido");
            }
            Model m = new Model(h);
            if (!m.IsValid || !m.IsInCdImage) throw new Fallo("el juego no tiene ese animal");
            if (!m.IsLoaded && !m.Request(3000)) throw new Fallo("el animal no cargo a tiempo");
            if (Native.PED.IS_PED_ON_MOUNT(yo.Handle) || yo.IsInVehicle)
                throw new Fallo("bajate del caballo o del vehiculo para transformarte");

            // Kept from the first transformation only, so a cow after a pig still returns to the
            // original character.
            if (modeloOriginal == 0)
                modeloOriginal = Native.ENTITY.GET_ENTITY_MODEL(yo.Handle);
            Anotar("transformar: modelo original " + modeloOriginal);
            // The restore is queued before the swap, and a repeat only extends it.
            Poner("transformar", seg, null, delegate { VolverModelo(); });
            PonerModelo((uint)m.Hash);
            return cual + " " + seg + " s";
        }

        // Cambia el modelo del jugador. Las variables globales que guardan el
        // personaje solo se reescriben si antes del cambio coincidian con el
        // jugador.
        private void PonerModelo(uint hash)
        {
            // The three globals are compared with the current player before the swap. If any
            // differs, they are left untouched afterwards.
            Ped antes = Yo();
            bool encajan = false;
            try
            {
                int pedGlobal = Game.GetGlobalPtr(GlobalPed).GetInt();
                int modeloGlobalA = Game.GetGlobalPtr(GlobalModeloA).GetInt();
                int modeloGlobalB = Game.GetGlobalPtr(GlobalModeloB).GetInt();
                int modelo = antes != null ? (int)Native.ENTITY.GET_ENTITY_MODEL(antes.Handle) : 0;
                encajan = antes != null && pedGlobal == antes.Handle && modeloGlobalA == modelo && modeloGlobalB == modelo;
                Anotar("modelo: variables ped=" + pedGlobal + " a=" + modeloGlobalA + " b=" + modeloGlobalB
                    + " / jugador=" + (antes != null ? antes.Handle : 0) + " modelo=" + modelo
                    + (encajan ? " (coinciden)" : " (NO coinciden: no se tocan)"));
            }
            catch (Exception x) { Anotar("modelo: no pude leer las variables (" + x.Message + ")"); }

            // The swap can give the player a new character handle, so the character is looked up
            // again afterwards.
            Native.PLAYER.SET_PLAYER_MODEL(Game.Player.Handle, hash, true);

            Ped despues = Yo();
            if (despues == null) { Anotar("modelo: sin personaje despues del cambio"); return; }

            if (encajan)
            {
                try
                {
                    // The globals receive the new handle and hash, so they keep matching the
                    // player for the next swap.
                    Game.GetGlobalPtr(GlobalPed).SetInt(despues.Handle);
                    Game.GetGlobalPtr(GlobalModeloA).SetInt((int)hash);
                    Game.GetGlobalPtr(GlobalModeloB).SetInt((int)hash);
                }
                catch (Exception x) { Anotar("modelo: no pude escribir las variables (" + x.Message + ")"); }
            }
            try { Native.PED._SET_RANDOM_OUTFIT_VARIATION(despues.Handle, true); } catch { }
            try
            {
                Native.ENTITY.SET_ENTITY_COLLISION(despues.Handle, true, true);
                Native.ENTITY.SET_ENTITY_DYNAMIC(despues.Handle, true);
            }
            catch { }
            Anotar("modelo: ahora " + Native.ENTITY.GET_ENTITY_MODEL(despues.Handle) + " (pedido " + hash + ")");
        }

        // El modelo del personaje vuelve al normal cuando se acaba "transformar".
        private void VolverModelo()
        {
            // Does nothing unless a model was saved. The field is cleared before the swap, so a
            // failure is not retried and the next Transformar saves the current model again.
            if (modeloOriginal == 0) return;
            uint hash = modeloOriginal;
            modeloOriginal = 0;
            try
            {
                Model m = new Model(hash);
                if (!m.IsLoaded) m.Request(3000);
                PonerModelo(hash);
            }
            catch (Exception x) { Anotar("volver modelo: " + x.Message); }
        }

        // El honor es una variable global del juego. El acumulado (otra global)
        // se lleva a cero si su valor parece razonable.
        private string Honor(string cual)
        {
            // "min" gives -240 and "normal" gives 0, later replaced by 1. Any other word, such as
            // "max", gives 240.
            int valor = cual == "min" ? -240 : cual == "normal" ? 0 : 240;
            Global g = Game.GetGlobalPtr(GlobalHonor);
            int leido = g.GetInt();
            Anotar("honor: leido " + leido + " (version del juego " + Game.Version + ")");
            // El valor leido tiene que parecer honor
            if (leido < -240 || leido > 240)
                throw new Fallo("el honor leido (" + leido + ") no parece honor: esta version del juego lo guarda en otro sitio");

            // For example, with cual "max", a read of 50 and an accumulated value of 300: the
            // accumulated value is within ±2000 and is set to 0, then the honor is set to 240.
            Global acum = Game.GetGlobalPtr(11170);
            int a = acum.GetInt();
            bool acumuladoRazonable = a >= -2000 && a <= 2000;
            Anotar("honor: acumulado leido " + a + (acumuladoRazonable ? "" : " (raro: no se toca)"));
            // Only "normal" requires a plausible accumulated value. The other choices go ahead and
            // leave a suspicious accumulated value untouched.
            if (cual == "normal")
            {
                if (!acumuladoRazonable) throw new Fallo("el honor acumulado leido (" + a + ") no parece honor");
                valor = 1;
            }
            if (acumuladoRazonable) acum.SetInt(0);

            g.SetInt(valor);
            return "honor: acumulado " + a + (acumuladoRazonable ? " -> 0" : " (no se toca)") + ", cambio " + valor;
        }

        // Municion de los tipos normales y algo de la que se agota
        private string Municion(Ped yo)
        {
            // The first seven types get 500 rounds each, the four in agotable get 8 each. Only a
            // failure on all eleven throws.
            uint razon = Game.Joaat("ADD_REASON_DEFAULT");
            eAmmoType[] normal = { (eAmmoType)1681219929u, (eAmmoType)1950175060u, (eAmmoType)2964851610u,
                                   (eAmmoType)218444191u, (eAmmoType)2416459067u, (eAmmoType)2113196069u,
                                   (eAmmoType)954660191u };
            eAmmoType[] agotable = { (eAmmoType)480079517u, (eAmmoType)1446246869u,
                                     (eAmmoType)1235846615u, (eAmmoType)2655703697u };
            int hechos = 0;
            foreach (eAmmoType t in normal)
                try { Native.WEAPON._ADD_AMMO_TO_PED_BY_TYPE(yo.Handle, (uint)t, 500, razon); hechos++; }
                catch { }
            foreach (eAmmoType t in agotable)
                try { Native.WEAPON._ADD_AMMO_TO_PED_BY_TYPE(yo.Handle, (uint)t, 8, razon); hechos++; }
                catch { }
            if (hechos == 0) throw new Fallo("no se pudo dar municion");
            return "municion completa";
        }

        private string TodasArmas(Ped yo)
        {
            eWeapon[] lista = {
                (eWeapon)379542007u, (eWeapon)127400949u, (eWeapon)2075992054u, (eWeapon)1529685685u,
                (eWeapon)34411519u, (eWeapon)1701864918u, (eWeapon)2239809086u, (eWeapon)1534638301u,
                (eWeapon)4111948705u, (eWeapon)2823250668u, (eWeapon)2511488402u, (eWeapon)1905553950u,
                (eWeapon)3724000286u, (eWeapon)1676963302u, (eWeapon)1999408598u, (eWeapon)3788682007u,
                (eWeapon)1402226560u, (eWeapon)1845102363u, (eWeapon)392538360u, (eWeapon)834124286u,
                (eWeapon)1674213418u, (eWeapon)1838922096u, (eWeapon)2292731996u, (eWeapon)2055893578u,
                (eWeapon)3676417164u, (eWeapon)680856689u, (eWeapon)165751297u, (eWeapon)2790107742u,
                (eWeapon)1885857703u, (eWeapon)2783539927u, (eWeapon)3530657096u
            };
            // Hashes the game rejects are skipped without counting. Each remaining weapon is given
            // separately, so one failure does not stop the rest.
            int hechos = 0;
            foreach (eWeapon w in lista)
            {
                try
                {
                    uint h = (uint)w;
                    if (!yo.Weapons.IsWeaponValid(h)) continue;
                    string nombre = w.ToString();
                    // Ammo is chosen by the enum name: names starting with "Thrown" get 8, "Melee"
                    // names and "Lasso" get 1, and all others get 100.
                    int balas = nombre.StartsWith("Thrown") ? 8
                              : (nombre.StartsWith("Melee") || nombre == "Lasso") ? 1 : 100;
                    yo.Weapons.Give(h, balas);
                    hechos++;
                }
                catch (Exception x) { Anotar("todasarmas " + w + ": " + x.Message); }
            }
            if (hechos == 0) throw new Fallo("no se pudo dar ninguna arma");
            return hechos + " armas";
        }

        private string Desmayo(Ped yo)
        {
            // While the screen is faded out and ciego is false, Estado reports "menu", so other
            // commands are refused until the fade-in 4 s later.
            Tumbar(yo, 5000);
            Game.FadeScreenOut(800);
            Poner("desmayo", 4, null, () =>
            {
                try { Game.FadeScreenIn(1500); } catch { }
            });
            return "desmayo";
        }

        private string Tamano(Ped yo, string cual, int seg)
        {
            int h = yo.Handle;
            // Igual que en Borracho: el fin vuelve a buscar al jugador por si el
            // personaje cambio mientras tanto
            Action fin = delegate
            {
                Ped n = Yo();
                try { Native.PED._SET_PED_SCALE(n != null ? n.Handle : h, 1f); } catch { }
            };
            // "normal" cancels any running size effect and resets right away. "gigante" gives 1.7
            // and any other word gives 0.5.
            if (cual == "normal")
            {
                Quitar("tamano");
                fin();
                return "tamano normal";
            }
            Poner("tamano", seg, null, fin);
            Native.PED._SET_PED_SCALE(h, cual == "gigante" ? 1.7f : 0.5f);
            return cual + " " + seg + " s";
        }

        /// <summary>
        /// Parallel to LugaresXYZ: name number idx uses entries idx*3 to idx*3+2, so idx 2 reads
        /// entries 6, 7 and 8.
        /// </summary>
        private static readonly string[] Lugares =
        {
            "valentine", "strawberry", "saintdenis", "rhodes", "vanhorn", "annesburg"
        };
        private static readonly float[] LugaresXYZ =
        {
            -301.0f,   790.0f, 119.0f, -1790.0f, -372.5f, 160.0f, 2432.8f, -1216.0f, 46.0f,
            1264.4f, -1311.0f,  77.0f, 2958.6f,   518.0f,  45.0f, 2927.0f, 1325.9f, 44.0f
        };

        private string Teletransporte(Ped yo, string donde)
        {
            // En una mision no se teletransporta.
            if (Native.MISC.GET_MISSION_FLAG())
                throw new Fallo("hay una mision activa: sin teletransportes");
            Vector3 destino;
            // "azar" picks a random index. A word not in the list leaves idx at -1 and leads to
            // the nearby destination.
            int idx = Array.IndexOf(Lugares, donde);
            if (donde == "azar") idx = azar.Next(Lugares.Length);
            if (idx >= 0)
            {
                destino = new Vector3(LugaresXYZ[idx * 3], LugaresXYZ[idx * 3 + 1], LugaresXYZ[idx * 3 + 2]);
                // Collision is requested at the target so the landing spot can load.
                Native.STREAMING.REQUEST_COLLISION_AT_COORD(destino.X, destino.Y, destino.Z);
            }
            else
            {
                // Cerca: un punto seguro que da el juego a tiro de caballo
                Vector3 cerca = yo.Position.Around(180f + (float)azar.NextDouble() * 60f);
                // Looks for a safe point 180 to 240 m away. A result with X and Y both 0 is
                // treated as no point found.
                destino = World.GetSafeCoordForPed(cerca);
                if (destino.X == 0f && destino.Y == 0f) throw new Fallo("no hay un punto seguro cerca");
            }
            Entity quien = yo;
            try
            {
                // When the player is mounted, the mount is moved so the rider travels with it.
                if (yo.IsOnMount && yo.CurrentMount != null && yo.CurrentMount.Exists()) quien = yo.CurrentMount;
            }
            catch { }
            // Placed 1 m above the destination so the entity does not start inside the ground.
            Native.ENTITY.SET_ENTITY_COORDS(quien.Handle, destino.X, destino.Y, destino.Z + 1f, false, false, false, false);
            return "teletransportado" + (idx >= 0 ? " a " + Lugares[idx] : " cerca");
        }

        private string Dinero(int dolares)
        {
            if (dolares == 0) throw new Fallo("cantidad 0");
            // Dollars are turned into the ×100 units the money natives receive here. A loss is
            // capped at the current balance: -50 with a balance of 3000 takes away 3000, not 5000.
            if (dolares > 0)
                Native.MONEY._MONEY_INCREMENT_CASH_BALANCE(dolares * 100, Game.Joaat("ADD_REASON_DEFAULT"));
            else
                Native.MONEY._MONEY_DECREMENT_CASH_BALANCE(Math.Min(-dolares * 100, Math.Max(0, Native.MONEY._MONEY_GET_CASH_BALANCE())));
            return (dolares > 0 ? "+" : "") + dolares + " $";
        }

        private string Arma(Ped yo, string cual)
        {
            eWeapon w;
            // 100 rounds unless the case sets another amount: 40 for sniper and bow, 1 for melee
            // and lasso, 8 for thrown weapons.
            int balas = 100;
            switch (cual)
            {
                case "revolver": w = (eWeapon)379542007u; break;
                case "repetidor": w = (eWeapon)4111948705u; break;
                case "escopeta": w = (eWeapon)834124286u; break;
                case "rifle": w = (eWeapon)1999408598u; break;
                case "francotirador": w = (eWeapon)3788682007u; balas = 40; break;
                case "arco": w = (eWeapon)2292731996u; balas = 40; break;
                case "cuchillo": w = (eWeapon)3676417164u; balas = 1; break;
                case "machete": w = (eWeapon)680856689u; balas = 1; break;
                case "dinamita": w = (eWeapon)2790107742u; balas = 8; break;
                case "molotov": w = (eWeapon)1885857703u; balas = 8; break;
                case "tomahawk": w = (eWeapon)2783539927u; balas = 8; break;
                case "lazo": w = (eWeapon)2055893578u; balas = 1; break;
                default: throw new Fallo("arma desconocida");
            }
            uint hash = (uint)w;
            if (!yo.Weapons.IsWeaponValid(hash)) throw new Fallo("el juego no tiene esa arma");
            yo.Weapons.Give(hash, balas);
            return "arma " + cual;
        }

        // ------------------------------------------------------ sitios y creacion ---

        private Vector3 Delante(Ped yo, float metros)
        {
            // Only the horizontal part of the forward vector is used, so looking up or down does
            // not lift the point.
            Vector3 f = yo.ForwardVector;
            Vector3 pos = yo.Position + new Vector3(f.X * metros, f.Y * metros, 0f);
            return AlSuelo(pos);
        }

        private Vector3 Alrededor(Ped yo, float metros)
        {
            // A random point at the given distance, dropped to the ground.
            return AlSuelo(yo.Position.Around(metros));
        }

        // El suelo segun el juego, si esta cerca de la altura dada.
        private static Vector3 AlSuelo(Vector3 p)
        {
            // The ground is probed from 30 m above. A height of 0 or one more than 40 m away is
            // ignored: at Z=100, ground at 95 gives 95, and ground at 0 keeps 100.
            try
            {
                float z = World.GetGroundZ(new Vector3(p.X, p.Y, p.Z + 30f));
                if (z != 0f && Math.Abs(z - p.Z) < 40f) p.Z = z;
            }
            catch { }
            return p;
        }

        // Lo que Foxy ha creado y aun existe.
        private int Cuantos(bool vehiculos)
        {
            // Counts only entries that still exist. Deleted or despawned ones still in the list do
            // not use up the cap.
            int n = 0;
            foreach (Creado c in creados)
                if (c.EsVehiculo == vehiculos && c.Target != null && c.Target.Exists()) n++;
            return n;
        }

        private Ped Crear(PedHash hash, Vector3 pos, bool enemigo, string nombre)
        {
            // At the limit, the oldest live non-vehicle creation is deleted before a new one is made.
            if (Cuantos(false) >= MaxPeds) LimpiarCreados(0, false, 1);   // la mas antigua va primero

            // The model is loaded with a 2 s wait, and a missing or slow model throws before
            // anything is added to creados.
            Model m = new Model(hash);
            if (!m.IsValid || !m.IsInCdImage) throw new Fallo("el juego no tiene el modelo " + hash);
            if (!m.IsLoaded && !m.Request(2000)) throw new Fallo("el modelo " + hash + " no cargo a tiempo");

            Ped p = World.CreatePed(hash, pos, (float)(azar.NextDouble() * 360));
            if (p == null || !p.Exists()) throw new Fallo("no se pudo crear " + hash);
            // Registered before the optional setup steps, so the character is cleaned up even if a
            // later step fails.
            creados.Add(new Creado { Target = p, Fin = Environment.TickCount + VidaCreadoMs, EsVehiculo = false, Nombre = nombre });
            try { Native.PED._SET_RANDOM_OUTFIT_VARIATION(p.Handle, true); } catch { }
            try { Native.ENTITY.PLACE_ENTITY_ON_GROUND_PROPERLY(p.Handle, true); } catch { }
            if (nombre.Length > 0)
            {
                // El nombre de quien lo pidio, sobre el personaje
                try { Native.PED._SET_PED_PROMPT_NAME(p.Handle, nombre); } catch { }
            }
            // Pets and horses pass false and stay neutral unless the caller makes them friends.
            if (enemigo) HacerEnemigo(p);
            return p;
        }

        // Un grupo propio que se odia con el jugador, y la orden de atacarle.
        private void HacerEnemigo(Ped p)
        {
            // Without a player nothing is changed, since there is no target to attack.
            Ped yo = Yo();
            if (yo == null) return;
            try
            {
                // The group is created once and made mutually hostile with the PLAYER group, using
                // relationship value 6 in both directions.
                if (grupoEnemigo == 0)
                {
                    grupoEnemigo = World.AddRelationshipGroup("FOXY_ENEMIGOS");
                    uint pj = Game.Joaat("PLAYER");
                    World.SetRelationshipBetweenGroups((eRelationshipType)6, grupoEnemigo, pj);
                    World.SetRelationshipBetweenGroups((eRelationshipType)6, pj, grupoEnemigo);
                }
                Native.PED.SET_PED_RELATIONSHIP_GROUP_HASH(p.Handle, grupoEnemigo);
            }
            catch { }
            try { Native.PED.SET_PED_COMBAT_ATTRIBUTES(p.Handle, 5, true); } catch { }
            try { Native.PED.SET_PED_COMBAT_ATTRIBUTES(p.Handle, 46, true); } catch { }
            // The combat order is kept with SET_PED_KEEP_TASK. Only characters added through Bravo
            // get it renewed.
            try { Native.TASK.TASK_COMBAT_PED(p.Handle, yo.Handle, 0, 16); } catch { }
            try { Native.PED.SET_PED_KEEP_TASK(p.Handle, true); } catch { }
        }

        private string Enemigos(Ped yo, int n, string nombre)
        {
            // Each bandit gets a random model from this list and a random weapon from armasM with
            // 200 rounds, and spawns 9, 11, 13… m away.
            PedHash[] malos = {
                (PedHash)347599949u,
                (PedHash)424175505u,
                (PedHash)50483426u
            };
            uint[] armasM = { 379542007u, 4111948705u, 834124286u };
            int hechos = 0;
            for (int i = 0; i < n; i++)
            {
                Ped p = Crear(malos[azar.Next(malos.Length)], Alrededor(yo, 9f + i * 2f), true, nombre);
                try { p.Weapons.Give(armasM[azar.Next(armasM.Length)], 200); } catch { }
                hechos++;
            }
            return hechos + " bandidos";
        }

        private string Jefe(Ped yo, string nombre)
        {
            // One larger, high-health enemy. It is not added to bravos, so its attack is not
            // renewed.
            Ped p = Crear((PedHash)347599949u, Alrededor(yo, 10f), true, nombre);
            try { Native.PED._SET_PED_SCALE(p.Handle, 1.6f); } catch { }
            try { Native.ENTITY.SET_ENTITY_MAX_HEALTH(p.Handle, 1200); Native.ENTITY.SET_ENTITY_HEALTH(p.Handle, 1200, 0); }
            catch { }
            try { p.Weapons.Give(834124286u, 200); } catch { }
            return "jefe gigante";
        }

        /// <summary>
        /// Any word not listed throws. n is clamped to 1..4 by the caller.
        /// </summary>
        private string Animal(Ped yo, string cual, int n, string nombre)
        {
            PedHash h;
            switch (cual)
            {
                case "lobo": h = (PedHash)3151568346u; break;
                case "oso": h = (PedHash)3170700927u; break;
                case "puma": h = (PedHash)90264823u; break;
                case "pantera": h = (PedHash)1654513481u; break;
                case "caiman": h = (PedHash)2402686849u; break;
                case "jabali": h = (PedHash)2028722809u; break;
                case "toro": h = (PedHash)195700131u; break;
                case "serpiente": h = (PedHash)545068538u; break;
                case "coyote": h = (PedHash)480688259u; break;
                default: throw new Fallo("animal desconocido");
            }
            // Snakes all appear 2.5 m away, while other animals spread out at 8, 10, 12… m. Each
            // one is made hostile and added to bravos.
            for (int i = 0; i < n; i++)
                // Un animal que ataca no huye y se le vuelve a mandar el ataque
                Bravo(Crear(h, Alrededor(yo, cual == "serpiente" ? 2.5f : 8f + i * 2f), true, nombre));
            return n + " " + cual;
        }

        // Un personaje enfadado no huye: se le quita la huida de entrada y la
        // orden de pelear se le vuelve a dar cada poco (AzuzarBravos).
        private void Bravo(Ped p)
        {
            // A character may be added twice. AzuzarBravos handles every entry the same way.
            NoHuir(p);
            bravos.Add(p);
        }

        /// <summary>
        /// Turns off fleeing and blocks non-temporary events, so the character does not react to
        /// the world instead of fighting.
        /// </summary>
        private static void NoHuir(Ped p)
        {
            try { Native.PED.SET_PED_FLEE_ATTRIBUTES(p.Handle, 0, false); } catch { }
            try { Native.PED.SET_PED_COMBAT_ATTRIBUTES(p.Handle, 17, false); } catch { }
            try { Native.PED.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS(p.Handle, true); } catch { }
        }

        // Los bravos que ya no pelean con el jugador o huyen reciben otra vez la
        // orden de atacar; los muertos o borrados salen de la lista.
        private void AzuzarBravos()
        {
            // Does nothing while the player is missing or dead, so the list is kept until the
            // player is back.
            if (bravos.Count == 0) return;
            Ped yo = Yo();
            if (yo == null || yo.IsDead) return;
            // Runs backwards so RemoveAt does not skip the next entry. Any exception also drops
            // that entry.
            for (int i = bravos.Count - 1; i >= 0; i--)
            {
                Ped p = bravos[i];
                try
                {
                    if (p == null || !p.Exists() || p.IsDead) { bravos.RemoveAt(i); continue; }
                    // Characters already fighting the player and not fleeing are left alone, so
                    // their combat is not restarted every 1.5 s.
                    if (Native.PED.IS_PED_IN_COMBAT(p.Handle, yo.Handle)
                        && !Native.PED.IS_PED_FLEEING(p.Handle)) continue;
                    NoHuir(p);
                    Native.TASK.TASK_COMBAT_PED(p.Handle, yo.Handle, 0, 16);
                    Native.PED.SET_PED_KEEP_TASK(p.Handle, true);
                }
                catch { bravos.RemoveAt(i); }
            }
        }

        /// <summary>
        /// Any word other than "gato" or "oso", including an empty one, gives the dog.
        /// </summary>
        private string Mascota(Ped yo, string cual, string nombre)
        {
            PedHash h;
            switch (cual)
            {
                case "gato": h = (PedHash)1462895032u; break;
                case "oso":  h = unchecked((PedHash)(-1124266369)); break;
                default:     h = (PedHash)1660404147; break;  // perro, por defecto
            }
            Ped p = Crear(h, Delante(yo, 3f), false, nombre);
            HacerAmigo(p);
            return "mascota " + (cual.Length > 0 ? cual : "perro");
        }

        /// <summary>
        /// The friend group is created once with relationship value 1 toward the PLAYER group in
        /// both directions. The pet also joins the player's group.
        /// </summary>
        private void HacerAmigo(Ped p)
        {
            try
            {
                // Un grupo propio amigo del jugador y del grupo del jugador.
                if (grupoAmigo == 0)
                {
                    grupoAmigo = World.AddRelationshipGroup("FOXY_AMIGOS");
                    uint pj = Game.Joaat("PLAYER");
                    World.SetRelationshipBetweenGroups((eRelationshipType)1, grupoAmigo, pj);
                    World.SetRelationshipBetweenGroups((eRelationshipType)1, pj, grupoAmigo);
                }
                Native.PED.SET_PED_RELATIONSHIP_GROUP_HASH(p.Handle, grupoAmigo);
                Native.PED.SET_PED_AS_GROUP_MEMBER(p.Handle, Native.PLAYER.GET_PLAYER_GROUP(Game.Player.Handle));
                Native.PED.SET_PED_COMBAT_ATTRIBUTES(p.Handle, 5, true);
            }
            catch { }
            OdioEntreBandos();
        }

        // Los amigos y los enemigos que crea Foxy se odian entre ellos
        private bool bandosEnemistados;
        /// <summary>
        /// Runs only once both groups exist, and then sets value 6 in both directions just once.
        /// </summary>
        private void OdioEntreBandos()
        {
            if (bandosEnemistados || grupoAmigo == 0 || grupoEnemigo == 0) return;
            try
            {
                World.SetRelationshipBetweenGroups((eRelationshipType)6, grupoAmigo, grupoEnemigo);
                World.SetRelationshipBetweenGroups((eRelationshipType)6, grupoEnemigo, grupoAmigo);
                bandosEnemistados = true;
            }
            catch { }
        }

        /// <summary>
        /// For example, "dinamita 2" makes two bandits 18 to 26 m away with 20 dynamite each. They
        /// are hostile but are not added to bravos, so they keep their distance.
        /// </summary>
        private string Banda(Ped yo, string tipo, int n, string nombre)
        {
            PedHash[] bandidos = {
                (PedHash)347599949u,
                (PedHash)424175505u,
                (PedHash)50483426u
            };
            PedHash[] uniformados = { (PedHash)722236839u, (PedHash)2150064377u };
            eWeapon[] armas;
            int balas = 200;
            bool explosiva = false;
            bool amiga = false;
            bool soldados = false;
            // Any word not listed throws before anything is created.
            switch (tipo)
            {
                case "cuchillos":
                    armas = new[] { (eWeapon)3676417164u, (eWeapon)680856689u }; balas = 1; break;
                case "palos":
                    armas = new[] { (eWeapon)3999617846u, (eWeapon)165751297u,
                                    (eWeapon)1742487518u, (eWeapon)4153512116u }; balas = 1; break;
                case "pistolas":
                    armas = new[] { (eWeapon)1701864918u, (eWeapon)34411519u, (eWeapon)2239809086u }; break;
                case "escopetas":
                    armas = new[] { (eWeapon)834124286u, (eWeapon)1845102363u, (eWeapon)392538360u }; break;
                case "rifles":
                    armas = new[] { (eWeapon)1999408598u, (eWeapon)1676963302u, (eWeapon)4111948705u }; break;
                case "dinamita":
                    armas = new[] { (eWeapon)2790107742u }; balas = 20; explosiva = true; break;
                case "molotov":
                    armas = new[] { (eWeapon)1885857703u }; balas = 20; explosiva = true; break;
                case "soldados":
                    armas = new[] { (eWeapon)1676963302u, (eWeapon)1999408598u,
                                    (eWeapon)4111948705u }; soldados = true; break;
                case "guardias":
                    // Aliados del jugador
                    armas = new[] { (eWeapon)1676963302u, (eWeapon)1999408598u,
                                    (eWeapon)4111948705u }; soldados = true; amiga = true; break;
                default: throw new Fallo("banda desconocida");
            }
            // Soldiers and guards use the uniformed models, everyone else the bandit models.
            PedHash[] estos = soldados ? uniformados : bandidos;
            for (int i = 0; i < n; i++)
            {
                // Allies spawn 4, 5, 6… m away and are not made enemies. Hostile members use the
                // explosive or the stepped distance.
                Ped p = Crear(estos[azar.Next(estos.Length)],
                              amiga ? Alrededor(yo, 4f + i)
                                    : Alrededor(yo, explosiva ? 18f + (float)azar.NextDouble() * 8 : 9f + i * 2f),
                              !amiga, nombre);
                eWeapon w = armas[azar.Next(armas.Length)];
                Dar(p, w, balas);
                try { p.Weapons.Select((uint)w, true); } catch { }
                // Guards join the friend group with 400 health. The remaining non-explosive
                // members go into bravos.
                if (amiga) { HacerAmigo(p); Vida(p, 400); }
                else if (!explosiva) Bravo(p);   // a por el jugador
            }
            // Makes sure allies and enemies fight each other when both groups exist.
            OdioEntreBandos();
            return n + " " + tipo;
        }

        // Animales que caen desde lo alto alrededor del jugador
        private string Lluvia(Ped yo, string cual, string nombre)
        {
            // Any other word uses the default hash. The count is 5 only for "caballos" and 8
            // otherwise.
            PedHash h;
            switch (cual)
            {
                case "cerdos": h = (PedHash)1007418994u; break;
                case "gallinas": h = unchecked((PedHash)(-2063183075)); break;
                default: h = (PedHash)2030804811u; break;
            }
            int cantidad = cual == "caballos" ? 5 : 8;
            int hechos = 0;
            for (int i = 0; i < cantidad; i++)
            {
                Vector3 pos = yo.Position.Around(3f + (float)azar.NextDouble() * 9);
                // The heights are staggered 3 m apart starting 25 m above the player, so the
                // animals fall one after another.
                pos.Z = yo.Position.Z + 25f + i * 3f;
                try
                {
                    Model m = new Model(h);
                    if (!m.IsLoaded) m.Request(2000);
                }
                catch { }
                // Same cap handling as Crear, but a failed spawn is skipped instead of thrown, and
                // the lifetime is 60 s.
                if (Cuantos(false) >= MaxPeds) LimpiarCreados(0, false, 1);
                Ped p = World.CreatePed(h, pos, 0f);
                if (p == null || !p.Exists()) continue;
                creados.Add(new Creado { Target = p, Fin = Environment.TickCount + 60000, EsVehiculo = false, Nombre = nombre });
                try { Native.PED._SET_RANDOM_OUTFIT_VARIATION(p.Handle, true); } catch { }
                hechos++;
            }
            if (hechos == 0) throw new Fallo("no se pudo crear ninguno");
            return "lluvia de " + hechos + " " + cual;
        }

        private string Vehiculo(Ped yo, string cual)
        {
            VehicleHash h;
            switch (cual)
            {
                case "carreta": h = unchecked((VehicleHash)(-283162583)); break;
                case "diligencia": h = (VehicleHash)2109471093u; break;
                case "globo": h = (VehicleHash)1588640480u; break;
                case "canoa": h = (VehicleHash)1468884243u; break;
                case "canon": h = (VehicleHash)749266870u; break;
                default: throw new Fallo("vehiculo desconocido");
            }
            // Frees the oldest vehicle when four are alive. Characters are not touched.
            if (Cuantos(true) >= MaxVehiculos) LimpiarCreados(0, false, 1, true);
            // Placed 7 m ahead, facing the same way as the player.
            Vehicle v = World.CreateVehicle(h, Delante(yo, 7f), yo.Heading);
            if (v == null || !v.Exists()) throw new Fallo("no se pudo crear " + cual);
            creados.Add(new Creado { Target = v, Fin = Environment.TickCount + VidaCreadoMs, EsVehiculo = true });
            try { v.PlaceOnGround(); } catch { }
            return cual;
        }

        private List<Ped> Cercanos(Ped yo)
        {
            // Skips the player, the player's mount, the dead and anyone beyond RadioCerca, and
            // stops at 30 entries.
            var lista = new List<Ped>();
            Vector3 c = yo.Position;
            Ped caballo = null;
            try { if (yo.IsOnMount) caballo = yo.CurrentMount; }
            catch { }
            foreach (Ped p in World.GetAllPeds())
            {
                try
                {
                    if (p == null || !p.Exists() || p.Handle == yo.Handle || p.IsDead) continue;
                    if (caballo != null && p.Handle == caballo.Handle) continue;
                    if (World.GetDistance(c, p.Position) > RadioCerca) continue;
                    lista.Add(p);
                    if (lista.Count >= 30) break;
                }
                catch { }
            }
            return lista;
        }

        // Los humanos cercanos atacan; los animales se quedan.
        private string TodosAtacan(Ped yo)
        {
            // Non-humans are skipped. Each human goes through HacerEnemigo but not Bravo.
            int hechos = 0;
            foreach (Ped p in Cercanos(yo))
            {
                bool humano = false;
                try { humano = p.IsHuman; } catch { }
                if (!humano) continue;
                HacerEnemigo(p);
                hechos++;
            }
            return hechos + " te atacan";
        }

        private string PeatonesGigantes(Ped yo, int seg)
        {
            // The list is taken before Quitar, and the end action closes over it, so the same
            // characters are reset to scale 1 later.
            List<Ped> lista = Cercanos(yo);
            Quitar("peatonesgigantes");   // si habia otro, se deshace antes
            Poner("peatonesgigantes", seg, null, () =>
            {
                foreach (Ped p in lista)
                    try { if (p != null && p.Exists()) Native.PED._SET_PED_SCALE(p.Handle, 1f); } catch { }
            });
            int hechos = 0;
            foreach (Ped p in lista)
            {
                try { Native.PED._SET_PED_SCALE(p.Handle, 1.8f); hechos++; } catch { }
            }
            return hechos + " gigantes " + seg + " s";
        }

        private string VoltearVehiculos(Ped yo)
        {
            Vector3 c = yo.Position;
            int hechos = 0;
            // Sets the Y rotation to 180 degrees and keeps X and Z, for at most 12 vehicles within
            // RadioCerca.
            foreach (Vehicle v in World.GetAllVehicles())
            {
                try
                {
                    if (v == null || !v.Exists() || World.GetDistance(c, v.Position) > RadioCerca) continue;
                    Vector3 r = v.Rotation;
                    Native.ENTITY.SET_ENTITY_ROTATION(v.Handle, r.X, 180f, r.Z, 2, true);
                    hechos++;
                    if (hechos >= 12) break;
                }
                catch { }
            }
            return hechos + " vehiculos volteados";
        }

        private string Terremoto(int seg)
        {
            // ultimo starts at 0, so the first tick delivers a pulse. After that, pulses come 700
            // ms apart.
            int ultimo = 0;
            Poner("terremoto", seg, () =>
            {
                // Un golpe de suelo cada 700 ms
                int ahora = Environment.TickCount;
                if (ahora - ultimo < 700 && ahora >= ultimo) return;
                ultimo = ahora;
                Ped p = Yo();
                if (p == null) return;
                foreach (Ped x in Cercanos(p))
                {
                    try
                    {
                        // Every nearby character gets a random horizontal push of up to ±3 on each
                        // axis and a fixed 4 upward. The player is put in ragdoll for 0.9 s on
                        // each pulse.
                        Native.ENTITY.APPLY_FORCE_TO_ENTITY_CENTER_OF_MASS(x.Handle, 1,
                            (float)(azar.NextDouble() * 6 - 3), (float)(azar.NextDouble() * 6 - 3), 4f,
                            false, false, true, false);
                    }
                    catch { }
                }
                try { Tumbar(p, 900); } catch { }
            }, () =>
            {
                try { Native.CAM.STOP_GAMEPLAY_CAM_SHAKING(true); } catch { }
            });
            // Shake strength 3, stopped by the end action.
            try { Native.CAM.SHAKE_GAMEPLAY_CAM("DRUNK_SHAKE", 3f); } catch { }
            return "terremoto " + seg + " s";
        }

        private static string Clima(string cual)
        {
            WeatherType w;
            switch (cual)
            {
                case "soleado": w = (WeatherType)1632247697u; break;
                case "nublado": w = unchecked((WeatherType)(-1148613331)); break;
                case "lluvia": w = (WeatherType)1420204096u; break;
                case "tormenta": w = (WeatherType)2082228755u; break;
                case "niebla": w = unchecked((WeatherType)(-702816767)); break;
                case "nieve": w = unchecked((WeatherType)(-273223690)); break;
                case "ventisca": w = (WeatherType)669657108u; break;
                case "granizo": w = (WeatherType)1974067816u; break;
                case "arena": w = unchecked((WeatherType)(-1317052143)); break;
                default: throw new Fallo("clima desconocido");
            }
            // The word picks one of the listed weather values. Anything else throws before the
            // weather changes.
            World.CurrentWeather = w;
            return "clima " + cual;
        }

        private static string Hora(string cual)
        {
            int h;
            // "dia" gives 12 and "noche" gives 0. A number is clamped to 0..23, and any other word
            // gives 12.
            if (cual == "dia") h = 12;
            else if (cual == "noche") h = 0;
            else h = Entero(cual, 12, 0, 23);
            Native.CLOCK.SET_CLOCK_TIME(h, 0, 0);
            return "hora " + h;
        }

        // ------------------------------------------------------ avisos y temporales ---

        private string Aviso(string dato, string nombre)
        {
            // Only the text after the first colon is shown: "x:hola" shows "hola". With no colon,
            // the whole text is used.
            int i = dato.IndexOf(':');
            string msg = i >= 0 ? dato.Substring(i + 1) : dato;
            // The name and the message both pass through Limpiar before being shown.
            aviso = Limpiar(nombre) + " " + Limpiar(msg);
            avisoHasta = Environment.TickCount + 4000;
            Screen.PrintSubtitle(aviso);
            return "aviso";
        }

        private void DibujarAviso(int ahora)
        {
            if (aviso.Length == 0) return;
            // Only clears the text, either after expiry or when the end lies more than 10 s ahead,
            // which means the clock wrapped.
            if (ahora > avisoHasta || (avisoHasta - ahora) > 10000) { aviso = ""; }
        }

        // Nombre encima de los personajes que Foxy ha creado, con sombra.
        private void DibujarNombres()
        {
            // Labels are drawn each tick only for named, living characters within 60 m, and only
            // while the screen is not faded out.
            if (creados.Count == 0) return;
            Ped yo = Yo();
            if (yo == null || Game.IsScreenFadedOut) return;
            Vector3 mio = yo.Position;
            foreach (Creado c in creados)
            {
                if (c.EsVehiculo || string.IsNullOrEmpty(c.Nombre)) continue;
                try
                {
                    Ped p = c.Target as Ped;
                    if (p == null || !p.Exists() || p.IsDead) continue;
                    Vector3 pos = p.Position;
                    float d = World.GetDistance(mio, pos);
                    if (d > 60f) continue;
                    // Projects a point 1.15 m above the character. A result with both coordinates
                    // at or below 0 is treated as off screen.
                    System.Drawing.PointF s = Screen.WorldToScreen(new Vector3(pos.X, pos.Y, pos.Z + 1.15f), false);
                    if (s.X <= 0 && s.Y <= 0) continue;   // fuera de la pantalla
                    // Text is larger when closer: under 10 m 0.42, under 25 m 0.36, otherwise
                    // 0.30.
                    float size = d < 10f ? 0.42f : d < 25f ? 0.36f : 0.30f;
                    string n = Limpiar(c.Nombre);
                    // Shifts left by length × size × 13: a 5-letter name at 0.42 moves about 27
                    // px.
                    float x = s.X - n.Length * size * 13f;
                    float y = s.Y - 14f;
                    // The dark copy, 2 px down and right, is drawn first, so the gold text sits on
                    // top of its shadow.
                    new TextElement(n, new System.Drawing.PointF(x + 2f, y + 2f), size,
                                    System.Drawing.Color.FromArgb(220, 0, 0, 0)).Draw();
                    new TextElement(n, new System.Drawing.PointF(x, y), size,
                                    System.Drawing.Color.FromArgb(255, 255, 196, 60)).Draw();
                }
                catch { }
            }
        }

        // El texto viene de fuera: que no lleve codigos de formato del juego.
        private static string Limpiar(string s)
        {
            // Null becomes an empty string, and each ~, < and > becomes a space before trimming.
            return (s ?? "").Replace("~", " ").Replace("<", " ").Replace(">", " ").Trim();
        }

        // Quita un temporal por nombre y hace su final
        private void Quitar(string id)
        {
            // Runs backwards, removing and finishing every entry with this id.
            for (int i = temporales.Count - 1; i >= 0; i--)
            {
                if (temporales[i].Id != id) continue;
                Temporal t = temporales[i];
                temporales.RemoveAt(i);
                try { if (t.AlTerminar != null) t.AlTerminar(); } catch { }
            }
        }

        // Un mismo efecto no se apila: la orden nueva sustituye a la anterior.
        private void Poner(string id, int seg, Action cada, Action alTerminar)
        {
            // An existing entry keeps its place but gets the new end time and both new actions.
            // The old end action is dropped without running.
            int fin = Environment.TickCount + seg * 1000;
            foreach (Temporal t in temporales)
            {
                if (t.Id != id) continue;
                t.Fin = fin; t.Cada = cada; t.AlTerminar = alTerminar;
                return;
            }
            temporales.Add(new Temporal { Id = id, Fin = fin, Cada = cada, AlTerminar = alTerminar });
        }

        private void CorrerTemporales(int ahora)
        {
            // Runs backwards so removing an entry does not skip the next one.
            for (int i = temporales.Count - 1; i >= 0; i--)
            {
                Temporal t = temporales[i];
                // An end more than 600 s ahead means the clock wrapped, since no effect lasts
                // longer than 180 s.
                if (ahora >= t.Fin || (t.Fin - ahora) > 600000)
                {
                    // O porque termino, o porque el reloj dio la vuelta
                    temporales.RemoveAt(i);
                    try { if (t.AlTerminar != null) t.AlTerminar(); }
                    catch (Exception x) { Anotar("fin de " + t.Id + ": " + x.Message); }
                }
                else if (t.Cada != null)
                {
                    // A per-frame action that throws is logged once and cleared. The end action
                    // still runs at expiry.
                    try { t.Cada(); }
                    catch (Exception x) { Anotar(t.Id + ": " + x.Message); t.Cada = null; }
                }
            }
        }

        private void LimpiarCreados(int ahora, bool todo)
        {
            // Routine overload: nothing is forced, and the cap only matters through the optional
            // parameters.
            LimpiarCreados(ahora, todo, 0);
        }

        // forzar > 0: se borran hasta ese numero aunque no hayan caducado, para no
        // pasar del limite de lo que crea Foxy. Van primero los mas antiguos.
        private void LimpiarCreados(int ahora, bool todo, int forzar, bool vehiculos = false)
        {
            // Passing 0 means "now".
            if (ahora == 0) ahora = Environment.TickCount;
            for (int i = 0; i < creados.Count; i++)
            {
                Creado c = creados[i];
                bool vivo = false;
                try { vivo = c.Target != null && c.Target.Exists(); } catch { }
                // A limit of 20 minutes, well past every lifetime used, catches a wrapped clock.
                // Entries that no longer exist are always removed.
                bool borrar = todo || !vivo || ahora >= c.Fin || (c.Fin - ahora) > 1200000;
                // forzar deletes live, unexpired entries of the requested kind from the front of
                // the list, so the earliest added go first.
                if (!borrar && forzar > 0 && c.EsVehiculo == vehiculos) { borrar = true; forzar--; }
                if (borrar)
                {
                    if (vivo) { try { c.Target.Delete(); } catch { } }
                    creados.RemoveAt(i);
                    // Steps back after RemoveAt so the entry that moved into slot i is checked
                    // too.
                    i--;
                }
            }
        }

        // ------------------------------------------------------------ varios ---

        private sealed class Temporal
        {
            /// <summary>
            /// Key used by Poner and Quitar. Fin is a TickCount end, Cada runs each tick and
            /// AlTerminar runs once at removal.
            /// </summary>
            public string Id;
            public int Fin;
            public Action Cada;
            public Action AlTerminar;
        }

        private sealed class Creado
        {
            /// <summary>
            /// Target is deleted when the entry is removed while it still exists. Fin is a
            /// TickCount deadline.
            /// </summary>
            public Entity Target;
            public int Fin;
            public bool EsVehiculo;
            /// <summary>
            /// Only character entries with a non-empty name get a label.
            /// </summary>
            public string Nombre;   // encima del personaje, hasta que se borra
        }

        // Reintentos del fuego: si el jugador no arde, fuego en el suelo a sus pies
        // y otro intento de prenderlo, cada 500 ms y hasta seis veces.
        private sealed class PedFireTicker
        {
            /// <summary>
            /// Counts attempts up to 6. It is set to 99 once the player burns, which stops further
            /// attempts.
            /// </summary>
            public int intentos;
            public int siguiente;
            public Mod Owner;

            /// <summary>
            /// Called every tick. It returns until siguiente has passed, so the checks happen every
            /// 500 ms at most.
            /// </summary>
            public void Burn()
            {
                Ped p = Owner.Yo();
                if (p == null || intentos >= 6 || Environment.TickCount - siguiente < 0) return;
                siguiente = Environment.TickCount + 500;

                bool ardiendo = false;
                try { ardiendo = Native.FIRE.IS_ENTITY_ON_FIRE(p.Handle); } catch { }
                if (ardiendo) { intentos = 99; return; }   // prendio: no hace falta mas

                intentos++;
                if (intentos == 1) Owner.Anotar("fuego: no prendio en el cuerpo; fuego en el suelo");

                Vector3 pies = p.Position;
                // The fire is started 0.9 m below the position, at about foot level.
                try { Native.FIRE.START_SCRIPT_FIRE(pies.X, pies.Y, pies.Z - 0.9f, 5, 1f, false, "", 1f, 0); }
                catch (Exception x) { Owner.Anotar("fuego suelo: " + x.Message); }

                try { Prender(p.Handle); } catch { }
            }
        }

        // Anillos de explosiones que se abren desde el centro, uno cada 320 ms.
        private sealed class NuclearBlast
        {
            /// <summary>
            /// Center is fixed at creation, so the rings stay where the player stood, not where
            /// they move.
            /// </summary>
            public Vector3 Center;
            public int anillo;
            public int siguiente;

            /// <summary>
            /// Ring 0 is one blast at the center. Ring k has radius 6k m and min(10, 4+k) blasts:
            /// ring 1 has 5, rings 6 to 8 have 10, for 66 in total.
            /// </summary>
            public void Detonate()
            {
                if (anillo >= 9 || Environment.TickCount - siguiente < 0) return;
                siguiente = Environment.TickCount + 320;
                float r = anillo * 6f;
                int puestos = anillo == 0 ? 1 : Math.Min(10, 4 + anillo);
                for (int i = 0; i < puestos; i++)
                {
                    // Each ring is turned by 0.5 rad more than the one before, so blasts do not
                    // line up ring to ring. Outer blasts are raised 1 m.
                    double a = Math.PI * 2 * i / puestos + anillo * 0.5;
                    Vector3 q = AlSuelo(new Vector3(Center.X + (float)Math.Cos(a) * r,
                                                    Center.Y + (float)Math.Sin(a) * r, Center.Z));
                    Native.FIRE.ADD_EXPLOSION(q.X, q.Y, q.Z + (anillo == 0 ? 0f : 1f),
                                              27, 4f, true, false, 2f);
                }
                anillo++;
            }
        }

        /// <summary>
        /// A text that is not a number uses the default. The result is then clamped, so "500" with
        /// bounds 1..30 gives 30.
        /// </summary>
        private static int Entero(string s, int porDefecto, int min, int max)
        {
            int v;
            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) v = porDefecto;
            return Math.Max(min, Math.Min(max, v));
        }

        private static string Leer(string f)
        {
            try
            {
                // Shares ReadWrite and Delete so the other program can rewrite the file while it
                // is being read. Any failure, including a missing file, returns "".
                using (FileStream fs = new FileStream(f, FileMode.Open, FileAccess.Read,
                                                      FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
            catch { return ""; }
        }

        private static void Escribir(string f, string texto)
        {
            // Replaces the whole file, without a byte-order mark. Errors are ignored.
            try { File.WriteAllText(f, texto, new UTF8Encoding(false)); }
            catch { }
        }

        // Anotar(): una linea con la hora en el log, hasta 4000 lineas por sesion.
        private void Anotar(string linea)
        {
            // The check comes before the increment. Once the limit is passed, further calls return
            // without writing.
            if (lineasLog > 4000) return;
            lineasLog++;
            try
            {
                // Each line is stamped with the local time as HH:mm:ss and ends in CRLF.
                string l = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " " + linea + "\r\n";
                File.AppendAllText(fLog, l, new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
