/*
 * Decodes one effect message and replays it on this machine: the first byte selects an FxOp, then
 * that case reads its fields from the same stream and hands them to the matching Visuals,
 * registry, stash, pose or sound call. Fields carry no tags or lengths, so each case must read
 * exactly the types and order the sender wrote, and one wrong read shifts every later value.
 * Player indices become players through JJK.PlayerByIndex and enemy ids become enemies through
 * Net.FindEnemy, and several cases skip their work when such a lookup returns null.
 */
using System.IO;
using UnityEngine;

namespace JujutsuCompany
{
    /// <summary>
    /// Decodes effect broadcasts and plays the matching visuals and audio locally.
    /// </summary>
    public static class FxHandler
    {
        public static void Handle(byte[] data, bool local)
        {
            // The reader owns the stream and is disposed when Handle returns. If data ends before
            // a case has read all its fields, BinaryReader throws EndOfStreamException out of
            // Handle, and the work after that read does not run.
            using var br = new BinaryReader(new MemoryStream(data));
            FxOp op = (FxOp)br.ReadByte();
            // An op value with no case here matches nothing, so the message is ignored after its
            // first byte.
            switch (op)
            {
                case FxOp.Awaken:
                {
                    var p = JJK.PlayerByIndex(br.ReadInt32());
                    var grade = (Grade)br.ReadByte();
                    if (p != null) Visuals.Awaken(p, grade);
                    break;
                }
                case FxOp.SetInside:
                {
                    var p = JJK.PlayerByIndex(br.ReadInt32());
                    bool inside = br.ReadBoolean();
                    // Only other players are updated here. The flag and area audio are left alone
                    // when the player is JJK.Local, and nothing happens if the index matches no
                    // player.
                    if (p != null && p != JJK.Local)
                    {
                        p.isInsideFactory = inside;
                        WorldOps.ApplyAreaAudio(p, inside);
                    }
                    break;
                }
                case FxOp.InfinityState:
                {
                    int pid = br.ReadInt32();
                    bool active = br.ReadBoolean();
                    // The raw index goes to the registry without a player lookup, so the state is
                    // recorded even when no player currently has that index.
                    InfinityRegistry.Set(pid, active);
                    break;
                }
                case FxOp.InfinityRipple:
                {
                    var pos = br.ReadV3();
                    var dir = br.ReadV3();
                    float radius = br.ReadSingle();
                    // Here the player index comes last, after the radius; every other case that
                    // carries one reads it first.
                    int pid = br.ReadInt32();
                    Visuals.InfinityRipple(pos, dir, radius, pid);
                    break;
                }
                case FxOp.Slash:
                {
                    var center = br.ReadV3();
                    var dir = br.ReadV3();
                    float length = br.ReadSingle();
                    bool hit = br.ReadBoolean();
                    bool scar = br.ReadBoolean();
                    // The normal follows the two flags and is read even when hit is false, so the
                    // sender has to write it every time.
                    var normal = br.ReadV3();
                    Visuals.Slash(center, dir, length, hit, scar, normal);
                    break;
                }
                case FxOp.Clap:
                {
                    int pid = br.ReadInt32();
                    var from = br.ReadV3();
                    var to = br.ReadV3();
                    Visuals.Clap(pid, from, to);
                    break;
                }
                case FxOp.CounterStance:
                    // C# evaluates arguments left to right, so the player index is read before the
                    // float. Swapping the two calls would swap the bytes they consume.
                    Visuals.CounterStance(br.ReadInt32(), br.ReadSingle());
                    break;
                case FxOp.BlackFlashWindup:
                {
                    int pid = br.ReadInt32();
                    // The target id is read between the index and the float. An id that matches no
                    // enemy yields null, and that null is still passed on.
                    var target = Net.FindEnemy(br.ReadUInt64());
                    Visuals.BlackFlashWindup(pid, target, br.ReadSingle());
                    break;
                }
                case FxOp.DomainHit:
                {
                    var at = br.ReadV3();
                    Visuals.DomainHit(at);
                    break;
                }
                case FxOp.BlackFlash:
                {
                    int pid = br.ReadInt32();
                    var at = br.ReadV3();
                    // The victim id is read before any effect runs, so the whole message is
                    // consumed even when the enemy is gone.
                    var victim = Net.FindEnemy(br.ReadUInt64());
                    Visuals.BlackFlash(pid, at);
                    if (victim != null)
                    {
                        // Any BlackFlashHold on the victim is ended first. Without that component
                        // the call is skipped.
                        victim.GetComponent<BlackFlashHold>()?.End();
                        var attacker = JJK.PlayerByIndex(pid);
                        // Victims with a body are knocked back away from the attacker's position,
                        // or away from the hit point when the index matches no player. All other
                        // victims melt away instead.
                        if (Charred.HasBody(victim))
                            BlackFlashKnockback.Begin(victim, attacker != null ? attacker.transform.position : at);
                        else
                            MeltAway.Begin(victim);
                    }
                    break;
                }
                case FxOp.DismantleCast:
                {
                    var from = br.ReadV3();
                    bool flurry = br.ReadBoolean();
                    // The flurry flag only picks the sound key. The last argument is drawn fresh
                    // between 0.95 and 1.05 on each cast.
                    SoundBank.PlayAt(flurry ? "flurry" : "dismantle", from, 1.0f, 45f, Random.Range(0.95f, 1.05f));
                    break;
                }
                case FxOp.DomainStart:
                {
                    int pid = br.ReadInt32();
                    var center = br.ReadV3();
                    float rotY = br.ReadSingle();
                    float radius = br.ReadSingle();
                    float duration = br.ReadSingle();
                    // ArmPoser.For returns null for a missing player, so the hand sign is skipped
                    // but the domain still starts. The sign uses its default 1.3 second hold.
                    ArmPoser.ShrineSign(JJK.PlayerByIndex(pid));
                    DomainRegistry.Start(pid, center, rotY, radius, duration);
                    break;
                }
                case FxOp.PuppetSpawn:
                {
                    int owner = br.ReadInt32();
                    int id = br.ReadInt32();
                    var pos = br.ReadV3();
                    float rotY = br.ReadSingle();
                    int hp = br.ReadInt32();
                    bool inside = br.ReadBoolean();
                    PuppetRegistry.Spawn(owner, id, pos, rotY, hp, inside);
                    break;
                }
                case FxOp.PuppetDespawn:
                {
                    int owner = br.ReadInt32();
                    int id = br.ReadInt32();
                    byte reason = br.ReadByte();
                    PuppetRegistry.Despawn(owner, id, reason);
                    break;
                }
                case FxOp.PuppetControl:
                {
                    int owner = br.ReadInt32();
                    int newId = br.ReadInt32();
                    // After the owner and the two ids, the fields come in this order: the previous
                    // id's position, rotation and inside flag, then the vessel's position and
                    // rotation.
                    int prevId = br.ReadInt32();
                    var prevPos = br.ReadV3();
                    float prevRot = br.ReadSingle();
                    bool prevInside = br.ReadBoolean();
                    var vesselPos = br.ReadV3();
                    float vesselRot = br.ReadSingle();
                    PuppetRegistry.Control(owner, newId, prevId, prevPos, prevRot, prevInside, vesselPos, vesselRot);
                    break;
                }
                case FxOp.PuppetAssign:
                {
                    int owner = br.ReadInt32();
                    int id = br.ReadInt32();
                    ulong enemyId = br.ReadUInt64();
                    PuppetRegistry.Assign(owner, id, enemyId);
                    break;
                }
                case FxOp.PuppetHit:
                {
                    int owner = br.ReadInt32();
                    int id = br.ReadInt32();
                    int force = br.ReadInt32();
                    PuppetRegistry.RemoteHit(owner, id, force);
                    break;
                }
                case FxOp.CaptureBegin:
                {
                    int pid = br.ReadInt32();
                    ulong target = br.ReadUInt64();
                    float duration = br.ReadSingle();
                    Visuals.CaptureBegin(pid, target, duration);
                    break;
                }
                case FxOp.CaptureEnd:
                {
                    int pid = br.ReadInt32();
                    bool success = br.ReadBoolean();
                    var at = br.ReadV3();
                    Visuals.CaptureEnd(pid, success, at);
                    break;
                }
                case FxOp.ReleaseSpirit:
                    Visuals.ReleaseSpirit(br.ReadV3());
                    break;
                case FxOp.AllyAttack:
                {
                    var from = br.ReadV3();
                    var to = br.ReadV3();
                    Visuals.AllyAttack(from, to);
                    break;
                }
                case FxOp.BodyStash:
                {
                    int pid = br.ReadInt32();
                    int currentSlot = br.ReadInt32();
                    float weight = br.ReadSingle();
                    bool helmet = br.ReadBoolean();
                    // The slot count comes before the per-slot records. With the check below, a
                    // negative or oversized count ends the case before any slot is read or OnStash
                    // is called.
                    int n = br.ReadInt32();
                    // Each slot takes at least one byte, so the count can never exceed what is left to read.
                    if (n < 0 || n > br.BaseStream.Length - br.BaseStream.Position) break;
                    var slots = new GrabbableObject[n];
                    // Each slot starts with a presence flag and carries an item id only when the
                    // flag is set, so empty slots stay null in the array. For example, the bytes
                    // true, id, false give slot 0 the found item and slot 1 null.
                    for (int i = 0; i < n; i++)
                        if (br.ReadBoolean()) slots[i] = BodyStash.FindItem(br.ReadUInt64());
                    // A final optional item uses the same flag-then-id layout and becomes null
                    // when absent.
                    GrabbableObject only = br.ReadBoolean() ? BodyStash.FindItem(br.ReadUInt64()) : null;
                    BodyStash.OnStash(pid, currentSlot, weight, helmet, slots, only);
                    break;
                }
                case FxOp.BodyUnstash:
                    BodyStash.OnUnstash(br.ReadInt32());
                    break;
                case FxOp.BodyRelease:
                {
                    int pid = br.ReadInt32();
                    var at = br.ReadV3();
                    BodyStash.OnRelease(pid, at);
                    break;
                }
                case FxOp.BodyDrop:
                {
                    var p = JJK.PlayerByIndex(br.ReadInt32());
                    if (p != null) BodyInventory.DropLocalCopy(p);
                    break;
                }
                case FxOp.AggroTransfer:
                {
                    int owner = br.ReadInt32(), puppetId = br.ReadInt32();
                    int n = br.ReadInt32();
                    // The count is followed by that many enemy ids. Each id is read even when it
                    // matches no enemy, and nothing is inherited when Runner.Instance is null.
                    for (int i = 0; i < n; i++)
                    {
                        var e = Net.FindEnemy(br.ReadUInt64());
                        if (e != null) Runner.Instance?.InheritAggro(e, owner, puppetId);
                    }
                    break;
                }
            }
        }
    }
}
