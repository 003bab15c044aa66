namespace ZalteRio
{
    using System;
    using System.Collections.Generic;

    public sealed class MenuPage<T>
    {
        public string Cat = "";
        public int Part = 1;      // 1..Parts, only meaningful for a split category
        public int Parts = 1;
        public List<T> Items = new List<T>();
    }

    public static class MenuPaging
    {
        // One menu page per (category, part). A category with more active
        // products than fit becomes several pages instead of being cut off —
        // every product stays on screen somewhere, which is the whole point on
        // a customer-facing display.
        //
        // Parts are BALANCED, not filled: with a page size of 6, a category of
        // 10 becomes 5 + 5 and a category of 13 becomes 5 + 4 + 4 — never 6 +
        // 6 + 1. A one-item trailing page leaves its cards mostly empty and
        // shrinks the banner and the prices to fit a single product, which on a
        // supermarket floor reads as a mistake rather than a rotation.
        public static List<MenuPage<T>> Pages<T>(IList<KeyValuePair<string, List<T>>> cats, int per)
        {
            List<MenuPage<T>> pages = new List<MenuPage<T>>();
            if (cats == null || per <= 0) return pages;
            foreach (KeyValuePair<string, List<T>> kv in cats)
            {
                List<T> items = kv.Value ?? new List<T>();
                if (items.Count == 0) continue;             // an empty category has nothing to show
                // The page count is the ceiling of count/per, and the first extra pages get one
                // more item: 13 items at 6 per page gives 3 pages of 5, 4 and 4.
                int parts = (items.Count + per - 1) / per;
                int each = items.Count / parts, extra = items.Count % parts;
                int at = 0;
                for (int i = 0; i < parts; i++)
                {
                    int n = each + (i < extra ? 1 : 0);
                    MenuPage<T> p = new MenuPage<T> { Cat = kv.Key ?? "", Part = i + 1, Parts = parts };
                    for (int j = 0; j < n; j++) p.Items.Add(items[at + j]);
                    at += n;
                    pages.Add(p);
                }
            }
            return pages;
        }

        // A product name this long will not fit a menu card — it wraps or runs
        // off — whether as a long sentence or as one unbroken long word.
        public static bool LongName(string name)
        {
            name = (name ?? "").Trim();
            // Over 28 characters is too long, and so is any single space-separated word over 14.
            if (name.Length > 28) return true;
            foreach (string w in name.Split(' '))
            {
                if (w.Length > 14) return true;
            }
            return false;
        }
    }
}
