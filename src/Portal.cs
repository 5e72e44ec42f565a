using System.Collections.Generic;
using UnityEngine;

namespace PortalGun
{
    /// <summary>
    /// One end of a wormhole: an elliptical opening in a wall, with a solid ring
    /// around it, patches of floor in front of it and grabbable ledges at its rim.
    /// </summary>
    public class Portal : MonoBehaviour
    {
        /// <summary>Radii of the opening, before scaling by size.</summary>
        public const float HalfWidth = 0.95f;
        public const float HalfHeight = 1.55f;

        /// <summary>
        /// How far past the opening's edge the ring stands, and the step of the
        /// floor patch grid.
        /// </summary>
        public const float Grace = 0.35f;

        /// <summary>Exponent of the opening's superellipse.</summary>
        public const float OpeningPower = 4f;
        /// <summary>Room a body needs: added to the ring's radii, and the size of each floor patch.</summary>
        internal const float BodyRoom = 0.45f;

        public int colour;
        internal PortalView view;
        internal float size = 1f;            // relative scale of the opening

        const int RingPieces = 48;
        const float RingScale = 1.06f;       // the ring sits a little outside its radii
        internal const float RingDepth = 2.5f;

        internal GameObject ring;            // under our transform, on the anchor's layer
        Transform anchor;
        Vector3 localPos;
        Quaternion localRot;

        internal float W => HalfWidth * size;
        internal float H => HalfHeight * size;

        /// <summary>Inside the opening's superellipse, grown by margin.</summary>
        internal bool InOpening(Vector3 local, float margin)
        {
            float a = Mathf.Abs(local.x) / (W + margin);
            float b = Mathf.Abs(local.y) / (H + margin);
            // Power 4 gives squarer corners than an ellipse. At size 1 and margin 0, (0.8, 1.2)
            // gives 0.503 + 0.359 = 0.862, which is inside, though an ellipse would give 1.31.
            return Mathf.Pow(a, OpeningPower) + Mathf.Pow(b, OpeningPower) < 1f;
        }
        public Vector3 Normal => transform.forward;
        /// <summary>
        /// Null while the other colour is closed. Colour must be 0 or 1.
        /// </summary>
        public Portal Other => Open[1 - colour];
        /// <summary>Closes both doors.</summary>
        internal static void ClearAll()
        {
            for (int i = 0; i < 2; i++)
                if (Open[i] != null)
                {
                    // The slot is cleared now because Destroy only takes effect at frame end.
                    Destroy(Open[i].gameObject);
                    Open[i] = null;
                }
        }
        internal static readonly Portal[] Open = new Portal[2];
        /// <summary>Offsets from the hit point tried in turn when placing a door.</summary>
        static readonly Vector2[] Nudges =
        {
            Vector2.zero,
            new Vector2(0, .4f), new Vector2(0, -.4f),
            new Vector2(.3f, 0), new Vector2(-.3f, 0),
            new Vector2(0, .8f), new Vector2(0, -.8f), new Vector2(.55f, 0), new Vector2(-.55f, 0),
            new Vector2(.3f, .4f), new Vector2(-.3f, .4f), new Vector2(.3f, -.4f), new Vector2(-.3f, -.4f),
        };

        // ---------------------------------------------------------- open

        /// <param name="size">Scale of the opening.</param>
        internal static bool TryPlace(int colour, RaycastHit hit, float size = 1f)
        {
            if (hit.collider == null) return false;

            // Aiming at a portal itself: read past our own two doors (and the
            // player) to the wall behind them.
            var already = PartOfAPortal(hit.collider);
            if (already != null)
            {
                var next = default(RaycastHit);
                bool got = false;
                // The ray starts 0.3 in front and reaches 0.5 behind the hit point, on all layers.
                foreach (var h in Physics.RaycastAll(hit.point + hit.normal * 0.3f,
                                                     -hit.normal, 0.8f, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (PartOfAPortal(h.collider) != null || IsPlayer(h.collider)) continue;
                    // Nearest wins, since RaycastAll returns hits in no set order.
                    if (!got || h.distance < next.distance) { next = h; got = true; }
                }
                if (!got) return Fizzle(colour, hit, "only a portal's edge there");
                hit = next;
            }

            var rb = hit.collider.attachedRigidbody;
            // Only loose bodies are refused; kinematic or static anchors are followed in
            // LateUpdate.
            if (rb != null && !rb.isKinematic) return Fizzle(colour, hit, "loose object");

            Vector3 n = hit.normal;
            Vector3 up;
            // A normal within about 46° of straight up or down makes a floor or ceiling.
            if (Mathf.Abs(n.y) > 0.7f)
            {
                // floor or ceiling: the door's "up" is the player's forward,
                // flattened onto the surface
                var player = ENT_Player.GetPlayer();
                up = Vector3.ProjectOnPlane(player != null ? player.transform.forward : Vector3.forward, n);
                // This happens when the player looks along the normal, which leaves a projection
                // shorter than 0.1.
                if (up.sqrMagnitude < 0.01f) up = Vector3.ProjectOnPlane(Vector3.forward, n);
            }
            else
            {
                up = Vector3.ProjectOnPlane(Vector3.up, n);
            }
            // Forward is the surface normal, so local x and y lie in the surface.
            Quaternion rot = Quaternion.LookRotation(n, up.normalized);

            // what counts as wall around here: the surface's own layer and the
            // default layer
            int wallMask = (1 << hit.collider.gameObject.layer) | 1;

            // Nudges are tried in order and the first that fits wins, so the aim point itself is
            // preferred. Offsets are in the door's plane and are not scaled by size.
            foreach (var nudge in Nudges)
            {
                var pos = hit.point + rot * new Vector3(nudge.x, nudge.y, 0);
                // A fresh list for each nudge keeps colliders from failed tries out of the result.
                var surface = new List<Collider> { };
                if (!Fits(pos, rot, wallMask, colour, surface, size)) continue;
                pos = DownToFloor(pos, rot, wallMask, colour, surface, size);
                // The aimed-at collider always counts as ours, even if no probe landed on it.
                if (!surface.Contains(hit.collider)) surface.Add(hit.collider);
                Create(colour, pos, rot, hit.collider.transform, surface, size);
                return true;
            }
            return Fizzle(colour, hit, "no room");
        }

        /// <summary>
        /// A door on a wall stands on the ground when the ground is there: if a
        /// floor is a short way under the opening and pulling the door down by
        /// that much still fits, it does. Otherwise it stays where it is.
        /// </summary>
        static Vector3 DownToFloor(Vector3 pos, Quaternion rot, int mask, int colour, List<Collider> found, float size)
        {
            // Any facing with |y| > 0.3 stays put. That includes slopes that TryPlace oriented as
            // walls, since it used 0.7.
            var outward = rot * Vector3.forward;
            // floor and ceiling doors stay where they are
            if (Mathf.Abs(outward.y) > 0.3f) return pos;
            // The ray starts 0.3 in front of the wall so the wall itself can't stop it, and it
            // reaches 1 below the opening's bottom.
            if (!NearestNotPlayer(pos + outward * 0.3f, Vector3.down, HalfHeight * size + 1f, mask, colour,
                                 out var floor)) return pos;
            if (floor.normal.y < 0.7f) return pos;
            // This is the gap between the opening's bottom and the floor, less 0.02 of clearance.
            // At size 1 with the centre at y 2.0 and the floor at 0, down is 0.43, which leaves
            // the bottom 0.02 above the floor.
            float down = pos.y - floor.point.y - HalfHeight * size - 0.02f;
            if (down <= 0.01f || down > 0.9f) return pos;             // at ground, or too far down
            var moved = pos + Vector3.down * down;

            var foundOnFloor = new List<Collider> { };
            // The found list is only replaced on success, so a failed move keeps the colliders
            // gathered at the original pose.
            if (!Fits(moved, rot, mask, colour, foundOnFloor, size)) return pos;
            found.Clear();
            found.AddRange(foundOnFloor);
            return moved;
        }

        /// <summary>Room for the opening at this pose: a ring of probes just inside the
        /// door's edge, all but one of which must find the wall at the surface, and empty
        /// air in front. Collects what the probes hit into "found".</summary>
        static bool Fits(Vector3 pos, Quaternion rot, int mask, int colour, List<Collider> found, float size)
        {
            Vector3 outward = rot * Vector3.forward;
            var opposite = Open[1 - colour];
            // Same plane means within the sum of the half-heights (3.1 at two size-1 doors) and
            // normals within about 26°. Doors facing other ways may sit closer.
            if (opposite != null &&
                Vector3.Distance(opposite.transform.position, pos) < HalfHeight * (size + opposite.size) &&
                Vector3.Dot(opposite.Normal, outward) > 0.9f)
                return false;                                    // too close to the other door on the same plane

            const int pieces = 12;
            int struck = 0, tried = 0;
            for (int i = 0; i < pieces; i++)
            {
                float a = i * Mathf.PI * 2f / pieces;
                var local = new Vector3(Mathf.Cos(a) * HalfWidth * size * 0.9f,
                                       Mathf.Sin(a) * HalfHeight * size * 0.9f, 0);
                const float near = 0.25f;
                var start = pos + rot * local;
                ++tried;
                // A probe counts when the surface lies within 0.12 of the door's plane, a hit
                // distance between 0.13 and 0.37.
                if (NearestNotPlayer(start + outward * near, -outward, 0.5f, mask, colour,
                                    out var h) &&
                    Mathf.Abs(h.distance - near) < 0.12f)
                { ++struck; if (!found.Contains(h.collider)) found.Add(h.collider); }
            }
            // Up to one of the twelve probes may miss, so a small gap or edge under the rim still
            // passes.
            if (struck < tried - 1) return false;

            // and there must be empty air where the opening goes
            var halfExtents = new Vector3(HalfWidth * size * 0.8f, HalfHeight * size * 0.8f, 0.2f);
            foreach (var c in Physics.OverlapBox(pos + outward * 0.3f, halfExtents, rot,
                                                 mask, QueryTriggerInteraction.Ignore))
                if (!Skip(c, colour)) return false;

            return true;
        }

        /// <summary>Which of our own portals a collider is part of, if either.</summary>
        static Portal PartOfAPortal(Collider c)
        {
            for (int i = 0; i < 2; i++)
                if (Open[i] != null && c.transform.IsChildOf(Open[i].transform))
                    return Open[i];
            return null;
        }

        /// <summary>Things in the way that are not wall: the player, and this colour's own
        /// door.</summary>
        static bool Skip(Collider c, int colour)
        {
            if (IsPlayer(c)) return true;
            return Open[colour] != null && c.transform.IsChildOf(Open[colour].transform);
        }

        /// <summary>Part of the player.</summary>
        static bool IsPlayer(Collider c)
        {
            var p = ENT_Player.playerObject;
            return p != null && c.transform.IsChildOf(p.transform);
        }

        /// <summary>The nearest hit that <see cref="Skip"/> does not rule out:
        /// trusts nothing about the order of 'RaycastAll'.</summary>
        static bool NearestNotPlayer(Vector3 from, Vector3 dir, float dist, int mask, int colour,
                                    out RaycastHit best)
        {
            best = default;
            bool got = false;
            foreach (var h in Physics.RaycastAll(from, dir, dist, mask, QueryTriggerInteraction.Ignore))
                if (!Skip(h.collider, colour) && (!got || h.distance < best.distance)) { best = h; got = true; }
            return got;
        }

        static bool Fizzle(int colour, RaycastHit hit, string why)
        {
            PortalGunPlugin.Log.LogInfo(
                $"Portal {(colour == 0 ? "blue" : "yellow")} fizzled at {hit.point}: {why}");
            return false;
        }

        static void Create(int colour, Vector3 pos, Quaternion rot, Transform anchor, List<Collider> surface, float size)
        {
            // The old door's Destroy is deferred, and its OnDestroy clears Open[colour] only while
            // it still holds that door, so the new door registered below keeps the slot.
            if (Open[colour] != null) Destroy(Open[colour].gameObject);

            var go = new GameObject(colour == 0 ? "Portal_Blue" : "Portal_Yellow");
            go.transform.SetPositionAndRotation(pos, rot);
            go.layer = 2;                                       // ignore raycasts
            var p = go.AddComponent<Portal>();
            p.colour = colour;
            p.size = size;
            p.anchor = anchor;
            // The pose is kept relative to the anchor so that LateUpdate can rebuild it as the
            // anchor moves.
            p.localPos = anchor.InverseTransformPoint(pos);
            p.localRot = Quaternion.Inverse(anchor.rotation) * rot;
            // This must come before the patches and ledges, which only land on colliders listed
            // here.
            p.surface.AddRange(surface);

            p.BuildRing(anchor.gameObject.layer);
            p.BuildFloorPatches(anchor.gameObject.layer);
            p.BuildLedges();
            // The ring starts inactive.
            p.ring.SetActive(false);

            // the disc: a thin flat sheet just proud of its own surface
            var colourValue = colour == 0 ? PortalGunPlugin.Blue : PortalGunPlugin.Yellow;
            Disc(go.transform, size, 0.02f, colourValue);
            // Smaller and lifted higher, so the dark pane draws inside the coloured rim.
            var pane = Disc(go.transform, 0.88f * size, 0.03f, Color.Lerp(colourValue, Color.black, 0.7f));
            p.view = go.AddComponent<PortalView>();
            p.view.Init(p, pane);

            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = colourValue;
            l.range = RingDepth;
            l.intensity = 0.5f;

            Open[colour] = p;
            PortalGunPlugin.Log.LogInfo(
                $"Portal {(colour == 0 ? "blue" : "yellow")} opened at {pos} facing {rot * Vector3.forward}");
            PortalSound.Opened(colour, pos);
            PortalTravel.Opened();
        }

        /// <summary>Edge of the opening's superellipse at angle a, widened by
        /// <see cref="Grace"/> and <see cref="BodyRoom"/>, in this gate's own plane
        /// (local x/y).</summary>
        Vector3 OpeningEdge(float a)
        {
            float c = Mathf.Cos(a), s = Mathf.Sin(a), p = OpeningPower;
            float hw = (W + Grace + BodyRoom) * RingScale;
            float hh = (H + Grace + BodyRoom) * RingScale;
            // Superellipse points: with power 4 each cosine and sine goes to the power 0.5. At 45°
            // and size 1, hw = (0.95+0.35+0.45)*1.06 = 1.855 and hh = 2.491, giving (1.56, 2.095),
            // where |x/hw|^4 + |y/hh|^4 = 1.
            return new Vector3(Mathf.Sign(c) * Mathf.Pow(Mathf.Abs(c), 2f / p) * hw,
                               Mathf.Sign(s) * Mathf.Pow(Mathf.Abs(s), 2f / p) * hh, 0);
        }

        /// <summary>
        /// The ring: a row of box colliders around the opening's widened edge
        /// (<see cref="OpeningEdge"/>), standing behind the wall's surface, that
        /// bodies collide with.
        /// </summary>
        void BuildRing(int layer)
        {
            ring = new GameObject("Ring");
            ring.layer = layer;                          // whatever the surface is
            ring.transform.SetParent(transform, false);

            for (int i = 0; i < RingPieces; i++)
            {
                float a0 = i * Mathf.PI * 2 / (RingPieces);
                float a1 = (i + 1) * Mathf.PI * 2 / (RingPieces);
                var p0 = OpeningEdge(a0);
                var p1 = OpeningEdge(a1);
                var tangent = (p1 - p0).normalized;
                // Angles run counter-clockwise, so turning the tangent by -90° points it away from
                // the centre. At angle 0 the tangent is about (0,1) and outward is (1,0).
                var outward = new Vector3(tangent.y, -tangent.x, 0);  // away from centre

                var piece = new GameObject("Piece" + i) { layer = layer };
                piece.transform.SetParent(ring.transform, false);
                const float proud = 0.1f;                // out from the edge
                var ringWidth = (p1 - p0).magnitude * 1.15f;     // a touch wider: no gaps between pieces
                // Local z is the surface normal. With depth 2.5, the box spans z from -2.52 to
                // -0.02, so it sits entirely behind the surface.
                const float standoff = -1.27f;
                piece.transform.localPosition = (p0 + p1) * 0.5f + outward * proud
                                                + new Vector3(0, 0, standoff);   // behind the wall's surface
                // The box's y is outward and its z is the door's normal, so its x runs along the
                // edge: 0.2 thick across the rim and RingDepth deep.
                piece.transform.localRotation = Quaternion.LookRotation(Vector3.forward, outward);

                var c = piece.AddComponent<BoxCollider>();
                c.size = new Vector3(ringWidth, 0.2f, RingDepth);
            }
        }

        /// <summary>
        /// Show or hide our rim ledges from raycasts, putting them back on the
        /// layer they were built on afterwards.
        /// </summary>
        internal void HideLedgesFromShots(bool hide)
        {
            foreach (var c in ledges)
            {
                if (c == null) continue;
                if (hide)
                {
                    // Taken from the first ledge on the first hide. All ledges share the prefab's
                    // layer, and unhiding before any hide leaves them as they are.
                    if (ledgeLayer < 0) ledgeLayer = c.gameObject.layer;
                    c.gameObject.layer = 2;       // ignore raycasts
                }
                else if (ledgeLayer >= 0) c.gameObject.layer = ledgeLayer;   // back where it was built
            }
        }
        /// <summary>
        /// The rim ledges, and the layer they were built on (-1 until first hidden).
        /// </summary>
        readonly List<Collider> ledges = new List<Collider>();
        int ledgeLayer = -1;
        const float MaxLedgeAngle = 60f;
        const int LedgePieces = 32;

        /// <summary>
        /// Grabbable ledges along the rim, wherever the rim lies on our surface with
        /// nothing above it, set up like the game's first handhold prefab.
        /// </summary>
        void BuildLedges()
        {
            var hm = HandholdManager.instance;
            // Without the manager or a prefab handhold, no ledges are built.
            if (hm == null || hm.handholdTypes == null || hm.handholdTypes.Count == 0
                || hm.handholdTypes[0].prefab == null) return;
            var proto = hm.handholdTypes[0].prefab;
            var protoTags = proto.GetComponent<ObjectTagger>();
            var protoHand = proto.GetComponent<CL_Handhold>();
            if (protoHand == null) return;

            Vector3 n = Normal;
            // True when the door faces within 60° of straight up. Ledges then point along the
            // normal. Otherwise they point towards the centre, which passes the angle test only
            // along the lower rim.
            bool floor = Vector3.Angle(n, Vector3.up) <= MaxLedgeAngle;

            var group = new GameObject("Ledges");
            group.transform.SetParent(transform, false);
            int count = 0;
            for (int i = 0; i < LedgePieces; i++)
            {
                float a0 = i * Mathf.PI * 2 / LedgePieces;
                float a1 = (i + 1) * Mathf.PI * 2 / LedgePieces;
                float mid = (a0 + a1) * 0.5f;
                var d0 = new Vector3(Mathf.Cos(a0) * W, Mathf.Sin(a0) * H, 0f) * 1.04f;
                var d1 = new Vector3(Mathf.Cos(a1) * W, Mathf.Sin(a1) * H, 0f) * 1.04f;
                var local = (d0 + d1) * 0.5f;       // just past the door: where there
                                                    // is a surface to stand on
                // towards the centre of the opening, across the rim
                var inward = transform.rotation * (-new Vector3(
                                  Mathf.Cos(mid) / W, Mathf.Sin(mid) / H, 0)).normalized;
                var up = floor ? n : inward;
                if (Vector3.Angle(up, Vector3.up) > MaxLedgeAngle) continue;

                var foot = transform.TransformPoint(local);
                // The foot must rest on one of our colliders within 0.3 either side, with 0.6 of
                // clear space above it.
                if (!OnSurface(foot, n) || !Exposed(foot + n * 0.08f)) continue;

                var go = new GameObject("PortalLedge");
                go.transform.SetParent(group.transform, true);
                var along = transform.TransformVector(d1 - d0);
                go.transform.SetPositionAndRotation(foot + up * 0.05f + (floor ? -inward * 0.05f : n * 0.05f),
                                                    Quaternion.LookRotation(along.normalized, up));

                var col = go.AddComponent<BoxCollider>();
                // 1.1 times the chord, so neighbouring pieces overlap.
                col.size = new Vector3(0.1f, 0.1f, along.magnitude * 1.1f);
                go.layer = proto.layer;

                if (protoTags != null)
                {
                    var t = go.AddComponent<ObjectTagger>();
                    t.tags = new List<string>(protoTags.tags);
                }
                var h = go.AddComponent<CL_Handhold>();
                // Reflection on the runtime type copies its public and private fields, but not
                // private fields declared in base classes.
                CopyFields(protoHand, h);            // the prefab's settings
                // This has to come after the copy, which would otherwise overwrite it.
                h.useSharedHandholdMaterial = false;

                // Listed as ours, so later pieces and checks accept it as surface.
                surface.Add(col);
                ledges.Add(col);
                ++count;
            }
            if (count == 0) Destroy(group);
            PortalGunPlugin.Log.LogDebug($"Portal: {count} rim ledge pieces " +
                                         $"({(floor ? "floor" : "wall sill")})");
        }

        /// <summary>Is <paramref name="at"/> back on a surface we called ours (the wall it
        /// came off, a patch, or a ledge already placed)?</summary>
        bool OnSurface(Vector3 at, Vector3 n)
        {
            foreach (var h in Physics.RaycastAll(at + n * 0.3f, -n, 0.6f,
                                                 ~0, QueryTriggerInteraction.Ignore))
                if (surface.Contains(h.collider)) return true;
            return false;
        }

        /// <summary>Nothing that isn't part of the portal or the player right above.</summary>
        bool Exposed(Vector3 from)
        {
            foreach (var h in Physics.RaycastAll(from, Vector3.up, 0.6f,
                                                 ~0, QueryTriggerInteraction.Ignore))
            {
                // The door's own ring, patches and ledges never block.
                if (h.collider.transform.IsChildOf(transform)) continue;
                if (ENT_Player.playerObject != null &&
                    h.collider.transform.IsChildOf(ENT_Player.playerObject.transform)) continue;
                return false;
            }
            return true;
        }

        /// <summary>Copies the fields of the game's prefab component so the
        /// world's handholds and ours feel the same to grab.</summary>
        static void CopyFields(Component from, Component to)
        {
            foreach (var f in from.GetType().GetFields(
                         System.Reflection.BindingFlags.Instance |
                         System.Reflection.BindingFlags.Public |
                         System.Reflection.BindingFlags.NonPublic))
                f.SetValue(to, f.GetValue(from));
        }

        /// <summary>
        /// Colliders on a grid of points in front of a wall door: wherever a ray
        /// down finds one of our own surfaces facing up, a small patch is laid on it.
        /// </summary>
        void BuildFloorPatches(int layer)
        {
            var n = Normal;
            if (Mathf.Abs(n.y) > 0.7f) return;           // floor and ceiling doors get none

            var group = new GameObject("FloorPatches");
            group.layer = layer;                         // same as the ring
            group.transform.SetParent(transform, false);
            var right = transform.right;
            int count = 0;
            // At size 1, r runs from -1.5 in 0.35 steps (9 columns) and off takes 0.15 to 1.55 (5
            // rows), for at most 45 patches. The extra 0.01 absorbs float drift.
            for (float r = -W - Grace - 0.2f; r <= W + Grace + 0.21f; r += Grace)
                for (float off = 0.15f; off <= 1.6f; off += Grace)
                {
                    var from = transform.position + right * r + n * off;
                    foreach (var hit in Physics.RaycastAll(from, Vector3.down,
                                                           H + 1.5f, ~0, QueryTriggerInteraction.Ignore))
                    {
                        if (!surface.Contains(hit.collider)) continue;
                        if (hit.normal.y < 0.6f) continue;   // floor-ish only
                        var go = new GameObject("Patch") { layer = layer };
                        go.transform.SetParent(group.transform, true);
                        // The patch is sunk by half its 0.1 thickness, so its top is flush with
                        // the floor.
                        go.transform.SetPositionAndRotation(hit.point - hit.normal * 0.05f,
                                                            Quaternion.FromToRotation(Vector3.up, hit.normal));
                        // a body collides at the ground: the patch is its width
                        go.AddComponent<BoxCollider>().size = new Vector3(BodyRoom, 0.1f, BodyRoom);
                        ++count;
                        // One patch per grid point.
                        break;
                    }
                }
            if (count > 0) PortalGunPlugin.Log.LogDebug($"Portal: {count} floor patches in front (floor is part of the wall's collider)");
        }

        static GameObject Disc(Transform parent, float size, float lift, Color c)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // Removed at once rather than at frame end, so the disc never takes part in physics.
            DestroyImmediate(go.GetComponent<Collider>());
            go.layer = 2;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0, 0, lift);
            go.transform.localRotation = Quaternion.Euler(90, 0, 0);
            // The cylinder primitive is 1 wide and 2 tall. After the 90° turn its x and z match
            // the opening's 2W by 2H, and its thickness is 0.01.
            go.transform.localScale = new Vector3(1.9f * size, 0.005f, 3.1f * size);
            var r = go.GetComponent<MeshRenderer>();
            var shader = Shader.Find("Sprites/Default");
            r.sharedMaterial = new Material(shader) { color = c };
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        /// <summary>Everything off, for when the device is put down.</summary>
        internal void SetHidden(bool hidden)
        {
            // Cached on first use, inactive renderers included; renderers added afterwards are not
            // covered.
            if (parts == null) parts = GetComponentsInChildren<Renderer>(true);
            foreach (var r in parts) r.forceRenderingOff = hidden;
            var l = GetComponent<Light>();
            if (l != null) l.enabled = !hidden;
        }

        void LateUpdate()
        {
            // the opening rides its anchor, and goes when the anchor does
            if (anchor == null) { Destroy(gameObject); return; }
            transform.SetPositionAndRotation(anchor.TransformPoint(localPos),
                                             anchor.rotation * localRot);
        }

        void OnDestroy()
        {
            // A door replaced in Create has already been displaced from its slot by then, so it
            // must not clear its successor.
            if (Open[colour] == this) Open[colour] = null;
            PortalTravel.Forget(this);
        }
        internal readonly List<Collider> surface = new List<Collider>(); // colliders that count as ours
        Renderer[] parts;
    }
}
