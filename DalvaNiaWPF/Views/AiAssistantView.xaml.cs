/*
 * Runs a chat panel that sends the user's text and any attached images or PDFs to a cloud AI
 * service, then shows each reply as a ChatMessageVM in an observable list. A reply can carry text,
 * questions, action cards or a change proposal. Plain text sent with no attachments is first
 * passed through a cheap intent classifier, and the "recipe" label hands the text to the host
 * window instead of chatting. Action-card buttons carry their message in Tag and drive multi-step
 * flows. One flow scans for gateways, writes a stub and sends a follow-up prompt; the other loads
 * LabElf clients, writes a stub, discovers remote devices, opens a picker and writes a bridge
 * device. Each flow is guarded by that message's ActionUsed flag. Initialize must supply a Cloud
 * before sending, because the send and action-card paths stop with a "not ready" dialog while it
 * is null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DalvaNia.Core.Services;
using DalvaNia.Core.ViewModels;
using DalvaNiaWPF.Localization;
using Microsoft.Win32;
using M_Cloud;
using Newtonsoft.Json.Linq;

namespace DalvaNiaWPF.Views
{
    /// <summary>
    /// AI 助手视图（纯聊天，修改方案以建议形式展示，应用时经校验）。
    /// </summary>
    public partial class AiAssistantView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Set only by Initialize and null until then, which is what the "cloud not ready" checks
        /// below test.
        /// </summary>
        private M_Cloud.Cloud _cloud;
        /// <summary>
        /// Bound to MessageList in the constructor. Every user and assistant entry is rebuilt into
        /// the conversation payload on each send, so removing an item here also removes it from
        /// what the model sees.
        /// </summary>
        private readonly ObservableCollection<ChatMessageVM> _messages = new ObservableCollection<ChatMessageVM>();
        /// <summary>
        /// Files picked but not yet sent, bound to PendingAttachList. SendAsync drains them into
        /// the next user message, and NewChat_Click discards them.
        /// </summary>
        private readonly ObservableCollection<PendingAttachment> _pending = new ObservableCollection<PendingAttachment>();

        public AiAssistantView()
        {
            InitializeComponent();
            // Binding the same collection instances means later Add, Remove and Clear on the
            // fields update both lists without reassigning ItemsSource.
            MessageList.ItemsSource = _messages;
            PendingAttachList.ItemsSource = _pending;
        }

        public void Initialize(M_Cloud.Cloud cloud)
        {
            // May be called again to swap the cloud instance; later calls read the field fresh
            // each time.
            _cloud = cloud;
        }

        // ---------------- 意图分类（cheap / Haiku） ----------------

        /// <summary>
        /// 用 Haiku 把用户输入分到 recipe / config / labelfport / other 四类之一。
        /// 失败 / 超时都返回 "other"，不阻塞主流程。
        /// </summary>
        private async Task<string> ClassifyIntentAsync(string userText)
        {
            if (_cloud == null || string.IsNullOrWhiteSpace(userText)) return "other";

            // The user text is fenced in a code block so it is read as the thing to classify. The
            // prompt asks for exactly one lowercase label from the four listed.
            string prompt =
                "你是一个意图分类器。读完用户的话后，**只输出一个英文小写标签**，绝不解释、绝不加多余字符。\n" +
                "标签集合（必须从中选一个）：\n" +
                "  recipe       — 推荐 / 优化 / 生成 实验参数或配方相关\n" +
                "  config       — 配置网关 / 端口 / 设备 / 编写驱动 相关\n" +
                "  labelfport   — 配置 LabElf Port 进行客户端互联 相关\n" +
                "  other        — 上述都不属于（一般问答 / 闲聊 / 帮助）\n\n" +
                "用户的话：\n```\n" + userText + "\n```\n\n" +
                "输出标签：";

            // A fresh single-turn conversation is built, so classification never sees the chat
            // history held in _messages.
            JArray conv = new JArray();
            conv.Add(new JObject { { "role", "user" }, { "text", prompt } });

            M_Cloud.AIConversationResult r;
            try
            {
                // Uses a fixed profile name and no attachments, independent of the model chosen in
                // ModelCombo. Any exception from the call is turned into "other".
                r = await _cloud.AIstartConversation(conv, "Claude Haiku", "client", null);
            }
            catch { return "other"; }

            // An error string from the service counts as a failure, the same as an exception.
            if (r == null || !string.IsNullOrEmpty(r.Error)) return "other";

            string raw = (r.Text ?? "").Trim().ToLowerInvariant();
            if (raw.Length == 0) return "other";

            // 模型可能吐出 "intent: recipe"、"`recipe`"、"recipe.\n therefore..." 等各种花样 — 都先剥掉。
            int nl = raw.IndexOf('\n');
            // Worked example: "intent: recipe.\nbecause…" is cut to its first line "intent:
            // recipe.", then to "recipe." after the last ASCII or full-width colon, then to
            // "recipe" once the trailing period is trimmed.
            if (nl >= 0) raw = raw.Substring(0, nl).Trim();
            int colon = raw.LastIndexOfAny(new[] { ':', '：' });
            if (colon >= 0) raw = raw.Substring(colon + 1).Trim();
            raw = raw.Trim('.', '。', ',', '，', '`', '"', '\'', ' ');

            // Tag 比较：包含匹配即可（"recipe." 已 trim；处理其它变体冗余但便宜）
            if (raw.IndexOf("recipe", StringComparison.Ordinal) >= 0) return "recipe";
            // The order of checks decides ties: "recipe" wins over everything, and labelfport is
            // tested before config. So "labelfport config" maps to labelfport, not config.
            if (raw.IndexOf("labelfport", StringComparison.Ordinal) >= 0
                || raw.IndexOf("labelf port", StringComparison.Ordinal) >= 0) return "labelfport";
            if (raw.IndexOf("config", StringComparison.Ordinal) >= 0) return "config";
            // Anything unmatched, including a reply that trims down to nothing, falls back to the
            // general chat.
            return "other";
        }

        // ---------------- 输入事件 ----------------

        private async void QuickConfig_Click(object sender, RoutedEventArgs e)
        {
            // The preset prompt goes through the normal send path, so it is intent-classified like
            // typed text unless attachments are pending, in which case they are sent along with
            // it.
            InputBox.Text = DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Quick_ConfigPrompt");

            await SendAsync();
        }

        private async void QuickRecipe_Click(object sender, RoutedEventArgs e)
        {
            // Same as the config button, with the recipe preset; a "recipe" classification here
            // routes straight to the host window.
            InputBox.Text = DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Quick_RecipePrompt");
            await SendAsync();
        }

        private void QuickLabElfPort_Click(object sender, RoutedEventArgs e)
        {
            // 一键入口：渲染一张"选择 LabElf 客户端"的 ActionCard，由用户决定要桥接哪条 peer。
            ChatMessageVM hint = new ChatMessageVM { Role = "assistant" };
            // This card is created locally with no model call. Because its role is "assistant",
            // its text becomes part of the conversation sent on the next turn.
            hint.Text = DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_PickLabElfHint");
            // The action carries only a type and a label. The card's load and pick buttons then
            // run LoadLabElfClients_Click and PickLabElfClient_Click against this same message.
            hint.Actions.Add(new M_Cloud.AIAction { Type = "pick_labelf_client", Label = DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_UseLabElfClient") });
            _messages.Add(hint);
            ScrollToEnd();
        }

        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            await SendAsync();
        }

        private async void InputBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter sends unless Shift is the only modifier held, so Shift+Enter is left to the
            // text box, while Ctrl+Enter still sends. Marking the event handled keeps the Return
            // key from reaching the box.
            if (e.Key == System.Windows.Input.Key.Return
                && System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.Shift)
            {
                e.Handled = true;
                await SendAsync();
            }
        }

        // ---------------- 发送 / 对话 ----------------

        private async Task SendAsync()
        {
            string text = (InputBox.Text ?? "").Trim();
            // Whitespace-only text counts as empty because of the Trim, so there is nothing to
            // send only when both the text and the attachment list are empty.
            if (string.IsNullOrEmpty(text) && _pending.Count == 0) return;
            if (_cloud == null)
            {
                MessageBox.Show(DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Dlg_CloudNotReady"), DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Dlg_Title"));
                return;
            }

            // ---------------- 意图分类：仅"纯文本"分支走（带附件 -> 直接走通用对话，保留旧行为） ----------------
            if (!string.IsNullOrEmpty(text) && _pending.Count == 0)
            {
                // Input is locked during classification, as it is for the main request, so a
                // second message cannot start while the first is being classified.
                SendBtn.IsEnabled = false;
                InputBox.IsEnabled = false;
                ThinkingBubble.Visibility = Visibility.Visible;

                String intent = "other";
                try
                {
                    // ClassifyIntentAsync already maps its own failures to "other"; this catch is
                    // a second guard so any failure falls through to the general chat.
                    intent = await ClassifyIntentAsync(text);
                }
                catch { /* 分类失败兜底走通用对话 */ }

                // Only "recipe" diverts. The config, labelfport and other labels continue below
                // with input still locked, and the later finally block unlocks it.
                if (intent == "recipe")
                {
                    // 解锁按钮准备跳走
                    SendBtn.IsEnabled = true;
                    InputBox.IsEnabled = true;
                    ThinkingBubble.Visibility = Visibility.Collapsed;

                    // The routed text is consumed here and never added to _messages, so the chat
                    // history keeps no trace of it.
                    InputBox.Text = ""; // 清空输入
                    _pending.Clear();

                    // 获取宿主窗口并进行业务跳转
                    MainWindow mainWindow = System.Windows.Window.GetWindow(this) as MainWindow;
                    // If the control is not hosted in a MainWindow the request is dropped, because
                    // the input has already been cleared.
                    if (mainWindow != null)
                    {
                        mainWindow.RouteToAiPanelGenerate(text);
                    }
                    return; // 立即 Return，不再走通用对话
                }
            }

            // 附件消息如果用户只发图片不写字，给一句默认引导
            if (string.IsNullOrEmpty(text) && _pending.Count > 0)
            {
                // An attachments-only message gets a localized default text, so the user turn sent
                // to the model is never empty.
                text = DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_AttachmentOnlyPrompt");
            }

            var userMsg = new ChatMessageVM { Role = "user", Text = text };
            JArray attsToSend = null;
            // Each pending file adds a display label to the user bubble and a JSON part holding
            // its type, media type, Base64 data and filename. attsToSend stays null when there are
            // no files.
            if (_pending.Count > 0)
            {
                attsToSend = new JArray();
                foreach (var p in _pending)
                {
                    userMsg.AttachmentLabels.Add(p.Label);
                    attsToSend.Add(new JObject
                    {
                        { "type", p.Type },
                        { "media_type", p.MediaType },
                        { "data", p.Base64 },
                        { "filename", p.FileName },
                    });
                }
            }
            // The user message is added before the conversation is built, so the new turn is the
            // last entry sent.
            _messages.Add(userMsg);
            InputBox.Text = "";
            _pending.Clear();
            ScrollToEnd();

            // 把当前会话全文回发（text-only；附件不跨回合重传，省 token）
            JArray conversation = new JArray();
            // Local notices, such as the stub-saved messages and the LabElf hint, are sent too
            // because they use the "assistant" role. ChatMessageVM keeps no attachment data, so
            // earlier files are never resent.
            foreach (ChatMessageVM m in _messages)
            {
                // Entries with any other role are left out of the payload.
                if (m.Role != "user" && m.Role != "assistant") continue;
                conversation.Add(new JObject
                {
                    { "role", m.Role },
                    { "text", m.Text ?? "" },
                });
            }

            // The Tag of the selected ComboBoxItem names the profile. With no selection or no Tag,
            // the default profile string is used.
            string profile = (ModelCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "Claude Sonnet";

            SendBtn.IsEnabled = false;
            InputBox.IsEnabled = false;
            ThinkingBubble.Visibility = Visibility.Visible;
            ScrollToEnd();

            M_Cloud.AIConversationResult result;
            try
            {
                // The finally block re-enables input, hides the thinking bubble and refocuses the
                // box whether this call returns or throws.
                result = await _cloud.AIstartConversation(conversation, profile, "client", attsToSend);
            }
            finally
            {
                SendBtn.IsEnabled = true;
                InputBox.IsEnabled = true;
                ThinkingBubble.Visibility = Visibility.Collapsed;
                InputBox.Focus();
            }

            // The reply text prefers the model's text, then the service error, then a localized
            // "empty" string, so a failed call still shows as an assistant bubble and is carried
            // into later turns.
            var reply = new ChatMessageVM
            {
                Role = "assistant",
                Text = !string.IsNullOrEmpty(result.Text)
                    ? result.Text
                    : result.Error ?? DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Empty"),
                Status = result.Status,
            };
            // Questions, actions and any proposal are copied onto the view model. A non-null
            // Proposal is what Apply_Click and ViewDetails_Click require before they act.
            if (result.Questions != null)
                foreach (string q in result.Questions) reply.Questions.Add(q);
            if (result.Actions != null)
                foreach (M_Cloud.AIAction act in result.Actions) reply.Actions.Add(act);
            if (result.Proposal != null) reply.Proposal = result.Proposal;

            _messages.Add(reply);
            ScrollToEnd();
        }

        /// <summary>
        /// AI 回复中的"扫描设备"动作：触发网关发现，
        /// 结果直接填到同一条 ChatMessageVM.ScanResults 里，让 ActionCard 自地渲染下拉。
        /// 用 Tag 携带消息本体，绕开 ItemsControl Repeater 上 sender 不是当前 item 的 WPF 行为。
        /// </summary>
        private async void ScanGateway_Click(object sender, RoutedEventArgs e)
        {
            ChatMessageVM msg = (sender as System.Windows.Controls.Button)?.Tag as ChatMessageVM;
            if (msg == null) return;
            // 一卡一次：卡片已被使用则忽略后续点击。
            if (msg.ActionUsed) return;

            // A rescan starts from an empty list with nothing selected.
            msg.ScanResults.Clear();
            msg.SelectedGateway = null;
            msg.IsScanning = true;
            msg.ScanStatus = DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Scanning");
            // Raise is called explicitly for the derived button states and the status text, so the
            // card reflects the running scan at once.
            msg.Raise(nameof(ChatMessageVM.ScanButtonEnabled));
            msg.Raise(nameof(ChatMessageVM.UseButtonEnabled));
            msg.Raise(nameof(ChatMessageVM.ScanStatus));

            try
            {
                List<YouRenGatewayHelper.GatewayInfo> merged = await YouRenGatewayHelper.DiscoverAsync(3000, "192.168.0.7");

                if (merged == null || merged.Count == 0)
                {
                    msg.ScanStatus = DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_ScanNoResult");
                    // Returning inside try still runs the finally block, which clears IsScanning
                    // and refreshes the card.
                    return;
                }

                foreach (YouRenGatewayHelper.GatewayInfo g in merged)
                {
                    // Display example: IP "A", model "M" and 1 port give "A  (M, 1 port)", while 2
                    // ports give "2 ports". An empty model shows the IP alone.
                    int ports = YouRenGatewayHelper.PortCountFromModel(g.Model);
                    msg.ScanResults.Add(new GatewayOptionVM
                    {
                        IP = g.IP,
                        Model = g.Model,
                        PortCount = ports,
                        DisplayText = string.IsNullOrEmpty(g.Model)
                            ? g.IP
                            : g.IP + "  (" + g.Model + ", " + ports + " port" + (ports == 1 ? "" : "s") + ")",
                    });
                }

                // The first result is preselected so Use can be pressed right away; the list
                // cannot be empty at this point.
                msg.SelectedGateway = msg.ScanResults[0];
                msg.ScanStatus = DalvaNiaWPF.Localization.LocalizationService.Format("Str_Ai_ScanFoundFmt", msg.ScanResults.Count);
            }
            catch (Exception ex)
            {
                // A failed scan is reported only in the card's status text, not in a dialog.
                msg.ScanStatus = DalvaNiaWPF.Localization.LocalizationService.Format("Str_Ai_ScanFailedFmt", ex.Message);
            }
            finally
            {
                msg.IsScanning = false;
                msg.Raise(nameof(ChatMessageVM.ScanButtonEnabled));
                msg.Raise(nameof(ChatMessageVM.UseButtonEnabled));
                msg.Raise(nameof(ChatMessageVM.ScanStatus));
            }
        }

        /// <summary>
        /// AI 回复中的"使用此型号"动作：以当前扫描到的 (IP, Model) 先在本地落一份网关占位文件，
        /// 然后把"基于该文件"的提示发给模型。
        /// </summary>
        private async void UseGateway_Click(object sender, RoutedEventArgs e)
        {
            ChatMessageVM msg = (sender as System.Windows.Controls.Button)?.Tag as ChatMessageVM;
            if (msg == null) return;
            if (msg.ActionUsed) return;

            var opt = msg.SelectedGateway;
            // Without a selection, because no scan has run or the scan found nothing, the click
            // does nothing.
            if (opt == null) return;
            if (_cloud == null)
            {
                MessageBox.Show(DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Dlg_CloudNotReady"), DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Dlg_Title"));
                return;
            }

            // 一卡一次：连续点击"使用此型号"会起并发 SendAsync，导致 _messages 并发写异常。
            msg.ActionUsed = true;
            msg.Raise(nameof(ChatMessageVM.ScanButtonEnabled));
            msg.Raise(nameof(ChatMessageVM.UseButtonEnabled));

            // The stub is written synchronously. Null or a string starting with "Error" means
            // failure; otherwise the string is shown as the stub file in the notice and the prompt
            // below.
            string stubFile = _cloud.ApplyYouRenPortStub(opt.IP, opt.Model, opt.PortCount);
            if (stubFile == null || stubFile.StartsWith("Error", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(stubFile ?? DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Empty"), DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Dlg_ApplyFailedTitle"));
                // On failure the card is unlocked again so the user can retry or rescan.
                msg.ActionUsed = false;
                msg.Raise(nameof(ChatMessageVM.ScanButtonEnabled));
                msg.Raise(nameof(ChatMessageVM.UseButtonEnabled));
                return;
            }

            // 注入一条说明消息，告诉用户后台已经生成了什么
            _messages.Add(new ChatMessageVM
            {
                Role = "assistant",
                Text = DalvaNiaWPF.Localization.LocalizationService.Format("Str_Ai_GatewayStubSavedFmt", stubFile, opt.IP, string.IsNullOrEmpty(opt.Model) ? "-" : opt.Model, opt.PortCount),
            });
            // The notice is an assistant entry, so the model also receives it with the next send.
            ScrollToEnd();

            // 把用户上下文塞到输入框并直接发送 — 模型会读到当前会话全文。
            string promptText;
            // Two prompt formats are used: one with only the IP and stub, and one that also gives
            // the model and port count.
            if (string.IsNullOrEmpty(opt.Model))
            {
                promptText = DalvaNiaWPF.Localization.LocalizationService.Format("Str_Ai_SelectedGatewayIpOnlyWithStubFmt", opt.IP, stubFile);
            }
            else
            {
                promptText = DalvaNiaWPF.Localization.LocalizationService.Format("Str_Ai_SelectedGatewayWithStubFmt", opt.IP, opt.Model, opt.PortCount, stubFile);
            }
            InputBox.Text = promptText;
            // Going through SendAsync means the prompt is intent-classified like typed text, and
            // any attachments pending at this moment are sent with it.
            await SendAsync();
        }

        /// <summary>
        /// ActionCard "加载已连接 LabElf 客户端" 按钮：从工作区目录拿到其他 LabElf 客户端，
        /// 塞进 msg.LabElfTargets 给下拉框。
        /// </summary>
        private async void LoadLabElfClients_Click(object sender, RoutedEventArgs e)
        {
            ChatMessageVM msg = (sender as System.Windows.Controls.Button)?.Tag as ChatMessageVM;
            if (msg == null) return;
            if (msg.ActionUsed) return;

            // This follows the same pattern as the gateway scan: clear the old list, mark the card
            // as loading, and refresh the derived button states and status.
            msg.LabElfTargets.Clear();
            msg.SelectedLabElfTarget = null;
            msg.IsLoadingLabElfTargets = true;
            msg.PickLabElfStatus = DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_LoadingClients");
            msg.Raise(nameof(ChatMessageVM.LoadLabElfButtonEnabled));
            msg.Raise(nameof(ChatMessageVM.PickLabElfButtonEnabled));
            msg.Raise(nameof(ChatMessageVM.PickLabElfStatus));

            try
            {
                // A null workspace is passed as an empty string. Each returned peer string becomes
                // both a dropdown entry and the target later given to ApplyLabElfPortStub.
                List<string> peers = await WorkspaceDirectory.GetOthersAsync(M_Cloud.CloudCore.Workspace ?? "");
                if (peers == null || peers.Count == 0)
                {
                    msg.PickLabElfStatus = DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_NoClientsFound");
                    // The finally block still runs after this return and clears the loading state.
                    return;
                }
                foreach (string p in peers) msg.LabElfTargets.Add(p);
                // The first peer is preselected, so the pick button can be used right away.
                msg.SelectedLabElfTarget = msg.LabElfTargets[0];
                msg.PickLabElfStatus = DalvaNiaWPF.Localization.LocalizationService.Format("Str_Ai_ClientsFoundFmt", msg.LabElfTargets.Count);
            }
            catch (Exception ex)
            {
                // A load failure appears only in the card's status text.
                msg.PickLabElfStatus = DalvaNiaWPF.Localization.LocalizationService.Format("Str_Ai_LoadClientsFailedFmt", ex.Message);
            }
            finally
            {
                msg.IsLoadingLabElfTargets = false;
                msg.Raise(nameof(ChatMessageVM.LoadLabElfButtonEnabled));
                msg.Raise(nameof(ChatMessageVM.PickLabElfButtonEnabled));
                msg.Raise(nameof(ChatMessageVM.PickLabElfStatus));
            }
        }

        /// <summary>
        /// ActionCard "使用此 LabElf 客户端" 按钮：以选中的客户端为目标先落一份占位文件，
        /// 再发现远端设备，由用户选定控件后写入桥接设备。
        /// </summary>
        private async void PickLabElfClient_Click(object sender, RoutedEventArgs e)
        {
            // Any exception from the whole flow would otherwise escape an async void handler; here
            // it is shown as an error dialog with the exception type and message.
            try { await PickLabElfClientInternalAsync(sender); }
            catch (Exception ex)
            {
                MessageBox.Show(Infos.Info.ProductName + " 互联流程异常：" + ex.GetType().Name + "\r\n" + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs the LabElf bridge flow. It locks the card, writes a stub for the chosen target,
        /// shows a placeholder bubble during remote discovery, lets the user pick in a modal
        /// dialog, then writes the bridge device into the stub and reports the result. Only a
        /// failed stub write unlocks the card. After failed or empty discovery, a cancelled dialog,
        /// a failed bridge write or a success, the card stays used.
        /// </summary>
        private async Task PickLabElfClientInternalAsync(object sender)
        {
            ChatMessageVM msg = (sender as System.Windows.Controls.Button)?.Tag as ChatMessageVM;
            if (msg == null) return;
            if (msg.ActionUsed) return;
            string target = msg.SelectedLabElfTarget;
            if (string.IsNullOrWhiteSpace(target)) return;
            if (_cloud == null)
            {
                MessageBox.Show(DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Dlg_CloudNotReady"), DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Dlg_Title"));
                return;
            }

            msg.ActionUsed = true;
            msg.Raise(nameof(ChatMessageVM.LoadLabElfButtonEnabled));
            msg.Raise(nameof(ChatMessageVM.PickLabElfButtonEnabled));

            // Null or a string starting with "Error" means failure; otherwise the string names the
            // stub passed to the dialog and to ApplyLabElfBridgeDevice.
            string stub = _cloud.ApplyLabElfPortStub(target);
            if (stub == null || stub.StartsWith("Error", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(stub ?? DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Empty"), DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Dlg_ApplyFailedTitle"));
                msg.ActionUsed = false;
                msg.Raise(nameof(ChatMessageVM.LoadLabElfButtonEnabled));
                msg.Raise(nameof(ChatMessageVM.PickLabElfButtonEnabled));
                return;
            }

            // 发现请求期间，UI 上放一条 "正在连接…" 临时气泡作为占位提示。
            var thinking = new ChatMessageVM
            {
                Role = "assistant",
                Text = DalvaNiaWPF.Localization.LocalizationService.Format("Str_Le_Discovering", target),
            };
            _messages.Add(thinking);
            ScrollToEnd();

            List<RemoteDeviceInfo> remoteDevices = null;
            string discoveryError = null; // a failed request is told as it failed, not as no devices
            try { remoteDevices = await _cloud.DiscoverRemoteDevicesAsync(target, 5000); }
            catch (Exception ex) { remoteDevices = null; discoveryError = DalvaNiaWPF.Localization.LocalizationService.Format("Str_Ai_ScanFailedFmt", ex.Message); }

            // The placeholder is removed whether discovery returned or threw, since the exception
            // is caught on the line above.
            _messages.Remove(thinking);

            // Failed and empty discovery both end here, and a recorded error message takes
            // precedence over the "no devices" text.
            if (remoteDevices == null || remoteDevices.Count == 0)
            {
                _messages.Add(new ChatMessageVM
                {
                    Role = "assistant",
                    Text = discoveryError ?? DalvaNiaWPF.Localization.LocalizationService.Format("Str_Le_DiscoveryEmpty", target),
                });
                ScrollToEnd();
                return;
            }

            LabElfBridgePickResult pick = LabElfControlPickerDialog.Show(Window.GetWindow(this),
                target, stub, remoteDevices);
            // The dialog is modal and returns null when the user cancels; no message is added in
            // that case.
            if (pick == null) return; // 用户取消

            // 用选择结果（远端设备 / 控件 / 本机设备名 / Class / Group）写入占位文件。
            string resultText = _cloud.ApplyLabElfBridgeDevice(stub, pick.RemoteDevice,
                pick.Controls, pick.LocalDeviceName, pick.Class, pick.Group);
            // The bridge write uses the same null-or-"Error" convention as the stub calls.
            if (resultText == null || resultText.StartsWith("Error", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(resultText ?? DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Empty"), DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Dlg_ApplyFailedTitle"));
                return;
            }

            // Reports the returned text, the number of chosen controls, the remote device and the
            // stub file.
            _messages.Add(new ChatMessageVM
            {
                Role = "assistant",
                Text = DalvaNiaWPF.Localization.LocalizationService.Format("Str_Le_BridgeAppliedFmt", resultText, pick.Controls.Count, pick.RemoteDevice, stub),
            });
            ScrollToEnd();
        }

        // ---------------- 滚动到底部 ----------------

        private void ScrollToEnd()
        {
            // Posted at Background priority so it runs after the layout of newly added bubbles.
            // Scrolling straight after Add could stop short of the new item.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                MessageScroll.ScrollToEnd();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        // ---------------- 附件 ----------------

        private void Attach_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Dlg_AttachTitle"),
                Filter = DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_FileFilter_Attach"),
                Multiselect = true,
            };
            // ShowDialog returns a nullable bool, and anything but true, such as cancel or
            // closing, aborts.
            if (dlg.ShowDialog(System.Windows.Window.GetWindow(this)) != true) return;

            foreach (string file in dlg.FileNames)
            {
                try
                {
                    var fi = new System.IO.FileInfo(file);
                    if (fi.Length > 10 * 1024 * 1024)
                    {
                        MessageBox.Show(DalvaNiaWPF.Localization.LocalizationService.Format("Str_Ai_Dlg_TooLargeFmt", fi.Name), DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Dlg_TooLargeTitle"));
                        // keep going; user can decide
                    }
                    // A file over 10 MB is only warned about above; it is still read whole into
                    // memory here and Base64-encoded, which grows it by about a third.
                    byte[] bytes = System.IO.File.ReadAllBytes(file);
                    string ext = fi.Extension.ToLowerInvariant();
                    string type, mediaType;
                    // The extension is compared in lowercase, so ".PNG" is accepted. Only the
                    // listed types are supported, with ".jpg" and ".jpeg" sharing JPEG. Any other
                    // type gets a dialog and is skipped by continue.
                    switch (ext)
                    {
                        case ".png":  type = "image"; mediaType = "image/png"; break;
                        case ".gif":  type = "image"; mediaType = "image/gif"; break;
                        case ".webp": type = "image"; mediaType = "image/webp"; break;
                        case ".jpg":
                        case ".jpeg": type = "image"; mediaType = "image/jpeg"; break;
                        case ".pdf":  type = "document"; mediaType = "application/pdf"; break;
                        default:
                            MessageBox.Show(DalvaNiaWPF.Localization.LocalizationService.Format("Str_Ai_Dlg_UnsupportedFmt", ext), DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Dlg_AttachmentTitle"));
                            continue;
                    }
                    // Label example: a 2,560-byte "a.pdf" gives "📄 a.pdf (2 KB)". The size uses
                    // integer division, so files under 1,024 bytes show 0 KB.
                    _pending.Add(new PendingAttachment
                    {
                        FileName  = fi.Name,
                        Type      = type,
                        MediaType = mediaType,
                        Base64    = Convert.ToBase64String(bytes),
                        Label     = string.Format("{0} {1} ({2} KB)", type == "document" ? "📄" : "🖼", fi.Name, fi.Length / 1024),
                    });
                }
                catch (Exception ex)
                {
                    // A read or encoding failure skips only that file, and the loop goes on with
                    // the rest.
                    MessageBox.Show(DalvaNiaWPF.Localization.LocalizationService.Format("Str_Ai_Dlg_AttachFailedFmt", ex.Message), DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Dlg_AttachmentTitle"));
                }
            }
        }

        private void RemoveAttach_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the attachment itself, so exactly that pending entry is
            // removed.
            PendingAttachment p = (sender as System.Windows.Controls.Button)?.Tag as PendingAttachment;
            if (p != null) _pending.Remove(p);
        }

        // ---------------- Apply / 详情 ----------------

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            ChatMessageVM msg = (sender as System.Windows.Controls.Button)?.Tag as ChatMessageVM;
            if (msg == null || msg.Proposal == null) return;

            // Applied is set only after ApplyProposal succeeds, so this handler applies a given
            // message's proposal at most once.
            if (msg.Applied)
            {
                MessageBox.Show(DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Dlg_AlreadyApplied"), DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Dlg_ApplyTitle"));
                return;
            }

            // —— 端口连接态门控 ——
            // 端口打开时拒绝应用并提示先关端口。
            MainViewModel appliedMvm = DataContext as MainViewModel;
            // When DataContext is not a MainViewModel, the open-ports check is skipped.
            if (appliedMvm != null && appliedMvm.PortsOpen)
            {
                MessageBox.Show(DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Dlg_PortsOpenBody"), DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Dlg_PortsOpenTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 弹一个简短确认框，显示方案摘要。
            string summaryLine = string.IsNullOrEmpty(msg.Proposal.Summary)
                ? DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_NoSummary")
                : msg.Proposal.Summary;
            var ans = MessageBox.Show(
                DalvaNiaWPF.Localization.LocalizationService.Format("Str_Ai_Dlg_ApplyConfirmFmt", summaryLine),
                DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Dlg_ApplyProposalTitle"),
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question);
            if (ans != MessageBoxResult.OK) return;

            // An empty or null result means success. Any other string is an error to show, and
            // Applied stays false so the user can try again.
            string err = _cloud.ApplyProposal(msg.Proposal);
            if (string.IsNullOrEmpty(err))
            {
                msg.Applied = true;
                msg.AppliedState = DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Applied");
                msg.Raise(nameof(ChatMessageVM.AppliedState));
            }
            else
            {
                MessageBox.Show(err, DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Dlg_ApplyFailedTitle"));
            }
        }

        private void ViewDetails_Click(object sender, RoutedEventArgs e)
        {
            ChatMessageVM msg = (sender as System.Windows.Controls.Button)?.Tag as ChatMessageVM;
            if (msg == null || msg.Proposal == null) return;

            // Builds plain text in a fixed order: the summary, the configuration when present,
            // each Python driver's device and code, and then the recipe's ToString output.
            var sb = new StringBuilder();
            sb.AppendLine(DalvaNiaWPF.Localization.LocalizationService.Format("Str_Ai_SummaryFmt", msg.Proposal.Summary));
            sb.AppendLine();
            if (!string.IsNullOrEmpty(msg.Proposal.Configuration))
            {
                sb.AppendLine(DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_SectionConfig"));
                sb.AppendLine(msg.Proposal.Configuration);
                sb.AppendLine();
            }
            foreach (AIProposalPyDriver d in msg.Proposal.PyDrivers)
            {
                sb.AppendLine(DalvaNiaWPF.Localization.LocalizationService.Format("Str_Ai_SectionPyDriverFmt", d.Device));
                sb.AppendLine(d.Code);
                sb.AppendLine();
            }
            if (msg.Proposal.Recipe != null)
            {
                sb.AppendLine(DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_SectionRecipe"));
                sb.AppendLine(msg.Proposal.Recipe.ToString());
            }

            // A modal window owned by the host, holding a read-only, non-wrapping monospace box
            // with scrollbars so driver code keeps its layout.
            var wnd = new Window
            {
                Title = DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Dlg_ProposalDetails"),
                Owner = System.Windows.Window.GetWindow(this),
                Width = 720,
                Height = 520,
                Content = new System.Windows.Controls.TextBox
                {
                    Text = sb.ToString(),
                    IsReadOnly = true,
                    TextWrapping = System.Windows.TextWrapping.NoWrap,
                    VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                    FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                },
            };
            wnd.ShowDialog();
        }

        private void NewChat_Click(object sender, RoutedEventArgs e)
        {
            // A chat holding only the welcome bubble is reset without asking; confirmation is
            // needed once there is more than one message.
            if (_messages.Count > 1)
            {
                if (MessageBox.Show(DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Dlg_NewChatConfirm"),
                    DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_Dlg_NewChatTitle"),
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                    return;
            }
            // Pending attachments are discarded too. The new welcome is an assistant entry, so it
            // is part of the next conversation payload.
            _messages.Clear();
            _pending.Clear();
            _messages.Add(new ChatMessageVM { Role = "assistant", Text = DalvaNiaWPF.Localization.LocalizationService.Get("Str_Ai_NewChatWelcome") });
        }
    }
}
