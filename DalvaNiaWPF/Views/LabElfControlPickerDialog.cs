/*
 * Builds and shows, entirely in code, a modal window for choosing one remote device and which of
 * its controls to mirror under a local device, and returns the choice as a LabElfBridgePickResult.
 * The device combo drives a local Populate function, which refills the ObservableCollection bound
 * to the DataGrid from the chosen device's read and write control lists. The OK handler validates
 * the inputs and the checked rows, stores the result and closes the window. Show returns that
 * result after ShowDialog ends, or null when the window is closed any other way.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using M_Cloud;
using DalvaNiaWPF.Localization;

namespace DalvaNiaWPF.Views
{
    /// <summary>远程设备控件勾选弹窗（桥接用）。</summary>
    public static class LabElfControlPickerDialog
    {
        /// <summary>
        /// Blocks in ShowDialog until the window closes. A null devices list is treated as empty,
        /// which leaves the combo and grid empty, so OK only shows the missing-device error.
        /// </summary>
        public static LabElfBridgePickResult Show(
            Window owner,
            string targetWorkspace,
            string stubPortName,
            IList<RemoteDeviceInfo> devices)
        {
            string headingText = LocalizationService.Format("Str_Le_PickerHeadingFmt", targetWorkspace, stubPortName);
            if (devices == null) devices = new List<RemoteDeviceInfo>();

            // With no owner the window centres on the screen and is made topmost, so it cannot
            // open behind other windows.
            var dlg = new Window
            {
                Title = LocalizationService.Format("Str_Le_PickerTitleFmt", targetWorkspace),
                Width = 760,
                Height = 560,
                Owner = owner,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Background = Brushes.White,
                Topmost = owner == null,
                ShowInTaskbar = true
            };

            var root = new DockPanel { LastChildFill = true, Margin = new Thickness(16) };

            // 顶部：远程设备 + 本地命名
            var grid = new Grid();
            DockPanel.SetDock(grid, Dock.Top);
            // Five columns: first label, first input, a 20-pixel gap, second label, second input.
            // The two input columns share the leftover width equally.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < 5; i++)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            int row = 0;
            // The heading spans all five columns in row 0; rows 1 and 2 hold the label and input
            // pairs, and row 3 holds the subtitle.
            grid.Children.Add(Cell(new TextBlock
            {
                Text = headingText,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 12),
                TextWrapping = TextWrapping.Wrap
            }, row, 0, colSpan: 5));
            row++;

            grid.Children.Add(Cell(MakeLabel(LocalizationService.Get("Str_Le_RemoteDevice")), row, 0));
            var devCombo = new ComboBox
            {
                Margin = new Thickness(0, 2, 8, 6),
                MinWidth = 200
            };
            // The combo holds plain name strings, so Populate and the OK handler map the selection
            // back to a device by its name.
            foreach (var d in devices)
                devCombo.Items.Add(d.Name);
            // The first device is preselected before the SelectionChanged handler is attached,
            // which is why Populate is also called directly further down.
            if (devCombo.Items.Count > 0) devCombo.SelectedIndex = 0;
            grid.Children.Add(Cell(devCombo, row, 1));

            grid.Children.Add(Cell(MakeLabel(LocalizationService.Get("Str_Le_LocalDeviceName")), row, 3));
            var tbLocalName = new TextBox { Margin = new Thickness(0, 2, 0, 6) };
            grid.Children.Add(Cell(tbLocalName, row, 4));
            row++;

            grid.Children.Add(Cell(MakeLabel(LocalizationService.Get("Str_Le_DeviceClass")), row, 0));
            // Class and group start as Mirror and Remote; the OK handler passes on whatever text
            // is here, trimmed.
            var tbClass = new TextBox { Margin = new Thickness(0, 2, 8, 6), Text = "Mirror" };
            grid.Children.Add(Cell(tbClass, row, 1));
            grid.Children.Add(Cell(MakeLabel(LocalizationService.Get("Str_Le_DeviceGroup")), row, 3));
            var tbGroup = new TextBox { Margin = new Thickness(0, 2, 0, 6), Text = "Remote" };
            grid.Children.Add(Cell(tbGroup, row, 4));
            row++;

            grid.Children.Add(Cell(new TextBlock
            {
                Text = LocalizationService.Get("Str_Le_PickerSubtitle"),
                FontSize = 11,
                Foreground = Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 8)
            }, row, 0, colSpan: 5));

            root.Children.Add(grid);

            // 底部按钮（先构建，供 Populate 使用）
            var btnPanel = new DockPanel
            {
                LastChildFill = false,
                Margin = new Thickness(0, 12, 0, 0)
            };
            // The button panel is added to root before the DataGrid because root fills its last
            // child. The grid, added last, takes the height left between the header and the
            // buttons.
            DockPanel.SetDock(btnPanel, Dock.Bottom);

            var errText = new TextBlock
            {
                Foreground = Brushes.Crimson,
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(errText, Dock.Left);
            btnPanel.Children.Add(errText);

            // IsCancel lets Esc or this button close the window without setting result, so Show
            // returns null; IsDefault makes Enter trigger OK.
            var cancelBtn = new Button { Content = LocalizationService.Get("Str_Wel_Cancel"), Width = 90, Height = 28, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
            DockPanel.SetDock(cancelBtn, Dock.Right);
            btnPanel.Children.Add(cancelBtn);

            var okBtn = new Button { Content = LocalizationService.Get("Str_Wel_OK"), Width = 90, Height = 28, IsDefault = true };
            DockPanel.SetDock(okBtn, Dock.Right);
            btnPanel.Children.Add(okBtn);

            root.Children.Add(btnPanel);

            // 控件表格
            var rows = new System.Collections.ObjectModel.ObservableCollection<ControlRow>();
            var dg = new DataGrid
            {
                AutoGenerateColumns = false,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.All,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                CanUserSortColumns = false,
                SelectionMode = DataGridSelectionMode.Single,
                ItemsSource = rows
            };
            // Include and LocalControl push each change into their row as it happens, so the OK
            // handler reads what the grid shows.
            dg.Columns.Add(new DataGridCheckBoxColumn
            {
                Header = LocalizationService.Get("Str_Le_ColInclude"),
                Width = new DataGridLength(60),
                Binding = new Binding(nameof(ControlRow.Include)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, Mode = BindingMode.TwoWay }
            });
            dg.Columns.Add(new DataGridTextColumn
            {
                Header = LocalizationService.Get("Str_Le_ColLocalName"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                Binding = new Binding(nameof(ControlRow.LocalControl)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, Mode = BindingMode.TwoWay }
            });
            // The remote name cannot be edited; it is returned as RemoteControl.
            dg.Columns.Add(new DataGridTextColumn
            {
                Header = LocalizationService.Get("Str_Le_ColRemoteName"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                IsReadOnly = true,
                Binding = new Binding(nameof(ControlRow.RemoteControl))
            });
            var methodCol = new DataGridComboBoxColumn
            {
                Header = LocalizationService.Get("Str_Le_ColMethod"),
                Width = new DataGridLength(100)
            };
            // These choices match the values Populate assigns: R for read-only, W for write-only,
            // W/R for both.
            methodCol.ItemsSource = new[] { "R", "W", "W/R" };
            methodCol.SelectedItemBinding = new Binding(nameof(ControlRow.Method)) { Mode = BindingMode.TwoWay };
            dg.Columns.Add(methodCol);

            root.Children.Add(dg);
            dlg.Content = root;

            string autoName = null; // the name last filled in from a remote device, followed until the user types another
            // Clears and rebuilds the rows for the device whose name is selected, matched
            // case-insensitively; with duplicate names the first match wins. The local name
            // follows the device only while it is blank or still equals the last auto-filled name.
            // Choosing A then B sets it to A then B, but after the user types X, choosing C leaves
            // X.
            void Populate()
            {
                rows.Clear();
                if (devCombo.SelectedItem == null) return;
                string name = devCombo.SelectedItem.ToString();
                var dev = devices.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
                if (dev == null) return;

                if (string.IsNullOrWhiteSpace(tbLocalName.Text) || tbLocalName.Text == autoName)
                    tbLocalName.Text = autoName = dev.Name;

                // Controls are deduplicated case-insensitively across both lists, and null lists
                // count as empty. Read controls come first and become W/R when also writable;
                // write-only controls then become W. For reads [T, p] and writes [P, V] the rows
                // are T as R, p as W/R and V as W, while P is skipped as a repeat of p.
                var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var c in dev.ReadControls ?? new List<string>())
                {
                    if (!listed.Add(c)) continue;
                    bool canWrite = (dev.WriteControls ?? new List<string>()).Any(
                        w => string.Equals(w, c, StringComparison.OrdinalIgnoreCase));
                    rows.Add(new ControlRow
                    {
                        Include = true,
                        LocalControl = c,
                        RemoteControl = c,
                        Method = canWrite ? "W/R" : "R"
                    });
                }

                foreach (var w in dev.WriteControls ?? new List<string>())
                {
                    if (!listed.Add(w)) continue;
                    rows.Add(new ControlRow
                    {
                        Include = true,
                        LocalControl = w,
                        RemoteControl = w,
                        Method = "W"
                    });
                }
            }

            devCombo.SelectionChanged += (_, __) => Populate();
            Populate();

            LabElfBridgePickResult result = null;

            // A failed check shows its message in errText and leaves the window open. On success,
            // result is stored and setting DialogResult closes the window, which ends ShowDialog.
            okBtn.Click += (_, __) =>
            {
                errText.Text = "";
                string devName = devCombo.SelectedItem?.ToString();
                if (string.IsNullOrWhiteSpace(devName))
                {
                    errText.Text = LocalizationService.Get("Str_Le_Err_PickRemoteDevice");
                    return;
                }
                // A blank local name falls back to the remote device's name.
                string localName = (tbLocalName.Text ?? "").Trim();
                if (string.IsNullOrEmpty(localName)) localName = devName;

                // Only checked rows with a non-blank local name are kept, with names trimmed. A
                // missing remote name falls back to the local one, and a blank method falls back
                // to R.
                var picked = rows.Where(rw => rw.Include && !string.IsNullOrWhiteSpace(rw.LocalControl))
                    .Select(rw => new BridgeControlSpec
                    {
                        LocalControl = rw.LocalControl.Trim(),
                        RemoteControl = (rw.RemoteControl ?? rw.LocalControl).Trim(),
                        Method = string.IsNullOrWhiteSpace(rw.Method) ? "R" : rw.Method.Trim()
                    }).ToList();

                if (picked.Count == 0)
                {
                    errText.Text = LocalizationService.Get("Str_Le_Err_NoControlSelected");
                    return;
                }

                result = new LabElfBridgePickResult
                {
                    RemoteDevice = devName,
                    LocalDeviceName = localName,
                    Class = (tbClass.Text ?? "Mirror").Trim(),
                    Group = (tbGroup.Text ?? "Remote").Trim(),
                    Controls = picked
                };
                dlg.DialogResult = true;
            };

            dlg.ShowDialog();
            return result;
        }

        /// <summary>
        /// Sets the grid row, column and optional span on el and returns it, so an element can be
        /// placed and added in one expression.
        /// </summary>
        private static FrameworkElement Cell(FrameworkElement el, int row, int col, int colSpan = 1)
        {
            Grid.SetRow(el, row);
            Grid.SetColumn(el, col);
            if (colSpan > 1) Grid.SetColumnSpan(el, colSpan);
            return el;
        }

        /// <summary>
        /// Label for the left side of a label and input pair, vertically centred and spaced from
        /// its input.
        /// </summary>
        private static TextBlock MakeLabel(string text) => new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 6)
        };

        /// <summary>
        /// One editable DataGrid row. Each setter raises PropertyChanged, even when the value is
        /// unchanged, so the grid shows changes made in code as well as by the user.
        /// </summary>
        private class ControlRow : INotifyPropertyChanged
        {
            private bool _include;
            private string _localControl;
            private string _remoteControl;
            private string _method;

            public event PropertyChangedEventHandler PropertyChanged;
            private void Raise(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

            public bool Include { get => _include; set { _include = value; Raise(nameof(Include)); } }
            public string LocalControl { get => _localControl; set { _localControl = value; Raise(nameof(LocalControl)); } }
            public string RemoteControl { get => _remoteControl; set { _remoteControl = value; Raise(nameof(RemoteControl)); } }
            public string Method { get => _method; set { _method = value; Raise(nameof(Method)); } }
        }
    }

    /// <summary>What the picker returns: the remote device, its picked controls, and the local device's name, class and group.</summary>
    public class LabElfBridgePickResult
    {
        /// <summary>
        /// The name selected in the combo.
        /// </summary>
        public string RemoteDevice;
        public string LocalDeviceName;
        public string Class;
        public string Group;
        /// <summary>
        /// Only the checked rows, with trimmed names; a blank method is returned as R.
        /// </summary>
        public List<BridgeControlSpec> Controls;
    }
}
