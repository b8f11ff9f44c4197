using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// Firework rockets and stars. A rocket's flight and explosions are registered as a raw "F:"
    /// string beside the enchantment lists, and the item data holds its id:
    /// "F:flight;shape,colors,fades,trail,twinkle|..." with colours as hex separated by '.'.
    /// </summary>
    public static class Fireworks
    {
        public enum Shape : byte { SmallBall, LargeBall, Star, Creeper, Burst }

        public class Explosion
        {
            public Shape Shape;
            public List<int> Colors = new List<int>();
            public List<int> Fades = new List<int>();
            public bool Trail, Twinkle;
        }

        public class Rocket
        {
            public int Flight = 1;
            public List<Explosion> Explosions = new List<Explosion>();
        }

        public static int CrossbowShots;
        public static float DevSize = 1f;
        public static float DevGlow = 1f;

        /// <summary>Half outlines (x ≥ 0, top to bottom); the spark cloud mirrors them.</summary>
        public static readonly float[][] StarCoords = Enumerable.Range(0, 6)
            .Select(i => { float a = i * Mathf.PI / 5f, r = i % 2 == 0 ? 1f : 0.4f; return new[] { r * Mathf.Sin(a), r * Mathf.Cos(a) }; })
            .ToArray();
        public static readonly float[][] CreeperCoords =
        {
            new[] { 0f, 0.2f }, new[] { 0.2f, 0.2f }, new[] { 0.2f, 0.6f }, new[] { 0.6f, 0.6f },
            new[] { 0.6f, 0.2f }, new[] { 0.2f, 0.2f }, new[] { 0.2f, 0f }, new[] { 0.4f, 0f },
            new[] { 0.4f, -0.6f }, new[] { 0.2f, -0.6f }, new[] { 0.2f, -0.4f }, new[] { 0f, -0.4f },
        };

        /// <summary>The rocket an id stands for; an unknown id is a plain flight-1 rocket.</summary>
        public static Rocket RocketOfId(int id)
        {
            var r = new Rocket();
            var text = id > 0 ? EnchSets.RawOf(id) : null;
            if (text == null || !text.StartsWith("F:")) return r;
            var parts = text.Substring(2).Split(';');
            if (int.TryParse(parts[0], out int f)) r.Flight = Mathf.Clamp(f, 1, 3);
            if (parts.Length > 1)
                foreach (var e in parts[1].Split('|').Where(s => s.Length > 0))
                    r.Explosions.Add(Parse(e));
            return r;
        }

        private static Explosion Parse(string s)
        {
            var f = s.Split(',');
            List<int> Hex(int i) => i < f.Length
                ? f[i].Split('.').Where(x => x.Length > 0).Select(x => int.TryParse(x, System.Globalization.NumberStyles.HexNumber, null, out int c) ? c : 0xFFFFFF).ToList()
                : new List<int>();
            return new Explosion
            {
                Shape = byte.TryParse(f[0], out byte sh) && sh <= (byte)Shape.Burst ? (Shape)sh : Shape.SmallBall,
                Colors = Hex(1), Fades = Hex(2),
                Trail = f.Length > 3 && f[3] == "1", Twinkle = f.Length > 4 && f[4] == "1",
            };
        }

        /// <summary>How long a rocket flies, in ticks: 10 per flight level plus a little luck.</summary>
        public static int LifeTicks(int flight) => 10 * (flight + 1) + Random.Range(0, 6) + Random.Range(0, 7);

        /// <summary>"Flight 2, 3 stars", or null for anything that isn't a firework.</summary>
        public static string Describe(string key)
        {
            var t = ItemData.TypeOf(key);
            if (t != "firework_rocket" && t != "firework_star") return null;
            var r = RocketOfId(ItemData.Of(key));
            if (t == "firework_star") return r.Explosions.Count > 0 ? r.Explosions[0].Shape.ToString() : null;
            return "Flight " + r.Flight + (r.Explosions.Count > 0 ? ", " + r.Explosions.Count + (r.Explosions.Count == 1 ? " star" : " stars") : "");
        }

        /// <summary>Everyone: a rocket flies from a point at vel (blocks per tick) for its life, or
        /// until it hits something, and bursts into its stars; the local player caught close is hurt.</summary>
        public static void Launch(Vector3 from, Vector3 vel, int rocketId, int lifeTicks, ulong shooter)
        {
            var go = new GameObject("LMC_Rocket");
            go.transform.position = from;
            go.AddComponent<Flight>().Set(RocketOfId(rocketId), vel, lifeTicks, shooter);
            Sounds.Play("firework.launch", from, 1f, 1f, 48f);
        }

        private class Flight : MonoBehaviour
        {
            private Rocket rocket;
            private Vector3 vel;
            private int life, age;
            private ulong shooter;
            private float acc;

            public void Set(Rocket r, Vector3 v, int l, ulong who) { rocket = r; vel = v; life = l; shooter = who; }

            private void Update()
            {
                acc += Time.deltaTime;
                while (acc >= 0.05f)
                {
                    acc -= 0.05f;
                    Vector3 step = vel * BlockWorld.S;
                    int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer) : 1 << BlockWorld.SolidLayer;
                    if (++age > 2 && Physics.Raycast(transform.position, step.normalized, out RaycastHit hit, step.magnitude, mask, QueryTriggerInteraction.Ignore)
                        && (hit.collider.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>() is not { } p || p.actualClientId != shooter))
                    { transform.position = hit.point; Burst(); return; }
                    transform.position += step;
                    if (age >= life) { Burst(); return; }
                }
            }

            private void Burst()
            {
                Vector3 at = transform.position;
                Destroy(gameObject);
                if (rocket.Explosions.Count == 0) { Sounds.Play("firework.blast", at, 0.5f, 1f, 64f); return; }
                var cloud = SparkCloud.Make(at);
                foreach (var e in rocket.Explosions) cloud.Burst(e, vel, 0);
                if (rocket.Explosions.Any(e => e.Twinkle)) cloud.TwinkleSoundIn = 1.5f;
                cloud.Release();
                bool large = rocket.Explosions.Any(e => e.Shape == Shape.LargeBall);
                Sounds.Play(large ? "firework.large_blast" : "firework.blast", at, 1f, 1f, 160f);
                // Within five blocks: the block game's 5 + 2 per star, falling off with distance,
                // at five times its health.
                var me = GameNetworkManager.Instance?.localPlayerController;
                if (me == null || me.isPlayerDead) return;
                float d = Vector3.Distance(me.transform.position + Vector3.up * (0.5f * BlockWorld.S), at) / BlockWorld.S;
                if (d >= 5f) return;
                int dmg = Mathf.RoundToInt((5 + 2 * rocket.Explosions.Count) * Mathf.Sqrt((5f - d) / 5f) * 5f);
                if (dmg > 0) me.DamagePlayer(dmg, true, true, CauseOfDeath.Blast, 0, false, (me.transform.position - at).normalized * 5f);
            }
        }

        /// <summary>A firework star shows its first colour.</summary>
        public static void ApplyModel(GrabbableObject g)
        {
            if (g is not StackItem s || s.ItemKey != "firework_star" || g.mainObjectRenderer == null) return;
            var r = RocketOfId(StackData.Of(g));
            if (r.Explosions.Count == 0 || r.Explosions[0].Colors.Count == 0) return;
            int c = r.Explosions[0].Colors[0];
            g.mainObjectRenderer.material.color = new Color(((c >> 16) & 255) / 255f, ((c >> 8) & 255) / 255f, (c & 255) / 255f);
        }
    }
}
