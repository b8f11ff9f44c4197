/*
 * Runs a tameable parrot pet that can perch on its owner's shoulder, dance near a playing jukebox
 * and, on a server timer, imitate a nearby monster, a recorded player voice or its own chirp. The
 * server picks the imitation and passes a kind byte plus an optional network object id to
 * BlockNet.ServerParrotMimic; Mimic then plays it from each parrot's own voice source.
 * ParrotVoices keeps one VoiceTap per other player's voice chat source, rechecked once a second by
 * Tick. Each VoiceTap fills a rolling buffer from the audio thread under a lock, and Cut copies a
 * faded slice of it into a new AudioClip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace LethalMinecraft
{
    /// <summary>
    /// Marks the class so Harmony picks up the JumpOff postfix declared inside it.
    /// </summary>
    [HarmonyPatch]
    public class ParrotAI : PetAI
    {
        /// <summary>
        /// Static, so it holds the latest imitation by any parrot on this client: "monster …",
        /// "voice …" or "chirp".
        /// </summary>
        public static string LastMimic = "-";
        public const string Name = "Parrot";
        /// <summary>
        /// Set by Register; stays null when the rarity setting is zero or less.
        /// </summary>
        public static EnemyType Type;

        /// <summary>
        /// OnNetworkSpawn indexes this by NetworkObjectId modulo 5, so every client picks the same
        /// skin without syncing it; id 12 gives 12 % 5 = 2, "green".
        /// </summary>
        private static readonly string[] Feathers = { "red_blue", "blue", "green", "yellow_blue", "grey" };
        /// <summary>
        /// One material per feather variant, created on first use and shared by every parrot with
        /// that variant.
        /// </summary>
        private static readonly Dictionary<string, Material> mats = new();

        protected override string Sound => "parrot";
        protected override bool Passive => true;
        protected override string[] Food => new[] { "wheat_seeds", "pumpkin_seeds" };
        protected override float RoamSpeed => 1.5f;
        protected override float PanicSpeed => 5f;
        protected override float FollowSpeed => 5.5f;

        protected override void ServerDrops(Vector3 at)
        {
            // The integer Random.Range excludes its upper bound, so this drops 1 or 2 feathers;
            // nothing drops if no "feather" item is registered.
            if (ModItems.ByKey.TryGetValue("feather", out Item feather))
                ModItems.ServerSpawnStack(feather, Random.Range(1, 3), at);
        }

        // while perched it stays off the navmesh and rides on its owner's shoulder
        public bool Perched => Tamed && Sitting;

        /// <summary>
        /// Time.time deadline for the next server imitation: 8–20 s after Start, then 15–40 s after
        /// each one.
        /// </summary>
        private float nextMimic;
        /// <summary>
        /// Child source 0.8 units above the parrot with linear 3D rolloff to 30 units; plays
        /// monster clips and voice snippets.
        /// </summary>
        private AudioSource voice;

        /// <summary>
        /// Counts Mimic calls for all parrots on this client, chirp fallbacks included.
        /// </summary>
        public static int Mimics;

        public override void Start()
        {
            base.Start();
            nextMimic = Time.time + Random.Range(8f, 20f);
            GameObject v = new("ParrotVoice");
            v.transform.SetParent(transform, false);
            v.transform.localPosition = Vector3.up * 0.8f;
            voice = v.AddComponent<AudioSource>();
            voice.playOnAwake = false;
            voice.spatialBlend = 1f;
            voice.rolloffMode = AudioRolloffMode.Linear;
            voice.maxDistance = 30f;
            voice.pitch = 1.15f;
        }

        /// <summary>
        /// While perched, drops any navigation path and reports busy; otherwise defers to the base
        /// rule.
        /// </summary>
        protected override bool BusyAI()
        {
            if (Perched)
            {
                // ResetPath needs an enabled agent placed on a NavMesh, hence the guards.
                if (agent.enabled && agent.isOnNavMesh && agent.hasPath) agent.ResetPath();
                return true;
            }
            return base.BusyAI();
        }

        public bool Dancing { get; private set; }
        private float danceCheck;

        public override void Update()
        {
            base.Update();
            // Counts down so the jukebox lookup runs only every 0.5 s rather than every frame.
            if ((danceCheck -= Time.deltaTime) <= 0f)
            {
                danceCheck = 0.5f;
                Dancing = !isEnemyDead && Jukebox.PlayingNear(transform.position, 3.5f * BlockWorld.S);
            }
            // Rebuilt every frame: while dancing the model rolls ±18° and dips up to 12° at 9
            // rad/s; otherwise it snaps back to identity.
            Transform root = transform.Find("Model");
            if (root != null)
                root.localRotation = Dancing
                    ? Quaternion.Euler(0, 0, Mathf.Sin(Time.time * 9f) * 18f)
                      * Quaternion.Euler(Mathf.Abs(Mathf.Sin(Time.time * 9f)) * -12f, 0, 0)
                    : Quaternion.identity;
            // Only the owner toggles the agent. It is off while perched so navigation cannot pull
            // the bird off the shoulder. When re-enabled, it warps to the nearest NavMesh point
            // within 4 units if one is found.
            if (agent != null && IsOwner)
            {
                bool need = !Perched;
                if (agent.enabled != need)
                {
                    agent.enabled = need;
                    if (need && IsOwner && NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 4f, -1)) agent.Warp(hit.position);
                }
            }
            if (IsServer && !isEnemyDead && Time.time >= nextMimic)
            {
                // The next deadline is set before the attempt, so a round that plays nothing still
                // waits the full delay.
                nextMimic = Time.time + Random.Range(15f, 40f);
                ServerMimic();
            }
        }

        /// <summary>
        /// LateUpdate runs after every Update, so the shoulder pose uses the owner's position after
        /// this frame's movement.
        /// </summary>
        private void LateUpdate() => OnShoulder();

        public void OnShoulder()
        {
            if (!Perched || isEnemyDead) return;
            PlayerControllerB o = OwnerPlayer;
            if (o == null || o.isPlayerDead) return;
            // The offset is in the owner's local space (0.42 right, 1.95 up, 0.05 back); only yaw
            // is copied, so the bird never tilts with the player.
            transform.position = o.transform.TransformPoint(new Vector3(0.42f, 1.95f, -0.05f));
            transform.rotation = Quaternion.Euler(0f, o.transform.eulerAngles.y, 0f);
        }

        /// <summary>
        /// Picks the nearest living enemy within 25 units that is neither a pet nor a passive
        /// Minecraft mob and has an enemyType. Without one, it uses two separate random draws. With
        /// host voices allowed: voice 0.5, chirp 0.5 × 0.35 = 0.175, and nothing in the remaining
        /// 0.325.
        /// </summary>
        private void ServerMimic()
        {
            EnemyAI nearbyEnemy = RoundManager.Instance.SpawnedEnemies
                .Where(e => e != null && !e.isEnemyDead && e is not PetAI
                    && !(e is MinecraftMobAI mm && mm.IsPassive) && e.enemyType != null
                    && Vector3.Distance(e.transform.position, transform.position) < 25f)
                .OrderBy(e => Vector3.Distance(e.transform.position, transform.position))
                .FirstOrDefault();
            if (nearbyEnemy != null)
            {
                BlockNet.ServerParrotMimic(this, 0, nearbyEnemy.NetworkObjectId);
                return;
            }
            if (ParrotVoices.HostAllows && Random.value < 0.5f) BlockNet.ServerParrotMimic(this, 1, 0);
            else if (Random.value < 0.35f) BlockNet.ServerParrotMimic(this, 2, 0);
        }

        /// <summary>
        /// Runs locally with the server's choice. If kind 0's enemy is gone or has no clip, or kind
        /// 1 finds no snippet on this client, it chirps instead. Snippets come from this client's
        /// own taps, so clients may hear different voices.
        /// </summary>
        public void Mimic(byte kind, ulong id)
        {
            Mimics++;
            Vector3 at = transform.position + Vector3.up * 0.8f;
            if (kind == 0 && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject no))
            {
                EnemyAI e = no.GetComponent<EnemyAI>();
                if (e != null)
                {
                    LastMimic = "monster " + e.enemyType.enemyName;
                    // Minecraft mobs use their ".idle" sound through Sounds.Play; other enemies
                    // get a clip from ClipOf on the voice source.
                    if (e is MinecraftMobAI mm) { Sounds.Play(mm.SoundKey + ".idle", at, 0.8f, 1.25f, 24f); return; }
                    AudioClip cl = ClipOf(e);
                    // The pitch set here stays on the source until the next imitation changes it.
                    if (cl != null) { voice.pitch = 1.25f; voice.PlayOneShot(cl, 0.8f); return; }
                }
            }
            if (kind == 1)
            {
                AudioClip cl = ParrotVoices.Snippet();
                if (cl != null) { LastMimic = "voice " + cl.name; voice.pitch = 1.1f; voice.PlayOneShot(cl, 1f); return; }
            }
            LastMimic = "chirp";
            Sounds.Play("parrot.idle", at, 0.7f, Random.Range(0.9f, 1.15f), 20f);
        }

        /// <summary>
        /// Pools enemyType clips shorter than 4 s plus the current voice and SFX clips. hitBodySFX
        /// is used only when that pool is empty. Returns null if nothing is found.
        /// </summary>
        private static AudioClip ClipOf(EnemyAI e)
        {
            List<AudioClip> pool = new();
            if (e.enemyType.audioClips != null) pool.AddRange(e.enemyType.audioClips.Where(c => c != null && c.length < 4f));
            if (e.creatureVoice != null && e.creatureVoice.clip != null) pool.Add(e.creatureVoice.clip);
            if (e.creatureSFX != null && e.creatureSFX.clip != null) pool.Add(e.creatureSFX.clip);
            if (pool.Count == 0 && e.enemyType.hitBodySFX != null) pool.Add(e.enemyType.hitBodySFX);
            return pool.Count > 0 ? pool[Random.Range(0, pool.Count)] : null;
        }

        // jump to dismount: while it sits on you you can move normally, so jump is the only command
        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Jump_performed))]
        [HarmonyPostfix]
        private static void JumpOff(PlayerControllerB __instance)
        {
            PlayerControllerB p = __instance;
            // Only the local player's jump counts, and every perched parrot whose Owner is that
            // client gets a RequestPet.
            if (p != GameNetworkManager.Instance?.localPlayerController || RoundManager.Instance == null) return;
            foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies)
                if (e is ParrotAI pa && pa.Perched && pa.Owner == p.actualClientId) BlockNet.RequestPet(pa);
        }

        public static void Register()
        {
            // A rarity of zero or less leaves the parrot unregistered.
            if (Plugin.ParrotRarity.Value <= 0) return;
            Type = Register<ParrotAI>(Name, Name, "Tame it with seeds. It imitates monsters nearby",
                Plugin.ParrotRarity.Value, 1, 0.9f, 3, 1.5f, BuildModel, true, 0.6f);
        }

        public override void Receive(bool tamed, ulong owner, bool sitting) => base.Receive(tamed, owner, sitting);

        // simple block construction: boxes, local pivot rotations, scale = model px * 1/16 * world scale
        private static void BuildModel(Transform parent)
        {
            // Pixel units scaled by 1/16, the world scale and 0.8. With S = 1, k = 0.05, so the
            // 3×6×3 px body is 0.15 × 0.3 × 0.15 units.
            float k = 0.0625f * BlockWorld.S * 0.8f;
            // Creates a named child at a pixel position with only an x-axis tilt, so each part
            // rotates about its own joint.
            Transform Pivot(Transform p, string n, Vector3 at, float xRot)
            {
                Transform t = new GameObject(n).transform;
                t.SetParent(p, false);
                t.localPosition = at * k;
                t.localRotation = Quaternion.Euler(xRot, 0f, 0f);
                return t;
            }
            // Built once and shared; every model starts red_blue, and OnNetworkSpawn later swaps
            // in the variant.
            if (sharedMat == null) sharedMat = EntityModels.Material("LMC_Parrot", "entity/parrot/parrot_red_blue", new Color(0.85f, 0.15f, 0.1f));
            Material mat = sharedMat;
            EntityModels.Part(Pivot(parent, "BodyP", new Vector3(0f, 7.5f, 3f), 28.3f), "Body", new Vector3(0f, -3f, 0f), new Vector3(3f, 6f, 3f), 2, 8, k, mat);
            EntityModels.Part(Pivot(parent, "TailP", new Vector3(0f, 2.93f, -1.16f), 58f), "Tail", new Vector3(0f, -1f, 0.5f), new Vector3(3f, 4f, 1f), 22, 1, k, mat);
            // Wings and legs are mirrored by the sign of the x offset.
            foreach ((string wn, float xo) in new[] { ("WingL", 1.5f), ("WingR", -1.5f) })
            {
                Transform wing = Pivot(parent, wn, new Vector3(xo, 7.06f, 2.76f), 40f);
                EntityModels.Part(wing, "Wing", new Vector3(0f, -2.5f, 0f), new Vector3(1f, 5f, 3f), 19, 8, k, mat);
            }
            Transform head = Pivot(parent, "HeadP", new Vector3(0f, 8.31f, 2.76f), 0f);
            EntityModels.Part(head, "Head", Vector3.zero, new Vector3(2f, 3f, 2f), 2, 2, k, mat);
            EntityModels.Part(head, "Head2", new Vector3(0f, 2f, 1f), new Vector3(2f, 1f, 4f), 10, 0, k, mat);
            EntityModels.Part(head, "Beak1", new Vector3(0f, 0.5f, 1.5f), new Vector3(1f, 2f, 1f), 11, 7, k, mat);
            EntityModels.Part(head, "Beak2", new Vector3(0f, 0.75f, 2.45f), new Vector3(1f, 2f, 1f), 16, 7, k, mat);
            // Parented to the head pivot so the crest follows the head.
            Transform hair = Pivot(head, "FeatherP", new Vector3(0f, 2.15f, -0.15f), -12.7f);
            EntityModels.Part(hair, "Feather", new Vector3(0f, 1.5f, 0f), new Vector3(0f, 5f, 4f), 2, 18, k, mat);
            foreach ((string ln, float xo) in new[] { ("LegL", 1.0f), ("LegR", -1.0f) })
            {
                Transform legP = Pivot(parent, ln, new Vector3(xo, 2f, 1.05f), 0f);
                EntityModels.Part(legP, "Leg", new Vector3(0f, -1f, 0f), new Vector3(1f, 2f, 1f), 14, 18, k, mat);
            }
        }

        // per-variant skin: swap the texture on the spawned model
        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            string s = Feathers[(int)(NetworkObjectId % (ulong)Feathers.Length)];
            if (!mats.TryGetValue(s, out Material m)) mats[s] = m = EntityModels.Material("LMC_Parrot_" + s, "entity/parrot/parrot_" + s, new Color(0.85f, 0.15f, 0.1f));
            Transform root = transform.Find("Model");
            // Passing true also recolours inactive child renderers.
            if (root != null) foreach (MeshRenderer r in root.GetComponentsInChildren<MeshRenderer>(true)) r.sharedMaterial = m;
        }

        private static Material sharedMat;
    }

    // keeps short voice recordings of other players for parrots to repeat
    [HarmonyPatch]
    public static class ParrotVoices
    {
        // client ids of players who opted out: they never get recorded
        private static readonly HashSet<ulong> optedOut = new();
        /// <summary>
        /// A player may be recorded only while the host allows it and their client id is not in the
        /// opt-out set.
        /// </summary>
        public static bool Allowed(ulong client) => HostAllows && !optedOut.Contains(client);
        /// <summary>
        /// Replaces the whole set rather than merging.
        /// </summary>
        public static void ReceiveOptOuts(IEnumerable<ulong> ids) { optedOut.Clear(); foreach (ulong i in ids) optedOut.Add(i); }
        public static IEnumerable<ulong> OptOuts => optedOut;
        public static void Reset() => optedOut.Clear();
        public static bool HostAllows;

        /// <summary>
        /// Runs at most once a second. For each other controlled player, it adds a VoiceTap to
        /// their voice source's object, or replaces one left on an older object. The tap is
        /// destroyed and dropped when recording is not allowed or the source is null.
        /// </summary>
        public static void Tick()
        {
            if (Time.time < nextLook || StartOfRound.Instance == null) return;
            nextLook = Time.time + 1f;
            PlayerControllerB me = GameNetworkManager.Instance?.localPlayerController;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || p == me || !p.isPlayerControlled) continue;
                AudioSource src = p.currentVoiceChatAudioSource;
                bool want = Allowed(p.actualClientId) && src != null;
                // Leaves have null when the player has no tap yet.
                taps.TryGetValue(p.actualClientId, out VoiceTap have);
                if (want)
                {
                    if (have == null || have.gameObject != src.gameObject)
                    {
                        if (have != null) UnityEngine.Object.Destroy(have);
                        have = src.gameObject.AddComponent<VoiceTap>();
                        have.Who = p.playerUsername;
                        taps[p.actualClientId] = have;
                    }
                }
                else if (have != null) { UnityEngine.Object.Destroy(have); taps.Remove(p.actualClientId); }
            }
        }

        public static AudioClip Snippet()
        {
            // Allowed is checked again because an opt-out can arrive between Ticks; only taps
            // holding more than 1.2 s of audio qualify.
            List<VoiceTap> speakers = taps.Where(kv => kv.Value != null && Allowed(kv.Key) && kv.Value.HasSpeech).Select(kv => kv.Value).ToList();
            if (speakers.Count == 0) return null;
            return speakers[Random.Range(0, speakers.Count)].Cut();
        }

        // dev: feeds 2 seconds of audible wobbling tone into every active tap, returns how many
        public static int DevFeed()
        {
            int n = 0;
            int rate = AudioSettings.outputSampleRate;
            foreach (VoiceTap t in taps.Values)
            {
                if (t == null) continue;
                // Integer division: at 48000 Hz that is 93 bursts of 1024 stereo frames, about
                // 1.98 s. The 0.2-amplitude tone has an RMS near 0.14, well above the silence cut.
                for (int b = 0; b < 2 * rate / 1024; b++) // 2s in 1024-frame bursts like the real pipe
                {
                    float[] d = new float[2048];
                    for (int i = 0; i < 1024; i++)
                    {
                        float tt = (float)(b * 1024 + i) / rate;
                        d[2 * i] = d[2 * i + 1] = 0.2f * Mathf.Sin(2 * Mathf.PI * (300f + 80f * Mathf.Sin(tt * 6f)) * tt);
                    }
                    t.Feed(d, 2);
                }
                n++;
            }
            return n;
        }

        public static string Describe()
        {
            // One-line debug summary of the host switch, opt-outs, and each live tap's buffered
            // seconds, call count and peak RMS.
            return $"hostAllows={HostAllows} optedOut=[{string.Join(",", optedOut)}] taps={string.Join(",", taps.Where(t => t.Value != null).Select(t => $"{t.Value.Who}:{t.Value.Seconds:F1}s/{t.Value.Frames}f/peak{t.Value.Peak:F3}"))}";
        }

        /// <summary>
        /// Keyed by client id; values can be destroyed components, which compare equal to null.
        /// </summary>
        private static readonly Dictionary<ulong, VoiceTap> taps = new();
        private static float nextLook;
    }

    // copies the source's audio (pre spatialisation, so full volume) into a rolling buffer
    public class VoiceTap : MonoBehaviour
    {
        public string Who;
        /// <summary>
        /// Replaced with the real output rate in Awake.
        /// </summary>
        private int rate = 48000;
        /// <summary>
        /// Buffer length in seconds.
        /// </summary>
        private const int Keep = 30;
        /// <summary>
        /// OnAudioFilterRead runs on the audio thread while Cut and Seconds run on the main thread,
        /// so buffer access goes through this lock.
        /// </summary>
        private readonly object gate = new();
        private float[] ring;
        /// <summary>
        /// head is the next write index and filled is the count of valid interleaved samples,
        /// capped at the buffer length.
        /// </summary>
        private int head, filled, channels = 1;
        /// <summary>
        /// Frames counts every Feed call, silent ones too; Peak is the highest block RMS ever seen.
        /// </summary>
        public int Frames;
        public float Peak;

        /// <summary>
        /// Interleaved samples divided by rate × channels; 96000 stereo samples at 48000 Hz give 1
        /// s.
        /// </summary>
        public float Seconds { get { lock (gate) return ring == null ? 0f : (float)filled / (rate * channels); } }
        public bool HasSpeech => Seconds > 1.2f;

        private void Awake() => rate = AudioSettings.outputSampleRate;
        /// <summary>
        /// Only reads the buffer, so the player's playback is unchanged.
        /// </summary>
        private void OnAudioFilterRead(float[] data, int ch) => Feed(data, ch);

        // also the dev entry point: synthetic tones pushed through the exact same path
        public void Feed(float[] data, int ch)
        {
            Frames++;
            float sq = 0f;
            for (int i = 0; i < data.Length; i++) sq += data[i] * data[i];
            float rms = Mathf.Sqrt(sq / Mathf.Max(1, data.Length));
            if (rms > Peak) Peak = rms;
            // Quiet blocks are dropped, so the buffer holds only voiced stretches joined together.
            if (rms < 0.008f) return; // silence
            lock (gate)
            {
                // A channel change discards all stored audio; stereo at 48000 Hz allocates 30 ×
                // 48000 × 2 = 2,880,000 floats.
                if (ring == null || channels != ch) { channels = ch; ring = new float[Keep * rate * ch]; head = 0; filled = 0; }
                for (int i = 0; i < data.Length; i++) { ring[head] = data[i]; head = (head + 1) % ring.Length; }
                filled = Mathf.Min(ring.Length, filled + data.Length);
            }
        }

        // cut a random 1-2.5s snippet, enveloped
        public AudioClip Cut()
        {
            lock (gate)
            {
                // At least one second of audio is required.
                if (ring == null || filled < rate * channels) return null;
                // A random 1–2.5 s length, capped at what is stored and rounded down to whole
                // frames; 1.5 s stereo at 48000 Hz gives 144000 samples.
                int len = Mathf.Min(filled, (int)(Random.Range(1f, 2.5f) * rate) * channels) / channels * channels;
                // Starts at the oldest sample (head − filled, wrapped) plus a random frame-aligned
                // offset that keeps the slice inside stored audio.
                int start = ((head - filled + ring.Length) + Random.Range(0, Mathf.Max(1, filled - len)) / channels * channels) % ring.Length;
                float[] s = new float[len];
                for (int i = 0; i < len; i++) s[i] = ring[(start + i) % ring.Length];
                // A linear ramp at both ends of up to 20 ms, or one eighth of the slice if
                // shorter; 48000 / 50 × 2 = 1920 samples in stereo.
                int fade = Mathf.Min(len / 8, rate / 50 * channels);
                for (int i = 0; i < fade; i++) { float g = (float)i / fade; s[i] *= g; s[len - 1 - i] *= g; }
                // The clip is named after the recorded player.
                AudioClip c = AudioClip.Create(Who, len / channels, channels, rate, false);
                c.SetData(s, 0);
                return c;
            }
        }
    }
}
