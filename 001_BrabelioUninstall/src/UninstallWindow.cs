/*
 * Main uninstaller window: a fixed background illustration with a home page holding the uninstall
 * button and an error notice, and a progress page shown while files are being removed. On load it
 * reads the install info, switches the language if one was saved, and disables the button when
 * nothing is installed. Clicking the button stops running product processes, switches to the
 * progress page and runs UninstallService.Run on a background thread, whose callbacks are sent
 * back to the UI thread. Success shows the finished text and shuts the app down two seconds later;
 * failure replaces the progress page with an error panel and a back button.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Brabelio.Common;
using Brabelio.Common.Ui;

namespace Brabelio.Uninstall
{
    /// 归豆加速器 卸载器主窗口。
    public sealed class UninstallWindow : ShellWindow
    {
        private readonly UninstallService _service;
        private readonly FileLogger _log;

        // 置顶背景插图
        private readonly Grid _backdrop;
        /// <summary>
        /// Not readonly because BuildBackdrop assigns it, and it must be assigned before
        /// ApplyLangToUi runs in the constructor.
        /// </summary>
        private TextBlock _subtitle;

        // === 首页 ===
        private readonly Grid _homePage;
        private readonly Grid _progressPage;
        private readonly TextBlock _noticeText;
        private readonly AccentButton _uninstallButton;
        private readonly CardProgress _progress;                    // 卸载进度条（进度页主动画）
        private readonly TextBlock _doneText;                       // 完成提示
        private InstallInfo _info;
        private string _mainExeName;
        /// <summary>
        /// True from the start of an uninstall until success or failure is shown; while it is true
        /// the title-bar close button does nothing.
        /// </summary>
        private bool _uninstalling = false;

        public UninstallWindow(FileLogger log) : base(Lang.T("title") + " - 归豆加速器", 800, 503, true)
        {
            _log = log;
            _service = new UninstallService(log);

            // Added first, so it is drawn beneath the home and progress pages, which are added to
            // the same host afterwards.
            _backdrop = BuildBackdrop();
            ContentHost.Children.Add(_backdrop);

            // === 首页 ===
            _homePage = new Grid();

            // 未安装提示（仅在加载出错时显示）
            _noticeText = UiKit.Text("", 18, UiKit.BrushError, FontWeights.Bold);
            _noticeText.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            _noticeText.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            _noticeText.Margin = new Thickness(41, 200, 0, 0);
            // Stays collapsed unless OnLoaded finds no install info.
            _noticeText.Visibility = Visibility.Collapsed;
            _homePage.Children.Add(_noticeText);

            // 立即卸载按钮
            _uninstallButton = new AccentButton(Lang.T("uninstallNow"), 240, 40);
            _uninstallButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            _uninstallButton.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            _uninstallButton.Margin = new Thickness(280, 353, 0, 0);
            _uninstallButton.Click += delegate { OnUninstallClicked(); };
            _homePage.Children.Add(_uninstallButton);

            ContentHost.Children.Add(_homePage);

            // === 卸载中页 ===
            _progressPage = new Grid();
            _progressPage.Visibility = Visibility.Collapsed;
            _progress = new CardProgress();
            _progressPage.Children.Add(_progress);

            _doneText = UiKit.Text(Lang.T("uninstallDone"), 30, Brushes.White, FontWeights.Bold);
            _doneText.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            _doneText.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            _doneText.Margin = new Thickness(0, 211, 0, 0); // 与首页副标题同位置
            _doneText.Visibility = Visibility.Collapsed;
            _progressPage.Children.Add(_doneText);

            ContentHost.Children.Add(_progressPage);

            // The title bar can be null, so close and language events are only wired when it
            // exists.
            if (TitleBarControl != null)
            {
                TitleBarControl.CloseClicked += new Action(OnCloseRequested);
                TitleBarControl.LangChanged += new Action<string>(OnLangChanged);
                TitleBarControl.SetLangLabel(Lang.T("langLabel"));
            }

            // Runs while _info is still null, so the notice text is filled but remains hidden
            // until OnLoaded decides whether to show it.
            ApplyLangToUi();
            Loaded += new RoutedEventHandler(OnLoaded);
        }

        private void OnCloseRequested()
        {
            // Close requests from the title bar are ignored while files are being removed, so the
            // window cannot be closed partway through.
            if (_uninstalling)
            {
                return;
            }
            Close();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // A first read only to apply the saved language; any error here is swallowed so
                // the second read below still decides whether uninstall is possible.
                InstallInfo uiInfo = _service.ReadInfo();
                if (uiInfo != null && !string.IsNullOrEmpty(uiInfo.Lang))
                {
                    Lang.Set(uiInfo.Lang);
                    if (TitleBarControl != null) TitleBarControl.SetLangLabel(Lang.T("langLabel"));
                    ApplyLangToUi();
                }
            }
            catch { }

            // A null result means the uninstall info could not be read; the button is disabled and
            // _mainExeName stays null.
            _info = _service.ReadInfo();
            if (_info == null)
            {
                _noticeText.Text = Lang.T("notInstalled");
                _noticeText.Visibility = Visibility.Visible;
                _uninstallButton.IsEnabled = false;
                _log.Warn("未找到安装信息（注册表键缺失）");
                return;
            }
            _mainExeName = _service.GuessMainExeName(_info);
            _log.Log("卸载器就绪: version=" + _info.Version + " installDir=" + _info.InstallDir + " mainExe=" + _mainExeName);
        }

        private void OnLangChanged(string lang)
        {
            // Lang.Set stores only "tw" or "cn", but the raw value from the title bar is what gets
            // saved for the main app below.
            Lang.Set(lang);
            if (TitleBarControl != null) TitleBarControl.SetLangLabel(Lang.T("langLabel"));
            ApplyLangToUi();
            // 同步写回主应用的语言偏好（KvStore）
            try
            {
                // A failure to save the preference is ignored; the language change in the
                // uninstaller UI has already taken effect.
                KvStore.SetMainAppLang(lang);
            }
            catch { }
        }

        private void ApplyLangToUi()
        {
            // Only texts held in fields are refreshed; texts built later, such as the error panel,
            // read Lang at the time they are created.
            _subtitle.Text = Lang.T("subtitle");
            _uninstallButton.SetText(Lang.T("uninstallNow"));
            _doneText.Text = Lang.T("uninstallDone");
            if (_info == null)
            {
                _noticeText.Text = Lang.T("notInstalled");
            }
        }

        /// 点击"立即卸载" —— 直接开始卸载（不弹确认弹窗）
        private void OnUninstallClicked()
        {
            // Guards against a click when no install info was loaded, even though the button is
            // disabled in that case.
            if (_info == null) return;
            // Runs on the UI thread before the page switch and can wait up to about 11 seconds for
            // processes to exit; the uninstall then starts whatever the result.
            _service.CloseRunningSetupApps(_mainExeName);  
            StartUninstall();
        }

        /// 开始卸载：切到进度页，后台执行（删除用户数据目录）
        private void StartUninstall()
        {
            _uninstalling = true;
            _homePage.Visibility = Visibility.Collapsed;
            _progressPage.Visibility = Visibility.Visible;
            _doneText.Visibility = Visibility.Collapsed;
            _progress.SetPercent(0);

            UninstallOptions opts = new UninstallOptions();
            // The window always removes user data; there is no control that leaves it in place.
            opts.RemoveUserData = true; // 删除用户数据（登录信息、缓存、日志）

            Dispatcher uiDispatcher = Dispatcher;
            // Marked as a background thread below, so this worker does not keep the process alive
            // after Application.Shutdown.
            Thread worker = new Thread(delegate()
            {
                _service.Run(opts, _mainExeName,
                delegate(int percent) // progress（任意线程）
                {
                    // Progress arrives on the worker thread, so each update is queued to the UI
                    // dispatcher before it touches the progress control.
                    uiDispatcher.BeginInvoke(new Action(delegate()
                    {
                        _progress.SetPercent(percent);
                    }));
                },
                delegate() // finished
                {
                    uiDispatcher.BeginInvoke(new Action(delegate()
                    {
                        _progress.SetPercent(100);
                        _uninstalling = false;
                        _doneText.Visibility = Visibility.Visible;
                        // The app shuts down two seconds after the finished state is shown; the
                        // cleanup command started by Run kills this process by image name, which
                        // can end it sooner.
                        DispatcherTimer autoClose = new DispatcherTimer();
                        autoClose.Interval = TimeSpan.FromMilliseconds(2000);
                        autoClose.Tick += delegate(object sender, EventArgs e)
                        {
                            autoClose.Stop();
                            try { Application.Current.Shutdown(); } catch { }
                        };
                        autoClose.Start();
                    }));
                },
                delegate(string message) // 失败
                {
                    uiDispatcher.BeginInvoke(new Action(delegate()
                    {
                        ShowError(message);
                    }));
                });
            });
            // A background thread cannot prevent process exit once the dispatcher shuts down.
            worker.IsBackground = true;
            worker.Start();
        }

        /// 卸载失败时的展示
        private void ShowError(string message)
        {
            // Clearing the flag allows the window to be closed again from the title bar while the
            // error is shown.
            _uninstalling = false;                 
            _doneText.Visibility = Visibility.Collapsed;
            // Removes the progress control and done text from the page; the back handler puts both
            // back.
            _progressPage.Children.Clear();

            // 卸载中文案已由 CardProgress 绘制，这里只在进度页中央追加错误标题与详情
            StackPanel box = new StackPanel();
            box.Orientation = System.Windows.Controls.Orientation.Vertical;
            box.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            box.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            box.Margin = new Thickness(0, 200, 0, 0);

            TextBlock title = UiKit.Text(Lang.T("uninstallFailed"), 26, UiKit.BrushError, FontWeights.Bold);
            title.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            box.Children.Add(title);

            TextBlock msg = UiKit.Text(message ?? "", 12, UiKit.BrushErrorDim);
            msg.TextWrapping = TextWrapping.Wrap;
            msg.TextAlignment = TextAlignment.Center;
            msg.MaxWidth = 600;
            msg.Margin = new Thickness(0, 12, 0, 0);
            box.Children.Add(msg);

            GhostButton backBtn = new GhostButton(Lang.T("back"), 40, 0);
            backBtn.Width = 150;
            backBtn.Margin = new Thickness(0, 18, 0, 0);
            backBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            // The back button restores the progress page's original children in order and returns
            // to the home page, where the uninstall button is still enabled so another attempt can
            // be made.
            backBtn.Click += delegate
            {
                // 恢复进度页到初始态，返回首页（恢复"卸载信息/立即卸载"按钮的可见性）
                _progressPage.Children.Clear();
                _progressPage.Children.Add(_progress);
                _progressPage.Children.Add(_doneText);
                _progress.SetPercent(0);
                _progressPage.Visibility = Visibility.Collapsed;
                _homePage.Visibility = Visibility.Visible;
            };
            box.Children.Add(backBtn);

            _progressPage.Children.Add(box);
        }

        /// 置顶背景插图 + 标题（接近设计稿）
        private Grid BuildBackdrop()
        {
            Grid g = new Grid();
            // The backdrop never takes mouse input, so clicks fall through to the pages drawn
            // above it.
            g.IsHitTestVisible = false;

            Image illu = new Image();
            BitmapImage illuImg = UiKit.TryLoadImage("common/hero-uninstall.png");
            // If the image fails to load, the Image keeps its size and layout but shows nothing.
            if (illuImg != null) illu.Source = illuImg;
            illu.Width = 903;
            illu.Height = 503;
            illu.Stretch = System.Windows.Media.Stretch.Uniform;
            illu.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            illu.VerticalAlignment = VerticalAlignment.Top;
            // The illustration is 903 wide in an 800-wide window and is shifted 90 left, so the
            // parts beyond the window edges are clipped.
            illu.Margin = new Thickness(-90, 0, 0, 0);
            g.Children.Add(illu);

            Border mask = new Border();
            mask.Height = 258;
            mask.VerticalAlignment = VerticalAlignment.Bottom;
            // The 258-high mask sits along the bottom edge over the illustration, behind the text
            // and buttons.
            mask.Background = UiKit.BrushBottomMask;
            g.Children.Add(mask);

            Image titleImg = new Image();
            BitmapImage uninstallTitle = UiKit.TryLoadImage("common/title-uninstall.png");
            if (uninstallTitle != null) titleImg.Source = uninstallTitle;
            titleImg.Width = 451;
            titleImg.Height = 64;
            titleImg.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            titleImg.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            titleImg.Margin = new Thickness(41, 116, 0, 0);
            g.Children.Add(titleImg);

            _subtitle = UiKit.Text(Lang.T("subtitle"), 20, UiKit.BrushTextMain);
            _subtitle.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            _subtitle.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            _subtitle.Margin = new Thickness(41, 180, 0, 0);
            g.Children.Add(_subtitle);

            return g;
        }
    }
}
