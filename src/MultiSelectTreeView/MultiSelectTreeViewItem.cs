using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TorleTec.Controls.MultiSelectTreeView
{
    /// <summary>
    /// A node of a MultiSelectTreeView: its header row and its child items, which are
    /// MultiSelectTreeViewItems too.
    /// </summary>
    public class MultiSelectTreeViewItem : HeaderedItemsControl
    {
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register("IsSelected", typeof(bool), typeof(MultiSelectTreeViewItem), new UIPropertyMetadata(false, OnIsSelectedChanged));

        static MultiSelectTreeViewItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MultiSelectTreeViewItem), new FrameworkPropertyMetadata(typeof(MultiSelectTreeViewItem)));
        }

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        /// <summary>
        /// Whether any child item IsSelected; kept up to date as the children change.
        /// </summary>
        public bool SomeChildSelected { get; private set; }

        /// <summary>
        /// The item that holds this one; null at the top level.
        /// </summary>
        public MultiSelectTreeViewItem ParentMultiSelectTreeViewItem
        {
            get { return ItemsControl.ItemsControlFromItemContainer(this) as MultiSelectTreeViewItem; }
        }

        /// <summary>
        /// Recomputes SomeChildSelected for this item and every item under it, without changing
        /// any IsSelected.
        /// </summary>
        public void RecalculateOnlySomeChildSelected()
        {
            RecalculateSomeChildSelected();
            for (int i = 0; i < Items.Count; i++)
            {
                MultiSelectTreeViewItem child = ItemContainerGenerator.ContainerFromIndex(i) as MultiSelectTreeViewItem;
                if (child != null)
                    child.RecalculateOnlySomeChildSelected();
            }
        }

        /// <summary>
        /// How many items stand above this one; 0 at the top level.
        /// </summary>
        public int GetDepth()
        {
            int depth = 0;
            for (MultiSelectTreeViewItem parent = ParentMultiSelectTreeViewItem; parent != null; parent = parent.ParentMultiSelectTreeViewItem)
            {
                depth++;
            }
            return depth;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new MultiSelectTreeViewItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is MultiSelectTreeViewItem;
        }

        /// <summary>
        /// Takes the click's new state (flipped on Ctrl, selected on a plain click, left to the
        /// range code on Shift), then hands itself to the tree it belongs to.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (e.Handled)
                return;

            ItemsControl owner = ItemsControl.ItemsControlFromItemContainer(this);
            while (owner != null && !(owner is MultiSelectTreeView))
            {
                owner = ItemsControl.ItemsControlFromItemContainer(owner);
            }

            MultiSelectTreeView tree = owner as MultiSelectTreeView;
            if (tree == null)
                return;

            if (!tree.IsShiftPressed)
                IsSelected = tree.IsControlPressed ? !IsSelected : true;

            tree.OnMultiSelectTreeItemSelectChanged(this);
            // The items above this one get the same click; it is this item's alone.
            e.Handled = true;
        }

        private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            MultiSelectTreeViewItem parent = ((MultiSelectTreeViewItem)d).ParentMultiSelectTreeViewItem;
            if (parent != null)
            {
                parent.RecalculateSomeChildSelected();
            }
        }

        private void RecalculateSomeChildSelected()
        {
            SomeChildSelected = false;
            for (int i = 0; i < Items.Count; i++)
            {
                MultiSelectTreeViewItem child = ItemContainerGenerator.ContainerFromIndex(i) as MultiSelectTreeViewItem;
                if (child != null && child.IsSelected)
                    SomeChildSelected = true;
            }
        }
    }
}
