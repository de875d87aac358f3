namespace JujutsuCompany
{
    /// <summary>The five cursed techniques sold at the terminal. Sent as one byte.</summary>
    public enum Technique : byte { None, Limitless, Shrine, Puppet, CursedSpirit, BoogieWoogie }

    /// <summary>Cursed energy grade, rolled on purchase. Sent as one byte.</summary>
    public enum Grade : byte { None, Low, Moderate, High, SixEyes }

    /// <summary>Client to server requests (first byte of a JJK_ToServer message).</summary>
    public enum SOp : byte
    {
        RequestSync, Buy, Reroll, Relay, KillEnemy, DespawnEnemy, SpawnAlly, AllyMode,
        TeleportEnemy, TeleportPlayer, MoveItem, PurpleCast, StunEnemy, HitEnemy,
    }

    /// <summary>Server to client broadcasts (first byte of a JJK_ToClient message).</summary>
    public enum COp : byte
    {
        State, Config, Notify, Fx, TeleportEnemy, TeleportPlayer, MoveItem, PurpleCast, PurpleDetonate,
        AllyMark, StunEnemy,
    }

    /// <summary>
    /// Effect codes read by FxHandler. Some senders write the number itself, so the values are
    /// fixed.
    /// </summary>
    public enum FxOp : byte
    {
        Awaken = 1,
        SetInside = 2,
        InfinityState = 10,
        InfinityRipple = 11,
        Slash = 20,
        DomainHit = 21,
        DismantleCast = 22,
        DomainStart = 23,
        PuppetSpawn = 30,
        PuppetDespawn = 31,
        PuppetControl = 32,
        PuppetHit = 33,
        PuppetAssign = 34,
        AggroTransfer = 35,
        BodyStash = 36,
        BodyUnstash = 37,
        BodyRelease = 38,
        BodyDrop = 39,
        CaptureBegin = 40,
        CaptureEnd = 41,
        ReleaseSpirit = 42,
        AllyAttack = 43,
        Clap = 50,
        CounterStance = 51,
        BlackFlash = 52,
        BlackFlashWindup = 53,
    }

    /// <summary>What released spirits do; cycled in this order.</summary>
    public enum AllyMode : byte { Protect = 0, Passive, Attack }

    public enum CursedEnergyLook { Anime, Classic }

    /// <summary>Why a puppet went away: dismantled by its owner, or broken.</summary>
    public enum PuppetGoneReason : byte { Despawn = 0, Destroyed = 1 }

    /// <summary>A setting the host sends to clients, which they use in place of their own.</summary>
    public interface ISynced
    {
        string Key { get; }
        string Serialize();
        void ApplyOverride(string raw);
        void ClearOverride();
    }
}
