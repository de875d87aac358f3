/*
 * Keeps the client-side state for puppets and empty bodies in static dictionaries: puppet views
 * keyed by owner and id, at most one empty body per owner, each player renderer's original
 * materials, and the eye object attached to each player who is piloting. Spawn builds a wooden
 * copy of the owner's model through Bake and registers it, and Despawn removes a puppet with
 * effects and renumbers the rest. Control moves a player between bodies: it puts the previous
 * puppet back, hides the next one, creates or removes the empty body, and switches the player's
 * skin with ApplyWood or RestoreSkin. Validate drops the entries of players who are gone, and
 * Clear tears everything down and restores the materials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace JujutsuCompany
{
    public static class PuppetRegistry
    {
        // Key by (owner, puppetId).
        private static readonly Dictionary<(int, int), PuppetView> puppets = new Dictionary<(int, int), PuppetView>();
        /// <summary>
        /// An entry can point at an object that has already been destroyed; every reader skips
        /// those through its null check.
        /// </summary>
        private static readonly Dictionary<int, GameObject> vessels = new Dictionary<int, GameObject>();
        /// <summary>
        /// A renderer's materials are recorded only on the first ApplyWood, so repeated calls never
        /// overwrite the originals with wood.
        /// </summary>
        private static readonly Dictionary<Renderer, Material[]> originalMats = new Dictionary<Renderer, Material[]>();
        /// <summary>
        /// While a player has an entry here, ApplyWood attaches no second set of eyes.
        /// </summary>
        private static readonly Dictionary<PlayerControllerB, GameObject> pilotEyes = new Dictionary<PlayerControllerB, GameObject>();

        /// <summary>
        /// Scans every puppet and returns a new list sorted by id; Reindex numbers puppets in this
        /// order.
        /// </summary>
        public static List<PuppetView> Of(int owner) => puppets.Values.Where(p => p.Owner == owner).OrderBy(p => p.Id).ToList();
        public static PuppetView Get(int owner, int id) => puppets.TryGetValue((owner, id), out PuppetView v) ? v : null;
        /// <summary>
        /// Exposes the live values, so the registry must not change while a caller enumerates this.
        /// </summary>
        public static IEnumerable<PuppetView> All => puppets.Values;

        // Plain wood shared by every puppet.
        private static Material WoodMat => FX.Solid(new Color(0.5f, 0.33f, 0.18f), 0.35f);

        // Copies the player's model; falls back to a baked static mesh if the copy fails.
        public static GameObject Bake(PlayerControllerB p, Material overrideMat, bool puppet = false)
        {
            // With no model there is nothing to copy or bake, so Spawn falls back to a capsule.
            var smr = p.thisPlayerModel;
            if (smr == null) return null;

            GameObject model = null;
            // An exception during the copy is logged and treated the same as a null result.
            try { model = CloneModel(p, smr, overrideMat, puppet); }
            catch (Exception e) { Plugin.Log.LogWarning("Puppet model copy failed, using fallback: " + e.Message); }
            // CloneModel also returns null when it finds no usable root or body, so those cases
            // take the fallback as well.
            return model ?? BakeFallback(p, smr, overrideMat);
        }

        // Copies the model root that holds both the body mesh and its skeleton into an inactive
        // holder, strips everything but transforms and renderers, and hands the copy to a poser.
        private static GameObject CloneModel(PlayerControllerB p, SkinnedMeshRenderer smr, Material overrideMat, bool puppet)
        {
            // Uses the declared root bone, else the first bone, else the renderer's own transform.
            var rootBone = smr.rootBone != null ? smr.rootBone : smr.bones.Length != 0 ? smr.bones[0] : smr.transform;
            var skinRoot = smr.transform.parent;
            // Climbs from the mesh's parent to the first ancestor that also contains the skeleton,
            // stopping at the player object.
            while (skinRoot != null && skinRoot != p.transform && !rootBone.IsChildOf(skinRoot))
                skinRoot = skinRoot.parent;
            // If only the player object holds both mesh and skeleton, copying it would copy the
            // whole player, so the clone is abandoned.
            if (skinRoot == null || skinRoot == p.transform) return null;

            var holder = new GameObject("JJK_CloneHolder");
            // Instantiating under an inactive parent keeps the copied scripts from waking up
            // before they are stripped.
            holder.SetActive(false);
            var copy = UnityEngine.Object.Instantiate(skinRoot.gameObject, skinRoot.position, skinRoot.rotation, holder.transform);
            copy.name = skinRoot.name;

            // Same transforms in the same tree order, so matching bones are found by index afterwards.
            var src = skinRoot.GetComponentsInChildren<Transform>(true);
            var dst = copy.GetComponentsInChildren<Transform>(true);

            // The held-item holder is matched by its index in the source tree, which gives its
            // counterpart in the copy.
            Transform heldHand = null;
            if (p.serverItemHolder != null)
                for (int i = 0; i < src.Length && i < dst.Length; i++)
                    if (src[i] == p.serverItemHolder) { heldHand = dst[i]; break; }

            // Strip every component but transforms and renderers; several passes, since some
            // components cannot go while others still depend on them.
            for (int pass = 0; pass < 3; pass++)
            {
                // Reversing tries later components and deeper children first; a destroy that fails
                // is swallowed and tried again on the next pass.
                var comps = copy.GetComponentsInChildren<Component>(true);
                Array.Reverse(comps);
                foreach (var comp in comps)
                    if (comp != null && !(comp is Transform) && !(comp is SkinnedMeshRenderer) &&
                        !(comp is MeshRenderer) && !(comp is MeshFilter))
                        try { UnityEngine.Object.DestroyImmediate(comp); } catch { }
            }

            var bodyName = smr.name;
            // Every copied transform is moved to layer 0, off whatever layers the original used.
            foreach (var t in dst) t.gameObject.layer = 0;
            SkinnedMeshRenderer body = null;
            // Only the first skinned renderer named like the player's body mesh stays visible;
            // LODs and every other renderer are disabled.
            foreach (var r in copy.GetComponentsInChildren<Renderer>(true))
            {
                if (body == null && r is SkinnedMeshRenderer s && r.name == bodyName) { body = s; continue; }
                r.enabled = false;
            }
            // Destroying the holder also destroys the copy, and the null result sends Bake to the
            // fallback.
            if (body == null) { UnityEngine.Object.Destroy(holder); return null; }

            // Activates the body and each ancestor up to the copy's root, so parts that were
            // inactive in the source do not hide it.
            for (var t = body.transform; t != null && t != copy.transform.parent; t = t.parent)
                t.gameObject.SetActive(true);
            body.enabled = true;
            body.forceRenderingOff = false;
            body.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            // Keep skinning updated even while the mesh is off screen.
            body.updateWhenOffscreen = true;
            if (overrideMat != null)
            {
                // One slot per existing material, with at least one slot, all set to the override.
                var mats = new Material[Mathf.Max(1, body.sharedMaterials.Length)];
                for (int i = 0; i < mats.Length; i++) mats[i] = overrideMat;
                body.sharedMaterials = mats;
            }

            // Placed at the player's feet with yaw only; the player's pitch and roll are dropped.
            var model = new GameObject("JJK_PuppetModel");
            model.transform.position = p.transform.position;
            model.transform.rotation = Quaternion.Euler(0, p.transform.eulerAngles.y, 0);
            // Keeps the copy's world pose, so it stays where the original model stood.
            copy.transform.SetParent(model.transform, true);

            if (heldHand != null)
                model.AddComponent<BodyAnchor>().Hand = heldHand;

            // Whichever joint sits at eye height is their head, in every suit and pose.
            int headIdx = -1;
            float headBest = float.MaxValue;
            // Eye height comes from the gameplay camera, or 1.6 units above the player's feet
            // without one.
            var eyes = p.gameplayCamera != null ? p.gameplayCamera.transform.position : p.transform.position + Vector3.up * 1.6f;
            var rigSet = new HashSet<Transform>(smr.bones);
            // Only rig bones are candidates; the nearest one wins, and its index is valid in dst
            // because both trees share the same order.
            for (int i = 0; i < src.Length && i < dst.Length; i++)
                if (rigSet.Contains(src[i]))
                {
                    float d = Vector3.Distance(src[i].position, eyes);
                    if (d < headBest) { headBest = d; headIdx = i; }
                }

            // Spawn animation lives in the controller as clip "SpawnPlayer"; the rig is the copy
            // of whatever object carries the animator.
            AnimationClip wake = null;
            GameObject rig = null;
            var animator = p.playerBodyAnimator;
            if (animator != null && animator.runtimeAnimatorController != null)
            {
                foreach (var clip in animator.runtimeAnimatorController.animationClips)
                    if (clip != null && clip.name == "SpawnPlayer") { wake = clip; break; }
                // The rig is the copy itself, or the copied object that matches the animator's
                // transform; an animator outside the model root leaves it null.
                if (animator.transform == skinRoot) rig = copy;
                else if (animator.transform.IsChildOf(skinRoot))
                    for (int i = 0; i < src.Length && i < dst.Length; i++)
                        if (src[i] == animator.transform) { rig = dst[i].gameObject; break; }
                // A missing clip or rig is only logged; the poser is still created with the null
                // values.
                if (wake == null || rig == null)
                    Plugin.Log.LogWarning($"Puppet spawn animation unavailable (clip {wake != null}, rig {rig != null}, animator on '{animator.name}', model root '{skinRoot.name}').");
            }
            var poser = model.AddComponent<PuppetPoser>();
            poser.Clip = wake;
            poser.Rig = rig;
            poser.Avatar = animator != null ? animator.avatar : null;
            poser.Head = headIdx >= 0 ? dst[headIdx] : null;
            poser.Facing = model.transform;
            poser.Body = body;

            // Only puppets get eyes, placed on the copy's head and paired with the source head.
            if (puppet && headIdx >= 0) Eyes.Attach(p, dst[headIdx], src[headIdx], false);

            // The copy has already been moved under the model, so destroying the holder leaves the
            // model intact.
            UnityEngine.Object.Destroy(holder);
            // Puppets play the spawn clip; empty bodies slump from their current pose over 0.35.
            if (puppet) poser.PlaySpawn();
            else poser.SlumpFromHere(0.35f);
            return model;
        }

        // Last resort, only reached when the clone could not be built.
        private static GameObject BakeFallback(PlayerControllerB p, SkinnedMeshRenderer smr, Material overrideMat)
        {
            var mesh = new Mesh();
            // The mesh is baked without the renderer's scale, which goes onto the mesh object
            // below with its signs dropped.
            smr.BakeMesh(mesh, false);
            mesh.RecalculateBounds();

            var model = new GameObject("JJK_PuppetModel");
            model.transform.position = p.transform.position;
            model.transform.rotation = Quaternion.Euler(0, p.transform.eulerAngles.y, 0);

            var meshObj = new GameObject("Mesh");
            meshObj.transform.SetParent(model.transform, false);
            meshObj.transform.position = smr.transform.position;
            meshObj.transform.rotation = smr.transform.rotation;
            var s = smr.transform.lossyScale;
            meshObj.transform.localScale = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            meshObj.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = meshObj.AddComponent<MeshRenderer>();
            if (overrideMat != null)
            {
                var mats = new Material[Mathf.Max(1, smr.sharedMaterials.Length)];
                for (int i = 0; i < mats.Length; i++) mats[i] = overrideMat;
                mr.sharedMaterials = mats;
            }
            else mr.sharedMaterials = smr.sharedMaterials;

            return model;
        }

        public static void Spawn(int owner, int id, Vector3 pos, float rotY, int hp, bool inside)
        {
            // An unknown owner index spawns and registers nothing.
            var p = JJK.PlayerByIndex(owner);
            if (p == null) return;

            // With no baked model, a wooden capsule stands in at the spawn point.
            var obj = Bake(p, WoodMat, true) ?? FX.Prim(PrimitiveType.Capsule, pos, new Vector3(0.7f, 1f, 0.7f), WoodMat);
            obj.name = $"JJK_Puppet_{owner}_{id}";
            obj.transform.position = pos;
            obj.transform.rotation = Quaternion.Euler(0, rotY, 0);

            // The collider spans from the feet to two units up, with a radius of 0.35.
            var col = obj.AddComponent<CapsuleCollider>();
            col.center = Vector3.up * 1;
            col.height = 2;
            col.radius = 0.35f;
            var hit = obj.AddComponent<PuppetHittable>();
            hit.Owner = owner; hit.Id = id;

            Faller.Drop(obj, owner, id);

            // Index is one more than the current count; Reindex then orders them by id.
            int index = Of(owner).Count + 1;
            // Hp and MaxHp both start at the given value.
            puppets[(owner, id)] = new PuppetView { Owner = owner, Id = id, Index = index, Hp = hp, MaxHp = hp, Inside = inside, Root = obj };
            Reindex(owner);
            FX.Particles(pos + Vector3.up, new Color(0.6f, 0.45f, 0.3f), 40, 3, 0.12f, 0.8f, 0, 0.6f, 0.3f);
            FX.Particles(pos + Vector3.up, new Color(0.4f, 0.85f, 1f), 20, 2, 0.05f, 0.6f, 0, 0.5f);
            FX.FlashLight(pos + Vector3.up, new Color(0.4f, 0.85f, 1f), 5000, 5f, 0.5f);

            var hand = Visuals.Hand(p);
            // A brief thread is drawn from the owner's hand to 1.2 units above the spawn point.
            FX.FlashLine(new Vector3[] { hand, pos + Vector3.up * 1.2f }, 0.015f, new Color(0.5f, 0.9f, 1f), 0.5f);
            SoundBank.PlayAt("puppet_spawn", pos);
        }

        // Parents the object to the ship when it stands inside it, otherwise detaches it.
        public static void AttachToShip(GameObject go)
        {
            var round = StartOfRound.Instance;
            if (round == null || round.elevatorTransform == null) return;
            // The probe sits half a unit above the pivot, so a point right at floor level is not
            // what gets tested.
            var probe = go.transform.position + Vector3.up * 0.5f;
            // Either test counting the point as inside is enough to parent the object to the ship.
            bool onShip = WorldOps.InShip(probe) || round.shipBounds != null && round.shipBounds.bounds.Contains(probe);
            // The world pose is kept whether the object is attached or detached.
            go.transform.SetParent(onShip ? round.elevatorTransform : null, true);
        }

        // Where the owner's empty body lies, if it still exists.
        public static Vector3? VesselPosition(int owner)
            => vessels.TryGetValue(owner, out var o) && o != null ? o.transform.position : (Vector3?)null;

        // Every live empty body and its position.
        public static IEnumerable<(int owner, Vector3 pos)> Vessels
        {
            // Iterated lazily, so destroyed bodies are skipped at the moment of reading.
            get
            {
                foreach (var kv in vessels)
                    if (kv.Value != null) yield return (kv.Key, kv.Value.transform.position);
            }
        }

        // Every live empty body and its object.
        public static IEnumerable<(int owner, GameObject vessel)> VesselObjects
        {
            get
            {
                foreach (var kv in vessels)
                    if (kv.Value != null) yield return (kv.Key, kv.Value);
            }
        }

        // The owner's empty body for a negative id, otherwise the active puppet with that id.
        public static Transform BodyTransform(int owner, int puppetId)
        {
            // Any negative id means the owner's own body.
            if (puppetId < 0)
                return vessels.TryGetValue(owner, out var v) && v != null ? v.transform : null;
            var p = Get(owner, puppetId);
            // A puppet that is hidden while being piloted gives null.
            return p?.Root != null && p.Root.activeInHierarchy ? p.Root.transform : null;
        }

        // ---- Registry mutation ----

        private static void Reindex(int owner)
        {
            // Numbers from 1 in id order: ids 4, 7 and 9 get 1, 2 and 3, and after 7 is despawned,
            // 9 becomes 2.
            int i = 1;
            foreach (var p in Of(owner)) p.Index = i++;
        }

        public static void Despawn(int owner, int id, byte reason)
        {
            // An unknown key is a no-op and does not renumber.
            if (!puppets.TryGetValue((owner, id), out var p)) return;
            // The entry is removed before the effects play, so lookups made during them no longer
            // see the puppet.
            puppets.Remove((owner, id));
            if (p.Root != null)
            {
                var pos = p.Root.transform.position + Vector3.up;
                // Destroyed plays the breaking effects; any other reason plays the plain despawn
                // effects.
                if (reason == (byte)PuppetGoneReason.Destroyed)
                {
                    FX.Particles(pos, new Color(0.45f, 0.3f, 0.15f), 70, 7, 0.14f, 1.4f, 0, 0.6f, 1.5f);
                    FX.Particles(pos, new Color(0.3f, 0.2f, 0.1f), 30, 4, 0.25f, 1.6f, 0, 0.4f, 2f);
                    SoundBank.PlayAt("puppet_break", pos);
                }
                else
                {
                    FX.Particles(pos, new Color(0.4f, 0.85f, 1f), 30, 2.5f, 0.06f, 0.6f, 0, 0.6f, 0, null, 1, true);
                    FX.Shockwave(pos, new Color(0.4f, 0.85f, 1f), 2.5f, 0.35f, 0.4f);
                    SoundBank.PlayAt("puppet_despawn", pos, 0.9f);
                }
                UnityEngine.Object.Destroy(p.Root);
            }
            Reindex(owner);
        }

        /// <summary>
        /// Ids of -1 and below name no puppet; -1 is the owner's own body, and -2 only changes
        /// where the thread effect starts.
        /// </summary>
        public static void Control(int owner, int newId, int prevId, Vector3 prevPos, float prevRot, bool prevInside, Vector3 vesselPos, float vesselRot)
        {
            // The player can be null; the previous puppet is still put back, but the skin, the
            // empty body and the effects are skipped.
            var p = JJK.PlayerByIndex(owner);

            if (prevId >= 0 && puppets.TryGetValue((owner, prevId), out var prev) && prev.Root != null)
            {
                // A handoff still in flight on the old body is stopped before it is put back.
                WakeHandoff.Cancel(prev.Root);
                // The puppet is detached from any parent, such as the ship, before it is placed at
                // the given world pose.
                prev.Root.transform.SetParent(null, true);
                prev.Root.transform.position = prevPos;
                prev.Root.transform.rotation = Quaternion.Euler(0, prevRot, 0);
                prev.Inside = prevInside;
                prev.Root.SetActive(true);
                var pp = prev.Root.GetComponent<PuppetPoser>();
                // If its assigned enemy is still found, the puppet stares at it; otherwise it is
                // released from the pilot's model pose over 0.8.
                var watched = prev.AssignedTo.HasValue ? Net.FindEnemy(prev.AssignedTo.Value) : null;
                if (watched != null) pp?.Stare(watched.transform);
                else pp?.ReleaseFrom(p != null ? p.thisPlayerModel : null, 0.8f);
                Faller.Drop(prev.Root, owner, prevId);
                FX.Particles(prevPos + Vector3.up, new Color(0.4f, 0.85f, 1f), 16, 2, 0.05f, 0.5f, 0, 0.5f);
            }

            var vp = vesselPos;
            if (newId >= 0 && puppets.TryGetValue((owner, newId), out var next) && next.Root != null)
            {
                // Starting from this point, the switch effects below are centred on the puppet
                // being taken over.
                vp = next.Root.transform.position; // Vessel appears at body.
                // The puppet is hidden at once when there is no player, when the local player
                // looks through their own eyes, or when the handoff will not start.
                if (p == null
                    || (p == JJK.Local && JJK.SeesThroughOwnEyes(p))
                    || !WakeHandoff.Begin(next.Root, p, vp, false))
                    next.Root.SetActive(false);
            }

            // Leaving the own body for a puppet leaves an empty body behind.
            if (prevId == -1 && newId >= 0 && p != null)
            {
                // An empty body left from before is destroyed first, so each owner keeps at most
                // one.
                if (vessels.TryGetValue(owner, out var spent)) FX.Destroy(spent);
                // Baked with the player's own materials and not as a puppet, so it slumps instead
                // of playing the spawn clip.
                var body = Bake(p, null);
                if (body != null)
                {
                    body.name = "JJK_EmptyBody";
                    body.transform.position = vesselPos;
                    body.transform.rotation = Quaternion.Euler(0, vesselRot, 0);
                    // Id -1 tells Faller this is the owner's empty body.
                    Faller.Drop(body, owner, -1);
                    var col = body.AddComponent<CapsuleCollider>();
                    col.center = Vector3.up;
                    col.height = 2;
                    col.radius = 0.35f;

                    var aura = new GameObject("Aura");
                    aura.transform.SetParent(body.transform, false);
                    aura.transform.localPosition = Vector3.up * 1.2f;
                    // The particles follow the aura object, so they stay with the body.
                    FX.Particles(aura.transform.position, new Color(0.4f, 0.85f, 1f), 0, 0.2f, 0.03f, 1.5f, 6, 0.5f, -0.1f, aura.transform, 5);
                    vessels[owner] = body;
                }
            }
            // Returning to the own body removes the empty one.
            if (newId < 0 && vessels.TryGetValue(owner, out var gone))
            {
                // The entry goes whether the body is handed off or destroyed.
                vessels.Remove(owner);
                // The body is destroyed outright whenever no handoff back into it can start.
                if (p == null
                    || (p == JJK.Local && JJK.SeesThroughOwnEyes(p))
                    || gone == null
                    || !WakeHandoff.Begin(gone, p, gone.transform.position, true))
                {
                    FX.Destroy(gone);
                }
            }

            if (p != null)
            {
                // Piloting any puppet makes the player wooden, and returning to their own body
                // restores their skin.
                if (newId >= 0) ApplyWood(p); else RestoreSkin(p);
                // The thread starts at the target point when prevId is -2, otherwise 1.2 units
                // above the previous position.
                FX.FlashLine(FX.Jagged(prevId == -2 ? vp : prevPos + Vector3.up * 1.2f, vp + Vector3.up * 1.2f, 10, 0.15f), 0.02f, new Color(0.5f, 0.9f, 1f), 0.6f);
                SoundBank.PlayAt("control_switch", vp);
                // A second, quieter switch sound plays at the previous position.
                SoundBank.PlayAt("control_switch", prevPos, 0.7f, 25);
            }
        }

        // Pilot skin: wood materials on every player renderer, remembering the originals.
        public static void ApplyWood(PlayerControllerB p)
        {
            // The voice is switched on every call, even when the player is already wooden.
            PuppetVoice.Set(p, true);
            if (!pilotEyes.ContainsKey(p))
            {
                // Eyes are attached only when a head bone is found and the attachment returns an
                // object.
                var head = Eyes.HeadBone(p);
                if (head != null)
                {
                    var eyes = Eyes.Attach(p, head, head, true);
                    if (eyes != null)
                    {
                        pilotEyes[p] = eyes;
                        if (p == JJK.Local) eyes.AddComponent<OwnEyes>().Pilot = p;
                    }
                }
            }
            // The full model, both LODs and the arms are covered, and a missing renderer is
            // skipped.
            foreach (var r in new Renderer[] { p.thisPlayerModel, p.thisPlayerModelLOD1, p.thisPlayerModelLOD2, p.thisPlayerModelArms })
            {
                if (r == null) continue;
                if (!originalMats.ContainsKey(r)) originalMats[r] = r.sharedMaterials;
                // Same slot count as the renderer, all wood; unlike Bake, an empty array stays
                // empty.
                var mats = new Material[r.sharedMaterials.Length];
                for (int i = 0; i < mats.Length; i++) mats[i] = WoodMat;
                r.sharedMaterials = mats;
            }
        }

        public static void RestoreSkin(PlayerControllerB p)
        {
            PuppetVoice.Set(p, false);
            // The eyes are destroyed and forgotten, so the next ApplyWood attaches new ones.
            if (pilotEyes.TryGetValue(p, out var eyes)) { FX.Destroy(eyes); pilotEyes.Remove(p); }
            foreach (var r in new Renderer[] { p.thisPlayerModel, p.thisPlayerModelLOD1, p.thisPlayerModelLOD2, p.thisPlayerModelArms })
            {
                if (r == null) continue;
                // Only recorded renderers are restored; removing the record lets the next
                // ApplyWood capture fresh originals.
                if (originalMats.TryGetValue(r, out var mats)) { r.sharedMaterials = mats; originalMats.Remove(r); }
            }
        }
        // Hit effects play on every client; only the owner applies the damage.
        public static void RemoteHit(int owner, int id, int force)
        {
            // The effects play only when the puppet and its object still exist here.
            var p = Get(owner, id);
            if (p?.Root != null)
            {
                FX.Particles(p.Root.transform.position + Vector3.up, new Color(0.45f, 0.3f, 0.15f), 14, 3, 0.08f, 0.6f, 0, 0.2f, 1f);
                SoundBank.PlayAt("puppet_hit", p.Root.transform.position, 0.8f, 20, UnityEngine.Random.Range(0.9f, 1.1f));
            }
            var local = JJK.Local;
            // Only the owning client applies damage: force*10 with force raised to at least 1, so
            // a force of 0 gives 10 and a force of 3 gives 30.
            if (local != null && (int)local.playerClientId == owner)
                PuppetTech.Current?.DamagePuppet(id, Mathf.Max(1, force) * 10);
        }

        // Sets a puppet onto an enemy: it stares at it and a thread flashes toward it.
        public static void Assign(int owner, int id, ulong enemyId)
        {
            // An unknown puppet is ignored completely, thread included.
            if (!puppets.TryGetValue((owner, id), out var p)) return;
            p.AssignedTo = enemyId;
            var enemy = Net.FindEnemy(enemyId);
            // Only a visible puppet turns to stare; a hidden, piloted one just records the
            // assignment.
            if (p.Root != null && p.Root.activeSelf && enemy != null)
                p.Root.GetComponent<PuppetPoser>()?.Stare(enemy.transform);
            // The thread starts from the puppet, else from the owner, else from the world origin.
            var origin = p.Root != null && p.Root.activeSelf ? p.Root.transform.position : (JJK.PlayerByIndex(owner)?.transform.position ?? Vector3.zero);
            {
                // Over where the thread is anchored, so it reads as reaching off his body.
                var from = origin + Vector3.up * 1.5f;
                if (enemy != null)
                    FX.FlashLine(FX.Jagged(from, enemy.transform.position + Vector3.up * 1.5f, 8, 0.1f), 0.015f, Eyes.Green, 0.6f);
            }
        }

        public static void TickAssignments()
        {
            // Only fields of the views change here, never the dictionary itself.
            foreach (var p in puppets.Values)
            {
                if (!p.AssignedTo.HasValue) continue;
                var e = Net.FindEnemy(p.AssignedTo.Value);
                // The assignment is kept only while the enemy is found and not dead.
                if (e != null && !e.isEnemyDead) continue;
                p.AssignedTo = null;
                // A hidden puppet just loses its assignment without animating.
                if (p.Root != null && p.Root.activeSelf)
                    p.Root.GetComponent<PuppetPoser>()?.StandThenSlump(0.8f);
            }
        }

        public static void Validate()
        {
            // The keys are copied first because Despawn removes entries during the loop.
            foreach (var k in puppets.Keys.ToList())
            {
                var p = JJK.PlayerByIndex(k.Item1);
                // Reads as a missing player, or one that is neither controlled nor dead.
                if (p == null || !p.isPlayerControlled && !p.isPlayerDead) Despawn(k.Item1, k.Item2, (byte)PuppetGoneReason.Despawn);
            }
            foreach (var k in vessels.Keys.ToList())
            {
                var p = JJK.PlayerByIndex(k);
                if (p == null || !p.isPlayerControlled && !p.isPlayerDead)
                { FX.Destroy(vessels[k]); vessels.Remove(k); if (p != null) RestoreSkin(p); }
            }
        }

        public static void Clear()
        {
            // Every object goes without effects, unlike Despawn.
            foreach (var p in puppets.Values) FX.Destroy(p.Root);
            puppets.Clear();
            foreach (var v in vessels.Values) FX.Destroy(v);
            vessels.Clear();
            // Materials are restored only on renderers that still exist.
            foreach (var kv in originalMats) if (kv.Key != null) kv.Key.sharedMaterials = kv.Value;
            originalMats.Clear();
            foreach (var kv in pilotEyes) FX.Destroy(kv.Value);
            pilotEyes.Clear();
        }
    }
}
