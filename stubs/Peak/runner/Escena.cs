// Host runner standing in for PEAK: the scene the plugin finds, with the local character, the HUD, the items, the
// network prefabs and the world objects (map, day and night, Scoutmaster, notices).
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

public class Escena
{
    public static readonly string[] Objetos =
        { "Dynamite", "CactusBall", "Mushroom Cluster Poison", "Stone", "Shell Big", "Firewood", "Berrynana Peel Yellow", "Skull", "Rope" };
    static readonly string[] Prefabs =
        { "0_Items/beetle", "0_Items/scorpion", "MushroomZombie", "TumbleWeed", "BeeSwarm", "Tornado", "BugfixOnYou",
          "0_Items/LuggageEpic", "0_Items/LuggageSmall", "0_Items/LuggageTrick", "0_Items/LuggageBig" };

    public readonly Character Personaje;
    public readonly Player Jugador;
    public readonly StaminaBar Barra;
    public readonly PlayerConnectionLog Avisos;

    public Escena()
    {
        PhotonNetwork.Prefabs.Clear();
        PhotonNetwork.Registro.Clear();
        // Partida en solitario: una sala con un jugador.
        PhotonNetwork.CurrentRoom = new Room(1);
        new GameObject("Main Camera").AddComponent<Camera>().transform.position = new Vector3(0f, 1.7f, -6f);

        var pj = new GameObject("Character");
        pj.AddComponent<PhotonView>().ViewID = 1;
        Personaje = pj.AddComponent<Character>();
        Personaje.refs.afflictions = pj.AddComponent<CharacterAfflictions>();
        Personaje.refs.movement = pj.AddComponent<CharacterMovement>();
        Personaje.refs.items = pj.AddComponent<CharacterItems>();
        Personaje.refs.ragdoll = pj.AddComponent<CharacterRagdoll>();
        foreach (string parte in new[] { "Hip", "Torso", "Head" })
        {
            Bodypart b = Hijo(pj, parte).AddComponent<Bodypart>();
            b.Rig = b.gameObject.AddComponent<Rigidbody>();
            Personaje.refs.ragdoll.partList.Add(b);
        }
        Character.localCharacter = Personaje;

        var db = new ItemDatabase();
        SingletonAsset<ItemDatabase>.Instance = db;
        for (int i = 0; i < Objetos.Length; i++)
        {
            Item it = Prefab("0_Items/" + Objetos[i]).AddComponent<Item>();
            it.UIData = new Item.ItemUIData { itemName = Objetos[i], icon = new Texture2D(8, 8, TextureFormat.RGBA32, false) };
            db.itemLookup[(ushort)(i + 1)] = it;
        }
        foreach (string p in Prefabs) Prefab(p);
        PhotonNetwork.Prefabs["BeeSwarm"].AddComponent<BeeSwarm>();
        PhotonNetwork.Prefabs["Tornado"].AddComponent<Tornado>();
        PhotonNetwork.Prefabs["BugfixOnYou"].AddComponent<Bugfix>();
        for (int i = 7; i < Prefabs.Length; i++) PhotonNetwork.Prefabs[Prefabs[i]].AddComponent<Luggage>();

        // Mochila: cuerda en la mano (casilla 0) y una piedra en la casilla 2.
        Jugador = Player.localPlayer = new GameObject("Player").AddComponent<Player>();
        Jugador.itemSlots = new[] { new ItemSlot(0), new ItemSlot(1), new ItemSlot(2) };
        Jugador.itemSlots[0].prefab = db.itemLookup[9];
        Jugador.itemSlots[2].prefab = db.itemLookup[4];
        Personaje.refs.items.currentSelectedSlot = Optionable<byte>.Some(0);

        // HUD: Canvas > BarGroup > Bar (StaminaBar) con sus piezas, y los estados al lado.
        GameObject grupo = Hijo(new GameObject("Canvas", typeof(RectTransform)), "BarGroup");
        GameObject bar = Hijo(grupo, "Bar");
        Barra = bar.AddComponent<StaminaBar>();
        Barra.fullBar = Pieza(bar, "FullBar", 300f);
        Barra.staminaBar = Pieza(bar, "Stamina", 240f);
        Barra.staminaBar.gameObject.AddComponent<Image>();
        Barra.maxStaminaBar = Pieza(bar, "MaxStamina", 300f);
        Barra.staminaBarOutline = Pieza(bar, "Outline", 314f);
        Barra.extraBar = Pieza(bar, "ExtraBar", 0f);
        Barra.rainbowStamina = Pieza(bar, "Rainbow", 0f);
        Barra.staminaGlow = Pieza(bar, "Glow", 0f);
        Barra.extraStaminaGlow = Pieza(bar, "ExtraGlow", 0f);
        Barra.staminaBarOutlineOverflowBar = Pieza(bar, "Overflow", 0f);
        Barra.moraleBoostText = Hijo(bar, "MoraleBoost").AddComponent<TextMeshProUGUI>();
        Barra.shield = Hijo(bar, "Shield");
        Barra.campfire = Hijo(bar, "Campfire");
        Barra.extraStaminaIcon = Icono(Hijo(bar, "ExtraIcon"));
        foreach (CharacterAfflictions.STATUSTYPE t in new[] { CharacterAfflictions.STATUSTYPE.Poison, CharacterAfflictions.STATUSTYPE.Cold })
        {
            BarAffliction af = Hijo(grupo, "Affliction " + t).AddComponent<BarAffliction>();
            af.afflictionType = t;
            af.icon = Icono(Hijo(af.gameObject, "Icon"));
        }
        new GameObject("GUIManager").AddComponent<GUIManager>().bar = Barra;

        Avisos = new GameObject("PlayerConnectionLog").AddComponent<PlayerConnectionLog>();
        Avisos.text = Hijo(Avisos.gameObject, "Text").AddComponent<TextMeshProUGUI>();
        Avisos.text.font = new TMP_FontAsset { name = "Fuente del juego" };
        new GameObject("Map").AddComponent<MapHandler>();
        new GameObject("DayNight").AddComponent<DayNightManager>();
        new GameObject("Scoutmaster").AddComponent<Scoutmaster>();
        new GameObject("GameUtils").AddComponent<GameUtils>();
    }

    static GameObject Hijo(GameObject padre, string nombre)
    {
        var go = new GameObject(nombre, typeof(RectTransform));
        go.transform.SetParent(padre.transform, false);
        return go;
    }

    static RectTransform Pieza(GameObject padre, string nombre, float ancho)
    {
        var r = (RectTransform)Hijo(padre, nombre).transform;
        r.sizeDelta = new Vector2(ancho, 20f);
        return r;
    }

    static Image Icono(GameObject go)
    {
        Image im = go.AddComponent<Image>();
        im.sprite = new Sprite { texture = new Texture2D(16, 16, TextureFormat.RGBA32, false), textureRect = new Rect(4f, 4f, 8f, 8f) };
        return im;
    }

    // Un prefab de Resources: fuera de la escena, con su PhotonView.
    static GameObject Prefab(string ruta)
    {
        var go = new GameObject(ruta.Substring(ruta.LastIndexOf('/') + 1));
        GameObject.Escena.Remove(go);
        go.AddComponent<PhotonView>();
        PhotonNetwork.Prefabs[ruta] = go;
        return go;
    }
}
