// Stand-in of the game's Minimap (the small corner map and the large map: modes, pins, other players' pins, the biome name, markers, the pin list's kind buttons and pictures, map/world coordinates), written from the mod's callers. The world is a square of m_worldSize centred on 0; the map texture covers it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public RectTransform m_uiElement;
        public Image m_iconElement;
    }

    /// <summary>A pin kind's picture.</summary>
    [Serializable]
    public struct SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public static Minimap instance;

    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public RectTransform m_pinRootSmall;
    public RectTransform m_pinRootLarge;
    public RectTransform m_pinNameRootLarge;
    public RectTransform m_smallMarker;
    public RectTransform m_largeMarker;
    public RectTransform m_smallShipMarker;
    public RectTransform m_largeShipMarker;
    public TMP_Text m_biomeNameSmall;
    public List<SpriteData> m_icons = new List<SpriteData>();
    /// <summary>The pin list's buttons: each one's frame, lit while its kind is the one a double click places.</summary>
    public Image m_selectedIcon0, m_selectedIcon1, m_selectedIcon2, m_selectedIcon3, m_selectedIcon4;
    public float m_removeRadius = 128f;
    public List<GameObject> m_hints = new List<GameObject>();
    public MapMode m_mode = MapMode.None;
    public float m_worldSize = 20000f;
    public float m_largeZoom = 0.1f;
    public float m_smallZoom = 0.01f;
    public bool m_dragView;
    private float m_leftDownTime;
    private Vector3 m_mapCenter;
    private readonly List<PinData> m_pins = new List<PinData>();
    private readonly List<PinData> m_playerPins = new List<PinData>();
    private readonly List<PinData> m_pingPins = new List<PinData>();
    private bool m_wasFocused;
    private PinType m_selectedType;
    private Dictionary<PinType, Image> m_selectedIcons = new Dictionary<PinType, Image>();
    private bool[] m_visibleIconTypes;

    private void Awake()
    {
        instance = this;
        // All pin kinds stay visible, since nothing in this stub changes these flags, whereas in
        // the game the player can hide pins by kind.
        m_visibleIconTypes = new bool[Enum.GetValues(typeof(PinType)).Length];
        for (int i = 0; i < m_visibleIconTypes.Length; i++) m_visibleIconTypes[i] = true;
        m_selectedIcons[PinType.Icon0] = m_selectedIcon0;
        m_selectedIcons[PinType.Icon1] = m_selectedIcon1;
        m_selectedIcons[PinType.Icon2] = m_selectedIcon2;
        m_selectedIcons[PinType.Icon3] = m_selectedIcon3;
        m_selectedIcons[PinType.Icon4] = m_selectedIcon4;
        SelectIcon(PinType.Icon0);
        SetMapMode(MapMode.Small);
    }

    // The pin list's buttons call these.
    public void OnPressedIcon0() => SelectIcon(PinType.Icon0);
    public void OnPressedIcon1() => SelectIcon(PinType.Icon1);
    public void OnPressedIcon2() => SelectIcon(PinType.Icon2);
    public void OnPressedIcon3() => SelectIcon(PinType.Icon3);
    public void OnPressedIcon4() => SelectIcon(PinType.Icon4);

    private void SelectIcon(PinType type)
    {
        m_selectedType = type;
        foreach (var kv in m_selectedIcons) if (kv.Value != null) kv.Value.enabled = kv.Key == type;
    }

    private Sprite GetSprite(PinType type)
    {
        foreach (var d in m_icons) if (d.m_name == type) return d.m_icon;
        return null;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;
    /// <summary>
    /// m_wasFocused is never set in this stub, so this is always false, whereas in the game it is
    /// true while the box for naming a pin has focus.
    /// </summary>
    public static bool InTextInput() => instance != null && instance.m_mode == MapMode.Large && instance.m_wasFocused;

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        if (m_smallRoot != null) m_smallRoot.SetActive(mode == MapMode.Small);
        if (m_largeRoot != null) m_largeRoot.SetActive(mode == MapMode.Large);
        if (mode == MapMode.Large && Player.m_localPlayer != null) m_mapCenter = Player.m_localPlayer.transform.position;
    }

    public void ShowPointOnMap(Vector3 point)
    {
        SetMapMode(MapMode.Large);
        m_mapCenter = point;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_icon = GetSprite(type) };
        // Pins live only in m_pins in this stub, while the game writes those with m_save into the
        // player's saved map data.
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
        m_pins.Remove(pin);
    }

    /// <summary>Removes the saved pin nearest pos within radius; pins not saved can't be removed by hand.</summary>
    public bool RemovePin(Vector3 pos, float radius)
    {
        PinData best = null;
        float bestDist = radius;
        foreach (var pin in m_pins)
        {
            if (!pin.m_save || pin.m_uiElement == null) continue;
            float d = Vector2.Distance(new Vector2(pin.m_pos.x, pin.m_pos.z), new Vector2(pos.x, pos.z));
            if (d < bestDist) { best = pin; bestDist = d; }
        }
        if (best == null) return false;
        RemovePin(best);
        return true;
    }

    public List<PinData> GetPins() => m_pins;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        if (ZInput.GetButtonDown("Map")) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        else if (m_mode == MapMode.Large && ZInput.GetKeyDown(KeyCode.Escape)) SetMapMode(MapMode.Small);
        UpdatePlayerPins();
        UpdateBiome(player);
        UpdateMap(player, Time.deltaTime, m_mode == MapMode.Large);
    }

    /// <summary>A pin per other player who shares their position, kept where ZNet last heard they were.</summary>
    private void UpdatePlayerPins()
    {
        var others = new List<ZNet.PlayerInfo>();
        foreach (var info in ZNet.instance != null ? ZNet.instance.GetPlayerList() : others)
            if (info.m_publicPosition && info.m_userID != ZNet.GetUID()) others.Add(info);
        while (m_playerPins.Count > others.Count) { RemovePin(m_playerPins[m_playerPins.Count - 1]); m_playerPins.RemoveAt(m_playerPins.Count - 1); }
        while (m_playerPins.Count < others.Count) m_playerPins.Add(AddPin(Vector3.zero, PinType.Player, "", false, false));
        for (int i = 0; i < others.Count; i++) { m_playerPins[i].m_name = others[i].m_name; m_playerPins[i].m_pos = others[i].m_position; }
    }

    private void UpdateBiome(Player player)
    {
        if (m_biomeNameSmall != null) m_biomeNameSmall.text = Localization.instance.Localize("$biome_" + player.GetCurrentBiome().ToString().ToLower());
    }

    /// <summary>The player markers and pins are placed over the map image of the current mode; clicks on the large map go to OnMapLeftClick / OnMapDblClick.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMap(Player player, float dt, bool takeInput)
    {
        // Nothing here reveals or hides explored land, whereas the game's map keeps fog over
        // places the player has not been near.
        if (m_mode == MapMode.Small) m_mapCenter = player.transform.position;
        var img = m_mode == MapMode.Large ? m_mapImageLarge : m_mapImageSmall;
        float zoom = m_mode == MapMode.Large ? m_largeZoom : m_smallZoom;
        WorldToMapPoint(m_mapCenter, out float cx, out float cy);
        if (img != null) img.uvRect = new Rect(cx - zoom / 2f, cy - zoom / 2f, zoom, zoom);
        var marker = m_mode == MapMode.Large ? m_largeMarker : m_smallMarker;
        if (marker != null && img != null)
        {
            WorldToMapPoint(player.transform.position, out float mx, out float my);
            marker.anchoredPosition = MapPointToLocalGuiPos(mx, my, img);
        }
        if (m_mode == MapMode.Large && img != null) UpdatePins(img);
        if (!takeInput) return;
        if (Input.GetMouseButtonDown(0))
        {
            if (Time.time - m_leftDownTime < 0.3f) OnMapDblClick();
            m_leftDownTime = Time.time;
        }
        if (Input.GetMouseButtonUp(0) && !m_dragView) OnMapLeftClick();
        if (Input.GetMouseButtonDown(1)) OnMapRightClick();
    }

    private void UpdatePins(RawImage img)
    {
        foreach (var pin in m_pins)
        {
            if (pin.m_uiElement == null && m_pinRootLarge != null)
            {
                var go = new GameObject("pin", typeof(RectTransform));
                go.transform.SetParent(m_pinRootLarge, false);
                pin.m_uiElement = (RectTransform)go.transform;
                pin.m_iconElement = go.AddComponent<Image>();
                pin.m_iconElement.sprite = pin.m_icon;
            }
            if (pin.m_uiElement == null) continue;
            pin.m_uiElement.gameObject.SetActive(m_visibleIconTypes[(int)pin.m_type]);
            WorldToMapPoint(pin.m_pos, out float mx, out float my);
            pin.m_uiElement.anchoredPosition = MapPointToLocalGuiPos(mx, my, img);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapLeftClick()
    {
        var p = ScreenToWorldPoint(Input.mousePosition);
        foreach (var pin in m_pins)
            if (Vector2.Distance(new Vector2(pin.m_pos.x, pin.m_pos.z), new Vector2(p.x, p.z)) < m_worldSize * m_largeZoom * 0.02f) { pin.m_checked = !pin.m_checked; return; }
    }

    /// <summary>
    /// The pin is placed at once with an empty name, while the game also opens a text box so the
    /// player can name it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapDblClick() { AddPin(ScreenToWorldPoint(Input.mousePosition), m_selectedType, "", true, false); }

    private void OnMapRightClick() { RemovePin(ScreenToWorldPoint(Input.mousePosition), m_removeRadius * (m_largeZoom * 2f)); }

    /// <summary>World x/z to 0..1 map coordinates.</summary>
    private void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        mx = p.x / m_worldSize + 0.5f;
        my = p.z / m_worldSize + 0.5f;
    }

    /// <summary>A map point to the local position inside the map image, from the image's shown uv rect.</summary>
    private Vector2 MapPointToLocalGuiPos(float mx, float my, RawImage img)
    {
        Rect uv = img.uvRect;
        Rect r = img.rectTransform.rect;
        return new Vector2((mx - uv.xMin) / uv.width * r.width + r.xMin, (my - uv.yMin) / uv.height * r.height + r.yMin);
    }

    /// <summary>A screen point over the large map to the world position under it.</summary>
    private Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        var img = m_mapImageLarge;
        if (img == null) return Vector3.zero;
        Vector2 local = img.rectTransform.InverseTransformPoint(mousePos);
        Rect r = img.rectTransform.rect;
        Rect uv = img.uvRect;
        float mx = uv.xMin + (local.x - r.xMin) / r.width * uv.width;
        float my = uv.yMin + (local.y - r.yMin) / r.height * uv.height;
        return new Vector3((mx - 0.5f) * m_worldSize, 0f, (my - 0.5f) * m_worldSize);
    }
}
