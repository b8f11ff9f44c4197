/*
 * Spawns short-lived spark cubes. SwirlSpark builds a cube without a collider or shadow, gives it
 * the emissive material tinted to one colour, and attaches a Spark. Each frame the Spark moves the
 * cube at a fixed velocity and shrinks it in step with its age, then destroys it once its life
 * runs out.
 */
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>The totem's swirl of sparks, also lent to potions, arrows and snowballs.</summary>
    public static class Totem
    {
        /// <summary>One small unlit spark drifting at vel (metres per second), shrinking away over life seconds.</summary>
        public static void SwirlSpark(Vector3 at, Color color, Vector3 vel, float size, float life)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "LMC_Spark";
            Object.Destroy(go.GetComponent<Collider>());
            go.transform.position = at;
            go.transform.localScale = Vector3.one * size;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = Atlas.Emissive;
            // Reading material gives this renderer its own copy, so the tint leaves the shared
            // emissive material untouched.
            mr.material.color = color;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.AddComponent<Spark>().Set(vel, size, life);
        }

        private class Spark : MonoBehaviour
        {
            private Vector3 vel;
            private float size, life, age;

            /// <summary>
            /// The 0.01 floor keeps age / life from dividing by zero.
            /// </summary>
            public void Set(Vector3 v, float s, float l) { vel = v; size = s; life = Mathf.Max(0.01f, l); }

            private void Update()
            {
                age += Time.deltaTime;
                if (age >= life) { Destroy(gameObject); return; }
                transform.position += vel * Time.deltaTime;
                // Example: size 0.2 and life 1 give a scale of 0.1 at age 0.5.
                transform.localScale = Vector3.one * (size * (1f - age / life));
            }
        }
    }
}
