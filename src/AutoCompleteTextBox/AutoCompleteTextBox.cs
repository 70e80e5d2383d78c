/*
 * A WPF text box that holds several entries split by a separator and suggests completions for the
 * entry being typed. Typing starts a background search over a snapshot of ItemsSource through the
 * Filter. A throttle timer then re-runs the search for text typed while it ran. Each search is
 * stamped with its start time, and a finished search replaces the popup list only when it is newer
 * than the list shown. Keys, hover and clicks choose a suggestion, and AddItem writes it back as
 * the last entry followed by the separator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace TorleTec.Controls.AutoCompleteTextBox
{
  public class AutoCompleteTextBox : TextBox
  {
	/// <summary>
	/// Taken around the whole completion step, so applying a finished search and adding the "no
	/// results" row happen as one unit.
	/// </summary>
	private object workerCompletedLock = new object();
	/// <summary>
	/// Held while the ItemsSource snapshot and search arguments are built and the worker is
	/// started.
	/// </summary>
	private object doFilteringLock = new object();

	/// <summary>
	/// Milliseconds; the default FilterDelay and also its floor, since OnFilterDelayChanged never
	/// sets the timer interval below it.
	/// </summary>
	private const int MinimumFilterDelay = 125;
	/// <summary>
	/// Number of rows that Page Up and Page Down move the selection.
	/// </summary>
	private const int PageSize = 4;
	/// <summary>
	/// Holds timestamped results between the worker, which enqueues one per run, and the completed
	/// handler, which dequeues one per run.
	/// </summary>
	private Queue<KeyValuePair<DateTime, IEnumerable>> filterResultQueue;
	private IEnumerable currentFilterResult;
	/// <summary>
	/// Start time of the search behind the list now shown; older results arriving later are
	/// discarded against it.
	/// </summary>
	private DateTime currentFilterResultDate;
	/// <summary>
	/// Plain copy of Filter for the worker thread, because dependency properties can only be read
	/// on the control's own thread.
	/// </summary>
	private IAutoCompleteFilter currentFilter;
	private ListBox results;
	private Popup popup;
	private DispatcherTimer searchTimer;
	private BackgroundWorker worker;

	static AutoCompleteTextBox()
	{
	  // Points the control at its theme style, whose template is expected to supply the
	  // PART_ResultsListBox and PART_ResultsPopup parts found in OnApplyTemplate.
	  DefaultStyleKeyProperty.OverrideMetadata(typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(typeof(AutoCompleteTextBox)));
	}

	public AutoCompleteTextBox()
	{
	  // Throttle timer at Background priority on the control's dispatcher; its tick re-runs the
	  // search once the worker is idle.
	  searchTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(MinimumFilterDelay), DispatcherPriority.Background, OnSearchTimerTick, Dispatcher);

	  worker = new BackgroundWorker();

	  filterResultQueue = new Queue<KeyValuePair<DateTime, IEnumerable>>();
	  // Any search started after construction has a later stamp, so its result passes the
	  // freshness check.
	  currentFilterResultDate = DateTime.Now;

	  worker.DoWork +=
	      new DoWorkEventHandler(worker_DoWork);
	  worker.RunWorkerCompleted +=
	      new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
	}

	public static readonly DependencyProperty FilterProperty = DependencyProperty.Register(
	  "Filter",
	  typeof(IAutoCompleteFilter),
	  typeof(AutoCompleteTextBox),
	  new UIPropertyMetadata(null, new PropertyChangedCallback(OnFilterChanged)));

	public IAutoCompleteFilter Filter
	{
	  get { return (IAutoCompleteFilter)GetValue(FilterProperty); }
	  set { SetValue(FilterProperty, value); }
	}

	/// <summary>
	/// Zero means no limit when the current entry is blank; the value is also passed as the third
	/// argument to the filter's Search.
	/// </summary>
	public static readonly DependencyProperty MaxResultsProperty = DependencyProperty.Register(
	  "MaxResults",
	  typeof(int),
	  typeof(AutoCompleteTextBox),
	  new UIPropertyMetadata(0));

	public int MaxResults
	{
	  get { return (int)GetValue(MaxResultsProperty); }
	  set { SetValue(MaxResultsProperty, value); }
	}

	public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
	  "ItemsSource",
	  typeof(IList),
	  typeof(AutoCompleteTextBox),
	  new UIPropertyMetadata(null, new PropertyChangedCallback(OnItemsSourceChanged)));

	public IList ItemsSource
	{
	  get { return (IList)GetValue(ItemsSourceProperty); }
	  set { SetValue(ItemsSourceProperty, value); }
	}

	public static readonly DependencyProperty SeparatorProperty = DependencyProperty.Register(
	  "Separator",
	  typeof(char),
	  typeof(AutoCompleteTextBox),
	  new UIPropertyMetadata(';'));

	public char Separator
	{
	  get { return (char)GetValue(SeparatorProperty); }
	  set { SetValue(SeparatorProperty, value); }
	}

	/// <summary>
	/// The default formatter instance lives in the property metadata, so every control that does
	/// not set Formatter shares it.
	/// </summary>
	public static readonly DependencyProperty FormatterProperty = DependencyProperty.Register(
	  "Formatter",
	  typeof(IAutoCompleteFormatter),
	  typeof(AutoCompleteTextBox),
	  new UIPropertyMetadata(new AutoCompleteDefaultFormatter()));

	public IAutoCompleteFormatter Formatter
	{
	  get { return (IAutoCompleteFormatter)GetValue(FormatterProperty); }
	  set { SetValue(FormatterProperty, value); }
	}

	public static readonly DependencyProperty ResultsHeightProperty = DependencyProperty.Register(
	  "ResultsHeight",
	  typeof(double),
	  typeof(AutoCompleteTextBox),
	  new UIPropertyMetadata(Double.NaN));

	public double ResultsHeight
	{
	  get { return (double)GetValue(ResultsHeightProperty); }
	  set { SetValue(ResultsHeightProperty, value); }
	}

	public static readonly DependencyProperty ResultsWidthProperty = DependencyProperty.Register(
	  "ResultsWidth",
	  typeof(double),
	  typeof(AutoCompleteTextBox),
	  new UIPropertyMetadata(Double.NaN));

	public double ResultsWidth
	{
	  get { return (double)GetValue(ResultsWidthProperty); }
	  set { SetValue(ResultsWidthProperty, value); }
	}

	public static readonly DependencyProperty ResultsHorizontalOffsetProperty = DependencyProperty.Register(
	  "ResultsHorizontalOffset",
	  typeof(double),
	  typeof(AutoCompleteTextBox),
	  new UIPropertyMetadata(Double.NaN));

	public double ResultsHorizontalOffset
	{
	  get { return (double)GetValue(ResultsHorizontalOffsetProperty); }
	  set { SetValue(ResultsHorizontalOffsetProperty, value); }
	}

	public static readonly DependencyProperty ResultsVerticalOffsetProperty = DependencyProperty.Register(
	  "ResultsVerticalOffset",
	  typeof(double),
	  typeof(AutoCompleteTextBox),
	  new UIPropertyMetadata(Double.NaN));

	public double ResultsVerticalOffset
	{
	  get { return (double)GetValue(ResultsVerticalOffsetProperty); }
	  set { SetValue(ResultsVerticalOffsetProperty, value); }
	}

	public static readonly DependencyProperty ResultsPlacementProperty = DependencyProperty.Register(
	  "ResultsPlacement",
	  typeof(PlacementMode),
	  typeof(AutoCompleteTextBox),
	  new UIPropertyMetadata(PlacementMode.Relative));

	public PlacementMode ResultsPlacement
	{
	  get { return (PlacementMode)GetValue(ResultsPlacementProperty); }
	  set { SetValue(ResultsPlacementProperty, value); }
	}

	public static readonly DependencyProperty ResultsBackgroundProperty = DependencyProperty.Register(
	  "ResultsBackground",
	  typeof(Brush),
	  typeof(AutoCompleteTextBox),
	  new UIPropertyMetadata(Brushes.White));

	public Brush ResultsBackground
	{
	  get { return (Brush)GetValue(ResultsBackgroundProperty); }
	  set { SetValue(ResultsBackgroundProperty, value); }
	}

	public static readonly DependencyProperty FilterDelayProperty = DependencyProperty.Register(
	  "FilterDelay",
	  typeof(int),
	  typeof(AutoCompleteTextBox),
	  new UIPropertyMetadata(MinimumFilterDelay, new PropertyChangedCallback(OnFilterDelayChanged)));

	public static readonly DependencyProperty ItemTemplateProperty = DependencyProperty.Register(
	  "ItemTemplate",
	  typeof(DataTemplate),
	  typeof(AutoCompleteTextBox));

	public static readonly DependencyProperty SelectedItemTemplateProperty = DependencyProperty.Register(
	  "SelectedItemTemplate",
	  typeof(DataTemplate),
	  typeof(AutoCompleteTextBox));

	/// <summary>
	/// When true, an empty list gets a single NoResults row instead of closing, and AddItem refuses
	/// to insert that row.
	/// </summary>
	public static readonly DependencyProperty ShowNoResultsProperty = DependencyProperty.Register(
	  "ShowNoResults",
	  typeof(bool),
	  typeof(AutoCompleteTextBox),
	  new UIPropertyMetadata(true));

	public DataTemplate ItemTemplate
	{
	  get { return (DataTemplate)GetValue(ItemTemplateProperty); }
	  set { SetValue(ItemTemplateProperty, value); }
	}

	public DataTemplate SelectedItemTemplate
	{
	  get { return (DataTemplate)GetValue(SelectedItemTemplateProperty); }
	  set { SetValue(SelectedItemTemplateProperty, value); }
	}

	public int FilterDelay
	{
	  get { return (int)GetValue(FilterDelayProperty); }
	  set { SetValue(FilterDelayProperty, value); }
	}

	public bool ShowNoResults
	{
	  get { return (bool)GetValue(ShowNoResultsProperty); }
	  set { SetValue(ShowNoResultsProperty, value); }
	}

	/// <summary>
	/// True while the throttle timer runs or a search is in progress; FilterResults starts no new
	/// search from typing then.
	/// </summary>
	private bool IsFiltering
	{
	  get { return searchTimer.IsEnabled || worker.IsBusy; }
	}

	private void ShowResults()
	{
	  // Returns early when the popup is already open, so the selection is not reset to the first
	  // row on every refresh.
	  if (popup == null || popup.IsOpen)
	  {
		return;
	  }

	  // Scans back for the last separator but never tests index 0. For "abc" the scan ends at 0
	  // and opens the popup. For "ab;" with the caret at 3, the separator is at 2 and 3 < 3 fails,
	  // so the popup stays shut until a character follows. Empty text yields -1 and never opens.
	  int lastSeparatorIndex = Text.Length - 1;
	  while (lastSeparatorIndex > 0 && Text[lastSeparatorIndex] != Separator)
	  {
		lastSeparatorIndex--;
	  }

	  if (lastSeparatorIndex == 0 || lastSeparatorIndex + 1 < CaretIndex)
	  {
		popup.IsOpen = true;
		SetResultsIndex(0);
	  }
	}

	private void CloseResults()
	{
	  if (popup == null || results == null)
	  {
		return;
	  }

	  popup.IsOpen = false;

	  results.SelectedItem = null;
	}

	private void FilterResults(bool launchTimer)
	{
	  // Only the text after the last separator is searched, so "red;gre" searches for "gre".
	  String searchInput = Text.Split(Separator).Last();

	  if (results == null || Filter == null || ItemsSource == null)
	  {
		return;
	  }

	  // A blank current entry skips the worker and shows ItemsSource right away, cut to the first
	  // MaxResults items when MaxResults is not zero.
	  if (searchInput.Trim().Length == 0 && ItemsSource != null)
	  {
		IEnumerable result;

		if (MaxResults == 0)
		{
		  result = ItemsSource;
		}
		else
		{
		  ArrayList tempList = new ArrayList();
		  for (int i = 0; i < ItemsSource.Count && i < MaxResults; i++)
		  {
			tempList.Add(ItemsSource[i]);
		  }
		  result = tempList;
		}

		SetFilterResult(new KeyValuePair<DateTime, IEnumerable>(DateTime.Now, result));
	  }
	  else if (!IsFiltering || (!launchTimer && !worker.IsBusy))
	  {
		DoFiltering(searchInput);

		if (launchTimer)
		{
		  searchTimer.Start();
		}
	  }

	  AddNoResultsItem();
	}

	private void SetFilterResult(KeyValuePair<DateTime, IEnumerable> result)
	{
	  if (results != null)
	  {
		// An empty result closes the popup; otherwise it opens and the first row is selected if
		// nothing is.
		results.ItemsSource = result.Value;

		if (results.Items.Count == 0)
		{
		  CloseResults();
		}
		else
		{
		  ShowResults();
		}

		if (results.SelectedItem == null)
		{
		  SetResultsIndex(0);
		}

		currentFilterResult = result.Value;
		currentFilterResultDate = result.Key;

		// The list lays itself out first so the rows shown have containers to get the hover
		// handler; ContainerFromIndex still returns null for rows not generated.
		results.UpdateLayout();
		for (int i = 0; i < results.Items.Count; i++)
		{
		  ListBoxItem box = results.ItemContainerGenerator.ContainerFromIndex(i) as ListBoxItem;
		  if (box != null)
		  {
			box.MouseEnter += new MouseEventHandler(item_MouseEnter);
		  }
		}
	  }
	}

	/// <summary>
	/// Hovering selects the row, so a later mouse click or Enter adds the row under the pointer.
	/// </summary>
	private void item_MouseEnter(object sender, MouseEventArgs e)
	{
	  ListBoxItem item = sender as ListBoxItem;
	  results.SelectedItem = item.Content;
	}

	private void worker_DoWork(object sender, DoWorkEventArgs e)
	{
	  // Arguments come in the order DoFiltering built them: item snapshot, search text,
	  // MaxResults, start time.
	  IList parameters = e.Argument as IList;

	  if (currentFilter != null)
	  {
		var result = currentFilter.Search(parameters[0] as IList, parameters[1] as string, (int)parameters[2]);
		filterResultQueue.Enqueue(new KeyValuePair<DateTime, IEnumerable>((DateTime)parameters[3], result));
	  }
	}

	private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
	{
	  lock (workerCompletedLock)
	  {
		if (results != null)
		{
		  // Drops results that started before the list now shown, such as a slow search that
		  // finishes after a newer one or after a blank-entry list.
		  KeyValuePair<DateTime, IEnumerable> filterResult = filterResultQueue.Dequeue();
		  if (filterResult.Key > currentFilterResultDate)
			SetFilterResult(filterResult);
		}
		AddNoResultsItem();
	  }
	}

	private void DoFiltering(string input)
	{
	  lock (doFilteringLock)
	  {
		var parameters = new ArrayList();
		var itemsAsObjectList = new ArrayList();

		// Copies ItemsSource on the UI thread so the worker searches a fixed snapshot, not the
		// live list.
		foreach (object item in ItemsSource)
		{
		  itemsAsObjectList.Add(item);
		}

		parameters.Add(itemsAsObjectList);
		parameters.Add(input);
		parameters.Add(MaxResults);
		parameters.Add(DateTime.Now);

		worker.RunWorkerAsync(parameters);
	  }
	}

	private void AddItem(object item)
	{
	  if (item is NoResults)
	  {
		return;
	  }

	  String itemAsString = Formatter.Format(item);
	  String[] inputArray = Text.Split(Separator);

	  String inputAfterClean = String.Empty;

	  for (int i = 0; i < inputArray.Length - 1; i++)
	  {
		inputAfterClean += inputArray[i] + Separator;
	  }

	  inputAfterClean += itemAsString + Separator;
	  Text = inputAfterClean;

	  CloseResults();
	  SelectionStart = Text.Length;

	  PlaceResults();

	  if (results != null)
	  {
		results.SelectedItem = null;
	  }
	}

	private void PlaceResults()
	{
	  if (popup != null)
	  {
		// Walks back from the caret to the previous separator and anchors the popup at the first
		// character after it. For "ab;c" with the caret at 4, the walk stops at 2, so the
		// rectangle is taken at index 3.
		int position = CaretIndex - 1;
		while (position >= 0 && !Text[position].Equals(Separator))
		{
		  position -= 1;
		}

		popup.PlacementRectangle = GetRectFromCharacterIndex(position + 1);
	  }
	}

	private void AddNoResultsItem()
	{
	  if (ShowNoResults && results != null && results.Items.Count == 0)
	  {
		ArrayList tempList = new ArrayList();
		tempList.Add(new NoResults());
		SetFilterResult(new KeyValuePair<DateTime, IEnumerable>(DateTime.Now, tempList));
	  }
	}

	/// <summary>
	/// Runs in PreviewKeyDown, before the text box's own Backspace. When the caret is just after a
	/// separator, it cuts the whole entry before it but leaves that entry's first character at the
	/// caret. Normal Backspace then deletes that character. For "ab;cd;ef" with the caret at 6, the
	/// walk stops at 2, the prefix is "ab;c" and the suffix is "ef". The text becomes "ab;cef" with
	/// the caret at 4, and Backspace then leaves "ab;ef".
	/// </summary>
	private void DeleteItemInCaret()
	{
	  if (CaretIndex < 2 || Text[CaretIndex - 1] != Separator)
	  {
		return;
	  }

	  int position = CaretIndex - 2;

	  while (position >= 0 && !Text[position].Equals(Separator))
	  {
		position -= 1;
	  }

	  string prefix = Text.Substring(0, position + 2);
	  int suffixLength = Text.Length - prefix.Length - (CaretIndex - position - 2);
	  string suffix = Text.Substring(CaretIndex, suffixLength);

	  Text = prefix + suffix;
	  SelectionStart = prefix.Length;
	}

	protected override void OnKeyUp(KeyEventArgs e)
	{
	  base.OnKeyUp(e);

	  switch (e.Key)
	  {
		case Key.Escape:
		  CloseResults();
		  break;

		case Key.Back:
		  FilterResults(true);
		  break;

		case Key.Return:
		  if (results != null && results.SelectedItem != null)
		  {
			AddItem(results.SelectedItem);
		  }
		  break;

		// Navigation keys were already acted on in OnPreviewKeyDown, so they start no search here.
		case Key.Up:
		case Key.Down:
		case Key.Prior:
		case Key.Next:
		case Key.Home:
		case Key.End:
		case Key.Left:
		case Key.Right:
		  break;

		default:
		  // Uses the same separator scan as ShowResults, so a search starts only when the caret is
		  // past the first character of the last entry, or when the text has no separator after
		  // index 0.
		  int lastSeparatorIndex = Text.Length - 1;
		  while (lastSeparatorIndex > 0 && Text[lastSeparatorIndex] != Separator)
		  {
			lastSeparatorIndex--;
		  }

		  if (lastSeparatorIndex == 0 || lastSeparatorIndex + 1 < CaretIndex)
		  {
			FilterResults(true);
		  }

		  break;
	  }

	  PlaceResults();

	  // Closes the popup whenever the current entry is blank, such as right after a separator is
	  // typed or an item is added.
	  String input = Text.Split(Separator).Last();
	  if (input.Trim().Count() == 0)
	  {
		CloseResults();
	  }
	}

	protected override void OnPreviewKeyDown(KeyEventArgs e)
	{
	  base.OnPreviewKeyDown(e);

	  // Navigation keys are consumed only while the popup is open; otherwise the text box moves
	  // the caret as usual.
	  switch (e.Key)
	  {
		case Key.Up:
		  if (results != null && popup != null && popup.IsOpen)
		  {
			SetResultsIndex(results.SelectedIndex - 1);
			e.Handled = true;
		  }
		  break;

		case Key.Down:
		  if (results != null && popup != null && popup.IsOpen)
		  {
			SetResultsIndex(results.SelectedIndex + 1);
			e.Handled = true;
		  }

		  break;

		case Key.Prior:
		  if (results != null && popup != null && popup.IsOpen)
		  {
			SetResultsIndex(results.SelectedIndex - PageSize);
			e.Handled = true;
		  }
		  break;

		case Key.Next:
		  if (results != null && popup != null && popup.IsOpen)
		  {
			SetResultsIndex(results.SelectedIndex + PageSize);
			e.Handled = true;
		  }
		  break;

		case Key.Home:
		  if (results != null && popup != null && popup.IsOpen)
		  {
			SetResultsIndex(0);
			e.Handled = true;
		  }
		  break;

		case Key.End:
		  if (results != null && popup != null && popup.IsOpen)
		  {
			SetResultsIndex(results.Items.Count - 1);
			e.Handled = true;
		  }
		  break;

		case Key.Back:
		  DeleteItemInCaret();
		  break;

		// Tab adds the selected suggestion and stays in the box; with nothing selected it is left
		// unhandled, so focus moves on.
		case Key.Tab:
		  if (results != null && results.SelectedItem != null)
		  {
			AddItem(results.SelectedItem);
			e.Handled = true;
		  }

		  break;

		case Key.Left:
		case Key.Right:
		  break;
	  }
	}

	/// <summary>
	/// Clamps to the list bounds. With 5 rows and row 3 selected, Page Down asks for 7 and gets 4.
	/// With no rows, the index becomes -1, which clears the selection.
	/// </summary>
	internal void SetResultsIndex(int index)
	{
	  if (results != null)
	  {
		if (index >= results.Items.Count)
		{
		  results.SelectedIndex = results.Items.Count - 1;
		}
		else if (index < 0)
		{
		  results.SelectedIndex = 0;
		}
		else
		{
		  results.SelectedIndex = index;
		}
		results.ScrollIntoView(results.SelectedItem);
	  }
	}

	public override void OnApplyTemplate()
	{
	  base.OnApplyTemplate();

	  results = Template.FindName("PART_ResultsListBox", this) as ListBox;
	  popup = Template.FindName("PART_ResultsPopup", this) as Popup;

	  if (results != null)
	  {
		// Registered with handledEventsToo set to true, because the list box marks mouse-down
		// events handled before ordinary handlers would see them.
		results.AddHandler(MouseDownEvent, new MouseButtonEventHandler(results_MouseDown), true);
	  }

	  PlaceResults();
	}

	private void results_MouseDown(object sender, MouseButtonEventArgs e)
	{
	  ListBox listBox = sender as ListBox;

	  if (listBox.SelectedItem != null)
	  {
		// Ignores clicks on scroll bar chrome and middle-button clicks, so scrolling the list does
		// not insert the hovered row.
		if (!(e.OriginalSource is Microsoft.Windows.Themes.ScrollChrome) && e.MiddleButton != MouseButtonState.Pressed)
		{
		  AddItem(listBox.SelectedItem);
		}
	  }
	}

	protected static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
	  AutoCompleteTextBox source = d as AutoCompleteTextBox;

	  // Refreshes the list immediately for the new source without arming the throttle timer.
	  source.FilterResults(false);
	}

	protected static void OnFilterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
	  AutoCompleteTextBox source = d as AutoCompleteTextBox;

	  source.currentFilter = source.Filter;
	}

	protected static void OnFilterDelayChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
	  AutoCompleteTextBox source = d as AutoCompleteTextBox;

	  // A FilterDelay of 50 yields 125 ms; one of 300 yields 300 ms.
	  source.searchTimer.Interval = TimeSpan.FromMilliseconds(source.FilterDelay > MinimumFilterDelay ? source.FilterDelay : MinimumFilterDelay);
	}

	private void OnSearchTimerTick(object sender, EventArgs e)
	{
	  // While a search is still running, the timer stays enabled and the next tick retries. Once
	  // the worker is idle, the latest text is searched and the timer stops.
	  if (!worker.IsBusy)
	  {
		FilterResults(false);
		searchTimer.IsEnabled = false;
	  }
	}
  }
}
