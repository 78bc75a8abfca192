/*
 * A toggle button that opens its context menu below itself when clicked, and whose pressed look is
 * bound to whether that menu is open. A mouse press while the menu is showing sets a flag. The
 * click that follows that press then skips reopening the menu.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace kid {
    /// <summary>
    /// DropDownMenuButton
    /// </summary>
    public sealed class DropDownMenuButton : ToggleButton {
        public static readonly DependencyProperty DropDownContextMenuProperty =
            DependencyProperty.Register(nameof(DropDownContextMenu), typeof(ContextMenu), typeof(DropDownMenuButton), new UIPropertyMetadata(null));

        public ContextMenu DropDownContextMenu {
            get { return GetValue(DropDownContextMenuProperty) as ContextMenu; }
            set { SetValue(DropDownContextMenuProperty, value); }
        }

        public DropDownMenuButton() {
            var binding = new Binding("DropDownContextMenu.IsOpen") { Source = this };
            SetBinding(IsCheckedProperty, binding);

            PreviewMouseLeftButtonDown += (s, e) => {
                // prevent from opening when it has been opened
                if (this.DropDownContextMenu != null && this.DropDownContextMenu.IsVisible) suppressFlag = true;
            };
        }

        private bool suppressFlag;

        /// <summary>
        /// base.OnClick is not called, so the button never toggles itself, and IsChecked changes
        /// only through the binding to the menu's IsOpen.
        /// </summary>
        protected override void OnClick() {
            if (this.DropDownContextMenu == null) return;
            if (suppressFlag) { // suppress; continue old behavior
                suppressFlag = false;
                return;
            }
            this.DropDownContextMenu.PlacementTarget = this;
            this.DropDownContextMenu.Placement       = PlacementMode.Bottom;
            this.DropDownContextMenu.IsOpen          = true;
        }
    }
}
