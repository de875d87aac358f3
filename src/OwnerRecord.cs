using GameNetcodeStuff;
using UnityEngine;

namespace JujutsuCompany
{
    /// <summary>
    /// Ownership record: an identifier, a display name and a grade.
    /// </summary>
    public class OwnerRecord
    {
        /// <summary>
        /// Id and Name start empty rather than null.
        /// </summary>
        public string Id = "";
        public string Name = "";
        public Grade Grade;
    }
}
