// Stand-in for DunGen (the game's interior generator): the types the mod names.
using UnityEngine;

namespace DunGen
{
    public class Tile : MonoBehaviour { }
    public class Door : MonoBehaviour { }
    public class Doorway : MonoBehaviour { }
    public class Dungeon : MonoBehaviour { }
}

namespace DunGen.Graph
{
    public class DungeonFlow : ScriptableObject { }
}

namespace DunGen.Adapters
{
    public abstract class BaseAdapter : MonoBehaviour { }
}
