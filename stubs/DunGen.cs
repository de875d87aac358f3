// Stand-in for DunGen, the dungeon generator the game builds its facility with: a Tile is one room
// of the generated facility and knows its bounds.
using UnityEngine;

namespace DunGen
{
    public class Tile : MonoBehaviour
    {
        /// <summary>The room's box in world space.</summary>
        public Bounds Bounds { get; set; }
    }
}
