/*
 * Gives a player two skills. Skill one casts a single forward cleave on release, or, once the
 * button is held past a configured time, a timed flurry of jittered cleaves instead. Skill two
 * checks that the shrine would not overlap the ship or elevator, spends its cost and sends a
 * DomainStart message whose fields match the arguments of DomainRegistry.Start. DomainRegistry
 * keeps a static list of active domains: Start builds each one from a shrine, lights and a ground
 * ring. Tick must be called repeatedly to expire domains, spawn cut visuals and sounds, burn scars
 * and let the caster's client damage enemies inside the circle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace JujutsuCompany
{
    // MALEVOLENT SHRINE technique.
    //
    // 1: Dismantle   tap  - a single cleave along the aim line, stopped by the
    //                       first obstacle within Dismantle Range
    //    hold        a flurry of scattered cleaves
    // 2: Malevolent Shrine - a domain: a shrine with red lights inside a glowing
    //    circle that keeps cutting and damages every enemy inside it.
    public class ShrineTech : TechBase
    {
        public override string Skill1Name { get { return "Dismantle"; } }
        public override string Skill2Name { get { return "Malevolent Shrine"; } }
        public override string Cost1 { get { return Cfg.Cost(Cfg.DismantleCost.Value) + "/" + Cfg.Cost(Cfg.FlurryCost.Value); } }
        public override string Cost2 { get { return Cfg.Cost(Cfg.DomainCost.Value).ToString(); } }
        public override string Hint1 { get { return "tap / hold"; } }

        /// <summary>
        /// Press1 sets holding after Ready1 passes. flurryFired allows at most one flurry per press
        /// and stops Release1 from also casting a single cleave after a flurry.
        /// </summary>
        private bool holding, flurryFired;

        /// <summary>
        /// Only arms the press; no cost is spent and no cooldown is set until Hold1 or Release1
        /// decides which cast happens.
        /// </summary>
        public override void Press1(PlayerControllerB me, bool ctrl)
        {
            if (!Ready1()) return;
            holding = true;
            flurryFired = false;
        }

        public override void Hold1(PlayerControllerB me, float held)
        {
            if (!holding || flurryFired) return;
            // For example, with FlurryHoldTime 0.5, the first Hold1 call with held at 0.5 or more
            // fires the flurry, and the later Release1 finds holding false and returns.
            if (held >= Cfg.FlurryHoldTime.Value)
            {
                flurryFired = true;
                // Both flags change before spending, so a failed TrySpend still ends the press
                // with no cast and no cooldown.
                holding = false;
                if (!JJK.TrySpend(Cfg.Cost(Cfg.FlurryCost.Value))) return;
                // The single cleave and the flurry share Cd1 and DismantleCooldown.
                Cd1 = Time.time + Cfg.DismantleCooldown.Value;
                Runner.Instance.StartCoroutine(Flurry(me));
            }
        }

        public override void Release1(PlayerControllerB me, float held)
        {
            // Returns when the press was never armed or a flurry already cleared it.
            if (!holding) return;
            holding = false;
            if (flurryFired) return;
            if (!JJK.TrySpend(Cfg.Cost(Cfg.DismantleCost.Value))) return;
            Cd1 = Time.time + Cfg.DismantleCooldown.Value;
            CastDismantle(me, false);
            FX.Shake(ScreenShakeType.Small);
        }

        /// <summary>
        /// Sends one cast message with the flurry flag true and a red flash, then spreads n cleaves
        /// over about 0.6 s; with n = 6 each wait is 0.1 s and the shakes fall on i = 0 and i = 3.
        /// </summary>
        private IEnumerator Flurry(PlayerControllerB me)
        {
            Vector3 p = me.transform.position + Vector3.up;
            Net.Fx(w => { w.Write((byte)FxOp.DismantleCast); w.WriteV3(p); w.Write(true); });
            PostFx.Flash(new Color(0.6f, 0f, 0f), 0.2f, 0.05f, 0.4f, 0.4f, 0.5f);
            // The floor of one cleave also keeps the wait divisor from being zero.
            int n = Mathf.Max(1, Cfg.FlurryCount.Value);
            int i;
            for (i = 0; i < n; i++)
            {
                // Re-checked before every cleave because the coroutine spans frames in which the
                // player can die or be destroyed.
                if (me == null || me.isPlayerDead) yield break;
                CastDismantle(me, true);
                if (i % 3 == 0) FX.Shake(ScreenShakeType.Small);
                yield return new WaitForSeconds(0.6f / n);
            }
        }

        // One forward cleave along the aim line, stopped by the first obstacle
        // within Dismantle Range. Cuts the first enemy in line.
        private void CastDismantle(PlayerControllerB me, bool flurry)
        {
            // Aim comes from the gameplay camera, so the cleave follows where the player looks,
            // not the body's facing.
            Transform eye = me.gameplayCamera.transform;
            Vector3 dir = eye.forward;
            // Flurry cleaves are jittered up to 7 degrees in pitch and 9 in yaw.
            if (flurry) dir = Quaternion.Euler(UnityEngine.Random.Range(-7f, 7f), UnityEngine.Random.Range(-9f, 9f), 0f) * dir;
            float range = Cfg.DismantleRange.Value;
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;

            // Without a wall hit the search reaches the full DismantleRange; with one it stops at
            // the wall distance.
            float geomLimit = range;
            RaycastHit wall;
            bool wallHit = Physics.Raycast(eye.position, dir, out wall, range, mask, QueryTriggerInteraction.Ignore);
            if (wallHit) geomLimit = wall.distance;

            // nearest enemy near the aim line, up to the first obstacle
            EnemyAI target = null;
            float best = float.MaxValue;
            foreach (EnemyAI e in WorldOps.AliveEnemies())
            {
                if (AllyRegistry.IsAlly(e)) continue;
                Vector3 to = WorldOps.EnemyCenter(e) - eye.position;
                // Projection of the enemy centre onto the aim line; enemies behind the eye or more
                // than 1 m past the obstacle are skipped.
                float along = Vector3.Dot(to, dir);
                if (along < 0f || along > geomLimit + 1f) continue;
                // Perpendicular distance from the aim line; an enemy 10 m ahead and 1.4 m off the
                // line is cut by a flurry cleave (1.6 limit) but not by a single cleave (1.2).
                if ((to - dir * along).magnitude > (flurry ? 1.6f : 1.2f)) continue;
                // Keeps the smallest projection, so the nearest qualifying enemy along the line is
                // the one cut.
                if (along < best) { best = along; target = e; }
            }

            bool hit = false;
            // The slash ends at the enemy centre on a hit, otherwise 5 cm short of the wall
            // surface, or at the search limit in open air.
            Vector3 end;
            if (target != null)
            {
                end = WorldOps.EnemyCenter(target);
                hit = true;
                target.HitEnemyOnLocalClient(Cfg.DismantleDamage.Value, dir, me, true, -1);
            }
            else end = wallHit ? wall.point - dir * 0.05f : eye.position + dir * geomLimit;

            // Flurry cleaves skip this because Flurry already sent one cast message with the flag
            // true.
            if (!flurry)
            {
                Vector3 p = me.transform.position + Vector3.up;
                Net.Fx(w => { w.Write((byte)FxOp.DismantleCast); w.WriteV3(p); w.Write(false); });
            }

            // A scar is marked only when the cleave struck geometry and no enemy.
            bool mark = !hit && wallHit;
            // Flurry cuts get a wider random tilt (55 versus 30) and a wider length range.
            Vector3 cutDir = FX.CutDirection(dir, flurry ? 55f : 30f);
            float len = flurry ? UnityEngine.Random.Range(1.8f, 3.6f) : UnityEngine.Random.Range(2.6f, 3.2f);
            // The normal is always written, as zero when there is no scar, so the payload layout
            // stays fixed. Field order must match whatever reads FxOp.Slash.
            Vector3 normal = mark ? wall.normal : Vector3.zero;
            Net.Fx(w =>
            {
                w.Write((byte)FxOp.Slash);
                w.WriteV3(end);
                w.WriteV3(cutDir);
                w.Write(len);
                w.Write(hit);
                w.Write(mark);
                w.WriteV3(normal);
            });
        }

        /// <summary>
        /// Refusals near the ship come before TrySpend, so they cost nothing and set no cooldown.
        /// </summary>
        public override void Press2(PlayerControllerB me, bool ctrl)
        {
            if (!Ready2()) return;
            if (DomainRegistry.TouchesShip(me.transform.position, me.transform.eulerAngles.y) ||
                me.isInHangarShipRoom || me.isInElevator)
            {
                Hud.Notify("Malevolent Shrine", "Get away from the ship before using this skill.", new Color(1f, 0.35f, 0.3f));
                SoundBank.Play2D("ce_empty", 0.7f);
                return;
            }
            if (!JJK.TrySpend(Cfg.Cost(Cfg.DomainCost.Value))) return;
            Cd2 = Time.time + Cfg.DomainCooldown.Value;
            // Values are read into locals before the lambda, so the message carries the state at
            // the moment of the press.
            int idx = (int)me.playerClientId;
            Vector3 pos = me.transform.position;
            float rotY = me.transform.eulerAngles.y;
            float radius = Cfg.DomainRadius.Value;
            float dur = Cfg.DomainDuration.Value;
            // Field order is caster index, position, yaw, radius, duration, the same order as
            // DomainRegistry.Start's parameters.
            Net.Fx(w =>
            {
                w.Write((byte)FxOp.DomainStart);
                w.Write(idx);
                w.WriteV3(pos);
                w.Write(rotY);
                w.Write(radius);
                w.Write(dur);
            });
        }

        /// <summary>
        /// Clearing holding means a later Hold1 or Release1 does nothing until the next Press1 arms
        /// it again.
        /// </summary>
        public override void Cleanup() { holding = false; }
    }

    /// <summary>
    /// Caster is the player client id. EndTime, NextTick, NextSlash and NextScar are Time.time
    /// timestamps, and Scars counts scars burned so far, capped at 170 by Tick.
    /// </summary>
    public class DomainInfo
    {
        public int Caster;
        public Vector3 Center;
        public float Radius;
        public float EndTime;
        public GameObject Root;
        public float NextTick;
        public float NextSlash;
        public float NextScar;
        public int Scars;
    }

    public static class DomainRegistry
    {
        /// <summary>
        /// Shared by Start, Tick, Containing and Clear; Tick removes expired entries from it.
        /// </summary>
        public static readonly List<DomainInfo> Active = new List<DomainInfo>();
        // a cut sound plays every one or two cuts
        private static int cutsSinceSound;
        /// <summary>
        /// Cut sounds play when the counter reaches this threshold, which is re-rolled to 1 or 2
        /// each time (the integer Random.Range excludes 3).
        /// </summary>
        private static int nextSoundAfter = 1;
        /// <summary>
        /// Falls back to -1, all layers, when no StartOfRound instance exists.
        /// </summary>
        private static int GroundMask
        {
            get
            {
                return StartOfRound.Instance != null
                    ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                    : -1;
            }
        }

        /// <summary>
        /// Replaces any domain already held by the same caster before building the new one.
        /// </summary>
        public static void Start(int caster, Vector3 pos, float rotY, float radius, float duration)
        {
            // Removes earlier entries for this caster and destroys their objects, so Start never
            // leaves two entries for one caster.
            Active.RemoveAll(d => { if (d.Caster == caster) { FX.Destroy(d.Root); return true; } return false; });
            GameObject root = new GameObject("JJK_MalevolentShrine");
            root.transform.position = pos;
            root.transform.rotation = Quaternion.Euler(0f, rotY, 0f);

            // Indoors versus outdoors changes the shrine height and how high the ring and ash
            // probe for ground.
            bool inside = WorldOps.IsInsidePos(pos);
            var pp = ShrinePlacement(pos, rotY);
            Vector3 sp = pp.pos; float shrineH = pp.height;
            // When SpawnShrine returns null, the primitive shrine from BuildShrine is used
            // instead.
            GameObject model = ModelLoader.SpawnShrine(sp, Quaternion.LookRotation(root.transform.forward), shrineH);
            if (model != null) model.transform.SetParent(root.transform, true);
            else BuildShrine(root.transform, radius);

            // red lanterns on both sides of the shrine
            foreach (float side in new[] { -1f, 1f })
            {
                GameObject lan = new GameObject("Lantern");
                lan.transform.SetParent(root.transform, false);
                // Offsets scale with shrine height: with shrineH 10 a lantern sits 4.5 m to the
                // side, 3.5 m up and 3 m forward of the shrine base.
                lan.transform.position = sp + root.transform.right * side * shrineH * 0.45f +
                                         Vector3.up * shrineH * 0.35f + root.transform.forward * shrineH * 0.3f;
                FX.AddLight(lan, new Color(1f, 0.08f, 0.04f), 9000f, shrineH * 1.2f);
            }
            GameObject glow = new GameObject("ShrineGlow");
            glow.transform.SetParent(root.transform, false);
            glow.transform.position = sp + Vector3.up * shrineH * 0.3f + root.transform.forward * shrineH * 0.6f;
            FX.AddLight(glow, new Color(1f, 0.05f, 0.03f), 40000f, radius * 0.9f);

            BuildEdge(root.transform, pos, radius, inside);

            // The first damage tick waits 0.8 s; NextSlash and NextScar start at zero, so cuts and
            // scars begin on the first Tick.
            var info = new DomainInfo
            {
                Caster = caster, Center = pos, Radius = radius,
                EndTime = Time.time + duration, Root = root,
                NextTick = Time.time + 0.8f
            };
            Active.Add(info);
            SoundBank.PlayAt("domain_open", pos + Vector3.up * 2f, 1f, radius * 3f);
            AudioSource loop = SoundBank.Loop("domain_loop", root.transform, 0.9f, radius * 1.6f);
            // Raising minDistance keeps the loop at full volume across most of the circle.
            if (loop != null) loop.minDistance = radius * 0.9f;
            FX.Shockwave(pos + Vector3.up, new Color(0.25f, 0f, 0f), radius * 2f, 1.2f, 0.25f);
            FX.FlashLight(pos + Vector3.up * 3f, new Color(1f, 0.05f, 0.02f), 120000f, radius, 1.5f);
            // Inside the circle the local player gets a big shake, a black flash and a banner;
            // within three radii only a small shake, so at radius 15 a player 20 m away gets the
            // small one.
            float dist = FX.DistToLocal(pos);
            if (dist < radius)
            {
                FX.Shake(ScreenShakeType.Big);
                PostFx.Flash(Color.black, 1f, 0.05f, 0.35f, 0.6f, 0f, 1f, 0f, -3f);
                Hud.Banner("DOMAIN EXPANSION: MALEVOLENT SHRINE", new Color(0.85f, 0.05f, 0.05f), 3.5f);
            }
            else if (dist < radius * 3f) FX.Shake(ScreenShakeType.Small);
        }

        /// <summary>
        /// The shrine is pushed back from the caster along the yaw by 0.62 of its height plus 1.5
        /// m, so with height 10 it lands 7.7 m behind, then is snapped to the ground.
        /// </summary>
        public static (Vector3 pos, float height) ShrinePlacement(Vector3 pos, float rotY)
        {
            float h = WorldOps.IsInsidePos(pos) ? Cfg.ShrineHeightInside.Value : Cfg.ShrineHeightOutside.Value;
            Vector3 back = Quaternion.Euler(0f, rotY, 0f) * Vector3.back;
            return (Ground(pos + back * (h * 0.62f + 1.5f), pos.y, h), h);
        }

        /// Does the shrine (at its scaled height) crowd the ship or the hangar
        /// elevator? Uses the ship's bounds and the elevator's colliders.
        public static bool TouchesShip(Vector3 pos, float rotY)
        {
            // Uses the same ShrinePlacement as Start, so the check tests where the shrine would
            // actually appear.
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return false;
            var pp = ShrinePlacement(pos, rotY);
            // wc is the model bounds centre scaled by shrine height and rotated by yaw; half adds
            // a 0.5 m margin on every axis.
            Vector3 wc = pp.pos + Quaternion.Euler(0f, rotY, 0f) * (ModelLoader.ShrineBounds.center * pp.height);
            Vector3 half = ModelLoader.ShrineBounds.extents * pp.height + Vector3.one * 0.5f;

            if (sor.shipBounds != null)
            {
                Bounds ship = sor.shipBounds.bounds;
                ship.Expand(1f);
                Bounds blob = new Bounds(wc, Vector3.zero);
                // The three low bits of c choose the sign on each axis, so the eight corners of
                // the rotated box are enclosed; c = 5 gives +x, -y, +z.
                for (int c = 0; c < 8; c++)
                    blob.Encapsulate(wc + (Quaternion.Euler(0f, rotY, 0f) *
                        Vector3.Scale(half, new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1))));
                if (ship.Intersects(blob)) return true;
            }
            // the elevator, by its colliders
            if (sor.elevatorTransform != null)
            {
                // Layer mask -1 tests all layers; any overlapping collider under the elevator
                // transform counts as touching.
                Collider[] cols = Physics.OverlapBox(wc, half, Quaternion.Euler(0f, rotY, 0f),
                    -1, QueryTriggerInteraction.Ignore);
                foreach (Collider c in cols)
                    if (c != null && c.transform.IsChildOf(sor.elevatorTransform)) return true;
            }
            return false;
        }

        /// <summary>
        /// The ray starts min(probe, 6) above refY and runs 30 m beyond refY; with probe 12 it
        /// starts 6 m above and reaches 30 m below. On a miss the point keeps refY.
        /// </summary>
        private static Vector3 Ground(Vector3 p, float refY, float probe)
        {
            RaycastHit hit;
            float limit = Mathf.Min(probe, 6f);
            if (Physics.Raycast(new Vector3(p.x, refY + limit, p.z), Vector3.down, out hit, limit + 30f, GroundMask, QueryTriggerInteraction.Ignore))
                return hit.point;
            return new Vector3(p.x, refY, p.z);
        }

        private static void BuildEdge(Transform root, Vector3 center, float radius, bool inside)
        {
            // 129 points for 128 segments; the last point repeats angle 2π, matching the first.
            Vector3[] pts = new Vector3[129];
            for (int i = 0; i <= 128; i++)
            {
                float a = (float)i / 128f * Mathf.PI * 2f;
                Vector3 wp = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
                // Indoors the ray starts 3 m above the centre; outdoors refY is 12 m up and the
                // ray starts at 18 m. The 6 cm lift keeps the line above the surface.
                pts[i] = Ground(wp, center.y + (inside ? 1.5f : 12f), inside ? 1.5f : 12f) + Vector3.up * 0.06f;
            }
            LineRenderer lr = FX.Line(pts, 0.12f, FX.Glow(new Color(0.75f, 0f, 0f), 0.8f), root);
            lr.endWidth = 0.12f; lr.loop = true; lr.alignment = LineAlignment.TransformZ;
            // With TransformZ alignment, rotating the transform 90 degrees about x turns the
            // line's face upward.
            lr.transform.rotation = Quaternion.Euler(90f, 0f, 0f); // ring lies flat on the ground
            // drifting deep-red ash
            for (int i = 0; i < 18; i++)
            {
                // Eighteen ash emitters at random points within 95% of the radius, grounded with
                // the same probe heights as the ring.
                Vector2 r2 = UnityEngine.Random.insideUnitCircle * radius * 0.95f;
                FX.Particles(Ground(center + new Vector3(r2.x, 0f, r2.y), center.y + (inside ? 1.5f : 12f), inside ? 1.5f : 12f) + Vector3.up * 0.2f,
                    new Color(0.45f, 0.02f, 0.01f), 0, 0.6f, 0.07f, 2.5f, 6f, radius * 0.12f, -0.08f, root, 60f, false, 0.6f);
            }
        }

        /// <summary>
        /// Primitive fallback shrine, built under a child 4.5 m behind the root with the root's
        /// rotation.
        /// </summary>
        private static void BuildShrine(Transform root, float r)
        {
            Material black = FX.Solid(new Color(0.08f, 0.05f, 0.05f), 0.1f);
            Material redStone = FX.Solid(new Color(0.22f, 0.05f, 0.04f), 0.15f);
            Material boneWhite = FX.Solid(new Color(0.85f, 0.82f, 0.72f), 0.3f);
            Vector3 p = root.position - root.forward * 4.5f;
            Transform sh = new GameObject("Shrine").transform;
            sh.SetParent(root, false);
            sh.position = p;
            sh.rotation = root.rotation;

            // Creates each primitive under sh, then sets its local pose; a null euler means no
            // rotation.
            void AddPart(PrimitiveType t, Vector3 local, Vector3 scale, Material m, Vector3? euler = null)
            {
                GameObject o = FX.Prim(t, Vector3.zero, scale, m, sh);
                o.transform.localPosition = local;
                o.transform.localRotation = Quaternion.Euler(euler ?? Vector3.zero);
            }

            // low black dais
            AddPart(PrimitiveType.Cube, new Vector3(0, 0.3f, 0), new Vector3(7, 0.6f, 5), black);
            // four red stone pillars
            foreach (float sx in new[] { -2.6f, 2.6f })
                foreach (float sz in new[] { -1.7f, 1.7f })
                    AddPart(PrimitiveType.Cylinder, new Vector3(sx, 3f, sz), new Vector3(0.45f, 2.2f, 0.45f), redStone);
            // horizontal black beam
            AddPart(PrimitiveType.Cube, new Vector3(0, 5.3f, 0), new Vector3(7.6f, 0.4f, 5.6f), black);
            // tilted black roof planes
            AddPart(PrimitiveType.Cube, new Vector3(-2.2f, 6.6f, 0), new Vector3(3.6f, 0.25f, 5.2f), black, new Vector3(0, 0, 18));
            AddPart(PrimitiveType.Cube, new Vector3(2.2f, 6.6f, 0), new Vector3(3.6f, 0.25f, 5.2f), black, new Vector3(0, 0, -18));
            // dark offering niche
            AddPart(PrimitiveType.Sphere, new Vector3(0, 3f, 1.6f), new Vector3(2.2f, 1.3f, 0.4f), FX.Glow(FX.Black, 0));
            // scattered bone skulls
            for (int i = 0; i < 20; i++)
            {
                // Skulls scatter in a ring 3.5 to 6.5 m from the shrine centre.
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float d = UnityEngine.Random.Range(3.5f, 6.5f);
                AddPart(PrimitiveType.Sphere, new Vector3(Mathf.Cos(a) * d, 0.25f, Mathf.Sin(a) * d), Vector3.one * UnityEngine.Random.Range(0.35f, 0.6f), boneWhite);
            }
        }

        /// <summary>
        /// Walks the list backwards so RemoveAt does not skip entries. A null player still gets
        /// visuals and sounds but deals no damage.
        /// </summary>
        public static void Tick(PlayerControllerB me)
        {
            bool inAny = false;
            for (int di = Active.Count - 1; di >= 0; di--)
            {
                DomainInfo d = Active[di];
                // A domain ends when its time is up or its root object is gone; close effects play
                // only while the root still exists.
                if (Time.time >= d.EndTime || d.Root == null)
                {
                    if (d.Root != null)
                    {
                        FX.Shockwave(d.Center + Vector3.up, new Color(0.3f, 0f, 0f), d.Radius * 0.5f, 0.6f, 0.3f);
                        SoundBank.PlayAt("domain_close", d.Center, 0.9f, d.Radius * 2f);
                        FX.Destroy(d.Root);
                    }
                    Active.RemoveAt(di);
                    continue;
                }

                // Distances are measured from the local player, so each client decides its own
                // visuals and post effect.
                float myDist = FX.DistToLocal(d.Center);
                if (myDist < d.Radius) inAny = true;

                // endless cuts: a steady shower of multi-directional slashes,
                // some of them long glitching ones
                if (myDist < d.Radius + 40f && Time.time >= d.NextSlash)
                {
                    // A burst of 2 to 4 cuts every 20 to 45 ms, shown only while the local player
                    // is within 40 m of the edge.
                    d.NextSlash = Time.time + UnityEngine.Random.Range(0.02f, 0.045f);
                    int burst = UnityEngine.Random.Range(2, 5);
                    for (int b = 0; b < burst; b++)
                    {
                        Vector2 r2 = UnityEngine.Random.insideUnitCircle * d.Radius;
                        Vector3 pos = d.Center + new Vector3(r2.x, UnityEngine.Random.Range(0.3f, 4.5f), r2.y);
                        Vector3 outward = UnityEngine.Random.onUnitSphere;
                        // Squashing the vertical part makes slashes lean more horizontal.
                        outward.y *= 0.4f;
                        // About 12% of cuts are glitch cuts: longer, with a fixed fade, and turned
                        // 60 to 120 degrees about the outward axis.
                        bool glitch = UnityEngine.Random.value < 0.12f;
                        FX.Cut(pos, glitch ? Quaternion.AngleAxis(UnityEngine.Random.Range(60f, 120f), outward.normalized) * FX.CutDirection(outward, 10f)
                                                 : FX.CutDirection(outward, 50f),
                            glitch ? UnityEngine.Random.Range(6.5f, 10.5f) : UnityEngine.Random.Range(3.2f, 7.5f),
                            UnityEngine.Random.Range(0.22f, 0.38f), glitch ? 1.9f : UnityEngine.Random.Range(0.95f, 1.45f),
                            false, UnityEngine.Random.value < 0.45f, UnityEngine.Random.Range(0.035f, 0.05f));
                        // cut sound, every one or two cuts
                        cutsSinceSound++;
                        if (cutsSinceSound >= nextSoundAfter)
                        {
                            cutsSinceSound = 0;
                            nextSoundAfter = UnityEngine.Random.Range(1, 3);
                            SoundBank.PlayPooled("domain_cut", pos, Cfg.DomainCutVolume.Value, 35f,
                                UnityEngine.Random.Range(0.9f, 1.12f), 14);
                        }
                    }
                }

                // scars burned into the ground and walls
                if (Cfg.DomainScars.Value && myDist < d.Radius + 60f && Time.time >= d.NextScar && d.Scars < 170)
                {
                    // Scars come every 40 to 80 ms while enabled, within 60 m of the edge, and
                    // until 170 are made; failed attempts in LeaveMark still consume the interval.
                    d.NextScar = Time.time + UnityEngine.Random.Range(0.04f, 0.08f);
                    LeaveMark(d);
                }

                // the caster deals domain damage every tick to each enemy in the circle
                if (me != null && (int)me.playerClientId == d.Caster && Time.time >= d.NextTick)
                {
                    // Damage runs only on the client whose player id equals Caster, once per
                    // DomainTick interval.
                    d.NextTick = Time.time + Cfg.DomainTick.Value;
                    // Iterates a ToList copy, so hits that kill enemies do not change the sequence
                    // being walked.
                    foreach (EnemyAI e in WorldOps.AliveEnemies().ToList())
                    {
                        if (AllyRegistry.IsAlly(e)) continue;
                        Vector3 ec = WorldOps.EnemyCenter(e);
                        if (Vector3.Distance(ec, d.Center) > d.Radius) continue;
                        // Skips DressGirlAI and enemies with no type or a type that cannot die.
                        if (e is DressGirlAI || e.enemyType == null || !e.enemyType.canDie) continue;
                        Vector3 pushDir = (ec - d.Center).normalized;
                        int beforeHp = e.enemyHP;
                        e.HitEnemyOnLocalClient(Cfg.DomainDamage.Value, pushDir, me, false, -1);
                        // The hit effect is sent only when HP actually dropped or the enemy died,
                        // so immune hits show nothing.
                        if (e.enemyHP < beforeHp || e.isEnemyDead)
                        {
                            Vector3 pos = ec;
                            Net.Fx(w => { w.Write((byte)FxOp.DomainHit); w.WriteV3(pos); });
                        }
                    }
                }
            }
            // The tint stays while the local player is inside any circle and is released as soon
            // as they are inside none.
            if (inAny) PostFx.Sustain("domain", new Color(1f, 0.22f, 0.18f), 0.6f, 0.2f, 0.5f, 0f, 0.35f, new Color(0.18f, 0f, 0f));
            else PostFx.Release("domain");
        }

        /// One scar burned onto geometry inside the circle; it lasts at least
        /// as long as the domain, plus the configured linger.
        private static void LeaveMark(DomainInfo d)
        {
            // Rays start within 60% of the radius and 0.8 to 2.5 m up.
            Vector2 ring = UnityEngine.Random.insideUnitCircle * d.Radius * 0.6f;
            Vector3 start = d.Center + new Vector3(ring.x, UnityEngine.Random.Range(0.8f, 2.5f), ring.y);
            Vector3 dir = UnityEngine.Random.onUnitSphere;
            // Forces the y component to at most -0.6 before normalising, tilting about a third of
            // the scars toward the floor.
            if (UnityEngine.Random.value < 0.35f) dir.y = -Mathf.Abs(dir.y) - 0.6f; // some scars burn downward
            dir.Normalize();
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            RaycastHit hit;
            // Misses and hits outside the circle return without counting toward the cap.
            if (!Physics.Raycast(start, dir, out hit, d.Radius * 1.2f, mask, QueryTriggerInteraction.Ignore))
                return;
            if (Vector3.Distance(hit.point, d.Center) > d.Radius)
                return;
            if (hit.collider.GetComponentInParent<EnemyAI>() != null || hit.collider.GetComponentInParent<PlayerControllerB>() != null)
                return; // never carve into living things
            if (hit.collider.GetComponentInParent<GrabbableObject>() != null)
                return; // never carve into items
            Vector3 trail = Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, hit.normal);
            // With 3 s of domain left, life is max(5, 3) = 5 s plus DomainScarLinger.
            float life = Mathf.Max(5f, (d.EndTime - Time.time)) + Cfg.DomainScarLinger.Value;
            FX.Scar(hit.point, hit.normal, trail, UnityEngine.Random.Range(1.1f, 3.6f), life);
            d.Scars++;
        }

        /// The domain whose circle contains p, if any.
        public static DomainInfo Containing(Vector3 p)
        {
            // Returns the first matching entry in list order when circles overlap.
            foreach (DomainInfo d in Active)
                if (Vector3.Distance(p, d.Center) <= d.Radius) return d;
            return null;
        }

        public static void Clear()
        {
            // Destroys every domain object and releases the domain tint without playing close
            // effects.
            foreach (DomainInfo d in Active) FX.Destroy(d.Root);
            Active.Clear();
            PostFx.Release("domain");
        }
    }
}
