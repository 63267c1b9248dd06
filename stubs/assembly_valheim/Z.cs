// Stand-in of the game's network and input layer: ZNet (the session), ZDO (an object's synced key/value data), ZNetView (an object's link to its ZDO and RPCs), ZRoutedRpc (named messages between peers), ZDOVars and ZInput (buttons and keys over Unity's Input), written from the mod's callers. One process is one peer here: messages sent to everybody reach this peer's own handlers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>
    /// Fixed at 1 in this stub, where the game gives each session its own id. A view's ZDO is owned
    /// by uid 1 from Awake, so IsOwner holds until SetOwner names another id.
    /// </summary>
    private static long m_uid = 1;
    public bool m_isServer = true;
    private List<PlayerInfo> m_players = new List<PlayerInfo>();

    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public long m_userID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        if (ZRoutedRpc.instance == null) new ZRoutedRpc(m_isServer);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static long GetUID() => m_uid;
    public bool IsServer() => m_isServer;
    public List<PlayerInfo> GetPlayerList() => m_players;
}

public static class ZDOVars
{
    public static readonly int s_owner = "owner".GetStableHashCode();
}

public class ZDO
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private long m_owner;

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZNet.GetUID();

    public void Set(string name, string value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, int value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, long value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, float value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, bool value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;

    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => m_values.TryGetValue(hash, out var v) && v is string s ? s : defaultValue;
    public long GetLong(string name, long defaultValue = 0) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => m_values.TryGetValue(hash, out var v) && v is long l ? l : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => m_values.TryGetValue(name.GetStableHashCode(), out var v) && v is int i ? i : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => m_values.TryGetValue(name.GetStableHashCode(), out var v) && v is float f ? f : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => m_values.TryGetValue(name.GetStableHashCode(), out var v) && v is bool b ? b : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;

    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    private void Awake()
    {
        if (m_forceDisableInit) return;
        m_zdo = new ZDO();
        m_zdo.SetOwner(ZNet.GetUID());
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.SetOwner(ZNet.GetUID()); }

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;

    /// <summary>Sent to everybody or to this peer, the handler runs here at once.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (targetID != Everybody && targetID != ZNet.GetUID()) return;
        // Handlers are called by DynamicInvoke with the sender put in front, without the game's
        // packing of parameters into a ZPackage. The argument types must match the registered
        // delegate exactly, or DynamicInvoke throws.
        if (m_functions.TryGetValue(method, out var f)) f.DynamicInvoke(Args(ZNet.GetUID(), parameters));
    }

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo != null ? m_zdo.GetOwner() : Everybody, method, parameters);

    internal static object[] Args(long sender, object[] parameters)
    {
        var a = new object[parameters.Length + 1];
        a[0] = sender;
        Array.Copy(parameters, 0, a, 1, parameters.Length);
        return a;
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    private readonly bool m_server;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    /// <summary>Host hook: every message this peer sends (target, method, parameters), as the other peers would get it.</summary>
    public static event Action<long, string, object[]> Sent;

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    /// <summary>A message to everybody or to this peer runs this peer's handler, with this peer as the sender.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        Sent?.Invoke(targetPeerID, methodName, parameters);
        if (targetPeerID == Everybody || targetPeerID == ZNet.GetUID()) HandleRoutedRPC(ZNet.GetUID(), methodName, parameters);
    }

    /// <summary>A message arriving from a peer (the host calls this to play another player).</summary>
    public void HandleRoutedRPC(long senderPeerID, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out var f)) f.DynamicInvoke(ZNetView.Args(senderPeerID, parameters));
    }

    private long GetServerPeerID() => m_server ? ZNet.GetUID() : 0L;
}

/// <summary>The game's input layer: named buttons bound to keys, and the mouse, over Unity's Input.</summary>
public class ZInput
{
    private static ZInput m_instance;
    public static ZInput instance => m_instance ?? (m_instance = new ZInput());

    private readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>
    {
        { "Use", KeyCode.E }, { "Inventory", KeyCode.Tab }, { "Map", KeyCode.M }, { "Sit", KeyCode.X }, { "AutoPickup", KeyCode.V },
        { "Jump", KeyCode.Space }, { "Crouch", KeyCode.LeftControl }, { "Run", KeyCode.LeftShift }, { "Hide", KeyCode.R },
        { "Forward", KeyCode.W }, { "Backward", KeyCode.S }, { "Left", KeyCode.A }, { "Right", KeyCode.D }, { "GP", KeyCode.F },
        { "Attack", KeyCode.Mouse0 }, { "Block", KeyCode.Mouse1 }, { "BuildMenu", KeyCode.Mouse1 }, { "Escape", KeyCode.Escape }
    };

    public static Vector3 pointerPosition => Input.mousePosition;
    /// <summary>Host hook: whether the player plays with a gamepad (false by default).</summary>
    public static bool GamepadActive;
    public static bool IsGamepadActive() => GamepadActive;

    public void Setbutton(string name, KeyCode key) => m_buttons[name] = key;
    private static bool Bound(string name, out KeyCode key) => instance.m_buttons.TryGetValue(name, out key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => Bound(name, out var k) && Input.GetKey(k);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => Bound(name, out var k) && Input.GetKeyDown(k);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => Bound(name, out var k) && Input.GetKeyUp(k);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);

    public static bool GetMouseButton(int button) => Input.GetMouseButton(button);
    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);
    public static bool GetMouseButtonUp(int button) => Input.GetMouseButtonUp(button);
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;

    private static Vector3 m_lastMouse;
    private static int m_lastFrame = -1;
    private static Vector2 m_delta;

    /// <summary>The mouse's movement since the last frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector2 GetMouseDelta()
    {
        if (Time.frameCount != m_lastFrame)
        {
            m_lastFrame = Time.frameCount;
            var now = Input.mousePosition;
            m_delta = new Vector2(now.x - m_lastMouse.x, now.y - m_lastMouse.y);
            m_lastMouse = now;
        }
        return m_delta;
    }
}
