using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// An item whose icon another item shares gets its own, rendered from its model off-screen when
// a screen first shows it; what the store sells keeps its own icon.
public class IconsTests
{
    // An item (of the given store standing) whose icon another item also has.
    static Item Shared(bool sold)
    {
        var store = Object.FindObjectOfType<Terminal>().buyableItemsList;
        return ModItems.ByKey.Keys.OrderBy(k => k).Select(k => ModItems.ByKey[k])
            .First(it => it.itemIcon != null && store.Contains(it) == sold
                && ModItems.ByKey.Values.Any(o => o != it && o.itemIcon == it.itemIcon));
    }

    [Fact]
    public void AScreenShowingAnItemGetsItAnIconOfItsOwnModel()
    {
        var p = ItemSteps.Start();
        try
        {
            var it = Shared(false);
            string key = ModItems.ByKey.First(kv => kv.Value == it).Key;
            ItemSteps.Give(p, key);
            Session.Steps(15);
            ModKeys.Inventory.Perform();
            // Icons are drawn one at a time, after any still queued by earlier screens (earlier sessions' too).
            for (int i = 0; i < 3600 && ModelIcons.IconOf(it) == it.itemIcon; i++) Session.Steps(1);
            var icon = ModelIcons.IconOf(it);
            Assert.NotNull(icon);
            Assert.NotEqual(it.itemIcon, icon);
            Assert.Same(icon, SlotScreen.IconOf(key));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AStoreItemKeepsItsOwnIcon()
    {
        var p = ItemSteps.Start();
        try
        {
            var it = Shared(true);
            Assert.Same(it.itemIcon, ModelIcons.IconOf(it));
            Session.Steps(30);
            Assert.Same(it.itemIcon, ModelIcons.IconOf(it));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AStoreItemWithNoTextureShowsTheBlankIcon()
    {
        var p = ItemSteps.Start();
        try
        {
            // The tests' jar has no item textures.
            Assert.Contains(ModItems.ByKey["shears"], Object.FindObjectOfType<Terminal>().buyableItemsList);
            ItemSteps.Give(p, "shears");
            ModKeys.Inventory.Perform();
            Session.Steps(2);
            var shown = Object.FindObjectsOfType<UnityEngine.UI.Image>()
                .First(i => i.enabled && i.sprite != null && i.sprite == SlotScreen.IconOf("shears"));
            Assert.Equal(Atlas.SpriteIconPx(Atlas.Pixels(null)).GetPixels32(), shown.sprite.texture.GetPixels32());
        }
        finally { Session.Stop(); }
    }
}
