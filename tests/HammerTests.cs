/*
 * Aims the player's hammer at points given in a placed garland's local frame, waits 0.6 s after
 * each look for hovering to settle, and checks which piece the player hovers. The tests cover
 * hovering and removal by bulb and cord, a nearer wall blocking the string, a layer outside the
 * remove mask, the 16-metre reach and turning hammer picking off.
 */
using UnityEngine;
using Xunit;

namespace FeylightBloom.Tests
{
    public sealed class HammerTests : World
    {
        GameObject garland;
        /// <summary>
        /// Bulb 6 of 12 hangs at x = -0.1636 under the cord, whose middle is at y = -0.686.
        /// </summary>
        static readonly Vector3 Bulb = new Vector3(-0.1636f, -0.7416f, 0f), Cord = new Vector3(0f, -0.686f, 0f), End = new Vector3(-2f, -0.006f, 0f);

        void Aim(Vector3 local)
        {
            Host.Look(garland.transform.position + local);
            Host.Wait(0.6f);
        }

        GameObject Hovered => Host.Player.m_hoveringPiece ? Host.Player.m_hoveringPiece.gameObject : null;

        void Place(float distance)
        {
            Load();
            garland = Host.Place(new Vector3(0f, 1f, distance));
        }

        [Fact]
        public void Hammer_HoversAndRemovesAGarlandByItsBulbsAndCord()
        {
            Place(5f);
            Aim(Bulb);
            Assert.Same(garland, Hovered);
            Aim(Cord);
            Assert.Same(garland, Hovered);
            // Half a metre above the cord's middle is clear of both bulbs and cord, so nothing is
            // hovered.
            Aim(Cord + new Vector3(0f, 0.5f, 0f));
            Assert.Null(Hovered);
            Aim(Bulb);
            Assert.True(Host.Player.RemovePiece());
            // A removed garland's GameObject tests as false, which shows RemovePiece destroyed it.
            Assert.False(garland);
        }

        [Fact]
        public void Hammer_LeavesAStringThatANearerHitCovers()
        {
            Place(5f);
            var wall = new GameObject("wall");
            wall.transform.position = new Vector3(0f, 0.5f, 3f);
            // The wall stands at z = 3, between the player and the garland at z = 5, and spans 4
            // by 4 metres.
            wall.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 0.1f);
            Aim(Bulb);
            Assert.Null(Hovered);
            // The targeting raycast still reports the wall as its nearest hit, so the string
            // behind it is not hovered.
            Assert.True(HammerTargeting.Raycast(Host.Camera.transform.position, Host.Camera.transform.forward, out RaycastHit hit, 50f, Host.Player.m_removeRayMask));
            Assert.Same(wall, hit.collider.gameObject);
        }

        [Fact]
        public void Hammer_PassesOverAStringOnALayerOutsideTheMask()
        {
            Place(5f);
            // Moving only the child named collider to layer 5 is enough to make the bulbs
            // unhoverable.
            garland.transform.Find("collider").gameObject.layer = 5;
            Aim(Bulb);
            Assert.Null(Hovered);
        }

        [Fact]
        public void Hammer_ReachesOnlyStringsWithin16Metres()
        {
            Place(17f);
            Aim(Bulb);
            Assert.Null(Hovered);
            // At 17 metres the bulbs are out of reach, yet the cord's end still gets hovered.
            Aim(End);
            Assert.Same(garland, Hovered);
        }

        [Fact]
        public void Hammer_WithTargetingOffPicksOnlyTheCordsEnd()
        {
            Place(5f);
            // With HammerPicking off, aiming at a bulb neither hovers nor removes anything; only
            // the cord's end is picked.
            Plugin.HammerPicking.Value = false;
            Aim(Bulb);
            Assert.Null(Hovered);
            Assert.False(Host.Player.RemovePiece());
            Aim(End);
            Assert.Same(garland, Hovered);
        }
    }
}
