/*
 * Lays out web panes in a grid of columns and rows, with draggable dividers between tracks and an
 * optional swap-selection overlay. Pane i goes to column i % column count and row i / column
 * count, and the expanded pane, when set, fills the whole panel while the others collapse.
 * SetLayout rebuilds the dividers for new track counts, and SetSwap puts one button over each pane
 * that raises SwapSelected with that pane. Refresh sets visibilities and requests layout, and both
 * measure and arrange constrain the two axes to the current size before reading any cell.
 */
using Babe.Models; using Microsoft.UI; using Microsoft.UI.Input; using Microsoft.UI.Xaml; using Microsoft.UI.Xaml.Automation; using Microsoft.UI.Xaml.Controls; using Microsoft.UI.Xaml.Controls.Primitives; using Microsoft.UI.Xaml.Input; using Microsoft.UI.Xaml.Media; using Windows.Foundation;
namespace Babe.Controls;
public sealed class PaneGrid : Panel {
 /// <summary>
 /// Wraps a Thumb so it can carry the resize cursor; the captured hovered flag keeps the active
 /// colour while the pointer is over it or a drag is running.
 /// </summary>
 sealed class DividerHandle : Grid {
  static readonly SolidColorBrush IdleBrush = new(Microsoft.UI.ColorHelper.FromArgb(255, 102, 102, 102));
  static readonly SolidColorBrush ActiveBrush = new(Microsoft.UI.ColorHelper.FromArgb(255, 51, 119, 245));
  public Thumb Thumb { get; } = new() { IsTabStop = true };
  public DividerHandle(bool vertical) {
   ProtectedCursor = InputSystemCursor.Create(vertical ? InputSystemCursorShape.SizeWestEast : InputSystemCursorShape.SizeNorthSouth);
   Thumb.Style = (Style)Application.Current.Resources[vertical ? "ColumnDivider" : "RowDivider"]; Thumb.Background = IdleBrush;
   Children.Add(Thumb); bool hovered = false;
   Thumb.PointerEntered += (_, _) => { hovered = true; Thumb.Background = ActiveBrush; };
   // Leaving the thumb mid-drag keeps the active colour, since the drag continues.
   Thumb.PointerExited += (_, _) => { hovered = false; Thumb.Background = Thumb.IsDragging ? ActiveBrush : IdleBrush; };
   Thumb.DragStarted += (_, _) => Thumb.Background = ActiveBrush;
   // After a drag the idle colour returns only if the pointer has already left.
   Thumb.DragCompleted += (_, _) => Thumb.Background = hovered ? ActiveBrush : IdleBrush;
  }
 }
 public List<WebPane> Panes { get; } = new();
 /// <summary>
 /// Targets are created in pane order, so targets[i] overlays Panes[i]; each divider keeps its axis
 /// and track index for arrange.
 /// </summary>
 readonly GridAxis columns = new(), rows = new(); readonly List<(DividerHandle Handle, bool Vertical, int Index)> dividers = new(); readonly List<Button> targets = new();
 public WebPane? Expanded { get; set; } public WebPane? SwapSource { get; private set; } public event Action<WebPane>? SwapSelected;

 public PaneGrid() {
  Background = new SolidColorBrush(Colors.Black);
 }

 public void SetLayout(PaneLayout layout) {
  columns.Reset(layout.Columns); rows.Reset(layout.Rows);
  // Old handles must leave Children first, or stale dividers stay on screen; n tracks get n - 1
  // dividers, so 3 columns give dividers 1 and 2.
  foreach (var divider in dividers) Children.Remove(divider.Handle); dividers.Clear();
  for (int i = 1; i < layout.Columns; i++) AddDivider(true, i);
  for (int i = 1; i < layout.Rows; i++) AddDivider(false, i);
  Refresh();
 }

 /// <summary>
 /// Inserting at index 0 keeps panes beneath dividers and swap targets, which are appended and so
 /// draw on top.
 /// </summary>
 public void Add(WebPane pane) { Panes.Add(pane); Children.Insert(0, pane); }
 /// <summary>
 /// The pane is disposed here and must not be reused after removal.
 /// </summary>
 public void Remove(WebPane pane) { Panes.Remove(pane); Children.Remove(pane); pane.Dispose(); }
 public void SetSwap(WebPane? source) {
  // Passing null only removes the overlays; panel numbers in the names are 1-based.
  SwapSource = source; foreach (var old in targets) Children.Remove(old); targets.Clear();
  if (source != null) for (int i = 0; i < Panes.Count; i++) {
   var target = CreateSwapTarget(Panes[i], i + 1, Panes[i] == source); targets.Add(target); Children.Add(target);
  }
  Refresh();
 }

 /// <summary>
 /// The source button always shows its badge and a faint outline; other buttons show the badge and
 /// a white border only while hovered, and clicking any of them, the source included, raises
 /// SwapSelected with its pane.
 /// </summary>
 Button CreateSwapTarget(WebPane pane, int panelNumber, bool isSource) {
  var white = new SolidColorBrush(Colors.White); var clear = new SolidColorBrush(Colors.Transparent);
  var highlight = new SolidColorBrush(Windows.UI.Color.FromArgb(38, 255, 255, 255));
  var outline = isSource ? new SolidColorBrush(Windows.UI.Color.FromArgb(128, 255, 255, 255)) : clear;
  var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
  content.Children.Add(new FontIcon { Glyph = isSource ? "×" : "⇄", FontFamily = new FontFamily("Segoe UI Symbol"), FontSize = 14, Foreground = white });
  content.Children.Add(new TextBlock { Text = isSource ? "Click to cancel" : "Swap here", Foreground = white });
  var badge = new Border { Background = new SolidColorBrush(Windows.UI.Color.FromArgb(192, 0, 0, 0)), CornerRadius = new CornerRadius(8), Padding = new Thickness(10), Child = content, Visibility = isSource ? Visibility.Visible : Visibility.Collapsed };
  var button = new Button { Style = (Style)Application.Current.Resources["SwapTargetButton"], Background = clear, BorderBrush = outline, Content = badge };
  AutomationProperties.SetName(button, isSource ? "Cancel swap" : $"Swap with panel {panelNumber}");
  button.PointerEntered += (_, _) => { button.Background = highlight; if (!isSource) button.BorderBrush = white; badge.Visibility = Visibility.Visible; };
  button.PointerExited += (_, _) => { button.Background = clear; button.BorderBrush = outline; if (!isSource) badge.Visibility = Visibility.Collapsed; };
  button.Click += (_, _) => SwapSelected?.Invoke(pane);
  return button;
 }

 public void Refresh() {
  foreach (var pane in Panes) pane.Visibility = Expanded == null || pane == Expanded ? Visibility.Visible : Visibility.Collapsed;
  // Dividers hide while a pane is expanded or a swap is pending, so they cannot be dragged then.
  foreach (var divider in dividers) divider.Handle.Visibility = Expanded == null && SwapSource == null ? Visibility.Visible : Visibility.Collapsed;
  InvalidateMeasure(); InvalidateArrange();
 }

 void AddDivider(bool vertical, int index) {
  var handle = new DividerHandle(vertical); ToolTipService.SetToolTip(handle.Thumb, "Drag to resize; arrow keys adjust by 5%");
  AutomationProperties.SetName(handle.Thumb, $"{(vertical ? "Column" : "Row")} divider {index}");
  var axis = vertical ? columns : rows;
  // The pixel change becomes a fraction of total minus (Count - 1), floored at 1: 20 px on a 1001
  // px width with 3 columns gives 20 / 999, about 0.02.
  handle.Thumb.DragDelta += (_, e) => { var total = vertical ? ActualWidth : ActualHeight; axis.Move(index, axis.Splits[index] + (vertical ? e.HorizontalChange : e.VerticalChange) / Math.Max(1, total - axis.Count + 1), total); InvalidateMeasure(); };
  handle.Thumb.KeyDown += (_, e) => {
   // Left or Up moves by -0.05, Right or Down by +0.05 on either axis; other keys stay unhandled
   // and bubble on.
   var delta = e.Key is Windows.System.VirtualKey.Left or Windows.System.VirtualKey.Up ? -.05 : e.Key is Windows.System.VirtualKey.Right or Windows.System.VirtualKey.Down ? .05 : 0;
   if (delta == 0) return;
   axis.Move(index, axis.Splits[index] + delta, vertical ? ActualWidth : ActualHeight);
   InvalidateMeasure(); e.Handled = true;
  };
  dividers.Add((handle, vertical, index)); Children.Add(handle);
 }

 protected override Size MeasureOverride(Size availableSize) {
  // An infinite available size falls back to 600 by 400, so the panel never reports an infinite
  // size.
  var size = new Size(double.IsInfinity(availableSize.Width) ? 600 : availableSize.Width, double.IsInfinity(availableSize.Height) ? 400 : availableSize.Height);
  columns.Constrain(size.Width); rows.Constrain(size.Height);
  for (int i = 0; i < Panes.Count; i++) {
   // The expanded pane is measured at full size; each target gets the same size as its pane.
   var measured = Expanded == Panes[i] ? size : new Size(columns.Cell(i % columns.Count, size.Width).Size, rows.Cell(i / columns.Count, size.Height).Size);
   Panes[i].Measure(measured);
   if (i < targets.Count) targets[i].Measure(measured);
  }
  foreach (var (control, vertical, _) in dividers) control.Measure(vertical ? new Size(10, size.Height) : new Size(size.Width, 10));
  return size;
 }

 protected override Size ArrangeOverride(Size size) {
  columns.Constrain(size.Width); rows.Constrain(size.Height);
  for (int i = 0; i < Panes.Count; i++) {
   var c = columns.Cell(i % columns.Count, size.Width); var r = rows.Cell(i / columns.Count, size.Height);
   // Collapsed panes are still arranged in their normal cells; only the expanded pane and its
   // target get the full rect.
   var normal = new Rect(c.Offset, r.Offset, c.Size, r.Size); var rect = Expanded == Panes[i] ? new Rect(0, 0, size.Width, size.Height) : normal;
   Panes[i].Arrange(rect);
   if (i < targets.Count) targets[i].Arrange(rect);
  }
  foreach (var (control, vertical, index) in dividers) {
   var cell = (vertical ? columns : rows).Cell(index, vertical ? size.Width : size.Height);
   // A 10 px strip is placed around the track's start offset: an offset of 300 gives 294.5 to
   // 304.5.
   control.Arrange(vertical ? new Rect(cell.Offset - 5.5, 0, 10, size.Height) : new Rect(0, cell.Offset - 5.5, size.Width, 10));
  }
  return size;
 }
}
