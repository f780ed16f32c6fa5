using UnityEngine;
using UnityEngine.UI;

namespace TowerDevil
{
    /// <summary>
    /// A backdrop painting stretched over the whole visible screen. The painting's page keeps its place, and its
    /// outer edges are stretched out to the screen's edges.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class KeepBackdrop : MaskableGraphic
    {
        /// <summary>
        /// Grid column and row 1 and 2 sample the painting's full edges at the page bounds; the
        /// outer lines sample back towards 0.065/0.935 and 0.98/0.025, so the margins show a
        /// mirrored strip of the painting's edge.
        /// </summary>
        private static readonly float[] U = { 0.065f, 0f, 1f, 0.935f }, V = { 0.980f, 1f, 0f, 0.025f };

        private readonly float[] x = new float[4], y = new float[4];
        private Texture2D painting;

        public override Texture mainTexture => painting ? painting : base.mainTexture;

        internal void SetPainting(Texture2D texture)
        {
            painting = texture;
            raycastTarget = false;
            SetMaterialDirty();
        }

        /// <summary>Covers the screen's rect in page coordinates. The grid keeps the 750x1334 page in place, and the
        /// outer rows and columns run to the screen's edges.</summary>
        internal void Fit(RectTransform page, RectTransform screen)
        {
            // The screen's top-left and bottom-right in page space; the page is taken to run from
            // (0, 0) to (750, -1334).
            var min = page.InverseTransformPoint(screen.TransformPoint(new Vector2(screen.rect.xMin, screen.rect.yMax)));
            var max = page.InverseTransformPoint(screen.TransformPoint(new Vector2(screen.rect.xMax, screen.rect.yMin)));
            rectTransform.anchoredPosition = min;
            rectTransform.sizeDelta = new Vector2(max.x - min.x, min.y - max.y);
            // Positions are relative to this graphic's top-left corner (min), e.g. min.x = -40
            // puts the page edges at 40 and 790.
            x[0] = 0; x[1] = -min.x; x[2] = 750 - min.x; x[3] = max.x - min.x;
            y[0] = 0; y[1] = -min.y; y[2] = -1334 - min.y; y[3] = max.y - min.y;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++)
            {
                // Vertices are row-major with 4 per row, so i - 5 is the vertex diagonally
                // up-left.
                int i = r * 4 + c;
                mesh.AddVert(new Vector3(x[c], y[r]), color, new Vector4(U[c], V[r]));
                if (r != 0 && c != 0)
                {
                    mesh.AddTriangle(i - 5, i - 4, i);
                    mesh.AddTriangle(i - 5, i, i - 1);
                }
            }
        }
    }
}
