/*
 * Builds the updater window entirely in code. It has a click-through backdrop with hero, title and
 * subtitle, a draggable top bar with logo, language pill and close button, and a main page that
 * starts with a progress card. UpdateService drives the window through public callbacks called
 * from the worker thread; each one queues its work onto the window's Dispatcher. A failure report
 * replaces the progress card with a failure card, which is redrawn in the new language when the
 * user switches. Every close path goes through the service's HandleCloseRequest and
 * NotifyWindowClosed, with _closeConfirmed preventing a second round.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Brabelio.Common;
using Brabelio.Common.Ui;

namespace Brabelio.Updater
{
    /// <summary>
    /// 更新窗口：主页显示进度，失败时以说明卡替换进度。
    /// </summary>
    public sealed class UpdaterWindow : ShellWindow
    {
        private readonly UpdateService _service;
        private readonly FileLogger _log;

        private readonly Grid _backdrop;
        /// <summary>
        /// Assigned inside BuildBackdrop rather than the constructor so the language handler can
        /// later replace its text.
        /// </summary>
        private TextBlock _subtitle;

        /// <summary>
        /// Starts with the progress card; ShowFailedCard clears it and puts the failure card in its
        /// place.
        /// </summary>
        private readonly Grid _mainPage;
        private readonly CardProgress _progress;

        // 语言切换
        private TextBlock _langText;
        /// <summary>
        /// Created in BuildLangPill and closed by each option row after a choice.
        /// </summary>
        private Popup _langPopup;

        // 失败卡当前 message（切语言时据此重建失败卡）
        private string _lastFailedMessage;

        // 按钮已向服务确认并通知过关闭：OnClosing 不再重复询问/通知
        private bool _closeConfirmed;

        /// <summary>
        /// The title comes from Lang at construction time, which is why Program sets the language
        /// before building the window.
        /// </summary>
        public UpdaterWindow(UpdateService service, FileLogger log)
            : base(Lang.T("windowTitle"), 800, 503, false)
        {
            _service = service;
            _log = log;

            _backdrop = BuildBackdrop();
            ContentHost.Children.Add(_backdrop);

            // 顶栏 62px：左侧 logo，右侧语言药丸与关闭按钮
            var topbar = new Grid { Height = 62, VerticalAlignment = VerticalAlignment.Top, Background = System.Windows.Media.Brushes.Transparent };
            // Pressing on empty top-bar space drags the window. DragMove throws if the left button
            // is no longer down, so that exception is ignored.
            topbar.MouseLeftButtonDown += (sender, e) =>
            {
                if (e.ButtonState != MouseButtonState.Pressed) return;
                var w = Window.GetWindow((DependencyObject)sender);
                if (w == null) return;
                try { w.DragMove(); } catch { }
            };
            var logo = BuildLogoElement();
            logo.HorizontalAlignment = HorizontalAlignment.Left;
            logo.VerticalAlignment = VerticalAlignment.Top;
            logo.Margin = new Thickness(41, 34, 0, 0);
            // With hit testing off, clicks on the logo fall through to the top bar and still start
            // a drag.
            logo.IsHitTestVisible = false;
            topbar.Children.Add(logo);

            topbar.Children.Add(BuildLangPill());

            var closeBtn = UiKit.CloseWindowButton("关闭");
            closeBtn.Click += delegate
            {
                OnCloseButtonClicked();
            };
            var topRight = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 14, 14, 0)
            };
            topRight.Children.Add(closeBtn);
            topbar.Children.Add(topRight);

            // The high Z index keeps the top bar and its buttons above the main page, which is
            // added to the same host afterwards.
            Panel.SetZIndex(topbar, 100);
            ContentHost.Children.Add(topbar);

            _mainPage = new Grid();
            _progress = new CardProgress();
            _progress.SetPercent(0);
            _mainPage.Children.Add(_progress);
            ContentHost.Children.Add(_mainPage);

            Closing += OnClosing;

            // Created unset on the UI thread and set once Loaded fires. This happens before
            // Program starts the worker thread, so the service always finds a signal here.
            _service.UiReadySignal = new System.Threading.ManualResetEventSlim(false);
            Loaded += delegate { if (_service.UiReadySignal != null) _service.UiReadySignal.Set(); };
        }

        /// <summary>
        /// The whole layer has hit testing off, so it never takes clicks meant for the top bar or
        /// cards. An image that fails to load leaves an empty Image at its fixed size.
        /// </summary>
        private Grid BuildBackdrop()
        {
            var bg = new Grid { IsHitTestVisible = false };
            var hero = new Image();
            var heroImg = UiKit.TryLoadImage("common/hero-install.png");
            if (heroImg != null) hero.Source = heroImg;
            // Width 894 plus the 92 left margin reaches x = 986, past the right edge of the
            // 800-wide window.
            hero.Width = 894; hero.Height = 503;
            hero.Stretch = System.Windows.Media.Stretch.Uniform;
            hero.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            hero.VerticalAlignment = VerticalAlignment.Top;
            hero.Margin = new Thickness(92, 0, 0, 0);
            bg.Children.Add(hero);

            var bottomMask = new Border
            {
                Height = 255,
                VerticalAlignment = VerticalAlignment.Bottom,
                Background = UiKit.BrushBottomMask
            };
            bg.Children.Add(bottomMask);

            var title = new Image();
            var titleImg = UiKit.TryLoadImage("common/title-update.png");
            if (titleImg != null) title.Source = titleImg;
            title.Width = 455; title.Height = 64;
            title.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            title.VerticalAlignment = VerticalAlignment.Top;
            title.Margin = new Thickness(41, 116, 0, 0);
            bg.Children.Add(title);

            // Kept in a field so a language switch can retitle it without rebuilding the backdrop.
            _subtitle = UiKit.Text(Lang.T("subtitle"), 20, UiKit.BrushTextMain);
            _subtitle.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            _subtitle.VerticalAlignment = VerticalAlignment.Top;
            _subtitle.Margin = new Thickness(41, 180, 0, 0);
            bg.Children.Add(_subtitle);

            return bg;
        }

        /// <summary>
        /// The pill shows the current language's name and opens a popup listing both choices. The
        /// pill's label is set from Lang.Current here and updated only by the option rows.
        /// </summary>
        private FrameworkElement BuildLangPill()
        {
            _langText = UiKit.Text(Lang.Current == "tw" ? "中文繁體" : "中文简体", 10, UiKit.BrushTextMain);
            _langText.VerticalAlignment = VerticalAlignment.Center;
            var inner = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(8, 0, 0, 0)
            };
            inner.Children.Add(_langText);
            var arrow = new Path
            {
                Data = UiKit.Icon("M0,0 L4,4 L8,0"),
                Stroke = UiKit.BrushTextMain,
                StrokeThickness = 1.4,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Width = 8, Height = 4,
                Stretch = System.Windows.Media.Stretch.None,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 1, 0, 0)
            };
            inner.Children.Add(arrow);

            var pill = new Border
            {
                Width = 70,
                Height = 24,
                CornerRadius = new CornerRadius(4),
                Background = UiKit.BrushPanel,
                BorderBrush = UiKit.BrushTextMain,
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = inner
            };
            pill.MouseEnter += delegate { pill.Background = UiKit.BrushPanelHover; };
            pill.MouseLeave += delegate { pill.Background = UiKit.BrushPanel; };
            // Handling the press stops it bubbling to the top bar, whose handler would start
            // DragMove and take over the mouse before the release that toggles the popup.
            pill.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) { e.Handled = true; };

            var list = new StackPanel { MinWidth = 70 };
            var listBorder = new Border { CornerRadius = new CornerRadius(4), Background = UiKit.BrushPanel, Child = list };
            // The popup opens 4 px below the pill; with StaysOpen false, a click outside closes
            // it.
            _langPopup = new Popup { Child = listBorder, PlacementTarget = pill, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true, VerticalOffset = 4 };

            AddLangOption(list, "中文简体", "cn");
            AddLangOption(list, "中文繁體", "tw");

            pill.MouseLeftButtonUp += delegate { _langPopup.IsOpen = !_langPopup.IsOpen; };
            pill.HorizontalAlignment = HorizontalAlignment.Left;
            pill.VerticalAlignment = VerticalAlignment.Top;
            // The absolute left margin of 648 places the 70-wide pill just left of the
            // close-button area in the 800-wide window.
            pill.Margin = new Thickness(648, 20, 0, 0);
            return pill;
        }

        /// <summary>
        /// Adds one hover-highlighted row. Releasing on it closes the popup, switches Lang,
        /// relabels the pill and subtitle, saves the choice for the main client, and redraws the
        /// failure card if one is showing.
        /// </summary>
        private void AddLangOption(StackPanel list, string label, string value)
        {
            var btn = new Border
            {
                Padding = new Thickness(8, 5, 8, 5),
                CornerRadius = new CornerRadius(4),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = System.Windows.Media.Brushes.Transparent
            };
            var tb = UiKit.Text(label, 10, UiKit.BrushTextMain);
            btn.Child = tb;
            btn.MouseEnter += delegate { btn.Background = UiKit.BrushPanelHover; tb.Foreground = System.Windows.Media.Brushes.White; };
            btn.MouseLeave += delegate { btn.Background = System.Windows.Media.Brushes.Transparent; tb.Foreground = UiKit.BrushTextMain; };
            btn.MouseLeftButtonUp += delegate
            {
                _langPopup.IsOpen = false;
                Lang.Set(value);
                _langText.Text = value == "tw" ? "中文繁體" : "中文简体";
                _subtitle.Text = Lang.T("subtitle");
                // 换语言 → 写回 KV
                try { KvStore.SetMainAppLang(value); } catch { }
                // 若当前是失败卡态，则用新语言重建失败卡文案
                if (_lastFailedMessage != null)
                {
                    // Only the card's title and button come from Lang. The stored message is
                    // reused as passed in, so it keeps the language it was produced in.
                    ShowFailedCard(_lastFailedMessage);
                }
            };
            list.Children.Add(btn);
        }

        // ---------- 状态/进度 ----------

        public void OnSetState(string state, int percent, string text, bool cancellable)
        {
            // BeginInvoke queues the change on the UI thread without blocking the worker. Only the
            // percent is applied to the bar.
            Dispatcher.BeginInvoke((Action)delegate
            {
                // waiting resets the bar to 0, downloading and updating use the given percent, and
                // done forces 100. Any other state leaves the bar as it was.
                switch (state)
                {
                    case "waiting":
                        _progress.SetPercent(0);
                        break;
                    case "downloading":
                    case "updating":
                        _progress.SetPercent(percent);
                        break;
                    case "done":
                        _progress.SetPercent(100);
                        break;
                    default:
                        break;
                }
            });
        }

        public void OnShowWindow()
        {
            // Visibility, Show and Activate run on the UI thread. A failure is logged as a warning
            // rather than surfacing as a dispatcher exception.
            Dispatcher.BeginInvoke((Action)delegate
            {
                try
                {
                    Visibility = Visibility.Visible;
                    Show();
                    Activate();
                    _log.Log("更新器窗口已显示");
                }
                catch (Exception ex) { _log.Warn("显示窗口失败: " + ex.Message); }
            });
        }

        public void OnShowFailed(string message)
        {
            Dispatcher.BeginInvoke((Action)delegate
            {
                // Stored before drawing so a later language switch can rebuild the same card.
                _lastFailedMessage = message;
                ShowFailedCard(message);
            });
        }

        private void ShowFailedCard(string message)
        {
            // Clearing removes the progress card or any earlier failure card, so repeated failures
            // replace the card rather than stack cards.
            _mainPage.Children.Clear();

            var card = new Border
            {
                Width = 430,
                MinHeight = 200,
                Background = UiKit.BrushDialogBg,
                BorderBrush = UiKit.BrushDialogBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(15),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 175, 0, 0),
                Effect = new DropShadowEffect { BlurRadius = 20, ShadowDepth = 4, Opacity = 0.3, Color = System.Windows.Media.Colors.Black }
            };

            var stack = new StackPanel { Orientation = Orientation.Vertical, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(30, 30, 30, 24) };
            var title = UiKit.Text(Lang.T("failedTitle"), 18, System.Windows.Media.Brushes.White, System.Windows.FontWeights.Bold);
            title.HorizontalAlignment = HorizontalAlignment.Center;
            title.Margin = new Thickness(0, 0, 0, 18);
            stack.Children.Add(title);

            // A null message shows as empty text. The 360 cap makes long messages wrap inside the
            // 430-wide card.
            var msg = UiKit.Text(message ?? "", 13, UiKit.BrushErrorSoft);
            msg.TextWrapping = TextWrapping.Wrap;
            msg.TextAlignment = System.Windows.TextAlignment.Center;
            msg.MaxWidth = 360;
            msg.Margin = new Thickness(0, 0, 0, 20);
            stack.Children.Add(msg);

            var closeBtn = BuildCardPrimaryButton(Lang.T("close"), 110, 36);
            closeBtn.HorizontalAlignment = HorizontalAlignment.Center;
            // This path does not call HandleCloseRequest. It notifies the service and sets
            // _closeConfirmed before Close, so OnClosing returns at once without asking again.
            closeBtn.Click += delegate
            {
                _service.NotifyWindowClosed();
                _closeConfirmed = true;
                try { Close(); } catch { }
            };
            stack.Children.Add(closeBtn);

            card.Child = stack;
            _mainPage.Children.Add(card);
        }

        /// <summary>
        /// The template is just a transparent Border around a ContentPresenter, so the default
        /// button chrome is dropped and only the gradient Border given as content shows. A corner
        /// radius of half the height gives round ends, e.g. 18 for a 36-high button. Hover dims the
        /// body to 90% opacity.
        /// </summary>
        private static Button BuildCardPrimaryButton(string label, double width, double height)
        {
            // Not focusable, so clicking leaves keyboard focus where it was and no focus rectangle
            // is drawn.
            var btn = new Button { Width = width, Height = height, Cursor = System.Windows.Input.Cursors.Hand, Focusable = false };

            var body = new Border
            {
                Width = width, Height = height,
                CornerRadius = new CornerRadius(height / 2),
                Background = UiKit.BrushAccentGradient
            };
            var txt = UiKit.Text(label, 14, UiKit.BrushBlack, System.Windows.FontWeights.Medium);
            txt.HorizontalAlignment = HorizontalAlignment.Center;
            txt.VerticalAlignment = VerticalAlignment.Center;
            body.Child = txt;

            var tpl = new ControlTemplate(typeof(Button));
            var bd = new FrameworkElementFactory(typeof(Border));
            bd.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
            bd.AppendChild(cp);
            tpl.VisualTree = bd;
            btn.Template = tpl;
            btn.Content = body;

            btn.MouseEnter += delegate { body.Opacity = 0.90; };
            btn.MouseLeave += delegate { body.Opacity = 1.0; };

            return btn;
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Closing also fires for Alt+F4 and for Close(). Cancelling it here enforces the
            // service's rule on every close path; a button that already asked is not asked again.
            if (_closeConfirmed) return;
            // A refusal cancels the close and keeps the window open. Otherwise the service is
            // notified before the window goes away.
            if (!_service.HandleCloseRequest())
            {
                e.Cancel = true;
                _log.Log("当前阶段不允许关闭窗口（已忽略关闭请求）");
                return;
            }
            _service.NotifyWindowClosed();
        }

        /// <summary>
        /// 统一处理"关闭按钮"点击：仅当 HandleCloseRequest 允许时才关闭窗口，否则忽略。
        /// </summary>
        private void OnCloseButtonClicked()
        {
            if (!_service.HandleCloseRequest())
            {
                _log.Log("当前阶段不允许关闭窗口（已忽略关闭请求）");
                return;
            }
            // Order matters here. Close raises Closing synchronously, and OnClosing reads
            // _closeConfirmed, so the notify and the flag must come first.
            _service.NotifyWindowClosed();
            _closeConfirmed = true;
            try { Close(); } catch { }
        }

        /// <summary>
        /// Returns the logo image at 150×28 when it loads. Otherwise it returns a bold text
        /// wordmark in the accent colour, 32 high.
        /// </summary>
        private static FrameworkElement BuildLogoElement()
        {
            var logo = UiKit.TryLoadImage("common/logo.png");
            if (logo != null)
            {
                var img = new Image
                {
                    Source = logo,
                    Width = 150,
                    Height = 28,
                    Stretch = System.Windows.Media.Stretch.Uniform
                };
                return img;
            }
            // 资源缺失兜底：字标文字
            var brand = UiKit.Text("示例加速器", 20, UiKit.BrushAccent, System.Windows.FontWeights.Bold);
            brand.Height = 32;
            brand.VerticalAlignment = VerticalAlignment.Center;
            return brand;
        }
    }
}
