/*
 * Shows a static open book on a lectern block while Lecterns.BookOn reports a book for its key. It
 * builds the parts with EnchantingBook.MakeParts and poses them once. Attach is meant for when the
 * block appears and Changed for after its contents change. Shown counts the book models currently
 * alive.
 */
using UnityEngine;

namespace LethalMinecraft
{
    // Open book resting on a lectern, shown while the lectern holds one.
    public class LecternBook : MonoBehaviour
    {
        public BlockKey Key;
        Transform root;
        readonly Transform[] parts = new Transform[7];
        public static int Shown;

        public static void Attach(BlockInstance b)
        {
            if (b?.Go == null) return;
            // Reuses any existing component so repeated Attach calls don't stack books.
            var book = b.Go.GetComponent<LecternBook>() ?? b.Go.AddComponent<LecternBook>();
            book.Key = b.Key;
            book.Refresh();
        }

        public static void Changed(BlockKey k)
        {
            var b = BlockWorld.Instance?.Get(k);
            if (b?.Go == null) return;
            b.Go.GetComponent<LecternBook>()?.Refresh();
        }

        public void Refresh()
        {
            bool has = Lecterns.BookOn(Key) != null;
            // Returns early when the model already matches the lectern state, which keeps Shown
            // balanced.
            if (has == (root != null)) return;
            if (!has)
            {
                Destroy(root.gameObject);
                root = null;
                Shown--;
                return;
            }
            root = EnchantingBook.MakeParts(transform, "LMC_LecternBook", parts);
            Shown++;
            // Lifts the book 0.5625, turns it, tilts it 67.5°, then drops it 0.125.
            Matrix4x4 bas = Matrix4x4.Translate(new Vector3(0f, 0.5625f, 0f))
                * Matrix4x4.Rotate(Quaternion.Euler(0f, -270f, 0f))
                * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, 67.5f))
                * Matrix4x4.Translate(new Vector3(0f, -0.125f, 0f));
            // sin(0) is 0, so the open angle is 1.25·1.2 = 1.5. The sweeps 0.1 and 0.9 equal
            // EnchantingBook's pose at flip 0.
            EnchantingBook.PoseParts(parts, bas, (Mathf.Sin(0f) * 0.1f + 1.25f) * 1.2f, 0.1f, 0.9f);
        }

        void OnDestroy()
        {
            // Keeps Shown correct when the block is destroyed while its book is showing.
            if (root != null) Shown--;
        }
    }
}
