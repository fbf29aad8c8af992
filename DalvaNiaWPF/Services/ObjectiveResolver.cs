/*
 * Turns an optimization schema into a list of objectives and computes each history entry's
 * objective vector from it. BuildObjectives reads the schema's Evaluation rows: scalar rows with
 * positive weight fold into one composite objective placed first, and each objective row becomes
 * its own entry. A top-level Objective is the fallback. ComputeY walks that same list in order, so
 * y[i] lines up with objectives[i], while FindEvaluationScore and TryDouble pull individual scores
 * out of loosely typed JSON.
 */
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace DalvaNiaWPF.Services
{
    public static class ObjectiveResolver
    {
        /// <summary>
        /// Kind is "composite" for a weighted or top-level score and "objective" for a single named
        /// evaluation row; ComputeY branches on it.
        /// </summary>
        public sealed class ObjectiveSpec
        {
            public string Name;
            public string Direction;
            public string Kind;
        }

        public static List<ObjectiveSpec> BuildObjectives(JObject schema)
        {
            var result = new List<ObjectiveSpec>();
            if (schema == null) return result;

            var evalToken = schema["Evaluation"] as JArray;
            if (evalToken != null && evalToken.Count > 0)
            {
                bool hasScalar = false;
                foreach (var it in evalToken)
                {
                    var o = it as JObject;
                    if (o == null) continue;
                    if ((string)o["role"] != "scalar") continue;
                    // Missing or unparsable weights count as 0, so a scalar row only triggers the
                    // composite when its weight is positive.
                    if ((TryDouble(o["weight"]) ?? 0.0) > 0.0) hasScalar = true;
                }
                if (hasScalar)
                {
                    result.Add(new ObjectiveSpec
                    {
                        Name       = "WeightedScalar",
                        Direction  = "max",
                        Kind       = "composite"
                    });
                }
                foreach (var it in evalToken)
                {
                    var o = it as JObject;
                    if (o == null) continue;
                    if ((string)o["role"] != "objective") continue;
                    result.Add(new ObjectiveSpec
                    {
                        Name       = (string)o["name"] ?? "",
                        Direction  = (string)o["direction"] ?? "max",
                        Kind       = "objective"
                    });
                }
            }

            // Reached both when Evaluation is absent and when it has no qualifying rows, for
            // example only scalar rows with zero weight.
            if (result.Count == 0)
            {
                var objective = schema["Objective"] as JObject;
                if (objective != null)
                {
                    result.Add(new ObjectiveSpec
                    {
                        Name       = (string)objective["name"] ?? "Score",
                        Direction  = (string)objective["direction"] ?? "max",
                        Kind       = "composite"
                    });
                }
            }
            return result;
        }

        public static double[] ComputeY(JObject historyEntry, JObject schema,
                                        IList<ObjectiveSpec> objectives)
        {
            if (historyEntry == null || objectives == null || objectives.Count == 0) return null;

            var evalArr = schema?["Evaluation"] as JArray;
            var evalRows = historyEntry["evaluation"] ?? historyEntry["Evaluation"];

            // Without Evaluation rows, a lone composite objective takes the entry's own Score (or
            // score) value directly.
            if (evalArr == null || evalArr.Count == 0)
            {
                if (objectives.Count == 1 && objectives[0].Kind == "composite")
                {
                    double? s = TryDouble(historyEntry["Score"] ?? historyEntry["score"]);
                    if (!s.HasValue) return null;
                    return new[] { s.Value };
                }
            }

            var y = new double[objectives.Count];
            for (int i = 0; i < objectives.Count; i++)
            {
                var spec = objectives[i];
                if (spec.Kind == "composite")
                {
                    if (evalArr == null) return null;
                    double num = 0.0, den = 0.0;
                    // Computes a weighted mean of scalar scores with "min" rows negated: weights 2
                    // (max, score 0.8) and 1 (min, score 0.5) give (1.6 − 0.5) / 3 ≈ 0.367. Any
                    // missing score makes the whole vector null.
                    foreach (var it in evalArr)
                    {
                        var o = it as JObject;
                        if (o == null) continue;
                        if ((string)o["role"] != "scalar") continue;
                        double w = TryDouble(o["weight"]) ?? 0.0;
                        if (w <= 0) continue;
                        string name = (string)o["name"] ?? "";
                        double? s = FindEvaluationScore(evalRows, name);
                        if (!s.HasValue) return null;
                        double sign = (((string)o["direction"]) ?? "max") == "min" ? -1.0 : 1.0;
                        num += sign * w * s.Value;
                        den += w;
                    }
                    // With no positive weights den stays 0, so null is returned instead of
                    // dividing by zero.
                    if (den <= 0) return null;
                    y[i] = num / den;
                }
                else
                {
                    double? s = FindEvaluationScore(evalRows, spec.Name);
                    if (!s.HasValue) return null;
                    y[i] = s.Value;
                }
            }
            return y;
        }

        public static double? GetObjectiveValue(JObject historyEntry, JObject schema,
                                                IList<ObjectiveSpec> objectives, int index)
        {
            if (objectives == null || index < 0 || index >= objectives.Count) return null;
            // Computes the full vector and then picks one element, so a missing score for any
            // objective hides the requested one too.
            double[] y = ComputeY(historyEntry, schema, objectives);
            if (y == null || index >= y.Length) return null;
            return y[index];
        }

        /// <summary>
        /// Formats the token as invariant text and parses it with NumberStyles.Any, so both numbers
        /// and numeric strings work; null, JSON null and text such as "abc" give null.
        /// </summary>
        public static double? TryDouble(JToken tok)
        {
            if (tok == null || tok.Type == JTokenType.Null) return null;
            double v;
            if (double.TryParse(System.Convert.ToString(tok, CultureInfo.InvariantCulture), NumberStyles.Any,
                                CultureInfo.InvariantCulture, out v))
                return v;
            return null;
        }

        /// <summary>
        /// Accepts rows either as a JSON array or as a string holding one; a malformed string is
        /// caught and yields null.
        /// </summary>
        public static double? FindEvaluationScore(JToken evalRows, string propName)
        {
            try
            {
                JArray rows = null;
                var arr = evalRows as JArray;
                if (arr != null) rows = arr;
                else
                {
                    var str = evalRows as JValue;
                    if (str != null && str.Type == JTokenType.String)
                        rows = JArray.Parse((string)str);
                }
                if (rows == null) return null;

                foreach (var it in rows)
                {
                    var row = it as JObject;
                    if (row == null) continue;
                    // Takes the row name from "property", else from "name", and compares it
                    // case-insensitively. The first matching row decides, even when its score
                    // cannot be parsed.
                    string name = (string)row["property"] ?? (string)row["name"];
                    if (!string.Equals(name, propName, System.StringComparison.OrdinalIgnoreCase)) continue;
                    return TryDouble(row["score"]);
                }
            }
            catch { }
            return null;
        }
    }
}
