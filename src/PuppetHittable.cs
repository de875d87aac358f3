using GameNetcodeStuff;
using UnityEngine;

namespace JujutsuCompany
{
    /// A puppet body that can be hit; every hit is broadcast to everyone.
    public class PuppetHittable : MonoBehaviour, IHittable
    {
        public int Owner, Id; // carried in the RPC so everyone stirs THIS puppet

        public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null,
                        bool playHitSFX = false, int hitID = -1)
        {
            // Copied into locals so the message carries the values at the time of the hit.
            var own = Owner; var id = Id;
            // Sends opcode 33 with owner, id and force. The direction and the hitter are not sent.
            Net.Fx(w => { w.Write((byte)FxOp.PuppetHit); w.Write(own); w.Write(id); w.Write(force); });
            // Always reports the hit as taken.
            return true;
        }
    }
}
