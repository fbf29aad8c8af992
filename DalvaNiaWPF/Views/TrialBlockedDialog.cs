/*
 * Builds a modal blocking dialog in code, with a reason-specific description, a support link, a
 * status line and Reverify/Exit buttons. Reverify reads the stored cloud name, group key and group
 * code from the registry, asks CloudCore to validate them, and sorts the reply into verified,
 * workspace-limit or failed. A failure shows its message and re-enables the buttons for another
 * try, while the other two outcomes close the dialog. Show blocks on ShowDialog and returns the
 * result that the button handlers captured, which defaults to Exit.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using M_Cloud;
using DalvaNiaWPF.Localization;

namespace DalvaNiaWPF.Views
{
    /// <summary>
    /// 试用/开发许可被阻断时弹出的全屏式提醒对话框：
    ///   - 试用过期 / 离线不同步超 7 天 / 设备私钥与后端登记不符 → 三者都需要"重新验证"
    ///   - 提供 [重新验证] / [退出软件] 两个按钮
    /// 视觉风格与欢迎页保持一致（浅绿类调色板）。
    /// </summary>
    public static class TrialBlockedDialog
    {
        /// <summary>
        /// Registry key from which reverification reads the Cloud, GroupKey and GroupCode values.
        /// </summary>
        private const string CloudRegistryPath = @"SOFTWARE\PelsaTor\CloudCore";

        /// <summary>
        /// 弹出对话框并阻塞等结果。
        /// 返回 Verified=用户重新校验成功、Exit=退出软件。
        /// </summary>
        public static TrialBlockedResult Show(Window owner, TrialBlockReason reason)
        {
            // The heading and description are resolved from the block reason before any UI is
            // built, and the heading always equals the window title.
            BuildText(reason, out var heading, out var desc);

            // Fixed 520x320 window that cannot be resized; with a null owner it is centred on the
            // screen rather than on the owner.
            var dlg = new Window
            {
                Title = LocalizationService.Get("Str_Trial_BlockTitle"),
                Width = 520,
                Height = 320,
                Owner = owner,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                Background = GreenBg
            };

            var root = new Grid
            {
                Margin = new Thickness(28, 24, 28, 20)
            };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 标题
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 说明
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 联系售后
            // This star row takes all leftover height and holds the status text, so the button bar
            // stays pinned to the bottom.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // 间距
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 按钮条

            // 标题
            var tbHeading = new TextBlock
            {
                Text = heading,
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                Foreground = GreenTitle,
                Margin = new Thickness(0, 0, 0, 10),
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetRow(tbHeading, 0);
            root.Children.Add(tbHeading);

            // 描述
            var tbDesc = new TextBlock
            {
                Text = desc,
                FontSize = 13,
                Foreground = GreenSubtitle,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14)
            };
            Grid.SetRow(tbDesc, 1);
            root.Children.Add(tbDesc);

            // 联系售后超链
            var tbContact = new TextBlock
            {
                Margin = new Thickness(0, 0, 0, 6)
            };
            var hyperlink = new Hyperlink(new Run(LocalizationService.Get("Str_Wel_TrialContactSupport")))
            {
                Foreground = GreenTitle
            };
            // The link opens no URL; it only shows an informational message box owned by this
            // dialog.
            hyperlink.Click += (_, __) =>
            {
                MessageBox.Show(
                    dlg,
                    LocalizationService.Get("Str_Wel_TrialContactSupportMsg"),
                    LocalizationService.Get("Str_Wel_TrialContactSupportTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            };
            tbContact.Inlines.Add(hyperlink);
            Grid.SetRow(tbContact, 2);
            root.Children.Add(tbContact);

            // 反馈/状态区
            var statusText = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0)
            };
            // Stays empty until Reverify is clicked, then shows progress, success in green, or the
            // failure message in red.
            Grid.SetRow(statusText, 3);
            root.Children.Add(statusText);

            // 按钮
            var btnBar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            // IsDefault lets the Enter key trigger reverification.
            var btnReverify = new Button
            {
                Content = LocalizationService.Get("Str_Trial_Btn_Reverify"),
                MinWidth = 110,
                Height = 32,
                Margin = new Thickness(0, 0, 8, 0),
                FontWeight = FontWeights.SemiBold,
                Background = Emerald,
                Foreground = Brushes.White,
                BorderBrush = Emerald,
                Padding = new Thickness(14, 4, 14, 4),
                Cursor = System.Windows.Input.Cursors.Hand,
                IsDefault = true
            };
            // IsCancel makes the Esc key fire this button's Click, so Esc counts as Exit.
            var btnExit = new Button
            {
                Content = LocalizationService.Get("Str_Trial_Btn_Exit"),
                MinWidth = 90,
                Height = 32,
                IsCancel = true
            };
            btnBar.Children.Add(btnReverify);
            btnBar.Children.Add(btnExit);
            Grid.SetRow(btnBar, 4);
            root.Children.Add(btnBar);

            dlg.Content = root;

            // Exit is the fallback value, so closing the window from its title bar also returns
            // Exit.
            TrialBlockedResult result = TrialBlockedResult.Exit;

            btnReverify.Click += async (_, __) =>
            {
                // Both buttons are disabled while the request runs, so a second click cannot start
                // a parallel verification.
                btnReverify.IsEnabled = false;
                btnExit.IsEnabled = false;
                statusText.Foreground = GreenSubtitle;
                statusText.Text = LocalizationService.Get("Str_Trial_Verifying");

                // ConfigureAwait(true) resumes on the UI thread, which the following control
                // updates and the DialogResult assignment require.
                var outcome = await TryReverifyAsync().ConfigureAwait(true);
                switch (outcome.code)
                {
                    case ReverifyOutcome.Verified:
                        result = TrialBlockedResult.Verified;
                        statusText.Foreground = Brushes.SeaGreen;
                        statusText.Text = LocalizationService.Get("Str_Trial_VerifyOk");
                        // Assigning DialogResult on a window opened with ShowDialog closes it and
                        // lets Show return.
                        dlg.DialogResult = true;
                        break;
                    // No status text is set here because the dialog closes at once.
                    case ReverifyOutcome.WorkspaceLimit:
                        // 工作区已达上限：直接关闭对话框，由调用方处理更换工作区
                        result = TrialBlockedResult.NeedsWorkspaceChange;
                        dlg.DialogResult = true;
                        break;
                    // Failed or any other code leaves the dialog open, shows the message (empty if
                    // null), and re-enables both buttons for a retry.
                    default:
                        statusText.Foreground = Brushes.Crimson;
                        statusText.Text = outcome.message ?? "";
                        btnReverify.IsEnabled = true;
                        btnExit.IsEnabled = true;
                        break;
                }
            };
            // Closes the dialog with DialogResult false, and Show then returns Exit.
            btnExit.Click += (_, __) =>
            {
                result = TrialBlockedResult.Exit;
                dlg.DialogResult = false;
            };

            // 阻塞等待。owner=null 时仍然弹出独立窗口。
            dlg.ShowDialog();
            // Returns the last value a handler assigned: Verified, NeedsWorkspaceChange, or the
            // default Exit.
            return result;
        }

        private static void BuildText(TrialBlockReason reason, out string heading, out string desc)
        {
            heading = LocalizationService.Get("Str_Trial_BlockTitle");
            switch (reason)
            {
                case TrialBlockReason.Expired:
                    desc = LocalizationService.Get("Str_Trial_Block_Expired");
                    break;
                case TrialBlockReason.OfflineTooLong:
                    // The offline text is formatted with the fixed day count 7.
                    desc = LocalizationService.Format("Str_Trial_Block_OfflineTooLong", 7);
                    break;
                // PrivateKeyMismatch and any reason not listed share the generic reverify text.
                case TrialBlockReason.PrivateKeyMismatch:
                default:
                    desc = LocalizationService.Get("Str_Trial_Block_Reverify");
                    break;
            }
        }

        /// <summary>
        /// Static brushes, shared by every dialog this class creates.
        /// </summary>
        private static readonly Brush GreenBg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF6, 0xFB, 0xF5));
        private static readonly Brush GreenTitle = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1B, 0x5E, 0x20));
        private static readonly Brush GreenSubtitle = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x6B, 0x7A, 0x55));
        private static readonly Brush Emerald = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x66, 0xBB, 0x6A));

        /// <summary>
        /// Classifies a reverify attempt; only Verified and WorkspaceLimit close the dialog.
        /// </summary>
        private enum ReverifyOutcome { Verified, WorkspaceLimit, Failed }

        /// <summary>
        /// Returns a code plus a user-facing message, and the message is null only on success.
        /// </summary>
        private static async System.Threading.Tasks.Task<(ReverifyOutcome code, string message)> TryReverifyAsync()
        {
            string cloud, groupKey, groupCode;
            try
            {
                // Null registry values become empty strings, and all three values are trimmed
                // before they are checked.
                cloud = (BasicTool.RegistryForm.GetValue(CloudRegistryPath, "Cloud") ?? "").Trim();
                groupKey = (BasicTool.RegistryForm.GetValue(CloudRegistryPath, "GroupKey") ?? "").Trim();
                groupCode = (BasicTool.RegistryForm.GetValue(CloudRegistryPath, "GroupCode") ?? "").Trim();
            }
            catch
            {
                // Any exception while reading the registry is reported the same way as missing
                // credentials.
                return (ReverifyOutcome.Failed, LocalizationService.Get("Str_Trial_VerifyNoCreds"));
            }
            // Both the group key and the group code are required, but the cloud name is optional.
            if (string.IsNullOrEmpty(groupKey) || string.IsNullOrEmpty(groupCode))
            {
                return (ReverifyOutcome.Failed, LocalizationService.Get("Str_Trial_VerifyNoCreds"));
            }
            if (string.IsNullOrEmpty(cloud))
            {
                // An empty cloud name falls back to this fixed default.
                cloud = "Azure(East-US)";
            }
            string body;
            try
            {
                // Exceptions from the validation call are not rethrown; their Message becomes the
                // failure text.
                body = await CloudCore.ValidateGroupCodeAsync(cloud, groupKey, groupCode).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                return (ReverifyOutcome.Failed, ex.Message);
            }
            // Succeeds only when the whole trimmed body is "true" in any letter case, so " TRUE\n"
            // passes but "true;" does not. This check runs before the limit-marker check.
            if (!string.IsNullOrEmpty(body) && body.Trim().Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                return (ReverifyOutcome.Verified, null);
            }
            // 设备超过 2 个工作区 → 后端返回 TrialWorkspaceLimit 标记
            if (!string.IsNullOrEmpty(body) &&
                body.IndexOf("TrialWorkspaceLimit", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The marker may appear anywhere in the body, and the match ignores case, so a
                // JSON error that contains trialworkspacelimit also lands here.
                return (ReverifyOutcome.WorkspaceLimit,
                        LocalizationService.Get("Str_Wel_Err_TrialWorkspaceLimit"));
            }
            // Any other reply, including an empty body, is passed unchanged to
            // WelcomeFlow.TranslateValidateError to produce the shown message.
            return (ReverifyOutcome.Failed, WelcomeFlow.TranslateValidateError(body));
        }
    }
}
