using System.Collections.Generic;

namespace DalvaNia.Core.ViewModels
{
    public class ChartViewModel : ViewModelBase
    {
        private int _chartIndex = 1;
        private bool _chartFlag;

        /// <summary>
        /// Tektronix display control charting type.
        ///
        ///   0 - user defined record length
        ///   1 - use the maximum displayed record length
        ///   2 - x-y charting.
        /// </summary>
        public int ChartIndex
        {
            get => _chartIndex;
            set => Set(ref _chartIndex, value);
        }

        /// <summary>
        /// Switch to indicate whether data is being periodically charted.
        /// </summary>
        public bool ChartFlag
        {
            get => _chartFlag;
            set => Set(ref _chartFlag, value);
        }

        /// <summary>
        /// Per-group axis labels: [0]=time axis (x in normal mode), [1]=value axis (y in normal mode).
        /// In x-y chart mode these are swapped so each line uses its own axis units.
        /// Initialized to empty strings (unlabeled axes).
        /// </summary>
        public Dictionary<string, string[]> AxisList { get; } = new();

        /// <summary>
        /// Ensures <see cref="AxisList"/> has an entry for <paramref name="group"/>.
        /// </summary>
        public void EnsureGroup(string group)
        {
            if (!AxisList.ContainsKey(group))
                AxisList[group] = new[] { "", "" };
        }

        /// <summary>
        /// Resets the chart to the initial state.
        /// </summary>
        public void Reset()
        {
            ChartIndex = 1;
            // ChartFlag intentionally NOT reset here.
        }
    }
}
