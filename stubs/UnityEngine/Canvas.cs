// Stand-in of Unity's Canvas, CanvasGroup and CanvasRenderer: the canvas settings the mod reads and writes, the
// willRenderCanvases event (raised by Frames.Tick and ForceUpdateCanvases), group alpha inheritance, and the renderer
// that keeps the colour, alpha, material, texture and the mesh a Graphic last rebuilt into (stand-in member `mesh`).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        internal static void RaiseWillRender()
        {
            try { willRenderCanvases?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }
        public static void ForceUpdateCanvases() => RaiseWillRender();

        float m_ScaleFactor = 1f;
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingLayerID { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;

        public bool isRootCanvas { get { for (var t = transform.parent; t != null; t = t.parent) if (t.GetComponent<Canvas>() != null) return false; return true; } }
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c != null) root = c; }
                return root;
            }
        }
        // The root canvas scales its RectTransform; a nested canvas reports its root's factor.
        public float scaleFactor
        {
            get => isRootCanvas ? m_ScaleFactor : rootCanvas.scaleFactor;
            set { m_ScaleFactor = value; if (isRootCanvas) transform.localScale = new Vector3(value, value, value); }
        }
        public int renderOrder => sortingOrder;
    }

    public sealed class CanvasGroup : Behaviour
    {
        float m_Alpha = 1f;
        bool m_Interactable = true, m_BlocksRaycasts = true, m_IgnoreParentGroups;
        public float alpha { get => m_Alpha; set { m_Alpha = Mathf.Clamp01(value); Changed(); } }
        public bool interactable { get => m_Interactable; set { m_Interactable = value; Changed(); } }
        public bool blocksRaycasts { get => m_BlocksRaycasts; set { m_BlocksRaycasts = value; Changed(); } }
        public bool ignoreParentGroups { get => m_IgnoreParentGroups; set { m_IgnoreParentGroups = value; Changed(); } }

        // Unity tells the components below a group when it changed (Selectable listens).
        void Changed() { if (m_GameObject != null) Tell(transform); }
        static void Tell(Transform t)
        {
            foreach (var c in t.m_GameObject.m_Components.ToArray()) if (c.m_EnableCalled && !(c is CanvasGroup)) Messages.Send(c, "OnCanvasGroupChanged");
            foreach (var ch in t.m_Children.ToArray()) Tell(ch);
        }

        // The alpha of the active groups from t up to the first group that ignores its parents.
        internal static float InheritedAlpha(Transform t)
        {
            float a = 1f;
            for (; t != null; t = t.m_Parent)
            {
                if (!t.m_GameObject.activeInHierarchy) continue;
                foreach (var c in t.m_GameObject.m_Components)
                    if (c is CanvasGroup g && g.m_Enabled && !g.IsDead) { a *= g.m_Alpha; if (g.m_IgnoreParentGroups) return a; }
            }
            return a;
        }
    }

    public sealed class CanvasRenderer : Component
    {
        // Renderer state is not serialized: a clone starts white and opaque, its Graphic sets it again.
        [NonSerialized] Color m_Color = Color.white;
        [NonSerialized] readonly List<Material> m_Materials = new List<Material>();
        [NonSerialized] Texture m_Texture;

        // Stand-in member: the geometry last set by SetMesh (a copy), null after Clear.
        [NonSerialized] public Mesh mesh;

        public bool cull { get; set; }

        public void SetColor(Color color) => m_Color = color;
        public Color GetColor() => m_Color;
        public void SetAlpha(float alpha) => m_Color.a = alpha;
        public float GetAlpha() => m_Color.a;
        public float GetInheritedAlpha() => m_Color.a * CanvasGroup.InheritedAlpha(transform);

        public void SetMesh(Mesh m) => mesh = m == null ? null : m.Copy();
        public void Clear() { mesh = null; m_Materials.Clear(); m_Texture = null; }
        public int materialCount { get => m_Materials.Count; set { while (m_Materials.Count < value) m_Materials.Add(null); if (m_Materials.Count > value) m_Materials.RemoveRange(value, m_Materials.Count - value); } }
        public void SetMaterial(Material material, int index) { if (index >= m_Materials.Count) materialCount = index + 1; m_Materials[index] = material; }
        public void SetMaterial(Material material, Texture texture) { materialCount = Math.Max(materialCount, 1); m_Materials[0] = material; m_Texture = texture; }
        public Material GetMaterial() => GetMaterial(0);
        public Material GetMaterial(int index) => index < m_Materials.Count ? m_Materials[index] : null;
        public void SetTexture(Texture texture) => m_Texture = texture;
        public Texture GetTexture() => m_Texture;
    }
}
