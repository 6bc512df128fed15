/*
 * Builds and runs a king-of-the-hill course from props. A ramp of tiled segments climbs from the
 * foot S to a flat hill platform, and the course can also have tilted side walls, a start platform
 * behind S, random obstacles and a goal segment. Build sets the shared geometry (fwd, right, dir,
 * horiz, tanA, topZ) that Tick, LaneOf, UphillSpot and AddObstacles all use to turn world
 * positions into along-slope and sideways distances. UseModel must accept a segment model before
 * Build, because every tile is sized from its box. Tick runs on each frame with a millisecond
 * clock: it handles death and respawn, falls, the capture countdown on the hill, the time limit,
 * the HUD and throttled state events. Every prop spawned is kept in props or obstacles so that
 * Destroy can delete it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

namespace TalteTor
{
    /// <summary>
    /// One course at a time: Build replaces any earlier course, and Destroy or Stop tears it down.
    /// Most timestamps are Environment.TickCount values in which 0 means unset, which is why the
    /// code turns a 0 reading into 1.
    /// </summary>
    public sealed class KothGame
    {
        public static readonly string[] SegModels = {
            "stt_prop_stunt_track_straight",
            "stt_prop_stunt_bblock_xl3", "stt_prop_stunt_bblock_lrg3",
            "prop_container_01a", "prop_container_05a",
        };
        /// <summary>
        /// Build always resets S to this point and heading to DefaultHeading, so every course is
        /// built at the same place facing heading 0.
        /// </summary>
        private static readonly Vector3 DefaultStart = new Vector3(-3300f, -1100f, 300f);
        private const float DefaultHeading = 0f;
        public static readonly string[] ObstacleModels = {
            "prop_mp_barrier_02b", "prop_barrier_work05",
            "prop_mp_conc_barrier_01", "prop_offroad_tyres02",
            "prop_haybale_03", "prop_container_05a",
            "prop_mp_cone_01", "prop_roadcone01a",
        };
        public static readonly string[] StartModels = {
            "stt_prop_stunt_bblock_lrg1", "stt_prop_stunt_bblock_lrg2",
            "stt_prop_stunt_bblock_lrg3", "stt_prop_stunt_bblock_mdm1",
            "stt_prop_stunt_bblock_mdm2", "stt_prop_stunt_bblock_mdm3",
            "prop_container_05a", "prop_container_01a",
        };
        /// <summary>
        /// Capture needs onHill plus a 2D distance from hillCenter of at most 5 m; Tick compares
        /// the squared distance with 25.
        /// </summary>
        private const float CircleRadius = 5f;
        /// <summary>
        /// After TeleportStart or TeleportTop, falls are not checked for this long, so the drop
        /// onto the platform is not counted as a fall.
        /// </summary>
        private const int GraceMs = 2000;
        /// <summary>
        /// Leaving the circle pauses the capture; staying out longer than this resets it, and the
        /// next entry starts again from CaptureMs.
        /// </summary>
        private const int PauseGraceMs = 2000;
        /// <summary>
        /// After a win, Tick only draws and reports state for this long, then sends the player back
        /// to the start.
        /// </summary>
        private const int CelebrateMs = 5000;
        /// <summary>
        /// Cap on props; PlaceM, PlaceWall, PlaceCenter and SetGoalLine skip placement without
        /// error once it is reached.
        /// </summary>
        private const int MaxSegments = 400;
        private const int MaxObstacles = 60;

        public bool Active;
        /// <summary>
        /// Percent 0..100 up the ramp; it is forced to 100 while onHill.
        /// </summary>
        public int Progress;
        /// <summary>
        /// Highest Progress since the last TeleportStart or Build.
        /// </summary>
        public int Best;
        public int Wins;
        public int Losses;
        public int Attempt;
        public int WallCount;
        /// <summary>
        /// Counts ramp tiles, hill and start platforms, walls and the goal segment.
        /// </summary>
        public int PieceCount { get { return props.Count; } }
        public int ObstacleCount { get { return obstacles.Count; } }

        private Model segModel;
        /// <summary>
        /// segMin and segMax are the local box of segModel; the centre of the top face of this box
        /// is the anchor that PlaceM lines up with the slope.
        /// </summary>
        private Vector3 segMin, segMax; // forma a la escala real del prop
        /// <summary>
        /// True when the box is at least as long in local Y as in X; segLen is the long side and
        /// segW the short side.
        /// </summary>
        private bool longIsY;
        private float segLen, segW;
        /// <summary>
        /// Build recomputes HillSize as max(12, Width + 4), and StartSize from the startDepth
        /// value.
        /// </summary>
        private float HillSize = 12f, StartSize = 10f, StartDepth = 10f;

        // S: pie de la rampa.
        private Vector3 S = DefaultStart;
        /// <summary>
        /// Build rounds Length up to a whole number of segments, so after Build it can be larger
        /// than requested.
        /// </summary>
        public float Angle = 30f, Length = 220f, Width = 24f;
        /// <summary>
        /// fwd and right are horizontal unit vectors. dir is the unit vector up the slope, fwd
        /// tilted up by Angle.
        /// </summary>
        private Vector3 fwd, right, dir;
        /// <summary>
        /// horiz is the horizontal run of the ramp, topZ the height of the hill surface, and tanA
        /// the rise per metre of run.
        /// </summary>
        private float heading, horiz, topZ, tanA;
        private bool noHill;
        public int CaptureMs = 10000;
        /// <summary>
        /// returnPos is where Stop sends the player, taken when a course is first built unless
        /// InheritReturn set it.
        /// </summary>
        private Vector3 hillCenter, startCenter, returnPos;
        private float returnHeading;
        private bool returnHigh;

        private readonly List<Prop> props = new List<Prop>();
        private readonly List<Prop> obstacles = new List<Prop>();
        public string ModelName = "";

        private bool capturing, paused, waitingRespawn, celebrating, onHill;
        private int captureLeft, outSince, graceUntil, celebrateUntil, unfreezeAt;
        private int lastTick, lastStateAt, aliveSince, verifyUntil, verifyTries, lastVerify;

        // Cuenta regresiva de la partida: a 0, el jugador muere.
        private int timeLimitMs = 600000, timeLeft;
        /// <summary>
        /// Time of the last kill request after the countdown ran out; while timeLeft stays at 0,
        /// Tick asks again every second.
        /// </summary>
        private int timedOutAt;
        private bool warned60, warned30, timedOut;
        private TextElement timerText;

        private TextElement hudText, bigText;
        private ContainerElement hudBox;
        private string lastSig = "";
        /// <summary>
        /// True while a restart coordinate override is set, so Destroy knows it must clear it.
        /// </summary>
        private bool restartOverride;
        /// <summary>
        /// The entity frozen by a teleport; Unfreeze releases it, either when unfreezeAt comes due
        /// or before the next freeze.
        /// </summary>
        private Entity frozenEnt;
        public string StartModelName = "";
        /// <summary>
        /// Set when any wall piece could not take its computed tilt and fell back to the rotation
        /// found by PickWallRotation.
        /// </summary>
        public bool WallTiltFailed;
        public float WallUp;
        /// <summary>
        /// Real ramp width, a whole number of segW; it can exceed Width and is used for the wall
        /// positions and the start-platform width.
        /// </summary>
        private float rampW;

        // Momento del último Build: durante 6 s Tick no mide nada.
        private int buildingAt;

        /// <summary>
        /// The goal segment is also held in props; SetGoalLine removes it from the list before
        /// deleting it.
        /// </summary>
        private Prop goalProp;
        // Modelo de la pista construida; se suelta al destruirla.
        private Model builtModel;
        private bool hasBuiltModel;

        /// <summary>
        /// The text and box elements are created once with empty captions; DrawHud sets caption,
        /// position, size and colour before each draw, and reuses the single hudBox for three
        /// rectangles.
        /// </summary>
        public KothGame()
        {
            hudText = new TextElement("", PointF.Empty, 0.4f, Color.White, GTA.UI.Font.ChaletLondon, Alignment.Center, true, true);
            bigText = new TextElement("", PointF.Empty, 1.6f, Color.FromArgb(255, 0xFF, 170, 30), GTA.UI.Font.Pricedown, Alignment.Center, true, true);
            hudBox = new ContainerElement(PointF.Empty, new SizeF(10f, 10f), Color.Black);
            timerText = new TextElement("", PointF.Empty, 0.6f, Color.White,
                GTA.UI.Font.ChaletLondon, Alignment.Center, true, true);
        }

        /// <summary>
        /// Restarts the countdown from timeLimitMs and re-arms the 60 s and 30 s warnings and the
        /// timeout. Build calls it, and so does Tick after a respawn or at the end of a
        /// celebration.
        /// </summary>
        private void ResetTimer()
        {
            timeLeft = timeLimitMs;
            warned60 = warned30 = false;
            timedOut = false;
        }

        // Se acabó el tiempo: aviso y muerte del jugador.
        private void TimeOut(FoxyMod mod, Ped me)
        {
            mod.Event("koth_timeout", new Dictionary<string, object> {
                { "progress", Progress }, { "inVehicle", me.IsInVehicle() }
            });
            mod.ShowSign("¡SE ACABÓ EL TIEMPO!", "Rey de la colina", 4000);
            mod.TimeUpKill(me, "koth_timeout");
        }

        /// <summary>
        /// Heading in degrees to a horizontal unit vector pointing to the side: h=0 gives (1,0,0)
        /// and h=90 gives (0,1,0).
        /// </summary>
        private static Vector3 Right(float h)
        {
            double r = h * Math.PI / 180.0;
            return new Vector3((float)Math.Cos(r), (float)Math.Sin(r), 0f);
        }

        /// <summary>
        /// Heading in degrees to the horizontal facing vector: h=0 gives (0,1,0) and h=90 gives
        /// (-1,0,0). The cross product of Right(h) and Fwd(h) points straight up.
        /// </summary>
        private static Vector3 Fwd(float h)
        {
            double r = h * Math.PI / 180.0;
            return new Vector3((float)-Math.Sin(r), (float)Math.Cos(r), 0f);
        }

        private static float Dot(Vector3 a, Vector3 b) { return a.X*b.X + a.Y*b.Y + a.Z*b.Z; }

        /// <summary>
        /// Reads the model's box and accepts it only when the long side is 3..80 m, the short side
        /// 1..40 m and the height at most 12 m. A 10 x 3 x 1 box passes; a 100 m piece does not. On
        /// rejection, segModel, its box and ModelName are not updated, though longIsY, segLen and
        /// segW already hold the rejected model's values.
        /// </summary>
        public bool UseModel(Model m, string name)
        {
            FoxyMod.ModelBox(m, out segMin, out segMax);
            float xd = segMax.X - segMin.X, yd = segMax.Y - segMin.Y, zd = segMax.Z - segMin.Z;
            longIsY = yd >= xd;
            segLen = longIsY ? yd : xd;
            segW = longIsY ? xd : yd;
            if (segLen < 3f || segLen > 80f || segW < 1f || segW > 40f || zd > 12f) return false;
            segModel = m;
            ModelName = name;
            return true;
        }

        // Prueba con el modelo vivo tumbado a los cuatro lados y se queda con el que
        // deje el lado largo más alineado con want.
        private Vector3 PickRotation(float tilt, float yaw, Vector3 want)
        {
            Vector3[] cand = longIsY
                ? new[] { new Vector3(tilt, 0, yaw), new Vector3(-tilt, 0, yaw),
                          new Vector3(tilt, 0, yaw+180), new Vector3(-tilt, 0, yaw+180) }
                : new[] { new Vector3(0, tilt, yaw-90), new Vector3(0, -tilt, yaw-90),
                          new Vector3(0, tilt, yaw+90), new Vector3(0, -tilt, yaw+90) };
            Prop p = World.CreateProp(segModel, S + new Vector3(0, 0, 50f), false, false);
            // If the test prop cannot be created, the first candidate is returned without scoring.
            if (p == null) return cand[0];
            Vector3 lenAxis = longIsY ? new Vector3(0, 1, 0) : new Vector3(1, 0, 0);
            Vector3 best = cand[0];
            float bestDot = float.MinValue;
            try
            {
                foreach (Vector3 c in cand)
                {
                    Function.Call(Hash.SET_ENTITY_ROTATION, p.Handle, c.X, c.Y, c.Z, 2, true);
                    Vector3 ax = p.GetOffsetPosition(lenAxis) - p.Position;
                    float d = Dot(ax, want);
                    if (d > bestDot) { bestDot = d; best = c; }
                }
            }
            finally { try { if (p.Exists()) p.Delete(); } catch {} }
            return best;
        }

        /// <summary>
        /// Places one segment so that the centre of its top face lands on top.
        /// </summary>
        private void Place(Vector3 top, Vector3 rot) { PlaceM(segModel, segMin, segMax, top, rot); }

        // Como PickRotation, pero probando inclinaciones, giros y rumbos: puntúa el lado
        // largo contra want y el ancho contra normal.
        private bool PickWallRotation(Vector3 want, Vector3 normal, out Vector3 best)
        {
            best = Vector3.Zero;
            Prop p = World.CreateProp(segModel, S + new Vector3(0, 0, 50f), false, false);
            if (p == null) return false;
            Vector3 lenAxis = longIsY ? new Vector3(0, 1, 0) : new Vector3(1, 0, 0);
            Vector3 wdAxis = longIsY ? new Vector3(1, 0, 0) : new Vector3(0, 1, 0);
            List<float> tilts = new List<float>();
            foreach (float t in new[]{ Angle, 90f - Angle, 90f + Angle, 180f - Angle })
            { tilts.Add(t); tilts.Add(-t); }
            float[] rolls = { 0f, 90f, -90f, 180f };
            float[] yaws = { heading, heading + 90f, heading - 90f, heading + 180f };
            float bestScore = float.MinValue;
            try
            {
                Vector3 c0 = p.Position;
                foreach (float tl in tilts)
                    foreach (float roll in rolls)
                        foreach (float yw in yaws)
                        {
                            Function.Call(Hash.SET_ENTITY_ROTATION, p.Handle, tl, roll, yw, 2, true);
                            float score = Dot(p.GetOffsetPosition(lenAxis) - c0, want)
                                        + Math.Abs(Dot(p.GetOffsetPosition(wdAxis) - c0, normal));
                            if (score > bestScore) { bestScore = score; best = new Vector3(tl, roll, yw); }
                        }
            }
            finally { try { if (p.Exists()) p.Delete(); } catch {} }
            return bestScore > 1.9f;
        }

        // Igual que PlaceM, pero el ancla es el centro de la caja del prop (no su cara de arriba).
        private void PlaceCenter(Vector3 center, Vector3 rot)
        {
            if (props.Count >= MaxSegments) return;
            Prop p = World.CreateProp(segModel, center, false, false);
            if (p == null) return;
            props.Add(p);
            Function.Call(Hash.SET_ENTITY_ROTATION, p.Handle, rot.X, rot.Y, rot.Z, 2, true);
            Vector3 here = p.GetOffsetPosition((segMin + segMax) * 0.5f);
            Vector3 c = p.Position + (center - here);
            Function.Call(Hash.SET_ENTITY_COORDS_NO_OFFSET, p.Handle,
                c.X, c.Y, c.Z, false, false, false);
            Function.Call(Hash.FREEZE_ENTITY_POSITION, p.Handle, true);
            Function.Call(Hash.SET_ENTITY_COLLISION, p.Handle, true, false);
            Function.Call(Hash.SET_ENTITY_LOD_DIST, p.Handle, 1500);
        }

        private static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.Y*b.Z - a.Z*b.Y, a.Z*b.X - a.X*b.Z, a.X*b.Y - a.Y*b.X);
        }

        // Cuaternión a partir de los ejes en que queremos que apunte cada eje local del
        // prop; así la inclinación de la muralla se fija de un golpe.
        private static Quaternion FromAxes(Vector3 X, Vector3 Y, Vector3 Z)
        {
            float m00 = X.X, m10 = X.Y, m20 = X.Z;
            float m01 = Y.X, m11 = Y.Y, m21 = Y.Z;
            float m02 = Z.X, m12 = Z.Y, m22 = Z.Z;
            float diag = m00 + m11 + m22, x, y, z, w;
            if (diag > 0f)
            {
                float s = (float)Math.Sqrt(diag + 1.0) * 2f;
                w = 0.25f * s; x = (m21 - m12) / s; y = (m02 - m20) / s; z = (m10 - m01) / s;
            }
            else if (m00 > m11 && m00 > m22)
            {
                float s = (float)Math.Sqrt(1.0 + m00 - m11 - m22) * 2f;
                w = (m21 - m12) / s; x = 0.25f * s; y = (m01 + m10) / s; z = (m02 + m20) / s;
            }
            else if (m11 > m22)
            {
                float s = (float)Math.Sqrt(1.0 + m11 - m00 - m22) * 2f;
                w = (m02 - m20) / s; x = (m01 + m10) / s; y = 0.25f * s; z = (m12 + m21) / s;
            }
            else
            {
                float s = (float)Math.Sqrt(1.0 + m22 - m00 - m11) * 2f;
                w = (m10 - m01) / s; x = (m02 + m20) / s; y = (m12 + m21) / s; z = 0.25f * s;
            }
            return new Quaternion(x, y, z, w);
        }

        // Coloca un pedazo de muralla con la inclinación del cuaternión q, centrado por
        // su caja medida con el modelo vivo, y lo deja congelado.
        private void PlaceWall(Vector3 center, Quaternion q, Vector3 wantLong, Vector3 wantWide,
                               Vector3 fallback, Vector3 fallbackCenter)
        {
            if (props.Count >= MaxSegments) return;
            Prop p = World.CreateProp(segModel, center, false, false);
            if (p == null) return;
            props.Add(p);
            Vector3 lenAxis = longIsY ? new Vector3(0, 1, 0) : new Vector3(1, 0, 0);
            Vector3 wdAxis = longIsY ? new Vector3(1, 0, 0) : new Vector3(0, 1, 0);
            // Se prueban q y su variante con el vector opuesto y se queda la que deja el
            // lado largo y el ancho donde se pidieron.
            var opts = new[] { q, new Quaternion(-q.X, -q.Y, -q.Z, q.W) };
            bool ok = false;
            foreach (Quaternion cand in opts)
            {
                p.Quaternion = cand;
                Vector3 c0 = p.Position;
                if (Dot(p.GetOffsetPosition(lenAxis) - c0, wantLong) > 0.98f &&
                    Dot(p.GetOffsetPosition(wdAxis) - c0, wantWide) > 0.98f) { ok = true; break; }
            }
            if (!ok)
            {
                // Ninguna cuadra: rotación de respaldo y su centro.
                Function.Call(Hash.SET_ENTITY_ROTATION, p.Handle, fallback.X, fallback.Y, fallback.Z, 2, true);
                WallTiltFailed = true;
                center = fallbackCenter;
            }
            // Measured after the final rotation, so the box centre lands on center whatever the
            // model's pivot offset.
            Vector3 here = p.GetOffsetPosition((segMin + segMax) * 0.5f);
            Vector3 c = p.Position + (center - here);
            Function.Call(Hash.SET_ENTITY_COORDS_NO_OFFSET, p.Handle, c.X, c.Y, c.Z, false, false, false);
            Function.Call(Hash.FREEZE_ENTITY_POSITION, p.Handle, true);
            Function.Call(Hash.SET_ENTITY_COLLISION, p.Handle, true, false);
            Function.Call(Hash.SET_ENTITY_LOD_DIST, p.Handle, 1500);
        }

        // Paredes laterales a lo largo de la rampa: una fila por lado, inclinadas tilt
        // grados hacia fuera y asomando visible metros sobre el piso.
        private void BuildWalls(int rows, float visible, float tilt)
        {
            double a = Angle * Math.PI / 180.0, t = tilt * Math.PI / 180.0;
            Vector3 n = -fwd * (float)Math.Sin(a) + new Vector3(0f, 0f, (float)Math.Cos(a));
            Vector3 fallback;
            // When no test rotation scores above 1.9, the ramp gets no walls at all and WallCount
            // stays 0.
            if (!PickWallRotation(dir, n, out fallback)) return;
            // Skips every wall unless both rows fit and 40 more props would still be under
            // MaxSegments.
            if (props.Count + rows*2 + 40 > MaxSegments) return;

            float depth = segW;
            float thick = segMax.Z - segMin.Z;
            // A piece cannot show more than its own width; with segW 8 and wallHeight 5.1, 5.1 m
            // shows above the surface.
            float vis = Math.Min(visible, depth);
            WallUp = vis;
            float cosT = (float)Math.Cos(t), sinT = (float)Math.Sin(t);
            int n0 = props.Count;
            WallTiltFailed = false;
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 r = right * side;
                // The normal is tilted outward toward side r: tilt 0 stands the wall straight up
                // from the surface, and tilt 30 gives n*0.866 plus r*0.5. wantWide is
                // perpendicular to it and points outward for positive tilts.
                Vector3 wantLong = n * cosT + r * sinT;
                Vector3 wantWide = r * cosT - n * sinT;
                Quaternion q = longIsY
                    ? FromAxes(wantLong, dir, Cross(wantLong, dir))
                    : FromAxes(dir, wantLong, Cross(dir, wantLong));
                for (int i = 0; i < rows; i++)
                {
                    // Point on the ramp surface at the outer edge of the tiled width (plus or
                    // minus rampW/2), halfway along segment i.
                    Vector3 on = S + dir * ((i + 0.5f) * segLen) + right * (side * rampW * 0.5f);
                    // Moving by vis - depth/2 along wantLong puts the top edge vis above the
                    // surface and buries the rest: with depth 8 and vis 5.1 the centre sits 1.1 up
                    // and the piece spans -2.9..5.1. The half-thickness shift puts the inner face
                    // on the edge line.
                    PlaceWall(on + wantLong * (vis - depth*0.5f) + wantWide * (thick*0.5f),
                              q, dir, wantLong, fallback, on + n * (vis - depth*0.5f) + r * (thick*0.5f));
                }
            }
            // Counts the pieces actually created on both sides, which can be fewer than rows*2 if
            // a spawn failed or the cap was reached.
            WallCount = props.Count - n0;
        }

        /// <summary>
        /// Spawns at top, applies rot, then moves the prop by the gap between top and the world
        /// position of its box's top-face centre, so that face ends up exactly at top. Each prop is
        /// frozen, given collision and drawn out to 1500 m.
        /// </summary>
        private void PlaceM(Model model, Vector3 mn, Vector3 mx, Vector3 top, Vector3 rot)
        {
            if (props.Count >= MaxSegments) return;
            Prop p = World.CreateProp(model, top, false, false);
            if (p == null) return;
            props.Add(p);
            Function.Call(Hash.SET_ENTITY_ROTATION, p.Handle, rot.X, rot.Y, rot.Z, 2, true);
            Vector3 here = p.GetOffsetPosition(new Vector3((mn.X+mx.X)*0.5f, (mn.Y+mx.Y)*0.5f, mx.Z));
            Vector3 c = p.Position + (top - here);
            Function.Call(Hash.SET_ENTITY_COORDS_NO_OFFSET, p.Handle,
                c.X, c.Y, c.Z, false, false, false);
            Function.Call(Hash.FREEZE_ENTITY_POSITION, p.Handle, true);
            Function.Call(Hash.SET_ENTITY_COLLISION, p.Handle, true, false);
            Function.Call(Hash.SET_ENTITY_LOD_DIST, p.Handle, 1500);
        }

        /// <summary>
        /// Covers size metres beyond edge along fwd*side with ceil(size/segLen) rows and
        /// ceil(max(size, Width)/segW) columns (at most 16), centred on the ramp axis. With size 28
        /// and segLen 10, three rows cover 30 m. For a negative side, start moves the rows forward
        /// so that the far end stays at size.
        /// </summary>
        private void Platform(Vector3 edge, float side, float size, Vector3 flatRot)
        {
            int n = Math.Max(1, (int)Math.Ceiling(size / segLen));
            int wn = Math.Max(1, Math.Min(16, (int)Math.Ceiling(Math.Max(size, Width) / segW)));
            float start = side < 0f ? Math.Max(0f, n*segLen - size) : 0f;
            for (int i = 0; i < n; i++)
                for (int k = 0; k < wn; k++)
                    Place(edge + fwd * (side*(i + 0.5f)*segLen + start)
                        + right * ((k + 0.5f)*segW - wn*segW*0.5f), flatRot);
        }

        // Posición lateral del punto en la rampa, 0..1.
        public float LaneOf(Vector3 P, float meters, out float spread)
        {
            float half = Math.Max(1f, Width*0.5f - 2.5f);
            spread = meters / (2f*half);
            if (!Active) return 0.5f;
            Vector3 d = P - S;
            float latp = d.X*right.X + d.Y*right.Y;
            return Math.Max(0f, Math.Min(1f, (latp / half + 1f) * 0.5f));
        }

        // Punto en la rampa mirando cuesta abajo, ahead metros por delante de P hacia la
        // cima; cerca de la cima, sobre la colina. Devuelve false si no hay pista o colina.
        public bool UphillSpot(Vector3 P, float ahead, float lat01,
                               out Vector3 pos, out Vector3 down, out float hdg, out float pitch)
        {
            pos = Vector3.Zero; down = Vector3.Zero; hdg = 0f; pitch = 0f;
            if (!Active) return false;
            Vector3 d = P - S;
            float latp = d.X*right.X + d.Y*right.Y;
            float proj = d.X*fwd.X + d.Y*fwd.Y;
            float along = Math.Max(0f, proj) + ahead;
            float half = Math.Max(1f, Width*0.5f - 2.5f);
            float lat = (lat01*2f - 1f) * half;
            float zpos;
            if (proj >= horiz - 12f || along >= horiz - 3f)
            {
                if (proj >= horiz - 12f && noHill) return false;
                if (proj >= horiz - 12f) { along = horiz + Math.Max(6f, HillSize - 4f);
                    down = -fwd; zpos = topZ; }
                else { along = horiz - 3f; down = -dir; zpos = S.Z + along*tanA; pitch = -Angle; }
            }
            else
            {
                down = -dir;
                zpos = S.Z + along*tanA;
                pitch = -Angle;
            }
            pos = S + fwd*along + right*lat;
            pos.Z = zpos + 1.6f;
            hdg = heading + 180f;
            return true;
        }

        // Plataforma de salida con otro modelo; false si sus medidas no sirven.
        public bool BuildStart(Model m, string name)
        {
            Vector3 mn, mx;
            FoxyMod.ModelBox(m, out mn, out mx);
            float xd = mx.X - mn.X, yd = mx.Y - mn.Y, zd = mx.Z - mn.Z;
            bool lY = yd >= xd;
            float lg = lY ? yd : xd, wd = lY ? xd : yd;
            if (lg > 30f || lg < 2f || wd < 2f || zd > 12f) return false;
            Vector3 rot = new Vector3(0f, 0f, lY ? heading : heading - 90f);
            int n = Math.Max(1, (int)Math.Ceiling(StartDepth / lg));
            int k = Math.Max(1, Math.Min(20, (int)Math.Ceiling(rampW / wd)));
            for (int i = 0; i < n; i++)
                for (int j = 0; j < k; j++)
                    PlaceM(m, mn, mx, S - fwd*((i + 0.5f)*lg)
                        + right*((j + 0.5f)*wd - k*wd*0.5f), rot);
            SetStartArea(n * lg);
            StartModelName = name;
            return true;
        }

        // Salida hecha con los segmentos de la pista, atravesados.
        public void FallbackStart()
        {
            Vector3 rot = PickRotation(0f, heading - 90f, right);
            StartPlatform(new Vector3(S.X, S.Y, S.Z), rot);
            SetStartArea(Math.Max(1, (int)Math.Ceiling(StartDepth / segW)) * segW);
            StartModelName = ModelName + " (atravesadas)";
        }

        /// <summary>
        /// Moves startCenter at most 6 m behind S (depth 12 gives 6, depth 8 gives 4), sets the
        /// game's restart point 1 m above it facing up the ramp, and ends the quiet window that
        /// follows Build.
        /// </summary>
        private void SetStartArea(float depth)
        {
            buildingAt = 0;
            StartSize = depth;
            startCenter = new Vector3(S.X, S.Y, S.Z) - fwd * Math.Min(depth * 0.5f, 6f);
            Function.Call(Hash.SET_RESTART_COORD_OVERRIDE,
                startCenter.X, startCenter.Y, startCenter.Z + 1f, heading);
            restartOverride = true;
        }

        /// <summary>
        /// Each row is centred segW*(i+0.5) behind edge, with its top face at the height of edge.
        /// </summary>
        private void StartPlatform(Vector3 edge, Vector3 sideRot)
        {
            int n = Math.Max(1, (int)Math.Ceiling(StartDepth / segW));
            for (int i = 0; i < n; i++)
                Place(edge - fwd * ((i + 0.5f) * segW), sideRot);
        }

        // Fija el retorno a casa; durante un minuto el siguiente Build no lo pisa.
        public void InheritReturn(Vector3 pos, float h, bool high)
        {
            returnPos = pos; returnHeading = h; returnHigh = high;
            returnLockedAt = Environment.TickCount; if (returnLockedAt == 0) returnLockedAt = 1;
        }
        private int returnLockedAt;

        /// <summary>
        /// Rebuilds the whole course from the parameters in p at DefaultStart. It uses segModel as
        /// UseModel left it and replaces any earlier course. The player is not moved here.
        /// </summary>
        public void Build(Ped me, Dictionary<string, object> p)
        {
            // A return point counts as already saved when a course is running or InheritReturn was
            // called less than 60 s ago; each Build uses up the lock.
            bool locked = Active || (returnLockedAt != 0 && Environment.TickCount - returnLockedAt < 60000);
            returnLockedAt = 0;
            // Si el modelo es el mismo, no se suelta al destruir.
            if (hasBuiltModel && builtModel.Hash == segModel.Hash) hasBuiltModel = false;
            // Destroy clears Active, so the earlier state has to be read first.
            Destroy();
            builtModel = segModel;
            hasBuiltModel = true;

            Angle = FoxyJson.Float(p, "angle", 30f, 20f, 45f);
            Length = FoxyJson.Float(p, "length", 220f, 50f, 320f);
            Width = FoxyJson.Float(p, "width", 24f, 6f, 30f);
            // The hill is always at least 4 m wider than the ramp and never smaller than 12 m.
            HillSize = Math.Max(12f, Width + 4f);
            StartSize = StartDepth = FoxyJson.Float(p, "startDepth", 10f, 4f, 40f);
            CaptureMs = FoxyJson.Int(p, "captureSec", 10, 5, 30) * 1000;
            // The -1 default means no seconds value was given, so the minutes value is used (10
            // minutes is 600000 ms). A result of 0 turns the countdown off in Tick and DrawHud.
            int tl = FoxyJson.Int(p, "timeLimitSec", -1, -1, 7200);
            timeLimitMs = tl >= 0 ? tl * 1000 : FoxyJson.Int(p, "timeLimitMin", 10, 0, 120) * 60000;
            ResetTimer();
            // Solo si no había pista ni retorno heredado se guarda dónde volver.
            if (!locked) { returnPos = FoxyMod.PosOf(me); returnHeading = me.Heading;
                returnHigh = FoxyMod.HighUp(me); }

            heading = DefaultHeading;
            S = DefaultStart;
            fwd = Fwd(heading); right = Right(heading);
            double ang = Angle * Math.PI / 180.0;
            // Up to 40 segments along the slope, and Length is rounded to them. With Length 220
            // and segLen 30 that is 8 segments and 240 m; at 30 degrees, horiz is about 207.8 and
            // topZ is S.Z + 120.
            int rampN = Math.Max(1, Math.Min(40, (int)Math.Ceiling(Length / segLen)));
            Length = rampN * segLen;
            dir = fwd * (float)Math.Cos(ang) + new Vector3(0f, 0f, (float)Math.Sin(ang));
            horiz = Length * (float)Math.Cos(ang);
            tanA = (float)Math.Tan(ang);
            topZ = S.Z + Length * (float)Math.Sin(ang);

            // With Width 24 and segW 10, wn is 3 and rampW is 30.
            int wn = Math.Max(1, Math.Min(16, (int)Math.Ceiling(Width / segW)));
            rampW = wn * segW;
            // Each call spawns and deletes a temporary prop to find the rotation that puts the
            // long side up the slope, or along fwd for the flat hill.
            Vector3 rampRot = PickRotation(Angle, heading, dir);
            Vector3 flatRot = PickRotation(0f, heading, fwd);
            // Tile centres sit at half-segment steps along dir from S, and Place puts each top
            // face on that line, so the driving surface starts exactly at S.
            for (int i = 0; i < rampN; i++)
                for (int j = 0; j < wn; j++)
                    Place(S + dir*((i + 0.5f)*segLen) + right*((j + 0.5f)*segW - wn*segW*0.5f), rampRot);

            // A provisional start centre; BuildStart or FallbackStart later replace it through
            // SetStartArea.
            startCenter = new Vector3(S.X, S.Y, S.Z) - fwd*(StartSize*0.5f);
            buildingAt = Environment.TickCount == 0 ? 1 : Environment.TickCount;
            Vector3 edge = S + dir*Length;
            Vector3 hillEdge = new Vector3(edge.X, edge.Y, topZ);
            // The hill platform begins at the top edge of the ramp and its centre is half a hill
            // length further along fwd.
            hillCenter = hillEdge + fwd*(HillSize*0.5f);
            noHill = FoxyJson.Bool(p, "noHill", false);
            if (!noHill) Platform(hillEdge, 1f, HillSize, flatRot);
            WallCount = 0;
            WallUp = 0f;
            WallTiltFailed = false;
            // Walls are on unless turned off, with one row per ramp segment on each side.
            if (FoxyJson.Bool(p, "walls", true))
                BuildWalls(rampN,
                    FoxyJson.Float(p, "wallHeight", 5.1f, 1f, 8f),
                    FoxyJson.Float(p, "wallTilt", 30f, 0f, 60f));

            Active = true;
            Progress = Best = 0;
            Wins = Losses = Attempt = 0;
            capturing = paused = celebrating = waitingRespawn = false;
            lastSig = "";
            // Respawns now happen near the start platform instead of the game's own choice.
            Function.Call(Hash.SET_RESTART_COORD_OVERRIDE,
                startCenter.X, startCenter.Y, startCenter.Z + 1f, heading);
            restartOverride = true;
        }

        /// <summary>
        /// Adds the handles of every track piece and obstacle to the caller's set, skipping null
        /// entries.
        /// </summary>
        public void CollectPieces(HashSet<int> into)
        {
            foreach (Prop p in props) if (p != null) into.Add(p.Handle);
            foreach (Prop o in obstacles) if (o != null) into.Add(o.Handle);
        }

        /// <summary>
        /// The point dist metres past the top of the ramp along fwd, at ground height zero.
        /// </summary>
        public Vector3 GoalPoint(float dist)
        {
            Vector3 m = S + fwd * (horiz + dist);
            m.Z = 0f;
            return m;
        }

        /// <summary>
        /// Any earlier goal segment is always removed first; a dist of 0 or less, or no active
        /// course, only clears it. The new segment is laid across the heading with its top face 1.5
        /// m above zero height, and goalProp is set only if Place really added a prop.
        /// </summary>
        public void SetGoalLine(float dist)
        {
            if (goalProp != null) { props.Remove(goalProp); try { if (goalProp.Exists()) goalProp.Delete(); } catch {} goalProp = null; }
            if (!Active || dist <= 0f || props.Count >= MaxSegments) return;
            int before = props.Count;
            Vector3 m = GoalPoint(dist); m.Z = 1.5f;
            Place(m, PickRotation(0f, heading - 90f, right));
            if (props.Count > before) goalProp = props[props.Count - 1];
        }

        /// <summary>
        /// Read-only views of the geometry that Build computed.
        /// </summary>
        public Vector3 StartSpot { get { return startCenter; } }
        public Vector3 SlopeStart { get { return S; } }
        public Vector3 Forward { get { return fwd; } }
        public float HeadingDeg { get { return heading; } }
        public float RampHoriz { get { return horiz; } }
        public float RampTan { get { return tanA; } }

        /// <summary>
        /// Deletes every obstacle still in the world and empties the list; props is left as it is.
        /// </summary>
        public void ClearObstacles()
        {
            foreach (Prop p in obstacles)
                try { if (p != null && p.Exists()) p.Delete(); } catch { }
            obstacles.Clear();
        }

        public int AddObstacles(List<Model> models, int n)
        {
            return AddObstacles(models, n, 0, Vector3.Zero, false);
        }

        /// <summary>
        /// Each obstacle is placed between 12% and 90% of horiz along the ramp (24..180 m for horiz
        /// 200) and within Width/2 - 2 of the centre line. Its height is the slope height there.
        /// </summary>
        public int AddObstacles(List<Model> models, int n, int cap, Vector3 avoid, bool useAvoid)
        {
            if (!Active || models.Count == 0) return 0;
            // Con cap > 0 no se pasa de cap: se borran primero los obstáculos más viejos.
            // Con useAvoid se evita poner obstáculos a menos de 14 m de avoid.
            if (cap > 0)
            {
                if (n > cap) n = cap;
                // The oldest obstacles go first: with cap 20, 18 already placed and n 5, three are
                // removed.
                while (obstacles.Count > 0 && obstacles.Count + n > cap)
                {
                    Prop old = obstacles[0]; obstacles.RemoveAt(0);
                    try { if (old != null && old.Exists()) old.Delete(); } catch { }
                }
            }
            Random rnd = FoxyMod.Rnd;
            double ang = Angle * Math.PI / 180.0;
            Vector3 normal = -fwd * (float)Math.Sin(ang) + new Vector3(0f, 0f, (float)Math.Cos(ang));
            int made = 0;
            for (int k = 0; k < n && obstacles.Count < MaxObstacles; k++)
            {
                Model m = models[rnd.Next(models.Count)];
                Vector3 mn, mx;
                FoxyMod.ModelBox(m, out mn, out mx);
                float s = horiz * (0.12f + (float)rnd.NextDouble() * 0.78f);
                float half = Math.Max(1f, Width*0.5f - 2f);
                float latp = ((float)rnd.NextDouble()*2f - 1f) * half;
                Vector3 pos = S + fwd*s + right*latp;
                // Up to six new rolls; if the last one is still within 14 m of avoid, it is used
                // anyway.
                for (int tries = 0; useAvoid && tries < 6 && pos.DistanceTo2D(avoid) < 14f; tries++)
                {
                    s = horiz * (0.12f + (float)rnd.NextDouble() * 0.78f);
                    latp = ((float)rnd.NextDouble()*2f - 1f) * half;
                    pos = S + fwd*s + right*latp;
                }
                pos.Z = S.Z + s * tanA;
                Prop p = World.CreateProp(m, pos + new Vector3(0f, 0f, 3f), false, false);
                // A failed spawn skips this try but still uses up one of the n tries.
                if (p == null) continue;
                obstacles.Add(p);
                // Faces the heading or turns 90 from it, plus random jitter of up to 15 degrees
                // either way.
                float yaw = heading + (rnd.Next(2) == 0 ? 0f : 90f) + (float)(rnd.NextDouble()*30.0 - 15);
                // Four tilts of Angle around local X or Y; the one whose local up axis is closest
                // to the ramp normal lets the obstacle lie flat on the slope.
                Vector3[] oc = {
                    new Vector3(Angle, 0, yaw), new Vector3(-Angle, 0, yaw),
                    new Vector3(0, Angle, yaw), new Vector3(0, -Angle, yaw)
                };
                Vector3 bestRot = oc[0];
                float bestDot = float.MinValue;
                foreach (Vector3 cand in oc)
                {
                    Function.Call(Hash.SET_ENTITY_ROTATION, p.Handle, cand.X, cand.Y, cand.Z, 2, true);
                    Vector3 axis = p.GetOffsetPosition(new Vector3(0f, 0f, 1f)) - p.Position;
                    float d = axis.X*normal.X + axis.Y*normal.Y + axis.Z*normal.Z;
                    if (d > bestDot) { bestDot = d; bestRot = cand; }
                }
                Function.Call(Hash.SET_ENTITY_ROTATION, p.Handle, bestRot.X, bestRot.Y, bestRot.Z, 2, true);
                // The prop is moved so the centre of its box's bottom face sits on the slope
                // point.
                Vector3 here = p.GetOffsetPosition(new Vector3((mn.X+mx.X)*0.5f, (mn.Y+mx.Y)*0.5f, mn.Z));
                Vector3 c = p.Position + (pos - here);
                Function.Call(Hash.SET_ENTITY_COORDS_NO_OFFSET, p.Handle,
                    c.X, c.Y, c.Z, false, false, false);
                Function.Call(Hash.FREEZE_ENTITY_POSITION, p.Handle, true);
                Function.Call(Hash.SET_ENTITY_COLLISION, p.Handle, true, false);
                Function.Call(Hash.SET_ENTITY_LOD_DIST, p.Handle, 1500);
                made++;
            }
            // Counts only the obstacles created; it can be less than n when spawns fail or
            // MaxObstacles is reached.
            return made;
        }

        /// <summary>
        /// Only the model held for the last Build is released, and only once.
        /// </summary>
        private void ReleaseBuiltModel()
        {
            if (!hasBuiltModel) return;
            hasBuiltModel = false;
            try { builtModel.MarkAsNoLongerNeeded(); } catch { }
        }

        /// <summary>
        /// Deletes obstacles and track pieces, unfreezes the player, resets the build and respawn
        /// flags, releases the model and clears the restart override. With nothing built it only
        /// resets state. Scores and the return point are kept.
        /// </summary>
        public void Destroy()
        {
            ClearObstacles();
            foreach (Prop p in props)
                try { if (p != null && p.Exists()) p.Delete(); } catch { }
            props.Clear();
            goalProp = null;
            Unfreeze();
            Active = false;
            verifyUntil = 0; buildingAt = 0; waitingRespawn = false;
            ReleaseBuiltModel();
            if (restartOverride)
            {
                try { Function.Call(Hash.CLEAR_RESTART_COORD_OVERRIDE); } catch { }
                restartOverride = false;
            }
        }

        /// <summary>
        /// The player is sent home only if a course was running before the teardown.
        /// </summary>
        public void Stop(Ped me)
        {
            bool was = Active;
            Destroy();
            if (was) ReturnPlayer(me);
        }

        /// <summary>
        /// Requests collision at the target first so the ground is loaded, then puts the entity
        /// from FoxyMod.Mover 0.5 m above returnPos and restores the saved heading. ParachuteIfHigh
        /// receives the height flag saved with the point. A dead or null player is left where it
        /// is.
        /// </summary>
        public void ReturnPlayer(Ped me)
        {
            if (me == null || me.IsDead) return;
            Entity e = FoxyMod.Mover(me);
            Function.Call(Hash.REQUEST_COLLISION_AT_COORD, returnPos.X, returnPos.Y, returnPos.Z);
            Function.Call(Hash.SET_ENTITY_COORDS, e.Handle, returnPos.X, returnPos.Y,
                returnPos.Z + 0.5f, false, false, false, false);
            e.Heading = returnHeading;
            FoxyMod.ParachuteIfHigh(me, returnHigh);
        }

        /// <summary>
        /// Clears the score counters and lastSig, so the next SendState reports the change at once.
        /// </summary>
        public void ResetScores()
        {
            Wins = 0;
            Losses = 0;
            Attempt = 0;
            Best = 0;
            Progress = 0;
            lastSig = "";
        }

        /// <summary>
        /// Stops all motion, puts the entity 1 m above startCenter facing up the ramp and freezes
        /// it for 600 ms; Tick releases it when that time comes. It also starts the 2 s fall grace,
        /// resets Progress and Best and drops any capture. The countdown is not reset here.
        /// </summary>
        public void TeleportStart(Ped me)
        {
            if (me == null || me.IsDead) return;
            Entity e = FoxyMod.Mover(me);
            Function.Call(Hash.SET_ENTITY_VELOCITY, e.Handle, 0f, 0f, 0f);
            Function.Call(Hash.SET_ENTITY_COORDS, e.Handle,
                startCenter.X, startCenter.Y, startCenter.Z + 1f, false, false, false, false);
            e.Heading = heading;
            Unfreeze();
            Function.Call(Hash.FREEZE_ENTITY_POSITION, e.Handle, true);
            frozenEnt = e;
            unfreezeAt = Environment.TickCount + 600;
            if (unfreezeAt == 0) unfreezeAt = 1;
            graceUntil = Environment.TickCount + GraceMs;
            Progress = Best = 0;
            capturing = paused = false;
        }

        // Lleva al jugador a lo alto de la colina, congelado un instante.
        public void TeleportTop(Ped me)
        {
            if (me == null || me.IsDead) return;
            Entity e = FoxyMod.Mover(me);
            Vector3 top = S + fwd*(horiz + 3f);
            top.Z = topZ + 1f;
            Function.Call(Hash.REQUEST_COLLISION_AT_COORD, top.X, top.Y, top.Z);
            Function.Call(Hash.SET_ENTITY_VELOCITY, e.Handle, 0f, 0f, 0f);
            Function.Call(Hash.SET_ENTITY_COORDS, e.Handle,
                top.X, top.Y, top.Z, false, false, false, false);
            e.Heading = heading;
            Unfreeze();
            Function.Call(Hash.FREEZE_ENTITY_POSITION, e.Handle, true);
            frozenEnt = e;
            unfreezeAt = Environment.TickCount + 600;
            if (unfreezeAt == 0) unfreezeAt = 1;
            graceUntil = Environment.TickCount + GraceMs;
            verifyUntil = 0;
            capturing = paused = false;
        }

        /// <summary>
        /// True while waiting for a respawn, while celebrating, and for 6 s after Build unless a
        /// start platform was built since.
        /// </summary>
        public bool Busy
        {
            get
            {
                return waitingRespawn || celebrating
                    || (buildingAt != 0 && Environment.TickCount - buildingAt < 6000);
            }
        }

        /// <summary>
        /// Any error while unfreezing an entity that has gone is ignored; the reference and the
        /// timer are cleared either way.
        /// </summary>
        private void Unfreeze()
        {
            if (frozenEnt != null)
            {
                try { if (frozenEnt.Exists())
                    Function.Call(Hash.FREEZE_ENTITY_POSITION, frozenEnt.Handle, false); }
                catch { }
            }
            frozenEnt = null;
            unfreezeAt = 0;
        }

        /// <summary>
        /// Counts a loss and an attempt and sends the event with the progress reached. A death does
        /// not teleport here: Tick waits for the respawn and then sends the player to the start.
        /// Clearing lastSig forces the next state event.
        /// </summary>
        private void Fall(FoxyMod mod, Ped me, string cause)
        {
            int p = Progress;
            Losses++;
            Attempt++;
            capturing = paused = false;
            mod.Event("koth_fall", new Dictionary<string, object> {
                { "cause", cause }, { "progress", p }, { "attempt", Attempt }, { "losses", Losses }
            });
            mod.FeedLine("Rey de la colina", "¡Caída! Llegaste al " + p + " %");
            if (cause != "death") { mod.EndJail("koth_fall"); TeleportStart(me); }
            lastSig = "";
        }

        /// <summary>
        /// Counts a win and starts the celebration. Six explosions go off at random points within
        /// 10 m of hillCenter horizontally and 12 to 22 m above it.
        /// </summary>
        private void Win(FoxyMod mod, Ped me, int now)
        {
            Wins++;
            Attempt++;
            capturing = paused = false;
            celebrating = true;
            celebrateUntil = now + CelebrateMs;
            mod.Event("koth_win", new Dictionary<string, object> { { "wins", Wins }, { "attempt", Attempt } });
            mod.ShowSign("¡REY DE LA COLINA!", "Victoria " + Wins, 4500);
            Random rnd = FoxyMod.Rnd;
            for (int i = 0; i < 6; i++)
            {
                Vector3 o = hillCenter + new Vector3(((float)rnd.NextDouble()*2f - 1f) * 10f,
                    ((float)rnd.NextDouble()*2f - 1f) * 10f, 12f + (float)rnd.NextDouble() * 10f);
                Function.Call(Hash.ADD_EXPLOSION, o.X, o.Y, o.Z, 38, 0f, true, false, 0f, true);
            }
            lastSig = "";
        }

        private void Capture(FoxyMod mod, string state)
        {
            mod.Event("koth_capture", new Dictionary<string, object> { { "state", state } });
        }

        /// <summary>
        /// The order matters: quiet window, unfreeze, death and respawn, respawn check,
        /// celebration, falls, capture, countdown, then marker, HUD and state.
        /// </summary>
        public void Tick(FoxyMod mod, int now)
        {
            if (!Active) return;
            // Durante los 6 s tras construir no se mide nada.
            if (buildingAt != 0 && now - buildingAt < 6000) return;
            // The step is 0 on the first tick or when the clock goes back, and at most 200 ms, so
            // a stall cannot drain the timers: 16 ms between ticks gives 16, a 1 s gap gives 200.
            int dt = lastTick == 0 || now < lastTick ? 0 : Math.Min(200, now - lastTick);
            lastTick = now;
            if (unfreezeAt != 0 && now - unfreezeAt >= 0) Unfreeze();

            Ped me = mod.Player();
            if (me == null) return;

            if (me.IsDead)
            {
                // Only the first tick of a death counts the fall; later dead ticks only draw the
                // HUD.
                if (!waitingRespawn)
                {
                    waitingRespawn = true;
                    aliveSince = 0;
                    mod.Log("koth: el jugador murio");
                    Fall(mod, me, "death");
                }
                DrawHud(now);
                return;
            }

            // Once alive again, Tick waits for the screen to fade in and then 1200 ms more before
            // moving the player, and restarts the wait whenever the screen is not fully in.
            if (waitingRespawn)
            {
                if (!Function.Call<bool>(Hash.IS_SCREEN_FADED_IN)) { aliveSince = 0; DrawHud(now); return; }
                if (aliveSince == 0) aliveSince = now == 0 ? 1 : now;
                if (now - aliveSince < 1200) { DrawHud(now); return; }
                waitingRespawn = false;
                Vector3 at = me.Position;
                mod.Log("koth: reaparecio en " + at + " (estado " + mod.PlayerState + "), a la salida");
                TeleportStart(me);
                ResetTimer();
                verifyUntil = now + 8000;
                verifyTries = 0;
                lastVerify = now;
            }

            // For 8 s after a respawn, checks every 800 ms or more, at most 6 times, and moves the
            // player back if the game has put them more than 150 m from the start.
            if (verifyUntil != 0)
            {
                if (now - verifyUntil >= 0) verifyUntil = 0;
                else if (now - lastVerify > 800 && verifyTries < 6)
                {
                    Vector3 here = FoxyMod.PosOf(me);
                    lastVerify = now;
                    if (here.DistanceTo2D(startCenter) > 150f)
                    {
                        verifyTries++;
                        mod.Log("koth: el juego lo movio a " + here + ", otra vez a la salida");
                        mod.EndJail("koth_respawn");
                        TeleportStart(me);
                    }
                }
            }

            if (celebrating)
            {
                DrawHud(now);
                if (now - celebrateUntil >= 0)
                {
                    celebrating = false;
                    mod.EndJail("koth_win");
                    TeleportStart(me);
                    ResetTimer();
                }
                SendState(mod, now);
                return;
            }

            Vector3 pos = FoxyMod.PosOf(me);
            Vector3 d = pos - S;
            // along is the distance past S in the direction of fwd, and lat the sideways offset;
            // height is ignored here.
            float along = d.X * fwd.X + d.Y * fwd.Y;
            float lat = d.X * right.X + d.Y * right.Y;
            // The height of the ramp surface under the player: S.Z before the foot, topZ past the
            // top and the slope between.
            float rampZ = along < 0f ? S.Z : (along > horiz ? topZ : S.Z + along * tanA);
            float hillAlong = along - horiz;
            // A box around the hill platform with 1 m of slack at the sides and the ends, from 1.5
            // m below to 6 m above its surface.
            onHill = hillAlong >= -1f && hillAlong <= HillSize + 1f
                && Math.Abs(lat) <= HillSize * 0.5f + 1f && pos.Z > topZ - 1.5f && pos.Z < topZ + 6f;
            // With horiz 200 and along 50, Progress is 25; anywhere on the hill it counts as 100.
            float raw = Math.Max(0f, Math.Min(1f, along / horiz));
            Progress = onHill ? 100 : (int)Math.Round(raw * 100f);
            if (Progress > Best) Best = Progress;

            bool onStart = along < 0f && along > -StartSize - 2f && Math.Abs(lat) <= StartSize * 0.5f + 2f;
            // Being off the side counts only beyond the ramp's half width plus 3 m, and not on the
            // hill or the start area.
            bool offSide = Math.Abs(lat) > Width * 0.5f + 3f && !onHill && !onStart;
            if (now - graceUntil >= 0)
            {
                // A fall is more than 4 m below the surface, being in water, or being off the side
                // and more than 1.5 m below it. With rampZ 150, a height of 145.9 is a fall.
                if (pos.Z < rampZ - 4f || me.IsInWater || (offSide && pos.Z < rampZ - 1.5f))
                {
                    Fall(mod, me, me.IsInWater ? "water" : "fall");
                    DrawHud(now);
                    SendState(mod, now);
                    return;
                }
            }

            float dx = pos.X - hillCenter.X, dy = pos.Y - hillCenter.Y;
            bool inside = onHill && dx * dx + dy * dy <= CircleRadius * CircleRadius;
            if (inside)
            {
                // The first entry starts from the full CaptureMs; the tick that starts or resumes
                // the capture does not subtract dt.
                if (!capturing) { capturing = true; paused = false; captureLeft = CaptureMs; Capture(mod, "start"); }
                else if (paused) { paused = false; Capture(mod, "resume"); }
                else captureLeft -= dt;
                if (captureLeft <= 0) { Win(mod, me, now); DrawHud(now); SendState(mod, now); return; }
            }
            else if (capturing)
            {
                // The first tick outside only pauses; the capture is dropped after PauseGraceMs
                // outside.
                if (!paused) { paused = true; outSince = now; Capture(mod, "pause"); }
                else if (now - outSince > PauseGraceMs)
                {
                    capturing = false; paused = false; Capture(mod, "reset");
                }
            }

            // El reloj no corre mientras se captura en la colina.
            if (timeLimitMs > 0 && (!capturing || paused))
            {
                if (unfreezeAt == 0)
                {
                    timeLeft -= dt;
                    // The one-minute warning is given only when the limit is longer than a minute.
                    if (!warned60 && timeLeft <= 60000 && timeLimitMs > 60000)
                    { warned60 = true; mod.FeedLine("Rey de la colina", "¡Queda 1 minuto!"); }
                    if (!warned30 && timeLeft <= 30000)
                    { warned30 = true; mod.FeedLine("Rey de la colina", "¡Quedan 30 segundos!"); }
                    if (timeLeft <= 0)
                    {
                        timeLeft = 0;
                        if (!timedOut)
                        {
                            timedOut = true;
                            timedOutAt = now;
                            TimeOut(mod, me);
                        }
                        else if (now - timedOutAt >= 1000)
                        {
                            timedOutAt = now;
                            mod.TimeUpKill(me, "koth_timeout");
                        }
                        DrawHud(now);
                        SendState(mod, now);
                        return;
                    }
                }
            }

            // The hill marker turns green while the capture is counting and is orange otherwise.
            int red = capturing && !paused ? 40 : 255;
            int green = capturing && !paused ? 220 : 150;
            int blue = 40;
            Function.Call(Hash.DRAW_MARKER, 1, hillCenter.X, hillCenter.Y, topZ - 0.2f,
                0f, 0f, 0f, 0f, 0f, 0f, 10f, 10f, 1.2f, red, green, blue, 110,
                false, false, 2, false, 0, 0, false);
            DrawHud(now);
            SendState(mod, now);
        }

        /// <summary>
        /// Uses fixed screen coordinates. The progress bar is 360 px tall and grows up from y=530,
        /// so Progress 50 fills 180 px with its top at 350, and a white line marks Best. The
        /// countdown blinks in 400 ms steps once a minute or less is left, except at zero or while
        /// capturing. The capture number blinks red every 250 ms while paused.
        /// </summary>
        private void DrawHud(int now)
        {
            hudBox.Position = new PointF(1211f, 166f);
            hudBox.Size = new SizeF(30f, 368f);
            hudBox.Color = Color.FromArgb(170, 0, 0, 0);
            hudBox.Draw();
            float fill = 360f * Progress / 100f;
            hudBox.Position = new PointF(1215f, 530f - fill);
            hudBox.Size = new SizeF(22f, fill);
            hudBox.Color = Color.FromArgb(230, 0xFF, 140, 0);
            hudBox.Draw();
            float by = 530f - 360f * Best / 100f;
            hudBox.Position = new PointF(1209f, by - 1.5f);
            hudBox.Size = new SizeF(34f, 3f);
            hudBox.Color = Color.White;
            hudBox.Draw();
            hudText.Caption = Progress + "%";
            hudText.Scale = 0.5f;
            hudText.Position = new PointF(1226f, 538f);
            hudText.Draw();
            hudText.Caption = "V " + Wins + "  D " + Losses;
            hudText.Scale = 0.35f;
            hudText.Position = new PointF(1206f, 138f);
            hudText.Draw();
            if (timeLimitMs > 0 && !celebrating)
            {
                // The seconds are rounded up, so 59001 ms shows 1:00 and 1 ms shows 0:01.
                int sec = (int)Math.Ceiling(Math.Max(0, timeLeft) / 1000.0);
                bool low = timeLeft <= 60000;
                if (!low || timeLeft <= 0 || (now / 400) % 2 == 0 || (capturing && !paused))
                {
                    timerText.Caption = "CUENTA REGRESIVA  " + (sec / 60) + ":" + (sec % 60).ToString("00")
                        + (capturing && !paused ? "  (en pausa)" : "");
                    timerText.Color = low ? Color.FromArgb(255, 0xFF, 70, 70)
                        : timeLeft <= 120000 ? Color.FromArgb(255, 0xFF, 210, 60) : Color.White;
                    timerText.Position = new PointF(640f, 28f);
                    timerText.Draw();
                }
            }
            if (capturing)
            {
                int sec = (int)Math.Ceiling(Math.Max(0, captureLeft) / 1000.0);
                if (!paused || (now / 250) % 2 == 0)
                {
                    bigText.Caption = sec.ToString();
                    bigText.Color = paused ? Color.FromArgb(255, 0xFF, 80, 80) : Color.FromArgb(255, 0xFF, 170, 30);
                    bigText.Position = new PointF(640f, 90f);
                    bigText.Draw();
                }
            }
        }

        // Como mucho cada 250 ms si algo cambió, y cada 2 s si no.
        private void SendState(FoxyMod mod, int now)
        {
            if (now - lastStateAt < 250 && now >= lastStateAt) return;
            string sig = Progress + "|" + Best + "|" + onHill + "|" + capturing + "|" + paused + "|"
                + (capturing ? captureLeft / 1000 : -1) + "|" + Wins + "|" + Losses + "|" + (timeLeft / 1000);
            bool changed = sig != lastSig;
            if (!changed && now - lastStateAt < 2000 && now >= lastStateAt) return;
            lastSig = sig;
            lastStateAt = now;
            mod.Event("koth_state", StateData());
        }

        /// <summary>
        /// countdownMs is 0 when no capture is running, and timeLeftMs is -1 when there is no time
        /// limit; negative remainders are reported as 0.
        /// </summary>
        public Dictionary<string, object> StateData()
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["active"] = Active;
            d["progress"] = Progress;
            d["best"] = Best;
            d["onHill"] = onHill;
            d["capturing"] = capturing;
            d["paused"] = paused;
            d["countdownMs"] = capturing ? Math.Max(0, captureLeft) : 0;
            d["wins"] = Wins;
            d["losses"] = Losses;
            d["attempt"] = Attempt;
            d["timeLeftMs"] = timeLimitMs > 0 ? Math.Max(0, timeLeft) : -1;
            return d;
        }
    }
}
