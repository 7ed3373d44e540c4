/*
 * Supplies the shared visual building blocks for the WPF windows: a fixed dark palette, frozen
 * brushes, a resolved UI font, line-icon geometries, text and button factories, asset lookup, and
 * an animated GIF control. Most members are static readonly fields built once through the Freeze
 * and Icon helpers, so every window can share the same instances. Asset loading follows one path:
 * ResolveAssetPath picks the first existing file among several folders, and TryLoadImage,
 * TryLoadIconSource, TryLoadImageBrush and GifImage all build on it. Loaders swallow exceptions
 * and return null so that callers can draw their own fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Brabelio.Common.Ui
{
    /// <summary>
    /// 共享 UI 底座：暗色配色 / 字体 / 图标几何 / 通用按钮模板 / 背景图加载。
    /// </summary>
    public static class UiKit
    {
        /// <summary>
        /// Used as the first font candidate in ResolveFontFamily, which may still settle on a
        /// different family.
        /// </summary>
        public const string FontFamilyName = "Microsoft YaHei UI";

        /// <summary>
        /// Tries each candidate in order and returns the first that constructs without throwing and
        /// reports at least one family name; if none qualifies, a plain Segoe UI family is
        /// returned.
        /// </summary>
        static FontFamily ResolveFontFamily()
        {
            // 优先微软雅黑 UI，依次退回经典雅黑、黑体、Segoe UI。
            string[] candidates = new string[] { FontFamilyName, "Microsoft YaHei", "SimHei", "Segoe UI" };
            foreach (string name in candidates)
            {
                try
                {
                    FontFamily fam = new FontFamily(name);
                    if (fam.FamilyNames != null && fam.FamilyNames.Count > 0)
                    {
                        return fam;
                    }
                }
                catch
                {
                }
            }
            return new FontFamily("Segoe UI");
        }

        /// <summary>
        /// Accepts any string that WPF's ColorConverter understands, such as "#RRGGBB" or
        /// "#AARRGGBB"; malformed input throws here, and because the static fields call this, that
        /// exception would surface while the class is being initialized.
        /// </summary>
        public static Color FromHex(string hex)
        {
            return (Color)ColorConverter.ConvertFromString(hex);
        }

        // ---- 颜色 ----
        public static readonly Color ColorBg = FromHex("#040826");
        /// <summary>
        /// Static initializers run in textual order, so these colors must stay above every brush
        /// and gradient built from them.
        /// </summary>
        public static readonly Color ColorAccent = FromHex("#1BEAF2");
        public static readonly Color ColorPanel = FromHex("#30354C");
        public static readonly Color ColorPanelHover = FromHex("#485764");
        public static readonly Color ColorBorder = FromHex("#414766");
        public static readonly Color ColorTextDim = FromHex("#8A91AC");
        public static readonly Color ColorError = FromHex("#FF6B6B");
        public static readonly Color ColorTextMain = FromHex("#D6DCF3");
        public static readonly Color ColorGrad1 = FromHex("#1BEAF2");
        public static readonly Color ColorGrad2 = FromHex("#3D48DC");

        // ---- 笔刷（只读缓存：提前 Freeze） ----
        public static readonly SolidColorBrush BrushBg = Freeze(new SolidColorBrush(ColorBg));
        /// <summary>
        /// Each brush is frozen when it is created, which makes it read-only and usable from any
        /// thread, so one instance can be shared by many elements.
        /// </summary>
        public static readonly SolidColorBrush BrushAccent = Freeze(new SolidColorBrush(ColorAccent));
        public static readonly SolidColorBrush BrushPanel = Freeze(new SolidColorBrush(ColorPanel));
        public static readonly SolidColorBrush BrushPanelHover = Freeze(new SolidColorBrush(ColorPanelHover));
        public static readonly SolidColorBrush BrushBorder = Freeze(new SolidColorBrush(ColorBorder));
        public static readonly SolidColorBrush BrushTextDim = Freeze(new SolidColorBrush(ColorTextDim));
        public static readonly SolidColorBrush BrushTextMain = Freeze(new SolidColorBrush(ColorTextMain));
        public static readonly SolidColorBrush BrushText = Freeze(new SolidColorBrush(Colors.White));
        public static readonly SolidColorBrush BrushError = Freeze(new SolidColorBrush(ColorError));
        public static readonly SolidColorBrush BrushBlack = Freeze(new SolidColorBrush(Colors.Black));

        // 设计补充笔刷
        public static readonly Color ColorDialogBg = FromHex("#212934");
        /// <summary>
        /// The dialog colors are declared before the brushes that use them, in keeping with the
        /// textual-order rule for static initializers.
        /// </summary>
        public static readonly Color ColorDialogBorder = FromHex("#505761");
        public static readonly Color ColorErrorSoft = FromHex("#ff8f8f");
        public static readonly SolidColorBrush BrushDialogBg = Freeze(new SolidColorBrush(ColorDialogBg));
        public static readonly SolidColorBrush BrushDialogBorder = Freeze(new SolidColorBrush(ColorDialogBorder));
        public static readonly SolidColorBrush BrushErrorSoft = Freeze(new SolidColorBrush(ColorErrorSoft));
        /// <summary>
        /// Uses the default horizontal direction from FreezeGradient: the first stop sits on the
        /// left edge and the last on the right.
        /// </summary>
        public static readonly LinearGradientBrush BrushAccentGradient = FreezeGradient(
            new GradientStop(FromHex("#1beaf2"), 0.0),
            new GradientStop(FromHex("#16d0f4"), 1.0));
        public static readonly SolidColorBrush BrushTrackSolid = Freeze(new SolidColorBrush(FromHex("#4C5069")));
        public static readonly SolidColorBrush BrushPillMask = Freeze(new SolidColorBrush(Color.FromArgb(0x4D, 0x00, 0x00, 0x00)));
        public static readonly SolidColorBrush BrushInputText = Freeze(new SolidColorBrush(FromHex("#B5B6B8")));
        public static readonly SolidColorBrush BrushInputLine = Freeze(new SolidColorBrush(FromHex("#57606F")));
        public static readonly SolidColorBrush BrushBrowseLine = Freeze(new SolidColorBrush(FromHex("#373E4B")));
        public static readonly SolidColorBrush BrushTrack = Freeze(new SolidColorBrush(Color.FromArgb(0xBF, 0x30, 0x35, 0x4C)));
        public static readonly SolidColorBrush BrushInputBg = Freeze(new SolidColorBrush(Color.FromArgb(0xBF, 0x30, 0x35, 0x4C)));
        public static readonly SolidColorBrush BrushErrorDim = Freeze(new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF)));
        public static readonly SolidColorBrush BrushGhost = Freeze(new SolidColorBrush(Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF)));
        public static readonly SolidColorBrush BrushGhostHover = Freeze(new SolidColorBrush(Color.FromArgb(0x29, 0xFF, 0xFF, 0xFF)));
        public static readonly SolidColorBrush BrushGhostBorder = Freeze(new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF)));
        public static readonly LinearGradientBrush BrushPrimaryGradient = FreezeGradient(
            new GradientStop(ColorGrad1, 0),
            new GradientStop(ColorGrad2, 1));
        /// <summary>
        /// The same two hues as the primary gradient, with alpha 0x80 (128 of 255), so the disabled
        /// state looks roughly half transparent.
        /// </summary>
        public static readonly LinearGradientBrush BrushPrimaryGradientDisabled = FreezeGradient(
            new GradientStop(Color.FromArgb(0x80, ColorGrad1.R, ColorGrad1.G, ColorGrad1.B), 0),
            new GradientStop(Color.FromArgb(0x80, ColorGrad2.R, ColorGrad2.G, ColorGrad2.B), 1));
        /// <summary>
        /// Runs from the bottom edge (0.5,1) to the top edge (0.5,0): fully opaque black at the
        /// bottom, fading to transparent at the top.
        /// </summary>
        public static readonly LinearGradientBrush BrushBottomShade = FreezeGradient(
            new GradientStop[]
            {
                new GradientStop(Color.FromArgb(0xFF, 0x00, 0x00, 0x00), 0),
                new GradientStop(Color.FromArgb(0x00, 0x00, 0x00, 0x00), 1)
            },
            new Point(0.5, 1), new Point(0.5, 0));

        /// <summary>
        /// Stays opaque from the bottom up to 64% of the height, then fades to transparent by the
        /// top edge.
        /// </summary>
        public static readonly LinearGradientBrush BrushBottomMask = FreezeGradient(
            new GradientStop[]
            {
                new GradientStop(Color.FromArgb(0xFF, 0x00, 0x02, 0x09), 0),
                new GradientStop(Color.FromArgb(0xFF, 0x00, 0x02, 0x09), 0.64),
                new GradientStop(Color.FromArgb(0x00, 0x00, 0x02, 0x0A), 1)
            },
            new Point(0.5, 1), new Point(0.5, 0));

        /// <summary>
        /// Freezes the brush in place and returns the same instance, so it can be used inside a
        /// field initializer.
        /// </summary>
        public static SolidColorBrush Freeze(SolidColorBrush brush)
        {
            brush.Freeze();
            return brush;
        }

        public static LinearGradientBrush FreezeGradient(params GradientStop[] stops)
        {
            // Defaults to a left-to-right gradient across the vertical middle, from (0,0.5) to
            // (1,0.5).
            return FreezeGradient(stops, new Point(0, 0.5), new Point(1, 0.5));
        }

        /// <summary>
        /// The stops are added in the order given and the brush is frozen afterwards, so it can no
        /// longer be changed once this method returns.
        /// </summary>
        public static LinearGradientBrush FreezeGradient(GradientStop[] stops, Point start, Point end)
        {
            LinearGradientBrush brush = new LinearGradientBrush();
            brush.StartPoint = start;
            brush.EndPoint = end;
            foreach (GradientStop stop in stops)
            {
                brush.GradientStops.Add(stop);
            }
            brush.Freeze();
            return brush;
        }

        // ---- 字体 ----
        public static readonly FontFamily FontMain = ResolveFontFamily();

        // ---- 图标（0..14 坐标系） ----
        public static readonly Geometry IconMinimize = Icon("M0,0 H14");
        /// <summary>
        /// Frozen geometries are read-only, so IconPath clones one before attaching a transform to
        /// it.
        /// </summary>
        public static readonly Geometry IconClose = Icon("M0,0 L14,14 M14,0 L0,14");
        public static readonly Geometry IconChevronDown = Icon("M0,0 L6,6 L12,0");
        public static readonly Geometry IconCheck = Icon("M2,6 L5,9 L11,2");
        public static readonly Geometry IconSpinner = Icon("M8,1 A7,7 0 1 1 1,8");

        /// <summary>
        /// Parses WPF path markup; a malformed string throws, and for these static fields that
        /// happens during class initialization.
        /// </summary>
        public static Geometry Icon(string pathData)
        {
            Geometry g = Geometry.Parse(pathData);
            g.Freeze();
            return g;
        }

        /// <summary>把 0..14 的图标几何放到一个 size×size 的 Path，居中。</summary>
        public static System.Windows.Shapes.Path IconPath(Geometry geometry, double size, Brush stroke, double thickness)
        {
            // Rounded caps and joins together with a null Fill mean the icon is drawn only as its
            // outline strokes.
            System.Windows.Shapes.Path p = new System.Windows.Shapes.Path();
            p.Stroke = stroke;
            p.StrokeThickness = thickness;
            p.StrokeStartLineCap = PenLineCap.Round;
            p.StrokeEndLineCap = PenLineCap.Round;
            p.StrokeLineJoin = PenLineJoin.Round;
            p.Fill = null;

            // 先把图标按外包盒平移到原点并等比缩放，再计算它在 size×size 空间中的居中偏移。
            Rect bounds = geometry.Bounds;
            // Scales the larger side of the bounds to the target size. For IconCheck at size 16,
            // the bounds are x 2..11 and y 2..9 (9 by 7), so scale = 16/9 ≈ 1.78, the scaled
            // height is about 12.4 and offY is about 1.8. A zero-width shape keeps a scale of 1.
            double scale = 1.0;
            if (bounds.Width > 0)
            {
                scale = size / Math.Max(bounds.Width, bounds.Height);
            }
            double scaledW = scale * bounds.Width;
            double scaledH = scale * bounds.Height;
            // For IconMinimize at size 14, the height is 0, so offY = 7 and the line sits in the
            // vertical middle.
            double offX = (size - scaledW) / 2.0;
            double offY = (size - scaledH) / 2.0;

            // The order of the transforms matters: first move the bounds' corner to the origin,
            // then scale, then shift by the centering offset. If the scale ran first, the
            // translation would be scaled too.
            TransformGroup tg = new TransformGroup();
            tg.Children.Add(new TranslateTransform(-bounds.X, -bounds.Y));
            tg.Children.Add(new ScaleTransform(scale, scale));
            tg.Children.Add(new TranslateTransform(offX, offY));

            // The clone receives the transform, so the shared frozen field is left untouched and
            // can back any number of Paths.
            Geometry g = geometry.Clone();
            g.Transform = tg;
            p.Data = g;
            p.Width = size;
            p.Height = size;
            p.HorizontalAlignment = HorizontalAlignment.Center;
            p.VerticalAlignment = VerticalAlignment.Center;
            return p;
        }

        public static TextBlock Text(string content, double fontSize, Brush brush, FontWeight weight)
        {
            // A null content becomes an empty string and a null brush falls back to white
            // BrushText; the text never wraps.
            TextBlock tb = new TextBlock();
            tb.Text = content ?? "";
            tb.FontFamily = FontMain;
            tb.FontSize = fontSize;
            tb.Foreground = (brush == null) ? BrushText : brush;
            tb.FontWeight = weight;
            tb.TextWrapping = TextWrapping.NoWrap;
            return tb;
        }

        public static TextBlock Text(string content, double fontSize, Brush brush)
        {
            return Text(content, fontSize, brush, FontWeights.Normal);
        }

        public static TextBlock Text(string content, double fontSize)
        {
            return Text(content, fontSize, BrushText, FontWeights.Normal);
        }

        // ---- 背景 ----
        public static ImageBrush TryLoadBackgroundBrush(string fileName)
        {
            // Checks three locations in order — the assets folder beside the executable, the
            // executable folder itself, then an assets folder one level up — and uses the first
            // file that exists. Unlike ResolveAssetPath, it does not search the local cache
            // folder.
            try
            {
                string dir = PathRules.CurrentExeDir();
                string[] candidates = new string[]
                {
                    Path.Combine(dir, "assets", fileName),
                    Path.Combine(dir, fileName),
                    Path.Combine(dir, "..", "assets", fileName)
                };
                foreach (string candidate in candidates)
                {
                    if (File.Exists(candidate))
                    {
                        BitmapImage bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.UriSource = new Uri(candidate, UriKind.Absolute);
                        // With OnLoad, the whole image is read at EndInit, so the file is not held
                        // open afterwards and the bitmap can be frozen right away.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.EndInit();
                        bmp.Freeze();

                        ImageBrush brush = new ImageBrush(bmp);
                        brush.Stretch = Stretch.UniformToFill;
                        brush.Freeze();
                        return brush;
                    }
                }
            }
            catch
            {
            }
            // Returned when no candidate exists or any step throws.
            return null;
        }

        /// <summary>
        /// 在 assets 目录里查找资源。支持：
        /// 1. 相对路径如 "新闻/news-70/word-01.png" -> 拼接到 assets 下再找
        /// 2. 直接绝对路径
        /// 这样下面各个文件都能用同一个入口定位资源，不用各自写一坨拼接逻辑。
        /// </summary>
        public static string ResolveAssetPath(string relativePath)
        {
            // A null or empty path returns null before any file system access.
            if (string.IsNullOrEmpty(relativePath))
            {
                return null;
            }
            try
            {
                string dir = PathRules.CurrentExeDir();
                // 安装后的资源位置：%LOCALAPPDATA%\brabelio_setup_cache\app\assets。
                string cacheAppAssetsDir = "";
                try
                {
                    string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    if (!string.IsNullOrEmpty(localAppData))
                    {
                        // If the local app-data folder cannot be determined, this stays empty, and
                        // that slot in the candidate list then matches no file.
                        cacheAppAssetsDir = Path.Combine(localAppData, Constants.SetupCacheDirName, Constants.SetupCacheAppDirName, "assets");
                    }
                }
                catch
                {
                }
                // Precedence is: executable assets, cached install assets, executable folder,
                // parent assets. When relativePath is rooted, Path.Combine returns it unchanged,
                // which is how absolute paths are supported.
                string[] candidates = new string[]
                {
                    Path.Combine(dir, "assets", relativePath),
                    string.IsNullOrEmpty(cacheAppAssetsDir) ? "" : Path.Combine(cacheAppAssetsDir, relativePath),
                    Path.Combine(dir, relativePath),
                    Path.Combine(dir, "..", "assets", relativePath)
                };
                foreach (string candidate in candidates)
                {
                    // The first existing file wins, so a copy beside the executable overrides the
                    // one in the cache folder.
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// 从 assets 目录按相对路径加载一张图片，没找到返回 null（调用方自己画兜底）。
        /// </summary>
        public static BitmapImage TryLoadImage(string relativePath)
        {
            // Relies on ResolveAssetPath for the lookup; a decode failure is swallowed and treated
            // the same way as a missing file.
            try
            {
                string withAssets = ResolveAssetPath(relativePath);
                if (withAssets != null)
                {
                    BitmapImage bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(withAssets, UriKind.Absolute);
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    bmp.Freeze();
                    return bmp;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// 按相对路径用 BitmapDecoder 加载图标，从各帧中挑选最贴近 preferredSize 的一帧；没找到返回 null。
        /// </summary>
        public static ImageSource TryLoadIconSource(string relativePath, int preferredSize)
        {
            // Unlike TryLoadImage, this opens every frame through a decoder, so multi-size files
            // such as icons can be searched for the best size.
            try
            {
                string resolved = ResolveAssetPath(relativePath);
                if (resolved == null)
                {
                    return null;
                }
                BitmapDecoder decoder = BitmapDecoder.Create(new Uri(resolved, UriKind.Absolute), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                if (decoder.Frames.Count == 0)
                {
                    return null;
                }
                // 优先挑不超过目标像素的最大帧；当前帧过大时换更小的帧。
                BitmapFrame bestFrame = decoder.Frames[0];
                // The result depends on frame order. For widths 256, 48, 16 with a preferred size
                // of 32: 48 replaces 256 because the current best is too large, then 16 replaces
                // 48 for the same reason, giving 16. For 16, 32, 48, the 32 frame is chosen as the
                // largest frame that fits.
                foreach (BitmapFrame frame in decoder.Frames)
                {
                    if ((frame.PixelWidth <= preferredSize && frame.PixelWidth > bestFrame.PixelWidth)
                        || (bestFrame.PixelWidth > preferredSize && frame.PixelWidth < bestFrame.PixelWidth))
                    {
                        bestFrame = frame;
                    }
                }
                // The frame is frozen only if WPF reports that it can be, so the source is
                // shareable where possible.
                if (bestFrame.CanFreeze)
                {
                    bestFrame.Freeze();
                }
                return bestFrame;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// 加载一张位图并包成 ImageBrush，可用来铺卡片背景。
        /// </summary>
        public static ImageBrush TryLoadImageBrush(string relativePath, Stretch stretch)
        {
            // Loading is delegated to TryLoadImage; this try block only guards the brush
            // construction and freezing.
            BitmapImage bmp = TryLoadImage(relativePath);
            if (bmp == null)
            {
                return null;
            }
            try
            {
                ImageBrush brush = new ImageBrush(bmp);
                brush.Stretch = stretch;
                brush.Freeze();
                return brush;
            }
            catch
            {
                return null;
            }
        }

        // ---- 窗口控制按钮（最小化 / 关闭） ----
        public static Button WindowButton(string assetName, Geometry fallbackIcon, string tip)
        {
            // Not focusable, so clicking the button does not take keyboard focus from the window
            // content.
            Button btn = new Button();
            btn.Width = 32;
            btn.Height = 32;
            btn.ToolTip = tip;
            btn.Cursor = System.Windows.Input.Cursors.Hand;
            btn.Focusable = false;

            FrameworkElement inner;
            BitmapImage bmp = TryLoadImage(assetName);
            if (bmp != null)
            {
                // 默认淡显，悬停时恢复不透明。
                Image img = new Image();
                // The 0.8/1.0 opacity change is handled here by event handlers, not by the
                // template trigger, because the image belongs to this one button.
                img.Source = bmp;
                img.Width = 14;
                img.Height = 14;
                img.Stretch = Stretch.Uniform;
                img.Opacity = 0.8;
                btn.MouseEnter += delegate { img.Opacity = 1.0; };
                btn.MouseLeave += delegate { img.Opacity = 0.8; };
                inner = img;
            }
            else
            {
                // 图标没加载到时用灰色线条图标兜底，避免烂成系统默认的灰色方块。
                inner = IconPath(fallbackIcon, 14, new SolidColorBrush(FromHex("#8F929B")), 1.6);
            }
            // The custom template replaces the default button chrome: a transparent rounded Border
            // holding a centered ContentPresenter, which displays btn.Content.
            ControlTemplate tpl = new ControlTemplate(typeof(Button));
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border), "border");
            border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            tpl.VisualTree = border;

            Trigger hover = new Trigger();
            hover.Property = UIElement.IsMouseOverProperty;
            hover.Value = true;
            // The setter names "border" as its target, so on hover only the template's Border gets
            // the faint white BrushGhost background.
            hover.Setters.Add(new Setter(Border.BackgroundProperty, BrushGhost, "border"));
            tpl.Triggers.Add(hover);

            btn.Content = inner;
            btn.Template = tpl;
            return btn;
        }

        /// <summary>
        /// 关闭按钮：线条叉号图标，透明底板，悬停时显示一层半透明浅色底板。
        /// </summary>
        public static Button CloseWindowButton(string tip)
        {
            // Shares the WindowButton template layout, but always draws the vector close icon at
            // 16 px with no image lookup and no opacity change.
            Button btn = new Button();
            btn.Width = 32;
            btn.Height = 32;
            btn.ToolTip = tip;
            btn.Cursor = System.Windows.Input.Cursors.Hand;
            btn.Focusable = false;

            System.Windows.Shapes.Path icon = IconPath(IconClose, 16, BrushTextMain, 1.4);

            ControlTemplate tpl = new ControlTemplate(typeof(Button));
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border), "border");
            border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            tpl.VisualTree = border;

            Trigger hover = new Trigger();
            hover.Property = UIElement.IsMouseOverProperty;
            hover.Value = true;
            hover.Setters.Add(new Setter(Border.BackgroundProperty, BrushGhost, "border"));
            tpl.Triggers.Add(hover);

            btn.Content = icon;
            btn.Template = tpl;
            return btn;
        }

        /// <summary>
        /// 图片按钮模板：常态显示 normal，鼠标悬停时切换为 hot（hot 为空则不切换）。
        /// </summary>
        public static ControlTemplate ImageSwapTemplate(BitmapImage normal, BitmapImage hot, double width, double height)
        {
            // The template has no ContentPresenter, so a button using it shows only the image and
            // never its Content.
            FrameworkElementFactory child = new FrameworkElementFactory(typeof(Image), "img");
            child.SetValue(Image.SourceProperty, normal);
            child.SetValue(FrameworkElement.WidthProperty, width);
            child.SetValue(FrameworkElement.HeightProperty, height);
            child.SetValue(Image.StretchProperty, Stretch.Fill);

            FrameworkElementFactory host = new FrameworkElementFactory(typeof(Grid), "host");
            host.SetValue(FrameworkElement.WidthProperty, width);
            host.SetValue(FrameworkElement.HeightProperty, height);
            host.AppendChild(child);

            ControlTemplate tpl = new ControlTemplate(typeof(Button));
            tpl.VisualTree = host;

            // The hover trigger targets the element named "img" and swaps its Source. With no hot
            // image, the button looks the same whether or not the mouse is over it.
            if (hot != null)
            {
                Trigger tr = new Trigger();
                tr.Property = UIElement.IsMouseOverProperty;
                tr.Value = true;
                tr.Setters.Add(new Setter(Image.SourceProperty, hot, "img"));
                tpl.Triggers.Add(tr);
            }
            return tpl;
        }

        /// <summary>
        /// 文案插值：把模板里的 {name} 换成真实值。
        /// 放在 UiKit 里是为了让所有页面都用同一种写法，不用各自拼 "..." + 变量的零碎字符串。
        /// </summary>
        public static string Fill(string template, string key, string value)
        {
            // Replaces every occurrence of the placeholder; for example, Fill("{count} items",
            // "count", "3") gives "3 items". A null value inserts nothing, and a null or empty
            // template returns "".
            if (string.IsNullOrEmpty(template))
            {
                return "";
            }
            return template.Replace("{" + key + "}", value ?? "");
        }

        /// <summary>
        /// 把一个 0-100 的 int 格式化成 "x%"，统一各处手写拼字符串的写法。
        /// </summary>
        public static string PercentText(int percent)
        {
            // Out-of-range input is clamped first: -5 gives "0%" and 130 gives "100%". The
            // invariant culture keeps the digits free of locale-specific formatting.
            if (percent < 0)
            {
                percent = 0;
            }
            if (percent > 100)
            {
                percent = 100;
            }
            return percent.ToString(CultureInfo.InvariantCulture) + "%";
        }
    }

    /// <summary>
    /// 播放 GIF 动画的 Image：Image 本身只渲染静态的 Source，
    /// 这里在后台线程解码全部帧，再用 DispatcherTimer 按每帧的延时逐帧切换 Source。
    /// </summary>
    public class GifImage : Image
    {
        /// <summary>
        /// _frames and _delays are parallel lists: _delays[i] is how long _frames[i] stays on
        /// screen, in milliseconds.
        /// </summary>
        private List<BitmapSource> _frames;
        private List<int> _delays;
        private DispatcherTimer _timer;
        private int _index;
        private bool _started;

        public GifImage(string relativePath, double width, double height)
        {
            Width = width;
            Height = height;
            Stretch = Stretch.Uniform;
            SnapsToDevicePixels = true;
            // If the asset cannot be found, the control stays empty with no Source and no timer.
            string path = UiKit.ResolveAssetPath(relativePath);
            if (path == null)
            {
                return;
            }
            LoadAsync(path);
        }

        private void LoadAsync(string path)
        {
            // Decoding runs on a separate thread so that large GIFs do not block the UI. The
            // thread must not touch the control directly; it hands the result over through
            // Dispatcher.BeginInvoke.
            Thread worker = new Thread(() =>
            {
                try
                {
                    List<BitmapSource> frames = new List<BitmapSource>();
                    List<int> delays = new List<int>();
                    using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // OnLoad reads the frames while the stream is still open, so they remain
                        // usable after the using block disposes it.
                        GifBitmapDecoder decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                        foreach (BitmapFrame frame in decoder.Frames)
                        {
                            // Each frame is copied and frozen, because only frozen objects can be
                            // passed from this worker thread to the UI thread.
                            BitmapFrame copy = BitmapFrame.Create(frame);
                            copy.Freeze();
                            frames.Add(copy);
                            delays.Add(ReadDelay(frame));
                        }
                    }
                    if (frames.Count == 0)
                    {
                        return;
                    }
                    // Apply runs on the thread that owns the control. Any exception during
                    // decoding is swallowed, which leaves the image blank.
                    Dispatcher.BeginInvoke(new Action(() => Apply(frames, delays)));
                }
                catch
                {
                }
            });
            // A background thread does not keep the process alive if the application exits while
            // decoding is still in progress.
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>读取帧延时（GIF 以 1/100 秒计），读不到时按 100ms。</summary>
        private static int ReadDelay(BitmapFrame frame)
        {
            // GIF delays are stored in hundredths of a second, so a stored 8 becomes 80 ms; a
            // missing, zero or unreadable value gives 100 ms.
            try
            {
                BitmapMetadata metadata = frame.Metadata as BitmapMetadata;
                if (metadata != null)
                {
                    object value = metadata.GetQuery("/grctlext/Delay");
                    if (value != null)
                    {
                        int delay = Convert.ToInt32(value);
                        if (delay > 0)
                        {
                            return delay * 10;
                        }
                    }
                }
            }
            catch
            {
            }
            return 100;
        }

        private void Apply(List<BitmapSource> frames, List<int> delays)
        {
            _frames = frames;
            _delays = delays;
            _index = 0;
            // The first frame is shown immediately, so a single-frame GIF simply displays as a
            // still image.
            Source = _frames[0];
            Start();
        }

        private void Start()
        {
            // The _started flag stops a second timer from being created, and one frame or fewer
            // means there is nothing to animate.
            if (_started || _frames == null || _frames.Count <= 1)
            {
                return;
            }
            _started = true;
            _timer = new DispatcherTimer(DispatcherPriority.Render);
            // Each interval has a lower bound of 20 ms, so a delay stored as 10 ms still plays at
            // 20 ms.
            _timer.Interval = TimeSpan.FromMilliseconds(Math.Max(20, _delays[_index]));
            _timer.Tick += OnTick;
            _timer.Start();
        }

        private void OnTick(object sender, EventArgs e)
        {
            if (_frames == null || _frames.Count == 0)
            {
                return;
            }
            // Wraps back to the start: with 3 frames, index 2 advances to 0.
            _index = (_index + 1) % _frames.Count;
            Source = _frames[_index];
            // The interval is reset to the delay of the frame just shown, so every frame stays on
            // screen for its own duration.
            _timer.Interval = TimeSpan.FromMilliseconds(Math.Max(20, _delays[_index]));
        }

        public void StopAnimation()
        {
            // The Tick handler is detached and the timer dropped, so it no longer references the
            // control; the frame on screen at that moment stays displayed.
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Tick -= OnTick;
                _timer = null;
            }
            _started = false;
        }
    }
}
