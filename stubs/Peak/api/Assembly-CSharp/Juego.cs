// Stand-in for the game's own code (Assembly-CSharp): the character, its afflictions, items and the world objects the plugin touches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

public class Character : MonoBehaviourPun
{
    public static Character localCharacter;
    public CharacterRefs refs = new CharacterRefs();
    public CharacterData data = new CharacterData();
    public bool statusesLocked;
    public bool inAirport;
    internal bool infiniteStam;

    public Vector3 Center => transform.position + Vector3.up;
    public Vector3 Head => transform.position + Vector3.up * 1.6f;

    public void AddStamina(float add) => data.currentStamina = Mathf.Clamp01(data.currentStamina + add);
    public void AddExtraStamina(float add) => data.extraStamina = Mathf.Clamp01(data.extraStamina + add);
    void Fall(float seconds, float screenShake) => data.fallSeconds = seconds;
    public void PassOutInstantly() => data.passedOut = true;
    public static void Die() => localCharacter.data.dead = true;
    public static void Revive() => localCharacter.data.dead = false;
    // La salida del stand-in esta en el origen.
    public static void WarpToSpawn() => localCharacter.transform.position = Vector3.zero;
}

public class CharacterRefs
{
    public CharacterAfflictions afflictions;
    public CharacterMovement movement;
    public CharacterRagdoll ragdoll;
    public CharacterItems items;
}

public class CharacterData
{
    public bool dead;
    public float currentStamina = 1f;
    public float extraStamina;
    public Vector3 lookDirection_Flat = Vector3.forward;
    internal float fallSeconds;
    internal bool passedOut;
}

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury, Hunger, Cold, Hot, Poison, Drowsy, Spores, Curse, Thorns }
    internal readonly float[] currentStatuses = new float[9];
    internal readonly List<Peak.Afflictions.Affliction> afflictionList = new List<Peak.Afflictions.Affliction>();
    internal float weight;

    // Sin inline: el parche de Harmony tiene que alcanzar tambien las llamadas directas.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddStatus(STATUSTYPE statusType, float amount)
    {
        if (GetComponent<Character>().statusesLocked) return false;
        currentStatuses[(int)statusType] = Mathf.Clamp01(currentStatuses[(int)statusType] + amount);
        return true;
    }

    void SubtractStatus(STATUSTYPE statusType, float amount) =>
        currentStatuses[(int)statusType] = Mathf.Max(0f, currentStatuses[(int)statusType] - amount);

    void ClearAllStatus(bool excludeCurse, bool sync)
    {
        for (int i = 0; i < currentStatuses.Length; i++)
            if (!excludeCurse || i != (int)STATUSTYPE.Curse) currentStatuses[i] = 0f;
    }

    public void RemoveAllThorns() => currentStatuses[(int)STATUSTYPE.Thorns] = 0f;
    public void AddAffliction(Peak.Afflictions.Affliction affliction, bool fromRPC) => afflictionList.Add(affliction);
    public static void GetThorned() => Character.localCharacter.refs.afflictions.AddStatus(STATUSTYPE.Thorns, 0.1f);

    void UpdateWeight()
    {
        weight = 0f;
        foreach (ItemSlot s in Player.localPlayer.itemSlots) if (!s.IsEmpty()) weight += 0.1f;
    }
}

namespace Peak.Afflictions
{
    public class Affliction
    {
        public float totalTime;
    }

    public class Affliction_Blind : Affliction { }
}

public class CharacterMovement : MonoBehaviour
{
    public float movementModifier = 1f;
    public float jumpImpulse = 10f;
}

public class CharacterRagdoll : MonoBehaviour
{
    public List<Bodypart> partList = new List<Bodypart>();
}

public class Bodypart : MonoBehaviour
{
    public Rigidbody Rig;
}

public class CharacterItems : MonoBehaviourPun
{
    public Optionable<byte> currentSelectedSlot;

    void DestroyHeldItemRpc()
    {
        if (currentSelectedSlot.IsSome) Player.localPlayer.itemSlots[currentSelectedSlot.Value].prefab = null;
    }
}

public class Player : MonoBehaviour
{
    public static Player localPlayer;
    public ItemSlot[] itemSlots;

    public void EmptySlot(Optionable<byte> slot, bool sync)
    {
        if (slot.IsSome) itemSlots[slot.Value].prefab = null;
    }
}

public class ItemSlot
{
    public byte itemSlotID;
    internal Item prefab;
    internal ItemSlot(byte id) { itemSlotID = id; }
    public bool IsEmpty() => prefab == null;
}

public class Item : MonoBehaviour
{
    public ItemUIData UIData;
    public string GetName() => UIData.itemName;

    public class ItemUIData
    {
        public string itemName;
        public Texture2D icon;
    }
}

namespace Zorro.Core
{
    public struct Optionable<T>
    {
        public bool IsSome { get; private set; }
        public T Value { get; private set; }
        public static Optionable<T> Some(T value) => new Optionable<T> { IsSome = true, Value = value };
    }

    public class SingletonAsset<T>
    {
        public static T Instance { get; internal set; }
    }
}

public class ItemDatabase : SingletonAsset<ItemDatabase>
{
    public Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();
    // Crea el objeto en el mundo por la red.
    public static void Add(Item item, Vector3 position) =>
        PhotonNetwork.Instantiate("0_Items/" + item.gameObject.name, position, Quaternion.identity);
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public StaminaBar bar;
    void Awake() => instance = this;
}

public class StaminaBar : MonoBehaviour
{
    public RectTransform extraBar, rainbowStamina, staminaGlow, extraStaminaGlow, staminaBarOutlineOverflowBar;
    public RectTransform staminaBar, fullBar, maxStaminaBar, staminaBarOutline;
    public TextMeshProUGUI moraleBoostText;
    public GameObject shield, campfire;
    public Image extraStaminaIcon;
}

public class BarAffliction : MonoBehaviour
{
    public Image icon;
    public CharacterAfflictions.STATUSTYPE afflictionType;
}

public class PlayerConnectionLog : MonoBehaviour
{
    public TMP_Text text;
    void AddMessage(string message) => text.text = message;
}

public class DayNightManager : MonoBehaviour
{
    public static DayNightManager instance;
    public float dayStart = 6f, dayEnd = 20f;
    internal float timeOfDay = 9f;
    void Awake() => instance = this;
    public void setTimeOfDay(float time) => timeOfDay = time;
}

public class Scoutmaster : MonoBehaviour
{
    static readonly List<Scoutmaster> todos = new List<Scoutmaster>();
    internal Character currentTarget;
    internal float targetTime;
    void Awake() => todos.Add(this);
    void OnDestroy() => todos.Remove(this);

    public static bool GetPrimaryScoutmaster(out Scoutmaster scoutmaster)
    {
        scoutmaster = todos.Count > 0 ? todos[0] : null;
        return scoutmaster != null;
    }

    void SetCurrentTarget(Character setCurrentTarget, float forceForTime)
    {
        currentTarget = setCurrentTarget;
        targetTime = forceForTime;
    }
}

public class BeeSwarm : MonoBehaviourPun
{
    internal bool angry;
    void SetBeesAngryRPC(bool setAngry) => angry = setAngry;
}

public class Tornado : MonoBehaviour
{
    public float tornadoLifetimeMin, tornadoLifetimeMax;
    internal Transform targetParent;
    internal float lifeTime;
}

public class Bugfix : MonoBehaviourPun
{
    internal int target;
    public void AttachBug(int targetID) => target = targetID;
}

public class Spawner : MonoBehaviour
{
    public enum SpawnMode { SingleItem }
    public SpawnMode spawnMode;
    public GameObject spawnedObjectPrefab;
}

public class Luggage : Spawner { }

public enum Segment { Playa, Tropico, Alpino, Caldera, Horno, Cima }

public class MapHandler : MonoBehaviour
{
    static MapHandler instance;
    internal Segment segmento;
    void Awake() => instance = this;
    Segment GetCurrentSegment() => segmento;
    public static void JumpToSegment(Segment segment) => instance.segmento = segment;
}

public class GameUtils : MonoBehaviour
{
    public static GameUtils instance;
    void Awake() => instance = this;
    // El efecto queda como un objeto con su nombre en ese sitio.
    void RPC_SpawnResourceAtPosition(string resource, Vector3 position) => new GameObject(resource).transform.position = position;
}
