// Shared steps of the mob tests: the game's own spawn path, aiming, holding, hitting.
using System.Linq;
using GameNetcodeStuff;
using LethalMinecraft;
using Unity.Netcode;
using UnityEngine;

static class MobSteps
{
    static readonly System.Collections.Generic.List<GameObject> made = new System.Collections.Generic.List<GameObject>();

    /// <summary>Starts a session whose ship carries no animals saved by an earlier one.</summary>
    public static PlayerControllerB Start()
    {
        var p = Session.Start();
        ES3.DeleteKey("LMC_ShipMobs_v1", GameNetworkManager.Instance.currentSaveFileName);
        return p;
    }

    /// <summary>One test's own session, landed on the moon, ended whatever happens.</summary>
    public static void OnMoon(System.Action<PlayerControllerB> body)
    {
        var p = Start();
        try { Session.Land(); body(p); }
        finally { Stop(); }
    }

    /// <summary>Ends the session, taking the test's own level geometry and the round's mobs with it.</summary>
    public static void Stop()
    {
        foreach (var g in made) if (g != null) Object.Destroy(g);
        made.Clear();
        MobSpawns.DevSpawnUntil = -1f;
        Potions.Clear();
        Clear();
        // Nor do later sessions get the animals this one saved aboard.
        ES3.DeleteKey("LMC_ShipMobs_v1", GameNetworkManager.Instance.currentSaveFileName);
        Session.Stop();
    }

    /// <summary>Takes the round's mobs away.</summary>
    public static void Clear()
    {
        foreach (var e in Object.FindObjectsOfType<EnemyAI>()) Object.Destroy(e.gameObject);
        Session.Steps(1);
    }

    /// <summary>Level geometry the test adds to the moon; gone at Stop.</summary>
    public static T Make<T>(string name, Vector3 at) where T : Component
    {
        var g = new GameObject(name);
        g.transform.position = at;
        made.Add(g);
        return g.AddComponent<T>();
    }

    /// <summary>Spawns a type the way the game does, a few units in front of the player.</summary>
    public static T Spawn<T>(PlayerControllerB p, EnemyType type, float ahead = 2f, float side = 0f) where T : EnemyAI
    {
        var at = p.transform.position + p.transform.forward * ahead + p.transform.right * side;
        RoundManager.Instance.SpawnEnemyGameObject(at, 0f, -1, type).TryGet(out NetworkObject no);
        Session.Steps(2);
        // A level variant (a baby, a husk) may take the spawn's place at its start.
        var t = no != null ? no.GetComponent<T>() : null;
        return t != null && !t.isEnemyDead ? t : RoundManager.Instance.SpawnedEnemies.OfType<T>().LastOrDefault(e => !e.isEnemyDead);
    }

    /// <summary>Puts a stack in the player's hand as the server gives it.</summary>
    public static GrabbableObject Hold(PlayerControllerB p, string key, int n = 1)
    {
        Inventory.Give(key, n);
        Session.Steps(1);
        return p.currentlyHeldObjectServer;
    }

    /// <summary>Looks at a mob's middle and presses [E].</summary>
    public static void Use(PlayerControllerB p, EnemyAI mob)
    {
        Session.LookAt(p, mob.transform.position + Vector3.up * 0.5f);
        Session.Action("Interact");
        Session.Steps(1);
    }

    /// <summary>Spawns a pet and offers it its food by [E] until it is tamed; sit makes it sit after.</summary>
    public static T Tamed<T>(PlayerControllerB p, EnemyType type, string food, bool sit = false) where T : PetAI
    {
        var pet = Spawn<T>(p, type, 1.5f);
        Hold(p, food, 30);
        for (int i = 0; i < 30 && !pet.Tamed; i++) Use(p, pet);
        p.DestroyItemInSlotAndSync(p.currentItemSlot);
        if (sit) Use(p, pet);
        return pet;
    }

    /// <summary>A hit as the player's shovel gives one.</summary>
    public static void Hit(PlayerControllerB p, EnemyAI mob, int force = 1) =>
        ((IHittable)mob.GetComponentInChildren<EnemyAICollisionDetect>()).Hit(force, mob.transform.position - p.transform.position, p, true, 1);

    /// <summary>The player touches the mob's body, as the engine reports a trigger contact.</summary>
    public static void Touch(PlayerControllerB p, EnemyAI mob) =>
        typeof(EnemyAICollisionDetect).GetMethod("OnTriggerStay", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .Invoke(mob.GetComponentInChildren<EnemyAICollisionDetect>(), new object[] { p.GetComponent<Collider>() });

    public static int Count<T>() where T : EnemyAI =>
        RoundManager.Instance.SpawnedEnemies.OfType<T>().Count(e => e != null && !e.isEnemyDead);

    /// <summary>Loose items of a key lying in the world (not held).</summary>
    public static int Loose(string key) =>
        Object.FindObjectsOfType<StackItem>().Where(s => !s.isHeld && ItemData.Is(s.ItemKey, key)).Sum(s => s.Count);

    /// <summary>The moon's ground as its level geometry: solid below y = 0.</summary>
    public static void Ground()
    {
        var g = new GameObject("MoonGround");
        made.Add(g);
        g.AddComponent<MeshCollider>().sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0f, -10f, 0f), new Vector3(400f, 20f, 400f)) };
    }

    /// <summary>Places the block held in hand at a cell the way the use button asks the host.</summary>
    public static void Place(PlayerControllerB p, string key, BlockKey k, byte facing = 1)
    {
        Hold(p, key, 1);
        BlockNet.RequestPlace(k, facing, 0);
        Session.Steps(1);
    }
}
