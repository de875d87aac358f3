/*
 * Loads sound clips from disk and plays them through pooled, one-shot or looping sources; moves
 * the local player, enemies and items; picks crosshair targets; and runs host-side enemy kills,
 * ally spawns and a timed blast. SoundBank.LoadAll must fill its name-keyed clip table before any
 * Play call can find a clip, since every player returns early on an unknown name. WorldOps and
 * ServerOps share the current round's singletons, and ServerOps reports each host action to
 * clients through Net messages. PurpleTimer uses WorldOps.AliveEnemies and KillEnemy to clear
 * indoor creatures, then despawns the remaining bodies after a short wait.
 */
using BepInEx.Configuration;
using GameNetcodeStuff;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Random = UnityEngine.Random;

namespace JujutsuCompany
{
    public static class SoundBank
    {
        /// <summary>
        /// Keys ignore case and are file names without extension, so a later file with the same
        /// name replaces an earlier clip.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> clips = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One list of reusable sources per clip name, used only by PlayPooled; poolRoot parents
        /// them and is kept across scene loads.
        /// </summary>
        private static readonly Dictionary<string, List<AudioSource>> pools = new();
        private static GameObject poolRoot;

        public static void LoadAll()
        {
            // Clearing first lets a second call rebuild the table from disk rather than add to it.
            clips.Clear();
            string root = Path.Combine(Plugin.PluginDir!, "Sounds");
            if (!Directory.Exists(root))
            {
                Plugin.Log.LogWarning("Sounds folder missing: " + root);
                return;
            }
            // Load order sets precedence: the base folder first, then Alternative when the option
            // is on, then Custom, each replacing same-named clips.
            foreach (string f in Directory.GetFiles(root, "*.wav"))
                LoadWav(f);
            string alt = Path.Combine(root, "Alternative");
            if (Cfg.AlternativeSounds != null && Cfg.AlternativeSounds.Value && Directory.Exists(alt))
                foreach (string f in Directory.GetFiles(alt, "*.wav"))
                    LoadWav(f);
            string custom = Path.Combine(root, "Custom");
            if (Directory.Exists(custom))
            {
                foreach (string f in Directory.GetFiles(custom, "*.wav")) LoadWav(f);
                // Compressed files go through LoadCompressed, which stores each clip only after
                // its web request finishes.
                foreach (string f in Directory.GetFiles(custom, "*.ogg")) CoroutineHost.Run(LoadCompressed(f));
                foreach (string f in Directory.GetFiles(custom, "*.mp3")) CoroutineHost.Run(LoadCompressed(f));
            }
            Plugin.Log.LogInfo($"Loaded {clips.Count} JJK sounds.");
        }

        private static void LoadWav(string path)
        {
            try
            {
                // A null result, meaning no data chunk was found, leaves the table unchanged; a
                // malformed file throws, and the warning below skips it.
                AudioClip c = ParseWav(File.ReadAllBytes(path), Path.GetFileNameWithoutExtension(path));
                if (c != null) clips[c.name] = c;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Bad wav " + path + ": " + e.Message); }
        }

        private static IEnumerator LoadCompressed(string path)
        {
            // Anything not ending in .mp3 is decoded as Ogg Vorbis; backslashes become forward
            // slashes to form the file URL.
            var type = path.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase)
                ? AudioType.MPEG : AudioType.OGGVORBIS;
            using (var req = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip("file:///" + path.Replace('\\', '/'), type))
            {
                yield return req.SendWebRequest();
                // A failed request is logged and skipped; the using block disposes the request on
                // both paths.
                if (req.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogWarning("Could not load " + path);
                    yield break;
                }
                AudioClip c = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(req);
                c.name = Path.GetFileNameWithoutExtension(path);
                clips[c.name] = c;
            }
        }

        private static AudioClip ParseWav(byte[] b, string name)
        {
            // Skips the 12-byte RIFF header (the "RIFF" tag, total size and "WAVE" tag) to reach
            // the first chunk, each chunk being a 4-byte id followed by a 4-byte size.
            int p = 12;
            // These defaults stand if no "fmt " chunk comes before "data". Format 1 is integer PCM,
            // 3 is IEEE float.
            int channels = 1, rate = 44100, bits = 16, format = 1;
            while (p + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, p, 4);
                int size = BitConverter.ToInt32(b, p + 4);
                if (id == "fmt ")
                {
                    // Offsets count from the chunk header, so +8, +10, +12 and +22 are bytes 0, 2, 4
                    // and 14 of the fmt body. An extensible format (0xFFFE) keeps the real tag at
                    // the start of its sub-format, byte 24 of the body.
                    format = BitConverter.ToUInt16(b, p + 8);
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(b, p + 32);
                    channels = BitConverter.ToInt16(b, p + 10);
                    rate = BitConverter.ToInt32(b, p + 12);
                    bits = BitConverter.ToInt16(b, p + 22);
                }
                else if (id == "data")
                {
                    int start = p + 8;
                    // Clamps the declared size to the bytes actually present, so a truncated file
                    // yields a shorter clip instead of reading past the array.
                    size = Math.Min(size, b.Length - start);
                    int bytesPer = bits / 8;
                    // Counts samples over all channels: 4000 data bytes of 16-bit stereo give 2000
                    // samples, which become 1000 frames below.
                    int samples = size / bytesPer;
                    float[] s = new float[samples];
                    for (int i = 0; i < samples; i++)
                    {
                        int o = start + i * bytesPer;
                        // 8-bit samples are unsigned around 128. 24-bit bytes are packed into the
                        // top of an int and shifted back by 8 so the sign carries: bytes 00 00 80
                        // become -8388608, which is -1.0. 32-bit float samples are taken as they are.
                        // Any other depth is read as 16-bit.
                        s[i] = bits switch
                        {
                            8 => (b[o] - 128) / 128f,
                            24 => (((b[o] << 8) | (b[o + 1] << 16) | (b[o + 2] << 24)) >> 8) / 8388608f,
                            32 when format == 3 => BitConverter.ToSingle(b, o),
                            32 => BitConverter.ToInt32(b, o) / 2147483648f,
                            _ => BitConverter.ToInt16(b, o) / 32768f
                        };
                    }
                    // Clip length is given per channel, so the interleaved sample count is divided
                    // by the channel count; false means the clip is not streamed.
                    AudioClip c = AudioClip.Create(name, samples / channels, channels, rate, false);
                    c.SetData(s, 0);
                    return c;
                }
                // Chunks are padded to an even length, so a 9-byte chunk advances p by 8 + 9 + 1 =
                // 18.
                p += 8 + size + (size & 1);
            }
            // Reached only when no data chunk exists; LoadWav then stores nothing.
            return null;
        }

        public static AudioClip Get(string name) => clips.TryGetValue(name, out AudioClip c) ? c : null;

        private static AudioMixerGroup Group3D()
        {
            // Routes 3D sounds through the local player's movement mixer group; with no local
            // player it returns null, and Unity then sends the source straight to the listener.
            PlayerControllerB me = JJK.Local;
            return me != null && me.movementAudio != null ? me.movementAudio.outputAudioMixerGroup : null;
        }
        private static AudioMixerGroup Group2D()
        {
            // Prefers the HUD's UI mixer group and falls back to the 3D group when the HUD or its
            // source is missing.
            return HUDManager.Instance != null && HUDManager.Instance.UIAudio != null
                ? HUDManager.Instance.UIAudio.outputAudioMixerGroup : Group3D();
        }

        /// <summary>Plays a 2D (non-spatial) sound with no pooling.</summary>
        public static AudioSource Play2D(string name, float volume = 1f, float pitch = 1f)
        {
            AudioClip c = Get(name);
            if (c == null) return null;
            GameObject go = new GameObject("JJK_SFX2D_" + name);
            AudioSource src = go.AddComponent<AudioSource>();
            src.outputAudioMixerGroup = Group2D();
            src.spatialBlend = 0f;
            // Scales by the configured master volume and clamps to 0..1, so 0.8 at a master of 1.5
            // plays at 1.0.
            src.volume = Mathf.Clamp01(volume * Cfg.MasterVolume.Value);
            src.pitch = pitch;
            src.clip = c;
            src.Play();
            // Lifetime is the clip length divided by pitch plus 0.2 s, with pitch floored at 0.1:
            // a 2 s clip at pitch 2 is destroyed after 1.2 s.
            UnityEngine.Object.Destroy(go, c.length / Mathf.Max(0.1f, pitch) + 0.2f);
            return src;
        }

        /// <summary>Play a frequently-triggered sound from a small pool without GameObject churn.</summary>
        public static void PlayPooled(string name, Vector3 pos, float volume, float maxDistance, float pitch, int voices)
        {
            AudioClip c = Get(name);
            if (c == null) return;
            if (poolRoot == null) { poolRoot = new GameObject("JJK_SoundPool"); UnityEngine.Object.DontDestroyOnLoad(poolRoot); }
            if (!pools.TryGetValue(name, out List<AudioSource> list)) pools[name] = list = new List<AudioSource>();
            // Drops sources whose objects were destroyed before looking for an idle one.
            list.RemoveAll(s => s == null);
            AudioSource src = null;
            // Reuses the first source that has finished playing.
            foreach (AudioSource s in list) if (!s.isPlaying) { src = s; break; }
            // Grows the pool only up to the voices limit.
            if (src == null && list.Count < voices)
            {
                GameObject go = new GameObject("JJK_Pooled_" + name);
                go.transform.SetParent(poolRoot.transform, false);
                src = go.AddComponent<AudioSource>();
                list.Add(src);
            }
            if (src == null)
            {
                // With every voice busy, steals the source furthest into its playback; if voices
                // is 0 or less and the list is empty, src stays null and nothing plays.
                float oldest = -1f;
                foreach (AudioSource s in list) if (s.time > oldest) { oldest = s.time; src = s; }
            }
            if (src == null) return;
            // Stopping first makes a stolen or reused source restart from the beginning at the new
            // position.
            src.Stop();
            src.transform.position = pos;
            Configure(src, c, volume, maxDistance, pitch);
            src.Play();
        }

        public static AudioSource PlayAt(string name, Vector3 pos, float volume = 1f, float maxDistance = 40f,
            float pitch = 1f, Transform follow = null)
        {
            AudioClip c = Get(name);
            if (c == null) return null;
            GameObject go = new GameObject("JJK_SFX_" + name);
            // The source is parented without keeping world position, then placed at pos in world
            // space, so it starts at pos and moves with follow afterwards.
            if (follow != null) go.transform.SetParent(follow, false);
            go.transform.position = pos;
            AudioSource src = go.AddComponent<AudioSource>();
            Configure(src, c, volume, maxDistance, pitch);
            src.Play();
            UnityEngine.Object.Destroy(go, c.length / Mathf.Max(0.1f, pitch) + 0.2f);
            return src;
        }

        /// <summary>
        /// Not scheduled for destruction: the caller must stop or destroy it, though it also goes
        /// when parent is destroyed.
        /// </summary>
        public static AudioSource Loop(string name, Transform parent, float volume = 1f, float maxDistance = 40f, float pitch = 1f)
        {
            AudioClip c = Get(name);
            if (c == null) return null;
            GameObject go = new GameObject("JJK_Loop_" + name);
            go.transform.SetParent(parent, false);
            AudioSource src = go.AddComponent<AudioSource>();
            Configure(src, c, volume, maxDistance, pitch);
            src.loop = true;
            src.Play();
            return src;
        }

        private static AudioSource Configure(AudioSource src, AudioClip clip, float volume, float maxDistance, float pitch)
        {
            src.outputAudioMixerGroup = Group3D();
            src.clip = clip;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            // Minimum distance is 20% of the maximum, capped at 3: 40 gives 3, 10 gives 2; volume
            // falls linearly between them and Doppler shift is off.
            src.minDistance = Mathf.Min(3f, maxDistance * 0.2f);
            src.maxDistance = maxDistance;
            src.dopplerLevel = 0f;
            src.volume = Mathf.Clamp01(volume * Cfg.MasterVolume.Value);
            src.pitch = pitch;
            return src;
        }
    }

    public static class WorldOps
    {
        /// <summary>
        /// Treats any point below a height of -80 as interior; MoveItemLocal sets an item's
        /// isInFactory from this test.
        /// </summary>
        public static bool IsInsidePos(Vector3 p) => p.y < -80f;

        public static bool InShip(Vector3 p)
        {
            StartOfRound s = StartOfRound.Instance;
            return s != null && s.shipInnerRoomBounds != null && s.shipInnerRoomBounds.bounds.Contains(p);
        }

        /// <summary>
        /// No-op with no local player or a dead one; passing rotY sets the rotation flag and angle,
        /// while ship flags follow the ship room bounds at the destination.
        /// </summary>
        public static void TeleportLocalPlayer(Vector3 pos, bool inside, float? rotY = null)
        {
            PlayerControllerB me = JJK.Local;
            if (me == null || me.isPlayerDead) return;
            me.TeleportPlayer(pos, rotY.HasValue, rotY ?? 0f, false, true);
            bool ship = InShip(pos);
            me.isInElevator = ship;
            me.isInHangarShipRoom = ship;
            // The interior flag, reverb and network message are changed only when the state
            // actually flips.
            if (me.isInsideFactory != inside)
            {
                me.isInsideFactory = inside;
                ApplyAreaAudio(me, inside);
                // Message layout is an op byte, the client id as an int, then the bool; the reader
                // must take fields in this order.
                Net.Fx(w => { w.Write((byte)FxOp.SetInside); w.Write((int)me.playerClientId); w.Write(inside); });
            }
        }

        /// <summary>Make reverb/audio match interior state for the given player so indoor/outdoor sounds vanish when flickered.</summary>
        public static void ApplyAreaAudio(PlayerControllerB p, bool inside)
        {
            try
            {
                AudioReverbPresets presets = UnityEngine.Object.FindObjectOfType<AudioReverbPresets>();
                if (presets == null || presets.audioPresets == null) return;
                EntranceTeleport[] all = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
                foreach (EntranceTeleport ent in all)
                {
                    // Takes the first entrance whose side matches inside and has a valid, non-null
                    // preset, applies it and stops; any exception is logged.
                    if (ent.isEntranceToBuilding != inside) continue;
                    int idx = ent.audioReverbPreset;
                    if (idx >= 0 && idx < presets.audioPresets.Length && presets.audioPresets[idx] != null)
                    {
                        presets.audioPresets[idx].ChangeAudioReverbForPlayer(p);
                        break;
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Area audio switch failed: " + e.Message); }
        }

        public static void TeleportEnemyLocal(EnemyAI e, Vector3 pos)
        {
            if (e == null || e.isEnemyDead) return;
            // Only the owner warps its NavMeshAgent, snapped to the navmesh within 4 units; other
            // peers just set the transform and serverPosition.
            if (e.IsOwner && e.agent != null && e.agent.enabled)
            {
                if (NavMesh.SamplePosition(pos, out NavMeshHit hit, 4f, NavMesh.AllAreas)) pos = hit.position;
                e.agent.Warp(pos);
            }
            e.transform.position = pos;
            e.serverPosition = pos;
        }

        public static void MoveItemLocal(GrabbableObject item, Vector3 pos)
        {
            // Held items, by a player or an enemy, are left alone.
            if (item == null || item.isHeld || item.isHeldByEnemy) return;
            StartOfRound s = StartOfRound.Instance;
            bool ship = InShip(pos);
            // Items landing in the ship are parented to the elevator, others to the props
            // container; reparenting keeps their world position.
            Transform parent = ship ? s.elevatorTransform : s.propsContainer;
            item.transform.SetParent(parent, true);
            item.transform.position = pos + Vector3.up * 0.4f;
            item.isInShipRoom = ship;
            item.isInElevator = ship;
            item.isInFactory = IsInsidePos(pos);
            // Places the item 0.4 above pos and finds the floor from 0.5 above it; start and
            // target fall positions are stored in the parent's local space.
            Vector3 floor = item.GetItemFloorPosition(pos + Vector3.up * 0.5f);
            item.startFallingPosition = parent.InverseTransformPoint(item.transform.position);
            item.targetFloorPosition = parent.InverseTransformPoint(floor);
            item.fallTime = 0f;
            item.hasHitGround = false;
            item.reachedFloorTarget = false;
        }

        /// <summary>Find the closest enemy/player/item along the local player's crosshair within range.</summary>
        public static Component LookTarget(PlayerControllerB me, float range, float maxAngle,
            bool enemies, bool players, bool items, out Vector3 point)
        {
            // Scores every candidate that passes range, aim and line-of-sight checks and returns
            // the lowest score, with its centre as point.
            Vector3 bestPoint = Vector3.zero;
            Transform cam = me.gameplayCamera.transform;
            Component best = null;
            float bestScore = float.MaxValue;
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;

            void Consider(Component c, Vector3 center)
            {
                Vector3 da = center - cam.position;
                float d = da.magnitude;
                // Rejects targets beyond range and those within 0.3 m, where the camera is
                // practically inside them.
                if (d > range || d < 0.3f) return;
                float ang = Vector3.Angle(cam.forward, da);
                float perpMetres = Mathf.Sin(ang * Mathf.Deg2Rad) * d;
                // Either inside the view cone, or centred on the crosshair (covers close targets that are off-screen).
                if (ang > maxAngle && perpMetres > 0.9f) return;
                // The line stops 0.6 m short of the centre; a blocking hit still counts as clear
                // if it belongs to the target or lands within 1.3 m of the centre.
                if (Physics.Linecast(cam.position, center - da.normalized * 0.6f, out RaycastHit hit, mask, QueryTriggerInteraction.Ignore))
                {
                    bool isTarget = hit.collider.transform.IsChildOf(c.transform) || Vector3.Distance(hit.point, center) < 1.3f;
                    if (!isTarget) return;
                }
                // Angle dominates: each degree equals 20 m, so 2° at 40 m (4.0) beats 5° at 10 m
                // (5.5).
                float score = ang + d * 0.05f;
                if (score < bestScore) { bestScore = score; best = c; bestPoint = center; }
            }

            if (enemies && RoundManager.Instance != null)
                foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies)
                {
                    if (e == null || e.isEnemyDead) continue;
                    Consider(e, EnemyCenter(e));
                }
            if (players)
                foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
                {
                    if (p == null || p == me || !p.isPlayerControlled || p.isPlayerDead) continue;
                    Consider(p, p.transform.position + Vector3.up * 1.1f);
                }
            if (items)
            {
                // Items come from a scene-wide search on each call.
                GrabbableObject[] all = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
                foreach (GrabbableObject it in all)
                {
                    if (it == null || it.isHeld || it.isHeldByEnemy || !it.grabbable) continue;
                    Consider(it, it.transform.position);
                }
            }
            // With no candidate, point is zero and the result is null.
            point = bestPoint;
            return best;
        }

        public static Vector3 EnemyCenter(EnemyAI e)
        {
            // Uses the midpoint between root and eye, or 1 m above the root when the enemy has no
            // eye.
            return e.eye != null ? Vector3.Lerp(e.transform.position, e.eye.position, 0.5f) : e.transform.position + Vector3.up;
        }

        public static IEnumerable<EnemyAI> AliveEnemies()
        {
            if (RoundManager.Instance == null) yield break;
            foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies)
                if (e != null && !e.isEnemyDead && e.gameObject.activeInHierarchy) yield return e;
        }

        public static Vector3 GroundInFront(PlayerControllerB me, float dist)
        {
            Vector3 fwd = me.transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            Vector3 origin = me.transform.position + Vector3.up * 1.2f;
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            // A wall ahead shortens the distance to 0.5 m before it, but never below 0.6: with
            // dist 5, a wall at 2 gives 1.5 and a wall at 0.8 gives 0.6.
            if (Physics.Raycast(origin, fwd, out RaycastHit wall, dist, mask, QueryTriggerInteraction.Ignore))
                dist = Mathf.Max(0.6f, wall.distance - 0.5f);
            Vector3 probe = origin + fwd * dist;
            // Probes 6 m downward from chest height; with no ground hit it falls back to the
            // flattened forward point at foot level.
            if (Physics.Raycast(probe, Vector3.down, out RaycastHit hit, 6f, mask, QueryTriggerInteraction.Ignore))
                return hit.point;
            return me.transform.position + fwd * dist;
        }
    }

    public static class ServerOps
    {
        /// <summary>
        /// Killable enemies die through the client RPC; unkillable ones are despawned only when the
        /// flag is set and the object is spawned, otherwise nothing happens.
        /// </summary>
        public static void KillEnemy(EnemyAI e, bool obliterateUnkillable)
        {
            if (e == null || e.isEnemyDead) return;
            if (e.enemyType != null && e.enemyType.canDie)
            {
                e.KillEnemyClientRpc(false);
                return;
            }
            if (obliterateUnkillable && e.NetworkObject != null && e.NetworkObject.IsSpawned)
                RoundManager.Instance.DespawnEnemyOnServer(e.NetworkObject);
        }

        /// <summary>
        /// Matches the exact enemyName in the current level's indoor, outdoor and daytime lists
        /// first, then in every loaded EnemyType that has a prefab.
        /// </summary>
        public static EnemyType FindEnemyType(string name)
        {
            SelectableLevel lvl = RoundManager.Instance != null ? RoundManager.Instance.currentLevel : null;
            if (lvl != null)
                foreach (List<SpawnableEnemyWithRarity> list in new[] { lvl.Enemies, lvl.OutsideEnemies, lvl.DaytimeEnemies })
                {
                    if (list == null) continue;
                    foreach (SpawnableEnemyWithRarity sp in list)
                        if (sp != null && sp.enemyType != null && sp.enemyType.enemyName == name)
                            return sp.enemyType;
                }
            EnemyType[] all = Resources.FindObjectsOfTypeAll<EnemyType>();
            return all.FirstOrDefault(t => t != null && t.enemyName == name && t.enemyPrefab != null);
        }

        public static void SpawnAlly(string name, Vector3 pos, float rotY, int ownerIdx, float speed = 0f)
        {
            EnemyType type = FindEnemyType(name);
            if (type == null || type.enemyPrefab == null)
            {
                Plugin.Log.LogWarning("Can't find enemy type " + name);
                return;
            }
            // Snaps to the navmesh within 5 units when possible; otherwise spawns at the raw
            // position.
            if (NavMesh.SamplePosition(pos, out NavMeshHit hit, 5f, NavMesh.AllAreas))
                pos = hit.position;
            NetworkObjectReference obj = RoundManager.Instance.SpawnEnemyGameObject(pos, rotY, 0, type);
            if (obj.TryGet(out NetworkObject no))
            {
                ulong id = no.NetworkObjectId;
                // Speeds of 0.05 or less are not recorded; clients receive the network id and
                // owner index to mark the ally.
                if (speed > 0.05f) AllyRegistry.CapturedSpeed[id] = speed;
                Net.ToClients(COp.AllyMark, w => { w.Write(id); w.Write(ownerIdx); });
            }
        }

        /// <summary>
        /// After the wait, re-checks that the enemy still exists and is spawned before despawning
        /// it.
        /// </summary>
        public static IEnumerator DespawnLater(EnemyAI e, float delay)
        {
            yield return new WaitForSeconds(delay);
            if (e != null && e.NetworkObject != null && e.NetworkObject.IsSpawned)
            {
                try { RoundManager.Instance.DespawnEnemyOnServer(e.NetworkObject); }
                catch (Exception ex) { Plugin.Log.LogWarning("Despawn failed: " + ex.Message); }
            }
        }

        public static void StartPurple(Vector3 pos, Vector3 dir, int caster)
        {
            float fuse = Cfg.PurpleFuse.Value;
            Net.ToClients(COp.PurpleCast, w => { w.WriteV3(pos); w.WriteV3(dir); w.Write(caster); w.Write(fuse); });
            // The host waits the form time plus the fuse sent to clients; without a Runner
            // instance no timer starts and nothing detonates here.
            if (Runner.Instance != null) Runner.Instance.StartCoroutine(PurpleTimer(pos, HollowPurpleFx.FormTime + fuse));
        }

        private static IEnumerator PurpleTimer(Vector3 pos, float delay)
        {
            yield return new WaitForSeconds(delay);
            // Sets the spawn block window before announcing detonation, so it is already active
            // when clients react.
            PurpleAftermath.SpawnBlockUntil = Time.time + Cfg.PurpleAftermath.Value;
            Net.ToClients(COp.PurpleDetonate, w => w.WriteV3(pos));
            List<EnemyAI> husks = new List<EnemyAI>();
            // Walks a copy, so any change to the spawned list during killing leaves the loop
            // intact; only enemies not flagged as outside are hit.
            foreach (EnemyAI e in WorldOps.AliveEnemies().ToList())
            {
                if (!e.isOutside)
                {
                    KillEnemy(e, Cfg.PurpleKillsUnkillable.Value);
                    // Queues killable enemies without a charred body for despawn; unkillable ones
                    // were already despawned by KillEnemy when the option is on.
                    if (!Charred.HasBody(e) && e.enemyType != null && e.enemyType.canDie) husks.Add(e);
                }
            }
            // Charred remnants (indoor creatures only) persist a while.
            yield return new WaitForSeconds(1.3f);
            // Each queued body is re-checked because it may have been destroyed or despawned
            // during the 1.3 s wait.
            foreach (EnemyAI e in husks)
                if (e != null && e.NetworkObject != null && e.NetworkObject.IsSpawned)
                    try { RoundManager.Instance.DespawnEnemyOnServer(e.NetworkObject); }
                    catch (Exception ex) { Plugin.Log.LogWarning("Despawn after nuke failed: " + ex.Message); }
        }
    }
}
