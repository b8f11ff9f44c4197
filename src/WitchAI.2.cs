using GameNetcodeStuff;
using System.Collections.Generic;
using UnityEngine;

namespace LethalMinecraft;

// The Witch: ranged, bottled. She keeps her distance and throws potions at
// whoever she's chasing. When she gets hurt she stops, drinks from the bottle
// and heals a little, then goes back to hunting.
public class WitchAI : MinecraftMobAI
{
    public static EnemyType Type;

    public const float ThrowRange = 13f;
    public const float Keep = 7f;
    public const float DrinkTime = 1.6f;
    public const int MaxHp = 5;
    public const float Harming = 30f;
    public const float ThrowEvery = 2f;
    /// <summary>
    /// Compared with Time.time, so no throw can happen before the clock passes 2 seconds.
    /// </summary>
    float nextThrow = ThrowEvery;
    /// <summary>
    /// Negative means not drinking; Update's heal check relies on it going back to -1.
    /// </summary>
    float drinkUntil = -1f;

    // Debug: how often she actually threw and actually drank.
    public static int Thrown, Drinks;
    public static string DevWhy = "-";

    // per target: when each of her lingering potions may be thrown again
    readonly Dictionary<GameNetcodeStuff.PlayerControllerB, (float slow, float poison, float weak)> given = new();

    Transform bottle;
    static Material sharedMat;

    protected override string Sound => "witch";
    protected override float ChaseSpeed => 3.4f;
    /// <summary>
    /// Reuses DrinkTime's value of 1.6, so changing DrinkTime changes roam speed too, along with
    /// the drink sound height and the registered attack range.
    /// </summary>
    protected override float RoamSpeed => DrinkTime;
    protected override int Damage => 0;         // she doesn't touch you

    public override void Start()
    {
        base.Start();
        // The agent halts 7 units short of its destination, which gives her the stand-off.
        if (agent != null) agent.stoppingDistance = Keep;
        bottle = transform.Find("Model/Arms/Bottle");
        if (bottle != null) bottle.gameObject.SetActive(false);
    }

    /// <summary>
    /// Blocks on the solid layer block her sight as walls do; trigger colliders never do.
    /// </summary>
    bool Sees(PlayerControllerB p) =>
        p != null && !Physics.Linecast(eye.position, p.gameplayCamera.transform.position,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer),
            QueryTriggerInteraction.Ignore);

    bool Drinking => Time.time < drinkUntil;

    protected override bool BusyAI()
    {
        if (!Drinking) return false;
        // Clearing the path and velocity on every call keeps her rooted for the whole drink, not
        // just its first frame.
        if (agent != null && agent.isOnNavMesh)
        { agent.ResetPath(); agent.velocity = Vector3.zero; }
        return true; // drinking - no AI, no movement, no throw
    }

    // One throw every 2s while she can see her target; she holds back at
    // Keep distance when she can see them and closes in when she can't.
    public override void DoAIInterval()
    {
        base.DoAIInterval();
        // Only the server picks and sends throws.
        if (!IsServer) return;
        DevWhy = $"dead={isEnemyDead} drinking={Drinking} target={(targetPlayer != null ? targetPlayer.playerUsername : "-")} state={currentBehaviourStateIndex}";

        if (isEnemyDead || Drinking || targetPlayer == null || currentBehaviourStateIndex != 1) return;
        float d = Vector3.Distance(transform.position, targetPlayer.transform.position);
        bool sees = d <= ThrowRange && Sees(targetPlayer);
        DevWhy = $"d={d:F1} sees={sees} next={nextThrow - Time.time:F1} hp={targetPlayer.health}";
        // When she can't see them she closes to within 1 unit until they're back in sight.
        if (agent != null) agent.stoppingDistance = sees ? Keep : 1f;
        if (!sees || Time.time < nextThrow) return;
        // The cooldown is spent before the kind is chosen, so every kind of throw costs the same 2
        // seconds.
        nextThrow = Time.time + ThrowEvery;

        // Each lingering potion has its own cooldown per target; otherwise she
        // throws harming. By stages: far away (slowness), then healthy (poison),
        // then close, sometimes (weakness).
        given.TryGetValue(targetPlayer, out var v);
        float now = Time.time;
        WitchPotion.Kind k;
        // Each cooldown matches that potion's full-strength effect time in WitchPotion (90, 45, 90
        // seconds).
        if (d >= 8 * BlockWorld.S && v.slow < now) { k = WitchPotion.Kind.Slowness; v.slow = now + 90f; }
        else if (targetPlayer.health >= 40 && v.poison < now) { k = WitchPotion.Kind.Poison; v.poison = now + 45f; }
        else if (d <= 3 * BlockWorld.S && v.weak < now && Random.value < 0.25f) { k = WitchPotion.Kind.Weakness; v.weak = now + 90f; }
        else k = WitchPotion.Kind.Harming;
        // The tuple is a copy, so the new cooldowns only stick once it is written back.
        given[targetPlayer] = v;
        Vector3 from = eye.position + transform.forward * 0.5f + Vector3.up * 0.2f;
        // Leads the target by half a second of their movement and aims 0.8 up, at the body.
        Vector3 to = targetPlayer.transform.position + Vector3.up * 0.8f + targetPlayer.thisController.velocity * 0.5f;
        // The kind goes out as a byte, which matches WitchPotion.Kind's byte values.
        BlockNet.ServerWitchPotion(from, WitchPotion.Aim(from, to), (byte)k);
        Thrown++;
    }

    public override void Update()
    {
        base.Update();
        if (isEnemyDead) return;

        // she watches who she's aiming at instead of skating around
        if (currentBehaviourStateIndex == 1 && targetPlayer != null && !Drinking)
        {
            Vector3 tt = targetPlayer.transform.position - transform.position;
            tt.y = 0;
            // Skips a near-zero direction, which LookRotation can't turn into a facing.
            if (tt.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation,
                    Quaternion.LookRotation(tt), 360f * Time.deltaTime);
        }

        // bottle in hand while drinking, and the heal lands when it's empty
        if (bottle != null && bottle.gameObject.activeSelf != Drinking)
            bottle.gameObject.SetActive(Drinking);
        // Fires once when the drink runs out: +1 HP, capped at 5, then the reset stops it
        // repeating.
        if (drinkUntil > 0 && !Drinking)
        {
            drinkUntil = -1;
            enemyHP = Mathf.Min(enemyHP + 1, MaxHp);
            Drinks++;
        }
    }

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        // A hit while she is already drinking doesn't extend the drink.
        if (isEnemyDead || enemyHP <= 0 || Drinking) return;
        if (force <= 0) return;
        // got hurt -> back to the flask
        drinkUntil = Time.time + DrinkTime;
        Sounds.Play("witch.drink", transform.position + Vector3.up * DrinkTime, 0.8f, Random.Range(0.9f, 1.1f), 16f);
    }

    // the witch's own pickings - her brewing
    protected override void ServerDrops(Vector3 at)
    {
        string[] pool = {
            "glass_bottle","glowstone","gunpowder","redstone_dust","spider_eye","sugar",
            "stick","stick"
        };
        // Integer Random.Range excludes the top: 1 to 3 rolls, each giving 0, 1 or 2 items, so at
        // most 6. Stick is listed twice, so it comes up 2 times in 8. Unknown keys are skipped.
        int n = Random.Range(1, 4);
        for (int k = 0; k < n; k++)
        {
            int c = Random.Range(0, 3);
            if (c == 0) continue;
            if (ModItems.ByKey.TryGetValue(pool[Random.Range(0, pool.Length)], out var it))
                ModItems.ServerSpawnStack(it, c, at);
        }
    }

    public static void Register()
    {
        // At zero or below she is never registered and Type stays null.
        if (Plugin.WitchRarity.Value <= 0) return;
        Type = MinecraftMobAI.Register<WitchAI>("Witch", "Witch", "Throws potions",
            Plugin.WitchRarity.Value, maxHp: MaxHp, speed: 2.6f, damage: 2, attackRange: DrinkTime,
            buildModel: BuildModel, spawnsAtNight: false, powerLevel: 0.8f);
    }

    // --- model (Minecraft 64x64 witch skin) ---

    static void BuildModel(Transform parent)
    {
        // One skin pixel: a sixteenth of a block, shrunk to 90%. Part positions and sizes below
        // are in pixels.
        float k = 0.0625f * BlockWorld.S * 0.9f;
        // Built once and shared by every witch.
        if (sharedMat == null) sharedMat = EntityModels.Material("LMC_Witch", "entity/witch", new Color(0.3f, 0.2f, 0.35f));
        Material m = sharedMat;
        int LAYER = 19;

        // head with the wide pointed hat
        Transform head = new GameObject("Head").transform;
        head.SetParent(parent, false);
        EntityModels.Part(head, "Skull", new Vector3(0, 29, 0), new Vector3(8, 10, 8), 0, 0, k, m, LAYER);
        EntityModels.Part(head, "Nose", new Vector3(0, 25, 5), new Vector3(2, 4, 2), 24, 0, k, m, LAYER);

        Transform hat = new GameObject("Hat").transform;
        hat.SetParent(head, false);
        EntityModels.Part(hat, "Brim", new Vector3(0, 33, 0), new Vector3(10, 2, 10), 0, 64, k, m, LAYER);
        // the hat's tip bends further back with each segment
        Transform h2 = Pivot(hat, new Vector3(0, 34, 0), k, -3);
        EntityModels.Part(h2, "Hat2", new Vector3(0.25f, 2, -0.5f), new Vector3(7, 4, 7), 0, 76, k, m, LAYER);
        Transform h3 = Pivot(h2, new Vector3(0, 4, -0.5f), k, -6);
        EntityModels.Part(h3, "Hat3", new Vector3(0.5f, 2, -0.5f), new Vector3(4, 4, 4), 0, 87, k, m, LAYER);
        Transform h4 = Pivot(h3, new Vector3(0, 4, -0.5f), k, -12);
        EntityModels.Part(h4, "Hat4", new Vector3(0.75f, 1, -0.5f), new Vector3(1, 2, 1), 0, 95, k, m, LAYER);

        // body and the long robe under it
        EntityModels.Part(parent, "Body", new Vector3(0, 18, 0), new Vector3(8, 12, 6), 16, 20, k, m, LAYER);
        Transform robe = EntityModels.Part(parent, "Robe", new Vector3(0, 14, 0), new Vector3(8, 20, 6), 0, 38, k, m, LAYER
        ).transform;
        // Grows the 8x20x6 robe to 9x21x7 pixels, e.g. 20 × 1.05 = 21.
        robe.localScale = new Vector3(1.125f, 1.05f, 1.1666666f);

        // arms folded in front, tilted down so the flask is held low
        Transform arms = Pivot(parent, new Vector3(0, 21, 1f), k, -43);
        // Start finds the bottle as "Model/Arms/Bottle", so these names must stay as they are.
        arms.name = "Arms";
        EntityModels.Part(arms, "ArmR", new Vector3(-6, -2, 0), new Vector3(4, 8, 4), 44, 22, k, m, LAYER);
        EntityModels.Part(arms, "ArmL", new Vector3(6, -2, 0), new Vector3(4, 8, 4), 44, 22, k, m, LAYER);
        EntityModels.Part(arms, "Folded", new Vector3(0, -4, 0), new Vector3(8, 4, 4), 40, 38, k, m, LAYER);

        // the bottle - a sprite in her hand, toggled while she's drinking
        GameObject bottle = new GameObject("Bottle");
        bottle.transform.SetParent(arms, false);
        bottle.layer = LAYER;
        // out in front of her hands
        bottle.transform.localPosition = new Vector3(0, -4, 4) * k;
        // 43 cancels the arms' -43 tilt, so the bottle stands upright.
        bottle.transform.localRotation = Quaternion.Euler(43, 0, 0);
        bottle.transform.localScale = Vector3.one * 0.5f;
        // Falls back to the glass bottle when the atlas has no strength potion tile.
        string pic = Atlas.Tiles.ContainsKey("item_potion_strength") ? "item_potion_strength" : "item_glass_bottle";
        bottle.AddComponent<MeshFilter>().sharedMesh = MeshBuilder.ExtrudedSprite(pic);
        Renderer bmr = bottle.AddComponent<MeshRenderer>();
        bmr.sharedMaterial = Atlas.Cutout;
        Atlas.NoDecals(bmr);

        // legs in the robe's shadow
        foreach (var l in new[] { ("LegL", 2f), ("LegR", -2f) })
        {
            Transform leg = new GameObject(l.Item1).transform;
            leg.SetParent(parent, false);
            leg.localPosition = new Vector3(l.Item2, 12, 0) * k;
            EntityModels.Part(leg, "Leg", new Vector3(0, -6, 0), new Vector3(4, 12, 4), 0, 22, k, m, LAYER);
        }
    }

    // a joint tilted around the side-to-side axis
    static Transform Pivot(Transform parent, Vector3 at, float k, float tilt)
    {
        Transform pivot = new GameObject("Pivot").transform;
        pivot.SetParent(parent, false);
        // The position is given in pixels and scaled here by k.
        pivot.localPosition = at * k;
        pivot.localRotation = Quaternion.Euler(tilt, 0, 0);
        return pivot;
    }
}
