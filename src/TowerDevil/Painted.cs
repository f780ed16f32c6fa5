using UnityEngine;
using UnityEngine.UI;

namespace TowerDevil
{
    /// <summary>
    /// A bevelled panel drawn without a bitmap: a border ring around an inner body filled with a vertical gradient
    /// between two colours. Corners are either rounded or mitred.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class IronPanel : MaskableGraphic
    {
        public Color top, bottom, border;
        public bool rounded;
        public float bevel = 5f;
        public float stroke = 1f;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = rectTransform.rect;
            // Must equal the vertex count of one ring: 4 corners × 6 arc points, or 8 mitre
            // points.
            int seg = rounded ? 24 : 8;
            // The outer ring takes indices 0..seg-1 and the inner ring seg..2seg-1; the triangle
            // indices below depend on this order.
            AddRing(vh, r, bevel, border, rounded ? Color.Lerp(border, Color.black, .43f) : border);
            // Stroke is capped at 40% of the shorter side so the inner rect keeps a positive size.
            float t = Mathf.Min(stroke, Mathf.Min(r.width, r.height) * .4f);
            var inner = new Rect(r.x + t, r.y + t, r.width - 2 * t, r.height - 2 * t);
            // The inner bevel shrinks by half the stroke so the two outlines stay close to
            // concentric.
            AddRing(vh, inner, Mathf.Max(0, bevel - t * .5f), top, bottom);
            for (int i = 0; i < seg; i++)
            {
                int n = (i + 1) % seg;
                // Each quad joins matching points of the two rings, which only works because both
                // rings emit points in the same order.
                vh.AddTriangle(i, n, i + seg);
                vh.AddTriangle(n, n + seg, i + seg);
            }
            // A fan from the first inner point fills the body; the ring is convex, so the fan
            // covers it.
            for (int i = 1; i < seg - 1; i++) vh.AddTriangle(seg, seg + i, seg + i + 1);
        }

        /// <summary>A rounded or mitred ring whose colours follow its own height. Rounded corners are quarter arcs
        /// and mitred corners are cut straight.</summary>
        private void AddRing(VertexHelper vh, Rect r, float b, Color hi, Color lo)
        {
            // The gradient follows this ring's own height, so border and body gradients run
            // independently.
            void Vertex(float x, float y) => vh.AddVert(new Vector3(x, y), Color.Lerp(lo, hi, Mathf.InverseLerp(r.yMin, r.yMax, y)), Vector2.zero);
            // Bevel is capped at half the shorter side so opposite corners never cross.
            b = Mathf.Min(b, Mathf.Min(r.width, r.height) * .5f);
            if (rounded)
            {
                for (int corner = 0; corner < 4; corner++)
                {
                    float cx = corner < 2 ? r.xMax - b : r.xMin + b, cy = corner == 0 || corner == 3 ? r.yMax - b : r.yMin + b;
                    for (int p = 0; p <= 5; p++)
                    {
                        // Corners go clockwise from top-right; each takes a quarter arc in 18°
                        // steps, e.g. corner 0 runs from 90° to 0°.
                        float a = (90 - 90 * corner - 18 * p) * Mathf.Deg2Rad;
                        Vertex(cx + b * Mathf.Cos(a), cy + b * Mathf.Sin(a));
                    }
                }
            }
            else { Vertex(r.xMin + b, r.yMax); Vertex(r.xMax - b, r.yMax); Vertex(r.xMax, r.yMax - b); Vertex(r.xMax, r.yMin + b); Vertex(r.xMax - b, r.yMin); Vertex(r.xMin + b, r.yMin); Vertex(r.xMin, r.yMin + b); Vertex(r.xMin, r.yMax - b); }
        }
    }

    /// <summary>A small hexagonal seal mark with a pointed top and bottom, filled with a vertical gradient.
    /// It is drawn rather than loaded from an asset.</summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class SealIcon : MaskableGraphic
    {
        public Color top, bottom;

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            var r = rectTransform.rect;
            void Vertex(float x, float y) => mesh.AddVert(new Vector3(r.xMin + x * r.width, r.yMin + y * r.height), Color.Lerp(bottom, top, y), Vector2.zero);
            // Points run clockwise from the top tip, so the fan from vertex 0 forms four
            // triangles.
            Vertex(.5f, 1); Vertex(1, .83f); Vertex(1, .42f); Vertex(.5f, 0); Vertex(0, .42f); Vertex(0, .83f);
            for (int i = 1; i < 5; i++) mesh.AddTriangle(0, i, i + 1);
        }
    }
}
