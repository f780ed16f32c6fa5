/*
 * Draws branching crack lines over the gate as a single mesh sized to this graphic's rect.
 * SetDamage turns the remaining plate count into a severity and switches the graphic on or off.
 * OnPopulateMesh then lays each seam down as three stacked line passes whose brightness follows
 * that severity.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TowerDevil
{
    /// <summary>
    /// Cracks drawn over the gate once half its plates are gone. They glow brighter as damage grows, and the last
    /// seam appears from three-quarters damage.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class GateFractures : MaskableGraphic
    {
        /// <summary>
        /// Points are fractions of the rect with y measured from the top; the second and fourth
        /// seams branch from a point shared with the first and third.
        /// </summary>
        private static readonly Vector2[][] Seams =
        {
            new[] { new Vector2(.155f, .47f), new Vector2(.19f, .53f), new Vector2(.182f, .57f), new Vector2(.204f, .62f), new Vector2(.199f, .68f), new Vector2(.227f, .73f) },
            new[] { new Vector2(.182f, .57f), new Vector2(.154f, .59f), new Vector2(.132f, .63f) },
            new[] { new Vector2(.704f, .46f), new Vector2(.688f, .5f), new Vector2(.699f, .54f), new Vector2(.673f, .6f), new Vector2(.674f, .66f), new Vector2(.644f, .7f) },
            new[] { new Vector2(.699f, .54f), new Vector2(.729f, .56f), new Vector2(.744f, .6f) },
            new[] { new Vector2(.48f, .728f), new Vector2(.497f, .772f), new Vector2(.488f, .797f), new Vector2(.508f, .821f), new Vector2(.502f, .866f) },
            new[] { new Vector2(.77f, .69f), new Vector2(.793f, .71f), new Vector2(.79f, .76f), new Vector2(.824f, .81f), new Vector2(.831f, .86f) },
        };

        private float severity;

        /// <summary>
        /// Severity is the fraction of plates lost: 4 of 10 left gives 0.6 and enables the graphic
        /// since 8 &lt;= 10, while 6 of 10 disables it and skips the rebuild.
        /// </summary>
        internal void SetDamage(int plates, int maximum)
        {
            severity = 1f - plates / (float)maximum;
            enabled = plates * 2 <= maximum;
            if (enabled) SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            var r = rectTransform.rect;
            for (int s = 0; s < Seams.Length; s++)
            {
                // At 0.6 the final seam is cut; at 0.8 it is drawn.
                if (s == Seams.Length - 1 && severity < .75f) break;
                var seam = Seams[s];
                for (int i = 1; i < seam.Length; i++)
                {
                    Vector2 a = Rect.NormalizedToPoint(r, new Vector2(seam[i - 1].x, 1f - seam[i - 1].y));
                    Vector2 b = Rect.NormalizedToPoint(r, new Vector2(seam[i].x, 1f - seam[i].y));
                    // Segments thin along a seam: on a six-point seam the first gets 0.93 and the
                    // last 0.65 of the base width.
                    float w = r.width * .006f * (1 - .42f * i / seam.Length);
                    // A wide glow fading in with severity, a near-opaque dark core, then a thin
                    // bright centre whose alpha climbs from 0.4 to 1.
                    BattleEffects.Line(mesh, a, b, w * 2.1f, new Color(.98f, .19f, .045f, .24f * severity));
                    BattleEffects.Line(mesh, a, b, w, new Color(.08f, .025f, .018f, .95f));
                    BattleEffects.Line(mesh, a, b, w * .4f, new Color(1, .54f, .12f, .4f + .6f * severity));
                }
            }
        }
    }
}
