/*
 * Reusable in-window confirmation dialog built as a Grid: a translucent full-size overlay with a
 * centred card holding a title, a wrapping message and a cancel/confirm button row. It starts
 * collapsed; Show fills in the texts and makes it visible, and either button collapses it before
 * raising Confirmed or Cancelled. Hide only collapses it and raises neither event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Brabelio.Common.Ui
{
    // 自绘确认对话框（深色圆角 + 遮罩，无系统原生弹窗）。
    // 点按钮后自行收起，并触发 Confirmed/Cancelled。
    public class ConfirmDialog : Grid
    {
        private readonly TextBlock _titleText;
        private readonly TextBlock _messageText;
        private readonly PrimaryButton _confirmButton;
        private readonly GhostButton _cancelButton;

        /// <summary>
        /// Subscriptions persist across shows, so a handler added for one question also fires for
        /// later ones unless it is removed.
        /// </summary>
        public event Action Confirmed;
        public event Action Cancelled;

        public ConfirmDialog()
        {
            Visibility = Visibility.Collapsed;
            // Z-index 900 only ranks it among siblings in the same parent panel, placing it above
            // lower ones such as the title bar ShellWindow sets to 100 when both sit in one panel.
            SetZIndex(this, 900);

            // 遮罩（半透明黑，覆盖全窗）
            Border overlay = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0))
            };
            // Because the overlay has a background it is hit-testable and swallows clicks meant
            // for content underneath; clicking it has no handler, so only the two buttons close
            // the dialog.
            Children.Add(overlay);

            // 对话卡片（深色圆角 + 阴影，居中）
            Border card = new Border
            {
                Width = 420,
                CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(UiKit.FromHex("#1D2129")),
                BorderBrush = new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(26, 22, 26, 20),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Effect = new DropShadowEffect { BlurRadius = 28, ShadowDepth = 6, Opacity = 0.55, Color = Colors.Black }
            };

            StackPanel cardContent = new StackPanel { Orientation = Orientation.Vertical };

            _titleText = UiKit.Text("", 17, Brushes.White, FontWeights.Bold);
            cardContent.Children.Add(_titleText);

            _messageText = UiKit.Text("", 13, new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)));
            _messageText.TextWrapping = TextWrapping.Wrap;
            _messageText.LineHeight = 21;
            _messageText.Margin = new Thickness(0, 12, 0, 0);
            cardContent.Children.Add(_messageText);

            _confirmButton = new PrimaryButton("", 104, 30, false) { Margin = new Thickness(10, 0, 0, 0) };
            // Collapsing before raising the event lets a handler call Show again for a follow-up
            // question without the dialog being hidden right after.
            _confirmButton.Click += (s, e) => { Visibility = Visibility.Collapsed; if (Confirmed != null) Confirmed(); };

            _cancelButton = new GhostButton("", 30, 104);
            _cancelButton.Click += (s, e) => { Visibility = Visibility.Collapsed; if (Cancelled != null) Cancelled(); };

            StackPanel btnRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 22, 0, 0)
            };
            // Cancel is added first, so it sits to the left of the confirm button in the
            // right-aligned row.
            btnRow.Children.Add(_cancelButton);
            btnRow.Children.Add(_confirmButton);
            cardContent.Children.Add(btnRow);

            card.Child = cardContent;
            Children.Add(card);
        }

        // 弹出自绘确认对话框；confirmText/cancelText 为 null 时用默认（确定/取消）
        public void Show(string title, string message, string confirmText, string cancelText)
        {
            _titleText.Text = title ?? "";
            _messageText.Text = message ?? "";
            _confirmButton.SetText(confirmText ?? "确定");
            _cancelButton.SetText(cancelText ?? "取消");
            Visibility = Visibility.Visible;
        }

        public void Hide()
        {
            Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// True only between Show and a button click or Hide.
        /// </summary>
        public bool IsShown => Visibility == Visibility.Visible;
    }
}
