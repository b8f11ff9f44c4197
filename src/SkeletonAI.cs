using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalMinecraft;

public class SkeletonAI : MinecraftMobAI {
	public const string Name = "Skeleton";

	public static EnemyType Type = null!;
	public const float ShootRange = 16f;
	/// <summary>
	/// Also the stopping distance, so the skeleton halts seven units off while it can shoot.
	/// </summary>
	public const float Keep = 7f;

	private float nextShot = 2f;

	private float aim;

	// What the fired arrows carry; the variants override it.
	protected virtual Potions.Effect ArrowEffect => Potions.Effect.None;

	protected override string Sound => "skeleton";

	protected override float ChaseSpeed => 4.6f;

	protected override float RoamSpeed => 1.8f;

	protected override int Damage => 10;

	protected override string HeadKey => "skeleton_skull";

	protected override EnemyType ReplaceWith() {
		if (Variants.Snowy && Random.value < 0.8f) {
			return StrayAI.Type;
		}
		if (Variants.Swampy && Random.value < 0.8f) {
			return BoggedAI.Type;
		}
		return null;
	}

	public override void Start() {
		base.Start();
		if (agent != null) {
			agent.stoppingDistance = Keep;
		}
	}

	private bool Sees(PlayerControllerB p) =>
		p != null && !Physics.Linecast(
			eye.position, p.gameplayCamera.transform.position,
			StartOfRound.Instance.collidersAndRoomMaskAndDefault | 1 << BlockWorld.SolidLayer,
			QueryTriggerInteraction.Ignore);

	public override void DoAIInterval() {
		base.DoAIInterval();
		// Only the host shoots, and only in behaviour state 1, which is treated as chasing.
		if (isEnemyDead || !IsServer || targetPlayer == null || currentBehaviourStateIndex != 1) {
			return;
		}
		bool shooting = Vector3.Distance(transform.position, targetPlayer.transform.position) <= ShootRange
			&& Sees(targetPlayer);
		// In range and in sight it holds back at a distance; otherwise it closes in.
		if (agent != null) {
			// Out of sight or range it drops to a stopping distance of 1 so it walks up to regain
			// a line.
			agent.stoppingDistance = shooting ? Keep : 1f;
		}
		if (!shooting || Time.time < nextShot) {
			return;
		}
		// Shots are 1.8 to 3 seconds apart; the first comes no earlier than 2 seconds of game
		// time.
		nextShot = Time.time + Random.Range(1.8f, 3f);
		Vector3 from = eye.position + transform.forward * 0.4f;
		// Aims half a unit below the camera with up to 0.4 units of random spread.
		Vector3 aimAt = targetPlayer.gameplayCamera.transform.position
			+ Vector3.down * 0.5f + Random.insideUnitSphere * 0.4f;
		BlockNet.ServerArrow(from, Arrow.Aim(from, aimAt), NoLeash, (byte)ArrowEffect);
	}

	public override void Update() {
		base.Update();
		if (isEnemyDead) {
			return;
		}
		// The whole body turns toward what it draws on.
		bool want = currentBehaviourStateIndex == 1;
		if (want && targetPlayer != null) {
			Vector3 to = targetPlayer.transform.position - transform.position;
			// Flattened to the horizontal so the body only yaws; the guard skips a zero-length
			// look direction.
			to.y = 0f;
			if (to.sqrMagnitude > 0.01f) {
				transform.rotation = Quaternion.RotateTowards(
					transform.rotation, Quaternion.LookRotation(to), 360f * Time.deltaTime);
			}
		}
		// Blends in or out over a third of a second, at 3 per second.
		aim = Mathf.MoveTowards(aim, want ? 1f : 0f, Time.deltaTime * 3f);
		if (aim > 0f && armR != null && armL != null) {
			// Both arms and the bow held out in front, not at the sides.
			armR.localRotation = Quaternion.Slerp(armR.localRotation, Quaternion.Euler(-90f, 10f, 0f), aim);
			armL.localRotation = Quaternion.Slerp(armL.localRotation, Quaternion.Euler(-90f, -25f, 0f), aim);
		}
	}

	protected override void ServerDrops(Vector3 at) {
		// 0–2 bones.
		int bones = Random.Range(0, 3);
		if (bones > 0 && ModItems.ByKey.TryGetValue("bone", out Item bone)) {
			ModItems.ServerSpawnStack(bone, bones, at);
		}
		if (Random.value < 0.08f && ModItems.ByKey.TryGetValue("arrow", out Item arrow)) {
			ModItems.ServerSpawnStack(arrow, Random.Range(1, 3), at);
		}
	}

	public static void Register() {
		// A rarity of zero or less skips the skeleton and its stray and bogged variants alike.
		if (Plugin.SkeletonRarity.Value <= 0) {
			return;
		}
		Type = Register<SkeletonAI>(Name, Name, "Shoots arrows; drops bones", Plugin.SkeletonRarity.Value,
			4, 2.5f, 3, 1.8f, b => BuildSkeleton(b, "entity/skeleton/skeleton", new Color(0.8f, 0.8f, 0.78f)),
			false, 0.8f, false);
		StrayAI.Register();
		BoggedAI.Register();
	}

	private static readonly Dictionary<string, Material> mats = new();

	public static void BuildSkeleton(Transform parent, string texture, Color fallback, string overlay = null) {
		// One texture pixel in world units: a sixteenth of a block, shrunk to 90%.
		float p = (1f / 16f) * BlockWorld.S * 0.9f;
		// Materials are cached per texture path so every skeleton of a kind shares one.
		if (!mats.TryGetValue(texture, out Material mat)) {
			mats[texture] = mat = EntityModels.Material("LMC_" + texture.Replace('/', '_'), texture, fallback, false);
		}
		Biped(parent, p, mat, 2,
			(0, 0),
			(16, 16),
			(40, 16),
			(40, 16),
			(0, 16),
			(0, 16),
			// The bow rides in the arm it holds out, so it sweeps with it.
			arm => Bow(arm, p));
		if (overlay != null && McAssets.LoadTexture(overlay) != null) {
			if (!mats.TryGetValue(overlay, out Material ov)) {
				mats[overlay] = ov = EntityModels.Material("LMC_" + overlay.Replace('/', '_'), overlay,
					new Color(0, 0, 0, 0), false);
			}
			Variants.Overlay(parent, p, ov, 2, (0, 0), (16, 16), (40, 16), (40, 16), (0, 16), (0, 16));
		}
	}

	private static void Bow(Transform arm, float p) {
		var pivot = new GameObject("Bow");
		pivot.transform.SetParent(arm, false);
		pivot.transform.localPosition = new Vector3(0f, -11f, 1f) * p;
		// The sprite reads across the hands plane, so the whole assembly turns onto it.
		pivot.transform.localRotation = Quaternion.Euler(0f, 90f, 135f);
		pivot.transform.localScale = Vector3.one * (0.9f * p / 0.0805f);
		pivot.layer = 19;
		var go = new GameObject("Sprite");
		go.transform.SetParent(pivot.transform, false);
		go.layer = 19;
		// The bow's own middle, measured off the sprite: three pixels along the stave and a
		// pixel across, so the pivot turns it about itself instead of the arm's corner.
		go.transform.localPosition = new Vector3(3.5f, -1.5f, 0f) / ShootRange;
		go.AddComponent<MeshFilter>().sharedMesh = MeshBuilder.ExtrudedSprite(
			Atlas.Tiles.ContainsKey("item_bow") ? "item_bow" : "item_pickaxe");
		var r = go.AddComponent<MeshRenderer>();
		r.sharedMaterial = Atlas.Cutout;
		Atlas.NoDecals(r);
	}
}
