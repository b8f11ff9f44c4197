using UnityEngine;
using UnityEngine.AI;

namespace LethalMinecraft
{
    /// <summary>A placed block and the object that shows it.</summary>
    public class BlockInstance
    {
        public BlockKey Key;
        public BlockData Data;
        public GameObject Go;
        public Collider Col;
        public NavMeshObstacle Obstacle;
    }
}
