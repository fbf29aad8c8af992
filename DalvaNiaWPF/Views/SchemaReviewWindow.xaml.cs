/*
 * Shows a proposed experiment schema as two editable grids, parameter rows and evaluation rows,
 * and on OK rebuilds the schema JSON from them. The constructor deep-copies the input, fills Rows
 * and EvalRows, builds the step and control dropdown lists, then makes the window its own
 * DataContext. Adding or removing evaluation rows, or changing a row's Role or Weight, recomputes
 * K through ComputeK and RefilterAlgorithms. RefilterAlgorithms hides algorithms that don't fit
 * single- or multi-objective use and reselects one if needed. Ok_Click validates the grids, writes
 * Evaluation, Objective, Parameters and KeyStepIndices into a fresh copy of the original, and
 * exposes it as ConfirmedSchema along with the chosen Algorithm.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace DalvaNiaWPF.Views
{
    /// <summary>
    /// Review the proposed experiment schema before start. Lets the
    /// user toggle include/exclude per parameter.
    /// </summary>
    public partial class SchemaReviewWindow : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Deep copy of the caller's schema, so grid edits never touch the caller's object.
        /// Ok_Click clones it again, so keys the dialog doesn't edit carry through to
        /// ConfirmedSchema.
        /// </summary>
        private readonly JObject _originalSchema;
        /// <summary>
        /// Number of existing observations. At 30 or more it picks NSGA-II over MOTPE, and it
        /// supplies the N values in the algorithm warnings.
        /// </summary>
        private readonly int _observationsCount;

        /// <summary>
        /// Algorithms shown when K is below 2, matched case-insensitively against each combo item's
        /// Tag. "random" is in both sets, so it stays visible when K changes.
        /// </summary>
        private static readonly HashSet<string> _singleObjAlgos =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "bo", "tpe", "cmaes", "nelder-mead", "random" };
        private static readonly HashSet<string> _multiObjAlgos =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "motpe", "nsga2", "random" };

        /// <summary>
        /// Null until Ok_Click gets past every check; then it holds the rebuilt schema.
        /// </summary>
        public JObject ConfirmedSchema { get; private set; }
        public int Threshold { get; private set; }
        /// <summary>"once" | "always" | "off"</summary>
        public string ReviewMode { get; private set; } = "once";

        /// <summary>
        /// 条件流程来源（"manual" | "ai" | "llm"）。
        /// </summary>
        public string YSource { get; private set; } = "manual";

        /// <summary>
        /// Set from the selected combo item's Tag in Ok_Click, falling back to "bo".
        /// </summary>
        public string Algorithm { get; private set; } = "bo";

        public ObservableCollection<ParamRow> Rows { get; } = new ObservableCollection<ParamRow>();
        public ObservableCollection<EvalRow> EvalRows { get; } = new ObservableCollection<EvalRow>();
        /// <summary>
        /// StepOptions and ControlOptions hold dropdown strings; both are replaced in the
        /// constructor before DataContext is assigned.
        /// </summary>
        public IList<string> StepOptions { get; private set; } = new[] { "1" };
        public IList<string> ControlOptions { get; private set; } = new string[0];
        public IList<string> TypeOptions { get; } = new[] { "continuous", "integer", "categorical" };
        public IList<string> DirectionOptions { get; } = new[] { "max", "min" };
        public IList<string> RoleOptions { get; } = new[] { "scalar", "objective", "info" };

        public SchemaReviewWindow(JObject proposedSchema, string notes,
                                  string suggestedYSource, string suggestedAlgorithm,
                                  int suggestedThreshold,
                                  IList<string> availableControls,
                                  int currentStepCount,
                                  int observationsCount = 0,
                                  IList<string> evaluationProperties = null,
                                  bool useOptim = true)
        {
            InitializeComponent();
            this._originalSchema = proposedSchema != null
                ? (JObject)proposedSchema.DeepClone()
                : new JObject();
            this._observationsCount = observationsCount;

            // Hide the notes panel entirely rather than leaving a blank box
            // on the review page.
            if (string.IsNullOrWhiteSpace(notes))
                NotesPanel.Visibility = Visibility.Collapsed;
            else { NotesText.Text = notes; NotesPanel.Visibility = Visibility.Visible; }
            // A null or empty suggestion falls back to "manual".
            YSource = string.IsNullOrEmpty(suggestedYSource) ? "manual" : suggestedYSource;
            Threshold = suggestedThreshold;

            // Load existing parameters from the proposed schema
            var paramsArray = this._originalSchema["Parameters"] as JArray;
            // Highest 1-based step found in the schema, so the step dropdown can offer every step
            // already in use.
            int maxStepSeen = 0;
            if (paramsArray != null)
            {
                foreach (var token in paramsArray)
                {
                    var p = token as JObject; if (p == null) continue;
                    var row = ParamRow.FromJson(p);
                    if (row == null) continue;
                    Rows.Add(row);
                    // StepDisplay is 1-based, so a step_index of 4 loads as "5" and raises
                    // maxStepSeen to 5.
                    int step; if (int.TryParse(row.StepDisplay, out step) && step > maxStepSeen) maxStepSeen = step;
                }
            }
            ParamsGrid.ItemsSource = Rows;

            // Evaluation section: existing entries first (preserve user/schema's
            // weight/direction), then supplement with evaluationProperties
            // items not already in the schema (default weight=1.0, direction=max).
            LoadEvaluation(this._originalSchema, evaluationProperties);
            EvalGrid.ItemsSource = EvalRows;

            // Build Step dropdown options from max(currentStepCount, highest seen in schema)
            int totalSteps = Math.Max(currentStepCount, maxStepSeen);
            // For example, currentStepCount 3 and a schema maximum of 5 give "1" to "5"; if both
            // are zero, the list still holds the single option "1".
            if (totalSteps < 1) totalSteps = 1;
            var stepList = new List<string>(totalSteps);
            for (int i = 1; i <= totalSteps; i++) stepList.Add(i.ToString());
            this.StepOptions = stepList;

            // Control dropdown options
            if (availableControls != null && availableControls.Count > 0)
            {
                // Names are trimmed, blanks are skipped, and the rest are sorted
                // case-insensitively; names that differ only in case collapse into the first one
                // added.
                var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var c in availableControls) if (!string.IsNullOrWhiteSpace(c)) set.Add(c.Trim());
                this.ControlOptions = new List<string>(set);
            }

            // Bindings read StepOptions, ControlOptions and the option lists from the window
            // itself, so those lists are assigned before this line.
            DataContext = this;

            // When optimisation is off, hide the algorithm / evaluation panels.
            if (!useOptim)
            {
                // Collapsing EvaluationPanel also turns off the K ≥ 1 check in Ok_Click, which
                // tests this panel's visibility.
                PreferencesPanel.Visibility = Visibility.Collapsed;
                EvaluationPanel.Visibility = Visibility.Collapsed;
            }

            // Whenever eval rows change, K changes, which changes the algorithm
            // options.
            EvalRows.CollectionChanged += OnEvalRowsChanged;
            // Rows added by LoadEvaluation arrived before the CollectionChanged handler existed,
            // so they are hooked here one by one; rows added later are hooked in
            // OnEvalRowsChanged.
            foreach (var r in EvalRows) r.PropertyChanged += OnEvalRowPropertyChanged;

            // Preselects the suggested algorithm; RefilterAlgorithms then replaces it if it is
            // hidden for the current K.
            SelectComboByTag(AlgorithmCombo, suggestedAlgorithm ?? "bo");
            RefilterAlgorithms();
        }

        /// <summary>
        /// Rebuilds EvalRows from the schema's Evaluation array and the optional fixed property
        /// list. Schema rows are keyed by trimmed name, case-insensitively, so a later duplicate
        /// replaces an earlier one. When a list is given, rows follow its order and schema rows
        /// whose names aren't listed are dropped. Listed names missing from the schema get a new
        /// scalar row with weight "1" and direction "max".
        /// </summary>
        private void LoadEvaluation(JObject schema, IList<string> evaluationProperties)
        {
            EvalRows.Clear();
            // Existing schema entries (preserve their weight/direction values).
            var existing = new Dictionary<string, EvalRow>(StringComparer.OrdinalIgnoreCase);
            var arr = schema?["Evaluation"] as JArray;
            if (arr != null)
            {
                foreach (var token in arr)
                {
                    var obj = token as JObject; if (obj == null) continue;
                    var row = EvalRow.FromJson(obj);
                    // Rows without a name can't be matched against evaluationProperties, so they
                    // are dropped.
                    if (string.IsNullOrWhiteSpace(row.Name)) continue;
                    existing[row.Name.Trim()] = row;
                }
            }
            // Anything in evaluationProperties that isn't already in the
            // schema gets added with default weight=1.0, direction=max.
            if (evaluationProperties == null)
            {
                // No fixed list — use whatever was in the schema as-is.
                foreach (var r in existing.Values) EvalRows.Add(r);
                return;
            }
            foreach (var raw in evaluationProperties)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var name = raw.Trim();
                // The lookup is case-insensitive, so " Score " in the list reuses a schema row
                // named "score" together with its weight and direction.
                if (existing.TryGetValue(name, out var r))
                {
                    EvalRows.Add(r);
                }
                else
                {
                    EvalRows.Add(new EvalRow { Name = name, Direction = "max",
                                                Role = "scalar", Weight = "1" });
                }
            }
        }

        /// <summary>
        /// Keeps the Role/Weight subscriptions in step with the collection, so removed rows stop
        /// triggering refilters.
        /// </summary>
        private void OnEvalRowsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null) foreach (EvalRow r in e.NewItems) r.PropertyChanged += OnEvalRowPropertyChanged;
            if (e.OldItems != null) foreach (EvalRow r in e.OldItems) r.PropertyChanged -= OnEvalRowPropertyChanged;
            RefilterAlgorithms();
        }

        /// <summary>
        /// Only Role and Weight affect K; edits to name, direction or source don't refilter.
        /// </summary>
        private void OnEvalRowPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Role" || e.PropertyName == "Weight")
                RefilterAlgorithms();
        }

        /// <summary>
        /// K counts the optimised criteria: all weighted scalars together form one composite, each
        /// objective row counts on its own, and info rows never count. For example, a scalar with
        /// weight 0.5, a scalar with weight 0, one objective and one info row give 1 + 1 = 2.
        /// </summary>
        private int ComputeK()
        {
            // K = (1 if any scalar with weight>0) + (count of role=objective).
            bool hasScalar = false;
            int objCount = 0;
            foreach (var r in EvalRows)
            {
                if (r.Role == "scalar")
                {
                    double w;
                    // A blank or unparseable weight counts as zero, so such a scalar adds nothing
                    // to K.
                    if (TryParseDouble(r.Weight, out w) && w > 0) hasScalar = true;
                }
                else if (r.Role == "objective")
                {
                    objCount++;
                }
            }
            return (hasScalar ? 1 : 0) + objCount;
        }

        /// <summary>
        /// Shows only the algorithms that match K, keeps the current choice if it stays visible,
        /// and refreshes the summary line.
        /// </summary>
        private void RefilterAlgorithms()
        {
            int k = ComputeK();
            // A K of 2 or more means multi-objective; a K of 0 is treated like single-objective.
            bool multi = k >= 2;
            // Visibility
            string current = (AlgorithmCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "bo";
            string keptTag = null;
            foreach (ComboBoxItem item in AlgorithmCombo.Items)
            {
                string tag = item.Tag as string ?? "";
                bool show = multi ? _multiObjAlgos.Contains(tag) : _singleObjAlgos.Contains(tag);
                item.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                if (show && tag == current) keptTag = tag;
            }
            if (keptTag == null)
            {
                // For example, if the user had "bo" and K rises to 2 with 12 observations, "bo" is
                // hidden and "motpe" is selected; with 30 or more observations it would be
                // "nsga2".
                string recommended = multi ? (_observationsCount >= 30 ? "nsga2" : "motpe") : "bo";
                SelectComboByTag(AlgorithmCombo, recommended);
            }
            int infoCount = EvalRows.Count(r => r.Role == "info");
            int objCount = EvalRows.Count(r => r.Role == "objective");
            bool hasScalar = EvalRows.Any(r => r.Role == "scalar" && TryParseDouble(r.Weight, out var w) && w > 0);
            // hasScalar is recomputed here because ComputeK returns only the sum.
            EvalSummaryText.Text = string.Format(
                "K={0} ({1}composite + {2} objective; {3} info). Algorithm list filtered by K.",
                k, hasScalar ? "1 " : "0 ", objCount, infoCount);
        }

        /// <summary>
        /// Selects the first item whose Tag matches exactly, case-sensitively; an unknown tag
        /// leaves the selection as it was.
        /// </summary>
        private static void SelectComboByTag(ComboBox box, string tag)
        {
            foreach (ComboBoxItem item in box.Items)
            {
                if ((item.Tag as string) == tag)
                {
                    item.IsSelected = true;
                    return;
                }
            }
        }

        private void AddRow_Click(object sender, RoutedEventArgs e)
        {
            // The Control setter in this initializer already derives "step0_control_name", and the
            // explicit Name sets the same value again.
            Rows.Add(new ParamRow
            {
                Include = true,
                StepDisplay = "1",
                Control = "control_name",
                Type = "continuous",
                RangeMin = "0",
                RangeMax = "100",
                Unit = "",
                Name = "step0_control_name"
            });
        }

        private void RemoveRow_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied to a list first, because removing rows changes SelectedItems
            // while it is being enumerated. With nothing selected, the last row is removed.
            var selected = ParamsGrid.SelectedItems.Cast<ParamRow>().ToList();
            if (selected.Count > 0)
            {
                foreach (var r in selected) Rows.Remove(r);
            }
            else if (Rows.Count > 0)
            {
                Rows.RemoveAt(Rows.Count - 1);
            }
        }

        /// <summary>
        /// Builds the final schema in stages. Any failed check shows a message and returns without
        /// setting DialogResult, so the window stays open for edits; setting it to true at the end
        /// closes the dialog.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // 1) Validate and build Evaluation array
            var evalArr = new JArray();
            foreach (var r in EvalRows)
            {
                // Rows with a blank name are left out of Evaluation.
                var name = (r.Name ?? "").Trim();
                if (string.IsNullOrEmpty(name)) continue;
                double w;
                // An unparseable weight is written as 0.0; for example, "abc" becomes 0.
                double wVal = TryParseDouble(r.Weight, out w) ? w : 0.0;
                evalArr.Add(new JObject
                {
                    ["name"]      = name,
                    ["direction"] = string.IsNullOrEmpty(r.Direction) ? "max" : r.Direction,
                    ["role"]      = string.IsNullOrEmpty(r.Role) ? "scalar" : r.Role,
                    ["weight"]    = wVal,
                    ["source"]    = (string.IsNullOrEmpty(r.Source) ? "" : r.Source.Trim()),
                });
            }
            // K must be >= 1 (need at least one objective or weighted scalar)
            // when optimisation is on, i.e. the evaluation panel is shown.
            int k = ComputeK();
            // When the evaluation panel is collapsed because optimisation is off, an empty
            // evaluation is accepted.
            if (k < 1 && EvaluationPanel.Visibility == Visibility.Visible)
            {
                MessageBox.Show(this,
                    "至少需要一个参与优化的评估属性（role=scalar 且 weight>0，或 role=objective）。",
                    "No objective",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // 2) Validate and build Parameters array
            var parameters = new JArray();
            var stepsUsed = new SortedSet<int>();
            foreach (var r in Rows)
            {
                // Unticked rows are dropped entirely and don't count toward KeyStepIndices.
                if (!r.Include) continue;
                int stepDisp;
                if (!int.TryParse((r.StepDisplay ?? "").Trim(), out stepDisp) || stepDisp < 1)
                {
                    MessageBox.Show(this, "Step 必须是 ≥ 1 的整数。当前行：" + r.Control,
                        "Invalid step", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // The user-facing step 3 becomes step_index 2.
                int stepIdx = stepDisp - 1;
                stepsUsed.Add(stepIdx);
                // A blank name falls back to "step{index}_{control}", the same pattern
                // ParamRow.SyncAutoName derives.
                var obj = new JObject
                {
                    ["id"]         = r.Id ?? "",
                    ["name"]       = string.IsNullOrWhiteSpace(r.Name)
                                        ? ("step" + stepIdx + "_" + r.Control)
                                        : r.Name.Trim(),
                    ["type"]       = string.IsNullOrEmpty(r.Type) ? "continuous" : r.Type,
                    ["step_index"] = stepIdx,
                    ["control"]    = r.Control ?? "",
                    ["unit"]       = r.Unit ?? ""
                };
                // Categorical parameters carry choices and a null range; other types carry a range
                // and null choices, so both keys are always present.
                if (string.Equals(r.Type, "categorical", StringComparison.OrdinalIgnoreCase))
                {
                    obj["choices"] = ParseChoices(r.Choices) ?? new JArray();
                    obj["range"] = JValue.CreateNull();
                }
                else
                {
                    double mn, mx;
                    // Both bounds must parse, otherwise range is null; the bounds are written as
                    // given, with no check that min ≤ max.
                    if (TryParseDouble(r.RangeMin, out mn) && TryParseDouble(r.RangeMax, out mx))
                        obj["range"] = new JArray(mn, mx);
                    else
                        obj["range"] = JValue.CreateNull();
                    obj["choices"] = JValue.CreateNull();
                }
                parameters.Add(obj);
            }
            if (parameters.Count == 0)
            {
                MessageBox.Show(this, "至少需要勾选一个 Parameter。", "No parameters",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 3) Keep a flat Objective block (first non-info eval row).
            var firstEval = EvalRows.FirstOrDefault(r =>
                r.Role != "info" && !string.IsNullOrWhiteSpace(r.Name));
            // Objective mirrors the first named eval row that isn't info, and falls back to "Total
            // Score"/"max" when no such row exists.
            var objectiveLegacy = new JObject
            {
                ["name"]      = firstEval?.Name ?? "Total Score",
                ["direction"] = firstEval?.Direction ?? "max",
                ["range"]     = JValue.CreateNull()
            };

            // Cloning the original keeps any keys the dialog doesn't edit; the four keys set below
            // replace whatever the proposal held.
            var final = (JObject)_originalSchema.DeepClone();
            final["Evaluation"]     = evalArr;
            final["Objective"]      = objectiveLegacy;
            final["Parameters"]     = parameters;
            // Holds the distinct step indices in use, in ascending order; for example, rows on
            // steps 3, 1 and 3 give [0, 2].
            final["KeyStepIndices"] = new JArray(stepsUsed.Select(i => (object)i).ToArray());

            ConfirmedSchema = final;
            Algorithm       = (AlgorithmCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "bo";

            // cmaes / nelder-mead have no categorical support — warn the
            // user before letting them start.
            if (Algorithm == "cmaes" || Algorithm == "nelder-mead")
            {
                // Cancelling this or the next warning returns with ConfirmedSchema and Algorithm
                // already set but DialogResult still unset.
                if (HasCategoricalParam(ConfirmedSchema))
                {
                    var msg = Algorithm +
                        " 不支持分类参数，可能会 fallback 到次优策略。继续吗？";
                    if (MessageBox.Show(this, msg, "Algorithm warning",
                                        MessageBoxButton.OKCancel, MessageBoxImage.Warning)
                        != MessageBoxResult.OK)
                        return;
                }
            }
            // K × Algorithm × N compat warning — high K with weak samplers is a
            // common mistake.
            var compatWarn = BuildAlgorithmKCompatWarning(k, Algorithm, _observationsCount);
            // An empty string means no warning applies.
            if (!string.IsNullOrEmpty(compatWarn)
                && MessageBox.Show(this, compatWarn, "Algorithm × K warning",
                                   MessageBoxButton.OKCancel, MessageBoxImage.Warning)
                != MessageBoxResult.OK)
                return;
            DialogResult = true;
        }

        /// <summary>
        /// Returns a warning text for the given K, algorithm and observation count n, or "" when
        /// none applies. Checks run from the highest K down, and the first match wins. For example,
        /// K=3 with "motpe" and n=4 reaches the K ≥ 2 branch with threshold 5 and warns; with n=5
        /// it returns "". K=4 with any other algorithm falls through to the K ≥ 2 branch.
        /// </summary>
        private static string BuildAlgorithmKCompatWarning(int k, string algorithm, int n)
        {
            algorithm = (algorithm ?? "").ToLowerInvariant();
            if (k >= 6)
            {
                return "K=" + k + " 个目标已超出 NSGA-II/MOTPE 的有效辨别范围。"
                    + "Pareto 前沿在高维度下几乎退化（绝大多数点互不占优），结果区分度差。\r\n"
                    + "建议合并部分目标（role=scalar 入加权综合）或换 NSGA-III / 偏好向量方法（项目暂未集成）。继续？";
            }
            if (k == 5)
            {
                return "K=5 已接近 " + algorithm.ToUpperInvariant() + " 的实用上限。"
                    + "需要 N≥80 才能稳定收敛，当前 N=" + n + "。Pareto 判别力可能不足。继续？";
            }
            if (k == 4)
            {
                if (algorithm == "motpe")
                    return "MOTPE 在 K=4 时收敛较慢，建议至少 N≥20，当前 N=" + n + "。如观察到 Pareto 区分度不足可换 NSGA-II（需要 N≥40）。继续？";
                if (algorithm == "nsga2")
                    return "NSGA-II 在 K=4 时需要较大种群才有判别力，建议 N≥40，当前 N=" + n + "。如样本不足可先用 MOTPE 探索几轮。继续？";
            }
            if (k >= 2)
            {
                if (algorithm == "motpe" || algorithm == "nsga2")
                {
                    int thr = algorithm == "nsga2" ? 10 : 5;
                    if (n < thr)
                        return algorithm.ToUpperInvariant() + " 在 N<" + thr + " 时近似随机搜索（当前 N=" + n + "）。"
                            + "建议先跑几次任意算法积累观测点，再切到这个 sampler。继续？";
                }
            }
            return "";
        }

        /// <summary>
        /// Parses with the invariant culture whatever the user's locale, so "." is the decimal
        /// separator. Blank input fails and leaves v at 0.
        /// </summary>
        private static bool TryParseDouble(string s, out double v)
        {
            v = 0.0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            return double.TryParse(s.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out v);
        }

        /// <summary>
        /// Text that starts with "[" is first tried as a JSON array. If that parse fails, or there
        /// is no bracket, the text is split on commas and semicolons. For example, "a, b; c" gives
        /// ["a","b","c"] and "[1,2" gives ["[1","2"]. Blank input returns null.
        /// </summary>
        private static JArray ParseChoices(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            var t = s.Trim();
            if (t.StartsWith("["))
            {
                try { return JArray.Parse(t); } catch { }
            }
            var arr = new JArray();
            foreach (var piece in t.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                arr.Add(piece.Trim());
            return arr;
        }

        /// <summary>
        /// Any exception while reading the array, such as one from a malformed entry, is treated as
        /// no categorical parameter.
        /// </summary>
        private static bool HasCategoricalParam(JObject schema)
        {
            try
            {
                var parameters = schema["Parameters"] as JArray;
                if (parameters == null) return false;
                foreach (var p in parameters)
                    if ((string)p["type"] == "categorical") return true;
            }
            catch { }
            return false;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }

    /// <summary>
    /// Editable evaluation row bound to EvalGrid. Every value is kept as text, and each setter
    /// raises PropertyChanged, which the window uses to recompute K.
    /// </summary>
    public class EvalRow : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }

        private string _name      = "";
        private string _direction = "max";
        private string _role      = "scalar";
        private string _weight    = "1";
        private string _source    = "";

        public string Name      { get { return _name;      } set { _name = value;      Raise("Name"); } }
        public string Direction { get { return _direction; } set { _direction = value; Raise("Direction"); } }
        public string Role      { get { return _role;      } set { _role = value;      Raise("Role"); } }
        public string Weight    { get { return _weight;    } set { _weight = value;    Raise("Weight"); } }
        public string Source    { get { return _source;    } set { _source = value;    Raise("Source"); } }

        public static EvalRow FromJson(JObject o)
        {
            // A missing or null weight loads as "1"; any other token keeps its text form,
            // including a non-number, which Ok_Click later writes as 0.
            string w = "1";
            if (o["weight"] != null && o["weight"].Type != JTokenType.Null)
                w = o["weight"].ToString();
            return new EvalRow
            {
                Name      = (string)o["name"] ?? "",
                Direction = (string)o["direction"] ?? "max",
                Role      = (string)o["role"] ?? "scalar",
                Weight    = w,
                Source    = (string)o["source"] ?? ""
            };
        }
    }

    /// <summary>
    /// Editable parameter row bound to ParamsGrid. All numeric fields are text so the grid accepts
    /// any input, and Ok_Click parses and validates them.
    /// </summary>
    public class ParamRow : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private bool _include = true;
        private string _stepDisplay = "1";
        private string _control = "";
        private string _type = "continuous";
        private string _rangeMin = "";
        private string _rangeMax = "";
        private string _choices = "";
        private string _unit = "";
        private string _name = "";

        public bool Include
        {
            get { return _include; }
            set { _include = value; Raise("Include"); }
        }
        // Step is 1-based for users; mapped to 0-based step_index for schema
        public string StepDisplay
        {
            get { return _stepDisplay; }
            // Setting StepDisplay or Control overwrites Name, discarding a hand-typed name.
            set { _stepDisplay = value; Raise("StepDisplay"); SyncAutoName(); }
        }
        public string Control
        {
            get { return _control; }
            set { _control = value; Raise("Control"); SyncAutoName(); }
        }
        public string Type
        {
            get { return _type; }
            set { _type = value; Raise("Type"); }
        }
        public string RangeMin
        {
            get { return _rangeMin; }
            set { _rangeMin = value; Raise("RangeMin"); }
        }
        public string RangeMax
        {
            get { return _rangeMax; }
            set { _rangeMax = value; Raise("RangeMax"); }
        }
        public string Choices
        {
            get { return _choices; }
            set { _choices = value; Raise("Choices"); }
        }
        public string Unit
        {
            get { return _unit; }
            set { _unit = value; Raise("Unit"); }
        }
        public string Name
        {
            get { return _name; }
            set { _name = value; Raise("Name"); }
        }
        /// <summary>
        /// Id raises no change notification and is copied from and back to the schema's "id"
        /// unchanged.
        /// </summary>
        public string Id { get; set; } = "";

        private void Raise(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
        // Re-derive Name = "step{stepIdx}_{control}" whenever step or control changes
        private void SyncAutoName()
        {
            // For example, StepDisplay "3" and Control " temp " give "step2_temp"; a blank,
            // non-numeric or zero step counts as 1 and gives "step0_...".
            int step = 1;
            if (!int.TryParse((_stepDisplay ?? "").Trim(), out step) || step < 1) step = 1;
            string ctrl = (_control ?? "").Trim();
            Name = "step" + (step - 1) + "_" + ctrl;
        }

        public static ParamRow FromJson(JObject p)
        {
            if (p == null) return null;
            var r = new ParamRow
            {
                Include = true,
                Id = (string)p["id"] ?? "",
                Type = (string)p["type"] ?? "continuous",
                Control = (string)p["control"] ?? "",
                Unit = (string)p["unit"] ?? ""
            };
            // A missing, null or non-integer step_index loads as 0, shown as step "1".
            int stepIdx = 0;
            if (p["step_index"] != null && p["step_index"].Type != JTokenType.Null)
            {
                try { stepIdx = (int)p["step_index"]; } catch { stepIdx = 0; }
            }
            r.StepDisplay = (stepIdx + 1).ToString();
            // The loaded name, set after Control and StepDisplay, whose setters re-derive it.
            r.Name = (string)p["name"] ?? r.Name;
            var range = p["range"] as JArray;
            // A range with fewer than two entries leaves both bounds blank.
            if (range != null && range.Count >= 2)
            {
                r.RangeMin = range[0]?.ToString() ?? "";
                r.RangeMax = range[1]?.ToString() ?? "";
            }
            var choices = p["choices"] as JArray;
            if (choices != null && choices.Count > 0)
                r.Choices = string.Join(", ", choices.Select(t => (string)t));
            return r;
        }
    }
}
