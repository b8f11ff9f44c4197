using LethalMinecraft;
using UnityEngine;
using Xunit;

// [E] on a mob with a named tag names it and spends the tag; a joke name turns its model over.
public class NameTagsTests
{
    static EnemyAI PigAimedAt(GameNetcodeStuff.PlayerControllerB p)
    {
        var pig = ItemSteps.Mob(p, PigAI.Type, 2);
        Session.LookAt(p, pig.transform.position + Vector3.up * 0.4f);
        return pig;
    }

    [Fact]
    public void ANamedTagNamesTheMobAndIsSpent()
    {
        var p = ItemSteps.Start();
        try
        {
            var pig = PigAimedAt(p);
            ItemSteps.Give(p, ItemData.WithName(NameTags.Key, ItemNames.ServerRegister("Flipsy")));
            Session.Action("Interact");
            Session.Steps(2);
            Assert.Equal("Flipsy", ShipMobs.NameOf(pig));
            Assert.Equal(0, ItemSteps.Count(p, NameTags.Key));
            // The joke name flips the model upside down.
            Assert.True(NameJokes.UpsideDown("Flipsy"));
            Assert.Equal(180f, pig.transform.Find("Model").localEulerAngles.z, 1);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AnUnnamedTagNamesNothing()
    {
        var p = ItemSteps.Start();
        try
        {
            var pig = PigAimedAt(p);
            ItemSteps.Give(p, NameTags.Key);
            Session.Action("Interact");
            Session.Steps(2);
            Assert.Null(ShipMobs.NameOf(pig));
            Assert.Equal(1, ItemSteps.Count(p, NameTags.Key));
        }
        finally { Session.Stop(); }
    }
}
