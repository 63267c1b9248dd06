// Stand-in of Unity's Camera, Light, Renderer and the other scene components the mod touches (Animator, Rigidbody,
// Collider, AudioSource): settings objects, an animator playing one state per layer; a camera projects points and rays but renders nothing
// (Render only raises Camera.onPreCull for it, as Unity does before culling).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;

        // The first enabled camera tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (var go in GameObject.s_All)
                    if (!go.m_Destroyed && go.m_Tag == "MainCamera" && go.activeInHierarchy)
                    { var c = go.GetComponent<Camera>(); if (c != null && c.enabled) return c; }
                return null;
            }
        }

        float m_Aspect = -1f;
        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask { get; set; } = -1;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect { get => m_Aspect > 0 ? m_Aspect : pixelWidth / (float)Mathf.Max(1, pixelHeight); set => m_Aspect = value; }

        public void Render() => onPreCull?.Invoke(this);

        float TanHalf => (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        Vector3 ToLocal(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var p = ToLocal(position);
            float sx = p.z * TanHalf * aspect, sy = p.z * TanHalf;
            return new Vector3((p.x / sx * 0.5f + 0.5f) * pixelWidth, (p.y / sy * 0.5f + 0.5f) * pixelHeight, p.z);
        }
        public Ray ViewportPointToRay(Vector3 pos)
        {
            float x = pos.x * 2f - 1f, y = pos.y * 2f - 1f;
            var d = new Vector3(x * TanHalf * aspect, y * TanHalf, 1f);
            return new Ray(transform.position + transform.rotation * (d * nearClipPlane), transform.rotation * d);
        }
        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(new Vector3(pos.x / pixelWidth, pos.y / pixelHeight, pos.z));
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public int cullingMask { get; set; } = -1;
        public LightShadows shadows { get; set; }
    }

    // Unity computes a renderer's world bounds from its mesh; here a host sets them (world space).
    public class Renderer : Component
    {
        bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Bounds bounds { get; set; }
        public bool isVisible => m_Enabled && gameObject.activeInHierarchy;
    }

    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }
    public struct AnimatorStateInfo
    {
        internal int m_Hash; internal float m_Time;
        public int fullPathHash => m_Hash;
        public float normalizedTime => m_Time;
    }

    // Plays one state per layer (no blending or transitions: Play jumps); the player loop advances each enabled one
    // after Update, as Unity evaluates animators before LateUpdate.
    public sealed class Animator : Behaviour
    {
        static readonly List<Animator> s_All = new List<Animator>();
        readonly List<AnimatorStateInfo> m_Layers = new List<AnimatorStateInfo> { default };
        /// <summary>Stand-in hook: the controller's state lengths in seconds by hash (a state not listed lasts 1 s).</summary>
        public readonly Dictionary<int, float> stateLengths = new Dictionary<int, float>();

        public Animator() { s_All.Add(this); }
        public AnimatorUpdateMode updateMode { get; set; }
        public int layerCount => m_Layers.Count;

        public static int StringToHash(string name) { unchecked { int h = (int)2166136261; foreach (var c in name) h = (h ^ c) * 16777619; return h; } }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => m_Layers[layerIndex];
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public bool IsInTransition(int layerIndex) => false;

        /// <summary>
        /// Layer -1 always means layer 0 here, and layers past the last one are added on demand.
        /// Leaving normalizedTime at its default always restarts the state at 0. Unity searches the
        /// layers for the state and, with the default time, lets a state that is already playing
        /// continue from its current time.
        /// </summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            if (layer < 0) layer = 0;
            while (m_Layers.Count <= layer) m_Layers.Add(default);
            m_Layers[layer] = new AnimatorStateInfo { m_Hash = stateNameHash, m_Time = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime };
        }

        // Advances every layer's state by deltaTime.
        public void Update(float deltaTime)
        {
            for (int l = 0; l < m_Layers.Count; l++)
            {
                var s = m_Layers[l];
                if (s.m_Hash == 0) continue;
                s.m_Time += deltaTime / (stateLengths.TryGetValue(s.m_Hash, out var len) ? len : 1f);
                m_Layers[l] = s;
            }
        }

        internal static void Advance()
        {
            s_All.RemoveAll(a => a.IsDead);
            foreach (var a in s_All.ToArray())
                if (a.isActiveAndEnabled) a.Update(a.updateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime);
        }
    }

    public class Collider : Component
    {
        bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    }
    public sealed class Rigidbody : Component { }
    public sealed class AudioSource : Behaviour { }
}
