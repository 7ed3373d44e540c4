/*
 * Builds a set of branded WPF controls entirely in code: three buttons, a custom checkbox, a
 * rotating spinner and two progress displays. Each button subclass replaces the default Button
 * template with a transparent Border around a ContentPresenter and sets Content to a hand-built
 * visual tree, so only that tree is drawn, and event handlers swap images, brushes or opacity for
 * hover and enabled state. Artwork comes from UiKit.TryLoadImage, and a null result selects a
 * drawn fallback such as a gradient pill or a Spinner. Both progress widgets split a track grid
 * into two star-sized columns whose weights always sum to 100; SetPercent clamps its input to
 * 0..100 and rewrites both weights together.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Brabelio.Common.Ui
{
    /// <summary>
    /// Primary button drawn from the brand button images, falling back to the brand gradient
    /// when the images are missing. Label is centered on the button.
    ///
    /// `brightWhenEnabled` controls the visual when IsEnabled is true:
    ///   false (default) → normal image, white text; the bright image is shown on hover
    ///   true            → bright image + black text
    /// Hover adjusts opacity for tactile feedback.
    /// </summary>
    public class PrimaryButton : Button
    {
        /// <summary>
        /// Label on top of the background; ApplyHot and ApplyState switch its foreground between
        /// white and black.
        /// </summary>
        private readonly TextBlock _text;
        private readonly Grid _host;
        private readonly Image _bgImage;
        private readonly Border _bgFallback;
        /// <summary>
        /// Null when the normal image cannot be loaded, which is what selects the gradient fallback
        /// border.
        /// </summary>
        private readonly BitmapImage _nor;
        /// <summary>
        /// Falls back to _nor, so this is null only when _nor is null as well.
        /// </summary>
        private readonly BitmapImage _hot;
        /// <summary>
        /// Fixed at construction; it picks which of the two images is the resting look while
        /// enabled.
        /// </summary>
        private readonly bool _brightWhenEnabled;

        public PrimaryButton(string label, double width, double height, bool brightWhenEnabled = false)
        {
            _brightWhenEnabled = brightWhenEnabled;
            Width = width;
            Height = height;
            Cursor = Cursors.Hand;
            Focusable = false;
            FontFamily = UiKit.FontMain;

            _nor = UiKit.TryLoadImage("common/btn-nor.png");
            // With no hot image, hover reuses the normal one, so the `_hot != null` checks below
            // amount to checking that any image loaded.
            _hot = UiKit.TryLoadImage("common/btn-hot.png") ?? _nor;

            _host = new Grid { Width = width, Height = height };
            // Pill-shaped fallback: a corner radius of half the height rounds both ends fully,
            // e.g. height 40 gives radius 20. Shown only when no image loaded.
            _bgFallback = new Border
            {
                CornerRadius = new CornerRadius(height / 2),
                Background = UiKit.BrushPrimaryGradient,
                Visibility = (_nor == null ? Visibility.Visible : Visibility.Collapsed),
            };
            _host.Children.Add(_bgFallback);

            // Shares the single grid cell with the fallback border; exactly one of the two is
            // visible, depending on whether _nor loaded.
            _bgImage = new Image
            {
                Width = width,
                Height = height,
                Stretch = Stretch.Fill,
                Source = _nor,
                Visibility = (_nor == null ? Visibility.Collapsed : Visibility.Visible),
            };
            _host.Children.Add(_bgImage);

            // The initial white is provisional; ApplyState at the end of the constructor sets the
            // real colour for the current mode and state.
            _text = UiKit.Text(label, 16, Brushes.White, FontWeights.Medium);
            _text.HorizontalAlignment = HorizontalAlignment.Center;
            _text.VerticalAlignment = VerticalAlignment.Center;
            // Added last so it draws above whichever background is visible.
            _host.Children.Add(_text);

            // Replaces the default chrome with a transparent Border and a stretched
            // ContentPresenter, so the button draws nothing but _host and the host fills the
            // button's bounds.
            var t = new ControlTemplate(typeof(Button));
            var fef = new FrameworkElementFactory(typeof(Border));
            fef.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
            fef.AppendChild(cp);
            t.VisualTree = fef;
            Template = t;

            Content = _host;

            // Hover styling is applied only while enabled; ApplyHot repeats the check in case the
            // handler runs anyway.
            MouseEnter += (s, e) => { if (IsEnabled) ApplyHot(true); };
            // Leaving always asks to clear the hover look; ApplyHot ignores it when the button is
            // disabled.
            MouseLeave += (s, e) => ApplyHot(false);
            // Re-applying state on every enable change also resets opacity to 1.0, which drops any
            // hover dimming left over from before the change.
            IsEnabledChanged += (s, e) => ApplyState();
            // Runs once here so the first frame already matches IsEnabled, the bright mode and
            // which images loaded.
            ApplyState();
        }

        /// <summary>Update the button's centered label text (e.g. user-configured install button text).</summary>
        public void SetText(string label)
        {
            // A null label is shown as empty text.
            _text.Text = label ?? "";
        }

        /// <summary>
        /// Does nothing while disabled. In normal mode with images it swaps to the hot image with
        /// black text on hover and back on leave; in bright mode or without images only opacity
        /// changes, 0.92 on hover and 1.0 otherwise.
        /// </summary>
        private void ApplyHot(bool hot)
        {
            if (!IsEnabled) return;
            if (!_brightWhenEnabled && _hot != null)
            {
                _bgImage.Source = (hot ? _hot : _nor);
                _text.Foreground = (hot ? UiKit.BrushBlack : Brushes.White);
            }
            // Opacity tweak covers both modes for tactile feedback.
            Opacity = (hot ? 0.92 : 1.0);
        }

        /// <summary>
        /// Chooses the resting look. Enabled: the bright image with black text in bright mode,
        /// otherwise the normal image with white text, or the gradient with black text when no
        /// image loaded. Disabled: an arrow cursor, and either the normal image or the disabled
        /// gradient, both with white text.
        /// </summary>
        private void ApplyState()
        {
            if (IsEnabled)
            {
                Opacity = 1.0;
                Cursor = Cursors.Hand;
                // `_hot != null` holds whenever any image loaded, because _hot falls back to _nor.
                if (_brightWhenEnabled && _hot != null)
                {
                    _bgImage.Source = _hot;
                    _text.Foreground = UiKit.BrushBlack;
                }
                else if (_nor != null)
                {
                    _bgImage.Source = _nor;
                    _text.Foreground = Brushes.White;
                }
                else
                {
                    // Re-sets the gradient because the disabled branch may have replaced it with
                    // the disabled brush.
                    _bgFallback.Background = UiKit.BrushPrimaryGradient;
                    _text.Foreground = UiKit.BrushBlack;
                }
            }
            else
            {
                Opacity = 1.0;
                Cursor = Cursors.Arrow;
                // With images loaded, the disabled look uses the same image and text colour as the
                // enabled normal mode; only the cursor and the missing hover response differ.
                if (_nor != null)
                {
                    _bgImage.Source = _nor;
                    _text.Foreground = Brushes.White;
                }
                else
                {
                    _bgFallback.Background = UiKit.BrushPrimaryGradientDisabled;
                    _text.Foreground = Brushes.White;
                }
            }
        }
    }

    /// <summary>Translucent ghost button (cancel-style). Solid rounded pill with subtle border.</summary>
    public class GhostButton : Button
    {
        /// <summary>
        /// Frozen brushes cannot be changed, so one instance can be held in a static field and
        /// shared by every GhostButton.
        /// </summary>
        private static SolidColorBrush Freeze(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }
        /// <summary>
        /// Translucent white fills; the hover fill has a higher alpha than the resting one, so the
        /// pill lightens under the pointer.
        /// </summary>
        private static readonly SolidColorBrush _ghostBg = Freeze(Color.FromArgb(0x28, 0xFF, 0xFF, 0xFF));
        private static readonly SolidColorBrush _ghostBgHover = Freeze(Color.FromArgb(0x42, 0xFF, 0xFF, 0xFF));
        private static readonly SolidColorBrush _ghostBorder = Freeze(Color.FromArgb(0x96, 0xFF, 0xFF, 0xFF));

        private readonly TextBlock _text;
        private readonly Border _body;

        /// <summary>
        /// A width of 0 or less leaves the width automatic, and the pill then sizes itself to the
        /// label plus 24 units of padding on each side.
        /// </summary>
        public GhostButton(string label, double height, double width = 0)
        {
            Height = height;
            if (width > 0) Width = width;
            Cursor = Cursors.Hand;
            Focusable = false;
            FontFamily = UiKit.FontMain;

            _text = UiKit.Text(label, 13, Brushes.White);
            _text.HorizontalAlignment = HorizontalAlignment.Center;
            _text.VerticalAlignment = VerticalAlignment.Center;

            _body = new Border
            {
                CornerRadius = new CornerRadius(height / 2),
                Background = _ghostBg,
                BorderBrush = _ghostBorder,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(24, 0, 24, 0),
            };
            // With a fixed width the body takes the exact button size and drops the side padding,
            // since the centered text no longer needs it to size the pill.
            if (width > 0) { _body.Width = width; _body.Height = height; _body.Padding = new Thickness(0); }
            _body.Child = _text;

            var t = new ControlTemplate(typeof(Button));
            var fef = new FrameworkElementFactory(typeof(Border));
            fef.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            // Centered rather than stretched, so an auto-width body keeps its content size and
            // sits in the middle of the button.
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            fef.AppendChild(cp);
            t.VisualTree = fef;
            Template = t;

            Content = _body;

            // Hover is tracked on the body instead of the button and does not check IsEnabled, so
            // a disabled GhostButton still lightens.
            _body.MouseEnter += (s, e) => _body.Background = _ghostBgHover;
            _body.MouseLeave += (s, e) => _body.Background = _ghostBg;
        }

        public void SetText(string label)
        {
            // A null label is shown as empty text.
            _text.Text = label ?? "";
        }
    }

    /// <summary>Custom-drawn checkbox + label.</summary>
    public class CheckItem : Grid
    {
        private readonly Border _box;
        private readonly System.Windows.Shapes.Path _check;
        private readonly TextBlock _label;
        /// <summary>
        /// Backing field for IsChecked; it starts false, which matters for the initial assignment
        /// in the constructor.
        /// </summary>
        private bool _isChecked;

        /// <summary>
        /// Raised with the new value, and only when the value actually changes.
        /// </summary>
        public event Action<bool> CheckedChanged;

        public CheckItem(string label, bool initial, double boxSize = 14, double fontSize = 14)
        {
            // Tall enough for both the box and the text line: with the defaults 14 and 14 the
            // height is max(14, 19) = 19.
            Height = Math.Max(boxSize, fontSize + 5);
            Cursor = Cursors.Hand;
            // A transparent background makes the whole grid hit-testable, so clicks in the gap
            // between box and label still toggle.
            Background = Brushes.Transparent;

            var sp = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
            };

            // The check mark is two units smaller than the box but never under 8: box 14 gives 12,
            // box 6 gives 8.
            _check = UiKit.IconPath(UiKit.IconCheck, Math.Max(8, boxSize - 2), UiKit.BrushAccent, 1.8);
            _check.HorizontalAlignment = HorizontalAlignment.Center;
            _check.VerticalAlignment = VerticalAlignment.Center;
            _check.Visibility = Visibility.Collapsed;

            _box = new Border
            {
                Width = boxSize,
                Height = boxSize,
                CornerRadius = new CornerRadius(2),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = _check,
            };
            sp.Children.Add(_box);

            _label = UiKit.Text(label, fontSize, Brushes.White);
            _label.VerticalAlignment = VerticalAlignment.Center;
            // The gap is added only when there is text: 10 for boxes of size 14 or more, 8 for
            // smaller ones.
            if (!string.IsNullOrEmpty(label))
                _label.Margin = new Thickness(boxSize >= 14 ? 10 : 8, 0, 0, 0);
            sp.Children.Add(_label);

            Children.Add(sp);

            // Toggles through the property, so the visuals update and CheckedChanged fires on each
            // click.
            MouseLeftButtonUp += (s, e) => IsChecked = !IsChecked;
            // When initial is false the setter returns early because the field is already false,
            // so ApplyState below is still needed. No handler can be subscribed yet, so no event
            // reaches callers from here.
            IsChecked = initial;
            ApplyState();
        }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                // Skips repeated assignments of the same value, so no redundant redraw or event
                // happens.
                if (_isChecked == value) return;
                _isChecked = value;
                ApplyState();
                if (CheckedChanged != null) CheckedChanged(_isChecked);
            }
        }

        /// <summary>Update the displayed text (e.g. when the user picks a different install location).</summary>
        public void SetLabel(string label)
        {
            // A null label is shown as empty text.
            _label.Text = label ?? "";
        }

        /// <summary>
        /// Checked and unchecked differ only in border colour and whether the check mark is shown;
        /// the background stays transparent in both.
        /// </summary>
        private void ApplyState()
        {
            if (_isChecked)
            {
                _box.Background = Brushes.Transparent;
                _box.BorderBrush = UiKit.BrushAccent;
                _check.Visibility = Visibility.Visible;
            }
            else
            {
                _box.Background = Brushes.Transparent;
                _box.BorderBrush = UiKit.BrushTextMain;
                _check.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>Thin rotating arc spinner over a faint track ring.</summary>
    public class Spinner : Grid
    {
        /// <summary>
        /// The diameter passed in, exposed through Diameter.
        /// </summary>
        private readonly double _size;

        public Spinner(double size, double thickness, bool useBrandGradient)
        {
            _size = size;
            Width = size;
            Height = size;

            // Full faint ring that stays still under the rotating arc.
            var ring = new System.Windows.Shapes.Ellipse
            {
                Width = size,
                Height = size,
                StrokeThickness = thickness,
                Stroke = new SolidColorBrush(Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF)),
                Fill = null,
            };
            Children.Add(ring);

            var arc = new System.Windows.Shapes.Path
            {
                StrokeThickness = thickness,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Stroke = (useBrandGradient ? UiKit.BrushPrimaryGradient : (Brush)UiKit.BrushAccent),
                Fill = null,
            };
            // The radius is inset by the stroke thickness so the stroke stays inside the box: size
            // 15 and thickness 2 give r = 6.5 around centre (7.5, 7.5).
            double r = (size - thickness) / 2;
            double cx = size / 2, cy = size / 2;
            // The arc starts at the top of the circle.
            double startY = cy - r;
            // 0.7071 is the cosine of 45°, placing the end point at the lower left. With the
            // numbers above the end is about (2.90, 12.10), so the clockwise sweep covers 225° and
            // needs the large-arc flag.
            double endX = cx - r * 0.7071;
            double endY = cy + r * 0.7071;
            // Invariant culture keeps '.' as the decimal separator; under a culture that formats
            // decimals with ',' the path string would not parse as intended.
            string arcData = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "M{0},{1} A{2},{2} 0 1 1 {3},{4}", cx, startY, r, endX, endY);
            arc.Data = Geometry.Parse(arcData);

            // Only the arc sits in this host, so rotating it about its centre (origin 0.5, 0.5)
            // spins the arc while the ring stays put.
            var rotHost = new Grid { Width = size, Height = size, RenderTransformOrigin = new Point(0.5, 0.5) };
            var rt = new RotateTransform(0);
            rotHost.RenderTransform = rt;
            rotHost.Children.Add(arc);
            Children.Add(rotHost);

            // One full turn every 1.2 seconds, repeated forever, started as soon as the control is
            // built.
            var anim = new System.Windows.Media.Animation.DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1.2)))
            {
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
            };
            rt.BeginAnimation(RotateTransform.AngleProperty, anim);
        }

        public double Diameter { get { return _size; } }
    }

    /// <summary>Footer progress strip: rotating status icon, status text and percent above a rounded bar.</summary>
    public class ProgressFooter : Grid
    {
        private readonly Image _statusIcon;
        private readonly Spinner _spinnerFallback;
        private readonly TextBlock _statusText;
        private readonly TextBlock _percentText;
        private readonly Border _fill;
        private readonly ColumnDefinition _fillColumn;
        private readonly ColumnDefinition _restColumn;

        public ProgressFooter()
        {
            // Fixed 15×15 slot holding either the status image or, when it is missing, a small
            // Spinner.
            var icon = new Grid { Width = 15, Height = 15, VerticalAlignment = VerticalAlignment.Center };
            var iconImg = UiKit.TryLoadImage("common/status-icon.png");
            _statusIcon = new Image
            {
                Width = 15,
                Height = 15,
                Stretch = Stretch.Uniform,
                Source = iconImg,
                Visibility = (iconImg == null ? Visibility.Collapsed : Visibility.Visible),
            };
            icon.Children.Add(_statusIcon);

            _spinnerFallback = new Spinner(15, 2, false)
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = (iconImg == null ? Visibility.Visible : Visibility.Collapsed),
            };
            icon.Children.Add(_spinnerFallback);
            // The whole slot rotates. When the fallback Spinner is shown, its own arc rotation
            // adds to this one.
            icon.RenderTransformOrigin = new Point(0.5, 0.5);
            var rt = new RotateTransform(0);
            icon.RenderTransform = rt;
            var anim = new System.Windows.Media.Animation.DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1.2)))
            {
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
            };
            rt.BeginAnimation(RotateTransform.AngleProperty, anim);

            _statusText = UiKit.Text("", 14, Brushes.White);
            _statusText.VerticalAlignment = VerticalAlignment.Center;
            _statusText.Margin = new Thickness(12, 0, 0, 0);

            _percentText = UiKit.Text("0%", 14, Brushes.White);
            _percentText.VerticalAlignment = VerticalAlignment.Center;
            _percentText.HorizontalAlignment = HorizontalAlignment.Right;

            // Status row: auto-width icon, star-width text taking the rest, and auto-width
            // right-aligned percent. Its bottom margin of 123 puts it 20 units above the bar,
            // whose bottom margin is 103.
            var row = new Grid { Margin = new Thickness(30, 0, 30, 123), VerticalAlignment = VerticalAlignment.Bottom };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(icon, 0); row.Children.Add(icon);
            Grid.SetColumn(_statusText, 1); row.Children.Add(_statusText);
            Grid.SetColumn(_percentText, 2); row.Children.Add(_percentText);
            Children.Add(row);

            // Proportional split: col0 = fill%, col1 = 100-fill%
            // SetPercent updates both column widths so the fill scales relative to the track.
            _fillColumn = new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) };
            // Starting at 0* and 100* shows an empty bar until SetPercent is called.
            _restColumn = new ColumnDefinition { Width = new GridLength(100, GridUnitType.Star) };

            // Holds the fill column and the empty remainder column; it sits inside the bar's
            // 1-unit padding, so the fill is inset from the track edge.
            var trackGrid = new Grid();
            trackGrid.ColumnDefinitions.Add(_fillColumn);
            trackGrid.ColumnDefinitions.Add(_restColumn);

            _fill = new Border
            {
                CornerRadius = new CornerRadius(6),
                Background = UiKit.BrushAccent,
                Margin = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            // Only column 0 has content, so the fill's width is whatever share of the track that
            // column gets.
            Grid.SetColumn(_fill, 0);
            trackGrid.Children.Add(_fill);
            // col1 intentionally left empty — the track background shows through

            var bar = new Border
            {
                Height = 8,
                CornerRadius = new CornerRadius(6),
                Background = UiKit.BrushTrack,
                Padding = new Thickness(1),
                Margin = new Thickness(30, 0, 30, 103),
                VerticalAlignment = VerticalAlignment.Bottom,
                Child = trackGrid,
            };
            Children.Add(bar);
        }

        public void SetText(string text)
        {
            // A null status is shown as empty text.
            _statusText.Text = text ?? "";
        }

        /// <summary>
        /// Clamps to 0..100 and splits the track proportionally: 37 gives columns of 37* and 63*,
        /// so the fill covers 37% of the inner width; 150 is treated as 100 and -5 as 0.
        /// </summary>
        public void SetPercent(int percent)
        {
            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;
            _percentText.Text = percent.ToString() + "%";
            _fillColumn.Width = new GridLength(percent, GridUnitType.Star);
            _restColumn.Width = new GridLength(100 - percent, GridUnitType.Star);
        }
    }

    /// <summary>Solid accent-colored button, no gradient.</summary>
    public class AccentButton : Button
    {
        private readonly TextBlock _text;
        private readonly Border _body;

        public AccentButton(string label, double width, double height)
        {
            Width = width;
            Height = height;
            Cursor = Cursors.Hand;
            Focusable = false;
            FontFamily = UiKit.FontMain;

            // Fixed-size flat accent body with small rounded corners; it fills the whole button
            // because the ContentPresenter below is stretched.
            _body = new Border
            {
                Width = width,
                Height = height,
                CornerRadius = new CornerRadius(6),
                Background = UiKit.BrushAccent,
            };
            _text = UiKit.Text(label, 14, UiKit.BrushBlack);
            _text.HorizontalAlignment = HorizontalAlignment.Center;
            _text.VerticalAlignment = VerticalAlignment.Center;
            _body.Child = _text;

            // Same bare template as PrimaryButton, so the default button chrome is never drawn.
            var t = new ControlTemplate(typeof(Button));
            var fef = new FrameworkElementFactory(typeof(Border));
            fef.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
            fef.AppendChild(cp);
            t.VisualTree = fef;
            Template = t;

            Content = _body;

            // Dims the body only while enabled; leaving always restores full opacity.
            MouseEnter += (s, e) => { if (IsEnabled) _body.Opacity = 0.88; };
            MouseLeave += (s, e) => _body.Opacity = 1.0;
        }

        public void SetText(string label)
        {
            // A null label is shown as empty text.
            _text.Text = label ?? "";
        }
    }

    /// <summary>
    /// Install-progress widget: an installing icon, a thin gradient progress bar
    /// and a rounded accent percent badge whose darker mask grows with progress.
    /// </summary>
    public class CardProgress : Grid
    {
        private readonly ColumnDefinition _fillColumn;
        private readonly ColumnDefinition _restColumn;
        private readonly Border _pillFill;
        private readonly TextBlock _percentText;

        public CardProgress()
        {
            // When the image is missing, Source stays unset and the 42×54 slot is left blank.
            var icon = new Image();
            var iconImg = UiKit.TryLoadImage("common/installing-icon.png");
            if (iconImg != null) icon.Source = iconImg;
            icon.Width = 42;
            icon.Height = 54;
            icon.HorizontalAlignment = HorizontalAlignment.Left;
            icon.VerticalAlignment = VerticalAlignment.Top;
            // Every part of this widget is positioned absolutely through left and top margins
            // within this grid, so the layout assumes the parent gives it a matching fixed area.
            icon.Margin = new Thickness(359, 270, 0, 0);
            Children.Add(icon);

            // Two-part bar: filled portion uses the brand gradient, remainder shows the track.
            _fillColumn = new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) };
            _restColumn = new ColumnDefinition { Width = new GridLength(100, GridUnitType.Star) };
            var trackGrid = new Grid();
            trackGrid.ColumnDefinitions.Add(_fillColumn);
            trackGrid.ColumnDefinitions.Add(_restColumn);
            var fill = new Border
            {
                CornerRadius = new CornerRadius(2),
                Background = UiKit.BrushPrimaryGradient,
            };
            // Only the fill column has content; its star weight is set by SetPercent.
            Grid.SetColumn(fill, 0);
            trackGrid.Children.Add(fill);
            // col1 (pending) intentionally left empty — the track background shows through

            var barHost = new Border
            {
                Width = 718,
                Height = 4,
                CornerRadius = new CornerRadius(2),
                Background = UiKit.BrushTrackSolid,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(41, 320, 0, 0),
                Child = trackGrid,
            };
            // A 718-wide, 4-high track positioned below the icon.
            Children.Add(barHost);

            // Percent badge: accent pill with a mask that widens with progress and the percent text on top.
            _pillFill = new Border
            {
                Background = UiKit.BrushPillMask,
                CornerRadius = new CornerRadius(6),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 0, // updated by SetPercent
            };
            // Added to pillInner after the mask so the text draws on top of it.
            _percentText = UiKit.Text("0%", 14, UiKit.BrushBlack);
            _percentText.HorizontalAlignment = HorizontalAlignment.Center;
            _percentText.VerticalAlignment = VerticalAlignment.Center;
            var pillInner = new Grid();
            pillInner.Children.Add(_pillFill);
            pillInner.Children.Add(_percentText);
            // The 240 width must match the 240 used in SetPercent, otherwise the mask would not
            // reach exactly across at 100%.
            var pillHost = new Border
            {
                Width = 240,
                Height = 40,
                CornerRadius = new CornerRadius(6),
                Background = UiKit.BrushAccent,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(280, 353, 0, 0),
                Child = pillInner,
            };
            Children.Add(pillHost);
        }

        /// <summary>
        /// Clamps to 0..100, then updates the badge text, the mask width and the bar columns
        /// together so all three always show the same value.
        /// </summary>
        public void SetPercent(int percent)
        {
            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;
            _percentText.Text = percent.ToString() + "%";
            // Floating-point division keeps fractional widths: 45 gives 240 × 45 / 100.0 = 108
            // units of mask.
            _pillFill.Width = 240 * percent / 100.0;
            _fillColumn.Width = new GridLength(percent, GridUnitType.Star);
            // The two weights always sum to 100, so the fill column's share of the track equals
            // the percentage.
            _restColumn.Width = new GridLength(100 - percent, GridUnitType.Star);
        }

    }
}
