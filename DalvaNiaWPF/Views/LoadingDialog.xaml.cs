/*
 * Shows a modal waiting window over an owner while asynchronous work runs on the UI dispatcher,
 * then hands back the work's result. RunAsync<T> starts the work from the window's Loaded event,
 * blocks in ShowDialog until the window closes, brings the owner back to the front and then awaits
 * a TaskCompletionSource. Completion, failure and cancellation all try to complete that source,
 * and whichever comes first wins. Cancelling yields default(T) but does not stop the work.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading.Tasks;
using MahApps.Metro.Controls;
using DalvaNiaWPF.Localization;

namespace DalvaNiaWPF.Views
{
    /// <summary>
    /// 加载弹窗（等待旋转 + 可选文字 + 取消按钮）
    /// 静态方法 RunAsync 用于在 UI 线程显示弹窗、后台执行异步工作
    /// </summary>
    public partial class LoadingDialog : MetroWindow
    {
        // 取消回调
        private Action _onCancel;

        private LoadingDialog(string message)
        {
            InitializeComponent();
            if (!string.IsNullOrEmpty(message))
                MessageText.Text = message;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // 当在 XAML 中含 CancelButton 时触发取消
            CancelAndClose();
        }

        /// <summary>
        /// Closing by any route, including the close after the work finishes, invokes _onCancel.
        /// Once the work has completed the source, TrySetResult does nothing, so only an early
        /// close yields default.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // 作为保险：点击窗口关闭按钮也触发取消
            try { _onCancel?.Invoke(); } catch { }
            base.OnClosing(e);
        }

        private void CancelAndClose()
        {
            try { _onCancel?.Invoke(); } catch { }
            try { this.Close(); } catch { }
        }

        /// <summary>
        /// 在打开弹窗时执行异步工作并返回Task。
        /// 当加载弹窗关闭后，调用者窗口会被置顶并激活，确保用户可见。
        /// </summary>
        public static Task RunAsync(Window owner, Func<Task> work, string message = null)
        {
            // Wraps the work so it takes the generic path; a cancel completes without error, just
            // as success does.
            return RunAsync<bool>(owner, async () =>
            {
                await work();
                return true;
            }, message);
        }

        /// <summary>
        /// 在打开弹窗时执行异步工作并返回结果。
        /// </summary>
        public static async Task<T> RunAsync<T>(Window owner, Func<Task<T>> work, string message = null)
        {
            if (work == null) return default(T);

            // Fallback：如果没有 owner 或 owner 尚未加载，直接顺序执行
            if (owner == null || !owner.IsVisible)
            {
                // Without a visible owner no window is shown, so the work runs inline and its
                // exceptions reach the caller directly.
                return await work();
            }

            var dlg = new LoadingDialog(message ?? LocalizationService.Get("Str_Loading_Text")) { Owner = owner };
            var tcs = new TaskCompletionSource<T>();

            // 当用户关闭/取消时以默认值结束等待
            dlg._onCancel = () =>
            {
                tcs.TrySetResult(default(T));
            };

            RoutedEventHandler onLoaded = null;
            // Removes itself so the work starts only once, after the window is on screen.
            onLoaded = (s, e) =>
            {
                dlg.Loaded -= onLoaded;
                // 确保在UI线程开始异步工作
                dlg.Dispatcher.BeginInvoke(new Action(async () =>
                {
                    try
                    {
                        tcs.TrySetResult(await work());
                    }
                    catch (Exception ex)
                    {
                        // The failure is rethrown to the caller by the final await, after the
                        // window has closed.
                        tcs.TrySetException(ex);
                    }
                    finally
                    {
                        try
                        {
                            // 仅在弹窗仍然可见时才关闭它
                            if (dlg.IsVisible)
                                dlg.Close();
                        }
                        catch { }
                    }
                }));
            };

            dlg.Loaded += onLoaded;

            // 在这一步阻塞直到加载弹窗关闭
            dlg.ShowDialog();

            // 弹窗关闭后，确保调用者窗口可见并获得焦点
            try
            {
                // Making the owner topmost for a moment brings it to the front; its previous
                // setting is then restored.
                if (owner != null && owner.IsVisible)
                {
                    if (owner.WindowState == WindowState.Minimized)
                        owner.WindowState = WindowState.Normal;

                    var prevTopmost = owner.Topmost;
                    owner.Topmost = true;
                    owner.Activate();
                    owner.Topmost = prevTopmost;
                }
            }
            catch { }

            return await tcs.Task;
        }
    }
}
