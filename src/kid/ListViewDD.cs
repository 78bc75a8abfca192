using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

using kid.text;

namespace kid {
    /// <summary>
    /// A ListView whose items can be dragged to a new place. The list itself does not move
    /// anything: on drop it calls DropMove with the old and the new index.
    /// </summary>
    public class ListViewDD : ListView {
        public Action<int, int> DropMove { get; set; }

        private ListViewItemDD dragItem;
        private Point startPos;
        private Point grabPos;
        private DragAdorner adorner;

        public ListViewDD() {
            AllowDrop = true;
        }

        protected override DependencyObject GetContainerForItemOverride() {
            return new ListViewItemDD();
        }

        protected override bool IsItemItsOwnContainerOverride(object item) {
            return item is ListViewItemDD;
        }

        /// <summary>
        /// The item under the pointer, or null; source may be the item itself or any visual in it.
        /// </summary>
        private static ListViewItemDD ItemFrom(object source) {
            var visual = source as Visual;
            if (visual == null) { return null; }
            return (visual as ListViewItemDD) ?? tool.FindAncestor<ListViewItemDD>(visual);
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e) {
            base.OnPreviewMouseLeftButtonDown(e);
            dragItem = ItemFrom(e.OriginalSource);
            if (dragItem != null) {
                startPos = e.GetPosition(this);
                grabPos = e.GetPosition(dragItem);
            }
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e) {
            base.OnPreviewMouseMove(e);
            if (dragItem == null || adorner != null) { return; }
            if (e.LeftButton != MouseButtonState.Pressed) {
                dragItem = null;
                return;
            }
            Vector move = e.GetPosition(this) - startPos;
            if (Math.Abs(move.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(move.Y) < SystemParameters.MinimumVerticalDragDistance) {
                return;
            }
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(this);
            adorner = new DragAdorner(this, dragItem, 0.6, grabPos) { IsHitTestVisible = false };
            layer?.Add(adorner);
            try {
                DragDrop.DoDragDrop(dragItem, dragItem, DragDropEffects.Move);
            } finally {
                layer?.Remove(adorner);
                adorner = null;
                dragItem = null;
            }
        }

        protected override void OnDragOver(DragEventArgs e) {
            base.OnDragOver(e);
            if (adorner == null) {
                e.Effects = DragDropEffects.None;
            } else {
                e.Effects = DragDropEffects.Move;
                Point pos = e.GetPosition(this);
                adorner.LeftOffset = pos.X;
                adorner.TopOffset = pos.Y;
            }
            e.Handled = true;
        }

        /// <summary>
        /// A drop on an item takes that item's place; a drop below the last item moves to the end.
        /// </summary>
        protected override void OnDrop(DragEventArgs e) {
            base.OnDrop(e);
            if (adorner == null) { return; }
            int oldIndex = ItemContainerGenerator.IndexFromContainer(dragItem);
            ListViewItemDD target = ItemFrom(e.OriginalSource);
            int newIndex = (target == null) ? Items.Count - 1 : ItemContainerGenerator.IndexFromContainer(target);
            if (oldIndex != newIndex) {
                DropMove?.Invoke(oldIndex, newIndex);
            }
            e.Handled = true;
        }
    }
}
