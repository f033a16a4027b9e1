// Stand-in for the game's own classes (no namespace, as in the game), which can't be had here. Each holds
// only what the plug-in reads and the host sets; the game's logic that fills them is the host's part.
// Non-public fields that the plug-in reads by reflection are internal, so the example host can set them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[assembly: InternalsVisibleTo("Example")]

public static class SemiFunc
{
    public enum Rarity { Common, Uncommon, Rare, UltraRare }

    static bool LevelIs(Level level) => RunManager.instance != null && RunManager.instance.levelCurrent != null
        && RunManager.instance.levelCurrent == level;
    public static bool MenuLevel() => LevelIs(RunManager.instance?.levelMainMenu);
    public static bool RunIsLobby() => LevelIs(RunManager.instance?.levelLobby);
    public static bool RunIsShop() => LevelIs(RunManager.instance?.levelShop);

    public static string ModuleNameGet(Transform moduleTransform) => moduleTransform.name;

    /// <summary>The object name of the live module nearest the point, or "no module".</summary>
    public static string ModuleNameGet(Vector3 position)
    {
        Module nearest = null;
        float best = float.MaxValue;
        foreach (var m in Object.FindObjectsByType<Module>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            float d = (m.transform.position - position).magnitude;
            if (d < best) { best = d; nearest = m; }
        }
        return nearest != null ? nearest.name : "no module";
    }
}

public class Level : Object
{
    public string NarrativeName = "";
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent, levelMainMenu, levelLobby, levelShop;
    void Awake() => instance = this;
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public List<CosmeticWorldObject> cosmeticWorldObjects = new List<CosmeticWorldObject>();
    void Awake() => instance = this;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    void Awake() => Instance = this;
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    internal int cosmeticWorldObjectTargetAmount;
    void Awake() => instance = this;
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Play, Outro, EndWait }
    public static GameDirector instance;
    public gameState currentState;
    void Awake() => instance = this;
}

public class MenuPage : MonoBehaviour { }

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    internal MenuPage currentMenuPage;
    void Awake() => instance = this;
}

public class ChatManager : MonoBehaviour
{
    public static ChatManager instance;
    internal bool chatActive;
    void Awake() => instance = this;
    public bool StateIsActive() => chatActive;
}

public class CosmeticWorldObjectUI : MonoBehaviour
{
    public static CosmeticWorldObjectUI instance;
    public GameObject elementPrefab;
    void Awake() => instance = this;
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    void Awake() => instance = this;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    void Awake() => instance = this;
}

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}

public class PhysGrabObject : MonoBehaviour
{
    public bool grabbedLocal;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public Vector3 centerPoint;
    public Rigidbody rb;
    void Awake() => rb = GetComponent<Rigidbody>();
}

public class Module : MonoBehaviour { }

public class RoomVolume : MonoBehaviour
{
    public bool Truck, Extraction;
    public Module Module;
}

public class RoomVolumeCheck : MonoBehaviour
{
    public List<RoomVolume> CurrentRooms = new List<RoomVolume>();
}

public class CosmeticWorldObject : MonoBehaviour
{
    public SemiFunc.Rarity rarity;
    internal bool inExtraction, exploding;
    internal Vector3 spawnPosition;
    internal RoomVolumeCheck roomVolumeCheck;
    internal PhysGrabObject physGrabObject;

    void Awake()
    {
        spawnPosition = transform.position;
        roomVolumeCheck = GetComponent<RoomVolumeCheck>();
        physGrabObject = GetComponent<PhysGrabObject>();
    }
}
