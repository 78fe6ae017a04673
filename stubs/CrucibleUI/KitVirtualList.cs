// Replacement for the Crucible kit's row list (ZalraRia.Cyribex.Crucible.UI.KitVirtualList/KitVirtualRow), built from Unity stand-in objects: every row is bound, one under another.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible.UI
{
    public sealed class KitVirtualRow
    {
        public KitVirtualRow(string key, float height, Action<RectTransform> bind, Action<RectTransform>? unbind = null)
        {
            Height = height;
            Bind = bind;
            Unbind = unbind;
        }

        public float Height { get; }
        public Action<RectTransform> Bind { get; }
        public Action<RectTransform>? Unbind { get; }
    }

    public sealed class KitVirtualList
    {
        readonly Func<RectTransform, RectTransform> factory;
        readonly List<(KitVirtualRow Row, RectTransform Rect)> bound = new();
        long revision = -1;

        KitVirtualList(RectTransform root, Func<RectTransform, RectTransform> factory)
        {
            Root = root;
            this.factory = factory;
        }

        public RectTransform Root { get; }

        public static KitVirtualList? Create(RectTransform parent, string name, Vector2 size, Func<RectTransform, RectTransform> rowFactory)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            KitAlmanacDialog.Place((RectTransform)go.transform, Vector2.zero, size);
            return new KitVirtualList((RectTransform)go.transform, rowFactory);
        }

        /// <summary>Replaces the rows unless this revision is already shown: old rows are unbound and retired, new rows made by the factory and bound.</summary>
        public void SetRows(IReadOnlyList<KitVirtualRow> rows, long revision)
        {
            if (revision == this.revision || !Root) return;
            this.revision = revision;
            Clear();
            float y = 0;
            foreach (KitVirtualRow row in rows)
            {
                RectTransform rect = factory(Root);
                KitAlmanacDialog.Place(rect, new Vector2(0, -y), new Vector2(Root.rect.width, row.Height));
                y += row.Height;
                bound.Add((row, rect));
                row.Bind(rect);
            }
        }

        /// <summary>Every row is bound at SetRows, so there is no scrolling to follow here.</summary>
        public void Tick() { }

        public void Dispose()
        {
            Clear();
            KitUnity.Retire(Root ? Root.gameObject : null);
        }

        void Clear()
        {
            foreach (var (row, rect) in bound)
            {
                if (rect) row.Unbind?.Invoke(rect);
                KitUnity.Retire(rect ? rect.gameObject : null);
            }
            bound.Clear();
        }
    }
}
