/*
 * Mirrors one port's settings for binding: name, enabled state, current read and write intervals,
 * and their read-only minimums. Edits to the three writable properties go out through the two
 * callbacks given at construction, and the caller binds those callbacks to the port name. The
 * interval callback takes true for the read interval and false for the write interval.
 */
using System;
using System.Threading.Tasks;
using DalvaNia.Core.Models;

namespace DalvaNia.Core.ViewModels
{
    /// <summary>
    /// ViewModel for one port tab row. Each property change delegates back to the Model
    /// via a callback so this class has no WPF dependency.
    /// </summary>
    public class PortTabViewModel : ViewModelBase
    {
        private bool _isEnabled;
        private int  _readInterval;
        private int  _writeInterval;
        private readonly Func<bool, Task> _onEnabledChanged;
        private readonly Action<bool, int> _onIntervalChanged;

        public string Name            { get; }
        public int    ReadIntervalMin { get; }
        public int    WriteIntervalMin { get; }

        public bool IsEnabled
        {
            get => _isEnabled;
            // The setter starts the enable callback and does not await the task it returns.
            set { if (Set(ref _isEnabled, value)) _onEnabledChanged(value); }
        }

        public int ReadInterval
        {
            get => _readInterval;
            // Like the other setters, this calls back only on a real change, so setting the same
            // interval again sends nothing.
            set { if (Set(ref _readInterval, value)) _onIntervalChanged(true, value); }
        }

        public int WriteInterval
        {
            get => _writeInterval;
            set { if (Set(ref _writeInterval, value)) _onIntervalChanged(false, value); }
        }

        public PortTabViewModel(
            PortRuntimeInfo info,
            Func<bool, Task> onEnabledChanged,
            Action<bool, int> onIntervalChanged)
        {
            // Fields are written directly here, so no callbacks fire while the row is built.
            Name             = info.Name;
            _isEnabled       = info.IsEnabled;
            // info.Intervals must hold at least four entries, ordered read minimum, write minimum,
            // read current, write current.
            _readInterval    = info.Intervals[2];  // RCurrentInt
            _writeInterval   = info.Intervals[3];  // WCurrentInt
            ReadIntervalMin  = info.Intervals[0];  // RMinSampleInt
            WriteIntervalMin = info.Intervals[1];  // WMinSampleInt
            _onEnabledChanged  = onEnabledChanged;
            _onIntervalChanged = onIntervalChanged;
        }
    }
}
