using System.IO;
using UnityEngine;

namespace JujutsuCompany
{
    /// <summary>
    /// Decodes effect broadcasts and plays the matching visuals and audio locally.
    /// </summary>
    public static class FxHandler
    {
        /// <summary>
        /// The first byte selects the effect and the remaining fields are read in a fixed order
        /// that must match the sender byte for byte. An unknown op does nothing, and a message cut
        /// short makes the reader throw.
        /// </summary>
        public static void Handle(byte[] data, bool local)
        {
            using var br = new BinaryReader(new MemoryStream(data));
            FxOp op = (FxOp)br.ReadByte();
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
                    // The local player's inside state is never overwritten by a broadcast.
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
                    // Keyed by the raw player index, so it applies even when no player resolves.
                    InfinityRegistry.Set(pid, active);
                    break;
                }
                case FxOp.InfinityRipple:
                {
                    var pos = br.ReadV3();
                    var normal = br.ReadV3();
                    float radius = br.ReadSingle();
                    int sourceId = br.ReadInt32();
                    Visuals.InfinityRipple(pos, normal, radius, sourceId);
                    break;
                }
                case FxOp.Slash:
                {
                    var from = br.ReadV3();
                    var to = br.ReadV3();
                    float arc = br.ReadSingle();
                    bool cut = br.ReadBoolean();
                    bool ground = br.ReadBoolean();
                    var userPos = br.ReadV3();
                    Visuals.Slash(from, to, arc, cut, ground, userPos);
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
                    // C# evaluates arguments left to right, so the wire order is the id, then the
                    // float; the same holds for the reads inside the calls below.
                    Visuals.CounterStance(br.ReadInt32(), br.ReadSingle());
                    break;
                case FxOp.BlackFlashWindup:
                {
                    int pid = br.ReadInt32();
                    // The id may not resolve to an enemy, and the windup then gets a null target.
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
                    var victim = Net.FindEnemy(br.ReadUInt64());
                    // The flash plays even when the victim is not found on this client.
                    Visuals.BlackFlash(pid, at);
                    if (victim != null)
                    {
                        // Any hold on the victim is ended before the knockback or melt starts.
                        victim.GetComponent<BlackFlashHold>()?.End();
                        var attacker = JJK.PlayerByIndex(pid);
                        // Knockback pushes away from the attacker, or from the hit point when the
                        // attacker index does not resolve.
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
                    // Pitch is randomised on each client, so clients do not hear identical sounds.
                    SoundBank.PlayAt(flurry ? "flurry" : "dismantle", from, 1.0f, 45f, Random.Range(0.95f, 1.05f));
                    break;
                }
                case FxOp.DomainStart:
                {
                    int pid = br.ReadInt32();
                    var center = br.ReadV3();
                    float wallR = br.ReadSingle();
                    float realmR = br.ReadSingle();
                    float echo = br.ReadSingle();
                    // ShrineSign ignores a null player, so the domain still starts if the index
                    // does not resolve.
                    ArmPoser.ShrineSign(JJK.PlayerByIndex(pid));
                    DomainRegistry.Start(pid, center, wallR, realmR, echo);
                    break;
                }
                case FxOp.PuppetSpawn:
                {
                    int master = br.ReadInt32();
                    int pid = br.ReadInt32();
                    var origin = br.ReadV3();
                    float yaw = br.ReadSingle();
                    int gi = br.ReadInt32();
                    bool charred = br.ReadBoolean();
                    PuppetRegistry.Spawn(master, pid, origin, yaw, gi, charred);
                    break;
                }
                case FxOp.PuppetDespawn:
                {
                    int puid = br.ReadInt32();
                    int pid = br.ReadInt32();
                    byte why = br.ReadByte();
                    PuppetRegistry.Despawn(puid, pid, why);
                    break;
                }
                case FxOp.PuppetControl:
                {
                    int puid = br.ReadInt32();
                    int pid = br.ReadInt32();
                    int state = br.ReadInt32();
                    var pos = br.ReadV3();
                    float yaw = br.ReadSingle();
                    bool sprint = br.ReadBoolean();
                    var aim = br.ReadV3();
                    float ts = br.ReadSingle();
                    PuppetRegistry.Control(puid, pid, state, pos, yaw, sprint, aim, ts);
                    break;
                }
                case FxOp.PuppetAssign:
                {
                    int pid = br.ReadInt32();
                    int slot = br.ReadInt32();
                    ulong target = br.ReadUInt64();
                    PuppetRegistry.Assign(pid, slot, target);
                    break;
                }
                case FxOp.PuppetHit:
                {
                    int a = br.ReadInt32();
                    int b = br.ReadInt32();
                    int c = br.ReadInt32();
                    PuppetRegistry.RemoteHit(a, b, c);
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
                    int hand = br.ReadInt32();
                    float scale = br.ReadSingle();
                    bool charred = br.ReadBoolean();
                    int n = br.ReadInt32();
                    // Each slot takes at least one byte, so the count can never exceed what is left to read.
                    if (n < 0 || n > br.BaseStream.Length - br.BaseStream.Position) break;
                    // A count that fails the check above leaves the stash unapplied and reads
                    // nothing more.
                    var slots = new GrabbableObject[n];
                    for (int i = 0; i < n; i++)
                        if (br.ReadBoolean()) slots[i] = BodyStash.FindItem(br.ReadUInt64());
                    GrabbableObject held = br.ReadBoolean() ? BodyStash.FindItem(br.ReadUInt64()) : null;
                    BodyStash.OnStash(pid, hand, scale, charred, slots, held);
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
                    int from = br.ReadInt32(), to = br.ReadInt32();
                    int n = br.ReadInt32();
                    // A zero or negative count reads nothing; ids that match no enemy are still
                    // consumed, and no runner means no transfer.
                    for (int i = 0; i < n; i++)
                    {
                        var e = Net.FindEnemy(br.ReadUInt64());
                        if (e != null) Runner.Instance?.InheritAggro(e, from, to);
                    }
                    break;
                }
            }
        }
    }
}
