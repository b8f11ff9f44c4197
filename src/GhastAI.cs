using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.AI;

namespace LethalMinecraft
{
    /// <summary>
    /// Floats at a distance and fires exploding fireballs. The server picks targets, places to fire
    /// from and when to shoot; the owner moves it, either by agent or, while flying, by transform.
    /// </summary>
    public class GhastAI : MinecraftMobAI
    {
        public const string Name = "Ghast";
        public static EnemyType Type;
        public const float ShootRange = 28f, Size = 1.9f;
        /// <summary>
        /// chargeAt is -1 while not charging and otherwise the time the charged shot goes off.
        /// </summary>
        float nextShot = 4f, chargeAt = -1f, sway;
        readonly List<Transform> tentacles = new List<Transform>();
        Transform body;
        public static int Shots;
        // how long the target has been out of a safe line of fire, and where it goes to get one back
        float unseenFor;
        Vector3? lookout;
        float lookoutUntil;
        public static int Repositions;                // how often it moved to get a line of fire back
        bool flying;                   // it picked a place in the air, so it sails there
        bool landing;                  // heading back down once it has nothing to chase
        Vector3 flyTo, landAt;
        float flyPickAt, landingSince;
        public static int Flights, Landings;
        public static bool DevNoFlight;                // switches flying off, for testing
        public static int HeldFire;                    // a shot it had to hold because the camera would have been burned
        public static bool DevNoReposition;
        float shootFace;               // how much of the screaming face is still showing
        bool faceShown;
        static Material shootMat, sharedMat;

        protected override bool FloatsInWater => false;
        // moved by its transform rather than the agent while flying
        public bool Flying => flying;
        public override bool OffNavMesh => flying;
        protected override string Sound => "ghast";
        protected override float SightRange => ShootRange;
        protected override float ChaseSpeed => 2.6f;
        protected override float RoamSpeed => 1.4f;
        protected override int Damage => 0;

        public override void Start()
        {
            base.Start();
            Transform model = transform.Find("Model");
            if (model != null)
            {
                body = model.Find("Body");
                foreach (Transform t in model)
                    if (t.name.StartsWith("Tentacle")) tentacles.Add(t);
            }
            // keep some distance: the shot needs a clear line, and a ghast on top of a player cannot fire
            if (agent != null)
            {
                // Must match the value DoAIInterval restores once the target is back in sight,
                // because a lookout lowers it to 0.5.
                agent.stoppingDistance = 9f;
                agent.baseOffset = 1f;       // hovers; the height is adjusted in Update
            }
        }

        // whether nothing solid lies between two points, ignoring triggers
        static bool ClearLine(Vector3 a, Vector3 b) =>
            !Physics.Linecast(a, b, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);

        public override void DoAIInterval()
        {
            base.DoAIInterval();
            // Targeting, repositioning and charging run only on the server.
            if (isEnemyDead || !IsServer) return;
            if (targetPlayer == null || currentBehaviourStateIndex != 1)
            {
                if (lookout != null) agent.stoppingDistance = 9f;
                lookout = null;
                if (flying && !landing) StartLanding();        // heads back down while nothing is being chased
                return;
            }

            Vector3 head = targetPlayer.gameplayCamera.transform.position;
            bool seen = ClearLine(eye.position, head) && SafeShot(head);
            // Grows by one AI interval each time the check fails, so the 1.5 and 8 second
            // thresholds below count real time between intervals.
            unseenFor = seen ? 0f : unseenFor + AIIntervalTime;

            // A lookout drops the stopping distance to 0.5 so it walks onto the spot, and it goes
            // back to 9 whenever the lookout is dropped.
            if (seen) { if (lookout != null) { lookout = null; agent.stoppingDistance = 9f; } }
            // out of sight for a while: find a place to fire from, in the air or on foot
            else if (unseenFor > 1.5f && flying)               // already in the air, so pick another spot up there
            {
                if (!DevNoReposition && Time.time > flyPickAt)
                {
                    // At most one search for an air spot every 3 seconds, since each search can
                    // cast 48 times.
                    flyPickAt = Time.time + 3f;
                    Vector3? air = FindAirSpot(head);
                    if (air.HasValue) { StartFlying(air.Value); Repositions++; }
                }
            }
            else if (unseenFor > 1.5f && agent != null && agent.enabled && !DevNoReposition)
            {
                if (lookout == null || Time.time > lookoutUntil)
                {
                    lookout = FindLookout(head);
                    lookoutUntil = Time.time + 6f;
                    if (lookout != null) Repositions++;
                }
                if (lookout != null)
                {
                    movingTowardsTargetPlayer = false;
                    agent.stoppingDistance = 0.5f;
                    SetDestinationToPosition(lookout.Value, false);
                }
                // no lookout, or it has not helped for a while: take to the air instead
                if ((lookout == null || unseenFor > 8f) && !DevNoFlight && Time.time > flyPickAt)
                {
                    flyPickAt = Time.time + 3f;
                    Vector3? air = FindAirSpot(head);
                    if (air.HasValue) { lookout = null; agent.stoppingDistance = 9f; StartFlying(air.Value); Repositions++; }
                }
            }

            // No new charge while one is pending, so charges never overlap.
            if (chargeAt > 0) return;
            float d = Vector3.Distance(transform.position, targetPlayer.transform.position);
            if (Time.time >= nextShot && d <= ShootRange && seen)
            {
                chargeAt = Time.time + 1f;                     // charges like a blaze, then fires
                BlockNet.ServerSound(transform.position + Vector3.up * Size, "ghast.charge", 1f);
                BlockNet.ServerMobState(NetworkObjectId, 1);
            }
        }

        // a reachable place on the navmesh from which the player's head can be seen
        Vector3? FindLookout(Vector3 head)
        {
            // Height of the eye above the agent's ground point, so a sampled navmesh point can be
            // raised to where its eye would be.
            float below = eye.position.y - (transform.position.y - agent.baseOffset);
            NavMeshPath check = new NavMeshPath();
            for (int i = 0; i < 24; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                // half of the tries ring the player, the other half are steps from where it already is
                Vector3 at = i % 2 == 0 ? head + dir * UnityEngine.Random.Range(5f, 15f)
                                        : transform.position + dir * UnityEngine.Random.Range(3f, 10f);
                if (!NavMesh.SamplePosition(at, out NavMeshHit hit, 4f, agent.areaMask)) continue;
                // Checked against the snapped navmesh point, not the random point.
                if (Vector3.Distance(hit.position, head) < 4f) continue;           // too close to do anything from
                if (!ClearLine(hit.position + Vector3.up * below, head)) continue;   // cannot see the eyes from here
                // it has to be able to get there, which the area sample does not say by itself
                if (!agent.CalculatePath(hit.position, check) || check.status != NavMeshPathStatus.PathComplete) continue;
                return hit.position;
            }
            return null;
        }

        // diagnostics: whether the body fits above the head, and what blocks the line down to it
        public string DevOver(Vector3 head)
        {
            Vector3 eyeUp = eye.position - transform.position;
            System.Text.StringBuilder s = new System.Text.StringBuilder($"eyeUp={eyeUp} ");
            for (float up = 1f; up <= 8f; up += 1f)
            {
                Vector3 over = head + Vector3.up * up;
                string hit;
                if (Physics.Linecast(over + eyeUp, head, out RaycastHit rh, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                    hit = $"{rh.collider.name} L{rh.collider.gameObject.layer} at {rh.point}";
                else hit = "clear";
                s.Append($"[+{up}: fits={Fits(over)} line={hit}] ");
            }
            return s.ToString();
        }

        // diagnostics: what keeps the body from fitting at a place
        public static string DevFit(Vector3 at)
        {
            string openness = OpenGround(at) ? "" : "ground ";
            string what = string.Join(", ", Physics.OverlapBox(Mid(at), Half, Quaternion.identity,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)
                .Where(Solid)
                .Select(h => $"{h.name} L{h.gameObject.layer} {h.GetType().Name} b={h.bounds.center}/{h.bounds.size}"));
            return openness + string.Join(", ", what);
        }

        bool SafeShot(Vector3 head) => SafeShotFrom(transform.position, eye.position - transform.position, head);
        // whether a ball fired from this place at the head would explode far enough from the ghast's own body
        static bool SafeShotFrom(Vector3 at, Vector3 eyeUp, Vector3 head)
        {
            // The aim is half a unit below the camera.
            Vector3 tip = head + Vector3.down * 0.5f;
            Vector3 casterAt = at + eyeUp;                               // where the shot will be cast from
            // The 1.425 offset must stay equal to the one used when the shot is spawned in Update,
            // or this check tests a different path.
            Vector3 start = casterAt + (tip - casterAt).normalized * 1.425f;
            Vector3 ball = tip - start;                                  // end where the ball will be
            float span = ball.magnitude;
            // the solid the ball will stop at, if any comes before the tip
            Vector3 will = tip;
            // A hit at distance 0 overlaps the start of the cast and has no useful point, so it is
            // skipped.
            foreach (RaycastHit h in Physics.SphereCastAll(start, 0.3f, ball / span, span,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                if (Solid(h.collider) && h.distance > 0f && Vector3.Distance(start, h.point) < Vector3.Distance(start, will))
                    will = h.point;
            // Measured from the nearest point of the body's box, not its centre, so a wide body
            // near a wall counts as close.
            return Vector3.Distance(new Bounds(Mid(at), Half * 2f).ClosestPoint(will), will) > 3.4f;
        }
        public static string DevWhy = "";
        static string lastBlock = "";

        // the body's volume, which is where the solids are checked
        static readonly Vector3 Half = new Vector3(0.95f, 1.75f, 0.95f);
        static Vector3 Mid(Vector3 at) => at + Vector3.up * 1.8f;           // its centre, which is not where its feet are

        /// <summary>
        /// Any enemy, including itself, any player and any item is passed through; only other
        /// colliders block.
        /// </summary>
        static bool Solid(Collider h) => h.GetComponentInParent<EnemyAI>() == null
            && h.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>() == null
            && h.GetComponentInParent<GrabbableObject>() == null;           // something it can be near without being held up by

        static bool Fits(Vector3 at)
        {
            foreach (Collider h in Physics.OverlapBox(Mid(at), Half, Quaternion.identity,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                if (Solid(h)) return false;
            return OpenGround(at);
        }

        // whether the cells the body would fill are free of undug rock
        static bool OpenGround(Vector3 at)
        {
            Vector3 centre = Mid(at);
            for (int ix = -1; ix <= 1; ix++)
                for (int iy = -1; iy <= 1; iy++)
                    for (int iz = -1; iz <= 1; iz++)
                    {
                        // 27 sample points at 90% of the half-extents, the corners, edge
                        // midpoints, face centres and centre, so a cell on the body's edge is
                        // still caught.
                        Vector3Int c = Ground.CellOf(centre + Vector3.Scale(Half * 0.9f,
                            new Vector3(ix, iy, iz)));
                        if (!Ground.IsDug(c) && Ground.IsSolidCell(c)) return false;   // rock, open or not
                    }
            return true;
        }

        // whether the body can fly straight from one place to the other
        static bool FreeFlight(Vector3 from, Vector3 to)
        {
            Vector3 path = to - from;
            float len = path.magnitude;
            // Also keeps the division by len below from dividing by zero.
            if (len < 0.01f) return true;
            // over the whole path rather than at its end, so it does not pass straight through a wall
            lastBlock = "";
            // Shrunk to 95% and skipping hits at distance 0, so a body already touching a wall can
            // still move away from it.
            foreach (RaycastHit h in Physics.BoxCastAll(Mid(from), Half * 0.95f, path / len,
                Quaternion.identity, len, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                if (h.distance > 0f && Solid(h.collider)) { lastBlock = $"{h.collider.name}@{h.distance:F1}"; return false; }
            // the rock cells along the way, checked only when it starts out in the open
            if (OpenGround(from))
                for (float at = Mathf.Min(1f, len); at <= len + 0.01f; at += 1f)
                    if (!OpenGround((from + path / len * Mathf.Min(at, len))))
                    { lastBlock = $"rock@{at:F1}"; return false; }
            return true;
        }

        // a place in the air it fits, can reach, and can fire from safely; inside a fortress it has to
        // stay within the nether ground's region
        Vector3? FindAirSpot(Vector3 head)
        {
            Vector3 up = eye.position - transform.position;
            // Set when a fortress exists and contains the ghast; every candidate must then lie in
            // the nether ground's region.
            bool inFortress = NetherFortress.Root != null && NetherFortress.Contains(transform.position);
            Vector3 from = transform.position;
            int skip_outside = 0, skip_near = 0, skip_fit = 0, skip_line = 0, skip_way = 0;
            string sample_block = "";
            // 48 tries, cycling through three patterns: above the head, a ring around it, and
            // sideways from its current spot.
            for (int attempt = 0; attempt < 48; attempt++)
            {
                Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                Vector3 at;
                if (attempt % 3 == 0)                          // just above the head
                    at = head + dir * UnityEngine.Random.Range(0f, 3f) + Vector3.up * UnityEngine.Random.Range(1f, 8f);
                else if (attempt % 3 == 1)                     // in a ring around the head
                    at = head + dir * UnityEngine.Random.Range(5f, 14f) + Vector3.up * UnityEngine.Random.Range(-2f, 6f);
                else                                   // sideways from where it is now
                    at = from + dir * UnityEngine.Random.Range(3f, 10f) + Vector3.up * UnityEngine.Random.Range(-1f, 5f);

                if (inFortress && !NetherGround.InRegion(at)) { skip_outside++; continue; }
                // Distance is from where its eye would be at the candidate, not from its feet.
                if (Vector3.Distance(at + up, head) < 7f) { skip_near++; continue; }      // outside melee range
                if (!Fits(at)) { skip_fit++; continue; }
                if (!ClearLine(at + up, head) || !SafeShotFrom(at, up, head)) { skip_line++; continue; }
                // it has to be able to get there: straight, or straight up first and then across
                Vector3 over = new Vector3(from.x, at.y, from.z);
                bool direct = FreeFlight(from, at);
                // Either a straight line or an L: straight up or down to the candidate's height,
                // then across.
                if (!direct && !(FreeFlight(from, over) && FreeFlight(over, at)))
                { skip_way++; sample_block = lastBlock; continue; }
                DevWhy = $"found after {attempt + 1}";
                return at;
            }
            DevWhy = $"none: outside={skip_outside} near={skip_near} nofit={skip_fit} noline={skip_line} noway={skip_way} ({sample_block}) from {from} fits={Fits(from)}";
            return null;
        }

        void StartFlying(Vector3 to)
        {
            // Only the first call turns the agent off; while already flying it just takes a new
            // target.
            if (!flying)
            {
                flying = true;
                Flights++;
                if (agent != null) agent.enabled = false;          // it occupies no navmesh while it hovers
                moveTowardsDestination = false;
            }
            // Cancels any landing in progress, so a fresh chase takes it back up.
            landing = false;
            flyTo = to;
        }

        // back onto whatever ground is within reach now; if there is none, it stays where it is and a
        // later interval tries again rather than putting it somewhere unwalkable
        void StartLanding()
        {
            // Searches 20 units for navmesh; if none is found, flying stays on and landing stays
            // false.
            if (agent == null || !NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 20f, agent.areaMask)) return;
            landing = true;
            landingSince = Time.time;
            landAt = hit.position;
            // Aims one unit above the landing point; Land then places it onto the point itself.
            flyTo = hit.position + Vector3.up;
        }

        void Land()
        {
            flying = landing = false;
            Landings++;
            // Reset before the agent comes back, and the ceiling check in Update then brings it to
            // the right height.
            agent.baseOffset = 1f;
            agent.enabled = true;
            // The agent was off while the transform moved, so it is placed directly instead of
            // walking there.
            agent.Warp(landAt);
            moveTowardsDestination = true;             // back into the usual approach from where it is now
        }

        void FlyStep()
        {
            Vector3 off = flyTo - transform.position;
            // Per-frame distance: 2.1 units per second when landing, 2.6 when chasing.
            float speed = (landing ? RoamSpeed * 1.5f : ChaseSpeed) * Time.deltaTime;
            // tries the whole step, and failing that just the climb, so it can get up and over a wall
            if (off.magnitude > 0.05f)
            {
                Vector3 step = Vector3.ClampMagnitude(off, speed);
                // Only the vertical part of the step, capped at the remaining height difference.
                Vector3 climb = Vector3.up * Mathf.Sign(off.y) * Mathf.Min(speed, Mathf.Abs(off.y));
                if (FreeFlight(transform.position, transform.position + step)) transform.position += step;
                else if (Mathf.Abs(off.y) > 0.05f && FreeFlight(transform.position, transform.position + climb)) transform.position += climb;
                else if (!landing) flyPickAt = 0f;             // boxed in: look again rather than wait out the cooldown
            }
            else if (landing) { Land(); return; }
            // After 10 seconds of descent it lands on the chosen point wherever it is.
            if (landing && Time.time - landingSince > 10f) { Land(); return; }   // taking too long, so it lands where it is headed

            // While landing it faces where it is going rather than the player.
            Vector3 face = targetPlayer != null && !landing ? targetPlayer.transform.position - transform.position : off;
            face.y = 0f;
            if (face.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(face), 180f * Time.deltaTime);
        }

        public override void ReceiveState(byte state, byte detail)
        {
            // 1.2 seconds covers the 1 second charge and a little past the shot.
            if (state == 1) shootFace = 1.2f;     // the face changes at the charge, before it fires
        }

        // the screaming face instead of the ghostly one, for just that instant
        void Face()
        {
            bool shooting = shootFace > 0f;
            if (shooting) shootFace -= Time.deltaTime;
            // Materials are swapped only when the face changes, not every frame.
            if (shooting == faceShown) return;
            faceShown = shooting;
            if (shootMat == null)
                shootMat = EntityModels.Material("LMC_GhastShooting", "entity/ghast/ghast_shooting",
                    new Color(0.95f, 0.95f, 0.95f));
            Transform model = transform.Find("Model");
            if (model != null) foreach (MeshRenderer r in model.GetComponentsInChildren<MeshRenderer>(true))
                r.sharedMaterial = shooting ? shootMat : sharedMat;
        }
        public override void Update()
        {
            base.Update();
            if (isEnemyDead) return;
            Face();
            // Only the owner moves it, so movement is not applied twice.
            if (IsOwner && flying) FlyStep();
            sway += Time.deltaTime * 2f;
            for (int i = 0; i < tentacles.Count; i++)
                tentacles[i].localRotation = Quaternion.Euler(12f * Mathf.Sin(sway + i * 0.7f), 0f, 8f * Mathf.Cos(sway * 0.8f + i));

            // hovers as high as the ceiling above it allows
            if (IsOwner && agent != null && agent.enabled)
            {
                float above = Physics.Raycast(transform.position - Vector3.up * agent.baseOffset + Vector3.up * 0.2f,
                    Vector3.up, out RaycastHit h, 12f, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                    QueryTriggerInteraction.Ignore) ? h.distance : 12f;
                // 3.5 is the body height plus 0.3 clearance: a ceiling 10 above gives 6.2, clamped
                // to 4.5; one 5 above gives 1.2; anything under 4 gives 0.2.
                float floor = Mathf.Clamp(above - 3.5f - 0.3f, 0.2f, 4.5f);
                // Moves 1.5 units per second toward that height, so it does not snap under a low
                // ceiling.
                agent.baseOffset = Mathf.MoveTowards(agent.baseOffset, floor, Time.deltaTime * 1.5f);
                bool chasing = currentBehaviourStateIndex == 1 && targetPlayer != null;
                agent.updateRotation = !chasing;            // it looks at its target, not along its route
                if (chasing)
                {
                    Vector3 face = targetPlayer.transform.position - transform.position;
                    face.y = 0f;
                    if (face.sqrMagnitude > 0.01f)
                        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(face), 180f * Time.deltaTime);
                }
            }

            if (IsServer && chargeAt > 0 && Time.time >= chargeAt)
            {
                // The next charge can start 3 to 5 seconds after this shot, whether or not it
                // fires.
                chargeAt = -1f;
                nextShot = Time.time + UnityEngine.Random.Range(3f, 5f);
                if (targetPlayer != null && !targetPlayer.isPlayerDead)
                {
                    Vector3 tip = targetPlayer.gameplayCamera.transform.position + Vector3.down * 0.5f;
                    // starts outside the ball's own radius from the eye
                    Vector3 start = eye.position + (tip - eye.position).normalized * 1.425f;
                    // never a shot that would burn the ghast itself
                    if (SafeShot(targetPlayer.gameplayCamera.transform.position))
                    {
                        BlockNet.ServerFireball(start, (tip - start).normalized, true);
                        Shots++;
                    }
                    else HeldFire++;
                }
            }
        }
        public override void OnCollideWithPlayer(Collider other) { }    // projectiles, not bodies

        // 0-2 gunpowder and a 50% ghast tear
        protected override void ServerDrops(Vector3 at)
        {
            // The integer range excludes its upper bound, so this gives 0 to 2.
            int powder = UnityEngine.Random.Range(0, 3);
            if (powder > 0 && ModItems.ByKey.TryGetValue("gunpowder", out Item p)) ModItems.ServerSpawnStack(p, powder, at);
            if (UnityEngine.Random.value < 0.5f && ModItems.ByKey.TryGetValue("ghast_tear", out Item t)) ModItems.ServerSpawnStack(t, 1, at);
        }

        public static void Register()
        {
            // When disabled in the config, Type stays null.
            if (!Plugin.NetherGhasts.Value) return;
            Type = Register<GhastAI>(Name, Name, "Spits exploding fireballs", 0, 2, 3.5f, 3, 1.4f,
                BuildModel, false, Size);
        }

        // a 16-block body and nine tentacles hanging off its underside
        static void BuildModel(Transform parent)
        {
            // Size of one model pixel in world units.
            float s = 0.11875f;
            if (sharedMat == null)
                sharedMat = EntityModels.Material("LMC_Ghast", "entity/ghast/ghast",
                    new Color(0.95f, 0.95f, 0.95f));
            // double pixel density for a high-resolution texture
            float res = sharedMat.mainTexture != null && sharedMat.mainTexture.width >= 128 ? 2f : 1f;
            EntityModels.Part(parent, "Body", new Vector3(0f, 22f, 0f), new Vector3(16f, 16f, 16f), 0, 0, s, sharedMat, px: res);
            // Fixed seed, so every ghast gets the same tentacle lengths.
            var rng = new System.Random(1847);
            for (int t = 0; t < 9; t++)
            {
                // Three rows of three, with the middle row shifted: t=0,1,2 give x -3.75, 1.25,
                // 6.25, and t=3 gives -6.25.
                float tx = (((t % 3) - (t / 3 % 2) * 0.5f + 0.25f) / 2f * 2f - 1f) * 5f;
                // Rows sit at z -5, 0 and 5 model pixels.
                float tz = ((t / 3) / 2f * 2f - 1f) * 5f;
                // 8 to 14 model pixels long.
                int len = rng.Next(7) + 8;
                Transform pivot = new GameObject("Tentacle" + t).transform;
                pivot.SetParent(parent, false);
                pivot.localPosition = new Vector3(tx, 14.2f, tz) * s;
                EntityModels.Part(pivot, "T", new Vector3(0f, -len / 2f, 0f), new Vector3(2f, len, 2f), 0, 0, s, sharedMat, px: res);
            }
        }
    }
}
