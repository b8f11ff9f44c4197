/*
 * Places boats the way a player does, then checks riding and breaking on a moon. Place holds one
 * boat item, aims two units ahead and half a unit down, and taps the right mouse button. It
 * expects BoatAI.Placed to rise by one and returns the only BoatAI among the spawned enemies.
 * Riding is read from BoatRiding.Boat and from the boat's Seats, where BoatAI.Nobody marks an
 * empty seat.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// Boats: placed from the hand with the use button, [E] to get in, rowing with Move, crouch out, two hits break one.
public class BoatsTests
{
    static BoatAI Place(GameNetcodeStuff.PlayerControllerB p, string key)
    {
        MobSteps.Ground();
        MobSteps.Hold(p, key, 1);
        Session.LookAt(p, p.transform.position + p.transform.forward * 2f + Vector3.down * 0.5f);
        int placed = BoatAI.Placed;
        // The button is held for two steps and released for two more, so the press and the release
        // are each seen.
        Mouse.current.rightButton.Press();
        Session.Steps(2);
        Mouse.current.rightButton.Release();
        Session.Steps(2);
        Assert.Equal(placed + 1, BoatAI.Placed);
        return RoundManager.Instance.SpawnedEnemies.OfType<BoatAI>().Single();
    }

    [Fact]
    public void ABoatPlacedFromTheHandTakesARowerWhoRowsItAndCrouchesOut()
    {
        MobSteps.OnMoon(p =>
        {
            var boat = Place(p, "oak_boat");
            // Placing used up the only boat held, which leaves the hand empty.
            Assert.Null(p.currentlyHeldObjectServer);
            MobSteps.Use(p, boat);
            Assert.Same(boat, BoatRiding.Boat);
            Assert.Equal(p.actualClientId, boat.Seats[0]);
            var from = boat.transform.position;
            // Move is driven through the input action with a forward vector for 120 steps and then
            // cancelled. Half a unit is a loose bound on how far the rowed boat must go.
            var move = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Move");
            move.Perform(new Vector2(0f, 1f));
            Session.Steps(120);
            move.Cancel();
            Assert.True(Vector3.Distance(from, boat.transform.position) > 0.5f);
            // Crouch takes the player out of the boat and clears seat 0.
            Session.Action("Crouch");
            Session.Steps(2);
            Assert.Null(BoatRiding.Boat);
            Assert.Equal(BoatAI.Nobody, boat.Seats[0]);
        });
    }

    [Fact]
    public void TwoHitsBreakABoatIntoItsItemButNotFromItsRider()
    {
        MobSteps.OnMoon(p =>
        {
            var boat = Place(p, "oak_boat");
            MobSteps.Use(p, boat);
            // Two hits from the rider leave the boat whole.
            MobSteps.Hit(p, boat, 2);
            Assert.False(boat.isEnemyDead);
            Session.Action("Crouch");
            Session.Steps(2);
            MobSteps.Hit(p, boat);
            MobSteps.Hit(p, boat);
            Session.Steps(1);
            // Once the rider is out, two hits break the boat. It counts as gone when Unity has
            // destroyed it or it is marked dead, and exactly one loose oak boat item must be left.
            Assert.True(boat == null || boat.isEnemyDead);
            Assert.Equal(1, MobSteps.Loose("oak_boat"));
        });
    }
}
