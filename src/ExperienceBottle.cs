/*
 * Throw spends one bottle unless in local creative, aims it about 20 degrees above the view and
 * asks the network layer to spawn it; Launch builds the flying object with its sprite model and
 * throw sound. Each frame Update applies gravity and casts a ray along that frame's step, so the
 * bottle shatters at the first surface it would cross. Shatter plays the glass effects everywhere,
 * and on the host it checks for a living player nearby before paying XP. The static counters tally
 * throws, breaks and XP across all bottles.
 */
using UnityEngine;
using GameNetcodeStuff;

namespace LethalMinecraft
{
    // A thrown experience bottle: it arcs out of the player's view, tumbles while it
    // flies, and shatters on the first thing it hits. On the host a shattered bottle
    // pays out 3-11 XP when a living player is close enough.
    public class ExperienceBottle : MonoBehaviour
    {
        public const string Key = "experience_bottle";
        public const float Speed = 14f;
        public const float Gravity = 14f;
        public const float Life = 5f;
        public static int Thrown;
        public static int Broken;
        public static int XpGiven;

        Vector3 vel;
        float age;

        public static void Throw(PlayerControllerB p)
        {
            // When Take returns null there was nothing to spend, so the throw stops before any
            // network request is sent.
            if (!GameModes.LocalCreative && Inventory.Take(p, p.currentItemSlot, 1) == null) return;
            Transform cam = p.gameplayCamera.transform;
            // thrown a little above the crosshair, like a snowball
            Vector3 dir = Quaternion.AngleAxis(-20f, cam.right) * cam.forward;
            // The direction is a rotated unit vector, so the launch speed is exactly Speed (14),
            // starting half a unit in front of the camera.
            BlockNet.RequestXpBottle(cam.position + cam.forward * 0.5f, dir * Speed);
            Thrown++;
        }

        public static void Launch(Vector3 from, Vector3 vel)
        {
            var root = new GameObject("LMC_XpBottle");
            root.transform.position = from;
            // The velocity is set right after AddComponent, before the component's first Update
            // can move it.
            root.AddComponent<ExperienceBottle>().vel = vel;
            var model = new GameObject("model");
            model.transform.SetParent(root.transform, false);
            // Update rotates the root, so this scaled child tumbles with it.
            model.transform.localScale = Vector3.one * 0.4f;
            model.AddComponent<MeshFilter>().sharedMesh = MeshBuilder.ExtrudedSprite(
                Atlas.Tiles.ContainsKey("item_experience_bottle") ? "item_experience_bottle" : "item_glass_bottle");
            var rd = model.AddComponent<MeshRenderer>();
            rd.sharedMaterial = Atlas.Cutout;
            Atlas.NoDecals(rd);
            Sounds.Play("snowball.throw", from, 0.6f, Random.Range(0.9f, 1.1f), 16f);
        }

        void Update()
        {
            age += Time.deltaTime;
            // A bottle still flying after 5 seconds is removed without shattering, so it makes no
            // sound and pays no XP.
            if (age > Life) { Destroy(gameObject); return; }
            // Velocity is updated before the step is taken; at 60 fps gravity takes about 0.23
            // from vel.y each frame.
            vel += Vector3.down * Gravity * Time.deltaTime;
            Vector3 pos = transform.position;
            Vector3 step = vel * Time.deltaTime;
            float len = step.magnitude;
            transform.Rotate(Vector3.right, 600f * Time.deltaTime, Space.Self);
            RaycastHit hit;
            // The ray reaches 0.05 past this frame's step to catch a surface just ahead, and a
            // near-zero step is skipped so it is never normalized by zero.
            if (len > 0.0001f && Physics.Raycast(pos, step / len, out hit, len + 0.05f,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault | 1 << BlockWorld.SolidLayer,
                    QueryTriggerInteraction.Ignore))
            {
                Redstone.ServerProjectileHit(hit, false);
                // Pushing the point 0.1 out along the normal keeps the effects in front of the
                // surface.
                Shatter(hit.point + hit.normal * 0.1f);
                return;
            }
            transform.position = pos + step;
        }

        void Shatter(Vector3 at)
        {
            Broken++;
            Sounds.Play("break.glass", at, 0.9f, Random.Range(0.9f, 1.1f), 20f);
            SplashBits.Play(at, new Color(0.22f, 0.36f, 0.78f));
            if (BlockNet.IsServer)
            {
                // Random.Range with ints excludes its maximum, so each term is 0 to 4: totals run
                // 3 to 11, and 7 is the most likely.
                int amount = 3 + Random.Range(0, 5) + Random.Range(0, 5);
                // only pays out when a living player is within reach
                PlayerControllerB who = null;
                float best = 8f * BlockWorld.S;
                foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
                    if (p != null && p.isPlayerControlled && !p.isPlayerDead)
                    {
                        float d = Vector3.Distance(p.transform.position, at);
                        if (d < best) { best = d; who = p; }
                    }
                if (who != null)
                {
                    // The nearest player only decides whether anything is paid; that player is not
                    // passed on.
                    BlockNet.ServerXp(ulong.MaxValue, amount, at);
                    XpGiven += amount;
                }
            }
            Destroy(gameObject);
        }
    }
}
