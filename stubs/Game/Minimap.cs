// Stand-in for the game's map: pins (each given a UI element when the pins update), pin icons, the map modes, the
// large map's panels, the mouse's map point (screen x and y give world x and z), and the map's click handlers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0,
        Location
    }

    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public RectTransform m_uiElement;
    }

    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public static Minimap instance;
    public List<SpriteData> m_icons = new List<SpriteData>();
    public Image m_selectedIcon0;
    public MapMode m_mode;
    public float m_largeZoom = 0.1f;
    private readonly List<PinData> m_pins = new List<PinData>();
    private readonly List<PinData> m_locationPins = new List<PinData>();

    /// <summary>Builds the large map's tree: its children 2 and 3 are panels, child 0 holds the selected icon.</summary>
    private void Awake()
    {
        instance = this;
        Transform largeMap = new GameObject("large").transform;
        Transform selected = new GameObject("selected").transform;
        selected.parent = largeMap;
        for (int i = 1; i <= 3; i++)
            new GameObject("panel" + i).transform.parent = largeMap;
        Transform icons = new GameObject("icons").transform;
        icons.parent = selected;
        m_selectedIcon0 = new GameObject("selectedIcon0").AddComponent<Image>();
        m_selectedIcon0.transform.parent = icons;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => SetMapMode(MapMode.Small);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() => UpdatePins();

    private void SetMapMode(MapMode mode) => m_mode = mode;

    private Vector3 GetMapPoint(Vector3 screenPoint) => new Vector3(screenPoint.x, 0f, screenPoint.y);

    /// <summary>
    /// The isChecked argument is ignored here, so pins carry no checked state, unlike the game,
    /// whose pins record it.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePins()
    {
        foreach (PinData pin in m_pins)
        {
            pin.m_uiElement ??= new GameObject("pin " + pin.m_name).AddComponent<RectTransform>();
            pin.m_uiElement.gameObject.SetActive(true);
        }
    }

    /// <summary>One pin for each of the world's locations, named from the location (boxed) through Format.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateLocationPins(float dt)
    {
        foreach (PinData pin in m_locationPins)
            RemovePin(pin);
        m_locationPins.Clear();
        foreach (ZoneSystem.LocationInstance location in ZoneSystem.instance.m_locationInstances)
            m_locationPins.Add(AddPin(location.m_position, PinType.Location, string.Format("{0}", location).Trim(), false, false));
    }

    /// <summary>
    /// The body is empty in this stub, so a left click on the map changes nothing, unlike the game,
    /// which acts on the clicked pin.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapLeftClick() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapDblClick() => Player.m_localPlayer.TeleportTo(GetMapPoint(ZInput.mousePosition), Quaternion.identity, true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapRightClick(UIInputHandler handler) => AddPin(GetMapPoint(ZInput.mousePosition), PinType.Icon0, "", true, false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapMiddleClick(UIInputHandler handler) => m_pins.RemoveAll(pin => pin.m_save);
}

public class UIInputHandler : MonoBehaviour { }
