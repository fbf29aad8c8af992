/*
 * Declares a chart of named groups holding named curves, each addressed by group and curve name;
 * curves are created, extended by AppendPoints (with a count of leading points to drop) or
 * removed, and the chart exported as PNG bytes or a file.
 */
using System.Collections.Generic;

namespace DalvaNia.Core.Interfaces
{
    public interface ICVDChart
    {
        void SyncGroups(IEnumerable<string> desiredGroups);
        void SetAxisTitles(string group, string xTitle, string yTitle);
        bool HasGroup(string group);
        bool HasCurve(string group, string curveName);
        void EnsureCurve(string group, string curveName, double[] xs, double[] ys);
        void AppendPoints(string group, string curveName, double[] newXs, double[] newYs, int removeFromFront);
        void RemoveCurve(string group, string curveName);
        void ClearGroup(string group);
        void ClearAllCurves();
        void ResetAll();
        void RefreshIfDirty();
        byte[] CapturePng();
        void SaveImage(string filePath);
    }
}
