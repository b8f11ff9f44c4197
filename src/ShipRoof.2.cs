using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft;

[HarmonyPatch]
public static class ShipRoof {
	/// <summary>A client mirrors what the host allows.</summary>
	public static bool HostAllows;

	public static bool On =>
		BlockNet.IsServer ? Plugin.DigShipRoof.Value : HostAllows;

	private static bool Landed {
		get {
			StartOfRound round = StartOfRound.Instance;
			return round != null && !round.inShipPhase && round.shipHasLanded && !round.shipIsLeaving;
		}
	}

	/// <summary>This gameObject is part of the ship: the shell mesh or anything on the lights
	/// post — what the skylight digs.</summary>
	public static bool IsPart(GameObject go) {
		StartOfRound round = StartOfRound.Instance;
		if (go == null || round == null || round.elevatorTransform == null
			|| !go.transform.IsChildOf(round.elevatorTransform)) {
			return false;
		}
		// The shell is the inside mesh itself, named and carrying its MeshCollider.
		if (go.name == "ShipInside" && go.GetComponent<MeshCollider>() != null) {
			return true;
		}
		for (Transform t = go.transform; t != null && t != round.elevatorTransform; t = t.parent) {
			if (t.name == "ShipLightsPost") {
				return true;
			}
		}
		return false;
	}

	public static bool Diggable(GameObject go) => On && Landed && IsPart(go);

	private static Transform post;

	public static IEnumerable<MeshRenderer> Fittings() {
		if (!On || !Landed || Post == null) {
			yield break;
		}
		foreach (MeshRenderer r in Post.GetComponentsInChildren<MeshRenderer>()) {
			// The structure rings and antenna keep their ship colliders; the lights, cables
			// and lamps don't.
			if (r.GetComponent<Collider>() == null) {
				yield return r;
			}
		}
	}

	public static IEnumerable<MeshCollider> PostColliders() =>
		Post != null
			? Post.GetComponentsInChildren<MeshCollider>(true)
			: System.Linq.Enumerable.Empty<MeshCollider>();

	private static Transform Post {
		get {
			StartOfRound round = StartOfRound.Instance;
			if (post == null && round != null && round.elevatorTransform != null) {
				post = System.Linq.Enumerable.FirstOrDefault(
					round.elevatorTransform.GetComponentsInChildren<Transform>(true),
					t => t.name == "ShipLightsPost");
			}
			return post;
		}
	}

	/// <summary>The interior room's bounds, or a fixed box at the ship when those are
	/// missing or flat.</summary>
	private static Bounds Room() {
		StartOfRound round = StartOfRound.Instance;
		Bounds b = round.shipInnerRoomBounds != null
			? round.shipInnerRoomBounds.bounds
			: new Bounds();
		// Bounds with a height of 1 or less count as missing, and the fixed box is used instead.
		if (b.size.y > 1f) {
			return b;
		}
		return new Bounds(
			round.elevatorTransform.position + new Vector3(1.4f, 2.3f, -6.7f),
			new Vector3(17.5f, 5.3f, 7f));
	}

	public static bool CellOk(GameObject go, Vector3 center) {
		if (go == null || go.name != "ShipInside") {
			return true;
		}
		Bounds room = Room();
		// Half a cell: a cell centred at y = room top + half just touches the ceiling from above.
		float half = Plugin.S * 0.5f;
		// A cell wholly above the room's ceiling is always fine.
		if (center.y - half >= room.max.y - 0.05f) {
			return true;
		}
		// A cell whose centre is at or below the ceiling would open the room's interior, so it is
		// refused.
		if (center.y <= room.max.y) {
			return false;
		}
		// A cell straddling the ceiling passes only if it lies wholly within the room's footprint.
		return center.x - half >= room.min.x && center.x + half <= room.max.x
			&& center.z - half >= room.min.z && center.z + half <= room.max.z;
	}

	private static int folded;

	/// <summary>The ship's dug cells per mesh path, in the ship's own coordinates.</summary>
	public static readonly Dictionary<string, List<(Vector3, Vector3)>> LocalCuts = new();

	/// <summary>Folds the carver's new cuts on ship parts into the ship's own
	/// coordinates, so moving or turning the ship doesn't move the dig.</summary>
	private static void Fold() {
		Transform ship = StartOfRound.Instance?.elevatorTransform;
		if (ship == null) {
			return;
		}
		List<TerrainCarver.Cut> all = TerrainCarver.Cuts;
		// The carver's list can shrink below the mark, as after a restore; the whole list is then
		// walked again.
		if (folded > all.Count) {
			folded = 0;
		}
		for (int i = folded; i < all.Count; i++) {
			TerrainCarver.Cut cut = all[i];
			GameObject go = TerrainCarver.FindByPath(cut.Path);
			if (go == null || !IsPart(go) || cut.Mins == null) {
				continue;
			}
			if (!LocalCuts.TryGetValue(cut.Path, out List<(Vector3, Vector3)> list)) {
				LocalCuts[cut.Path] = list = new List<(Vector3, Vector3)>();
			}
			for (int b = 0; b < cut.Mins.Length; b++) {
				// Both corners go through the ship's inverse transform, and a turned ship can swap
				// axes, so the box is re-sorted with Min and Max below.
				Vector3 lo = ship.InverseTransformPoint(cut.Mins[b]);
				Vector3 hi = ship.InverseTransformPoint(cut.Maxs[b]);
				list.Add((Vector3.Min(lo, hi), Vector3.Max(lo, hi)));
			}
		}
		// The mark makes each cut fold once; cuts added later start from here on the next call.
		folded = all.Count;
	}

	/// <summary>Puts the dug holes back into the ship's meshes. Works from a fresh
	/// restore, so it can run again whenever the ship's there.</summary>
	public static void Rebuild() {
		Transform ship = StartOfRound.Instance?.elevatorTransform;
		if (ship == null) {
			return;
		}
		// Starts from the untouched meshes so applying every kept cut again doesn't stack on holes
		// already cut.
		TerrainCarver.RestoreShip();
		foreach (var kv in LocalCuts) {
			if (kv.Value.Count == 0 || TerrainCarver.FindByPath(kv.Key) == null) {
				continue;
			}
			var mins = new Vector3[kv.Value.Count];
			var maxs = new Vector3[kv.Value.Count];
			for (int i = 0; i < kv.Value.Count; i++) {
				// Turned back into world space at the ship's present pose; re-sorting keeps each
				// min below its max when the ship is rotated.
				Vector3 lo = ship.TransformPoint(kv.Value[i].Item1);
				Vector3 hi = ship.TransformPoint(kv.Value[i].Item2);
				mins[i] = Vector3.Min(lo, hi);
				maxs[i] = Vector3.Max(lo, hi);
			}
			TerrainCarver.Apply(new TerrainCarver.Cut { Path = kv.Key, Mins = mins, Maxs = maxs }, false);
		}
	}

	[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeave))]
	[HarmonyPostfix]
	private static void OnShipLeave() {
		try {
			// Ship plating placed in the world would stay hanging in the sky once the
			// ship's gone: the host takes it off, so the removals replicate.
			if (BlockNet.IsServer && BlockWorld.Instance != null) {
				// Frame 0 blocks are the ones placed in the world rather than on a moving frame.
				List<Op> humps = BlockWorld.Instance.Blocks.Values
					.Where(b => b.Key.Frame == 0 && b.Data.Def == Blocks.ShipPlating)
					.Select(b => Op.Remove(b.Key))
					.ToList();
				if (humps.Count > 0) {
					BlockNet.ServerBroadcastOps(humps);
				}
			}
			// Folding comes before rebuilding so the cuts made this landing are held in ship space
			// before the meshes reset.
			Fold();
			Rebuild();
			int kept = LocalCuts.Values.Sum(l => l.Count);
			if (kept > 0) {
				Plugin.Log.LogInfo($"[ship] the dug roof kept ({kept} cells)");
			}
		} catch (System.Exception e) {
			Plugin.Log.LogError("Ship roof: " + e);
		}
	}

	[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnShipLandedMiscEvents))]
	[HarmonyPostfix]
	private static void OnLanded() {
		try {
			// Cuts the carver already holds are not folded again; the kept holes are
			// cut back in when the ship lands.
			folded = TerrainCarver.Cuts.Count;
			if (LocalCuts.Count > 0) {
				Rebuild();
			}
		} catch (System.Exception e) {
			Plugin.Log.LogError("Ship roof (landing): " + e);
		}
	}

	public static void Save(string file) {
		Fold();
		var box = LocalCuts.ToDictionary(kv => kv.Key,
			kv => kv.Value.Select(b => new[] { b.Item1.x, b.Item1.y, b.Item1.z,
				b.Item2.x, b.Item2.y, b.Item2.z }).ToList());
		ES3.Save(SaveKey, Newtonsoft.Json.JsonConvert.SerializeObject(box), file);
	}

	private const string SaveKey = "LMC_ShipRoof_v1";

	public static void Load(string file) {
		LocalCuts.Clear();
		// Cuts the carver already holds belong to the loaded scene and are not folded into the
		// ship.
		folded = TerrainCarver.Cuts.Count;
		if (!ES3.KeyExists(SaveKey, file)) {
			return;
		}
		var box = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, List<float[]>>>(
			ES3.Load<string>(SaveKey, file));
		foreach (var kv in box) {
			LocalCuts[kv.Key] = kv.Value.Select(
				f => (new Vector3(f[0], f[1], f[2]), new Vector3(f[3], f[4], f[5]))).ToList();
		}
		Rebuild();
		Plugin.Log.LogInfo($"[ship] the dug roof loaded ({LocalCuts.Values.Sum(l => l.Count)} cells)");
	}

	public static void Clear() {
		LocalCuts.Clear();
		folded = TerrainCarver.Cuts.Count;
		TerrainCarver.RestoreShip();
	}

	public static void Write(ref FastBufferWriter w) {
		Fold();
		// The order here, count then path, cell count and pairs of corners, must match what Read
		// expects.
		w.WriteValueSafe(LocalCuts.Count);
		foreach (var kv in LocalCuts) {
			w.WriteValueSafe(kv.Key);
			w.WriteValueSafe(kv.Value.Count);
			foreach (var b in kv.Value) {
				Vector3 lo = b.Item1, hi = b.Item2;
				w.WriteValueSafe(in lo);
				w.WriteValueSafe(in hi);
			}
		}
	}

	public static void Read(ref FastBufferReader r) {
		r.ReadValueSafe(out int owners);
		var box = new Dictionary<string, List<(Vector3, Vector3)>>();
		for (int i = 0; i < owners; i++) {
			r.ReadValueSafe(out string name);
			r.ReadValueSafe(out int n);
			var cells = new List<(Vector3, Vector3)>();
			for (int k = 0; k < n; k++) {
				r.ReadValueSafe(out Vector3 lo);
				r.ReadValueSafe(out Vector3 hi);
				cells.Add((lo, hi));
			}
			box[name] = cells;
		}
		// The host already owns these cuts; what was read is dropped so the stream is still
		// consumed in full.
		if (BlockNet.IsServer) {
			return;
		}
		// Only rebuild when something changed: the same cuts may come down again.
		bool changed = box.Count != LocalCuts.Count || box.Any(kv =>
			!LocalCuts.TryGetValue(kv.Key, out var l) || l.Count != kv.Value.Count);
		LocalCuts.Clear();
		foreach (var kv in box) {
			LocalCuts[kv.Key] = kv.Value;
		}
		// Cuts already in the carver are marked seen so replicated holes aren't folded back in
		// twice.
		folded = TerrainCarver.Cuts.Count;
		if (changed) {
			Rebuild();
		}
	}
}
