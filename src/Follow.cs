/*
 * Keeps its object at Target's position plus Offset after each frame's updates, and destroys
 * itself once Target is gone.
 */
using UnityEngine;

namespace JujutsuCompany
{
    public class Follow : MonoBehaviour
    {
        public Transform Target;
        public Vector3 Offset;
        void LateUpdate()
        {
            if (Target == null) { Destroy(gameObject); return; }
            transform.position = Target.position + Offset;
        }
    }
}
