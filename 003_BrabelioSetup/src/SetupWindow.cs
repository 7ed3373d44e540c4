/*
 * Builds and runs a three-page WPF installer window: a home form, an installing page with a
 * progress card, and a done page. Everything is laid out by hand at fixed pixel margins inside
 * ContentHost, on top of a decorative backdrop that does not take clicks. OnLoaded picks the UI
 * language, the default directory, the payload flag and the versions. The install button then runs
 * directory validation, any confirm dialogs, and an install on a background thread. Progress,
 * success and error callbacks are marshalled back to the dispatcher, and _installing blocks window
 * close until one of them clears it.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Point = System.Windows.Point;
using Path = System.Windows.Shapes.Path;
using WpfApp = System.Windows.Application;
using FolderDialog = System.Windows.Forms.FolderBrowserDialog;
using Brabelio.Common;
using Brabelio.Common.Ui;

namespace Brabelio.Setup {
    /// 安装向导主窗口。
    /// 三页：首页（表单）→ 安装中（CardProgress）→ 成功/失败。
    public sealed class SetupWindow : ShellWindow {
        /// <summary>
        /// Does directory validation, manifest and existing-install lookups, closing running apps,
        /// the install itself and the final launch; the window only gathers input and shows
        /// results.
        /// </summary>
        private readonly SetupService _service;
        private readonly FileLogger _log;

        // ---- 根节点 ----
        private readonly Grid _backdrop;

        // ---- 页面 ----
        private TextBlock _subtitle;
        /// <summary>
        /// The three pages share one container and are switched only through Visibility, so exactly
        /// one should be visible at a time. The home page starts visible and the other two start
        /// collapsed.
        /// </summary>
        private readonly Grid _homePage;
        private readonly Grid _progressPage;
        private readonly Grid _donePage;

        // ---- 首页控件 ----
        private readonly AccentButton _installButton;
        private readonly TextBlock _existingTip;
        private readonly CheckItem _agreeCheck;
        private readonly TextBlock _agreePrefixText;
        private readonly TextBlock _agreementLink;
        private readonly TextBlock _customText;
        private readonly Path _customCaret;
        private readonly RotateTransform _caretRotate;
        /// <summary>
        /// The custom-section elements that ToggleCustom shows or hides together; they start
        /// collapsed, so the home page opens showing only the agreement bar, the toggle and the
        /// install button.
        /// </summary>
        private readonly UIElement[] _customElements;
        private readonly TextBlock _pathLabel;
        private readonly TextBox _pathBox;
        private readonly Button _browseButton;
        /// <summary>
        /// Not readonly because it is assigned inside BuildFlatButton rather than here;
        /// ApplyLangToUi depends on it, so BuildFlatButton must run first.
        /// </summary>
        private TextBlock _browseText;
        private readonly CheckItem _desktopCheck;
        private readonly CheckItem _autoStartCheck;

        // ---- 安装中 / 完成 ----
        private readonly CardProgress _progress;
        private readonly Button _doneButton;
        private readonly Border _doneBody;
        private readonly Grid _doneContent;
        /// <summary>
        /// True while the done button shows the launch look and acts on clicks; false while it
        /// shows the disabled success look. RefreshDoneTexts reads it to rebuild the matching look
        /// after a language change.
        /// </summary>
        private bool _doneIsLaunch;

        // ---- 二级确认对话框 ----
        private readonly ConfirmDialog _dirErrorDialog;
        private readonly ConfirmDialog _notEmptyDialog;

        // ---- 状态 ----
        private bool _hasPayload;
        /// <summary>
        /// Tracks whether the custom section is expanded; ToggleCustom flips it and derives
        /// visibility, button position and caret angle from it.
        /// </summary>
        private bool _customOpen;
        /// <summary>
        /// Set true when DoInstall starts and cleared by the completion or error callback;
        /// OnCloseRequested refuses to close while it is true.
        /// </summary>
        private bool _installing;
        /// <summary>
        /// Filled from PathRules in OnLoaded, then possibly replaced by a detected install
        /// directory or a folder-picker choice; this is the value passed to validation and to the
        /// install.
        /// </summary>
        private string _installDir = "";
        /// <summary>
        /// Empty means no existing install was detected; RefreshExistingTip and the version
        /// comparison both treat empty as nothing to report.
        /// </summary>
        private string _existingVersion = "";
        private string _setupVersion = "";

        /// <summary>
        /// Controls are built top to bottom and added in this order. The backdrop goes first, then
        /// the pages, then the dialogs last, so in the shared container the dialogs draw above
        /// everything else.
        /// </summary>
        public SetupWindow(FileLogger log)
            : base(Lang.T("title") + " - 青禾加速器", 800, 503, true) {
            _log = log;
            _service = new SetupService(log);

            // BuildBackdrop also assigns _subtitle, which ApplyLangToUi uses further down, so this
            // call has to stay ahead of it.
            _backdrop = BuildBackdrop();
            ContentHost.Children.Add(_backdrop);   // 装饰背景铺底（首页/安装中/完成三页都显示）

            _homePage = new Grid();
            _progressPage = new Grid { Visibility = Visibility.Collapsed };
            _donePage = new Grid { Visibility = Visibility.Collapsed };

            // ---- 首页：同意协议 + 更多选项开关 + 自定义区 ----
            _agreeCheck = new CheckItem("", true, 16, 12);
            // The install button's enabled state follows the agreement box. The lambda only runs
            // on later toggles, so it can name _installButton even though that field is assigned
            // further down.
            _agreeCheck.CheckedChanged += v => { _installButton.IsEnabled = v; };
            _agreePrefixText = UiKit.Text("", 12, UiKit.BrushTextMain);
            _agreePrefixText.VerticalAlignment = VerticalAlignment.Center;
            _agreePrefixText.Margin = new Thickness(10, 0, 0, 0);
            _agreementLink = UiKit.Text("", 12, UiKit.BrushAccent);
            _agreementLink.VerticalAlignment = VerticalAlignment.Center;
            _agreementLink.Cursor = Cursors.Hand;
            // The agreement text acts as a link: releasing the left mouse button over it opens the
            // agreement address.
            _agreementLink.MouseLeftButtonUp += (a, b) => { OpenAgreement(); };
            var agreeBar = new StackPanel {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(41, 463, 0, 0),
                Children = { _agreeCheck, _agreePrefixText, _agreementLink }
            };
            // The agreement bar sits near the bottom at y 463 and stays in place when the custom
            // section opens.
            _homePage.Children.Add(agreeBar);
            _customText = UiKit.Text("", 12, UiKit.BrushTextMain);
            _customText.VerticalAlignment = VerticalAlignment.Center;
            // A V-shaped stroke 11 wide and 3 tall; with Stretch None it is drawn at its own size
            // inside the 16x16 host below.
            _customCaret = new Path {
                Data = UiKit.Icon("M0,0 L5.5,3 L11,0"),
                Stroke = UiKit.BrushTextMain,
                StrokeThickness = 1.6,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Width = 11.0, Height = 4.0,
                Stretch = Stretch.None,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            _caretRotate = new RotateTransform(0);
            _customCaret.RenderTransform = _caretRotate;
            // Rotating about the centre (0.5, 0.5) lets ToggleCustom flip the V by 180 degrees in
            // place, pointing it up while the section is open.
            _customCaret.RenderTransformOrigin = new Point(0.5, 0.5);
            var caretHost = new Grid {
                Width = 16, Height = 16,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(3, 0, 0, 0),
                Children = { _customCaret }
            };
            // 用 StackPanel 把文字 + caret 收成紧贴布局,否则 Grid 默认列宽
            // 会把两端撑开,文字和小三角之间出现空白
            var toggleRow = new StackPanel {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 460, 22, 0),
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
                Children = { _customText, caretHost }
            };
            // A transparent background, unlike a null one, makes the whole row hit-testable, so
            // clicks in the gap between text and caret still toggle the section.
            toggleRow.MouseLeftButtonUp += (a, b) => { ToggleCustom(); };
            _homePage.Children.Add(toggleRow);

            // ---- 立即安装按钮 ----
            _installButton = new AccentButton(Lang.T("installNow"), 240, 40) {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(280, 353, 0, 0)
            };
            // At y 353 with the section closed; ToggleCustom moves it down to 394 so it clears the
            // checkboxes at y 357.
            _installButton.Click += (a, b) => { OnInstallClicked(); };
            _homePage.Children.Add(_installButton);

            // ---- 检测到已安装提示 ----
            _existingTip = UiKit.Text("", 13, UiKit.BrushAccent);
            _existingTip.HorizontalAlignment = HorizontalAlignment.Center;
            _existingTip.VerticalAlignment = VerticalAlignment.Top;
            _existingTip.Margin = new Thickness(0, 430, 0, 0);
            _existingTip.Visibility = Visibility.Collapsed;
            // Stays collapsed until RefreshExistingTip finds a non-empty existing version.
            _homePage.Children.Add(_existingTip);

            // ---- 自定义区（更多选项展开后才显示）----
            _pathLabel = UiKit.Text("", 16, Brushes.White);
            _pathLabel.HorizontalAlignment = HorizontalAlignment.Left;
            _pathLabel.VerticalAlignment = VerticalAlignment.Top;
            _pathLabel.Margin = new Thickness(41, 258, 0, 0);
            _homePage.Children.Add(_pathLabel);

            // Read-only, so the path can change only through the folder picker, which keeps
            // _installDir and the displayed text in sync.
            _pathBox = new TextBox {
                IsReadOnly = true,
                FontFamily = UiKit.FontMain,
                FontSize = 16,
                Foreground = UiKit.BrushInputText,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(14, 0, 100, 0),     // Padding.Right 100 预留 Browse 浮层宽度，避免 TextBox 文字被 Browse 遮挡
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // The border spans x 41 to 761 and y 297 to 337. The Browse button (x 674 to 758, y
            // 300 to 334) floats inside its right end, which the TextBox's right padding leaves
            // empty.
            var pathBorder = new Border {
                Width = 720, Height = 40,
                CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(1),
                BorderBrush = UiKit.BrushInputLine,
                Background = Brushes.Transparent,
                Child = _pathBox,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(41, 297, 0, 0)
            };
            _homePage.Children.Add(pathBorder);

            // BuildFlatButton stores its label TextBlock in _browseText. It is called only once,
            // so that field always points at this button's text.
            _browseButton = BuildFlatButton(Lang.T("browse"), 84, 34);
            _browseButton.HorizontalAlignment = HorizontalAlignment.Left;
            _browseButton.VerticalAlignment = VerticalAlignment.Top;
            _browseButton.Margin = new Thickness(674, 300, 0, 0);
            _browseButton.Click += (a, b) => { OnBrowseClicked(); };
            _homePage.Children.Add(_browseButton);

            _desktopCheck = new CheckItem(Lang.T("desktopShortcut"), true, 10, 12);
            _autoStartCheck = new CheckItem(Lang.T("autoStart"), false, 10, 12);
            var desktopHost = HostAt(_desktopCheck, 159, 357);
            var autoStartHost = HostAt(_autoStartCheck, 551, 357);
            _homePage.Children.Add(desktopHost);
            _homePage.Children.Add(autoStartHost);

            // Holds every element that the custom section shows or hides; anything added to that
            // section must also go in this array, or it will stay visible or hidden regardless of
            // the toggle.
            _customElements = new UIElement[] { _pathLabel, pathBorder, _browseButton, desktopHost, autoStartHost };
            foreach (var el in _customElements) el.Visibility = Visibility.Collapsed;

            ContentHost.Children.Add(_homePage);

            // ---- 安装中页 ----
            _progress = new CardProgress();
            _progressPage.Children.Add(_progress);
            ContentHost.Children.Add(_progressPage);

            // ---- 完成页：底部按钮变换（安装成功 ↔ 启动加速器）----
            _doneContent = new Grid();
            _doneBody = new Border {
                Width = 240, Height = 40,
                CornerRadius = new CornerRadius(6),
                Background = UiKit.BrushAccent,
                Child = _doneContent
            };
            // Replaces the default button chrome with a transparent Border and a stretched
            // ContentPresenter, so _doneBody fills the whole 240x40 area and carries all the
            // visuals.
            var doneTemplate = new ControlTemplate(typeof(Button));
            var doneBorder = new FrameworkElementFactory(typeof(Border));
            doneBorder.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            var donePresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            donePresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            donePresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
            doneBorder.AppendChild(donePresenter);
            doneTemplate.VisualTree = doneBorder;
            _doneButton = new Button {
                Width = 240, Height = 40,
                Cursor = Cursors.Hand,
                Focusable = false,
                Template = doneTemplate,
                Content = _doneBody,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(280, 353, 0, 0)
            };
            // Clicks only launch while the launch look is active. The success look also disables
            // the button, so this check is a second guard during the 2.5 second success phase.
            _doneButton.Click += (a, b) => {
                if (_doneIsLaunch) OnLaunchClicked();
            };
            _donePage.Children.Add(_doneButton);
            ContentHost.Children.Add(_donePage);

            // ---- 安装目录错误对话框 /「已有文件」二次确认对话框 ----
            _dirErrorDialog = new ConfirmDialog();
            // Cancelling the directory-error dialog reopens the folder picker so a different
            // directory can be chosen. Confirming it has no handler and just returns to the form.
            _dirErrorDialog.Cancelled += () => { OnBrowseClicked(); };
            ContentHost.Children.Add(_dirErrorDialog);
            _notEmptyDialog = new ConfirmDialog();
            // Only confirming continues the install; cancelling the not-empty dialog leaves the
            // user on the home page.
            _notEmptyDialog.Confirmed += OnNotEmptyConfirmed;
            ContentHost.Children.Add(_notEmptyDialog);

            if (TitleBarControl != null) {
                TitleBarControl.CloseClicked += OnCloseRequested;
                TitleBarControl.LangChanged += OnLangChanged;
                TitleBarControl.SetLangLabel(Lang.T("langLabel"));
            }
            // Fills every localised text once with the starting language. This needs _subtitle and
            // _browseText, both assigned earlier by the builder methods.
            ApplyLangToUi();
            // ApplyLangToUi has just built the success look (_doneIsLaunch starts false); this
            // switches it to the launch look. ShowDonePage sets the success look again when an
            // install finishes.
            SetLaunchLook();
            Loaded += OnLoaded;
        }

        // 把一个自绘控件包进 Grid 让它可定位
        private static Grid HostAt(UIElement child, double x, double y) {
            // Positions by left and top margin, with left/top alignment, the same
            // absolute-coordinate scheme used for every other control on the home page.
            return new Grid {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(x, y, 0, 0),
                Children = { child }
            };
        }

        // ============================================================
        // 装饰背景（hero-install.png）
        // ============================================================
        private Grid BuildBackdrop() {
            // Hit testing is off for the whole backdrop so clicks fall through to the page
            // controls above it.
            var root = new Grid { IsHitTestVisible = false };
            var hero = new Image {
                Source = UiKit.TryLoadImage("common/hero-install.png"),
                Width = 894, Height = 503, Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(92, 0, 0, 0)
            };
            root.Children.Add(hero);
            // 底部 255px 蒙层
            var bottomMask = new Border {
                Height = 255,
                VerticalAlignment = VerticalAlignment.Bottom,
                Background = UiKit.BrushBottomMask
            };
            root.Children.Add(bottomMask);
            var titleLeft = new Image {
                Source = UiKit.TryLoadImage("common/title-left.png"),
                Width = 181, Height = 64,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(41, 116, 0, 0)
            };
            root.Children.Add(titleLeft);
            var titleRight = new Image {
                Source = UiKit.TryLoadImage("common/title-right.png"),
                Width = 181, Height = 64,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(238, 116, 0, 0)
            };
            root.Children.Add(titleRight);
            // Assigns the _subtitle field as a side effect; ApplyLangToUi later rewrites its text
            // on language changes.
            _subtitle = UiKit.Text(Lang.T("subtitle"), 20, UiKit.BrushTextMain);
            _subtitle.HorizontalAlignment = HorizontalAlignment.Left;
            _subtitle.VerticalAlignment = VerticalAlignment.Top;
            _subtitle.Margin = new Thickness(41, 180, 0, 0);
            root.Children.Add(_subtitle);
            return root;
        }

        // ============================================================
        // 安装中保护：安装进行时忽略关闭请求
        // ============================================================
        private void OnCloseRequested() {
            // Any close request from the title bar is silently ignored while an install is
            // running; after success or failure the flag is cleared and closing works again.
            if (_installing) return;
            this.Close();
        }

        // ============================================================
        // 语言
        // ============================================================
        private void OnLoaded(object sender, RoutedEventArgs e) {
            // A language stored by the main app wins; otherwise the installer's own saved language
            // is used. Any exception leaves the current language and the texts from the
            // constructor.
            try {
                var mainLang = KvStore.GetMainAppLang();
                if (!string.IsNullOrEmpty(mainLang)) {
                    Lang.Set(mainLang);
                    if (TitleBarControl != null)
                        TitleBarControl.SetLangLabel(Lang.T("langLabel"));
                    ApplyLangToUi();
                } else {
                    Lang.Set(Lang.Load());
                    if (TitleBarControl != null)
                        TitleBarControl.SetLangLabel(Lang.T("langLabel"));
                    ApplyLangToUi();
                }
            } catch {}

            // The default directory is shown first and may be replaced below by a detected install
            // directory.
            _installDir = PathRules.DefaultInstallDir();
            _pathBox.Text = _installDir;
            _hasPayload = _service.HasPayload();
            // 读待安装版本,供安装前与已安装版本对比
            try {
                // A failure here leaves _setupVersion empty, which makes
                // CheckInstalledThenContinue skip its version comparison.
                var setupManifest = _service.ReadManifest();
                if (setupManifest != null) _setupVersion = setupManifest.Version ?? "";
            } catch (Exception ex) {
                _log.Warn("读取待安装版本失败（将跳过已安装确认）: " + ex.Message);
            }
            _log.Log("安装器就绪: defaultDir=" + _installDir + " hasPayload=" + _hasPayload
                     + " 管理员=" + ProcessUtil.IsElevated() + " 待安装版本=" + _setupVersion);
            try {
                // A detected install contributes its version and, when non-empty, its directory,
                // so reinstalling defaults to the same location. Detection errors are only logged.
                var existing = _service.DetectExisting();
                if (existing != null) {
                    _existingVersion = existing.Version ?? "";
                    if (!string.IsNullOrEmpty(existing.InstallDir)) {
                        _installDir = existing.InstallDir;
                        _pathBox.Text = _installDir;
                    }
                    RefreshExistingTip();
                }
            } catch (Exception ex) {
                _log.Warn("已安装检测失败（忽略）: " + ex.Message);
            }
        }

        /// <summary>
        /// For example, an existing version "1.2.0" gives the detected text, then " v1.2.0", then
        /// the override hint. An empty version hides the tip.
        /// </summary>
        private void RefreshExistingTip() {
            if (string.IsNullOrEmpty(_existingVersion)) {
                _existingTip.Visibility = Visibility.Collapsed;
                return;
            }
            _existingTip.Text = Lang.T("detected") + " v" + _existingVersion + Lang.T("overrideHint");
            _existingTip.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Persists the choice, rebuilds all texts including the existing-install tip, then writes
        /// the same language into the store the main app reads. A failure of that last write is
        /// ignored.
        /// </summary>
        private void OnLangChanged(string lang) {
            Lang.SetAndPersist(lang);
            if (TitleBarControl != null)
                TitleBarControl.SetLangLabel(Lang.T("langLabel"));
            ApplyLangToUi();
            RefreshExistingTip();
            // 同步写入主程序共用的 KvStore 语言键
            try { KvStore.SetMainAppLang(lang); } catch { }
        }

        /// <summary>
        /// Rewrites every language-dependent text in place, and ends by rebuilding the done button.
        /// Any new localised control must be refreshed here too, or it keeps its old language after
        /// a switch.
        /// </summary>
        private void ApplyLangToUi() {
            _subtitle.Text = Lang.T("subtitle");
            _installButton.SetText(Lang.T("installNow"));
            _agreePrefixText.Text = Lang.T("agreePrefix");
            _agreementLink.Text = Lang.T("agreement");
            _customText.Text = Lang.T("custom");
            _pathLabel.Text = Lang.T("installPath");
            _browseText.Text = Lang.T("browse");
            _desktopCheck.SetLabel(Lang.T("desktopShortcut"));
            _autoStartCheck.SetLabel(Lang.T("autoStart"));
            RefreshDoneTexts();
        }

        private void RefreshDoneTexts() {
            // Rebuilds whichever look is current in the new language. Both look methods also reset
            // _doneIsLaunch and IsEnabled, so the button's state is kept.
            if (_doneIsLaunch) ShowLaunchLook(); else ShowSuccessLook();
        }

        private void ShowSuccessLook() {
            _doneIsLaunch = false;
            // Disabled during the success phase so a click cannot launch before the switch.
            // Opacity is forced to 1.0 so the disabled button is not drawn faded.
            _doneButton.IsEnabled = false;
            _doneButton.Opacity = 1.0;
            // The content is rebuilt from scratch each time, so repeated calls (language switches)
            // never stack elements.
            _doneContent.Children.Clear();
            var mask = new Border {
                Background = UiKit.BrushPillMask,
                CornerRadius = new CornerRadius(6)
            };
            _doneContent.Children.Add(mask);
            // A check-mark stroke drawn at its own size next to the success text.
            var check = new Path {
                Data = Geometry.Parse("M0,5 L6,11 L17,0"),
                Stroke = UiKit.BrushTextMain,
                StrokeThickness = 2.0,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Stretch = Stretch.None,
                VerticalAlignment = VerticalAlignment.Center
            };
            var label = UiKit.Text(Lang.T("installSuccess"), 14, UiKit.BrushTextMain);
            label.VerticalAlignment = VerticalAlignment.Center;
            label.Margin = new Thickness(6, 0, 0, 0);
            var content = new StackPanel {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { check, label }
            };
            _doneContent.Children.Add(content);
        }

        private void ShowLaunchLook() {
            _doneIsLaunch = true;
            _doneButton.IsEnabled = true;
            _doneContent.Children.Clear();
            var label = UiKit.Text(Lang.T("launchAccelerator"), 14, UiKit.BrushBlack);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.VerticalAlignment = VerticalAlignment.Center;
            _doneContent.Children.Add(label);
        }

        private void SetLaunchLook() {
            ShowLaunchLook();
        }

        // ============================================================
        // 自定义区切换
        // ============================================================
        private void ToggleCustom() {
            // Each call flips the state: visibility of all custom elements, the install button's
            // top (353 closed, 394 open) and the caret angle (0 or 180) are all derived from it.
            _customOpen = !_customOpen;
            foreach (var c in _customElements) c.Visibility = _customOpen ? Visibility.Visible : Visibility.Collapsed;
            _installButton.Margin = new Thickness(280, _customOpen ? 394 : 353, 0, 0);
            _caretRotate.Angle = _customOpen ? 180 : 0;
        }

        // ============================================================
        // 用户协议/ 选择目录
        // ============================================================
        private void OpenAgreement() {
            string url = AgreementUrlProvider.Resolve();
            // An empty address is logged and nothing is opened.
            if (string.IsNullOrEmpty(url)) {
                _log.Warn("用户协议地址未配置（shell-config.json / payload 清单 / 环境变量均为空）→ 不打开");
                return;
            }
            ProcessUtil.StartProcess(url, new string[0], null, true);
        }

        private void OnBrowseClicked() {
            try {
                // Opens at the current directory, falling back to the default when it is empty.
                var dialog = new FolderDialog {
                    Description = Lang.T("chooseDirTitle"),
                    ShowNewFolderButton = true,
                    SelectedPath = string.IsNullOrEmpty(_installDir) ? PathRules.DefaultInstallDir() : _installDir
                };
                // Only OK with a non-empty path updates the directory and the text box; cancel
                // leaves both as they were.
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrEmpty(dialog.SelectedPath)) {
                    _installDir = dialog.SelectedPath;
                    _pathBox.Text = _installDir;
                }
            } catch (Exception e) {
                _log.Warn("选择目录失败: " + e.Message);
            }
        }

        /// <summary>
        /// Goes through a chain of steps: the agreement check, then directory validation (an error
        /// opens a dialog and stops), then the not-empty confirmation (the dialog's Confirmed event
        /// resumes the chain), then CheckInstalledThenContinue.
        /// </summary>
        private void OnInstallClicked() {
            if (!_agreeCheck.IsChecked) return;
            var check = _service.ValidateInstallDir(_installDir);
            if (!check.Ok) {
                _dirErrorDialog.Show(Lang.T("dirErrorTitle"), DirErrorText(check.Reason), Lang.T("dirErrorOk"), Lang.T("rechoose"));
                return;
            }
            // A directory that is not empty asks for confirmation first, unless the validation
            // result marks it as Overwrite, in which case the install continues directly.
            if (check.NonEmpty && !check.Overwrite) {
                _notEmptyDialog.Show(Lang.T("notEmptyTitle"), Lang.T("notEmptyMsg"), Lang.T("continueInstall"), Lang.T("notNow"));
                return;
            }
            CheckInstalledThenContinue();
        }

        private string DirErrorText(string reason) {
            // Maps validation reasons to messages. Any other reason, including null, falls through
            // to the bad-character message.
            switch (reason) {
                case "root": return Lang.T("dirRoot");
                case "sysdir": return Lang.T("dirSysdir");
                case "unwritable": return Lang.T("dirUnwritable");
                default: return Lang.T("dirBadchar");
            }
        }

        private void OnNotEmptyConfirmed() {
            CheckInstalledThenContinue();
        }

        /// <summary>
        /// The version comparison here only goes to the log; the install goes ahead whatever the
        /// result.
        /// </summary>
        private void CheckInstalledThenContinue() {
            // 安装前已安装版本检测
            if (!string.IsNullOrEmpty(_existingVersion) && !string.IsNullOrEmpty(_setupVersion)) {
                int cmp = CompareVersion(_existingVersion, _setupVersion);
                _log.Log("已安装提示: 现有 v" + _existingVersion + " / 待装 v" + _setupVersion + "（比较=" + cmp + "）");
            }
            CheckRunningThenInstall();
        }

        // a<b → -1，a==b → 0，a>b → 1（逐段比）
        private static int CompareVersion(string a, string b) {
            string[] pa = (a ?? "").Split('.');
            string[] pb = (b ?? "").Split('.');
            // Iterating to the longer length lets the shorter version be padded with zeros through
            // VersionSegment.
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++) {
                int x = VersionSegment(pa, i);
                int y = VersionSegment(pb, i);
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }

        private static int VersionSegment(string[] parts, int idx) {
            if (idx >= parts.Length) return 0;
            int v;
            string s = parts[idx].Trim();
            // Surrounding spaces are trimmed first. Text that does not parse, including a value
            // too large for int, reads as 0, so "1.x" equals "1.0".
            return int.TryParse(s, out v) ? v : 0;
        }

        private void CheckRunningThenInstall() {
            // Running apps are closed only when a payload is present.
            if (_hasPayload) {
                _service.CloseRunningSetupApps();
            }
            DoInstall();
        }

        private void DoInstall() {
            // Set before the page switch, so a close request arriving from here on is ignored
            // until a callback clears it.
            _installing = true;
            _homePage.Visibility = Visibility.Collapsed;
            _donePage.Visibility = Visibility.Collapsed;
            _progressPage.Visibility = Visibility.Visible;
            _progress.SetPercent(0);

            // Options are read from the checkboxes here on the UI thread, before the worker
            // starts, so the worker never touches controls.
            var options = new InstallOptions {
                InstallDir = _installDir,
                CreateDesktop = _desktopCheck.IsChecked,
                AutoStart = _autoStartCheck.IsChecked,
                Lang = Lang.Current
            };

            // The dispatcher is captured so the worker can post back to the UI thread; every
            // callback below goes through BeginInvoke because controls may only be changed on that
            // thread.
            var dispatcher = Dispatcher;
            var worker = new Thread(() => {
                _service.Run(options,
                    (percent, file) => {
                        dispatcher.BeginInvoke(new Action(() => {
                            _progress.SetPercent(percent);
                        }));
                    },
                    () => {
                        // Completion forces 100 percent before clearing _installing and switching
                        // to the done page.
                        dispatcher.BeginInvoke(new Action(() => {
                            _progress.SetPercent(100);
                            _installing = false;
                            ShowDonePage();
                        }));
                    },
                    message => {
                        // Failure goes to ShowError, which clears _installing and replaces the
                        // progress page contents.
                        dispatcher.BeginInvoke(new Action(() => {
                            ShowError(message);
                        }));
                    });
            }) { IsBackground = true };
            worker.Start();
        }

        // 成功外观保持 2.5 秒后切换为「启动加速器」按钮
        private void ShowDonePage() {
            _progressPage.Visibility = Visibility.Collapsed;
            _homePage.Visibility = Visibility.Collapsed;
            ShowSuccessLook();
            _donePage.Visibility = Visibility.Visible;
            // The timer stops itself on the first tick, so the switch happens once: after 2.5
            // seconds the disabled success look becomes the enabled launch look.
            var timer = new DispatcherTimer {
                Interval = TimeSpan.FromMilliseconds(2500)
            };
            timer.Tick += (a, b) => {
                timer.Stop();
                ShowLaunchLook();
            };
            timer.Start();
        }

        private void ShowError(string message) {
            _installing = false;
            // Removes the progress card and shows an error panel in its place; the progress page
            // itself stays visible.
            _progressPage.Children.Clear();
            var errorHost = new StackPanel {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 200, 0, 0)
            };
            var titleText = UiKit.Text(Lang.T("installFailed"), 26, UiKit.BrushError, FontWeights.Bold);
            titleText.HorizontalAlignment = HorizontalAlignment.Center;
            errorHost.Children.Add(titleText);
            // A null message shows as empty text; long messages wrap within 600 pixels and are
            // centred.
            var detail = UiKit.Text(message ?? "", 12, UiKit.BrushErrorDim);
            detail.TextWrapping = TextWrapping.Wrap;
            detail.TextAlignment = TextAlignment.Center;
            detail.MaxWidth = 600;
            detail.Margin = new Thickness(0, 12, 0, 0);
            errorHost.Children.Add(detail);
            var backButton = new GhostButton(Lang.T("back"), 40, 0) {
                Width = 150,
                Margin = new Thickness(0, 18, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // Puts the progress card back, resets it to 0 and returns to the home page, so a new
            // install starts from a clean progress page.
            backButton.Click += (a, b) => {
                _progressPage.Children.Clear();
                _progressPage.Children.Add(_progress);
                _progress.SetPercent(0);
                _progressPage.Visibility = Visibility.Collapsed;
                _homePage.Visibility = Visibility.Visible;
            };
            errorHost.Children.Add(backButton);
            _progressPage.Children.Add(errorHost);
        }

        private void OnLaunchClicked() {
            // Starts the installed app, then shuts down this application; an exception from
            // Shutdown is swallowed.
            _service.LaunchInstalled();
            try {
                WpfApp.Current.Shutdown();
            } catch {}
        }

        // ============================================================
        // 通用构造
        // ============================================================
        private Button BuildFlatButton(string label, double width, double height) {
            // Stores the label in _browseText so ApplyLangToUi can retranslate it; each call
            // overwrites that field.
            _browseText = UiKit.Text(label, 16, UiKit.BrushTextMain);
            _browseText.HorizontalAlignment = HorizontalAlignment.Center;
            _browseText.VerticalAlignment = VerticalAlignment.Center;
            var body = new Border {
                CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(1),
                BorderBrush = UiKit.BrushBrowseLine,
                Background = UiKit.BrushPanel,
                Child = _browseText
            };
            // Same chrome-free template as the done button: a transparent Border holding a
            // stretched ContentPresenter, so only the body border is drawn.
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
            border.AppendChild(presenter);
            template.VisualTree = border;
            var btn = new Button {
                Width = width,
                Height = height,
                Cursor = Cursors.Hand,
                Focusable = false,
                Template = template,
                Content = body
            };
            // Hover is handled on the body rather than through template triggers, swapping between
            // the panel and panel-hover brushes.
            body.MouseEnter += (a, b) => { body.Background = UiKit.BrushPanelHover; };
            body.MouseLeave += (a, b) => { body.Background = UiKit.BrushPanel; };
            return btn;
        }

    }
}
