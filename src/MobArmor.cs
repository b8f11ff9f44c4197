/*
 * Rolls armor for hostile mobs on the server, replicates it one slot at a time, and rebuilds
 * matching health and visuals wherever it is received. ServerRoll picks a material per slot,
 * writes it to MinecraftMobAI.WornArmor, raises health through ApplyHealth and broadcasts four
 * slot states. ServerSyncTo resends those states to a single client, and Receive decodes each one,
 * reapplies health and calls Show to rebuild the armor boxes. WornArmor holds a Materials index
 * per slot or -1 for empty, and the slot index also picks the piece key, the uses column and the
 * body parts covered. ServerDrops spawns the worn pieces as items at a given point.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft;

// Armor worn by hostile mobs. Armored mobs are rolled server-side at spawn; the wire carries 0 or a Materials index + 1
// per worn slot (StateBase..StateBase + 3) and the client layers boxes. Protection scales the maximum health:
// HP = base / (1 - 0.04 * min(points,20)), floored at the base.
public static class MobArmor
{
    public static readonly string[] Materials = { "leather", "copper", "golden", "chainmail", "iron", "diamond" };
    /// <summary>
    /// Remaining uses given to each dropped piece, indexed [material][slot], with materials in the
    /// same order as Materials.
    /// </summary>
    private static readonly int[][] Uses = { new[] { 55, 80, 75, 65 }, new[] { 121, 176, 165, 143 }, new[] { 77, 112, 105, 91 }, new[] { 165, 240, 225, 195 }, new[] { 165, 240, 225, 195 }, new[] { 363, 528, 495, 429 } };
    public const byte StateBase = 220;
    public static float DevChanceScale = 1f;
    public static int Rolled, Dropped;

    public static void ServerRoll(MinecraftMobAI m)
    {
        int rule = m.ArmorRule;
        if (rule == 0) return;
        int[] slots = new[] { -1, -1, -1, -1 };
        if (rule == 1)
        {
            // Rule 1: only 15% of rolls (times DevChanceScale) get any armor at all.
            if (UnityEngine.Random.value >= 0.15f * DevChanceScale) return;
            // A base tier of 0..2 plus up to three independent bumps gives 0..5, which exactly
            // covers the six Materials entries.
            int tier = UnityEngine.Random.Range(0, 3);
            for (int i = 0; i < 3; i++) if (UnityEngine.Random.value < 0.1087f) tier++;
            // Slot 0 is always filled, and before each later slot there is a 25% chance to stop,
            // so pieces fill in order without gaps; e.g. a stop before slot 2 leaves only slots 0
            // and 1.
            for (int s = 0, all = 1; s < 4; s++) { if (all == 0 && UnityEngine.Random.value < 0.25f) break; all = 0; slots[s] = tier; }
        }
        else if (rule == 2)
            for (int s = 0; s < 4; s++) if (UnityEngine.Random.value < 0.10f * DevChanceScale) slots[s] = 2;
        // Under rule 2 each slot independently has a 10% chance (times DevChanceScale) of material
        // 2; if no slot got anything, health stays as it was and nothing is sent.
        if (slots.All(x => x < 0)) return;
        for (int i = 0; i < 4; i++) m.WornArmor[i] = slots[i];
        ApplyHealth(m);
        Rolled++;
        // Empty slots go out as 0, so receivers clear them too.
        for (int s = 0; s < 4; s++) BlockNet.ServerMobState(m.NetworkObjectId, (byte)(StateBase + s), (byte)(slots[s] + 1));
    }

    public static void ServerSyncTo(ulong client)
    {
        if (RoundManager.Instance == null) return;
        // Only living mobs with at least one worn piece are sent, and all four slots go out so the
        // client also clears empty ones.
        foreach (MinecraftMobAI m in RoundManager.Instance.SpawnedEnemies.OfType<MinecraftMobAI>())
            if (m != null && !m.isEnemyDead && !m.WornArmor.All(x => x < 0))
                for (int i = 0; i < 4; i++)
                    BlockNet.ServerMobState(m.NetworkObjectId, (byte)(StateBase + i), (byte)(m.WornArmor[i] + 1), client);
    }

    public static void Receive(MinecraftMobAI m, int slot, byte b)
    {
        // Guards the array index, since slot comes from the wire.
        if (slot < 0 || slot > 3) return;
        // Decodes the wire byte: 0, or anything past Materials.Length, means empty, otherwise b -
        // 1; e.g. 5 becomes index 4, iron.
        m.WornArmor[slot] = b == 0 || b > Materials.Length ? -1 : b - 1;
        ApplyHealth(m);
        Show(m);
    }

    public static int PointsOf(MinecraftMobAI m)
    {
        int total = 0;
        // Each worn piece is looked up by its item key; a key with no definition adds no points.
        for (int s = 0; s < 4; s++) if (m.WornArmor[s] >= 0) { Armor.Def d = Armor.Get(KeyOf(m.WornArmor[s], s)); if (d != null) total += d.Points; }
        return total;
    }

    public static void ApplyHealth(MinecraftMobAI m)
    {
        if (m.ArmorBaseHP < 0) m.ArmorBaseHP = m.enemyHP; // memoized first time, so repeated calls never compound
        int pts = Mathf.Min(20, PointsOf(m));
        // e.g. base 20 with 10 points gives 20 / 0.6 = 33.3, rounded to 33; at the 20-point cap
        // the divisor is 0.2, giving 100. With no armor the divisor is 1, so the base HP returns.
        m.enemyHP = Mathf.Max(m.ArmorBaseHP, Mathf.RoundToInt(m.ArmorBaseHP / (1f - pts * 0.04f)));
    }

    /// <summary>
    /// Joins the material name with the slot's piece key; an empty slot gives null.
    /// </summary>
    public static string KeyOf(int material, int slot) => material < 0 ? null : Materials[material] + "_" + Armor.PieceKeys[slot];

    public static void ServerDrops(MinecraftMobAI m, Vector3 at)
    {
        for (int s = 0; s < 4; s++)
        {
            if (m.WornArmor[s] < 0) continue;
            // Dropped counts only pieces for which MinecraftMobAI.EquipmentDropped actually rose.
            int before = MinecraftMobAI.EquipmentDropped;
            m.ServerDropEquipmentPublic(KeyOf(m.WornArmor[s], s), Uses[m.WornArmor[s]][s], at);
            if (MinecraftMobAI.EquipmentDropped > before) Dropped++;
        }
    }

    public static void Show(MinecraftMobAI m)
    {
        Transform model = m.transform.Find("Model");
        if (model == null) return;
        // Previous armor boxes are destroyed first, so repeated calls replace the layers instead
        // of stacking them.
        foreach (Transform old in model.GetComponentsInChildren<Transform>(true).Where(t => t.name == "LMC_MobArmor").ToList()) UnityEngine.Object.Destroy(old.gameObject);
        Transform head = model.Find("Head"); Transform body = model.Find("Body");
        if (head == null || body == null) return;
        Mesh bodyMesh = body.GetComponent<MeshFilter>()?.sharedMesh; if (bodyMesh == null) return;
        // One model unit is the body mesh height divided by 12, because the body box is 12 units
        // tall.
        float px = bodyMesh.bounds.size.y / 12f;
        Transform Limb(string pivot, string part) { Transform p = model.Find(pivot); return p == null ? null : p.Find(part); }
        void Box(Transform on, Vector3 size, float grow, int u, int v, Material mat)
        {
            if (on == null || mat == null) return;
            GameObject o = EntityModels.Part(on, "LMC_MobArmor", Vector3.zero, size, u, v, px, mat, on.gameObject.layer);
            // Grows each box by grow units on every side; e.g. the 8-unit head with grow 1 becomes
            // 10/8 = 1.25 times its size.
            o.transform.localScale = new Vector3((size.x + 2f * grow) / size.x, (size.y + 2f * grow) / size.y, (size.z + 2f * grow) / size.z);
            MeshRenderer r = o.GetComponent<MeshRenderer>(); if (r != null) Atlas.NoDecals(r);
        }
        for (int s = 0; s < 4; s++)
        {
            int mat = m.WornArmor[s]; if (mat < 0) continue;
            // Passes 2 as the layer argument for slot 2 and 1 for the other slots; only leather
            // asks LeatherDye for a color, the others pass -1.
            Material shader = ArmorModels.MaterialFor(Materials[mat], s == 2 ? 2 : 1, 0, 0, false, Materials[mat] == "leather" ? LeatherDye.ShownColor(KeyOf(mat, s)) : -1);
            switch (s)
            {
                case 0: Box(head, new Vector3(8, 8, 8), 1f, 0, 0, shader); break;       // over the head
                case 1:
                    Box(body, new Vector3(8, 12, 4), 1f, 16, 16, shader);
                    Box(Limb("ArmR", "Arm"), new Vector3(4, 12, 4), 1f, 40, 16, shader);
                    Box(Limb("ArmL", "Arm"), new Vector3(4, 12, 4), 1f, 40, 16, shader);
                    break;   // chest over body & both arms
                case 2:
                    // Leggings grow by only 0.5, so on the body they sit inside the chestplate's
                    // 1-unit shell.
                    Box(body, new Vector3(8, 12, 4), 0.5f, 16, 16, shader);
                    Box(Limb("LegR", "Leg"), new Vector3(4, 12, 4), 0.5f, 0, 16, shader);
                    Box(Limb("LegL", "Leg"), new Vector3(4, 12, 4), 0.5f, 0, 16, shader);
                    break;  // greaves over body & both legs
                case 3:
                    Box(Limb("LegR", "Leg"), new Vector3(4, 12, 4), 1f, 0, 16, shader);
                    Box(Limb("LegL", "Leg"), new Vector3(4, 12, 4), 1f, 0, 16, shader);
                    break;  // boots over the legs
            }
        }
    }
}
