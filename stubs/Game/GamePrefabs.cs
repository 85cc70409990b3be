// Stand-in for the game's authored prefabs and scene: builds them in code and registers them for Resources (plain).
using UnityEngine;

public static class GamePrefabs
{
    public static GameObject Player;
}
