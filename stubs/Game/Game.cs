// Stand-in for the rest of the game's own classes that the plug-ins name: the game, players, pieces, items and
// recipes, the way stone and portal trigger, input, localization, chat, console, locations and logging.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

public class Game : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => ZLog.Log("Game started");
}

public class Humanoid : MonoBehaviour
{
    /// <summary>How many carried items may not pass a teleport.</summary>
    public int m_nonTeleportableItems;
    public readonly List<string> m_messages = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTeleportable() => m_nonTeleportableItems == 0;

    public Vector3 GetHeadPoint() => transform.position + Vector3.up;

    public void Message(MessageHud.MessageType type, string msg)
    {
        m_messages.Add(msg);
        ZLog.Log($"{name} sees: {msg}");
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_lastGroundTouch;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() => ZLog.Log(name + " spawned");

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate() { }

    public string GetPlayerName() => name;

    /// <summary>
    /// Moves the player at once, unlike the game, where a distant teleport is queued and happens
    /// after loading.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        ZLog.Log($"{name} teleports to {pos}");
        return true;
    }
}

public class MessageHud
{
    public enum MessageType
    {
        Center
    }
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name;
    public string m_description;
    public Sprite m_icon;
    public bool m_canBeRemoved = true;
    public bool m_primaryTarget;
    public bool m_randomTarget;
    public bool m_enabled = true;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class ItemDrop : MonoBehaviour { }

public class CraftingStation : MonoBehaviour { }

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources;
}

public class WayStone : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt) => true;
}

public class TeleportWorldTrigger : MonoBehaviour
{
    /// <summary>
    /// Empty in this stub, unlike the game, where entering the trigger starts that portal's
    /// teleport.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider collider) { }
}

/// <summary>The buttons and keys pressed this frame, by name, and the mouse's position on the screen.</summary>
public static class ZInput
{
    public static readonly HashSet<string> m_pressed = new HashSet<string>();
    public static Vector3 mousePosition;

    public static bool GetButtonDown(string name) => m_pressed.Contains(name);
    public static bool GetKeyDown(KeyCode key) => m_pressed.Contains(key.ToString());
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public void AddWord(string key, string text) => m_translations[key] = text;

    /// <summary>Replaces each $token that has a translation.</summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", token => m_translations.GetValueOrDefault(token.Groups[1].Value, token.Value));
}

public class Chat
{
    public static Chat instance { get; } = new Chat();
    public readonly List<string> m_chatBuffer = new List<string>();

    public void RPC_ChatMessage(long sender, Vector3 position, int type, string name, string text)
    {
        m_chatBuffer.Add($"{name}: {text}");
        ZLog.Log($"Chat, {name} at {position}: {text}");
    }
}

public class Console : MonoBehaviour
{
    public InputField m_input;
    public readonly List<string> m_chatBuffer = new List<string>();

    private void Awake() => m_input = gameObject.AddComponent<InputField>();

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        ZLog.Log("Console: " + text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InputText() => AddString(m_input.text);
}

public class ZoneSystem
{
    public struct LocationInstance
    {
        public string m_name;
        public Vector3 m_position;

        public override string ToString() => m_name;
    }

    public static ZoneSystem instance;
    public List<LocationInstance> m_locationInstances = new List<LocationInstance>();
    public int m_locationsGenerated;

    public void GenerateLocations()
    {
        m_locationsGenerated++;
        ZLog.Log("Locations generated");
    }
}

public class AudioMan
{
    public static AudioMan instance;
    public AudioMixerGroup m_ambientMixer;
}

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return System.MathF.Sqrt(dx * dx + dz * dz);
    }
}

public static class ZLog
{
    public static void Log(object o) => System.Console.WriteLine(o);
}
