/*
 * Builds a 62-pixel header strip that drags its host window, showing a logo on the left, a
 * language dropdown and a close button on the right. The constructor creates the shared label,
 * popup and list before the AddLangOption calls fill the list, because each option's handler uses
 * all three. Picking an option closes the popup, updates the button label and raises LangChanged
 * with the code "cn" or "tw". The close button only raises CloseClicked, so closing the window is
 * left to the subscriber.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using MediaEffects = System.Windows.Media.Effects;

namespace Brabelio.Common.Ui
{
    // logo + 语言切换 + 关闭
    public class TitleBar : Grid
    {
        public event Action MinimizeClicked;
        public event Action CloseClicked;
        public event Action<string> LangChanged;
        /// <summary>
        /// Shows the current language's display text. It is set from an option click or from
        /// SetLangLabel.
        /// </summary>
        private readonly TextBlock _langText;
        private readonly Popup _langPopup;
        private readonly StackPanel _langList;

        public TitleBar()
        {
            Height = 62;
            VerticalAlignment = VerticalAlignment.Top;
            // A transparent brush, unlike a null background, makes the empty parts of the grid
            // hit-testable, so a press anywhere on the strip can start a drag.
            Background = Brushes.Transparent;
            MouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState != MouseButtonState.Pressed) return;
                Window w = Window.GetWindow(this);
                if (w == null) return;
                // Any exception from DragMove is swallowed, so a press that cannot start a drag
                // does nothing.
                try { w.DragMove(); } catch { }
            };

            FrameworkElement logoEl = BuildLogo();
            logoEl.HorizontalAlignment = HorizontalAlignment.Left;
            logoEl.VerticalAlignment = VerticalAlignment.Top;
            logoEl.Margin = new Thickness(41, 34, 0, 0);
            // The logo is excluded from hit testing, so presses on it fall to the grid and still
            // drag the window.
            logoEl.IsHitTestVisible = false;
            Children.Add(logoEl);

            // The label starts as Simplified Chinese, because LangLabel("cn") returns "中文简体".
            _langText = UiKit.Text(LangLabel("cn"), 10, UiKit.BrushTextMain);
            _langText.VerticalAlignment = VerticalAlignment.Center;
            StackPanel contentPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(8, 0, 0, 0)
            };
            contentPanel.Children.Add(_langText);
            Path arrow = new Path
            {
                Data = UiKit.Icon(@"M0,0 L4,4 L8,0"),
                Stroke = UiKit.BrushTextMain,
                StrokeThickness = 1.4,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Width = 8,
                Height = 4,
                Stretch = Stretch.None,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 1, 0, 0)
            };
            contentPanel.Children.Add(arrow);
            Border langBtn = new Border
            {
                Width = 70,
                Height = 24,
                CornerRadius = new CornerRadius(4),
                Background = UiKit.BrushPanel,
                BorderBrush = UiKit.BrushTextMain,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Child = contentPanel
            };
            langBtn.MouseEnter += (a, b) => langBtn.Background = UiKit.BrushPanelHover;
            langBtn.MouseLeave += (a, b) => langBtn.Background = UiKit.BrushPanel;
            // Marking the press handled stops it bubbling to the grid's drag handler. DragMove
            // would capture the mouse, and the button-up that toggles the popup would then not
            // arrive.
            langBtn.MouseLeftButtonDown += (s, e) => e.Handled = true;

            _langList = new StackPanel { MinWidth = 70 };
            Border dropBorder = new Border
            {
                CornerRadius = new CornerRadius(4),
                Background = UiKit.BrushPanel,
                Child = _langList,
                Effect = new MediaEffects.DropShadowEffect { BlurRadius = 16, ShadowDepth = 4, Opacity = 0.4, Color = Colors.Black }
            };
            _langPopup = new Popup
            {
                Child = dropBorder,
                PlacementTarget = langBtn,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true,
                VerticalOffset = 4
            };
            AddLangOption("中文简体", "cn");
            AddLangOption("中文繁體", "tw");
            // Each release flips the popup, so a second click on the button closes it again.
            langBtn.MouseLeftButtonUp += (a, b) => _langPopup.IsOpen = !_langPopup.IsOpen;

            Button closeBtn = UiKit.CloseWindowButton("关闭");
            closeBtn.Click += (a, b) => { if (CloseClicked != null) CloseClicked(); };

            StackPanel rightPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 14, 14, 0)
            };
            rightPanel.Children.Add(closeBtn);
            Children.Add(rightPanel);
            langBtn.HorizontalAlignment = HorizontalAlignment.Left;
            langBtn.VerticalAlignment = VerticalAlignment.Top;
            // The language button is placed at a fixed left offset, while the close button is
            // anchored to the right edge through rightPanel.
            langBtn.Margin = new Thickness(648, 20, 0, 0);
            Children.Add(langBtn);
        }

        /// <summary>
        /// Maps a language code to its display text. Only "tw" gives Traditional Chinese; every
        /// other value, including null or "en", falls back to "中文简体".
        /// </summary>
        private static string LangLabel(string lang)
        {
            return lang == "tw" ? "中文繁體" : "中文简体";
        }

        /// <summary>
        /// Uses common/logo.png when TryLoadImage returns an image. Otherwise it shows a bold
        /// accent-coloured text title in its place.
        /// </summary>
        private FrameworkElement BuildLogo()
        {
            var img = UiKit.TryLoadImage("common/logo.png");
            if (img != null)
                return new Image { Source = img, Width = 150, Height = 28, Stretch = Stretch.Uniform };
            TextBlock tb = UiKit.Text("示例加速器", 20, UiKit.BrushAccent, FontWeights.Bold);
            tb.Height = 32;
            tb.VerticalAlignment = VerticalAlignment.Center;
            return tb;
        }

        /// <summary>
        /// Appends one clickable row to the dropdown, so rows appear in call order.
        /// </summary>
        private void AddLangOption(string label, string value)
        {
            Border item = new Border
            {
                Padding = new Thickness(8, 5, 8, 5),
                CornerRadius = new CornerRadius(4),
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent
            };
            TextBlock tb = UiKit.Text(label, 10, UiKit.BrushTextMain);
            item.Child = tb;
            item.MouseEnter += (a, b) => { item.Background = UiKit.BrushPanelHover; tb.Foreground = Brushes.White; };
            item.MouseLeave += (a, b) => { item.Background = Brushes.Transparent; tb.Foreground = UiKit.BrushTextMain; };
            item.MouseLeftButtonUp += (a, b) =>
            {
                // Order matters here: the popup closes and the label updates before subscribers
                // run, so handlers see the new label. Choosing the already-selected language still
                // raises LangChanged.
                _langPopup.IsOpen = false;
                _langText.Text = LangLabel(value);
                if (LangChanged != null) LangChanged(value);
            };
            _langList.Children.Add(item);
        }

        /// <summary>
        /// Takes display text rather than a code, and it does not raise LangChanged. A null or
        /// empty value leaves the current text unchanged.
        /// </summary>
        public void SetLangLabel(string label)
        {
            if (!string.IsNullOrEmpty(label)) _langText.Text = label;
        }
    }
}
