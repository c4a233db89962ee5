/*
 * Places a sign 5 units from a peer's reference position and a wood portal 200 units away. It
 * sorts the two with the server's send-order method and expects the portal first despite its
 * distance. Both ZDOs are destroyed in finally, whatever the outcome.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // With "Smart ZDO Sorting" on, the server's send list to a peer puts portals, ships and
    // players ahead of nearer ordinary objects.
    [Collection("Game")]
    public class SmartZdoSortingTests
    {
        private readonly GameFixture _game;
        public SmartZdoSortingTests(GameFixture game) { _game = game; }

        [Fact]
        public void PortalIsSentBeforeANearerPlainObject()
        {
            _game.EnterWorld();
            ZDOMan man = ZDOMan.instance;
            // The peer list is private and read through Traverse. The first peer is the one the
            // test world provides.
            ZDOMan.ZDOPeer peer = Traverse.Create(man).Field<List<ZDOMan.ZDOPeer>>("m_peers").Value[0];
            Vector3 refPos = peer.m_peer.m_refPos;
            ZDO sign = man.CreateNewZDO(refPos + new Vector3(5f, 0f, 0f), "sign".GetStableHashCode());
            ZDO portal = man.CreateNewZDO(refPos + new Vector3(0f, 0f, 200f), "portal_wood".GetStableHashCode());
            try
            {
                var objects = new List<ZDO> { sign, portal };
                man.ServerSortSendZDOS(objects, refPos, peer);
                Assert.Same(portal, objects[0]);
            }
            finally { man.DestroyZDO(sign); man.DestroyZDO(portal); }
        }
    }
}
