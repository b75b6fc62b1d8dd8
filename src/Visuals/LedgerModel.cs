using UnityEngine;

namespace ItemDrawers.Visuals
{
    /// <summary>
    /// The ledger lectern: a post on a crossed foot, a tilted reading board with a lip, an
    /// open book with ruled lines on both pages, and a quill resting on it.
    ///
    /// Y is up.  The collider is a box 72 cm wide, 124 cm tall and 60 cm deep.
    /// </summary>
    internal static class LedgerModel
    {
        /// <summary>
        /// Center y is half the 1.24 height, so the collider rests on the ground and reaches up to
        /// 1.24.
        /// </summary>
        internal static readonly Vector3 ColliderCenter = new Vector3(0f, 0.62f, 0f);
        internal static readonly Vector3 ColliderSize = new Vector3(0.72f, 1.24f, 0.60f);

        internal static void Build(ZNetScene scene, Transform model)
        {
            var wood = ModelKit.DarkWood(scene);
            // Falls back to the dark wood when none of the named materials is found; paper and
            // feather are painted over whichever one is used.
            var pale = ModelKit.FindMaterial(scene, "wood_pole", "wood_beam", "wood_floor") ?? wood;
            var leather = ModelKit.Painted(wood, "garnelio_ledger_leather", new Color(0.36f, 0.20f, 0.11f));
            var vellum = ModelKit.Painted(pale, "garnelio_ledger_paper", new Color(0.93f, 0.88f, 0.74f));
            var ink = ModelKit.Painted(wood, "garnelio_ledger_ink", new Color(0.13f, 0.10f, 0.09f));
            var feather = ModelKit.Painted(pale, "garnelio_ledger_feather", new Color(0.90f, 0.90f, 0.86f));

            var stand = new MeshBuilder();
            var cover = new MeshBuilder();
            var pages = new MeshBuilder();
            var writing = new MeshBuilder();
            var quill = new MeshBuilder();

            // The foot: two boards crossed under the post.
            stand.Box(new Vector3(0f, 0.04f, 0f), new Vector3(0.70f, 0.08f, 0.10f));
            stand.Box(new Vector3(0f, 0.04f, 0f), new Vector3(0.10f, 0.08f, 0.56f));
            // The post and its cap.
            stand.Box(new Vector3(0f, 0.55f, 0f), new Vector3(0.12f, 0.95f, 0.12f));
            stand.Box(new Vector3(0, 1.0f, 0), new Vector3(0.20f, 0.06f, 0.20f));

            // The reading board, tilted towards the reader.
            var open = Quaternion.Euler(25f, 0f, 0f);
            var bookRight = open * Vector3.right;
            var bookUp = open * Vector3.up;
            var bookForward = open * Vector3.forward;

            var boardC = new Vector3(0f, 1.1f, 0f);
            // The oriented boxes take half extents, so this board is 66 by 46 cm. For the lip,
            // 0.23 + 0.012 = 0.242 puts it flush against the board's front edge.
            stand.Box(boardC, bookRight, bookUp, bookForward, new Vector3(0.33f, 0.0175f, 0.23f));
            // The lip that holds the book on the board.
            stand.Box(boardC + bookForward * 0.242f + bookUp * 0.03f, bookRight, bookUp, bookForward,
                new Vector3(0.33f, 0.035f, 0.012f));

            // The open cover, lying on the board.
            var bookC = boardC + bookUp * 0.0175f;
            // bookC is the board's top face; raising the cover by its own half thickness, 0.006,
            // lays it on that face.
            cover.Box(bookC + bookUp * 0.006f, bookRight, bookUp, bookForward, new Vector3(0.27f, 0.006f, 0.19f));

            // Both page blocks, each with seven ruled lines of uneven length; the first is a
            // short heading.
            foreach (float side in new[] { -1f, 1f })
            {
                // 0.026 is the cover top (0.012) plus the page half thickness (0.014), so the
                // pages rest on the cover.
                var pageC = bookC + bookRight * (side * 0.128f) + bookUp * 0.026f;
                pages.Box(pageC, bookRight, bookUp, bookForward, new Vector3(0.12f, 0.014f, 0.175f));
                for (int line = 0; line < 7; line++)
                {
                    // Lines run from -0.13 to 0.122, inside the page's 0.175 half depth.
                    float offset = -0.13f + line * 0.042f;
                    // Apart from the heading, lengths range from 0.063 to 0.087. Adding side to
                    // the phase keeps the two pages from matching.
                    float length = line == 0 ? 0.06f : 0.075f + 0.012f * Mathf.Sin(line * 1.7f + side);
                    writing.Box(pageC + bookUp * 0.0145f + bookForward * offset + bookRight * -0.02f,
                        bookRight, bookUp, bookForward, new Vector3(length, 0.0012f, 0.0035f));
                }
            }

            // The spine between the pages.
            cover.Box(bookC + bookUp * 0.02f, bookRight, bookUp, bookForward, new Vector3(0.012f, 0.02f, 0.19f));

            // The quill: an inked nib, then the feather widening away from it.
            var quillTip = bookC + bookRight * 0.08f + bookUp * 0.044f + bookForward * 0.1f;
            var quillEnd = bookC + bookRight * 0.24f + bookUp * 0.06f + bookForward * -0.12f;
            // The nib ends where the feather starts, 15% of the way along, so the two parts meet
            // without a gap.
            writing.Beam(quillTip, quillTip + (quillEnd - quillTip) * 0.15f, 0.006f, 0.006f, bookUp);
            quill.Beam(quillTip + (quillEnd - quillTip) * 0.15f, quillEnd, 0.03f, 0.004f, bookUp);

            ModelKit.Emit(model, "lectern", stand, wood);
            ModelKit.Emit(model, "cover", cover, leather);
            ModelKit.Emit(model, "pages", pages, vellum);
            ModelKit.Emit(model, "ink", writing, ink);
            ModelKit.Emit(model, "quill", quill, feather);
        }
    }
}
