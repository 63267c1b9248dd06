// Stand-in of Unity's player loop, driven by the host: Frames.Tick runs one frame (Time, input edges, Start, Update,
// animators, LateUpdate, OnRectTransformDimensionsChange, Canvas.willRenderCanvases, then the frame's deferred Destroy calls).
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Frames
    {
        internal static bool InFrame;
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();

        internal static void Register(MonoBehaviour b) => s_Behaviours.Add(b);
        internal static void Forget() => s_Behaviours.RemoveAll(b => b.IsDead);

        static bool Runs(MonoBehaviour b) => !b.IsDead && b.m_Enabled && b.m_Awoken && b.m_GameObject.activeInHierarchy;

        public static void Tick(float dt = 1f / 60f)
        {
            InFrame = true;
            try
            {
                Time.deltaTime = dt; Time.time += dt;
                Time.unscaledDeltaTime = dt; Time.unscaledTime += dt;
                Time.frameCount++;
                Input.NextFrame();
                s_Behaviours.RemoveAll(b => b.IsDead);
                var now = s_Behaviours.ToArray();
                foreach (var b in now) if (!b.m_Started && Runs(b)) { b.m_Started = true; Messages.Send(b, "Start"); }
                foreach (var b in now) if (b.m_Started && Runs(b)) Messages.Send(b, "Update");
                Animator.Advance();
                foreach (var b in now) if (b.m_Started && Runs(b)) Messages.Send(b, "LateUpdate");
                RectsChanged();
                Canvas.RaiseWillRender();
            }
            finally
            {
                InFrame = false;
                Input.mouseScrollDelta = Vector2.zero; Input.inputString = "";
                var gone = PendingDestroy.ToArray(); PendingDestroy.Clear();
                foreach (var o in gone) Object.DestroyNow(o);
            }
        }

        // Catches what no setter saw (a new Screen size): the roots re-check their trees.
        static void RectsChanged()
        {
            foreach (var go in GameObject.s_All.ToArray())
                if (!go.IsDead && go.transform.m_Parent == null && go.activeInHierarchy) go.transform.Changed();
        }
    }
}
