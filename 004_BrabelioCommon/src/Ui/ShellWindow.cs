/*
 * Borderless WPF window with a transparent background whose visible shape is a dark rounded
 * Border, layered bottom to top with an optional background image, a bottom shade, and ContentHost
 * where callers place their UI. With withTitleBar set, a TitleBar is put inside ContentHost with a
 * raised z-index; otherwise TitleBarControl stays null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Brabelio.Common.Ui
{
    // 空壳窗口：无系统标题栏 + 圆角深色壳背景 + 可选顶栏 + 内容宿主 + 底部遮罩。
    public class ShellWindow : Window
    {
        private readonly Border _root;

        public Grid ContentHost { get; private set; }
        public TitleBar TitleBarControl { get; private set; }

        public ShellWindow(string title, double width, double height, bool withTitleBar)
        {
            Title = title ?? "";
            Width = width;
            Height = height;
            // WindowStyle must be None before AllowsTransparency is set to true, otherwise WPF
            // throws; the transparent background lets the rounded corners show the desktop
            // through.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize; // 禁止用户调整窗口大小
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = true;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            FontFamily = UiKit.FontMain;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            // 窗口/任务栏图标
            Icon = UiKit.TryLoadIconSource("common/app.ico", 48);

            // 根容器：圆角裁剪 + 深色壳底
            _root = new Border
            {
                CornerRadius = new CornerRadius(20),
                Background = UiKit.BrushBg,
                ClipToBounds = true
            };

            Grid rootGrid = new Grid();

            // 背景图
            ImageBrush bgBrush = UiKit.TryLoadImageBrush("common/bg.png", Stretch.UniformToFill);
            // When no brush comes back, the plain shell background colour shows instead of an
            // image.
            if (bgBrush != null)
            {
                Border bgImage = new Border { Background = bgBrush };
                rootGrid.Children.Add(bgImage);
            }

            // 底部遮罩
            Border bottomShade = new Border
            {
                Height = 213,
                VerticalAlignment = VerticalAlignment.Bottom,
                Background = UiKit.BrushBottomShade
            };
            rootGrid.Children.Add(bottomShade);

            // 内容宿主
            ContentHost = new Grid();
            rootGrid.Children.Add(ContentHost);

            _root.Child = rootGrid;
            // The clip is built from the constructor's width and height, so it fits the window
            // only at that size; NoResize stops the user from changing it.
            _root.Clip = new RectangleGeometry(new Rect(0, 0, width, height), 20, 20);

            Content = _root;

            if (withTitleBar)
            {
                TitleBarControl = new TitleBar();
                // 标题栏浮在内容之上
                Panel.SetZIndex(TitleBarControl, 100);
                // Children added to ContentHost later keep the default z-index 0, so the title bar
                // still draws above them.
                ContentHost.Children.Add(TitleBarControl);
            }
        }

        // 改根容器圆角
        public void SetCornerRadius(double radius)
        {
            // The clip follows the border so background and content keep the same corners.
            _root.CornerRadius = new CornerRadius(radius);
            _root.Clip = new RectangleGeometry(new Rect(0, 0, Width, Height), radius, radius);
        }
    }
}
