/*
 * Moves a fireball each frame along its direction, sweeping a sphere over the whole step so it
 * cannot skip past thin colliders, and also stops it when it comes close to a living player.
 * Launch creates the object and plays the ignite sound on whichever peer calls it. Update advances
 * the fireball and calls Burst on contact. In Burst only the host changes blocks and starts fire,
 * and then every copy destroys itself. A fireball that meets nothing is removed after Life
 * seconds.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// A fireball in flight, one copy on every peer (BlockNet.ServerFireball). A ghast's explodes
    /// where it stops; a small one sets fire there. Only the host's copy acts on the hit.
    /// </summary>
    public class Fireball : MonoBehaviour
    {
        /// <summary>
        /// At 12 units per second for 10 seconds, a fireball that hits nothing travels at most 120
        /// units.
        /// </summary>
        const float Speed = 12f, Radius = 0.3f, Life = 10f;
        /// <summary>A ghast's fireball blows like one block of TNT power.</summary>
        const float Power = 1f;
        public static int Launched, Exploded;

        Vector3 dir;
        bool explode;
        float age;

        public static void Launch(Vector3 from, Vector3 dir, bool explode)
        {
            var go = new GameObject("LMC_Fireball");
            go.transform.position = from;
            var f = go.AddComponent<Fireball>();
            f.dir = dir.normalized;
            f.explode = explode;
            Launched++;
            Sounds.Play("ignite", from, 1f, Random.Range(0.8f, 1.2f), 48f);
        }

        void Update()
        {
            age += Time.deltaTime;
            if (age > Life) { Destroy(gameObject); return; }
            Vector3 pos = transform.position, step = dir * Speed * Time.deltaTime;
            // Without a round instance, the cast tests every layer (~0).
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
            bool hit = Physics.SphereCast(pos, Radius, dir, out RaycastHit h, step.magnitude, mask, QueryTriggerInteraction.Ignore);
            Vector3 at = hit ? h.point : pos + step;
            // The player test runs only when the sphere cast missed, and it checks the end point
            // of the step.
            if (!hit) hit = PlayerNear(at);
            transform.position = at;
            if (hit) Burst(at);
            else if (Random.value < 0.5f) Totem.SwirlSpark(at, new Color(1f, 0.55f, 0.1f), Random.insideUnitSphere * 0.3f, 0.08f, 0.3f);
        }

        static bool PlayerNear(Vector3 at)
        {
            if (StartOfRound.Instance == null) return false;
            // A player counts as hit when a point one unit above their position lies within 1.3
            // units (1 + Radius) of the fireball; dead or uncontrolled players are skipped.
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
                if (p != null && p.isPlayerControlled && !p.isPlayerDead
                    && Vector3.Distance(p.transform.position + Vector3.up * 1f, at) < 1f + Radius) return true;
            return false;
        }

        void Burst(Vector3 at)
        {
            if (BlockNet.IsServer)
            {
                if (explode)
                {
                    float r = Power * BlockWorld.S;
                    ServerLogic.ExplodeBlocks(at, r, -1, true);
                    BlockNet.ServerExplosion(at, r);
                    Fire.ServerIgniteAt(at);
                    Exploded++;
                }
                else Fire.ServerIgniteAt(at - dir * 0.2f);
            }
            Destroy(gameObject);
        }
    }
}
