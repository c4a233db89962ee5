using System.Linq;
using UnityEngine;

namespace ValheimEngineOptimizer.Tests
{
    // Stops the world's script (the player's rounds, trips through the portal, raids, building) once
    // the player is back at the base, so a test sees the base loaded and the player still.
    // Callers set the returned world's enabled back to true when done.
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
