using System;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>A thrown splash potion: flies in an arc, and on impact applies its effect to players and
    /// mobs within four blocks, scaled by their distance from the splash.</summary>
    public class SplashPotion : MonoBehaviour
    {
        /// <summary>
        /// Speed is in units per second, gravity in units per second squared, and life in seconds.
        /// </summary>
        public const float Speed = 10f, Gravity = 14f, Life = 6f;
        public static int Thrown, Broken, Applied;
        public static float LastShare;  // the effect share a player received on the last break

        private Vector3 vel;
        private float age;
        private string key;
        private ulong thrower;

        /// <summary>Throws the held potion: takes one from the slot (unless in creative) and asks the server to launch it.</summary>
        public static void Throw(PlayerControllerB p, string key)
        {
            // In survival, an empty slot stops the throw. Creative throws without taking anything.
            if (!GameModes.LocalCreative && Inventory.Take(p, p.currentItemSlot) == null) return;
            Transform cam = p.gameplayCamera.transform;
            // Aimed 20 degrees above the view direction.
            Vector3 dir = Quaternion.AngleAxis(-20f, cam.right) * cam.forward;
            // The bottle starts half a unit ahead of the camera.
            BlockNet.RequestSplash(cam.position + cam.forward * 0.5f, dir * Speed, ItemData.TypeOf(key));
            Thrown++;
        }

        /// <summary>One spawn per client for the flying bottle visual (state travels by its arguments).</summary>
        public static void Launch(Vector3 from, Vector3 vel, string key, ulong thrower)
        {
            GameObject go = new GameObject("LMC_SplashPotion");
            go.transform.position = from;
            SplashPotion s = go.AddComponent<SplashPotion>();
            s.vel = vel; s.key = key; s.thrower = thrower;
            GameObject model = new GameObject("model");
            model.transform.SetParent(go.transform, false);
            model.transform.localScale = Vector3.one * 0.4f;
            string tile = "item_" + key;
            model.AddComponent<MeshFilter>().sharedMesh = MeshBuilder.ExtrudedSprite(
                Atlas.Tiles.ContainsKey(tile) ? tile : "item_glass_bottle");
            Renderer r = model.AddComponent<MeshRenderer>();
            r.sharedMaterial = Atlas.Cutout;
            Atlas.NoDecals(r);
            Sounds.Play("snowball.throw", from, 0.6f, UnityEngine.Random.Range(0.9f, 1.1f), 16f);
        }

        private void Update()
        {
            age += Time.deltaTime;
            // A bottle that hits nothing in 6 s vanishes without breaking and has no effect.
            if (age > Life) { Destroy(gameObject); return; }
            vel += Vector3.down * Gravity * Time.deltaTime;
            Vector3 from = transform.position;
            Vector3 step = vel * Time.deltaTime;
            float dist = step.magnitude;
            transform.Rotate(Vector3.right, 600f * Time.deltaTime, Space.Self);  // end-over-end tumble
            // Players first, then blocks.
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                if (p.actualClientId == thrower && age < 0.3f) continue;  // the bottle leaves behind us
                // Players are tested at chest height with a 0.6 radius, before the block ray. A
                // player standing in front of a wall therefore takes the hit.
                if (Vector3.Distance(p.transform.position + Vector3.up * 0.9f, from) < 0.6f)
                {
                    // Every client flies its own bottle, so "direct" only means the local player
                    // was hit.
                    Break(from, p == GameNetworkManager.Instance?.localPlayerController);
                    return;
                }
            }
            // The dist check avoids dividing by zero. The ray reaches 0.05 past this step.
            if (dist > 0.0001f && Physics.Raycast(from, step / dist, out RaycastHit hit, dist + 0.05f,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer), QueryTriggerInteraction.Ignore))
            {
                Redstone.ServerProjectileHit(hit);
                // The splash point is pushed 0.1 off the surface.
                Break(hit.point + hit.normal * 0.1f);
                return;
            }
            transform.position = from + step;
        }

        private void Break(Vector3 at, bool direct = false)
        {
            Broken++;
            Sounds.Play("break.glass", at, 0.9f, UnityEngine.Random.Range(0.9f, 1.1f), 20f);
            // An unknown key still breaks with a default blue splash but applies no effects.
            Potions.Def def; Potions.Defs.TryGetValue(key, out def);
            SplashBits.Play(at, def != null ? def.Color : new Color(0.22f, 0.36f, 0.78f));
            // Mobs within four blocks get their share on the server.
            if (def != null && BlockNet.IsServer && RoundManager.Instance != null)
                foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies.ToList())
                {
                    if (e == null || e.isEnemyDead) continue;
                    float md = Vector3.Distance(e.transform.position, at) / BlockWorld.S;
                    // The share is 1 at the splash, 0.5 at 2 blocks and 0 at 4.
                    if (md < 4f) MobEffects.Apply(e, def, 1f - md / 4f, ServerLogic.PlayerFor(thrower));
                }
            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            // Each client applies the effect only to its own player.
            if (def != null && local != null && !local.isPlayerDead)
            {
                float d = Vector3.Distance(local.transform.position, at) / BlockWorld.S;
                // At 1 block the share is 0.75.
                float share = direct ? 1f : 1f - d / 4f;  // hitting the entity itself counts as direct
                if (share > 0f) { Potions.Apply(def, share); Applied++; LastShare = share; }
            }
            Destroy(gameObject);
        }
    }
}
