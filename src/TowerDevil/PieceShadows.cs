/*
 * Builds one mesh holding a shadow for every figure in the dictionary given to Bind. That
 * dictionary is held by reference, so each rebuild reflects its current contents. Each shadow is a
 * fan from a dark centre to a mid ring, plus a band from that ring out to a fully transparent
 * edge.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TowerDevil
{
    /// <summary>
    /// A soft elliptical shadow under each placed piece, sized from the piece's drawn width. Each shadow has a dark
    /// centre, a mid ring, and an outer edge that fades to nothing.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class PieceShadows : MaskableGraphic
    {
        private const int Segments = 16;
        private static readonly Vector2[] circle = BuildCircle();
        private Dictionary<Piece, RawImage> figures;

        internal void Bind(Dictionary<Piece, RawImage> pieces) => figures = pieces;

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            if (figures == null) return;
            foreach (var item in figures)
            {
                var figure = item.Value.rectTransform;
                // With a drawn width of 100, the shadow sits 5.5 right and up of the figure's
                // anchored position and has radii of 54 by 15.
                float d = figure.rect.width * figure.localScale.x;
                Vector2 center = figure.anchoredPosition + new Vector2(d * .055f, d * .055f), radius = new Vector2(d * .54f, d * .15f);
                int ring = mesh.currentVertCount;
                mesh.AddVert(center, new Color32(12, 8, 13, 179), Vector4.zero);
                for (int i = 0; i < Segments; i++)
                {
                    Vector2 boundary = Vector2.Scale(circle[i], radius);
                    mesh.AddVert(center + boundary * .47f, new Color32(14, 10, 14, 142), Vector4.zero);
                    mesh.AddVert(center + boundary, new Color32(14, 10, 14, 0), Vector4.zero);
                }
                for (int i = 0; i < Segments; i++)
                {
                    // Vertex ring is the centre, and each segment then adds an inner and an outer
                    // point; the modulo joins segment 15 back to segment 0.
                    int inner = ring + 1 + i * 2, inext = ring + 1 + (i + 1) % Segments * 2;
                    mesh.AddTriangle(ring, inner, inext);
                    mesh.AddTriangle(inner, inner + 1, inext);
                    mesh.AddTriangle(inner + 1, inext + 1, inext);
                }
            }
        }

        /// <summary>
        /// Sixteen unit points 22.5 degrees apart, built once and scaled for each shadow.
        /// </summary>
        private static Vector2[] BuildCircle()
        {
            var points = new Vector2[Segments];
            for (int i = 0; i < Segments; i++)
            {
                float angle = i * 2 * Mathf.PI / Segments;
                points[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            }
            return points;
        }
    }
}
