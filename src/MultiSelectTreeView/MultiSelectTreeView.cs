/*
 * Keeps a tree of MultiSelectTreeViewItem containers in step with a SelectedItems list of their
 * Header values, and raises a bubbling SelectionChanged event for each change.
 * OnMultiSelectTreeItemSelectChanged is handed the item whose selection changed. It reads Shift
 * and Control from the keyboard and picks a range, toggle or single selection, with
 * LastSelectedItem as the anchor that Shift ranges start from. In extended selection mode the
 * change then spreads down to generated children and up through parents, and a parent stays
 * selected while its SomeChildSelected flag is set. FlattenTree gives the pre-order list that
 * ranges, SelectOrUnselectAll and the SelectedItems setter walk. LeftMarginMultiplierConverter
 * turns an item's depth into a left indent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Data;


namespace TorleTec.Controls.MultiSelectTreeView
{
    public class MultiSelectTreeView : ItemsControl
    {
        #region members
        public const int PageSize = 4;

        /// <summary>
        /// Backing field of LastSelectedItem, the anchor that Shift ranges are measured from.
        /// </summary>
        MultiSelectTreeViewItem lastSelectedItem;
        #endregion

        #region RoutedEvents

        /// <summary>
        /// Selection Changed event
        /// </summary>
        public static readonly RoutedEvent SelectionChangedEvent =
            EventManager.RegisterRoutedEvent("SelectionChanged", RoutingStrategy.Bubble, typeof(SelectionChangedEventHandler), typeof(MultiSelectTreeView));

        /// <summary>
        /// A CLR event for attaching event handlers of <see cref="SelectionChangedEvent"/>.
        /// </summary>
        [Category("Behavior")]
        public event SelectionChangedEventHandler SelectionChanged
        {
            add { AddHandler(SelectionChangedEvent, value); }
            remove { RemoveHandler(SelectionChangedEvent, value); }
        }

        /// <summary>
        /// Raises a SelectionChanged event.
        /// </summary>
        void InvokeSelectionChanged(List<object> unselectedItems, List<object> selectedItems)
        {
            // The unselected list goes first, as RemovedItems, and the selected list second, as
            // AddedItems; Source is set to the tree so handlers see the tree rather than an item.
            SelectionChangedEventArgs args = new SelectionChangedEventArgs(MultiSelectTreeView.SelectionChangedEvent, unselectedItems, selectedItems);
            args.Source = this;
            OnSelectionChanged(args);
        }

        /// <summary>
        /// Raises the <see cref="SelectionChangedEvent"/> routed event.
        /// </summary>
        /// <param name="e">The event data.</param>
        protected virtual void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            // An override can act on the change before raising it; an override that does not call
            // this stops the routed event from being raised.
            RaiseEvent(e);
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the selected items
        /// </summary>
        [Bindable(true)]
        public IList SelectedItems
        {
            get
            {
                // Holds Header values, not containers; the setter below keeps each generated
                // item's IsSelected in step with it.
                return (IList)this.GetValue(SelectedItemsSourceProperty);
            }
            set
            {
                if (value == null)
                {
                    // A new empty collection rather than the shared default (see the constructor).
                    this.SetValue(SelectedItemsSourceProperty, new ObservableCollection<object>());
                }
                else
                {
                    // A supplied list is stored as given, and containers whose Header it contains
                    // become selected below; no SelectionChanged is raised for this.
                    this.SetValue(SelectedItemsSourceProperty, value);
                }
                // Each item's IsSelected follows the new list; containers not generated yet are
                // passed over.
                foreach (MultiSelectTreeViewItem item in FlattenTree(this))
                    item.IsSelected = SelectedItems.Contains(item.Header);
            }
        }

        /// <summary>
        /// When true, which is the default, a selection change spreads down to generated children
        /// and up through parents; when false, only the clicked item or the Shift range changes.
        /// </summary>
        public bool ExtendedSelectionMode
        {
            get { return (bool)this.GetValue(ExtendedSelectionModeProperty); }
            set { this.SetValue(ExtendedSelectionModeProperty, value); }
        }
        #endregion

        #region Dependency Properties

        /// <summary>
        /// The default ObservableCollection is created once in the metadata and would be shared by
        /// every tree, so each tree sets its own in its constructor.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsSourceProperty =
          DependencyProperty.Register("SelectedItems", typeof(IList), typeof(MultiSelectTreeView), new FrameworkPropertyMetadata(new ObservableCollection<object>(), FrameworkPropertyMetadataOptions.Inherits));

        public static readonly DependencyProperty ExtendedSelectionModeProperty =
            DependencyProperty.Register("ExtendedSelectionMode", typeof(bool), typeof(MultiSelectTreeView), new UIPropertyMetadata(true));
        #endregion

        #region Constructors
        static MultiSelectTreeView()
        {
            // Points the default style key at this type, so the theme's style for
            // MultiSelectTreeView applies instead of the ItemsControl one.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MultiSelectTreeView), new FrameworkPropertyMetadata(typeof(MultiSelectTreeView)));
        }

        public MultiSelectTreeView()
        {
            // Replaces the shared metadata default with a collection owned by this tree, so a
            // selection in one tree never shows up in another.
            this.SetValue(SelectedItemsSourceProperty, new ObservableCollection<object>());
        }
        #endregion

        #region Overrides
        /// <summary>
        /// Every data item gets a MultiSelectTreeViewItem container; an item that already is one is
        /// used directly, as the override below decides.
        /// </summary>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new MultiSelectTreeViewItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is MultiSelectTreeViewItem;
        }
        #endregion

        #region Script Helper Methods
        /// <summary>
        /// On select change manages the selected items IList
        /// </summary>
        /// <param name="multiSelectTreeViewItem"></param>
        internal void OnMultiSelectTreeItemSelectChanged(MultiSelectTreeViewItem multiSelectTreeViewItem)
        {
            // A null item is ignored and raises no event. The two lists collect Headers for the
            // single SelectionChanged raised at the end.
            if (multiSelectTreeViewItem != null)
            {
                List<object> eventSelectedItems = new List<object>();
                List<object> eventUnselectedItems = new List<object>();

                // Shift range: with no anchor from an earlier click nothing happens and no event
                // is raised. The anchor is not moved here, so repeated Shift clicks all measure
                // from the same item.
                if (IsShiftPressed)
                {
                    if (LastSelectedItem == null)
                        return;

                    SetNotSelected(this, multiSelectTreeViewItem);//call only once with clicked item

                    // Every previously selected Header is reported as unselected, even when the
                    // range selects it again, so a Header can appear in both event lists.
                    foreach (var item in SelectedItems)
                    {
                        eventUnselectedItems.Add(item);
                    }
                    SelectedItems.Clear();

                    // The clicked item and the anchor are located by their index in pre-order, and
                    // the search stops once both are found.
                    IList<MultiSelectTreeViewItem> list = FlattenTree(this);

                    int firstId = -1;
                    int lastId = -1;
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i].Equals(multiSelectTreeViewItem))
                            firstId = i;

                        if (list[i].Equals(LastSelectedItem))
                            lastId = i;

                        if (firstId != -1 && lastId != -1)
                            break;
                    }

                    // An anchor no longer in the tree leaves the clicked item as the whole range.
                    if (lastId == -1)
                        lastId = firstId;

                    int tmp;
                    // Swaps so that firstId is the smaller index. For example, an anchor at 5 and
                    // a click at 2 give the range 2..5, four consecutive items of the flattened
                    // tree, whichever direction the user went.
                    if (firstId > lastId)
                    {
                        tmp = lastId;
                        lastId = firstId;
                        firstId = tmp;
                    }

                    // Every container in the range is selected, and its Header goes into the event
                    // list even if another step already added it there.
                    for (int i = firstId; i <= lastId; i++)
                    {
                        list[i].IsSelected = true;
                        eventSelectedItems.Add(list[i].Header);
                        if (!SelectedItems.Contains(list[i].Header))
                            SelectedItems.Add(list[i].Header);
                    }

                    // The bottom item of the range also gets its generated children selected,
                    // since in pre-order they come after lastId and fall outside the range;
                    // parents are then settled for each item in the range.
                    if (ExtendedSelectionMode)
                    {
                        MultiSelectTreeViewItem last = list[lastId];
                        SelectChildNodes(last, eventSelectedItems, eventUnselectedItems);
                        for (int i = firstId; i <= lastId; i++)
                        {
                            SelectOrUnselectParent(list[i], eventSelectedItems, eventUnselectedItems);
                        }
                    }
                }
                else if (IsControlPressed)
                {
                    // Control toggle: the item's current IsSelected decides whether its Header
                    // joins or leaves SelectedItems, and all other selections stay as they are.
                    if (multiSelectTreeViewItem.IsSelected)
                    {
                        if (!SelectedItems.Contains(multiSelectTreeViewItem.Header))
                            SelectedItems.Add(multiSelectTreeViewItem.Header);
                        eventSelectedItems.Add(multiSelectTreeViewItem.Header);
                    }
                    else
                    {
                        SelectedItems.Remove(multiSelectTreeViewItem.Header);
                        eventUnselectedItems.Add(multiSelectTreeViewItem.Header);
                    }
                    if (ExtendedSelectionMode)
                        SelectOrUnselectParent(multiSelectTreeViewItem, eventSelectedItems, eventUnselectedItems);
                    // Control clicks and plain clicks move the anchor for later Shift ranges.
                    LastSelectedItem = multiSelectTreeViewItem;
                }
                else
                {
                    SetNotSelected(this, multiSelectTreeViewItem); //it's the first to be called - clicked, not for shift
                    // All earlier Headers are reported as unselected, including the clicked one if
                    // it stays selected, in which case it is reported in both lists.
                    foreach (var item in SelectedItems)
                    {
                        eventUnselectedItems.Add(item);
                    }
                    SelectedItems.Clear();
                    if (multiSelectTreeViewItem.IsSelected)
                    {
                        if (!SelectedItems.Contains(multiSelectTreeViewItem.Header))
                            SelectedItems.Add(multiSelectTreeViewItem.Header);
                        eventSelectedItems.Add(multiSelectTreeViewItem.Header);
                    }
                    LastSelectedItem = multiSelectTreeViewItem;
                }

                // Runs after all three branches: the clicked item's generated children follow its
                // state, then its parents are settled. After a Shift range the clicked item is
                // selected, so its children are selected too.
                if (ExtendedSelectionMode)
                {
                    if (multiSelectTreeViewItem.IsSelected)
                    {
                        SelectChildNodes(multiSelectTreeViewItem, eventSelectedItems, eventUnselectedItems);
                    }
                    else
                    {
                        UnselectChildNodes(multiSelectTreeViewItem, eventSelectedItems, eventUnselectedItems);
                    }
                    SelectOrUnselectParent(multiSelectTreeViewItem, eventSelectedItems, eventUnselectedItems);
                }
                // One event per call, raised only after SelectedItems and every affected
                // IsSelected have been updated.
                InvokeSelectionChanged(eventUnselectedItems, eventSelectedItems);
            }
        }

        /// <summary>
        /// Walks from root's parent up to the top. Each parent is selected while its
        /// SomeChildSelected is true and unselected otherwise, then the same check runs on that
        /// parent's parent; for example, a leaf two levels down can select both its parent and
        /// grandparent. Each parent Header is added to an event list at most once.
        /// </summary>
        internal void SelectOrUnselectParent(MultiSelectTreeViewItem root, List<Object> eventSelectedItems, List<Object> eventUnselectedItems)
        {
            MultiSelectTreeViewItem parent = root.ParentMultiSelectTreeViewItem;
            if (parent != null)
            {
                var someChildSelected = parent.SomeChildSelected;
                if (someChildSelected && !parent.IsSelected)
                {
                    parent.IsSelected = true;

                    if (!eventSelectedItems.Contains(parent.Header))
                        eventSelectedItems.Add(parent.Header);

                    if (!SelectedItems.Contains(parent.Header))
                        SelectedItems.Add(parent.Header);
                }
                if (!someChildSelected && parent.IsSelected)
                {
                    parent.IsSelected = false;

                    if (!eventUnselectedItems.Contains(parent.Header))
                        eventUnselectedItems.Add(parent.Header);

                    SelectedItems.Remove(parent.Header);
                }
                SelectOrUnselectParent(parent, eventSelectedItems, eventUnselectedItems);
            }
        }

        /// <summary>
        /// Children are recorded by their container's Header, which equals Items[i] for bound data.
        /// </summary>
        internal void SelectChildNodes(MultiSelectTreeViewItem root, List<Object> eventSelectedItems, List<Object> eventUnselectedItems)
        {
            // Depth-first over the generated children: each child reached is selected, and its
            // Header is recorded at most once in the event list and in SelectedItems.
            for (int i = 0; i < root.Items.Count; i++)
            {
                // A child whose container has not been generated yet (e.g. under a collapsed
                // parent) gives null and is skipped.
                MultiSelectTreeViewItem container = root.ItemContainerGenerator.ContainerFromIndex(i) as MultiSelectTreeViewItem;
                if (container == null)
                    continue;
                container.IsSelected = true;

                if (!eventSelectedItems.Contains(container.Header))
                    eventSelectedItems.Add(container.Header);

                if (!SelectedItems.Contains(container.Header))
                    SelectedItems.Add(container.Header);

                SelectChildNodes(container, eventSelectedItems, eventUnselectedItems);
            }
        }
        internal void UnselectChildNodes(MultiSelectTreeViewItem root, List<Object> eventSelectedItems, List<Object> eventUnselectedItems)
        {
            // Mirror of SelectChildNodes: generated descendants are unselected, their Headers are
            // reported once as unselected, and they are removed from SelectedItems.
            for (int i = 0; i < root.Items.Count; i++)
            {
                MultiSelectTreeViewItem container = root.ItemContainerGenerator.ContainerFromIndex(i) as MultiSelectTreeViewItem;
                if (container == null)
                    continue;
                container.IsSelected = false;

                if (!eventUnselectedItems.Contains(container.Header))
                    eventUnselectedItems.Add(container.Header);

                SelectedItems.Remove(container.Header);

                UnselectChildNodes(container, eventSelectedItems, eventUnselectedItems);
            }
        }

        /// <summary>
        /// Selects or unselects all nodes for selections done from list buttons 
        /// </summary>
        /// <param name="selectAll"></param>
        public void SelectOrUnselectAll(bool selectAll)
        {
            List<Object> eventSelectedItems = new List<object>();
            List<Object> eventUnselectedItems = new List<object>();

            IList<MultiSelectTreeViewItem> list = FlattenTree(this);

            // Selecting reports only Headers that were not already in SelectedItems; items without
            // a generated container are left as they were.
            if (selectAll)
            {
                foreach (var item in list)
                {
                    item.IsSelected = true;
                    if (!SelectedItems.Contains(item.Header))
                    {
                        SelectedItems.Add(item.Header);
                        eventSelectedItems.Add(item.Header);
                    }
                }
            }
            else
            {
                // Unselecting clears every generated container, then reports every Header in
                // SelectedItems, including ones whose container is not generated, before emptying
                // the list.
                foreach (var item in list)
                {
                    item.IsSelected = false;
                }

                foreach (var item in SelectedItems)
                {
                    eventUnselectedItems.Add(item);
                }
                SelectedItems.Clear();
            }
            InvokeSelectionChanged(eventUnselectedItems, eventSelectedItems);
        }

        internal void SetNotSelected(ItemsControl container, MultiSelectTreeViewItem selectedItem)
        {
            // Unselects every generated container below container except selectedItem, recursing
            // only into items that have children; SelectedItems and the event lists are left to
            // the caller.
            for (int i = 0; i < container.Items.Count; i++)
            {
                MultiSelectTreeViewItem treeItem = container.ItemContainerGenerator.ContainerFromIndex(i) as MultiSelectTreeViewItem;
                if (treeItem == null)
                    continue;
                if (!treeItem.Equals(selectedItem))
                    treeItem.IsSelected = false;
                if (treeItem.HasItems)
                    SetNotSelected(treeItem, selectedItem);
            }
        }

        /// <summary>
        /// Pre-order flattening: each node comes right before its descendants. Ungenerated
        /// containers give null and are left out, with what is under them.
        /// </summary>
        internal static IList<MultiSelectTreeViewItem> FlattenTree(ItemsControl container)
        {
            // For example, top-level A with children A1 and A2, followed by B, gives [A, A1, A2,
            // B]; if A's children have no containers, the result is [A, B].
            List<MultiSelectTreeViewItem> list = new List<MultiSelectTreeViewItem>();

            for (int i = 0; i < container.Items.Count; i++)
            {
                MultiSelectTreeViewItem item = container.ItemContainerGenerator.ContainerFromIndex(i) as MultiSelectTreeViewItem;
                if (item == null)
                    continue;
                list.Add(item);
                list.AddRange(FlattenTree(item));

            }

            return list;
        }
        #endregion

        #region Helper Methods
        internal bool IsShiftPressed
        {
            get
            {
                // Reads the live keyboard state at the moment it is asked, not the click's event
                // data; either Shift key counts.
                return (Keyboard.IsKeyDown(Key.LeftShift) ||
                        Keyboard.IsKeyDown(Key.RightShift));
            }
        }

        internal bool IsControlPressed
        {
            get
            {
                // Either Control key counts, read from the live keyboard state in the same way.
                return (Keyboard.IsKeyDown(Key.LeftCtrl) ||
                        Keyboard.IsKeyDown(Key.RightCtrl));
            }
        }

        /// <summary>
        /// Anchor for Shift ranges. It stays null until a Control or plain click sets it, and it is
        /// public so callers can set or clear it.
        /// </summary>
        public MultiSelectTreeViewItem LastSelectedItem
        {
            get { return lastSelectedItem; }
            set { lastSelectedItem = value; }
        }

        /// <summary>
        /// Recalculates the child selection state of the items. Should be used where the selected childs are added from code
        /// </summary>
        public void RefreshItems()
        {
            // Each top-level container recalculates itself and every item under it; an item whose
            // container is missing is traced and skipped, so the loop continues.
            for (int i = 0; i < Items.Count; i++)
            {
                try
                {
                    MultiSelectTreeViewItem container = ItemContainerGenerator.ContainerFromIndex(i) as MultiSelectTreeViewItem;
                    container.RecalculateOnlySomeChildSelected();
                }
                catch (NullReferenceException ex)
                {
                    Trace.WriteLine(string.Concat("Null reference exception in RefreshItems: ", ex));
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Indents an item by Length per level of depth; for example, Length 19 and GetDepth() 2 give a
    /// left margin of 38 and 0 on the other sides.
    /// </summary>
    public class LeftMarginMultiplierConverter : IValueConverter
    {
        public double Length
        {
            get;
            set;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            MultiSelectTreeViewItem item = value as MultiSelectTreeViewItem;
            // Any value that is not a MultiSelectTreeViewItem, including null, gets no indent.
            if (item == null)
                return new Thickness(0);

            return new Thickness(Length * item.GetDepth(), 0, 0, 0);
        }

        #region IValueConverter Members

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
        #endregion
    }
}
