/*
 * Runs a passive rabbit mob that roams through the base class and also raids carrots on the
 * server. Every 3 seconds it looks for the nearest fully grown carrot crop within 8 metres, walks
 * to it, and lowers the crop's growth bits by one. Update makes it hop: the agent speeds up during
 * the first half of each half-second cycle while the Model child bobs in a sine arc. The coat
 * comes from the mob's name, a hash of LookId and the biome variant, and the material for each
 * coat is cached and applied to every renderer under Model. KillerBunnyAI reuses all of this, but
 * is hostile and always wears one coat.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>Hops about and steals carrots from nearby ripe carrot crops now and then</summary>
    public class RabbitAI : MinecraftMobAI
    {
        /// <summary>
        /// Set by Register and left null when the rabbit rarity is 0 or less.
        /// </summary>
        public static EnemyType Type;
        public static EnemyType BabyType;

        /// <summary>
        /// The crop target. raiding only means something while hasRaid is true, and raidCheck is a
        /// countdown in seconds to the next scan.
        /// </summary>
        BlockKey raiding;  bool hasRaid;  float raidCheck;
        public static int Raids;      // carrot crops robbed (probe/diagnostics)
        /// <summary>
        /// The hop phase keeps growing, and only its fractional part is used.
        /// </summary>
        float hop;

        protected override string Sound => "rabbit";
        protected override bool Passive => true;
        protected override string Tempt => "carrot";
        protected override string[] Foods => new[] { "carrot", "golden_carrot", "dandelion" };

        /// <summary>walks to a ripe carrot crop and takes one step off its growth state (state & 7), removing it when it's down to nothing</summary>
        public override void DoAIInterval()
        {
            base.DoAIInterval();           // roam/graze
            // Only the server raids. Babies, dead rabbits and panicking rabbits skip it, but the
            // base roaming above has already run.
            if (!IsServer || isEnemyDead || IsBaby || Panicking || BlockWorld.Instance == null) return;
            var world = BlockWorld.Instance;

            if (hasRaid)                   // on the way to (or at) the crop
            {
                var inst = world.Get(raiding);
                // The crop is checked again on every interval, because it may have been broken,
                // replaced or already plucked below 7 by another rabbit.
                if (inst == null || inst.Data.Def != Blocks.CarrotCrop || (inst.Data.State & 7) != 7)
                { hasRaid = false; return; }                                       // someone got there first
                var center = world.WorldCenter(raiding);
                Vector3 d = center - transform.position;
                // Height and flat distance are judged apart. Only a crop above the rabbit is
                // limited by height, since a negative vert always passes.
                float vert = d.y;
                d.y = 0f;
                float flat = d.magnitude;
                if (flat > 1.4f * BlockWorld.S || vert > 1.6f * BlockWorld.S)
                {
                    // Update's landing half can leave the speed at 0.05, so it is raised back to
                    // roam speed here to make the path to the crop actually move.
                    if (agent.speed < RoamSpeed) agent.speed = RoamSpeed;
                    SetDestinationToPosition(center);
                    return;
                }
                var data = inst.Data;      // one pluck
                // Raids only start at a state of 7, so one pluck writes back 6 and leaves the
                // upper bits alone. For example, 0x0F becomes 0x0E.
                int tick = data.State & 7;
                if (tick <= 0) BlockNet.ServerBroadcastOp(Op.Remove(raiding));
                else { data.State = (byte)((data.State & ~7) | (tick - 1)); BlockNet.ServerBroadcastOp(Op.State(raiding, data)); }
                BlockNet.ServerSound(center, "eat", 0.6f, 1.4f);
                // This is a static count, so it adds up across every rabbit instance.
                hasRaid = false; Raids++;
                return;
            }

            // This is only reached when no raid is in progress. The countdown drops by
            // AIIntervalTime each interval, so a scan runs at most every 3 seconds.
            if ((raidCheck -= AIIntervalTime) > 0f) return;   // check for a ripe crop every 3s
            raidCheck = 3f;
            const float Near = 8f;                 // metres
            // Only crops strictly closer than 8 metres count. Every block in the world is checked,
            // and the nearest ripe carrot crop wins. If none is found, hasRaid stays false.
            float best = Near * BlockWorld.S;
            foreach (var inst in world.Blocks.Values)
                if (inst.Data.Def == Blocks.CarrotCrop && (inst.Data.State & 7) == 7)
                {
                    float dist = Vector3.Distance(world.WorldCenter(inst.Key), transform.position);
                    if (dist < best) { best = dist; raiding = inst.Key; hasRaid = true; }
                }
        }

        protected override float RoamSpeed => 1.6f;
        protected override float PanicSpeed => 5.5f;

        // ------- coats -------

        /// <summary>which coat this one wears</summary>
        protected virtual string Coat()
        {
            // A rabbit named Toast gets the toast coat in any biome.
            if (ShipMobs.NameOf(this) == "Toast") return "toast";
            // LookId is scrambled by multiplying it, and the result is taken mod 100 to give a
            // pick from 0 to 99. Every client with the same LookId gets the same coat.
            int pick = (int)(LookId * 2654435761UL % 100);
            // In snow, a pick of 80 to 99 (20%) gives white_splotched. In desert the coat is
            // always gold. Anywhere else, 90 to 99 gives black (10%), 50 to 89 gives salt (40%)
            // and 0 to 49 gives brown (50%).
            if (Variants.Snowy) return pick >= 80 ? "white_splotched" : "white";
            if (Variants.Desert) return "gold";
            if (pick >= 50) return pick >= 90 ? "black" : "salt";
            return "brown";
        }

        /// <summary>
        /// This cache is static, so all rabbits and killer bunnies share one material for each coat
        /// name.
        /// </summary>
        static readonly Dictionary<string, Material> coats = new Dictionary<string, Material>();

        /// <summary>
        /// Runs the coat choice and material assignment again for an existing rabbit.
        /// </summary>
        public void Relook() { ApplyLook(); }
        public override void OnNetworkSpawn() { base.OnNetworkSpawn(); ApplyLook(); }   // look lands late over the network

        protected override void ApplyLook()
        {
            string coat = Coat();
            // A material is made only the first time a coat name is seen. Its texture path is
            // entity/rabbit/ followed by the coat, with the same brown fallback colour as
            // BuildModel.
            if (!coats.TryGetValue(coat, out var m)) coats[coat] = m = EntityModels.Material("LMC_Rabbit_" + coat, "entity/rabbit/" + coat, new Color(0.55f, 0.4f, 0.3f));
            var holder = transform.Find("Model");
            // With no Model child there is nothing to recolour. Inactive renderers are included,
            // and all of them share the one material.
            if (holder == null) return;
            foreach (var r in holder.GetComponentsInChildren<MeshRenderer>(true)) r.sharedMaterial = m;
        }

        /// <summary>hops: the model arcs up while it surges forward, then sits nearly still for the other half of the hop</summary>
        public override void Update()
        {
            base.Update();
            if (isEnemyDead) return;
            hop += Time.deltaTime / 0.5f;                 // a hop every half a second
            // t runs from 0 to 1, so the rising half of each cycle lasts 0.25 s.
            float t = hop % 1f;
            bool rising = t < 0.5f;
            if (IsOwner && agent != null)
            {
                // Only the owner writes the speed. A hostile bunny that is chasing always hops,
                // while a passive rabbit only hops once something else has pushed the speed above
                // 0.1. When rising, the speed is 1.8 times the base speed: panic gives 9.9,
                // roaming gives 2.88, and landing gives 0.05.
                if (agent.speed > 0.1f || (currentBehaviourStateIndex == 1 && !Passive))   // only while on the move
                    // surge while rising, near-still while landing
                    agent.speed = rising ? (Panicking ? PanicSpeed : currentBehaviourStateIndex == 1 && !Passive ? ChaseSpeed : RoamSpeed) * 1.8f : 0.05f;
            }
            var model = transform.Find("Model");
            // The height peaks at 0.18 when t is 0.25, because sin(π/2) is 1. It stays at 0 for
            // the whole landing half, and it overwrites the Model's x and z.
            if (model != null) model.localPosition = Vector3.up * (rising ? Mathf.Sin(t / 0.5f * Mathf.PI) * 0.18f : 0f);
        }

        protected override void ServerDrops(Vector3 at)
        {
            // Hide drops half the time and meat always drops. A foot has a 10% chance, but only on
            // a player kill. Any key missing from ModItems is skipped quietly.
            if (UnityEngine.Random.value < 0.5f && ModItems.ByKey.TryGetValue("rabbit_hide", out Item hide))
                ModItems.ServerSpawnStack(hide, 1, at);
            if (ModItems.ByKey.TryGetValue("raw_rabbit", out Item meat)) ModItems.ServerSpawnStack(meat, 1, at);
            if (KilledByPlayer && UnityEngine.Random.value < 0.1f && ModItems.ByKey.TryGetValue("rabbit_foot", out Item foot))
                ModItems.ServerSpawnStack(foot, 1, at);
        }

        /// <summary>once in a while is one of the other kind</summary>
        public const float KillerChance = 0.005f;                         // one in two hundred

        /// <summary>
        /// A rabbit can only be replaced once the killer type has been registered.
        /// </summary>
        protected override EnemyType ReplaceWith() =>
            KillerBunnyAI.Type != null && Random.value < KillerChance ? KillerBunnyAI.Type : null;

        public static void Register()
        {
            // Returning early here also leaves KillerBunnyAI.Type null, so ReplaceWith never swaps
            // anything in.
            if (Plugin.RabbitRarity.Value <= 0) return;            // switched off: the mob simply never spawns
            Type = Register<RabbitAI>("Rabbit", "Rabbit", "Hops about", Plugin.RabbitRarity.Value, 1, 0.6f, 4, 1.6f, BuildModel);
            // The kit uses the same rig, scaled to half size.
            BabyType = RegisterBaby<RabbitAI>(Type, "BabyRabbit", "Kit", 1, 0.4f, 1.6f, b => { BuildModel(b); b.localScale = Vector3.one * 0.5f; });
            // This passes 0 where the rabbit passes its configured rarity.
            KillerBunnyAI.Type = Register<KillerBunnyAI>("KillerBunny", "The Killer Bunny", "Run away", 0, 1, 0.6f, 2, 1.6f, BuildModel);
        }

        // ------- model -------
        private static Material sharedMat;

        /// <summary>
        /// sharedMat is built once from the brown texture and used for every part of both rigs.
        /// ApplyLook later swaps in the coat's own material. A missing texture falls through to the
        /// 121 rig.
        /// </summary>
        public static void BuildModel(Transform parent)
        {
            // the rig follows the texture's layout: 64 pixels tall gets the one rig, anything else the other
            if (sharedMat == null) sharedMat = EntityModels.Material("LMC_Rabbit", "entity/rabbit/brown", new Color(0.55f, 0.4f, 0.3f));
            var t = sharedMat.mainTexture;
            if (t != null && t.height == 64) { BuildModel26(parent); return; }
            BuildModel121(parent);
        }

        /// <summary>the rig for coat textures 64 pixels tall</summary>
        static void BuildModel26(Transform parent)
        {
            // S is one sixteenth of a block, so the part coordinates below are in block pixels.
            float S = 0.0625f * BlockWorld.S;
            Transform Pivot(Transform under, string name, Vector3 at, Vector3 euler)
            {
                var go = new GameObject(name).transform;
                go.SetParent(under, false); go.localPosition = at * S; go.localRotation = Quaternion.Euler(euler);
                return go;
            }
            // The body pitches down by 22.5°, and the head pivot, which is a child of the body,
            // pitches back up by 22.5° so the head sits level.
            Transform body = Pivot(parent, "BodyPivot", new Vector3(0, 1, -4), new Vector3(-22.5f, 0, 0));
            EntityModels.Part(body, "Body", new Vector3(0, 3, 4), new Vector3(8, 6, 10), 0, 0, S, sharedMat);
            Transform tailBase = Pivot(body, "TailPivot", new Vector3(0, 4.9916f, -0.0125f), Vector3.zero);
            EntityModels.Part(tailBase, "Tail", new Vector3(0, 1.0084f, -0.9875f), new Vector3(4, 4, 4), 20, 16, S, sharedMat);
            Transform head = Pivot(body, "HeadPivot", new Vector3(0, 5.2929f, 8.1213f), new Vector3(22.5f, 0, 0));
            EntityModels.Part(head, "Head", new Vector3(0, 0.5f, 1.5f), new Vector3(5, 5, 5), 0, 16, S, sharedMat);
            foreach (var ear in new[] { ("EarL", 1.5f, 32), ("EarR", -1.5f, 26) })
            {
                var (name, x, u) = ear;
                var pivot = Pivot(head, name, new Vector3(x, 3.7071f, 0.8787f), Vector3.zero);
                EntityModels.Part(pivot, "Ear", new Vector3(0, 1.7929f, -0.3787f), new Vector3(2, 5, 1), u, 0, S, sharedMat);
            }
            var frontLegs = Pivot(body, "FrontLegs", new Vector3(0, 1.5349f, 6.3108f), Vector3.zero);
            // Each tuple holds the name, x, z, part offset and texture u. The two front legs
            // differ slightly in z and offset.
            foreach (var leg in new[] { ("LegFR", -2f, -0.3827f, new Vector3(0.1f, -1f, -0.1f), 36), ("LegFL", 2f, -0.4827f, new Vector3(0, -1f, 0f), 44) })
            {
                var (name, x, z, offset, u) = leg;
                var pivot = Pivot(frontLegs, name, new Vector3(x, -1.9239f, z), new Vector3(22.5f, 0, 0));
                EntityModels.Part(pivot, "Leg", offset, new Vector3(2, 4, 2), u, 18, S, sharedMat);
            }
            // The back legs hang from the parent rather than the body, so the body's pitch does
            // not tilt them.
            Transform backLegs = Pivot(parent, "BackLegs", new Vector3(0, 1, -4), Vector3.zero);
            foreach (var leg in new[] { ("HindR", -3f, -22.5f, 20), ("HindL", 3f, 22.5f, 36) })
            {
                var (name, x, hocks, u) = leg;
                var cluster = Pivot(backLegs, name, new Vector3(x, -0.5f, 0), Vector3.zero);
                // Each haunch is turned about Y, by -22.5° on the right and +22.5° on the left.
                var haunch = Pivot(cluster, "Haunch", new Vector3(0, 0.5f, 0), new Vector3(0, hocks, 0));
                Vector3 offset = new Vector3(0, -0.5f, 2);
                EntityModels.Part(haunch, "Foot", offset, new Vector3(2, 1, 6), u, 24, S, sharedMat);
            }
        }

        static void BuildModel121(Transform parent)
        {
            // This rig uses the same pixel units at 0.6 scale.
            float S = 0.0625f * BlockWorld.S * 0.6f;
            Transform body = new GameObject("BodyPivot").transform;
            body.SetParent(parent, false);
            body.localPosition = new Vector3(0, 5, -8) * S; body.localRotation = Quaternion.Euler(-20, 0, 0);
            EntityModels.Part(body, "Body", new Vector3(0, -0.5f, 5), new Vector3(6, 5, 10), 0, 0, S, sharedMat);
            // The head is parented to the root, not the body, so it does not take the body's -20°
            // pitch.
            Transform head = new GameObject("HeadPivot").transform;
            head.SetParent(parent, false);
            head.localPosition = new Vector3(0, 8, 1) * S;
            EntityModels.Part(head, "Head", new Vector3(0, 2, 2.5f), new Vector3(5, 4, 5), 32, 0, S, sharedMat);
            EntityModels.Part(head, "Nose", new Vector3(0, 2, 5), new Vector3(1, 1, 1), 32, 9, S, sharedMat);
            EntityModels.Part(head, "EarR", new Vector3(-1.5f, 6.5f, 0.5f), new Vector3(2, 5, 1), 52, 0, S, sharedMat)
                .transform.localRotation = Quaternion.Euler(0, 15, 0);
            EntityModels.Part(head, "EarL", new Vector3(1.5f, 6.5f, 0.5f), new Vector3(2, 5, 1), 58, 0, S, sharedMat)
                .transform.localRotation = Quaternion.Euler(0, -15, 0);
            EntityModels.Part(parent, "Tail", new Vector3(0, 4, -8), new Vector3(3, 3, 2), 52, 6, S, sharedMat)
                .transform.localRotation = Quaternion.Euler(-20, 0, 0);
            // Each tuple holds the name, x, haunch u and foot u. Only the haunch is tilted; the
            // foot stays flat.
            foreach (var q in new[] { ("LegBL", 3f, 30, 26), ("LegBR", -3f, 16, 8) })
            {
                var (name, x, u, footU) = q;
                var pivot = new GameObject(name).transform;
                pivot.SetParent(parent, false);
                pivot.localPosition = new Vector3(x, 6.5f, -3.7f) * S;
                var haunch = EntityModels.Part(pivot, "Haunch", new Vector3(0, -2, -2.5f), new Vector3(2, 4, 5), u, 15, S, sharedMat);
                haunch.transform.localRotation = Quaternion.Euler(-20, 0, 0);
                EntityModels.Part(pivot, "Foot", new Vector3(0, -6, 0.2f), new Vector3(2, 1, 7), footU, 24, S, sharedMat);
            }
            foreach (var q in new[] { ("LegL", 3f, 8), ("LegR", -3f, 0) })
            {
                var (name, x, u) = q;
                var pivot = new GameObject(name).transform;
                pivot.SetParent(parent, false);
                pivot.localPosition = new Vector3(x, 7, 1) * S;
                EntityModels.Part(pivot, "Leg", new Vector3(0, -3.5f, 0), new Vector3(2, 7, 2), u, 15, S, sharedMat);
            }
        }
    }

    /// <summary>
    /// The rabbit that isn't one - its own coat, and hostile.
    /// ReplaceWith always returns null, so it never turns into anything else.
    /// </summary>
    public class KillerBunnyAI : RabbitAI
    {
        /// <summary>
        /// Assigned inside RabbitAI.Register, and null if that returns early.
        /// </summary>
        public static EnemyType Type;

        protected override bool Passive => false;
        protected override bool HatesLight => false;
        public override bool GnawsBlocks => false;
        protected override int Damage => 33;
        protected override float ChaseSpeed => 4.8f;
        /// <summary>
        /// An empty array, so nothing counts as food for it.
        /// </summary>
        protected override string[] Foods => new string[0];

        protected override EnemyType ReplaceWith() => null;

        // one coat - they don't come any other way
        protected override string Coat() => "caerbannog";
    }
}
