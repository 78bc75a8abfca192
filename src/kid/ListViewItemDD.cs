/*
 * Two drag-and-drop helpers for list views. ListViewItemDD is an item container that takes mouse
 * capture away from its owning ItemsControl when the pointer enters it, so the item can receive
 * mouse input itself. DragAdorner draws a translucent snapshot of an element on the adorner layer.
 * Callers set LeftOffset and TopOffset as the pointer moves, and each set asks the layer to
 * refresh, which reapplies GetDesiredTransform with the new translation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace kid {
    public class ListViewItemDD : ListViewItem {
        protected override void OnMouseEnter(MouseEventArgs e) {
            var itemsControl = ItemsControl.ItemsControlFromItemContainer(this);

            if (itemsControl.IsMouseCaptured)
                itemsControl.ReleaseMouseCapture();

            base.OnMouseEnter(e);
        }
    }

    internal class DragAdorner : Adorner {

        protected UIElement _child;
        protected double XCenter;
        protected double YCenter;

        public DragAdorner(UIElement owner) : base(owner) {
        }

        public DragAdorner(UIElement owner, UIElement adornElement, double opacity, Point dragPos) : base(owner) {

            var adornerVisualBrush = new VisualBrush(adornElement) {
                Opacity = opacity
            };

            // The rectangle takes the size of the element's visual content, and the VisualBrush
            // paints an image of the element into it.
            Rect elementBounds = VisualTreeHelper.GetDescendantBounds(adornElement);

            var rect = new Rectangle {
                Width = elementBounds.Width,
                Height = elementBounds.Height
            };

            // dragPos is the grab point inside the element; the offset setters subtract it so the
            // snapshot keeps the same spot under the pointer.
            XCenter = dragPos.X;
            YCenter = dragPos.Y;
            rect.Fill = adornerVisualBrush;
            _child = rect;
        }

        private double _leftOffset;

        public double LeftOffset {
            get { return _leftOffset; }
            set {
                // The stored value is the pointer position minus the grab point, so the getter
                // does not return what was set. Example: grab X 10, set 100, get 90.
                _leftOffset = value - this.XCenter;
                UpdatePosition();
            }
        }

        private double _topOffset;

        public double TopOffset {
            get { return _topOffset; }
            set {
                _topOffset = value - this.YCenter;
                UpdatePosition();
            }
        }

        private void UpdatePosition() {
            AdornerLayer adornerLayer = this.Parent as AdornerLayer;

            if (adornerLayer != null)
                adornerLayer.Update(AdornedElement);
        }

        protected override Visual GetVisualChild(Int32 index) {
            return _child;
        }

        protected override Int32 VisualChildrenCount {
            get { return 1; }
        }

        protected override Size MeasureOverride(Size finalSize) {
            _child.Measure(finalSize);
            return _child.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize) {
            _child.Arrange(new Rect(_child.DesiredSize));
            return finalSize;
        }

        public override GeneralTransform GetDesiredTransform(GeneralTransform transform) {

            var result = new GeneralTransformGroup();
            result.Children.Add(base.GetDesiredTransform(transform));
            result.Children.Add(new TranslateTransform(_leftOffset, _topOffset));

            return result;
        }
    }
}
