using System.Linq;
using UnityEngine;

namespace ValheimEngineOptimizer.Tests
{
    // Stops the world's script (rounds, portal trips, raids, building) once the player is home, so
    // the base is loaded and the player still; callers enable the world again when done.
    internal static class WorldPause
    {
        public static StandInWorld AtBase()
        {
            StandInWorld world = Object.FindObjectsByType<StandInWorld>(FindObjectsSortMode.None).Single();
            Player p = Player.m_localPlayer;
            for (int i = 0; i < 1200 && (p.IsTeleporting() || Vector3.Distance(p.transform.position, world.m_base) > 20f); i++) GameFixture.Frames(1);
            world.enabled = false;
            p.SetMoveDir(Vector3.zero);
            return world;
        }
    }
}
