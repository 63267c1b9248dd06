// Stand-in of Unity's CanvasScaler: sets its root canvas's scaleFactor from the screen size each frame (constant pixel
// size, or scale with screen size matching width or height by matchWidthOrHeight, or expand / shrink; the physical
// size mode, unused by the mod, keeps scaleFactor).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        [SerializeField] ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        [SerializeField] float m_ReferencePixelsPerUnit = 100f;
        [SerializeField] float m_ScaleFactor = 1f;
        [SerializeField] Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        [SerializeField] ScreenMatchMode m_ScreenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        [SerializeField] float m_MatchWidthOrHeight;

        public ScaleMode uiScaleMode { get => m_UiScaleMode; set { m_UiScaleMode = value; Handle(); } }
        public float referencePixelsPerUnit { get => m_ReferencePixelsPerUnit; set { m_ReferencePixelsPerUnit = value; Handle(); } }
        public float scaleFactor { get => m_ScaleFactor; set { m_ScaleFactor = Mathf.Max(0.01f, value); Handle(); } }
        public Vector2 referenceResolution { get => m_ReferenceResolution; set { m_ReferenceResolution = value; Handle(); } }
        public ScreenMatchMode screenMatchMode { get => m_ScreenMatchMode; set { m_ScreenMatchMode = value; Handle(); } }
        public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set { m_MatchWidthOrHeight = value; Handle(); } }

        /// <summary>
        /// Disabling the component leaves the canvas's scaleFactor as it was in this stub, while
        /// Unity's scaler puts it back to 1 when disabled.
        /// </summary>
        protected override void OnEnable() { base.OnEnable(); Handle(); }
        protected virtual void Update() => Handle();

        protected virtual void Handle()
        {
            if (!isActiveAndEnabled) return;
            var canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.isRootCanvas) return;
            canvas.referencePixelsPerUnit = m_ReferencePixelsPerUnit;
            // A world-space canvas keeps its scaleFactor in this stub. Unity's scaler sets it from
            // its dynamic pixels per unit, a setting this stub lacks.
            if (canvas.renderMode == RenderMode.WorldSpace) return;
            float scale;
            switch (m_UiScaleMode)
            {
                case ScaleMode.ScaleWithScreenSize:
                    {
                        var screen = new Vector2(Screen.width, Screen.height);
                        switch (m_ScreenMatchMode)
                        {
                            case ScreenMatchMode.Expand: scale = Mathf.Min(screen.x / m_ReferenceResolution.x, screen.y / m_ReferenceResolution.y); break;
                            case ScreenMatchMode.Shrink: scale = Mathf.Max(screen.x / m_ReferenceResolution.x, screen.y / m_ReferenceResolution.y); break;
                            default:
                                float logW = (float)System.Math.Log(screen.x / m_ReferenceResolution.x, 2), logH = (float)System.Math.Log(screen.y / m_ReferenceResolution.y, 2);
                                scale = Mathf.Pow(2f, Mathf.Lerp(logW, logH, m_MatchWidthOrHeight));
                                break;
                        }
                        break;
                    }
                default: scale = m_ScaleFactor; break;
            }
            if (canvas.scaleFactor != scale) canvas.scaleFactor = scale;
        }
    }
}
