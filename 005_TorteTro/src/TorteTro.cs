/*
 * Polls a text file of numbered order lines, runs each new one against the local character, and
 * writes the id of the last one handled to a second file so no order runs twice. Update drives
 * everything. A two-second heartbeat writes a status file and, once in a game, exports the item
 * list and icons; every tenth of a second new orders are parsed, and Ejecutar sends each one to
 * its own action method. Timed effects and spawned objects wait in two lists until Vencer undoes
 * or destroys them. A Harmony prefix on the game's status method lets the extra-life shield absorb
 * damage first, and Llamar and Poner reach game members by name, turning a missing member into a
 * logged refusal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Foxy;

// TorteTro: lee ordenes de foxy/foxy_entrada.txt y anota en foxy/foxy_salida.txt el numero de la
// ultima que ha hecho. Tambien deja un rastro en foxy_log.txt y en LogOutput.log de BepInEx.
[BepInPlugin("com.talrilia.tortetro", "TorteTro", Version)]
public class TorteTro : BaseUnityPlugin
{
    /// <summary>
    /// Also written into the heartbeat file and into the icon marker, so changing it makes
    /// ExportarIconos run again even when the game version is unchanged.
    /// </summary>
    public const string Version = "0.3.3";
    /// <summary>
    /// Covers public and non-public, instance and static members, so reflection finds private game
    /// members and the private static prefix AntesDeEstado.
    /// </summary>
    const BindingFlags Todo = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// Caps the orders run per poll; with eight new complete lines, six run now and hecho stops at
    /// the sixth id, so the other two run on the next poll a tenth of a second later.
    /// </summary>
    const int MaxPorVuelta = 6;

    /// <summary>
    /// File paths, all set in Awake under the foxy folder; every read and write goes through Leer
    /// and Escribir, which swallow errors.
    /// </summary>
    string dir, fEntrada, fSalida, fVivo, fLog, fObjetos;
    /// <summary>
    /// Next unscaledTime at which Update reads orders or writes the heartbeat.
    /// </summary>
    float proxLeer, proxVivo;
    /// <summary>
    /// Highest order id already taken; only lines with a larger id run, and this is the number
    /// written to foxy_salida.txt.
    /// </summary>
    int hecho;
    bool objetosEscritos;
    /// <summary>
    /// The last 200 log lines, rewritten whole to foxy_log.txt on every Anotar call.
    /// </summary>
    readonly List<string> registro = new List<string>();

    /// <summary>
    /// Lets the static Harmony prefix reach the shield of the live instance; while it is null the
    /// prefix leaves every status untouched.
    /// </summary>
    static TorteTro yo;

    // VIDA EXTRA (escudo): hasta 200 %. Se traga los estados que aguanta; lo que sobra de un golpe
    // lo aplica el juego como siempre.
    float escudo;
    /// <summary>
    /// True only after the patch is installed; Escudo refuses to add shield without it, because
    /// nothing would ever consume it.
    /// </summary>
    bool parcheEscudo;
    GUIStyle letraEscudo;
    /// <summary>
    /// Shield uses the same unit as a status amount, so 1 is 100 % and this cap is 200 %.
    /// </summary>
    const float EscudoMax = 2f;
    static readonly string[] AguantaNombres =
        { "Injury", "Poison", "Cold", "Hot", "Drowsy", "Spores", "Thorns", "Curse" };
    // Los estados que queremos aguantar segun el juego, se leen una sola vez al prepararlo
    // (convertir un texto a numero en cada golpe es caro).
    static bool[] aguanta;
    /// <summary>
    /// Timed effects keyed by Clave, each with the undo to run when Fin passes; ConTiempo keeps at
    /// most one per key.
    /// </summary>
    readonly List<Efecto> efectos = new List<Efecto>();
    /// <summary>
    /// Spawned objects to destroy at Fin; DeRed picks a network destroy when in a room, otherwise a
    /// local destroy.
    /// </summary>
    readonly List<Temporal> temporales = new List<Temporal>();
    class Efecto { public string Clave; public float Fin; public System.Action Quitar; }
    class Temporal { public GameObject Cosa; public float Fin; public bool DeRed; }
    /// <summary>
    /// Its message is what gets logged as the reason an order was refused.
    /// </summary>
    class Fallo : Exception { public Fallo(string m) : base(m) { } }
    readonly System.Random azar = new System.Random();

    // Barra de la vida extra: copia de la barra de aguante del juego.
    GameObject barraEscudo;
    /// <summary>
    /// The StaminaBar on the copied bar, kept disabled so the width and text set here are not
    /// overwritten; barraDe is the game bar it was copied from, used to notice that the game
    /// replaced its bar.
    /// </summary>
    StaminaBar barraPiezas;
    StaminaBar barraDe;
    TextMeshProUGUI barraTexto;
    /// <summary>
    /// Once set, BarraEscudo does nothing for the rest of the session and OnGUI draws the shield
    /// instead.
    /// </summary>
    bool barraFallo;
    /// <summary>
    /// Last percent shown in the copied bar's text; -1 forces a rewrite after a new copy is made.
    /// </summary>
    int barraPorciento = -1;
    /// <summary>
    /// Reused buffer for GetWorldCorners, so placing the bar each frame allocates nothing.
    /// </summary>
    readonly Vector3[] esquinas = new Vector3[4];

    bool iconosPedidos;
    /// <summary>
    /// Jump impulse from before the salto effect; it is read only while no salto effect is active,
    /// so a second order multiplies the normal value rather than an already boosted one.
    /// </summary>
    float saltoNormal;
    /// <summary>
    /// Counter that gives every mushroom burst its own key, so bursts never merge with each other
    /// and each one is named separately if its undo fails.
    /// </summary>
    int hongoN;
    /// <summary>
    /// While the invencible effect is active, Update sets statusesLocked again every quarter
    /// second, so the flag comes back even if something else clears it in between.
    /// </summary>
    float proxInvencible;
    static TMP_FontAsset letraGuardada;
    static PlayerConnectionLog registroGuardado;

    /// <summary>
    /// Maps the order's Spanish word to a STATUSTYPE name; a word missing here is refused by
    /// PonerEstado.
    /// </summary>
    static readonly Dictionary<string, string> Estados = new Dictionary<string, string>
    {
        { "hambre", "Hunger" },
        { "frio", "Cold" },
        { "calor", "Hot" },
        { "veneno", "Poison" },
        { "sueno", "Drowsy" },
        { "herida", "Injury" },
        { "esporas", "Spores" },
        { "maldicion", "Curse" }
    };
    /// <summary>
    /// Names looked up through BuscarObjeto, so prefix matching applies; Maleta picks one at random
    /// for the basura suitcase.
    /// </summary>
    static readonly string[] Trastos = { "stone", "shell big", "firewood", "berrynana peel yellow", "skull" };
    /// <summary>
    /// The array index is the segment number Nivel jumps to, so the order matters: six zones,
    /// indexes 0 to 5.
    /// </summary>
    static readonly string[] Zonas = { "playa", "tropico", "alpino", "caldera", "horno", "cima" };

    void Awake()
    {
        // The folder is created if it is missing, so every later path in it is valid.
        dir = Path.Combine(Paths.BepInExRootPath, "foxy");
        Directory.CreateDirectory(dir);
        fEntrada = Path.Combine(dir, "foxy_entrada.txt");
        fSalida = Path.Combine(dir, "foxy_salida.txt");
        fVivo = Path.Combine(dir, "foxy_vivo.txt");
        fLog = Path.Combine(dir, "foxy_log.txt");
        fObjetos = Path.Combine(dir, "foxy_objetos.txt");
        // Arrancar por detras de lo que ya hubiera: no se puede repetir la ultima orden al abrir.
        hecho = Math.Max(LeerNumero(fSalida), MayorId(Leer(fEntrada)));
        // Written back at once, so the program filling foxy_entrada.txt sees the skipped ids as
        // done; for example, salida 12 and entrada lines up to 15 leave hecho at 15, and those
        // lines never run.
        Escribir(fSalida, hecho.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Anotar("TorteTro " + Version + " cargado (juego " + Application.version + ")");
        // Set before the patch is installed, so the prefix has an instance from its first call.
        yo = this;
        // Turns off Unity's layout pass for OnGUI; only Repaint events are handled, with explicit
        // rectangles.
        useGUILayout = false;
        PonerParcheEscudo();
    }

    // La vida extra engancha el metodo del juego que mete un estado (Harmony, que ya viene con BepInEx).
    // Si el juego cambia y desaparece, el aviso lo dice y el resto se queda como siempre.
    void PonerParcheEscudo()
    {
        // Takes the first method named AddStatus in reflection order and patches it with a prefix
        // only. Any failure along the way is logged and leaves parcheEscudo false, so the shield
        // stays unavailable while everything else keeps working.
        try
        {
            MethodInfo estado = null;
            foreach (var m in typeof(CharacterAfflictions).GetMethods(Todo))
            {
                if (m.Name == "AddStatus") { estado = m; break; }
            }
            if (estado == null) throw new Fallo("el juego ya no tiene AddStatus");
            MethodInfo antes = typeof(TorteTro).GetMethod("AntesDeEstado", Todo);
            // The table is built before patching, so the first intercepted hit already uses the
            // fast lookup.
            PrepararAguanta();
            var harmony = new HarmonyLib.Harmony("com.talrilia.tortetro");
            harmony.Patch(estado, prefix: new HarmonyLib.HarmonyMethod(antes));
            parcheEscudo = true;
        }
        catch (Exception e) { Anotar("Sin vida extra (escudo): " + e.Message); }
    }

    /// <summary>
    /// Builds a 64-slot table indexed by the game's numeric status value, marking the names in
    /// AguantaNombres. Names the enum does not define are skipped, and a value outside 0 to 63 is
    /// left unmarked, so Aguanta then answers false for it. Any error sets the table to null, which
    /// switches Aguanta to comparing names. The finished array is stored in one assignment, so
    /// readers never see it half filled.
    /// </summary>
    static void PrepararAguanta()
    {
        try
        {
            var bits = new bool[64];
            foreach (string n in AguantaNombres)
            {
                if (!Enum.IsDefined(typeof(CharacterAfflictions.STATUSTYPE), n)) continue;
                int v = Convert.ToInt32(Enum.Parse(typeof(CharacterAfflictions.STATUSTYPE), n),
                    System.Globalization.CultureInfo.InvariantCulture);
                if (v >= 0 && v < bits.Length) bits[v] = true;
            }
            aguanta = bits;
        }
        catch { aguanta = null; }
    }

    static bool Aguanta(CharacterAfflictions.STATUSTYPE statusType)
    {
        // Copied to a local so the null check and the indexing use the same array.
        bool[] tabla = aguanta;
        if (tabla != null)
        {
            int i = (int)statusType;
            return i >= 0 && i < tabla.Length && tabla[i];
        }
        // Respaldo si no se pudo preparar la tabla.
        return Array.IndexOf(AguantaNombres, statusType.ToString()) >= 0;
    }

    // Corre antes de que el juego meta un estado. __instance es a quien pertenece; amount, la cantidad.
    // El escudo se come lo que puede; si sobra algo, el juego aplica solo lo que sobra. Si se lo traga
    // todo, __result se queda en false y el juego no sigue.
    static bool AntesDeEstado(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType,
        ref float amount, ref bool __result)
    {
        // Runs before every AddStatus call. It returns true to let the game continue, and uses the
        // ref amount to shrink what the game applies. Any exception lets the game's method run
        // unchanged.
        try
        {
            if (yo == null || yo.escudo <= 0f || amount <= 0f) return true;
            Character c = Character.localCharacter;
            // Solo el personaje propio: los estados de otros no tocan el escudo.
            if (c == null || c.refs.afflictions != __instance) return true;
            if (c.statusesLocked) return true; // invencible del juego
            if (!Aguanta(statusType)) return true; // solo los estados de la lista
            // With escudo 0.5 and amount 0.3, the shield drops to 0.2 and amount becomes 0, so the
            // game is skipped; with escudo 0.2 and amount 0.5, the shield empties and the game
            // applies the remaining 0.3.
            float quitar = Math.Min(yo.escudo, amount);
            yo.escudo -= quitar;
            amount -= quitar;
            // Tiny leftovers snap to zero, so the bar and OnGUI hide instead of showing 0 %.
            if (yo.escudo < 0.002f) yo.escudo = 0f;
            if (amount > 0.0001f) return true; // aun queda algo de dano de verdad
            __result = false; // el escudo se tragó todo el golpe: no llega a contar
            return false;
        }
        catch { return true; }
    }

    /// <summary>
    /// Fallback drawing of the shield, used only after copying the game's bar has failed.
    /// </summary>
    void OnGUI()
    {
        if (escudo <= 0f || Event.current.type != EventType.Repaint) return;
        // Without a character, for example back in the menu, the shield is dropped, so it does not
        // carry into the next game.
        if (Yo() == null) { escudo = 0f; return; }
        // Dibujada a mano solo si la copia de la barra del juego ha fallado.
        if (!barraFallo) return;
        // Sizes follow the screen: the bar is 2.4 % of the height tall and sits at 3 % of the
        // width and 80 % of the height.
        float bw = Screen.height * 0.024f;
        // The Min is 1 while EscudoMax is 2, so the frame is always 17 % of the screen width; the
        // fill is escudo / 2, so 100 % shield fills half of it.
        float sw = Screen.width * 0.17f * Mathf.Min(1f, EscudoMax);
        float x = Screen.width * 0.03f, y = Screen.height * 0.80f;
        Color viejo = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.55f);
        GUI.DrawTexture(new Rect(x - 3, y - 3, sw + 6, bw + 6), Texture2D.whiteTexture);
        GUI.color = new Color(0.25f, 0.85f, 1f, 0.95f); // azul claro: "energia extra"
        GUI.DrawTexture(new Rect(x, y, sw * Mathf.Clamp01(escudo / EscudoMax), bw), Texture2D.whiteTexture);
        GUI.color = Color.white;
        // The style is built lazily, because GUI.skin can only be used inside OnGUI.
        if (letraEscudo == null)
        {
            letraEscudo = new GUIStyle(GUI.skin.label);
            letraEscudo.alignment = TextAnchor.MiddleCenter;
            letraEscudo.fontStyle = FontStyle.Bold;
        }
        letraEscudo.fontSize = Mathf.Max(11, (int)(bw * 0.7f));
        GUI.Label(new Rect(x, y, sw, bw), "VIDA EXTRA " + Mathf.RoundToInt(escudo * 100f) + " %", letraEscudo);
        // Restores the caller's GUI color, so later IMGUI drawing is not tinted.
        GUI.color = viejo;
    }
    // ---------------------------------------------------------------- Barra de la vida extra

    static void Ancho(RectTransform r, float x) { if (r != null) r.sizeDelta = new Vector2(x, r.sizeDelta.y); }
    /// <summary>
    /// Hides a piece of the copied bar; null pieces are ignored, so a piece the game no longer has
    /// does not stop the copy.
    /// </summary>
    static void Apagar(Component c) { if (c != null) c.gameObject.SetActive(false); }

    void CrearBarra(StaminaBar orig)
    {
        // Called again when the game's bar object changes, so the old copy is destroyed first and
        // only one copy exists.
        if (barraEscudo != null) UnityEngine.Object.Destroy(barraEscudo);
        barraDe = orig;
        // Copia de la barra del juego: asi la forma del frasco y todo lo que ya queda es suyo.
        barraEscudo = UnityEngine.Object.Instantiate(orig.gameObject, orig.transform.parent.parent, true);
        barraEscudo.name = "FoxyVidaExtra";
        barraPiezas = barraEscudo.GetComponent<StaminaBar>();
        // Disabling the copy's StaminaBar and animators stops them from driving the widths and
        // colors with the real stamina values.
        barraPiezas.enabled = false;
        foreach (Animator a in barraEscudo.GetComponentsInChildren<Animator>(true)) a.enabled = false;
        // The affliction segments of the copy are hidden, so only the single tinted stamina fill
        // shows the shield.
        foreach (BarAffliction b in barraEscudo.GetComponentsInChildren<BarAffliction>(true)) b.gameObject.SetActive(false);
        Apagar(barraPiezas.extraBar);
        Apagar(barraPiezas.moraleBoostText);
        Apagar(barraPiezas.rainbowStamina);
        Apagar(barraPiezas.staminaGlow);
        Apagar(barraPiezas.extraStaminaGlow);
        Apagar(barraPiezas.staminaBarOutlineOverflowBar);
        if (barraPiezas.shield != null) barraPiezas.shield.SetActive(false);
        if (barraPiezas.campfire != null) barraPiezas.campfire.SetActive(false);
        var color = new Color(0.25f, 0.8f, 1f, 1f);
        // The child images and the fill image are both tinted, so the whole fill reads as one
        // color.
        foreach (Image im in barraPiezas.staminaBar.GetComponentsInChildren<Image>(true)) im.color = color;
        var barra = barraPiezas.staminaBar.GetComponent<Image>();
        if (barra != null) barra.color = color;
        barraPiezas.staminaBar.gameObject.SetActive(true);
        // Numero (en el juego nunca lo hay: aqui si que se le lee el tanto por ciento), arriba de la barra.
        var t = new GameObject("FoxyVidaExtraTexto", typeof(RectTransform));
        t.transform.SetParent(barraEscudo.transform, false);
        barraTexto = t.AddComponent<TextMeshProUGUI>();
        TextMeshProUGUI plantilla = orig.moraleBoostText;
        // Font and material come from the game's morale text when it exists; otherwise
        // TextMeshPro's default font is used.
        if (plantilla != null) { barraTexto.font = plantilla.font; barraTexto.fontSharedMaterial = plantilla.fontSharedMaterial; }
        barraTexto.fontSize = 22f;
        barraTexto.enableWordWrapping = false;
        barraTexto.alignment = TextAlignmentOptions.BottomLeft;
        barraTexto.color = Color.white;
        barraTexto.raycastTarget = false;
        RectTransform rt = barraTexto.rectTransform;
        // Anchored to the bar's top-left corner with a bottom-left pivot, so the text sits just
        // above the bar's top edge.
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 0f);
        rt.sizeDelta = new Vector2(600f, 34f);
        rt.anchoredPosition = new Vector2(6f, 2f);
        barraPorciento = -1;
        // The dump of the bar hierarchy to foxy_barra.txt is informational; if it fails, the copy
        // is still used.
        try { EscribirArbol(orig); }
        catch (Exception e) { Anotar("No pude anotar el arbol de la barra: " + e.Message); }
        Anotar("Barra de vida extra creada (copia de " + orig.gameObject.name + ")");
    }

    /// <summary>
    /// Runs from Update while there is shield or a copy exists, so the copy is also hidden once the
    /// shield runs out. The first exception switches permanently to the OnGUI bar.
    /// </summary>
    void BarraEscudo()
    {
        if (barraFallo) return;
        try
        {
            StaminaBar orig = GUIManager.instance != null ? GUIManager.instance.bar : null;
            bool muestra = escudo > 0f && orig != null && Yo() != null;
            if (!muestra)
            {
                if (barraEscudo != null && barraEscudo.activeSelf) barraEscudo.SetActive(false);
                return;
            }
            // A missing copy, or a game bar that changed since the copy was made, triggers a new
            // copy.
            if (barraEscudo == null || barraDe != orig) CrearBarra(orig);
            if (!barraEscudo.activeSelf) barraEscudo.SetActive(true);
            // La copia va encima de la del juego, con su giro y su escala.
            orig.fullBar.GetWorldCorners(esquinas);
            Vector3 arriba = esquinas[1] - esquinas[0];
            barraEscudo.transform.position = orig.transform.position + arriba * 2.1f;
            barraEscudo.transform.rotation = orig.transform.rotation;
            barraEscudo.transform.localScale = orig.transform.localScale;
            float full = orig.fullBar.sizeDelta.x;
            // The width is clamped at full; with full 300, a shield of 0.4 gives 120 and a shield
            // of 1.5 gives 300, while the text still shows 150 %.
            float s = Mathf.Max(0f, full * Mathf.Clamp01(escudo));
            Ancho(barraPiezas.fullBar, full);
            Ancho(barraPiezas.staminaBar, s);
            Ancho(barraPiezas.maxStaminaBar, s);
            // The outline stays 14 units wider than the fill, keeping the game bar's margin.
            Ancho(barraPiezas.staminaBarOutline, 14 + s);
            int porciento = Mathf.RoundToInt(escudo * 100f);
            // The text is rebuilt only when the rounded percent changes, not every frame.
            if (porciento != barraPorciento)
            {
                barraPorciento = porciento;
                barraTexto.text = "VIDA EXTRA " + porciento + " %";
            }
        }
        catch (Exception e)
        {
            // Flagged before cleaning up, so even if the destroy throws, the copy is never tried
            // again.
            barraFallo = true;
            Anotar("La barra de vida extra con la barra del juego fallo (queda la dibujada a mano): " + e.Message);
            try { if (barraEscudo != null) UnityEngine.Object.Destroy(barraEscudo); } catch { }
        }
    }

    /// <summary>
    /// Dumps the hierarchy starting at the game bar's parent, so sibling elements are included too.
    /// </summary>
    void EscribirArbol(StaminaBar orig)
    {
        var sb = new StringBuilder();
        Arbol(orig.transform.parent, 0, sb);
        Escribir(Path.Combine(dir, "foxy_barra.txt"), sb.ToString());
    }

    /// <summary>
    /// Writes one line per transform, indented two spaces per level, with its layout values and
    /// component types. Recursion stops below depth 5, so at most six levels appear.
    /// </summary>
    static void Arbol(Transform t, int nivel, StringBuilder sb)
    {
        if (nivel > 5) return;
        sb.Append(new string(' ', nivel * 2)).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (apagado)");
        RectTransform r = t as RectTransform;
        if (r != null)
        {
            sb.Append("  pos=").Append(r.anchoredPosition).Append(" tam=").Append(r.sizeDelta)
              .Append(" rect=").Append(r.rect.size).Append(" anc=").Append(r.anchorMin).Append(r.anchorMax)
              .Append(" piv=").Append(r.pivot);
        }
        sb.Append("  [");
        foreach (Component c in t.GetComponents<Component>())
            if (c != null && !(c is Transform)) sb.Append(c.GetType().Name).Append(' ');
        // Windows line endings, matching the other text files written here.
        sb.Append("]\r\n");
        for (int i = 0; i < t.childCount; i++) Arbol(t.GetChild(i), nivel + 1, sb);
    }

    // ---------------------------------------------------------------- Iconos

    static string NombreArchivo(string s)
    {
        // Any character other than a letter, digit, space, underscore or hyphen becomes an
        // underscore, so "a/b:c" becomes "a_b_c"; Trim only removes spaces at the ends.
        var sb = new StringBuilder();
        foreach (char ch in s)
            sb.Append(char.IsLetterOrDigit(ch) || ch == ' ' || ch == '_' || ch == '-' ? ch : '_');
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Accepts a Sprite or a Texture2D; anything else, including null, returns false. Exceptions
    /// propagate to the caller after the finally block cleans up.
    /// </summary>
    static bool GuardarIcono(object ico, string archivo)
    {
        Texture2D tex = ico as Texture2D;
        Rect zona;
        Sprite sprite = ico as Sprite;
        // A sprite may be one region of a larger texture, so only its textureRect is read.
        if (sprite != null) { tex = sprite.texture; zona = sprite.textureRect; }
        else if (tex != null) zona = new Rect(0f, 0f, tex.width, tex.height);
        else return false;
        if (tex == null || zona.width < 2f || zona.height < 2f) return false;
        // The texture is blitted into a temporary render target, because ReadPixels reads from the
        // active render target and the source need not be readable on the CPU.
        RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        RenderTexture antes = RenderTexture.active;
        Texture2D copia = null;
        try
        {
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            copia = new Texture2D((int)zona.width, (int)zona.height, TextureFormat.RGBA32, false);
            copia.ReadPixels(zona, 0, 0);
            copia.Apply();
            File.WriteAllBytes(archivo, ImageConversion.EncodeToPNG(copia));
            return true;
        }
        finally
        {
            // Restores the previously active render target and frees the temporary textures even
            // when encoding or writing throws.
            RenderTexture.active = antes;
            RenderTexture.ReleaseTemporary(rt);
            if (copia != null) UnityEngine.Object.Destroy(copia);
        }
    }

    // Guarda una sola vez por version del juego los iconos de los objetos y de la barra.
    IEnumerator ExportarIconos()
    {
        // Runs as a coroutine once per session. It skips the whole export when the marker already
        // holds the same game and plugin versions, and it waits three seconds before starting.
        string carpeta = Path.Combine(dir, "iconos");
        string marca = Path.Combine(carpeta, "version.txt");
        string firma = Application.version + "|" + Version;
        if (Leer(marca).Trim() == firma) yield break;
        Directory.CreateDirectory(carpeta);
        yield return new WaitForSeconds(3f);
        int bien = 0, mal = 0;
        foreach (KeyValuePair<ushort, Item> par in Objetos())
        {
            if (par.Value == null) continue;
            try
            {
                object ico = par.Value.UIData != null ? par.Value.UIData.icon : null;
                if (GuardarIcono(ico, Path.Combine(carpeta, NombreArchivo(par.Value.gameObject.name) + ".png"))) bien++;
            }
            catch (Exception e)
            {
                mal++;
                if (mal < 4) Anotar("icono de " + par.Value.gameObject.name + ": " + e.Message);
            }
            // Yields a frame after every four counted items to spread the PNG work. Skipped icons
            // do not change the count, so the yields can fall unevenly.
            if ((bien + mal) % 4 == 0) yield return null;
        }
        // Affliction and extra-stamina icons come from the HUD bar; failures here are logged but
        // do not block the marker.
        try
        {
            StaminaBar barra = GUIManager.instance.bar;
            foreach (BarAffliction b in barra.transform.parent.GetComponentsInChildren<BarAffliction>(true))
            {
                if (b.icon != null && GuardarIcono(b.icon.sprite, Path.Combine(carpeta, "estado_" + b.afflictionType + ".png"))) bien++;
            }
            if (barra.extraStaminaIcon != null && GuardarIcono(barra.extraStaminaIcon.sprite, Path.Combine(carpeta, "aguante_extra.png"))) bien++;
        }
        catch (Exception e) { Anotar("iconos de la barra: " + e.Message); }
        // The marker is written even when some icons failed, so failed items are not retried until
        // a version changes.
        Escribir(marca, firma);
        Anotar("Iconos del juego guardados: " + bien + " (fallos: " + mal + ") en " + carpeta);
    }

    // ---------------------------------------------------------------- Ciclo

    void OnDestroy()
    {
        // Runs every pending undo, so speed, jump and stamina changes do not outlive the plugin.
        // Spawned temporary objects are not destroyed here.
        QuitarEfectos();
    }

    void Update()
    {
        // Unscaled time keeps the timers running even when the game's timeScale is changed or
        // paused.
        float ahora = Time.unscaledTime;
        if (ahora >= proxVivo)
        {
            proxVivo = ahora + 2f;
            try { Latido(); }
            catch (Exception e) { Anotar("ERROR en el latido: " + e.Message); }
        }
        // Expiry is checked every frame, but only when something is pending.
        if (efectos.Count > 0 || temporales.Count > 0) Vencer(ahora);
        if (ahora >= proxInvencible)
        {
            proxInvencible = ahora + 0.25f;
            if (Activo("invencible"))
            {
                try
                {
                    Character c = Yo();
                    if (c != null) Poner(c, "statusesLocked", true);
                }
                catch { }
            }
        }
        if (escudo > 0f || barraEscudo != null) BarraEscudo();
        // Orders are polled every tenth of a second; everything above this line runs every frame.
        if (ahora < proxLeer) return;
        proxLeer = ahora + 0.1f;
        try { LeerOrdenes(); }
        catch (Exception e) { Anotar("ERROR al leer las ordenes: " + e.Message); }
    }

    static Character Yo()
    {
        // Any exception reading the local character counts as no character.
        try { return Character.localCharacter; } catch { return null; }
    }

    static int Jugadores()
    {
        try
        {
            // Returns 0 outside a room; Ejecutar treats any count above 1 as multiplayer.
            return PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.PlayerCount : 0;
        }
        catch { return 0; }
    }

    string Estado()
    {
        // Checks in order menu, multi, muerto, aeropuerto, partida, so a dead player in a
        // multiplayer room reports multi.
        Character c = Yo();
        if (c == null) return "menu";
        if (Jugadores() > 1) return "multi";
        bool muerto = false;
        try { muerto = c.data.dead; } catch { }
        if (muerto) return "muerto";
        bool aeropuerto = false;
        try { aeropuerto = c.inAirport; } catch { }
        return aeropuerto ? "aeropuerto" : "partida";
    }

    void Latido()
    {
        string estado = Estado();
        // Heartbeat line: plugin version, state word and player count, separated by bars.
        Escribir(fVivo, Version + "|" + estado + "|" + Jugadores().ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Icons are requested once per session, only outside the menu and once the HUD bar exists.
        if (!iconosPedidos && estado != "menu" && GUIManager.instance != null && GUIManager.instance.bar != null)
        {
            iconosPedidos = true;
            StartCoroutine(ExportarIconos());
        }
        // The flag is set before trying, so a failed item listing is logged once and not retried.
        if (!objetosEscritos && estado != "menu")
        {
            objetosEscritos = true;
            try { EscribirObjetos(); }
            catch (Exception e) { Anotar("No pude listar los objetos: " + e.Message); }
        }
    }

    // Cada linea: id|accion|dato|nombre|#  (la # final dice que la linea esta completa).
    void LeerOrdenes()
    {
        // Lines must look like id|accion|dato|nombre|#, for example "7|estado|frio 40|x|#". That
        // splits into five parts: id 7, action estado, data "frio 40", name x.
        string texto = Leer(fEntrada);
        if (texto.Length == 0) return;
        int hechas = 0;
        foreach (string cruda in texto.Split('\n'))
        {
            string linea = cruda.Trim();
            // A line without the final marker may still be half written, so it is skipped now and
            // read again on the next poll.
            if (!linea.EndsWith("|#", StringComparison.Ordinal)) continue;
            string[] partes = linea.Split('|');
            int id;
            if (partes.Length < 5 || !int.TryParse(partes[0], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out id) || id <= hecho) continue;
            if (hechas >= MaxPorVuelta) break;
            hechas++;
            // hecho advances before running, so an order that throws is logged once and not
            // retried.
            hecho = id;
            string accion = partes[1].Trim().ToLowerInvariant();
            string dato = partes[2].Trim();
            string nombre = partes[3].Trim();
            try
            {
                string res = Ejecutar(accion, dato, nombre);
                Anotar(id + " " + accion + (dato.Length > 0 ? " " + dato : "") + " [" + nombre + "] -> " + res);
            }
            catch (TargetInvocationException e)
            {
                // Reflection wraps exceptions thrown by game methods; the inner message is the
                // useful one.
                Anotar(id + " NO SE HIZO " + accion + " " + dato + ": " + (e.InnerException != null ? e.InnerException.Message : e.Message));
            }
            catch (Exception e)
            {
                Anotar(id + " NO SE HIZO " + accion + " " + dato + ": " + e.Message);
            }
        }
        // foxy_salida.txt is written only when at least one order was taken.
        if (hechas > 0) Escribir(fSalida, hecho.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    string Ejecutar(string accion, string dato, string nombre)
    {
        // Ping answers even in the menu or in multiplayer. Every other action needs a character
        // and a solo room, and aviso is the only one besides revivir that works while dead.
        if (accion == "ping") return "pong";
        Character c = Yo();
        if (c == null) throw new Fallo("no hay personaje (menu o cargando)");
        if (Jugadores() > 1) throw new Fallo("hay mas jugadores en la sala: TorteTro solo actua en solitario");
        if (accion == "aviso") return Aviso(dato, nombre);
        bool muerto = false;
        try { muerto = c.data.dead; } catch { }
        if (muerto && accion != "revivir") throw new Fallo("el jugador esta muerto");
        // The data is lowercased and split on spaces into its first two words; "velocidad" with
        // data "2 10" calls Velocidad(c, 2, 10). Numero falls back to the given default when a
        // word is missing or unparseable. objeto alone receives the whole data.
        string[] trozos = dato.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        string a = trozos.Length > 0 ? trozos[0] : "";
        string b = trozos.Length > 1 ? trozos[1] : "";
        switch (accion)
        {
            case "estado": return PonerEstado(c, a, Numero(b, 25f));
            case "curar": return Curar(c);
            case "aguante": return Aguante(c, a, Numero(b, 25f));
            case "escudo": return Escudo(c, Numero(a, 50f));
            case "nivel": return Nivel(a);
            case "enemigo": return Enemigo(c, a, nombre);
            case "garrapata": return Garrapata(c, nombre);
            case "maleta": return Maleta(c, a, nombre);
            case "hongos": return Hongos(c, (int)Numero(a, 3f), nombre);
            case "rodadora": return Rodadora(c, nombre);
            case "cactus": return Cactus(c, nombre);
            case "espinas": return Espinas(c, (int)Numero(a, 3f));
            case "aguanteinfinito": return AguanteInfinito(c, Numero(a, 20f));
            case "invencible": return Invencible(c, Numero(a, 20f));
            case "velocidad": return Velocidad(c, Numero(a, 1.6f), Numero(b, 15f));
            case "salto": return Salto(c, Numero(a, 2.5f), Numero(b, 15f));
            case "ciego": return Ciego(c, Numero(a, 8f));
            case "tumbar": return Tumbar(c, Numero(a, 3f));
            case "lanzar": return Lanzar(c, a);
            case "desmayar": return Desmayar(c);
            case "matar": return Matar(c);
            case "revivir": return Revivir(c);
            case "inicio": return AlInicio(c);
            case "objeto": return DarObjeto(c, dato);
            case "quitarobjeto": return QuitarObjeto(c);
            case "dinamita": return Dinamita(c, nombre);
            case "hora": return Hora(a);
            case "scoutmaster": return LlamarScoutmaster(c, Numero(a, 45f), nombre);
            case "abejas": return Abejas(c, Numero(a, 30f), nombre);
            case "tornado": return Tornado(c, Numero(a, 30f), nombre);
            case "zombi": return Zombi(c, nombre);
            default: throw new Fallo("accion desconocida");
        }
    }

    // ---------------------------------------------------------------- Acciones

    string Escudo(Character c, float porciento)
    {
        // Refused when the patch could not be installed, because nothing would consume the shield.
        if (!parcheEscudo)
            throw new Fallo("la vida extra no esta disponible con esta version del juego (mira el principio del registro)");
        // Each order adds 1 % to 200 %, and the total is capped at 200 %. From 0.5, an order of 80
        // gives 1.3, which is 130 %; an order of 300 adds 2 and the total caps at 2.
        escudo = Mathf.Clamp(escudo + Mathf.Clamp(porciento, 1f, 200f) / 100f, 0f, EscudoMax);
        return "vida extra " + Mathf.RoundToInt(escudo * 100f) + " %";
    }

    string PonerEstado(Character c, string tipo, float porciento)
    {
        string nombre;
        if (!Estados.TryGetValue(tipo, out nombre)) throw new Fallo("estado desconocido: " + tipo);
        object estado = Enum.Parse(typeof(CharacterAfflictions.STATUSTYPE), nombre);
        // The sign picks add or subtract, and the size is clamped to 1 to 100 %: -30 subtracts
        // 0.3, 0 adds 0.01 and 250 adds 1.
        float cantidad = Mathf.Clamp(Math.Abs(porciento), 1f, 100f) / 100f;
        CharacterAfflictions af = c.refs.afflictions;
        if (porciento < 0f)
        {
            Llamar(af, "SubtractStatus", estado, cantidad);
            return "quitado " + nombre + " " + cantidad;
        }
        Llamar(af, "AddStatus", estado, cantidad);
        return nombre + " +" + cantidad;
    }

    string Curar(Character c)
    {
        CharacterAfflictions af = c.refs.afflictions;
        // Thorns are removed separately; if that fails, it is logged and the rest of the cure
        // still runs.
        try { af.RemoveAllThorns(); }
        catch (Exception e) { Anotar("curar: espinas: " + e.Message); }
        Llamar(af, "ClearAllStatus", false, true);
        // Refills stamina after the statuses are cleared.
        c.AddStamina(1f);
        return "curado";
    }

    string Aguante(Character c, string cual, float porciento)
    {
        // cero writes currentStamina through reflection, zeroes extra stamina, then calls
        // AddStamina with 0. extra adds 1 to 100 %. Any other word, including none, refills
        // stamina.
        if (cual == "cero")
        {
            Poner(c.data, "currentStamina", 0f);
            c.data.extraStamina = 0f;
            c.AddStamina(0f);
            return "aguante en cero";
        }
        if (cual == "extra")
        {
            c.AddExtraStamina(Mathf.Clamp(porciento, 1f, 100f) / 100f);
            return "aguante extra +" + Mathf.Clamp(porciento, 1f, 100f) + " % (tiene " + Mathf.RoundToInt(c.data.extraStamina * 100f) + " %)";
        }
        c.AddStamina(1f);
        return "aguante lleno";
    }

    string AguanteInfinito(Character c, float seg)
    {
        // The undo looks up the character again when it expires, so it acts on whatever character
        // is current then.
        Poner(c, "infiniteStam", true);
        c.AddStamina(1f);
        ConTiempo("aguanteinfinito", seg, () =>
        {
            Character actual = Yo();
            if (actual != null) Poner(actual, "infiniteStam", false);
        });
        // ConTiempo clamps the seconds the same way, so the reported duration matches the real
        // one.
        return "aguante infinito " + Mathf.Clamp(seg, 1f, 300f) + " s";
    }

    string Invencible(Character c, float seg)
    {
        // Update sets this flag again every quarter second while the effect is active; the undo
        // clears it when the time is up.
        Poner(c, "statusesLocked", true);
        ConTiempo("invencible", seg, () =>
        {
            Character actual = Yo();
            if (actual != null) Poner(actual, "statusesLocked", false);
        });
        return "invencible " + Mathf.Clamp(seg, 1f, 300f) + " s";
    }

    string Velocidad(Character c, float veces, float seg)
    {
        // Clamped to 0.2 to 3 times; the undo sets the modifier back to 1 rather than to the value
        // it had before.
        veces = Mathf.Clamp(veces, 0.2f, 3f);
        c.refs.movement.movementModifier = veces;
        ConTiempo("velocidad", seg, () =>
        {
            Character actual = Yo();
            if (actual != null) actual.refs.movement.movementModifier = 1f;
        });
        return "velocidad x" + veces + " " + Mathf.Clamp(seg, 1f, 300f) + " s";
    }

    string Salto(Character c, float veces, float seg)
    {
        veces = Mathf.Clamp(veces, 0.3f, 4f);
        CharacterMovement mov = c.refs.movement;
        // With a normal impulse of 10, an order of x2 gives 20; a later x3 while active gives 30,
        // not 60, and expiry restores 10.
        if (!Activo("salto")) saltoNormal = mov.jumpImpulse;
        mov.jumpImpulse = saltoNormal * veces;
        ConTiempo("salto", seg, () =>
        {
            Character actual = Yo();
            if (actual != null && saltoNormal > 0f) actual.refs.movement.jumpImpulse = saltoNormal;
        });
        return "salto x" + veces + " " + Mathf.Clamp(seg, 1f, 300f) + " s";
    }

    string Ciego(Character c, float seg)
    {
        // The game's own affliction times the blindness, so nothing is added to efectos; the
        // duration is 1 to 60 seconds.
        seg = Mathf.Clamp(seg, 1f, 60f);
        var ciego = new Peak.Afflictions.Affliction_Blind();
        ciego.totalTime = seg;
        c.refs.afflictions.AddAffliction(ciego, false);
        return "ciego " + seg + " s";
    }

    string Tumbar(Character c, float seg)
    {
        // Calls the game's Fall by reflection with 0.5 to 10 seconds and 0; Llamar fills any
        // further parameters with their defaults.
        Llamar(c, "Fall", Mathf.Clamp(seg, 0.5f, 10f), 0f);
        return "tumbado " + Mathf.Clamp(seg, 0.5f, 10f) + " s";
    }

    string Lanzar(Character c, string hacia)
    {
        Vector3 frente = c.data.lookDirection_Flat;
        // A near-zero look direction falls back to world forward, so the push always has a
        // direction.
        if (frente.sqrMagnitude < 0.01f) frente = Vector3.forward;
        frente.Normalize();
        Vector3 empuje;
        // atras and adelante push 11 sideways and 7 up, azar pushes 10 in a random horizontal
        // direction and 8 up, and any other word pushes 15 straight up.
        if (hacia == "atras") empuje = -frente * 11f + Vector3.up * 7f;
        else if (hacia == "adelante") empuje = frente * 11f + Vector3.up * 7f;
        else if (hacia == "azar")
        {
            float ang = (float)(azar.NextDouble() * Math.PI * 2);
            empuje = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 10f + Vector3.up * 8f;
        }
        else empuje = Vector3.up * 15f;
        // The character is ragdolled first, then every body part receives the same velocity
        // change, which ignores mass, so the body moves as one.
        Llamar(c, "Fall", 2.5f, 0f);
        int partes = 0;
        foreach (Bodypart p in c.refs.ragdoll.partList)
        {
            if (p == null || p.Rig == null) continue;
            p.Rig.AddForce(empuje, ForceMode.VelocityChange);
            partes++;
        }
        return "lanzado " + (hacia.Length > 0 ? hacia : "arriba") + " (" + partes + " partes)";
    }

    string Desmayar(Character c)
    {
        c.PassOutInstantly();
        return "desmayado";
    }

    string Matar(Character c)
    {
        Character.Die();
        return "muerto";
    }

    string Revivir(Character c)
    {
        Character.Revive();
        return "revivir pedido";
    }

    string AlInicio(Character c)
    {
        Character.WarpToSpawn();
        return "al inicio";
    }

    /// <summary>
    /// Keeps only ASCII letters and digits in lower case, so "Shell Big" becomes "shellbig";
    /// accented letters are dropped.
    /// </summary>
    static string Simple(string s)
    {
        var sb = new StringBuilder();
        foreach (char ch in s.ToLowerInvariant())
            if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')) sb.Append(ch);
        return sb.ToString();
    }

    static Dictionary<ushort, Item> Objetos()
    {
        return Zorro.Core.SingletonAsset<ItemDatabase>.Instance.itemLookup;
    }

    // Primero el nombre exacto; si no, el primero que empiece por lo pedido.
    static Item BuscarObjeto(string nombre)
    {
        // Both sides are simplified before comparing; an empty search finds nothing. Without an
        // exact match, the first prefix match in the dictionary's iteration order wins.
        string buscado = Simple(nombre);
        if (buscado.Length == 0) return null;
        Item primero = null;
        foreach (KeyValuePair<ushort, Item> par in Objetos())
        {
            Item it = par.Value;
            if (it == null) continue;
            string s = Simple(it.gameObject.name);
            if (s == buscado) return it;
            if (primero == null && s.StartsWith(buscado, StringComparison.Ordinal)) primero = it;
        }
        return primero;
    }

    string DarObjeto(Character c, string nombre)
    {
        // Gets the whole data string, so names with spaces such as "shell big" still match.
        Item it = BuscarObjeto(nombre);
        if (it == null) throw new Fallo("el juego no tiene el objeto «" + nombre + "» (lista en foxy_objetos.txt)");
        Vector3 frente = c.data.lookDirection_Flat;
        if (frente.sqrMagnitude < 0.01f) frente = Vector3.forward;
        // Appears 0.8 ahead of the body center and 0.3 above it.
        ItemDatabase.Add(it, c.Center + frente.normalized * 0.8f + Vector3.up * 0.3f);
        return "objeto " + it.gameObject.name;
    }

    string QuitarObjeto(Character c)
    {
        // Picks a random filled slot. A held item is destroyed for everyone first, then the slot
        // is emptied and the carried weight is recalculated; a failure in that last step is
        // ignored.
        Player jugador = Player.localPlayer;
        if (jugador == null) throw new Fallo("sin jugador");
        var llenas = new List<byte>();
        foreach (ItemSlot casilla in jugador.itemSlots)
            if (casilla != null && !casilla.IsEmpty()) llenas.Add(casilla.itemSlotID);
        if (llenas.Count == 0) throw new Fallo("no lleva ningun objeto");
        byte cual = llenas[azar.Next(llenas.Count)];
        bool enMano = false;
        try { enMano = c.refs.items.currentSelectedSlot.IsSome && c.refs.items.currentSelectedSlot.Value == cual; } catch { }
        if (enMano) c.refs.items.photonView.RPC("DestroyHeldItemRpc", RpcTarget.All);
        jugador.EmptySlot(Zorro.Core.Optionable<byte>.Some(cual), true);
        try { Llamar(c.refs.afflictions, "UpdateWeight"); } catch { }
        return "quitado el objeto de la casilla " + cual + (enMano ? " (en la mano)" : "");
    }

    string Dinamita(Character c, string quien)
    {
        Item it = BuscarObjeto("dynamite");
        if (it == null) throw new Fallo("el juego no tiene la dinamita");
        Vector3 frente = c.data.lookDirection_Flat;
        if (frente.sqrMagnitude < 0.01f) frente = Vector3.forward;
        // Created through Photon from the 0_Items path plus the prefab name, so the object exists
        // on the network.
        GameObject go = PhotonNetwork.Instantiate("0_Items/" + it.gameObject.name,
            c.Center + frente.normalized * 1.2f + Vector3.up * 0.5f, Quaternion.identity);
        Etiqueta(go, quien, 0.8f, 40f);
        return "dinamita";
    }

    string Hora(string cual)
    {
        // noche is 1.5 hours after dayEnd. dia, or no word, is the middle of the day, so a day
        // from 6 to 20 gives 13. Any other word is read as an hour and clamped to 0 to 24, with 12
        // when it is not a number.
        DayNightManager dn = DayNightManager.instance;
        if (dn == null) throw new Fallo("sin ciclo de dia y noche aqui");
        float hora;
        if (cual == "noche") hora = dn.dayEnd + 1.5f;
        else if (cual == "dia" || cual.Length == 0) hora = (dn.dayStart + dn.dayEnd) * 0.5f;
        else hora = Mathf.Clamp(Numero(cual, 12f), 0f, 24f);
        dn.setTimeOfDay(hora);
        return "hora " + hora + " (dia de " + dn.dayStart + " a " + dn.dayEnd + ")";
    }

    string LlamarScoutmaster(Character c, float seg, string quien)
    {
        Scoutmaster sm;
        // Fails when the game reports no primary Scoutmaster; the chase time is clamped to 10 to
        // 180 seconds.
        if (!Scoutmaster.GetPrimaryScoutmaster(out sm) || sm == null) throw new Fallo("no hay Scoutmaster en esta partida");
        Llamar(sm, "SetCurrentTarget", c, Mathf.Clamp(seg, 10f, 180f));
        Etiqueta(sm.gameObject, quien, 0.9f, Mathf.Clamp(seg, 10f, 180f));
        return "scoutmaster " + Mathf.Clamp(seg, 10f, 180f) + " s";
    }

    Vector3 Cerca(Character c, float lejos)
    {
        // A point lejos units ahead at body-center height.
        Vector3 frente = c.data.lookDirection_Flat;
        if (frente.sqrMagnitude < 0.01f) frente = Vector3.forward;
        return c.Center + frente.normalized * lejos;
    }

    string Abejas(Character c, float seg, string quien)
    {
        // Spawned three units ahead and 1.5 up, made angry for everyone by RPC, and destroyed over
        // the network after 5 to 120 seconds.
        GameObject go = PhotonNetwork.Instantiate("BeeSwarm", Cerca(c, 3f) + Vector3.up * 1.5f, Quaternion.identity);
        BeeSwarm enjambre = go.GetComponent<BeeSwarm>();
        if (enjambre != null)
        {
            try { enjambre.photonView.RPC("SetBeesAngryRPC", RpcTarget.All, true); }
            catch (Exception e) { Anotar("abejas: no pude enojarlas: " + e.Message); }
        }
        temporales.Add(new Temporal { Cosa = go, Fin = Time.unscaledTime + Mathf.Clamp(seg, 5f, 120f), DeRed = true });
        Etiqueta(go, quien, 1.2f, Mathf.Clamp(seg, 5f, 120f));
        return "abejas " + Mathf.Clamp(seg, 5f, 120f) + " s";
    }

    string Tornado(Character c, float seg, string quien)
    {
        // The tornado roams six local points around the player, at 60-degree steps that alternate
        // between 6 and 14 units: point 0 at 6 units and 0 degrees, point 1 at 14 units and 60
        // degrees, and so on.
        seg = Mathf.Clamp(seg, 10f, 90f);
        Vector3 centro = c.Center;
        // Puntos alrededor del jugador para que el tornado ronde por ahi.
        var puntos = new GameObject("FoxyTornadoPoints");
        puntos.transform.position = centro;
        for (int i = 0; i < 6; i++)
        {
            var p = new GameObject("p" + i);
            p.transform.SetParent(puntos.transform, false);
            float ang = i * Mathf.PI / 3f;
            p.transform.position = centro + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * (i % 2 == 0 ? 6f : 14f);
        }
        GameObject go;
        // If the spawn throws, the point holder is destroyed before rethrowing, so no stray
        // objects remain.
        try { go = PhotonNetwork.Instantiate("Tornado", Cerca(c, 18f), Quaternion.identity); }
        catch
        {
            UnityEngine.Object.Destroy(puntos);
            throw;
        }
        Tornado tornado = go != null ? go.GetComponent<Tornado>() : null;
        if (tornado == null)
        {
            UnityEngine.Object.Destroy(puntos);
            throw new Fallo("el tornado no se creo");
        }
        // Setting min and max to the same value fixes the lifetime; the points are local, so they
        // are destroyed locally 20 seconds after it ends.
        tornado.tornadoLifetimeMin = seg;
        tornado.tornadoLifetimeMax = seg;
        Poner(tornado, "targetParent", puntos.transform);
        Poner(tornado, "lifeTime", seg);
        temporales.Add(new Temporal { Cosa = puntos, Fin = Time.unscaledTime + seg + 20f, DeRed = false });
        Etiqueta(go, quien, 9f, seg + 10f);
        return "tornado " + seg + " s";
    }

    string Zombi(Character c, string quien)
    {
        Vector3 donde = Cerca(c, 6f);
        RaycastHit hit;
        // A ray cast down from six units above finds the ground; without a hit, the point ahead is
        // used as it is.
        if (Physics.Raycast(donde + Vector3.up * 6f, Vector3.down, out hit, 30f)) donde = hit.point + Vector3.up * 0.3f;
        GameObject go = PhotonNetwork.Instantiate("MushroomZombie", donde, Quaternion.identity);
        Etiqueta(go, quien, 0.7f, 600f);
        return "zombi";
    }

    Vector3 EnElSuelo(Vector3 pos)
    {
        RaycastHit hit;
        // Returns the first hit within 40 units below a point six units up, or the point
        // unchanged.
        if (Physics.Raycast(pos + Vector3.up * 6f, Vector3.down, out hit, 40f)) return hit.point;
        return pos;
    }

    string Enemigo(Character c, string cual, string quien)
    {
        // Only escarabajo and escorpion are accepted; each maps to a network prefab under 0_Items.
        string recurso = cual == "escarabajo" ? "beetle" : cual == "escorpion" ? "scorpion" : null;
        if (recurso == null) throw new Fallo("enemigo desconocido: " + cual);
        GameObject go = PhotonNetwork.Instantiate("0_Items/" + recurso, EnElSuelo(Cerca(c, 2.5f)) + Vector3.up * 0.4f, Quaternion.identity);
        Etiqueta(go, quien, 0.8f, 600f);
        return cual;
    }

    string Garrapata(Character c, string quien)
    {
        // Spawned at the world origin and then attached to the local character by its Photon view
        // id.
        GameObject go = PhotonNetwork.Instantiate("BugfixOnYou", Vector3.zero, Quaternion.identity);
        Bugfix bicho = go.GetComponent<Bugfix>();
        if (bicho == null) throw new Fallo("la garrapata no se creo");
        bicho.AttachBug(c.photonView.ViewID);
        Etiqueta(go, quien, 0.5f, 120f);
        return "garrapata";
    }

    string Rodadora(Character c, string quien)
    {
        // Spawned 14 units along world +X, not along the view direction, and destroyed after 45
        // seconds.
        GameObject go = PhotonNetwork.Instantiate("TumbleWeed", EnElSuelo(c.Center + Vector3.right * 14f) + Vector3.up * 2f, Quaternion.identity);
        temporales.Add(new Temporal { Cosa = go, Fin = Time.unscaledTime + 45f, DeRed = true });
        Etiqueta(go, quien, 2.2f, 45f);
        return "rodadora";
    }

    string Cactus(Character c, string quien)
    {
        Item it = BuscarObjeto("cactusball");
        if (it == null) throw new Fallo("el juego no tiene la bola de cactus");
        // Dropped 2.5 units above the head.
        GameObject go = PhotonNetwork.Instantiate("0_Items/" + it.gameObject.name, c.Head + Vector3.up * 2.5f, Quaternion.identity);
        Etiqueta(go, quien, 0.8f, 60f);
        return "cactus";
    }

    string Espinas(Character c, int cuantas)
    {
        cuantas = Mathf.Clamp(cuantas, 1, 10);
        // Calls the game's static GetThorned once per thorn, 1 to 10 times.
        for (int i = 0; i < cuantas; i++) CharacterAfflictions.GetThorned();
        return cuantas + " espinas";
    }

    string Maleta(Character c, string cual, string quien)
    {
        // op, basura and trampa pick their suitcase; any other word gives the big one.
        string recurso = cual == "op" ? "LuggageEpic" : cual == "basura" ? "LuggageSmall" : cual == "trampa" ? "LuggageTrick" : "LuggageBig";
        Vector3 donde = EnElSuelo(Cerca(c, 2.2f)) + Vector3.up * 0.15f;
        // Rotated horizontally toward the player, so the suitcase faces them.
        Vector3 mira = c.Center - donde;
        mira.y = 0f;
        Quaternion giro = mira.sqrMagnitude > 0.01f ? Quaternion.LookRotation(mira) : Quaternion.identity;
        GameObject go = PhotonNetwork.Instantiate("0_Items/" + recurso, donde, giro);
        string extra = "";
        if (cual == "basura")
        {
            // Changes the contents only on the instance on this machine, after the network spawn,
            // to one random item from Trastos.
            Luggage maleta = go.GetComponentInChildren<Luggage>(true);
            Item trasto = BuscarObjeto(Trastos[azar.Next(Trastos.Length)]);
            if (maleta != null && trasto != null)
            {
                maleta.spawnMode = Spawner.SpawnMode.SingleItem;
                maleta.spawnedObjectPrefab = trasto.gameObject;
                extra = " (" + trasto.gameObject.name + ")";
            }
            else extra = " (no pude cambiarle el contenido)";
        }
        Etiqueta(go, quien, 1.3f, 120f);
        return "maleta " + (cual.Length > 0 ? cual : "azar") + extra;
    }

    // Una fila de hongos delante del jugador que revientan uno tras otro en esporas.
    string Hongos(Character c, int cuantos, string quien)
    {
        // Mushrooms sit 2.6 ahead, spread 1.4 apart around the center: 3 give offsets -1.4, 0 and
        // 1.4. Bursts come 1.5 s after the order and then every 0.35 s, and each one removes its
        // mushroom and spawns the spore effect. A burst still happens when its mushroom failed to
        // spawn, and QuitarEfectos fires pending bursts early.
        cuantos = Mathf.Clamp(cuantos, 1, 5);
        Vector3 frente = c.data.lookDirection_Flat;
        if (frente.sqrMagnitude < 0.01f) frente = Vector3.forward;
        frente.Normalize();
        Vector3 derecha = Vector3.Cross(Vector3.up, frente);
        Item seta = BuscarObjeto("mushroom cluster poison");
        for (int i = 0; i < cuantos; i++)
        {
            float lado = (i - (cuantos - 1) * 0.5f) * 1.4f;
            Vector3 suelo = EnElSuelo(c.Center + frente * 2.6f + derecha * lado);
            GameObject hongo = null;
            if (seta != null)
            {
                try { hongo = PhotonNetwork.Instantiate("0_Items/" + seta.gameObject.name, suelo + Vector3.up * 0.25f, Quaternion.identity); }
                catch (Exception e) { Anotar("hongos: no pude poner el hongo: " + e.Message); }
            }
            // Only the middle mushroom gets the name: index 1 of 3, index 2 of 4.
            if (i == cuantos / 2 && hongo != null) Etiqueta(hongo, quien, 0.9f, 4f);
            Vector3 donde = suelo + Vector3.up * 0.4f;
            efectos.Add(new Efecto
            {
                Clave = "hongo" + hongoN++,
                Fin = Time.unscaledTime + 1.5f + i * 0.35f,
                Quitar = () =>
                {
                    try { if (hongo != null && PhotonNetwork.InRoom) PhotonNetwork.Destroy(hongo); } catch { }
                    Llamar(GameUtils.instance, "RPC_SpawnResourceAtPosition", "VFX_SporeExploExploEdibleSpawn", donde);
                }
            });
        }
        return cuantos + " hongos";
    }

    string Nivel(string cual)
    {
        MapHandler mapa = null;
        // The search includes inactive and unloaded objects, so only an active MapHandler counts.
        foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(typeof(MapHandler)))
        {
            MapHandler m = o as MapHandler;
            if (m != null && m.gameObject.activeInHierarchy) { mapa = m; break; }
        }
        if (mapa == null) throw new Fallo("aqui no hay montaña (¿aeropuerto?)");
        int actual = Convert.ToInt32(Llamar(mapa, "GetCurrentSegment"));
        // siguiente, or no word, moves one segment up; a zone word uses its index, and an unknown
        // word gives -1, which is refused. From alpino (2), siguiente goes to caldera (3); from
        // cima (5), it gives 6 and is refused.
        int destino = cual.Length == 0 || cual == "siguiente" ? actual + 1 : Array.IndexOf(Zonas, cual);
        if (destino < 0) throw new Fallo("zona desconocida: " + cual);
        if (destino > 5) throw new Fallo("ya esta en la ultima zona");
        MapHandler.JumpToSegment((Segment)destino);
        return "nivel " + Zonas[destino] + " (estaba en " + (actual >= 0 && actual < Zonas.Length ? Zonas[actual] : actual.ToString()) + ")";
    }

    // ---------------------------------------------------------------- Nombres y avisos

    // Pone el nombre de quien lo pidio flotando encima de la cosa durante un tiempo.
    void Etiqueta(GameObject sobre, string quien, float alto, float seg)
    {
        // An empty name adds no label. Older labels that follow the same transform are destroyed
        // first, so each object keeps only the newest name. Any failure is logged and the action
        // itself still counts.
        try
        {
            if (sobre == null || string.IsNullOrEmpty(quien)) return;
            foreach (FoxyEtiqueta vieja in FoxyEtiqueta.Vivas)
                if (vieja != null && vieja.Sigue == sobre.transform) UnityEngine.Object.Destroy(vieja.gameObject);
            var go = new GameObject("FoxyEtiqueta");
            TextMeshPro texto = go.AddComponent<TextMeshPro>();
            TMP_FontAsset letra = LetraDelJuego();
            if (letra != null) texto.font = letra;
            texto.text = quien;
            texto.fontSize = 4f;
            texto.alignment = TextAlignmentOptions.Center;
            texto.enableWordWrapping = false;
            texto.color = new Color(1f, 0.55f, 0.05f, 1f);
            texto.outlineWidth = 0.25f;
            texto.outlineColor = new Color32(0, 0, 0, 255);
            FoxyEtiqueta et = go.AddComponent<FoxyEtiqueta>();
            et.Sigue = sobre.transform;
            et.Persona = sobre.GetComponent<Character>();
            et.Alto = alto;
            et.Fin = Time.unscaledTime + seg;
        }
        catch (Exception e) { Anotar("No pude poner el nombre encima: " + e.Message); }
    }

    static TMP_FontAsset LetraDelJuego()
    {
        // Cached in a static field after the first PlayerConnectionLog with a font is found; null
        // means the TextMeshPro default is used.
        if (letraGuardada != null) return letraGuardada;
        foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(typeof(PlayerConnectionLog)))
        {
            PlayerConnectionLog log = o as PlayerConnectionLog;
            if (log != null && log.text != null && log.text.font != null)
            {
                letraGuardada = log.text.font;
                return letraGuardada;
            }
        }
        return null;
    }

    // dato: "tipo:mensaje". El color del nombre depende del tipo.
    string Aviso(string dato, string nombre)
    {
        // "regalo:gracias" gives tipo regalo and message gracias. With no colon, or a colon first,
        // the type is accion and the whole data is the message.
        int dos = dato.IndexOf(':');
        string tipo = dos > 0 ? dato.Substring(0, dos) : "accion";
        string mensaje = dos > 0 ? dato.Substring(dos + 1) : dato;
        string color = tipo == "regalo" ? "#FF5FA2" : tipo == "seguir" ? "#5FD0FF" : tipo == "sub" ? "#FFD23F" : "#FF8A00";
        // The cached log is reused while it is active; otherwise the first active one found is
        // cached.
        PlayerConnectionLog log = registroGuardado != null && registroGuardado.gameObject.activeInHierarchy ? registroGuardado : null;
        if (log == null)
        {
            foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(typeof(PlayerConnectionLog)))
            {
                PlayerConnectionLog l = o as PlayerConnectionLog;
                if (l != null && l.gameObject.activeInHierarchy) { log = l; break; }
            }
            registroGuardado = log;
        }
        if (log == null) throw new Fallo("sin registro de avisos en pantalla");
        // Angle brackets are stripped from the name and the message, so neither can add its own
        // rich-text tags around the colored name.
        Llamar(log, "AddMessage", "<color=" + color + ">" + nombre.Replace("<", "").Replace(">", "") + "</color> " +
            mensaje.Replace("<", "").Replace(">", ""));
        return "aviso";
    }

    // ---------------------------------------------------------------- Efectos con tiempo

    bool Activo(string clave)
    {
        // A linear scan; the list is small, and ConTiempo keeps one entry per key.
        foreach (Efecto e in efectos)
            if (e.Clave == clave) return true;
        return false;
    }

    void ConTiempo(string clave, float seg, System.Action quitar)
    {
        // The clamp matches the seconds the actions report. With velocidad for 15 s and another
        // order for 10 s five seconds later, the effect ends 10 s after the second order, not 25 s
        // after the first.
        float fin = Time.unscaledTime + Mathf.Clamp(seg, 1f, 300f);
        foreach (Efecto e in efectos)
        {
            if (e.Clave == clave)
            {
                e.Fin = fin;
                e.Quitar = quitar;
                return;
            }
        }
        efectos.Add(new Efecto { Clave = clave, Fin = fin, Quitar = quitar });
    }

    void Vencer(float t)
    {
        // Walks backwards so RemoveAt does not skip entries. Each entry is removed before its undo
        // runs, so an undo that throws is logged once and never retried.
        for (int i = efectos.Count - 1; i >= 0; i--)
        {
            if (efectos[i].Fin > t) continue;
            Efecto e = efectos[i];
            efectos.RemoveAt(i);
            try { e.Quitar(); }
            catch (Exception ex) { Anotar("No pude quitar " + e.Clave + ": " + ex.Message); }
        }
        for (int i = temporales.Count - 1; i >= 0; i--)
        {
            if (temporales[i].Fin > t) continue;
            Temporal tm = temporales[i];
            temporales.RemoveAt(i);
            try
            {
                // Objects already destroyed by the game compare equal to null and are just
                // dropped.
                if (tm.Cosa == null) continue;
                if (tm.DeRed && PhotonNetwork.InRoom) PhotonNetwork.Destroy(tm.Cosa);
                else UnityEngine.Object.Destroy(tm.Cosa);
            }
            catch (Exception ex) { Anotar("No pude quitar una cosa temporal: " + ex.Message); }
        }
    }

    void QuitarEfectos()
    {
        // Runs every undo at once, whatever its end time, and ignores errors so one failure does
        // not stop the rest.
        foreach (Efecto e in efectos)
        {
            try { e.Quitar(); } catch { }
        }
        efectos.Clear();
    }

    // ---------------------------------------------------------------- Reflexion

    // Busca el metodo por nombre subiendo por las clases; entre los que casan, el de menos parametros.
    // Los que faltan se rellenan con su valor por defecto.
    static object Llamar(object sobre, string metodo, params object[] args)
    {
        // Walks from the runtime type toward its bases and stops at the first class with a match.
        // A null argument matches any parameter type. Llamar(c, "Fall", 2.5f, 0f) picks the Fall
        // whose first two parameters accept floats, and any further parameters get their declared
        // defaults or their type's default value.
        Type tipo = sobre.GetType();
        MethodInfo elegido = null;
        for (Type t = tipo; t != null && elegido == null; t = t.BaseType)
        {
            foreach (MethodInfo m in t.GetMethods(Todo | BindingFlags.DeclaredOnly))
            {
                if (m.Name != metodo) continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length < args.Length) continue;
                bool casa = true;
                for (int i = 0; i < args.Length && casa; i++)
                    if (args[i] != null && !ps[i].ParameterType.IsAssignableFrom(args[i].GetType())) casa = false;
                if (casa && (elegido == null || ps.Length < elegido.GetParameters().Length)) elegido = m;
            }
        }
        if (elegido == null) throw new Fallo("el juego ya no tiene " + tipo.Name + "." + metodo + " (¿se actualizo?)");
        ParameterInfo[] pars = elegido.GetParameters();
        object[] valores = new object[pars.Length];
        for (int i = 0; i < pars.Length; i++)
        {
            if (i < args.Length) { valores[i] = args[i]; continue; }
            object def = pars[i].DefaultValue;
            if (def != null && def != DBNull.Value && def.GetType() != typeof(Missing)) valores[i] = def;
            else valores[i] = pars[i].ParameterType.IsValueType ? Activator.CreateInstance(pars[i].ParameterType) : null;
        }
        // Static methods are invoked with no target.
        return elegido.Invoke(elegido.IsStatic ? null : sobre, valores);
    }

    static void Poner(object sobre, string nombre, object valor)
    {
        // At each class level from the runtime type up, a property with any setter wins over a
        // field of the same name. The value is passed as it is, so its type must already match.
        for (Type t = sobre.GetType(); t != null; t = t.BaseType)
        {
            PropertyInfo p = t.GetProperty(nombre, Todo | BindingFlags.DeclaredOnly);
            if (p != null && p.GetSetMethod(true) != null)
            {
                p.GetSetMethod(true).Invoke(sobre, new[] { valor });
                return;
            }
            FieldInfo f = t.GetField(nombre, Todo | BindingFlags.DeclaredOnly);
            if (f != null)
            {
                f.SetValue(sobre, valor);
                return;
            }
        }
        throw new Fallo("el juego ya no tiene " + sobre.GetType().Name + "." + nombre + " (¿se actualizo?)");
    }

    // ---------------------------------------------------------------- Archivos y registro

    static float Numero(string s, float porDefecto)
    {
        // Parsed with the invariant culture, so "1.5" means 1.5 on any system language; "1,5"
        // fails and gives the default.
        float v;
        if (s.Length <= 0 || !float.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out v)) return porDefecto;
        return v;
    }

    static string Leer(string f)
    {
        try
        {
            if (!File.Exists(f)) return "";
            // Shared read, write and delete access let the other program keep writing or replacing
            // the file while it is read; any error reads as empty.
            using (var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var sr = new StreamReader(fs, Encoding.UTF8))
                return sr.ReadToEnd();
        }
        catch { return ""; }
    }

    static void Escribir(string f, string texto)
    {
        // UTF-8 without a byte-order mark; write errors are dropped silently.
        try { File.WriteAllText(f, texto, new UTF8Encoding(false)); } catch { }
    }

    static int LeerNumero(string f)
    {
        // A missing, empty or non-numeric file reads as 0.
        int v;
        if (!int.TryParse(Leer(f).Trim(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out v)) return 0;
        return v;
    }

    static int MayorId(string entrada)
    {
        // Counts any line's number before the first bar, even lines without the final marker, so
        // at startup half-written orders are also treated as done.
        int mayor = 0;
        foreach (string linea in entrada.Split('\n'))
        {
            int barra = linea.IndexOf('|');
            int id;
            if (barra > 0 && int.TryParse(linea.Substring(0, barra), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out id) && id > mayor) mayor = id;
        }
        return mayor;
    }

    void Anotar(string linea)
    {
        // Every line also goes to the BepInEx log, and its own log keeps the newest 200 lines,
        // each stamped with the time of day.
        try { Logger.LogInfo(linea); } catch { }
        registro.Add(DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " " + linea);
        if (registro.Count > 200) registro.RemoveRange(0, registro.Count - 200);
        Escribir(fLog, string.Join("\r\n", registro.ToArray()) + "\r\n");
    }

    void EscribirObjetos()
    {
        var lineas = new List<string>();
        foreach (KeyValuePair<ushort, Item> par in Objetos())
        {
            if (par.Value == null) continue;
            string nombre = "";
            try { nombre = par.Value.GetName(); } catch { }
            // Each line is id|prefab name|display name; the display name stays empty if GetName
            // throws.
            lineas.Add(par.Key + "|" + par.Value.gameObject.name + "|" + nombre);
        }
        // Sorted as text, not by number, so "10|…" comes before "2|…".
        lineas.Sort(StringComparer.OrdinalIgnoreCase);
        Escribir(fObjetos, string.Join("\r\n", lineas.ToArray()) + "\r\n");
        Anotar("Objetos del juego: " + lineas.Count);
    }
}
