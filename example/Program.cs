/*
 * Builds a WPF window that shows two controls: an autocomplete text box and a multi-select tree.
 * The text box searches a fixed list of names through a case-insensitive contains filter and shows
 * at most 8 results. The tree has three parent nodes with three children each. Every selection
 * change rewrites a text block from the tree's SelectedItems, and two buttons call
 * SelectOrUnselectAll with true or false.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TorleTec.Controls.AutoCompleteTextBox;
using TorleTec.Controls.MultiSelectTreeView;

namespace Example
{
    /// <summary>
    /// The caller's part of the AutoCompleteTextBox: the elements whose text contains the input,
    /// ignoring case.
    /// </summary>
    class ContainsFilter : IAutoCompleteFilter
    {
        /// <summary>
        /// A maxitems of zero or less means no limit. Example: input "el" against the names yields
        /// Amelia, Daniel, Eleanor and Isabel, in list order.
        /// </summary>
        public IEnumerable Search(IList elements, String input, int maxitems)
        {
            var found = elements.Cast<object>()
                .Where(e => e.ToString().IndexOf(input, StringComparison.OrdinalIgnoreCase) >= 0);
            // ToList runs the query once here, so the caller gets a fixed list instead of a lazy
            // query that would be re-evaluated.
            return (maxitems > 0 ? found.Take(maxitems) : found).ToList();
        }
    }

    static class Program
    {
        /// <summary>
        /// WPF needs the UI thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            var names = new[]
            {
                "Alice", "Albert", "Amelia", "Benjamin", "Bianca", "Charles", "Charlotte", "Daniel",
                "Diana", "Edward", "Eleanor", "Frederick", "Grace", "Henry", "Isabel", "James",
                "Julia", "Margaret", "Oliver", "Sophia"
            };
            var namesBox = new AutoCompleteTextBox
            {
                ItemsSource = names.ToList(),
                Filter = new ContainsFilter(),
                MaxResults = 8
            };

            var tree = new MultiSelectTreeView { Height = 200 };
            foreach (var parent in new[] { "Fruit", "Vegetables", "Grains" })
            {
                var item = new MultiSelectTreeViewItem { Header = parent };
                foreach (var child in new[] { "one", "two", "three" })
                {
                    // Child headers repeat the parent's name, for example "Fruit two".
                    item.Items.Add(new MultiSelectTreeViewItem { Header = parent + " " + child });
                }
                tree.Items.Add(item);
            }

            var selection = new TextBlock();
            // Joins each selected item's text with ", ", rebuilt on every change.
            tree.SelectionChanged += (s, e) =>
                selection.Text = "Selected: " + string.Join(", ", tree.SelectedItems.Cast<object>());

            var selectAll = new Button { Content = "Select all" };
            selectAll.Click += (s, e) => tree.SelectOrUnselectAll(true);
            var unselectAll = new Button { Content = "Unselect all" };
            unselectAll.Click += (s, e) => tree.SelectOrUnselectAll(false);

            var panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(new TextBlock { Text = "Names (separated by ;):" });
            panel.Children.Add(namesBox);
            panel.Children.Add(new TextBlock { Text = "Tree (Ctrl and Shift click select more):", Margin = new Thickness(0, 10, 0, 0) });
            panel.Children.Add(tree);
            panel.Children.Add(selectAll);
            panel.Children.Add(unselectAll);
            panel.Children.Add(selection);

            // Run blocks until the window closes.
            new Application().Run(new Window { Title = "Example", Width = 400, Height = 450, Content = panel });
        }
    }
}
