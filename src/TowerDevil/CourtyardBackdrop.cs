using UnityEngine;
using UnityEngine.UI;

namespace TowerDevil
{
    /// <summary>
    /// The painted courtyard behind the play area, drawn on a perspective grid with crown, neck and foreground bands.
    /// Fit sets how deep those bands sit on screen. Play positions are measured through Point on the same grid.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class CourtyardBackdrop : MaskableGraphic
    {
        /// <summary>Crown and neck boundaries, as a fraction of the painting's height from the top.</summary>
        private const float Crown = 0.1f, Base = 0.29f;
        /// <summary>The sigil centre in the painting's texture space.</summary>
        internal const float SealU = 0.5f, SealV = 0.235f;

        /// <summary>Grid lines in texture space, denser around the crown and neck.</summary>
        private static readonly float[] columns =
            {0f, .12f, .23f, .36f, .5f, .64f, .77f, .88f, 1f};
        /// <summary>
        /// Rows sit on every bend of the depth and width curves (0.1, 0.29, 0.7, 0.95) and on the
        /// seal line, so each bend falls on a vertex rather than inside a flat triangle.
        /// </summary>
        private static readonly float[] rows = {0f, .05f, .1f, .16f, .235f, .29f, .345f, .7f, .79f, .88f, .95f, 1f};
        private Texture2D painting;
        private float crownDepth, baseDepth, foregroundWidth;
        private Vector2 shake;

        public override Texture mainTexture => painting ? painting : base.mainTexture;

        internal void SetPainting(Texture2D art)
        {
            painting = art;
            raycastTarget = false;
            SetMaterialDirty();
        }

        /// <summary>Sets the screen depth of the crown and neck lines and the width of the foreground, then rebuilds
        /// the mesh.</summary>
        internal void Fit(float crownY, float baseY, float visibleWidth)
        {
            crownDepth = crownY; baseDepth = baseY; foregroundWidth = visibleWidth;
            SetVerticesDirty();
        }

        /// <summary>One grid node. Depth runs piecewise through the crown and neck lines to the rect's bottom. Width narrows
        /// from the full rect to the foreground width between 70% and 95% of the height.</summary>
        internal Vector2 Point(float u, float v)
        {
            // Depth is piecewise linear in v, e.g. v = 0.2 lies (0.2 - 0.1) / 0.19 ≈ 53% of the
            // way from crownDepth to baseDepth.
            float height = v <= Crown ? Mathf.Lerp(0f, crownDepth, v / Crown)
                : v <= Base ? Mathf.Lerp(crownDepth, baseDepth, (v - Crown) / (Base - Crown))
                : Mathf.Lerp(baseDepth, rectTransform.rect.height, (v - Base) / (1f - Base));
            float topSpan = rectTransform.rect.width, span = Mathf.SmoothStep(topSpan, foregroundWidth, Mathf.InverseLerp(.7f, .95f, v));
            // x is measured from the rect's left edge and y runs downward from its top, so the
            // grid lines up only when the pivot sits at the top-left corner.
            return new Vector2(topSpan * .5f + (u - .5f) * span, -height);
        }

        /// <summary>Shakes the painted gate by an offset. The offset fades towards the side edges and outside the
        /// crown-to-neck band.</summary>
        internal void MoveGate(Vector2 offset)
        {
            // An unchanged offset skips the mesh rebuild.
            if (shake == offset) return;
            shake = offset;
            SetVerticesDirty();
        }

        /// <summary>Sits the fracture overlay over its painted area.</summary>
        internal void RegisterFractures(RectTransform overlay)
        {
            var nw = Point(.2f, .094f); // north-west corner
            var se = Point(.8f, .272f); // south-east corner
            overlay.anchoredPosition = nw;
            overlay.sizeDelta = new Vector2(se.x - nw.x, nw.y - se.y);
        }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            for (int r = 0; r < rows.Length; r++)
            {
                float v = rows[r];
                // Shake weight is 0 above v 0.05, full from the crown to the neck, and 0 again by
                // 0.345; these are row values, so the fade ends on vertices.
                float crown = Mathf.InverseLerp(0.05f, Crown, v) * (1f - Mathf.InverseLerp(Base, 0.345f, v));
                for (int c = 0; c < columns.Length; c++)
                {
                    float u = columns[c];
                    // Columns within 0.2 of a side edge shake less, e.g. u 0.12 gets 60% of the
                    // offset.
                    float side = Mathf.InverseLerp(0f, 0.2f, Mathf.Min(u, 1f - u));
                    // Texture v is flipped because UV 0 is the bottom of the painting.
                    mesh.AddVert(Point(u, v) + shake * (crown * side), color, new Vector4(u, 1 - v));
                    if (r != 0 && c != 0)
                    {
                        // Vertices are added row by row, one per column, so a is the vertex
                        // diagonally up-left of i.
                        int i = r * columns.Length + c, a = i - columns.Length - 1;
                        mesh.AddTriangle(a, a + 1, i);
                        mesh.AddTriangle(a, i, i - 1);
                    }
                }
            }
        }
    }
}
