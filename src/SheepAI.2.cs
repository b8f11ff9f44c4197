/*
 * Defines a passive sheep mob whose fleece color is fixed by its network id and drawn as a tinted
 * wool overlay, which is hidden while shorn. Shearing runs on the server in ServerUse, which
 * spawns wool and broadcasts the new state. Each AI interval may regrow the wool. Clients apply
 * both changes through ReceiveState, which redraws the wool via ShowWool. Colors and Tints are
 * parallel tables indexed by color, and tinted wool materials are cached statically per index.
 */
using GameNetcodeStuff;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft;

// Sheep: naturally colored fleece, drops wool when sheared; the wool regrows over time.
public class SheepAI : MinecraftMobAI
{
    public static EnemyType Type;
    public static EnemyType BabyType;
    /// <summary>
    /// Counts shearings across all sheep in this process; only ServerUse increments it.
    /// </summary>
    public static int Shorn;
    /// <summary>
    /// Average regrowth time. Each AI interval regrows the wool with chance interval divided by
    /// this value, so with a 0.2 s interval the chance is 1 in 300 per tick.
    /// </summary>
    public static float WoolSeconds = 60f;
    private static Material sharedMat;
    public static readonly string[] Colors =
    {
        "white","orange","magenta","light_blue","yellow","lime","pink","gray",
        "light_gray","cyan","purple","blue","brown","green","red","black"
    };
    /// <summary>
    /// Packed 0xRRGGBB values, one per entry in Colors, unpacked by ShowWool.
    /// </summary>
    private static readonly uint[] Tints =
    {
        0xF9FFFE, 0xF9801D, 0xC74EBD, 0x3AB3DA, 0xFED83D, 0x80C71F, 0xF38BAA, 0x474F52,
        0x9D9D97, 0x169C9C, 0x8932B8, 0x3C44AA, 0x835432, 0x5E7C16, 0xB02E26, 0x1D1D21
    };
    /// <summary>
    /// Keyed by color index and shared by every sheep of that color.
    /// </summary>
    private static readonly Dictionary<int, Material> woolMats = new Dictionary<int, Material>();

    protected override string Sound => "sheep";
    protected override bool Passive => true;
    protected override string Tempt => "wheat";
    protected override float RoamSpeed => 1.2f;
    protected override float PanicSpeed => 4.4f;

    public int Color { get; private set; }
    public bool Sheared { get; private set; }

    // Natural fleece distribution: white 81.836%, gray 5.000%, light gray 5.000%,
    // black 5.000%, brown 3.000%, and pink 0.164%.
    private static int NaturalColor(ulong id)
    {
        // The hash lands on a grid of thousandths of a percent; for example, id 1 gives 2654435761
        // % 100000 = 35761, so r is 35.761 and the sheep is white.
        float r = (id * 2654435761UL) % 100000UL / 1000f;     // 0.000% to 99.999%
        if (r < 81.836f) return 0;                            // white
        if (r < 86.836f) return 7;                            // gray
        if (r < 91.836f) return 8;                            // light gray
        if (r < 96.836f) return 15;                           // black
        if (r < 99.836f) return 12;                           // brown
        return 6;                                             // pink: 0.164%
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // The color is derived rather than synced, so every machine computes the same color from
        // the same id.
        Color = NaturalColor(NetworkObjectId);
        ShowWool();
    }
    // The textured wool overlay tinted to this sheep's color, tiled over the base.
    private void ShowWool()
    {
        Transform model = transform.Find("Model");
        // Without a Model child, nothing is tinted and no material is cached.
        if (model == null) return;
        if (!woolMats.TryGetValue(Color, out Material mat))
        {
            mat = EntityModels.Material("LMC_SheepWool_" + Colors[Color], "entity/sheep/sheep_wool",
                UnityEngine.Color.white, false);
            uint tint = Tints[Color];
            // The shifts take red from the top byte, green from the middle byte and blue from the
            // low byte, each scaled to 0 to 1.
            mat.SetColor("_BaseColor", new Color((tint >> 16 & 255u) / 255f, (tint >> 8 & 255u) / 255f,
                (tint & 255u) / 255f));
            woolMats[Color] = mat;
        }
        // Only overlay parts whose names start with Wool (body, head and legs from BuildModel) get
        // the tint. They are hidden rather than destroyed while shorn, so regrowth can show them
        // again.
        foreach (MeshRenderer wool in model.GetComponentsInChildren<MeshRenderer>(true))
            if (wool.gameObject.name.StartsWith("Wool"))
            {
                wool.sharedMaterial = mat;
                wool.gameObject.SetActive(!Sheared);
            }
    }

    public override void ReceiveState(byte shorn, byte color)
    {
        // Any nonzero byte counts as shorn; the server sends 1 on shearing and 0 on regrowth, each
        // time with the current color.
        Sheared = shorn != 0;
        Color = color;
        ShowWool();
    }

    /// <summary>
    /// Shows the shear prompt only for an adult with wool when shears are held; anything else falls
    /// back to the base tip.
    /// </summary>
    public override string UseTip(string heldKey) =>
        heldKey == "shears" && !Sheared && !IsBaby ? "Shear" : base.UseTip(heldKey);

    public override void ServerUse(PlayerControllerB p, GrabbableObject held)
    {
        if (held is ToolItem tool && tool.ItemKey == "shears")
        {
            // Shears on a shorn sheep or a lamb do nothing, and the base behavior is not reached.
            if (Sheared || IsBaby) return;
            Sheared = true;
            Shorn++;
            if (ModItems.ByKey.TryGetValue(WoolKey(Color), out Item wool))
                ModItems.ServerSpawnStack(wool, Random.Range(1, 4), transform.position + Vector3.up);
            BlockNet.ServerSound(transform.position + Vector3.up, "sheep.shear", 0.8f, 1f);
            // Sending state 1 with the color lets clients hide the wool through ReceiveState.
            BlockNet.ServerMobState(NetworkObjectId, 1, (byte)Color);
        }
        else base.ServerUse(p, held);
    }

    // Regrows its wool after a while.
    public override void DoAIInterval()
    {
        base.DoAIInterval();
        // Only the server rolls, so clients learn of regrowth from the state broadcast.
        if (IsServer && Sheared && !isEnemyDead && Random.value < AIIntervalTime / WoolSeconds)
        {
            Sheared = false;
            BlockNet.ServerMobState(NetworkObjectId, 0, (byte)Color);
        }
    }
    /// <summary>
    /// Clamping keeps any color index inside Colors, so 20 maps to wool_black and -1 to wool_white.
    /// </summary>
    public static string WoolKey(int color) => "wool_" + Colors[Mathf.Clamp(color, 0, 15)];

    protected override void ServerDrops(Vector3 at)
    {
        if (!Sheared && ModItems.ByKey.TryGetValue(WoolKey(Color), out Item w))
            ModItems.ServerSpawnStack(w, 1, at);                      // wool only if not shorn
        // Random.Range(1, 3) excludes 3, so a kill gives 1 or 2 mutton.
        if (ModItems.ByKey.TryGetValue("raw_mutton", out Item m))     // always some mutton
            ModItems.ServerSpawnStack(m, Random.Range(1, 3), at);
    }

    public static void Register()
    {
        // A rarity of zero or less skips registration and leaves both types unset.
        if (Plugin.SheepRarity.Value <= 0) return;
        Type = Register<SheepAI>("Sheep", "Sheep", "Baa. Shear it for wool",
            Plugin.SheepRarity.Value, 2, 1.3f, 4, 1.2f, BuildModel, true, 1.3f, false);
        BabyType = RegisterBaby<SheepAI>(Type, "BabySheep", "Lamb", 1, 0.7f, 1.2f,
            b => { BuildModel(b); b.localScale = Vector3.one * 0.5f; }, true, 0.5f);
    }

    public static void BuildModel(Transform parent)
    {
        // One texture pixel in world units at full scale; all Part offsets and sizes are in
        // pixels.
        float u = 0.0625f * BlockWorld.S;
        if (sharedMat == null)
            sharedMat = EntityModels.Material("LMC_Sheep", "entity/sheep/sheep", new Color(0.85f, 0.8f, 0.75f), false);
        // Wool: a textured overlay over the UV-mapped base (not a flat color).
        Material wm = EntityModels.Material("LMC_SheepWool_white", "entity/sheep/sheep_wool",
            UnityEngine.Color.white, false);
        // Parts use MC coordinates.
        EntityModels.Part(parent, "Body", new Vector3(0, 15f, 0), new Vector3(8, 16, 6), 28, 8, u, sharedMat,
            19, 1f).transform.localRotation = Quaternion.Euler(90, 0, 0); // body, rotated
        EntityModels.Part(parent, "Head", new Vector3(0, 19, 10), new Vector3(6, 6, 8), 0, 0, u, sharedMat, 19, 1f);
        PigAI.Legs(parent, u, sharedMat, 12, 3, 5, -7, new Vector3(4, 12, 4), 0, 16);

        // The wool body has the same position, size and rotation as the base body and uses the
        // white wool material, which ShowWool later replaces per color.
        GameObject wool = EntityModels.Part(parent, "WoolBody", new Vector3(0, 15f, 0), new Vector3(8, 16, 6),
            28, 8, u, wm, 19, 1f);
        wool.transform.localRotation = Quaternion.Euler(90, 0, 0);
        // Inflates the overlay around the body, from 8×16×6 pixels to 11.5×19.5×9.5, so the fleece
        // stands 1.75 pixels proud on each side.
        wool.transform.localScale = new Vector3(11.5f / 8f, 19.5f / 16f, 9.5f / 6f);
        // The wool head is a 6-pixel cube set one pixel behind the head's center and scaled by 1.2
        // to 7.2 pixels.
        EntityModels.Part(parent, "WoolHead", new Vector3(0, 19, 9), new Vector3(6, 6, 6), 0, 0, u, wm, 19, 1f)
            .transform.localScale = Vector3.one * (7.2f / 6f);
        foreach (string l in new[] { "LegL", "LegR", "LegBL", "LegBR" })
        {
            // Legs are looked up by name under parent, and any leg not found gets no wool.
            Transform leg = parent.Find(l);
            if (leg == null) continue;
            GameObject w = EntityModels.Part(leg, "WoolLeg", new Vector3(0, -3f, 0),
                new Vector3(4, 6, 4), 0, 16, u, wm, 19, 1f);
            // Each leg sleeve grows from 4×6×4 to 5×7×5 pixels, half a pixel proud on every side.
            w.transform.localScale = new Vector3(5f / 4f, 7f / 6f, 5f / 4f);
        }
    }
}
