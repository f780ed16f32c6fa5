/*
 * Two canvas graphics that build untextured meshes in code. BattleHalo draws a static elliptical
 * glow ring sized to its rect. BattleEffects keeps a list of short-lived animations: Shoot, Hit,
 * Strike, Gather and Forge queue effects, optionally delayed through a negative starting age.
 * Advance must be called each frame to age and expire them, and each change marks vertices dirty
 * so OnPopulateMesh redraws every live effect from its progress using the Line, Triangle, Glow and
 * Ring primitives.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TowerDevil
{
    /// <summary>A luminous halo ring: faint at its core, brightest near its rim.</summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class BattleHalo : MaskableGraphic
    {
        /// <summary>
        /// Parallel arrays: vertex j on each spoke sits at Radii[j] of the half-size and multiplies
        /// the graphic's alpha by Opacity[j], so alpha climbs to .88 at .96 and drops to zero at
        /// the rim.
        /// </summary>
        private static readonly float[] Radii = { 0.48f, 0.88f, 0.94f, 0.96f, 1f };
        private static readonly float[] Opacity = { 0.02f, 0.14f, 0.55f, 0.88f, 0f };

        private const int Segments = 48;

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            var rect = rectTransform.rect;
            var center = rect.center;
            var extents = rect.size * 0.5f;
            for (var i = 0; i < Segments; i++)
            {
                var angle = (Mathf.PI * 2f) * i / Segments;
                // Scaling by half the rect size makes the ring an ellipse inscribed in the rect; a
                // 200×100 rect gives outer radii of 100 and 50.
                var direction = Vector2.Scale(
                    extents,
                    new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)));
                var first = i * Radii.Length;
                // Spoke i owns vertices i*5 to i*5+4; the modulo wraps the last spoke to spoke 0,
                // closing the ring. Triangles may name the next spoke's vertices before they are
                // added, because VertexHelper only stores indices until the mesh is filled.
                var second = ((i + 1) % Segments) * Radii.Length;
                for (var j = 0; j < Radii.Length; j++)
                {
                    var tint = color;
                    tint.a *= Opacity[j];
                    mesh.AddVert(center + direction * Radii[j], tint, Vector2.zero);
                    // The innermost vertex has no band inside it; each later j adds two triangles
                    // forming the quad between radii j-1 and j across this spoke and the next.
                    if (j == 0) continue;
                    mesh.AddTriangle(first + j - 1, second + j - 1, first + j);
                    mesh.AddTriangle(first + j, second + j - 1, second + j);
                }
            }
        }
    }

    /// <summary>Transient battle animations.</summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class BattleEffects : MaskableGraphic
    {
        private enum Shape { Forge, Gather, Fireball, Bolt, Arrow, Frost, Impact, Claw, Muzzle }

        /// <summary>
        /// age starts at minus the delay; an effect is hidden while age is negative and removed
        /// once age reaches duration.
        /// </summary>
        private struct Effect
        {
            public Shape shape;
            public Vector2 from, to;
            public Color tint;
            public float age, duration, size;
        }

        private static readonly Color Fire = new(255f / 255f, 103f / 255f, 38f / 255f);
        private static readonly Color Frost = new(112f / 255f, 225f / 255f, 255f / 255f);
        private static readonly Color Steel = new(202f / 255f, 222f / 255f, 242f / 255f);
        private static readonly Color Claw = new(255f / 255f, 85f / 255f, 60f / 255f);
        private static readonly Color Brass = new(255f / 255f, 186f / 255f, 66f / 255f);
        private const int Segments = 24;
        private readonly List<Effect> active = new(64);

        internal void Advance(float dt)
        {
            if (active.Count == 0) return;
            // Iterating backwards keeps RemoveAt from skipping an entry. A Hit with delay .1 and
            // duration .29 is drawn after .1 s of summed dt and removed after .39 s.
            for (var i = active.Count - 1; i >= 0; i--)
            {
                var effect = active[i];
                effect.age += dt;
                if (effect.age >= effect.duration) active.RemoveAt(i);
                else active[i] = effect;
            }
            // Also runs on the frame the last effect expires, so the mesh is rebuilt empty before
            // the early return stops further rebuilds.
            SetVerticesDirty();
        }

        private void Add(
            Shape shape,
            Vector2 from,
            Vector2 to,
            Color tint,
            float size,
            float duration,
            float delay = 0f)
        {
            active.Add(new Effect
            {
                shape = shape,
                from = from,
                to = to,
                tint = tint,
                size = size,
                duration = duration,
                age = -delay
            });
            SetVerticesDirty();
        }

        internal void Gather(Vector2 from, Vector2 to, Color color) =>
            Add(Shape.Gather, from, to, color, 1f, .27f);

        internal void Forge(Vector2 at, Color color, float size) =>
            Add(Shape.Forge, at, at, color, size, .47f);

        /// <summary>
        /// Frost, Arrow and Cannon have their own colours; every other kind, including Ballista,
        /// uses Steel.
        /// </summary>
        private static Color Tint(Kind k) =>
            k == Kind.Frost ? Frost :
            k == Kind.Arrow ? Brass :
            k == Kind.Cannon ? Fire : Steel;

        /// <summary>
        /// Frost always takes .09 s; other kinds fly at 1160 units/s for Cannon or 1600 otherwise,
        /// clamped to .09–.38 s. An arrow over 400 units takes .25 s; a cannonball over 800 is
        /// capped at .38 s.
        /// </summary>
        internal static float Flight(Kind k, float distance) =>
            k == Kind.Frost ? .09f
                : Mathf.Clamp(distance / (k == Kind.Cannon ? 1160f : 1600f), .09f, .38f);

        internal void Shoot(Kind k, Vector2 start, Vector2 end)
        {
            var color = Tint(k);
            // Frost has no projectile: it only spawns a burst at the shooter.
            if (k == Kind.Frost)
            {
                Add(Shape.Frost, start, start, color, 55f, .44f);
                return;
            }
            var direction = (end - start).normalized;
            // The muzzle's end point lies one unit along the shot only to carry the direction the
            // flash faces.
            Add(Shape.Muzzle, start, start + direction, color,
                k == Kind.Cannon ? 25f : 14f, .14f);
            var shape = k == Kind.Cannon ? Shape.Fireball
                : k == Kind.Ballista ? Shape.Bolt : Shape.Arrow;
            Add(shape, start, end, color, 1f, Flight(k, Vector2.Distance(start, end)));
        }

        internal void Hit(Kind k, Vector2 at, float delay) =>
            Add(Shape.Impact, at, at, Tint(k), k == Kind.Cannon ? 36f : k == Kind.Frost ? 28f : 22f,
                .29f, delay);

        internal void Strike(Vector2 at, bool boss, float delay) =>
            Add(Shape.Claw, at, at, Claw, boss ? 72f : 44f, .32f, delay);

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            foreach (var effect in active)
            {
                if (effect.age < 0f) continue;
                var progress = Mathf.Clamp01(effect.age / effect.duration);
                var inverse = 1f - progress;
                var eased = 1f - inverse * inverse;
                var origin = effect.from;
                var size = effect.size;
                switch (effect.shape)
                {
                    case Shape.Gather:
                        // The head moves by progress² so it accelerates toward the target; the
                        // tail trails .19 behind on that curve, clamped at the start, and the
                        // streak narrows from 4 to 1 wide.
                        origin = Vector2.Lerp(effect.from, effect.to, progress * progress);
                        Line(mesh, Vector2.Lerp(effect.from, effect.to,
                            Mathf.Max(0f, progress * progress - .19f)), origin,
                            3f * inverse + 1f, effect.tint);
                        Glow(mesh, origin, 11f, Alpha(effect.tint, .8f));
                        break;
                    case Shape.Forge:
                    case Shape.Impact:
                        // Glow grows to 1.4 times size while fading; the ring expands from .18 to
                        // 1.18 times size as its width shrinks from 5 to 1. Forge adds more sparks
                        // and a shrinking white star.
                        Glow(mesh, origin, size * (1f + .4f * progress), Alpha(effect.tint, inverse * .78f));
                        Ring(mesh, origin, size * (.18f + eased), 1f + 4f * inverse, Alpha(effect.tint, inverse));
                        Sparks(mesh, origin, size, progress, effect.tint, effect.shape == Shape.Forge ? 13 : 8);
                        if (effect.shape == Shape.Forge) Star(mesh, origin, size * inverse * .82f,
                            Alpha(Color.white, inverse));
                        break;
                    case Shape.Frost:
                        Ring(mesh, origin, size * (.1f + eased), 1f + 4f * inverse, Alpha(Frost, inverse));
                        // Six spokes 60 degrees apart grow with the eased ring; each carries a
                        // pair of barbs at 58% of its length, spread sideways by 15% of the
                        // current radius.
                        for (var spoke = 0; spoke < 6; spoke++)
                        {
                            var angle = spoke * Mathf.PI / 3f;
                            var direction = Direction(angle);
                            var inner = origin + direction * size * eased * .58f;
                            var outer = origin + direction * size * eased;
                            Line(mesh, origin, outer, 3f * inverse + 1f, Alpha(Frost, inverse));
                            var barb = new Vector2(-direction.y, direction.x) * size * eased * .15f;
                            Line(mesh, inner, inner + direction * 9f + barb, 2f, Alpha(Frost, inverse));
                            Line(mesh, inner, inner + direction * 9f - barb, 2f, Alpha(Frost, inverse));
                        }
                        break;
                    case Shape.Claw:
                        // Three parallel slashes 12 units apart are drawn out over the first
                        // quarter of the duration (progress×4 capped at 1), then only fade and
                        // thin.
                        for (var j = -1; j <= 1; j++)
                        {
                            var offset = new Vector2(j * 12f, j * 2f);
                            var first = origin + offset + new Vector2(-.45f, .52f) * size;
                            var second = origin + offset + new Vector2(.42f, -.5f) * size;
                            var end = Vector2.Lerp(first, second, Mathf.Min(1f, progress * 4f));
                            Line(mesh, first, end, 7f * inverse, Alpha(Claw, inverse));
                            Line(mesh, first, end, 2f * inverse, Alpha(Color.white, inverse));
                        }
                        Sparks(mesh, origin, size * .85f, progress, Fire, 8);
                        break;
                    case Shape.Muzzle:
                        var muzzleDirection = (effect.to - origin).normalized;
                        Glow(mesh, origin, size * (1f + progress), Alpha(effect.tint, inverse));
                        Star(mesh, origin + muzzleDirection * size * .32f, size * inverse,
                            Alpha(Color.white, inverse));
                        break;
                    default:
                        Projectile(mesh, effect, progress);
                        break;
                }
            }
        }

        private static Vector2 Along(Effect e, float t)
        {
            var point = Vector2.Lerp(e.from, e.to, t);
            if (e.shape != Shape.Arrow && e.shape != Shape.Fireball) return point;
            // Arc height 4t(1-t) peaks at 1 mid-flight and is capped at 48 for arrows, 24 for
            // fireballs, or 18% of the distance: an arrow over 200 units rises 36. Bolts fly
            // straight.
            point.y += 4f * t * (1f - t) *
                Mathf.Min(e.shape == Shape.Arrow ? 48f : 24f,
                    Vector2.Distance(e.from, e.to) * .18f);
            return point;
        }

        private static void Projectile(VertexHelper mesh, Effect e, float t)
        {
            var position = Along(e, t);
            // A central difference over ±.02 of t, clamped to 0..1, keeps the tangent defined at
            // launch and arrival and follows the arc's slope.
            var tangent = (Along(e, Mathf.Min(1f, t + .02f)) -
                Along(e, Mathf.Max(0f, t - .02f))).normalized;
            var normal = new Vector2(-tangent.y, tangent.x);
            if (e.shape == Shape.Fireball)
            {
                // Five glows trail at .045 steps of t, from the oldest (radius 10, alpha .39) to
                // the newest (radius 14, alpha .87), so brighter ones are added later; the white
                // core is added last.
                for (var i = 4; i >= 0; i--)
                    Glow(mesh, Along(e, Mathf.Max(0f, t - i * .045f)), 14f - i,
                        Alpha(Fire, .87f - i * .12f));
                Glow(mesh, position, 8f, Color.white);
                return;
            }
            var bolt = e.shape == Shape.Bolt;
            // Bolts get a longer, thicker shaft than arrows; the wide translucent line is a faint
            // halo behind the shaft, the triangle is the head and the last two lines are fletching
            // at the tail.
            var tail = position - tangent * (bolt ? 38f : 24f);
            Line(mesh, tail - tangent * 14f, position, bolt ? 7f : 4f, Alpha(e.tint, .27f));
            Line(mesh, tail, position, bolt ? 3.5f : 2.5f, e.tint);
            Triangle(mesh, position + tangent * 8f, position - tangent * 5f + normal * 4f,
                position - tangent * 5f - normal * 4f, Color.white);
            Line(mesh, tail + tangent * 8f, tail + normal * 4f, 2f, e.tint);
            Line(mesh, tail + tangent * 8f, tail - normal * 4f, 2f, e.tint);
        }

        private static Color Alpha(Color c, float alpha)
        {
            // Replaces alpha rather than scaling it, so the colour's own alpha is ignored.
            c.a = Mathf.Clamp01(alpha);
            return c;
        }

        private static Vector2 Direction(float a) => new(Mathf.Cos(a), Mathf.Sin(a));

        private static void Sparks(
            VertexHelper m, Vector2 p, float radius, float t, Color tint, int count)
        {
            for (var i = 0; i < count; i++)
            {
                // Each spark turns by a fixed angle step, and i%4 cycles its reach through .78,
                // .99, 1.2 and 1.41 of radius. Sparks fly out with ease-out and drop up to 12
                // units, while their streaks shorten from 10 to 0 and thin from 3 to 1.
                var direction = Direction(i * 2.39996f + .43f);
                var distance = .78f + (i % 4) * .21f;
                var point = p + direction * radius * distance * (1f - (1f - t) * (1f - t)) +
                    Vector2.down * (t * t * 12f);
                Line(m, point - direction * (1f - t) * 10f, point,
                    1f + (1f - t) * 2f, Alpha(tint, 1f - t));
            }
        }

        private static void Star(VertexHelper m, Vector2 p, float r, Color c)
        {
            // Four thin triangles at right angles, each with a base half-width of 13% of r, form a
            // cross-shaped glint.
            for (var i = 0; i < 4; i++)
            {
                var direction = Direction(i * Mathf.PI * .5f);
                var side = new Vector2(-direction.y, direction.x) * r * .13f;
                Triangle(m, p + side, p + direction * r, p - side, c);
            }
        }

        private static void Triangle(VertexHelper m, Vector2 a, Vector2 b, Vector2 c, Color color)
        {
            var index = m.currentVertCount;
            m.AddVert(a, color, Vector2.zero);
            m.AddVert(b, color, Vector2.zero);
            m.AddVert(c, color, Vector2.zero);
            m.AddTriangle(index, index + 1, index + 2);
        }

        internal static void Line(VertexHelper m, Vector2 a, Vector2 b, float width, Color c)
        {
            // The quad is offset by half the width along the normal of a→b; when a equals b the
            // normal is zero and the quad collapses to nothing.
            var side = new Vector2(-(b - a).normalized.y, (b - a).normalized.x) * width * .5f;
            var index = m.currentVertCount;
            m.AddVert(a + side, c, Vector2.zero);
            m.AddVert(b + side, c, Vector2.zero);
            m.AddVert(b - side, c, Vector2.zero);
            m.AddVert(a - side, c, Vector2.zero);
            m.AddTriangle(index, index + 1, index + 2);
            m.AddTriangle(index, index + 2, index + 3);
        }

        private static void Glow(VertexHelper m, Vector2 p, float size, Color c)
        {
            // A fan of Segments triangles around a centre vertex in c; rim vertices are fully
            // transparent, so the glow fades linearly to its edge.
            var index = m.currentVertCount;
            m.AddVert(p, c, Vector2.zero);
            for (var i = 0; i < Segments; i++)
                m.AddVert(p + Direction(i * Mathf.PI * 2f / Segments) * size, Alpha(c, 0f), Vector2.zero);
            for (var i = 0; i < Segments; i++)
                m.AddTriangle(index, index + 1 + i, index + 1 + (i + 1) % Segments);
        }

        private static void Ring(VertexHelper m, Vector2 p, float size, float width, Color c)
        {
            var index = m.currentVertCount;
            for (var i = 0; i < Segments; i++)
            {
                var direction = Direction(i * Mathf.PI * 2f / Segments);
                m.AddVert(p + direction * size, c, Vector2.zero);
                // Each segment adds an outer and an inner vertex; the inner radius is clamped at
                // zero, so a width larger than size draws a filled disc.
                m.AddVert(p + direction * Mathf.Max(0f, size - width), c, Vector2.zero);
            }
            for (var i = 0; i < Segments; i++)
            {
                var first = index + 2 * i;
                var second = index + 2 * ((i + 1) % Segments);
                m.AddTriangle(first, second, second + 1);
                m.AddTriangle(first, second + 1, first + 1);
            }
        }
    }
}
