/*
 * Gives each item that shares its inventory icon with another item its own sprite from Draw,
 * returning the stock icon until that sprite exists. IconOf checks the cache, asks Needs whether a
 * new icon is wanted, and queues the item once; a single persistent runner drains the queue and
 * raises Ready after each stored sprite.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LethalMinecraft
{
    public partial class ModelIcons : MonoBehaviour
    {
        private static readonly Dictionary<Item, Sprite> made = new Dictionary<Item, Sprite>();
        private static readonly Queue<Item> todo = new Queue<Item>();
        /// <summary>
        /// Marks queued items so each is queued at most once, until DevRedo clears the mark.
        /// </summary>
        private static readonly HashSet<Item> asked = new HashSet<Item>();
        private static ModelIcons runner;
        private const int Size = 128;
        private static readonly Vector3 Spot = new Vector3(0f, -2800f, 0f);
        public static event Action Ready;
        public static float LightCandela = 40f;
        public static Vector3 ViewFrom = new Vector3(-0.55f, 0.6f, -0.6f);
        public static Vector3? DevEuler;

        public static void DevRedo(Item it)
        {
            if (it == null) return;
            // Clearing both the cached sprite and the queued mark lets the IconOf call below queue
            // the item again.
            made.Remove(it);
            asked.Remove(it);
            IconOf(it);
        }

        public static bool Needs(Item it)
        {
            if (it == null || it.itemIcon == null || it.spawnPrefab == null) return false;
            var terminal = FindObjectOfType<Terminal>();
            var buyables = terminal != null ? terminal.buyableItemsList : null;
            // Items sold in the terminal keep their stock icon, and nothing is redrawn while no
            // terminal is found.
            if (buyables == null || buyables.Contains(it)) return false;
            // For example, an unsold item whose icon matches a buyable item, or any other item in
            // the full list, needs its own icon.
            if (buyables.Any(s => s != null && s != it && s.itemIcon == it.itemIcon)) return true;
            var all = StartOfRound.Instance?.allItemsList?.itemsList;
            return all != null && all.Any(o => o != null && o != it && o.itemIcon == it.itemIcon);
        }

        public static Sprite IconOf(Item it)
        {
            if (it == null) return null;
            if (made.TryGetValue(it, out var done)) return done;
            if (!Needs(it)) return it.itemIcon;
            if (asked.Add(it)) { todo.Enqueue(it); Run(); }
            return it.itemIcon;
        }

        private static void Run()
        {
            if (runner == null)
            {
                runner = new GameObject("LMC_ModelIcons").AddComponent<ModelIcons>();
                UnityEngine.Object.DontDestroyOnLoad(runner.gameObject);
            }
            // Only one Work coroutine runs at a time, and items queued while it runs are taken up
            // by its loop.
            if (!runner.busy) runner.StartCoroutine(runner.Work());
        }

        private bool busy;

        private IEnumerator Work()
        {
            busy = true;
            while (todo.Count > 0)
            {
                var it = todo.Dequeue();
                Sprite s = null;
                yield return Draw(it, r => s = r);
                if (s != null)
                {
                    made[it] = s;
                    // Handler exceptions are swallowed so the rest of the queue still drains.
                    try { Ready?.Invoke(); } catch { }
                }
            }
            busy = false;
        }
    }
}
