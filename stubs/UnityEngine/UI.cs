// Stands in for the Unity engine's UI: UnityEngine.Events (UnityEvent, UnityAction), UnityEngine.EventSystems
// (UIBehaviour) and UnityEngine.UI (Graphic, Text building a quad a character through its mesh effects, Image,
// Button, CanvasScaler, GridLayoutGroup, BaseMeshEffect, VertexHelper, UIVertex).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void Invoke() { foreach (var l in listeners.ToList()) l(); }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() { return isActiveAndEnabled; }
    }
}

namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Color color;
        public Vector2 uv0;
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        internal readonly List<UIVertex> verts = new List<UIVertex>();
        readonly List<int> indices = new List<int>();
        public int currentVertCount { get { return verts.Count; } }
        public int currentIndexCount { get { return indices.Count; } }
        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
        public void AddUIVertexQuad(UIVertex[] quad)
        {
            int s = verts.Count;
            verts.AddRange(quad);
            AddTriangle(s, s + 1, s + 2);
            AddTriangle(s + 2, s + 3, s);
        }
        // The triangle list: six vertices a quad.
        public void GetUIVertexStream(List<UIVertex> stream) { stream.Clear(); stream.AddRange(indices.Select(i => verts[i])); }
        public void SetUIVertex(UIVertex vertex, int i) { verts[i] = vertex; }
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        public abstract void ModifyMesh(VertexHelper vh);
    }

    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        [NonSerialized] internal bool dirty = true;
        public Color color { get { return m_Color; } set { m_Color = value; dirty = true; } }
        protected abstract void OnPopulateMesh(VertexHelper vh);
        // Builds the mesh and hands it to each active mesh effect on the object, in order.
        internal List<UIVertex> Rebuild()
        {
            dirty = false;
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            foreach (var e in GetComponents<BaseMeshEffect>()) if (e.IsActive()) e.ModifyMesh(vh);
            return vh.verts.ToList();
        }
        protected void Quad(VertexHelper vh, float x, float y, float w, float h)
        {
            var q = new UIVertex[4];
            float[] xs = { x, x + w, x + w, x }, ys = { y, y, y - h, y - h };
            for (int i = 0; i < 4; i++) q[i] = new UIVertex { position = new Vector3(xs[i], ys[i]), color = m_Color, uv0 = new Vector2(i == 1 || i == 2 ? 1 : 0, i < 2 ? 1 : 0) };
            vh.AddUIVertexQuad(q);
        }
    }

    public class Text : Graphic
    {
        [SerializeField] string m_Text = "";
        public int fontSize = 14;
        /// <summary>
        /// Null is stored as null here (the mesh treats it as empty), while Unity's Text stores an
        /// empty string; like the color setter, this marks the mesh dirty even for an unchanged
        /// value, where Unity does so only on a change.
        /// </summary>
        public string text { get { return m_Text; } set { m_Text = value; dirty = true; } }
        // A quad a character, line breaks included; each advances half the font size, and a line break starts a new line.
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            float x = 0, y = 0, w = fontSize / 2f;
            foreach (char c in m_Text ?? "")
            {
                Quad(vh, x, y, c == '\n' ? 0 : w, fontSize);
                if (c == '\n') { x = 0; y -= fontSize; } else x += w;
            }
        }
    }

    public class Image : Graphic
    {
        [SerializeField] Sprite m_Sprite;
        public Sprite sprite { get { return m_Sprite; } set { m_Sprite = value; dirty = true; } }
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            var r = transform is RectTransform ? ((RectTransform)transform).rect : new Rect(0, 0, 100, 100);
            Quad(vh, r.x, r.y + r.height, r.width, r.height);
        }
    }

    public class Selectable : UIBehaviour { }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class CanvasScaler : UIBehaviour { public float matchWidthOrHeight; }

    public class GridLayoutGroup : UIBehaviour
    {
        public Vector2 cellSize = new Vector2(100, 100);
    }
}
