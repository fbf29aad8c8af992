/*
 * Builds the program's start-up dialogs entirely in code: a welcome chooser, trial registration, a
 * feature tour, a new-workspace form and a group-key prompt. Each one is shown modally with
 * ShowDialog and returns only what the user picked or entered. Server round-trips are passed in as
 * delegates that return raw response strings. The OK handlers run those delegates off the UI
 * thread, show progress on a status line, and turn failure text into messages through
 * TranslateTrialError or TranslateValidateError. Group credentials are read from and written to
 * one registry key, with the access code stored as its MD5Encrypt16 hash, and SkeletonLab writes a
 * minimal .lab zip whose config.xml layout is the one PeekWorkspaceAndId reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml;
using DalvaNiaWPF.Localization;

namespace DalvaNiaWPF.Views
{
    /// <summary>
    /// Modal welcome, trial-registration, new-workspace and group-key dialogs, built in code.
    /// Each dialog returns its result; the caller acts on it afterwards.
    /// </summary>
    public static class WelcomeFlow
    {
        // Registry key that holds the cloud group credentials.
        const string CloudRegistryPath = "SOFTWARE\\PelsaTor\\CloudCore";

        /// <summary>
        /// Show the welcome dialog. The options depend on the local state:
        ///   - "Start trial"  is hidden if a GroupKey is already stored in the registry
        ///   - "AI assistant" and "New workspace" are always present
        ///   - "Open existing" always present
        ///   - "Reopen last" is shown only when a group is bound and the last file still exists
        /// </summary>
        public static WelcomeChoice ShowWelcome(Window owner)
        {
            // The last opened workspace path comes from configuration. A missing value becomes an
            // empty string, and the path only counts when the file still exists on disk.
            string lastFile   = (BasicTool.ConfigInfo.GetConfigValue("InfoFilePath") ?? "").Trim();
            bool   hasLastFile = !string.IsNullOrEmpty(lastFile) && System.IO.File.Exists(lastFile);
            // TryReadCloudRegistry yields an empty string for a missing value and null when the
            // read throws; IsNullOrEmpty treats both as no bound group.
            string regKey      = TryReadCloudRegistry("GroupKey");
            bool   hasGroup    = !string.IsNullOrEmpty(regKey);
            bool   offerTrial  = !hasGroup;     // trial only if no group bound on this machine
            bool   offerOpen   = true;          // user can always pick an existing file
            bool   offerLast   = hasGroup && hasLastFile;   // cloud-bound + has a workspace

            // Only the conditional cards are counted, because the AI and new-workspace cards are
            // covered by the 360 base height. Example: with no group bound, trial plus open gives
            // 2 options and a height of 520; a bound group whose last file is gone leaves only
            // open, giving 440.
            int optionsCount = (offerLast ? 1 : 0) + (offerTrial ? 1 : 0) + (offerOpen ? 1 : 0);
            double height    = 360 + optionsCount * 80;

            // Without an owner the dialog centres on the screen, stays topmost and shows in the
            // taskbar; with an owner it centres on that window instead.
            Window dlg = new Window
            {
                Title             = LocalizationService.Get("Str_Wel_WindowTitle"),
                Width             = 520,
                Height            = height,
                Owner             = owner,
                WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
                ResizeMode        = ResizeMode.NoResize,
                Background        = GreenBg,
                Topmost           = owner == null,
                ShowInTaskbar     = true,
            };

            // Four rows: title, subtitle, a star row that takes the remaining height for the
            // option cards, and the exit row at the bottom.
            Grid root = new Grid { Margin = new Thickness(24) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });     // title
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });     // subtitle
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });     // close

            root.Children.Add(WithGridRow(new TextBlock
            {
                Text       = LocalizationService.Get("Str_Wel_Heading"),
                FontSize   = 22,
                FontWeight = FontWeights.SemiBold,
                Foreground = GreenTitle,
                Margin     = new Thickness(0, 0, 0, 6),
            }, 0));
            root.Children.Add(WithGridRow(new TextBlock
            {
                Text       = LocalizationService.Get("Str_Wel_Subtitle"),
                FontSize   = 13,
                Foreground = GreenSubtitle,
                Margin     = new Thickness(0, 0, 0, 16),
            }, 1));

            // Choice cards.
            StackPanel optStack = new StackPanel { Orientation = Orientation.Vertical };

            // Each optional card variable stays null when its card is not offered, and the Click
            // wiring further down checks for null before subscribing.
            Button trialBtn = null;
            if (offerTrial)
            {
                trialBtn = MakeOptionButton(
                    LocalizationService.Get("Str_Wel_Opt_TrialTitle"),
                    LocalizationService.Get("Str_Wel_Opt_TrialDesc"));
                optStack.Children.Add(trialBtn);
            }

            // These two cards are added unconditionally, after the trial card when present, so the
            // visual order is trial, AI, new, open, last.
            Button aiBtn   = MakeOptionButton(
                LocalizationService.Get("Str_Wel_Opt_AiTitle"),
                LocalizationService.Get("Str_Wel_Opt_AiDesc"));
            Button newBtn  = MakeOptionButton(
                LocalizationService.Get("Str_Wel_Opt_NewTitle"),
                LocalizationService.Get("Str_Wel_Opt_NewDesc"));
            optStack.Children.Add(aiBtn);
            optStack.Children.Add(newBtn);

            Button openBtn = null;
            if (offerOpen)
            {
                openBtn = MakeOptionButton(
                    LocalizationService.Get("Str_Wel_Opt_OpenTitle"),
                    LocalizationService.Get("Str_Wel_Opt_OpenDesc"));
                optStack.Children.Add(openBtn);
            }

            Button lastBtn = null;
            if (offerLast)
            {
                // Recent workspace card with the file name and full path as the subtitle.
                string lastName = System.IO.Path.GetFileName(lastFile);
                // The subtitle joins the bare file name and the full path with full-width spaces
                // around a dash, so the user sees both which file and where it lives.
                lastBtn = MakeOptionButton(
                    LocalizationService.Get("Str_Wel_Opt_LastTitle"),
                    lastName + "　—　" + lastFile);
                optStack.Children.Add(lastBtn);
            }
            root.Children.Add(WithGridRow(optStack, 2));

            // LastChildFill is false so the exit button, docked right, keeps its 90-pixel width
            // instead of stretching across the row.
            DockPanel closeRow = new DockPanel
            {
                LastChildFill = false,
                Margin        = new Thickness(0, 16, 0, 0),
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            // This button is not marked IsCancel, so only its own Click handler below acts on it.
            Button cancelBtn = new Button
            {
                Content = LocalizationService.Get("Str_Wel_Exit"),
                Width   = 90,
                Height  = 30,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            DockPanel.SetDock(cancelBtn, Dock.Right);
            closeRow.Children.Add(cancelBtn);

            root.Children.Add(WithGridRow(closeRow, 3));
            dlg.Content = root;

            // The handlers below close over this local. It stays Cancelled when the window is
            // closed from the title bar, because no handler runs then.
            WelcomeChoice choice = WelcomeChoice.Cancelled;

            // Each handler stores the choice before setting DialogResult, because assigning
            // DialogResult on a modal window closes it and lets ShowDialog return.
            aiBtn.Click   += (_, __) => { choice = WelcomeChoice.AIAssistant;     dlg.DialogResult = true; };
            newBtn.Click  += (_, __) => { choice = WelcomeChoice.NewEmpty;        dlg.DialogResult = true; };
            if (openBtn != null)
                openBtn.Click += (_, __) => { choice = WelcomeChoice.OpenExisting;   dlg.DialogResult = true; };
            if (lastBtn != null)
                lastBtn.Click += (_, __) => { choice = WelcomeChoice.OpenLastClosed; dlg.DialogResult = true; };
            if (trialBtn != null)
                trialBtn.Click += (_, __) => { choice = WelcomeChoice.StartTrial;    dlg.DialogResult = true; };
            // Exit sets DialogResult to false, which also closes the window; the caller sees
            // Cancelled either way.
            cancelBtn.Click += (_, __) => { choice = WelcomeChoice.Cancelled; dlg.DialogResult = false; };

            // Blocks until one of the handlers sets DialogResult or the user closes the window,
            // then returns whatever choice was captured.
            dlg.ShowDialog();

            return choice;
        }

        /// <summary>
        /// Inline trial-registration modal: name, email, organisation, group key and code,
        /// workspace name and save path. Calls <paramref name="registerAsync"/> and parses its
        /// JSON reply.
        /// </summary>
        public static TrialRegisterOutcome ShowTrialRegister(
            Window owner,
            Func<TrialRegisterResult, System.Threading.Tasks.Task<string>> registerAsync,
            string defaultWorkspace = "TrialWorkspace")
        {
            // Unlike the welcome dialog, this window is neither topmost nor shown in the taskbar
            // when it has no owner; it only centres on the screen.
            Window dlg = new Window
            {
                Title = LocalizationService.Get("Str_Wel_TrialTitle"),
                Width = 600,
                Height = 580,
                Owner = owner,
                WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Background = System.Windows.Media.Brushes.White,
            };

            // Three columns: a 120-pixel label column, a stretching input column, and an
            // auto-width column that only the browse button uses.
            Grid grid = new Grid { Margin = new Thickness(24) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The thirteen auto rows hold, in order: heading, subtitle, name, email, organisation,
            // group key, key hint, group code, code hint, workspace, save path, status line and
            // buttons (rows 0 to 12). Row 13 is the star filler.
            for (int i = 0; i < 13; i++)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // r is the running row index. Each block places its controls at r and then increments
            // it, so inserting a field shifts every later row and needs another RowDefinition
            // above.
            int r = 0;

            grid.Children.Add(Cell(new TextBlock
            {
                Text = LocalizationService.Get("Str_Wel_TrialHeading"),
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 4),
            }, r, 0, 3));
            r++;
            grid.Children.Add(Cell(new TextBlock
            {
                Text = LocalizationService.Get("Str_Wel_TrialSubtitle"),
                FontSize = 12,
                Foreground = SubtitleText,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12),
            }, r, 0, 3));
            r++;

            // Name
            grid.Children.Add(Cell(Label(LocalizationService.Get("Str_Wel_Name")), r, 0));
            // TextBox here is the local factory method further down, which gives every form box
            // the same padding, margin and height.
            var tbName = TextBox("");
            grid.Children.Add(Cell(tbName, r, 1, 2));
            r++;

            // Email — ASCII only
            grid.Children.Add(Cell(Label(LocalizationService.Get("Str_Wel_Email")), r, 0));
            var tbEmail = TextBox("");
            // The email box accepts only printable ASCII, both when typed and when pasted.
            AttachAsciiOnly(tbEmail);
            grid.Children.Add(Cell(tbEmail, r, 1, 2));
            r++;

            // Org
            grid.Children.Add(Cell(Label(LocalizationService.Get("Str_Wel_Org")), r, 0));
            var tbOrg = TextBox("");
            grid.Children.Add(Cell(tbOrg, r, 1, 2));
            r++;

            grid.Children.Add(Cell(Label(LocalizationService.Get("Str_Wel_GroupKey")), r, 0));
            var tbKey = TextBox("");
            // The key box limits length and characters while the user types; the full pattern is
            // still checked again when OK is clicked.
            AttachGroupKeyFilter(tbKey);
            grid.Children.Add(Cell(tbKey, r, 1, 2));
            r++;

            // The hint sits under the key box in the input columns and leaves the label column
            // empty.
            grid.Children.Add(Cell(BuildGroupKeyHint(), r, 1, 2));
            r++;

            grid.Children.Add(Cell(Label(LocalizationService.Get("Str_Wel_GroupCode")), r, 0));
            var tbCode = TextBox("");
            // The access code takes any printable ASCII, spaces included, which matters because
            // the OK handler uses it untrimmed.
            AttachAsciiOnly(tbCode);
            grid.Children.Add(Cell(tbCode, r, 1, 2));
            r++;

            grid.Children.Add(Cell(new TextBlock
            {
                Text = LocalizationService.Get("Str_Wel_GroupCodeHint"),
                FontSize = 11,
                Foreground = SubtitleText,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6),
            }, r, 1, 2));
            r++;

            // Workspace + Save-to.
            grid.Children.Add(Cell(Label(LocalizationService.Get("Str_Wel_WorkspaceName")), r, 0));
            // The workspace box starts with defaultWorkspace. Its TextChanged handler is attached
            // later, so this initial text triggers no path update.
            var tbWs = TextBox(defaultWorkspace);
            grid.Children.Add(Cell(tbWs, r, 1, 2));
            r++;

            grid.Children.Add(Cell(Label(LocalizationService.Get("Str_Wel_SaveTo")), r, 0));
            // The default save folder is a PelsaTor folder under the user's Personal (Documents)
            // folder, and the initial path is defaultWorkspace plus .lab inside it.
            string defaultDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PelsaTor");
            string defaultPath = System.IO.Path.Combine(defaultDir, defaultWorkspace + ".lab");
            var tbPath = TextBox(defaultPath);
            // The path box spans only column 1, so the browse button fits in column 2 of the same
            // row.
            grid.Children.Add(Cell(tbPath, r, 1, 1));
            var trialBrowse = new Button { Content = "...", Width = 32, Height = 24, Margin = new Thickness(4, 0, 0, 0) };
            grid.Children.Add(Cell(trialBrowse, r, 2, 1));
            r++;

            // Auto-sync the path's filename to whatever the user types for workspace name,
            // as long as they haven't manually navigated the path elsewhere.
            tbWs.TextChanged += (_, __) =>
            {
                // The directory part decides whether the path is still the default one. If
                // GetDirectoryName throws on malformed text, dirPart stays empty and the path is
                // left alone, unless the box itself is empty.
                string cur = tbPath.Text ?? "";
                string dirPart = "";
                try { dirPart = System.IO.Path.GetDirectoryName(cur) ?? ""; } catch { }
                // Update the path only if it still lives in the default dir; otherwise the
                // user has explicitly browsed elsewhere and we should not stomp them.
                if (string.Equals(dirPart, defaultDir, StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrEmpty(cur))
                {
                    // Invalid file-name characters become underscores, and an empty result falls
                    // back to 'Workspace'. Example: typing 'Run:1' sets the path to the default
                    // folder plus 'Run_1.lab'.
                    string safe = SafeFilenamePart(tbWs.Text);
                    tbPath.Text = System.IO.Path.Combine(defaultDir,
                        (string.IsNullOrEmpty(safe) ? "Workspace" : safe) + ".lab");
                }
            };

            trialBrowse.Click += (_, __) =>
            {
                // The save dialog opens on the current file name and its folder, falling back to
                // the default folder when no folder can be derived. A path chosen elsewhere also
                // stops the auto-sync above, because its folder no longer matches defaultDir.
                var d = new Microsoft.Win32.SaveFileDialog
                {
                    Title = LocalizationService.Get("Str_Wel_SaveAsTitle"),
                    Filter = LocalizationService.Get("Str_Wel_FileFilter"),
                    FileName = System.IO.Path.GetFileName(tbPath.Text ?? defaultPath),
                    InitialDirectory = SafeDir(tbPath.Text) ?? defaultDir,
                    AddExtension = true,
                };
                // ShowDialog returns a nullable bool; GetValueOrDefault turns a cancelled or
                // closed dialog into false, which leaves the path unchanged.
                if (d.ShowDialog(dlg).GetValueOrDefault()) tbPath.Text = d.FileName;
            };

            // Error / status line (also used during async registerAsync) + Register/Cancel
            TextBlock errText = new TextBlock
            {
                Foreground = System.Windows.Media.Brushes.Crimson,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
            };
            // The same line shows validation errors in crimson and the registering status in gray.
            // The OK handler resets its colour before each use.
            grid.Children.Add(Cell(errText, r, 0, 3));
            r++;

            StackPanel btnRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            // IsDefault lets Enter trigger OK, and IsCancel lets Esc close the dialog with a false
            // result, which leaves outcome null.
            Button btnOK     = new Button { Content = LocalizationService.Get("Str_Wel_OK"),     Width = 90, Height = 28, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
            Button btnCancel = new Button { Content = LocalizationService.Get("Str_Wel_Cancel"), Width = 90, Height = 28, IsCancel  = true };
            btnRow.Children.Add(btnOK);
            btnRow.Children.Add(btnCancel);
            grid.Children.Add(Cell(btnRow, r, 0, 3));

            dlg.Content = grid;

            // Stays null unless the OK handler succeeds, so a cancelled or closed dialog returns
            // null to the caller.
            TrialRegisterOutcome outcome = null;
            // A group key is a letter followed by 2 to 31 letters, digits, underscores or hyphens,
            // so 3 to 32 characters in all. Example: 'ab' and '1abc' fail, while 'lab-01' passes.
            var groupKeyRegex = new System.Text.RegularExpressions.Regex(@"^[A-Za-z][A-Za-z0-9_\-]{2,31}$");
            var emailRegex    = new System.Text.RegularExpressions.Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

            // The handler is async so the dialog stays responsive while the server call runs.
            // Fields are checked top to bottom, and the first error found is shown before the
            // handler returns.
            btnOK.Click += async (_, __) =>
            {
                // Every field except the access code is trimmed before it is checked.
                string name = (tbName.Text ?? "").Trim();
                string email = (tbEmail.Text ?? "").Trim();
                string org = (tbOrg.Text ?? "").Trim();
                string key = (tbKey.Text ?? "").Trim();
                string code = tbCode.Text ?? "";     // 不 trim：访问密码原样使用
                string ws  = (tbWs.Text  ?? "").Trim();
                string path = (tbPath.Text ?? "").Trim();

                errText.Foreground = System.Windows.Media.Brushes.Crimson;
                if (string.IsNullOrEmpty(name))               { errText.Text = LocalizationService.Get("Str_Wel_Err_NameEmpty"); return; }
                if (string.IsNullOrEmpty(email))              { errText.Text = LocalizationService.Get("Str_Wel_Err_EmailEmpty"); return; }
                if (!emailRegex.IsMatch(email))               { errText.Text = LocalizationService.Get("Str_Wel_Err_EmailInvalid"); return; }
                if (string.IsNullOrEmpty(org))                { errText.Text = LocalizationService.Get("Str_Wel_Err_OrgEmpty"); return; }
                if (!groupKeyRegex.IsMatch(key))              { errText.Text = LocalizationService.Get("Str_Wel_Err_GroupKeyInvalid"); return; }
                // The access-code strength rule lives in the shared Encryption helper. Its message
                // is the same one TranslateTrialError shows for a WeakGroupCode server reply.
                if (!BasicTool.Encryption.IsValidGroupCode(code))
                                                              { errText.Text = LocalizationService.Get("Str_Wel_Err_GroupCodeWeak"); return; }

                // Checks the workspace name and path, and may create the target folder as a side
                // effect even though the form has not been accepted yet.
                string wsErr = ValidateWorkspacePath(ws, path);
                if (wsErr != null) { errText.Text = wsErr; return; }

                var form = new TrialRegisterResult
                {
                    GroupKey = key, GroupCodeRaw = code, Name = name, Email = email,
                    Org = org, Workspace = ws, FilePath = path,
                };

                // With no registration delegate, the form is accepted locally, with zero trial
                // days and no server response.
                if (registerAsync == null)
                {
                    // No registration step configured. Return success immediately.
                    outcome = new TrialRegisterOutcome { Form = form, Success = true, TrialDays = 0, ServerResponse = null };
                    dlg.DialogResult = true;
                    return;
                }

                // Both buttons are disabled while the call runs, so a second click cannot start
                // another registration. They are re-enabled only on failure, since success closes
                // the window.
                btnOK.IsEnabled = false; btnCancel.IsEnabled = false;
                errText.Foreground = System.Windows.Media.Brushes.Gray;
                errText.Text = LocalizationService.Get("Str_Wel_Registering");
                string resp;
                try
                {
                    // The delegate is started on a pool thread and awaited with
                    // ConfigureAwait(true), so the code below resumes on the UI thread, where it
                    // may touch the controls.
                    resp = await System.Threading.Tasks.Task.Run(() => registerAsync(form)).ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    // A thrown exception becomes an 'Error: ' response, so it follows the same
                    // failure path as an error string from the server.
                    resp = "Error: " + ex.Message;
                }

                bool ok = false; int days = 0; long expiryUnix = 0;
                // Any response containing 'Error' (case-sensitive) counts as a failure and is not
                // parsed; any other non-empty response must be JSON.
                if (!string.IsNullOrEmpty(resp) && resp.IndexOf("Error", StringComparison.Ordinal) < 0)
                {
                    try
                    {
                        // Missing fields fall back to false, 0 and 0 through the JToken defaults.
                        // A parse or conversion exception also leaves all three at their defaults,
                        // which means failure.
                        var jo = Newtonsoft.Json.Linq.JObject.Parse(resp);
                        ok         = (bool)(jo["ok"]            ?? (Newtonsoft.Json.Linq.JToken)false);
                        days       = (int) (jo["TrialDays"]     ?? (Newtonsoft.Json.Linq.JToken)0);
                        expiryUnix = (long)(jo["ExpiryUnix"]    ?? (Newtonsoft.Json.Linq.JToken)0L);
                    }
                    catch { /* leave defaults */ }
                }

                // Success depends only on the server's ok flag. TrialDays and ExpiryUnix are
                // passed through as received, and the raw response is kept for the caller.
                if (ok)
                {
                    outcome = new TrialRegisterOutcome
                    {
                        Form = form, Success = true, TrialDays = days, ExpiryUnix = expiryUnix, ServerResponse = resp,
                    };
                    dlg.DialogResult = true;
                }
                else
                {
                    errText.Foreground = System.Windows.Media.Brushes.Crimson;
                    // TranslateTrialError picks a message for a known code found in the raw
                    // response, or else quotes the response inside the generic failure text.
                    errText.Text = TranslateTrialError(resp);
                    btnOK.IsEnabled = true; btnCancel.IsEnabled = true;

                    // Field-specific focus so the user lands on the broken input.
                    if (resp != null && resp.IndexOf("GroupKeyTaken", StringComparison.OrdinalIgnoreCase) >= 0)
                        { tbKey.Focus(); tbKey.SelectAll(); }
                    else if (resp != null && resp.IndexOf("EmailTaken", StringComparison.OrdinalIgnoreCase) >= 0)
                        { tbEmail.Focus(); tbEmail.SelectAll(); }
                }
            };

            // Focus starts on the name box, the first input field of the form.
            tbName.Focus();
            dlg.ShowDialog();
            // Null when the dialog was cancelled; otherwise the outcome the OK handler built.
            return outcome;
        }

        /// <summary>
        /// Onboarding modal: heading, subtitle and six feature cards in a 3 × 2 grid.
        /// A single GetStarted button dismisses it.
        /// </summary>
        public static void ShowFeatureIntro(Window owner)
        {
            // The intro window produces no result; the call just blocks until the user dismisses
            // it.
            Window dlg = new Window
            {
                Title = LocalizationService.Get("Str_Wel_Intro_WindowTitle"),
                Width = 760,
                Height = 600,
                Owner = owner,
                WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Background = GreenBg,
            };

            // Same four-row layout as the welcome dialog: heading, subtitle, a star body for the
            // card grid, and a bottom button row.
            Grid root = new Grid { Margin = new Thickness(28, 24, 28, 20) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });    // greeting
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });    // subtitle
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // body
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });    // close button

            root.Children.Add(WithGridRow(new TextBlock
            {
                Text       = LocalizationService.Get("Str_Wel_Intro_Heading"),
                FontSize   = 24,
                FontWeight = FontWeights.SemiBold,
                Foreground = GreenTitle,
                Margin     = new Thickness(0, 0, 0, 6),
            }, 0));
            root.Children.Add(WithGridRow(new TextBlock
            {
                Text       = LocalizationService.Get("Str_Wel_Intro_Subtitle"),
                FontSize   = 13,
                Foreground = GreenSubtitle,
                TextWrapping = TextWrapping.Wrap,
                Margin     = new Thickness(0, 0, 0, 18),
            }, 1));

            // Six value cards in a 3-per-row × 2-row uniform grid.
            System.Windows.Controls.Primitives.UniformGrid cardGrid = new System.Windows.Controls.Primitives.UniformGrid
            {
                Rows = 2, Columns = 3,
            };
            // UniformGrid fills its cells row by row in the order children are added, so the first
            // three cards form the top row and the last three the bottom row, all cells the same
            // size.
            cardGrid.Children.Add(MakeFeatureCard(
                icon:     "✦",
                titleKey: "Str_Wel_Intro_AiConfigTitle",
                descKey:  "Str_Wel_Intro_AiConfigDesc"));
            cardGrid.Children.Add(MakeFeatureCard(
                icon:     "⌨",
                titleKey: "Str_Wel_Intro_AiDriverTitle",
                descKey:  "Str_Wel_Intro_AiDriverDesc"));
            cardGrid.Children.Add(MakeFeatureCard(
                icon:     "⏱",
                titleKey: "Str_Wel_Intro_RecipeTitle",
                descKey:  "Str_Wel_Intro_RecipeDesc"));
            cardGrid.Children.Add(MakeFeatureCard(
                icon:     "📓",
                titleKey: "Str_Wel_Intro_OneNoteTitle",
                descKey:  "Str_Wel_Intro_OneNoteDesc"));
            cardGrid.Children.Add(MakeFeatureCard(
                icon:     "🔗",
                titleKey: "Str_Wel_Intro_PelsaTorPortTitle",
                descKey:  "Str_Wel_Intro_PelsaTorPortDesc"));
            cardGrid.Children.Add(MakeFeatureCard(
                icon:     "🌐",
                titleKey: "Str_Wel_Intro_RemoteTitle",
                descKey:  "Str_Wel_Intro_RemoteDesc"));

            root.Children.Add(WithGridRow(cardGrid, 2));

            DockPanel closeRow = new DockPanel
            {
                LastChildFill = false,
                Margin = new Thickness(0, 16, 0, 0),
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            // This button keeps the standard Button template and only sets brushes and sizing;
            // IsDefault lets Enter dismiss the tour.
            Button btnOk = new Button
            {
                Content = LocalizationService.Get("Str_Wel_Intro_GetStarted"),
                MinWidth = 140,
                Height = 34,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Background = OptionBorderHi,
                Foreground = System.Windows.Media.Brushes.White,
                BorderBrush = OptionBorderHi,
                Padding = new Thickness(16, 4, 16, 4),
                Cursor = System.Windows.Input.Cursors.Hand,
                IsDefault = true,
            };
            DockPanel.SetDock(btnOk, Dock.Right);
            closeRow.Children.Add(btnOk);

            root.Children.Add(WithGridRow(closeRow, 3));

            dlg.Content = root;

            // Setting DialogResult closes the window. Closing from the title bar ends the tour the
            // same way, since the method returns nothing.
            btnOk.Click += (_, __) => { dlg.DialogResult = true; };

            dlg.ShowDialog();
        }

        /// <summary>
        /// Builds one card: the icon string as a large glyph, then the localized title and
        /// description looked up from the given resource keys.
        /// </summary>
        private static UIElement MakeFeatureCard(string icon, string titleKey, string descKey)
        {
            Border card = new Border
            {
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = OptionBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(6),
                Padding = new Thickness(14, 12, 14, 12),
            };

            StackPanel stack = new StackPanel { Orientation = Orientation.Vertical };
            stack.Children.Add(new TextBlock
            {
                Text = icon,
                FontSize = 22,
                Margin = new Thickness(0, 0, 0, 6),
            });
            stack.Children.Add(new TextBlock
            {
                Text = LocalizationService.Get(titleKey),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = GreenTitle,
                Margin = new Thickness(0, 0, 0, 4),
                TextWrapping = TextWrapping.Wrap,
            });
            stack.Children.Add(new TextBlock
            {
                Text = LocalizationService.Get(descKey),
                FontSize = 11,
                Foreground = SubtitleText,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 16,
            });
            card.Child = stack;
            return card;
        }

        /// <summary>
        /// Map a raw trial-registration response to a user-facing message. Anything not
        /// recognised is shown verbatim inside the generic failure message.
        /// </summary>
        public static string TranslateTrialError(string serverMsg)
        {
            // A null or empty reply yields the generic failure message with an empty detail.
            if (string.IsNullOrEmpty(serverMsg))
                return LocalizationService.Format("Str_Wel_Err_TrialFailedFmt", new object[] { "" });
            // Checks run in this order, case-insensitive, and the first substring found wins. For
            // example, 'Error: unknown request' maps to the server-too-old message.
            if (serverMsg.IndexOf("Unknown Type",   StringComparison.OrdinalIgnoreCase) >= 0
                || serverMsg.IndexOf("Error: unknown", StringComparison.OrdinalIgnoreCase) >= 0)
                return LocalizationService.Get("Str_Wel_Err_ServerTooOld");
            if (serverMsg.IndexOf("WeakGroupCode",  StringComparison.OrdinalIgnoreCase) >= 0)
                return LocalizationService.Get("Str_Wel_Err_GroupCodeWeak");
            if (serverMsg.IndexOf("BadGroupKey",    StringComparison.OrdinalIgnoreCase) >= 0)
                return LocalizationService.Get("Str_Wel_Err_GroupKeyInvalid");
            // GroupKeyTaken and EmailTaken are the same codes the trial OK handler uses to move
            // focus to the key or email box.
            if (serverMsg.IndexOf("GroupKeyTaken",  StringComparison.OrdinalIgnoreCase) >= 0)
                return LocalizationService.Get("Str_Wel_Err_GroupKeyTaken");
            if (serverMsg.IndexOf("EmailTaken",     StringComparison.OrdinalIgnoreCase) >= 0)
                return LocalizationService.Get("Str_Wel_Err_EmailTaken");
            if (serverMsg.IndexOf("BadEmail",       StringComparison.OrdinalIgnoreCase) >= 0)
                return LocalizationService.Get("Str_Wel_Err_EmailInvalid");
            if (serverMsg.IndexOf("OrgEmpty",       StringComparison.OrdinalIgnoreCase) >= 0)
                return LocalizationService.Get("Str_Wel_Err_OrgEmpty");
            if (serverMsg.IndexOf("NameEmpty",      StringComparison.OrdinalIgnoreCase) >= 0)
                return LocalizationService.Get("Str_Wel_Err_NameEmpty");
            if (serverMsg.IndexOf("TooManyRequests",StringComparison.OrdinalIgnoreCase) >= 0)
                return LocalizationService.Get("Str_Wel_Err_TooManyRequests");
            if (serverMsg.IndexOf("TrialExpired",   StringComparison.OrdinalIgnoreCase) >= 0)
                return LocalizationService.Get("Str_Wel_Err_TrialExpired");
            // Unrecognised replies, including 'Error: ' texts built from caught exceptions, are
            // shown verbatim inside the generic message.
            return LocalizationService.Format("Str_Wel_Err_TrialFailedFmt", new object[] { serverMsg });
        }

        /// <summary>
        /// Common (workspace name + lab file path) validator. Returns an error message
        /// or null if the pair is OK. Creates the target directory if missing.
        /// </summary>
        private static string ValidateWorkspacePath(string ws, string path)
        {
            // Rules are checked in order, and the first failure's message is returned: empty name,
            // invalid file-name characters in the name, empty path, folder creation, then an
            // existing file.
            if (string.IsNullOrEmpty(ws)) return LocalizationService.Get("Str_Wel_Err_WsEmpty");
            char[] invalid = System.IO.Path.GetInvalidFileNameChars();
            // The error lists the invalid characters separated by spaces, leaving out control
            // characters below 0x20, which could not be displayed.
            if (ws.IndexOfAny(invalid) >= 0)
                return LocalizationService.Format("Str_Wel_Err_WsInvalidFmt",
                    new object[] { string.Join(" ", invalid.Where(c => c >= 0x20).Select(c => c.ToString())) });
            if (string.IsNullOrEmpty(path))  return LocalizationService.Get("Str_Wel_Err_PathEmpty");
            // The target folder is created here, before the existence check, so a rejected file
            // still leaves the folder behind. A bare file name with no folder part skips creation.
            // A path that GetDirectoryName cannot parse is reported through the same create-folder
            // message.
            try
            {
                string dir = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);
            }
            catch (Exception ex) { return LocalizationService.Format("Str_Wel_Err_CreateDirFmt", new object[] { ex.Message }); }
            // An existing file is never overwritten from these forms; the user must pick another
            // name or path.
            if (System.IO.File.Exists(path))
                return LocalizationService.Format("Str_Wel_Err_FileExistsFmt", new object[] { path });
            return null;
        }

        /// <summary>
        /// Replace characters that are invalid in file names with '_' for the path pre-fill.
        /// </summary>
        private static string SafeFilenamePart(string s)
        {
            // Null or empty input yields an empty string, which both auto-sync handlers replace
            // with 'Workspace'.
            if (string.IsNullOrEmpty(s)) return "";
            char[] invalid = System.IO.Path.GetInvalidFileNameChars();
            var sb = new System.Text.StringBuilder();
            // Each invalid character is replaced one for one, and then the result is trimmed.
            // Example: ' a/b ' becomes 'a_b'.
            foreach (char c in s) sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Read the workspace name from a <c>.lab</c> archive or plain <c>.xml</c> workspace file.
        /// </summary>
        /// <returns>Workspace name, or null if unreadable.</returns>
        public static string PeekWorkspace(string path)
        {
            // Returns only the name part, which is null for a missing, unreadable or unrecognised
            // file.
            return PeekWorkspaceAndId(path).Item1;
        }

        /// <summary>
        /// Read both the workspace NAME (Item1) and the workspace unique ID (Item2) from
        /// SysInfo/Info: the name from <c>workspace</c> or <c>client_name</c>, the ID from
        /// <c>_workspace</c>. For <c>.lab</c> files the <c>config.xml</c> entry of the zip is read.
        /// </summary>
        public static (string Name, string ID) PeekWorkspaceAndId(string path)
        {
            // A null, empty or missing path returns (null, null) without opening anything.
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return (null, null);
            // Any exception, such as a corrupt zip or malformed XML, is swallowed and reported as
            // (null, null).
            try
            {
                var doc = new System.Xml.XmlDocument();
                // The extension alone picks the format. A .lab file is opened as a zip and only
                // its config.xml entry is loaded; any other file is loaded directly as XML.
                if (path.EndsWith(".lab", StringComparison.OrdinalIgnoreCase))
                {
                    using (var fs = System.IO.File.OpenRead(path))
                    using (var archive = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Read))
                    {
                        var entry = archive.GetEntry("config.xml");
                        // A zip with no config.xml entry is treated as unreadable rather than as
                        // an error.
                        if (entry == null) return (null, null);
                        using (Stream s = entry.Open()) doc.Load(s);
                    }
                }
                else
                {
                    doc.Load(path);
                }
                // The path is relative to the document, so the root must be SysInfo with an Info
                // child, which is the layout SkeletonLab.CreateAt writes.
                XmlNode infoNode = doc.SelectSingleNode("SysInfo/Info");
                if (infoNode == null) return (null, null);
                string name = null, id = null;
                // Scans the direct child elements in document order. The first non-empty workspace
                // or client_name element sets the name, the first non-empty _workspace sets the
                // ID, and later matches are ignored.
                foreach (XmlNode ch in infoNode.ChildNodes)
                {
                    if (ch.NodeType != XmlNodeType.Element) continue;
                    if (name == null &&
                        (string.Equals(ch.Name, "workspace",   StringComparison.OrdinalIgnoreCase)
                         || string.Equals(ch.Name, "client_name", StringComparison.OrdinalIgnoreCase)))
                    {
                        string t = ch.InnerText?.Trim();
                        if (!string.IsNullOrEmpty(t)) name = t;
                    }
                    if (id == null && string.Equals(ch.Name, "_workspace", StringComparison.OrdinalIgnoreCase))
                    {
                        string t = ch.InnerText?.Trim();
                        if (!string.IsNullOrEmpty(t)) id = t;
                    }
                    // Stops early once both values are found.
                    if (name != null && id != null) break;
                }
                // Either part may be null when its element is absent or blank.
                return (name, id);
            }
            catch { return (null, null); }
        }

        // ------------------------------------------------------------------
        //  Form layout helpers
        // ------------------------------------------------------------------

        private static UIElement Cell(UIElement el, int row, int col, int colSpan = 1)
        {
            // Sets the Grid row and column on the element and returns it, so it can be added
            // inline. The span is set only when above 1, since 1 is the Grid default.
            Grid.SetRow(el, row);
            Grid.SetColumn(el, col);
            if (colSpan > 1) Grid.SetColumnSpan(el, colSpan);
            return el;
        }

        /// <summary>
        /// Label for the left column, centred vertically, with a right gap before its input.
        /// </summary>
        private static TextBlock Label(string text)
        {
            return new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 8, 6) };
        }

        /// <summary>
        /// Factory for the fixed-height form text box; a null initial text becomes empty.
        /// </summary>
        private static TextBox TextBox(string text)
        {
            return new TextBox
            {
                Text = text ?? "",
                Padding = new Thickness(4, 2, 4, 2),
                Margin = new Thickness(0, 4, 0, 4),
                Height = 26,
            };
        }

        /// <summary>
        /// Printable ASCII from space (0x20) to tilde (0x7E). Tabs, newlines and all non-ASCII
        /// characters fail.
        /// </summary>
        private static bool IsAsciiVisible(char c)   => c >= 0x20 && c <= 0x7E;
        private static bool IsAsciiLetter(char c)    => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
        /// <summary>
        /// The characters allowed anywhere in a group key, the same set as the tail class of the
        /// key regex.
        /// </summary>
        private static bool IsGroupKeyChar(char c)   => IsAsciiLetter(c) || (c >= '0' && c <= '9') || c == '_' || c == '-';

        private static void AttachAsciiOnly(TextBox tb)
        {
            // Turning off the input method makes the box take direct keyboard characters instead
            // of IME composition, so each character reaches the PreviewTextInput check below.
            System.Windows.Input.InputMethod.SetIsInputMethodEnabled(tb, false);
            // Rejects the whole incoming chunk if any character is outside printable ASCII;
            // setting Handled keeps the text from being inserted.
            tb.PreviewTextInput += (s, e) =>
            {
                string t = e.Text;
                for (int i = 0; i < t.Length; i++)
                {
                    if (!IsAsciiVisible(t[i])) { e.Handled = true; return; }
                }
            };
            // Pasting does not raise PreviewTextInput, so a separate pasting handler filters
            // clipboard text.
            DataObject.AddPastingHandler(tb, OnAsciiPaste);
        }

        private static void OnAsciiPaste(object sender, DataObjectPastingEventArgs e)
        {
            // A paste that offers no Unicode text, even after conversion, is cancelled entirely.
            if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true)) { e.CancelCommand(); return; }
            string pasted = (string)e.SourceDataObject.GetData(DataFormats.UnicodeText) ?? "";
            string filtered = new string(pasted.Where(IsAsciiVisible).ToArray());
            // The data object is replaced only when filtering removed something. Example: pasting
            // 'ab', a tab, then 'c' inserts 'abc'.
            if (filtered != pasted)
            {
                DataObject newData = new DataObject();
                newData.SetData(DataFormats.UnicodeText, filtered);
                e.DataObject = newData;
            }
        }

        /// <summary>
        /// Group key field: ASCII identifier (letters/digits/_/-), at most 32 characters.
        /// Rejects a non-letter at the start of the field to match the pattern
        /// ^[A-Za-z][A-Za-z0-9_-]{2,31}$.
        /// </summary>
        private static void AttachGroupKeyFilter(TextBox tb)
        {
            // 32 is the maximum length the key regex allows.
            tb.MaxLength = 32;
            System.Windows.Input.InputMethod.SetIsInputMethodEnabled(tb, false);
            // Typed text is rejected if any character is outside the key set, or if it would land
            // at the start of the field and does not begin with a letter.
            tb.PreviewTextInput += (s, e) =>
            {
                if (string.IsNullOrEmpty(e.Text)) return;
                string t = e.Text;
                for (int i = 0; i < t.Length; i++)
                {
                    if (!IsGroupKeyChar(t[i])) { e.Handled = true; return; }
                }
                // Block typing a non-letter at the FIRST position.
                var box = (TextBox)s;
                // This check covers only typing at position 0; the regex on OK is what enforces
                // the full pattern.
                if (box.SelectionStart == 0 && !IsAsciiLetter(e.Text[0]))
                {
                    e.Handled = true;
                    return;
                }
            };
            // Pasted text gets the same key rules through its own handler.
            DataObject.AddPastingHandler(tb, OnGroupKeyPaste);
        }

        private static void OnGroupKeyPaste(object sender, DataObjectPastingEventArgs e)
        {
            if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true)) { e.CancelCommand(); return; }
            string pasted = (string)e.SourceDataObject.GetData(DataFormats.UnicodeText) ?? "";
            // Filtering order: drop characters outside the key set, strip leading non-letters when
            // pasting at position 0, then cut to 32. Example: pasting ' 9-ab_c!' at the start
            // inserts 'ab_c'.
            string filtered = new string(pasted.Where(IsGroupKeyChar).ToArray());
            var box = sender as TextBox;
            if (box != null && box.SelectionStart == 0)
            {
                // Strip leading non-letter chars when pasting at the start of the field.
                int start = 0;
                while (start < filtered.Length && !IsAsciiLetter(filtered[start])) start++;
                if (start > 0) filtered = filtered.Substring(start);
            }
            // The cut to 32 considers only the pasted text, not what is already in the box;
            // MaxLength above still bounds the final length.
            if (filtered.Length > 32) filtered = filtered.Substring(0, 32);
            if (filtered != pasted)
            {
                DataObject newData = new DataObject();
                newData.SetData(DataFormats.UnicodeText, filtered);
                e.DataObject = newData;
            }
        }

        /// <summary>
        /// Shared hint shown next to every group-key entry field.
        /// </summary>
        private static UIElement BuildGroupKeyHint()
        {
            // A new TextBlock is built on each call because a WPF element can have only one
            // parent, and this hint appears in several dialogs.
            return new TextBlock
            {
                Text = LocalizationService.Get("Str_Wel_GroupKeyHint"),
                FontSize = 11,
                Foreground = SubtitleText,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6),
            };
        }

        /// <summary>
        /// Folder part of a path, for the save dialog's InitialDirectory. Null for empty input or
        /// when the path cannot be parsed, so callers fall back to the default folder.
        /// </summary>
        private static string SafeDir(string p)
        {
            try { return string.IsNullOrEmpty(p) ? null : System.IO.Path.GetDirectoryName(p); }
            catch { return null; }
        }

        /// <summary>
        /// Palette brushes shared by every dialog here; GreenSubtitle and SubtitleText hold the
        /// same colour.
        /// </summary>
        private static readonly Brush GreenBg     = new SolidColorBrush(Color.FromRgb(246, 251, 245));
        private static readonly Brush GreenTitle  = new SolidColorBrush(Color.FromRgb( 27,  94,  32));
        private static readonly Brush GreenSubtitle = new SolidColorBrush(Color.FromRgb(107, 122,  85));
        private static readonly Brush OptionBorder = new SolidColorBrush(Color.FromRgb(200, 230, 201));
        private static readonly Brush OptionBorderHi = new SolidColorBrush(Color.FromRgb(102, 187, 106));
        private static readonly Brush OptionHoverBg  = new SolidColorBrush(Color.FromRgb(232, 245, 233));
        private static readonly Brush OptionPressBg  = new SolidColorBrush(Color.FromRgb(200, 230, 201));
        private static readonly Brush SubtitleText    = new SolidColorBrush(Color.FromRgb(107, 122,  85));

        /// <summary>
        /// ControlTemplate for welcome option buttons: rounded border with fixed hover
        /// (#E8F5E9 / #66BB6A) and pressed (#C8E6C9 / #2E7D32) colours set directly as setters.
        /// </summary>
        private static readonly ControlTemplate OptionButtonTemplate =
            (ControlTemplate)XamlReader.Parse(
                "<ControlTemplate TargetType='Button'\n" +
                "      xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>\n" +
                "    <Border Name='Bd'\n" +
                "            Background='{TemplateBinding Background}'\n" +
                "            BorderBrush='{TemplateBinding BorderBrush}'\n" +
                "            BorderThickness='1' CornerRadius='4'\n" +
                "            Padding='{TemplateBinding Padding}'\n" +
                "            SnapsToDevicePixels='True'>\n" +
                "        <ContentPresenter HorizontalAlignment='Left' VerticalAlignment='Center'/>\n" +
                "    </Border>\n" +
                "    <ControlTemplate.Triggers>\n" +
                "        <Trigger Property='IsMouseOver' Value='True'>\n" +
                "            <Setter TargetName='Bd' Property='Background' Value='#E8F5E9'/>\n" +
                "            <Setter TargetName='Bd' Property='BorderBrush' Value='#66BB6A'/>\n" +
                "        </Trigger>\n" +
                "        <Trigger Property='IsPressed' Value='True'>\n" +
                "            <Setter TargetName='Bd' Property='Background' Value='#C8E6C9'/>\n" +
                "            <Setter TargetName='Bd' Property='BorderBrush' Value='#2E7D32'/>\n" +
                "        </Trigger>\n" +
                "    </ControlTemplate.Triggers>\n" +
                "</ControlTemplate>");

        /// <summary>
        /// Build a welcome option card as a flat styled Button: big title on top, small grey
        /// subtitle below. Click handling wired by the caller via Button.Click.
        /// </summary>
        private static Button MakeOptionButton(string title, string subtitle)
        {
            // The title and subtitle stack inside the card. The subtitle wraps, so a long path on
            // the last-workspace card stays within the card's width.
            StackPanel stack = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(2) };
            stack.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = GreenTitle,
                Margin = new Thickness(0, 0, 0, 2),
            });
            stack.Children.Add(new TextBlock
            {
                Text = subtitle,
                FontSize = 11,
                Foreground = SubtitleText,
                TextWrapping = TextWrapping.Wrap,
            });

            // The shared template replaces the standard button chrome. Background, BorderBrush and
            // Padding flow into its Border through TemplateBinding, and its triggers swap the
            // colours on hover and press.
            return new Button
            {
                Content                 = stack,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background              = System.Windows.Media.Brushes.White,
                BorderBrush             = OptionBorder,
                Template                = OptionButtonTemplate,
                Padding                 = new Thickness(14, 10, 14, 10),
                Margin                  = new Thickness(0, 0, 0, 8),
                Cursor                  = System.Windows.Input.Cursors.Hand,
            };
        }

        /// <summary>
        /// Row-only counterpart of Cell, used by the single-column welcome and intro layouts.
        /// </summary>
        private static UIElement WithGridRow(UIElement el, int row)
        {
            Grid.SetRow(el, row);
            return el;
        }

        // ------------------------------------------------------------------
        //  New Workspace dialog
        // ------------------------------------------------------------------

        /// <summary>
        /// New-workspace modal. Asks for group key and code (only when no group is stored
        /// in the registry), workspace name and save path; optionally validates the group,
        /// checks the name and registers the workspace through the supplied callbacks.
        /// </summary>
        public static NewWorkspaceResult ShowNewWorkspace(Window owner,
                                                          Func<string, string, System.Threading.Tasks.Task<string>> validateAsync = null,
                                                          Func<string, string, string, System.Threading.Tasks.Task<string>> checkWorkspaceNameAsync = null,
                                                          Func<string, string, string, string, System.Threading.Tasks.Task<string>> registerWorkspaceAsync = null,
                                                          string defaultWorkspace = "NewWorkspace")
        {
            // A group already stored in the registry skips the credential fields.
            string regGroupKey  = TryReadCloudRegistry("GroupKey");
            // A bound group needs both stored values. The stored code is already the MD5Encrypt16
            // hash written by SaveCloudGroupIfProvided.
            string regGroupCode = TryReadCloudRegistry("GroupCode");
            bool   hasGroup     = !string.IsNullOrEmpty(regGroupKey) && !string.IsNullOrEmpty(regGroupCode);

            // When only the key is stored, the credential fields are still shown, with the key box
            // prefilled from the registry.
            string prefillGroupKey  = regGroupKey ?? "";

            // The window is shorter (280 instead of 410) when the three credential rows are left
            // out.
            Window dlg = new Window
            {
                Title             = LocalizationService.Get("Str_Wel_NewTitle"),
                Width             = 560,
                Height            = (hasGroup ? 280 : 410),
                Owner             = owner,
                WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
                ResizeMode        = ResizeMode.NoResize,
                Background        = System.Windows.Media.Brushes.White,
                Topmost           = owner == null,
                ShowInTaskbar     = true,
            };

            Grid grid = new Grid { Margin = new Thickness(24) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });   // label column
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });      // browse button

            // 9 fixed rows + filler.
            for (int i = 0; i < 9; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Rows 0 to 8 are auto-sized, and this star row 9 takes the spare height.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // With credentials, the rows are heading 0, key 1, hint 2, code 3, workspace 4, path
            // 5, status 7 and buttons 8. Without them, they are heading 0, workspace 1, path 2,
            // status 4 and buttons 8.
            int r = 0;

            // Heading
            grid.Children.Add(Cell(new TextBlock
            {
                Text = LocalizationService.Get("Str_Wel_NewHeading"),
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 12),
            }, r++, 0, 3));

            // === Group routing credentials (skipped if cloud already configured) ===
            TextBox tbKey = null, tbCode = null;
            // These boxes stay null when a group is bound; later code reaches them only through
            // null-conditional access or behind the hasGroup flag.
            if (!hasGroup)
            {
                grid.Children.Add(Cell(Label(LocalizationService.Get("Str_Wel_GroupKey")), r, 0));
                tbKey = TextBox(prefillGroupKey);
                AttachGroupKeyFilter(tbKey);
                grid.Children.Add(Cell(tbKey, r, 1, 2));
                r++;

                grid.Children.Add(Cell(BuildGroupKeyHint(), r, 1, 2));
                r++;

                grid.Children.Add(Cell(Label(LocalizationService.Get("Str_Wel_GroupCode")), r, 0));
                tbCode = TextBox("");
                AttachAsciiOnly(tbCode);
                grid.Children.Add(Cell(tbCode, r, 1, 2));
                r++;
            }

            // Bottom half: workspace + save path.
            grid.Children.Add(Cell(Label(LocalizationService.Get("Str_Wel_WorkspaceName")), r, 0));
            var tbWs = TextBox(defaultWorkspace);
            grid.Children.Add(Cell(tbWs, r, 1, 2));
            r++;

            grid.Children.Add(Cell(Label(LocalizationService.Get("Str_Wel_SaveTo")), r, 0));
            string defaultDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PelsaTor");
            string defaultPath = System.IO.Path.Combine(defaultDir, defaultWorkspace + ".lab");
            var tbPath = TextBox(defaultPath);
            grid.Children.Add(Cell(tbPath, r, 1, 1));
            var btnBrowse = new Button { Content = "...", Width = 32, Height = 24, Margin = new Thickness(4, 0, 0, 0) };
            grid.Children.Add(Cell(btnBrowse, r, 2, 1));
            r++;

            // Auto-sync the path filename to whatever the user types for workspace name,
            // as long as the path still lives in the default directory.
            tbWs.TextChanged += (_, __) =>
            {
                // Same auto-sync rule as the trial form: rewrite the file name only while the path
                // is still in the default folder or empty.
                string cur = tbPath.Text ?? "";
                string dirPart = "";
                try { dirPart = System.IO.Path.GetDirectoryName(cur) ?? ""; } catch { }
                if (string.Equals(dirPart, defaultDir, StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrEmpty(cur))
                {
                    string safe = SafeFilenamePart(tbWs.Text);
                    tbPath.Text = System.IO.Path.Combine(defaultDir,
                        (string.IsNullOrEmpty(safe) ? "Workspace" : safe) + ".lab");
                }
            };

            btnBrowse.Click += (_, __) =>
            {
                var d = new Microsoft.Win32.SaveFileDialog
                {
                    Title = LocalizationService.Get("Str_Wel_SaveAsTitle"),
                    Filter = LocalizationService.Get("Str_Wel_FileFilter"),
                    FileName = System.IO.Path.GetFileName(tbPath.Text ?? defaultPath),
                    InitialDirectory = SafeDir(tbPath.Text) ?? defaultDir,
                    AddExtension = true,
                };
                if (d.ShowDialog(dlg).GetValueOrDefault()) tbPath.Text = d.FileName;
            };
            // Skips one row after the path row, so the status line sits two rows below it.
            r++;

            // Error line + buttons
            TextBlock errText = new TextBlock
            {
                Foreground = System.Windows.Media.Brushes.Crimson,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
            };
            grid.Children.Add(Cell(errText, r, 0, 3));
            r = 8;   // buttons in the last fixed row, below the error line (row 7 at most)

            StackPanel btnRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            Button btnOK     = new Button { Content = LocalizationService.Get("Str_Wel_OK"),     Width = 90, Height = 28, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
            Button btnCancel = new Button { Content = LocalizationService.Get("Str_Wel_Cancel"), Width = 90, Height = 28, IsCancel  = true };
            btnRow.Children.Add(btnOK);
            btnRow.Children.Add(btnCancel);
            grid.Children.Add(Cell(btnRow, r, 0, 3));

            dlg.Content = grid;

            NewWorkspaceResult result = null;

            btnOK.Click += async (_, __) =>
            {
                string key, code;
                // With a bound group the result carries null key and code, and the server calls
                // below use the registry values instead.
                if (hasGroup)
                {
                    key = null;
                    code = null;
                }
                else
                {
                    key = (tbKey?.Text ?? "").Trim();
                    // Unlike the trial form, the access code is trimmed here.
                    code = (tbCode?.Text ?? "").Trim();
                }
                string ws  = (tbWs.Text  ?? "").Trim();
                string path = (tbPath.Text ?? "").Trim();

                errText.Foreground = System.Windows.Media.Brushes.Crimson;
                if (!hasGroup)
                {
                    // Only emptiness is checked here; the key box filter shapes the key while the
                    // user types, and this form applies no regex.
                    if (string.IsNullOrEmpty(key))  { errText.Text = LocalizationService.Get("Str_Wel_Err_GroupKeyEmpty"); return; }
                    if (string.IsNullOrEmpty(code)) { errText.Text = LocalizationService.Get("Str_Wel_Err_GroupCodeEmpty"); return; }
                }
                string wsErr = ValidateWorkspacePath(ws, path);
                if (wsErr != null) { errText.Text = wsErr; return; }

                // Verify credentials against the server when the caller wants a round-trip and
                // no group is stored yet; wrong credentials block the OK immediately.
                if (!hasGroup && validateAsync != null)
                {
                    // Both buttons are locked while the round-trip runs, and every failure branch
                    // below re-enables them before returning.
                    btnOK.IsEnabled = false;
                    btnCancel.IsEnabled = false;
                    errText.Foreground = System.Windows.Media.Brushes.Gray;
                    errText.Text = LocalizationService.Get("Str_Wel_Validating");

                    string resp;
                    try
                    {
                        // Runs the validation delegate on a pool thread and resumes on the UI
                        // thread. A thrown exception becomes an 'Error: ' reply.
                        resp = await System.Threading.Tasks.Task.Run(() => validateAsync(key, code)).ConfigureAwait(true);
                    }
                    catch (Exception ex)
                    {
                        resp = "Error: " + ex.Message;
                    }

                    // Only a reply that is exactly 'true' after trimming passes; null, an
                    // exception text or any other reply fails.
                    if (resp == null || resp.Trim() != "true")
                    {
                        errText.Foreground = System.Windows.Media.Brushes.Crimson;
                        errText.Text = TranslateValidateError(resp);
                        btnOK.IsEnabled = true;
                        btnCancel.IsEnabled = true;
                        // Nudge the right input — wrong code points at the code box,
                        // unknown group key at the key box.
                        if (resp != null && resp.IndexOf("BadGroupCode", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            tbCode?.Focus();
                            tbCode?.SelectAll();
                        }
                        else if (resp != null && resp.IndexOf("Unknown GroupKey", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            tbKey?.Focus();
                            tbKey?.SelectAll();
                        }
                        return;
                    }
                }

                // Pre-check the workspace name server-side so a duplicate is caught here
                // before the local file is written.
                string gkForCheck      = hasGroup ? regGroupKey  : key;
                // The name check and registration both take the hashed code. The stored registry
                // value is already hashed, and a newly entered code is hashed here with the same
                // function.
                string gcMd5ForCheck   = hasGroup ? regGroupCode : BasicTool.Encryption.MD5Encrypt16(code);
                if (checkWorkspaceNameAsync != null)
                {
                    btnOK.IsEnabled = false;
                    btnCancel.IsEnabled = false;
                    errText.Foreground = System.Windows.Media.Brushes.Gray;
                    errText.Text = LocalizationService.Get("Str_Wel_CheckingWsName");
                    string checkResult;
                    try
                    {
                        // Runs off the UI thread like the other calls, with the key, the hashed
                        // code and the workspace name.
                        checkResult = await System.Threading.Tasks.Task.Run(() => checkWorkspaceNameAsync(gkForCheck, gcMd5ForCheck, ws)).ConfigureAwait(true);
                    }
                    catch
                    {
                        // If the check can't run, fall through.
                        checkResult = null;
                    }
                    // Any non-empty reply means the name is taken. Null, empty or a thrown
                    // exception lets creation continue, and the buttons stay disabled on that path
                    // until the dialog closes or a later step fails.
                    if (!string.IsNullOrEmpty(checkResult))
                    {
                        errText.Foreground = System.Windows.Media.Brushes.Crimson;
                        errText.Text = LocalizationService.Format("Str_Wel_Err_WsTakenFmt", new object[] { ws });
                        btnOK.IsEnabled = true;
                        btnCancel.IsEnabled = true;
                        tbWs.Focus();
                        tbWs.SelectAll();
                        return;
                    }
                }

                // Pre-generate the unique workspace ID so it's available to both the
                // registration call and the local file.
                string workspaceId = BasicTool.Encryption.MD5Encrypt16(
                    ws + DateTime.UtcNow.ToString());

                // Register the workspace with the server before writing the local file.
                if (registerWorkspaceAsync != null)
                {
                    btnOK.IsEnabled = false;
                    btnCancel.IsEnabled = false;
                    errText.Foreground = System.Windows.Media.Brushes.Gray;
                    errText.Text = LocalizationService.Get("Str_Wel_CreatingWorkspace");
                    string resp;
                    try
                    {
                        // The same workspaceId goes to the server here and into the result, so the
                        // local file written from the result can carry the matching ID. The ID is
                        // hashed from the name plus the current UTC time as text.
                        resp = await System.Threading.Tasks.Task.Run(() => registerWorkspaceAsync(gkForCheck, gcMd5ForCheck, ws, workspaceId)).ConfigureAwait(true);
                    }
                    catch (Exception ex)
                    {
                        resp = "Error: " + ex.Message;
                    }
                    // Success is a reply containing 'Added' or 'Updated', case-insensitive.
                    // Anything else, including an 'Error: ' text, is a failure.
                    bool registered = resp != null && resp.IndexOf("Added", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool updated    = resp != null && resp.IndexOf("Updated", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!registered && !updated)
                    {
                        errText.Foreground = System.Windows.Media.Brushes.Crimson;
                        // A reply containing 'existed' reuses the name-taken message;
                        // TrialWorkspaceLimit has its own message; anything else is quoted raw.
                        if (resp != null && resp.IndexOf("existed", StringComparison.OrdinalIgnoreCase) >= 0)
                            errText.Text = LocalizationService.Format("Str_Wel_Err_WsTakenFmt", new object[] { ws });
                        else if (resp != null && resp.IndexOf("TrialWorkspaceLimit", StringComparison.OrdinalIgnoreCase) >= 0)
                            errText.Text = LocalizationService.Get("Str_Wel_Err_TrialWorkspaceLimit");
                        else
                            errText.Text = LocalizationService.Format("Str_Wel_Err_RegisterWsFailedFmt", new object[] { resp ?? "" });
                        btnOK.IsEnabled = true;
                        btnCancel.IsEnabled = true;
                        tbWs.Focus();
                        tbWs.SelectAll();
                        return;
                    }
                }

                // GroupCode carries the raw code, not its hash; SaveCloudGroupIfProvided hashes it
                // if the caller stores it. Both credential fields are null when a group was
                // already bound.
                result = new NewWorkspaceResult
                {
                    GroupKey    = key,
                    GroupCode   = code,
                    Workspace   = ws,
                    FilePath    = path,
                    WorkspaceId = workspaceId,
                };
                dlg.DialogResult = true;
            };

            (tbKey ?? tbWs).Focus();   // first field — group key when cloud isn't already bound, workspace name when it is
            // Returns null when the dialog is cancelled or closed without a successful OK.
            dlg.ShowDialog();
            return result;
        }

        /// <summary>
        /// Prompt for a group key and access code, optionally validated through
        /// <paramref name="validateAsync"/>. Returns null when cancelled.
        /// </summary>
        public static (string, string)? ShowGroupKeyPrompt(Window owner,
                                                           Func<string, string, System.Threading.Tasks.Task<string>> validateAsync = null)
        {
            (string, string)? result;

            // Fixed 540 by 310 window; topmost and shown in the taskbar only when it has no owner,
            // like the welcome dialog.
            Window dlg = new Window
            {
                Title             = LocalizationService.Get("Str_Wel_GroupKeyPromptTitle"),
                Width             = 540,
                Height            = 310,
                Owner             = owner,
                WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
                ResizeMode        = ResizeMode.NoResize,
                Background        = System.Windows.Media.Brushes.White,
                Topmost           = owner == null,
                ShowInTaskbar     = true,
            };

            Grid grid = new Grid { Margin = new Thickness(24) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Rows: heading 0, subtitle 1, key 2, hint 3, code 4, status 5 and buttons 6; row 7 is
            // the star filler.
            for (int i = 0; i < 7; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            int r = 0;

            grid.Children.Add(Cell(new TextBlock
            {
                Text = LocalizationService.Get("Str_Wel_GroupKeyPromptHeading"),
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 4),
            }, r, 0, 2));
            r++;
            grid.Children.Add(Cell(new TextBlock
            {
                Text = LocalizationService.Get("Str_Wel_GroupKeyPromptSubtitle"),
                FontSize = 12,
                Foreground = SubtitleText,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12),
            }, r, 0, 2));
            r++;

            grid.Children.Add(Cell(Label(LocalizationService.Get("Str_Wel_GroupKey")), r, 0));
            var tbKey = TextBox("");
            AttachGroupKeyFilter(tbKey);
            grid.Children.Add(Cell(tbKey, r, 1));
            r++;

            grid.Children.Add(Cell(BuildGroupKeyHint(), r, 1));
            r++;

            grid.Children.Add(Cell(Label(LocalizationService.Get("Str_Wel_GroupCode")), r, 0));
            var tbCode = TextBox("");
            AttachAsciiOnly(tbCode);
            grid.Children.Add(Cell(tbCode, r, 1));
            r++;

            TextBlock errText = new TextBlock
            {
                Foreground = System.Windows.Media.Brushes.Crimson,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
            };
            grid.Children.Add(Cell(errText, r, 0, 2));
            r = 6;   // buttons below the error line (row 5)

            StackPanel btnRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            Button btnOK     = new Button { Content = LocalizationService.Get("Str_Wel_OK"),     Width = 90, Height = 28, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
            Button btnCancel = new Button { Content = LocalizationService.Get("Str_Wel_Cancel"), Width = 90, Height = 28, IsCancel  = true };
            btnRow.Children.Add(btnOK);
            btnRow.Children.Add(btnCancel);
            grid.Children.Add(Cell(btnRow, r, 0, 2));

            dlg.Content = grid;

            // Assigned only by a successful OK, so it stays null if the dialog is cancelled or
            // closed.
            result = null;

            btnOK.Click += async (_, __) =>
            {
                // Both values are trimmed, and only emptiness is checked before the optional
                // server round-trip.
                string key  = (tbKey.Text ?? "").Trim();
                string code = (tbCode.Text ?? "").Trim();

                errText.Foreground = System.Windows.Media.Brushes.Crimson;
                if (string.IsNullOrEmpty(key))  { errText.Text = LocalizationService.Get("Str_Wel_Err_GroupKeyEmpty"); return; }
                if (string.IsNullOrEmpty(code)) { errText.Text = LocalizationService.Get("Str_Wel_Err_GroupCodeEmpty"); return; }

                if (validateAsync != null)
                {
                    btnOK.IsEnabled = false;
                    btnCancel.IsEnabled = false;
                    errText.Foreground = System.Windows.Media.Brushes.Gray;
                    errText.Text = LocalizationService.Get("Str_Wel_Validating");

                    string resp;
                    try
                    {
                        // Same pool-thread call and UI-thread resume as the other dialogs; an
                        // exception becomes an 'Error: ' reply.
                        resp = await System.Threading.Tasks.Task.Run(() => validateAsync(key, code)).ConfigureAwait(true);
                    }
                    catch (Exception ex)
                    {
                        resp = "Error: " + ex.Message;
                    }

                    // Same acceptance rule as the new-workspace dialog: the trimmed reply must be
                    // exactly 'true'.
                    if (resp == null || resp.Trim() != "true")
                    {
                        errText.Foreground = System.Windows.Media.Brushes.Crimson;
                        errText.Text = TranslateValidateError(resp);
                        btnOK.IsEnabled = true;
                        btnCancel.IsEnabled = true;
                        // BadGroupCode sends focus to the code box and Unknown GroupKey to the key
                        // box; other failures leave focus where it was.
                        if (resp != null && resp.IndexOf("BadGroupCode", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            tbCode.Focus();
                            tbCode.SelectAll();
                        }
                        else if (resp != null && resp.IndexOf("Unknown GroupKey", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            tbKey.Focus();
                            tbKey.SelectAll();
                        }
                        return;
                    }
                }

                // Returns the raw, unhashed code; SaveCloudGroupIfProvided can hash and store it.
                result = (key, code);
                dlg.DialogResult = true;
            };

            tbKey.Focus();
            dlg.ShowDialog();
            return result;
        }

        /// <summary>
        /// Read a trimmed value under the cloud registry key; null if the read fails.
        /// </summary>
        private static string TryReadCloudRegistry(string name)
        {
            // A missing value (null from GetValue) becomes an empty trimmed string; only a read
            // that throws gives null.
            try { return (BasicTool.RegistryForm.GetValue(CloudRegistryPath, name) ?? "").Trim(); }
            catch { return null; }
        }

        /// <summary>
        /// Map a group-validation response to a user-facing message. Knows "Unknown GroupKey",
        /// "BadGroupCode" and a few other codes; anything unrecognised is shown verbatim
        /// inside the generic failure message.
        /// </summary>
        public static string TranslateValidateError(string serverMsg)
        {
            // A null or empty reply gives the generic message with 'no response' as its detail.
            if (string.IsNullOrEmpty(serverMsg))
                return LocalizationService.Format("Str_Wel_Err_ValidateFailedFmt", new object[] { "no response" });
            // Checks run in this order, case-insensitive, and the first substring found wins;
            // BadGroupCode and Unknown GroupKey are also what the dialogs use to choose which box
            // to focus.
            if (serverMsg.IndexOf("Unknown GroupKey", StringComparison.OrdinalIgnoreCase) >= 0)
                return LocalizationService.Get("Str_Wel_Err_UnknownGroupKey");
            if (serverMsg.IndexOf("BadGroupCode", StringComparison.OrdinalIgnoreCase) >= 0)
                return LocalizationService.Get("Str_Wel_Err_BadGroupCode");
            if (serverMsg.IndexOf("TrialExpired", StringComparison.OrdinalIgnoreCase) >= 0)
                return LocalizationService.Get("Str_Wel_Err_TrialExpired");
            if (serverMsg.IndexOf("UnAuthorized", StringComparison.OrdinalIgnoreCase) >= 0)
                return LocalizationService.Get("Str_Wel_Err_UnAuthorized");
            if (serverMsg.IndexOf("TrialWorkspaceLimit", StringComparison.OrdinalIgnoreCase) >= 0)
                return LocalizationService.Get("Str_Wel_Err_TrialWorkspaceLimit");
            if (serverMsg.IndexOf("Unknown Type", StringComparison.OrdinalIgnoreCase) >= 0)
                return LocalizationService.Get("Str_Wel_Err_ServerTooOld");
            return LocalizationService.Format("Str_Wel_Err_ValidateFailedFmt", new object[] { serverMsg });
        }

        /// <summary>
        /// Persist <paramref name="groupKey"/> and the MD5-hashed <paramref name="rawGroupCode"/>
        /// under the cloud registry key. Failures are reported in a message box.
        /// </summary>
        public static void SaveCloudGroupIfProvided(string groupKey, string rawGroupCode)
        {
            // Each part is written only when it is non-empty, so passing null for the code keeps a
            // previously stored hash.
            try
            {
                if (!string.IsNullOrEmpty(groupKey))
                {
                    BasicTool.RegistryForm.CreateKey("SOFTWARE\\PelsaTor\\CloudCore\\GroupKey");
                    BasicTool.RegistryForm.SetValue(CloudRegistryPath, "GroupKey", groupKey);
                }
                if (!string.IsNullOrEmpty(rawGroupCode))
                {
                    BasicTool.RegistryForm.CreateKey("SOFTWARE\\PelsaTor\\CloudCore\\GroupCode");
                    // Only the MD5Encrypt16 hash of the code is stored, and ShowNewWorkspace later
                    // sends that stored hash unchanged to its server callbacks.
                    BasicTool.RegistryForm.SetValue(CloudRegistryPath, "GroupCode",
                        BasicTool.Encryption.MD5Encrypt16(rawGroupCode));
                }
            }
            catch (Exception ex)
            {
                // Failures are not rethrown: the method returns normally after the warning box, so
                // callers get no failure signal.
                MessageBox.Show(LocalizationService.Format("Str_Wel_RegFailedFmt", new object[] { ex.Message }),
                                LocalizationService.Get("Str_Wel_AppTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Nested helper that writes a new, nearly empty workspace archive in the format
        /// PeekWorkspaceAndId reads.
        /// </summary>
        public static class SkeletonLab
        {
            /// <summary>
            /// Produce a minimal <c>.lab</c> (zip archive) whose <c>config.xml</c> only
            /// carries the workspace name, the optional workspace ID
            /// (<c>&lt;_workspace&gt;</c> element) and a few default settings.
            ///
            /// <para>
            /// Writes a temp file first, then moves it over <paramref name="labPath"/>.
            /// </para>
            /// </summary>
            public static void CreateAt(string labPath, string workspaceName, string workspaceId = null)
            {
                // Creates the parent folder first, so File.Create below does not fail on a new
                // path.
                string dir = System.IO.Path.GetDirectoryName(labPath);
                if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);

                // Name and ID are escaped, so characters like < and & keep the XML well-formed; a
                // null name falls back to 'NewWorkspace'.
                string wsName = System.Security.SecurityElement.Escape(workspaceName ?? "NewWorkspace");
                // The _workspace element is left out entirely when no ID is given, and
                // PeekWorkspaceAndId then returns a null ID.
                string idBlock = string.IsNullOrEmpty(workspaceId)
                    ? ""
                    : "    <_workspace>" + System.Security.SecurityElement.Escape(workspaceId) + "</_workspace>\r\n";
                // Info holds the name, the optional ID and the default settings; PortInfo and
                // DeviceInfo start empty.
                var xmlBody =
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                    "<SysInfo>\r\n" +
                    "  <Info>\r\n" +
                    "    <workspace>" + wsName + "</workspace>\r\n" +
                    idBlock +
                    "    <isonline>true</isonline>\r\n" +
                    "    <resultpoints>14000</resultpoints>\r\n" +
                    "    <notebook>None</notebook>\r\n" +
                    "    <notetime>5</notetime>\r\n" +
                    "  </Info>\r\n" +
                    "  <PortInfo></PortInfo>\r\n" +
                    "  <DeviceInfo></DeviceInfo>\r\n" +
                    "</SysInfo>\r\n";

                // Build into a temp file first then move over the destination, so a crash
                // mid-write can't leave a half-zip at the final path.
                string tempPath = labPath + ".tmp";
                // A leftover temp file is deleted first, so File.Create starts fresh.
                if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath);
                using (var fs = System.IO.File.Create(tempPath))
                using (var archive = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Create))
                {
                    // The single entry is named config.xml, the only entry PeekWorkspaceAndId
                    // looks for.
                    var entry = archive.CreateEntry("config.xml", System.IO.Compression.CompressionLevel.Optimal);
                    using (Stream s = entry.Open())
                    {
                        // UTF8Encoding(false) writes no byte-order mark, matching the utf-8
                        // declaration at the start of the body.
                        byte[] data = new System.Text.UTF8Encoding(false).GetBytes(xmlBody);
                        s.Write(data, 0, data.Length);
                    }
                }
                // File.Move does not overwrite an existing destination, so any file already at
                // labPath is deleted first.
                if (System.IO.File.Exists(labPath)) System.IO.File.Delete(labPath);
                System.IO.File.Move(tempPath, labPath);
            }
        }
    }
}
