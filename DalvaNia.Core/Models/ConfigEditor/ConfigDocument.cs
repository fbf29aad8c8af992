/*
 * Loads an editable configuration of system settings, ports and devices from plain XML or from a
 * .lab zip archive, and saves it back in either form. Loading clears and refills the collections,
 * renames each device's Script tag to PyDriver, then imports metadata from every driver file it
 * can resolve. Saving first writes device metadata to those files, then rebuilds the XML from the
 * model. A .lab is unpacked into a temp folder keyed by its path, where its packed drivers are
 * referenced while editing, and saving repacks them under drivers/. Edits set IsDirty through
 * MarkDirty, and each load or save clears it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using DalvaNia.Core.ViewModels;

namespace DalvaNia.Core.Models.ConfigEditor
{
    /// <summary>
    /// Ports and devices get this document in their constructors. ControlNode reaches it through
    /// its parent device to call MarkDirty. FilePath and IsDirty change only inside this class.
    /// </summary>
    public class ConfigDocument : ViewModelBase
    {
        /// <summary>
        /// Name of the XML entry inside a .lab archive and of its extracted copy in the work
        /// folder. Loading requires it, and saving writes it as the first entry.
        /// </summary>
        private const string LabConfigEntry = "config.xml";
        private const string LabDriversDir = "drivers";

        private string _filePath = "";
        private bool _isDirty;

        public ConfigDocument()
        {
            Ports = new ObservableCollection<PortNode>();
            AllDevices = new ObservableCollection<DeviceNode>();
            // The collections are get-only and created once. Loading only clears and refills them,
            // so bindings to them stay attached across reloads.
            System = new SystemSettings();
            System.Attach(this);
        }

        public ObservableCollection<PortNode> Ports { get; }
        public ObservableCollection<DeviceNode> AllDevices { get; }
        public SystemSettings System { get; }

        public string FilePath
        {
            get { return _filePath; }
            private set { Set(ref _filePath, value, nameof(FilePath)); }
        }

        public bool IsDirty
        {
            get { return _isDirty; }
            private set { Set(ref _isDirty, value, nameof(IsDirty)); }
        }

        /// <summary>
        /// Raises a change notice only on the first edit after a clean state. Later edits return
        /// early.
        /// </summary>
        internal void MarkDirty()
        {
            if (!_isDirty) IsDirty = true;
        }

        /// <summary>
        /// Public so callers can mark the current state as saved. The load and save paths call it
        /// as their last step.
        /// </summary>
        public void ClearDirty()
        {
            IsDirty = false;
        }

        /// <summary>
        /// Raised by Load only after either format has loaded without throwing. SaveAs does not
        /// raise it.
        /// </summary>
        public event Action Reloaded;

        /// <summary>
        /// Keeps device port references in step with a port rename. Each PortRef is a semicolon
        /// list whose entries are trimmed and compared ordinally, and only exact matches are
        /// replaced. Example: renaming COM1 to COM9 turns "COM1; COM2" into "COM9;COM2", while an
        /// entry "com1" stays. A PortRef with no match is not rewritten, so it keeps its spacing.
        /// </summary>
        internal void OnPortRenamed(PortNode port, string oldName, string newName)
        {
            // The document becomes dirty even when the old name is empty or equals the new one.
            MarkDirty();
            if (string.IsNullOrEmpty(oldName) || oldName == newName) return;

            foreach (var d in AllDevices)
            {
                var refValue = d.PortRef;
                if (string.IsNullOrEmpty(refValue)) continue;
                var parts = refValue.Split(';').Select(p => p.Trim()).ToArray();
                var changed = false;
                for (var i = 0; i < parts.Length; i++)
                    if (string.Equals(parts[i], oldName, StringComparison.Ordinal))
                    {
                        parts[i] = newName;
                        changed = true;
                    }

                // Writes back through PortRef only on a match, so devices that do not reference
                // the old name see no change.
                if (changed) d.PortRef = string.Join(";", parts);
            }
        }

        // =========================================================
        // Load
        // =========================================================
        public void Load(string path)
        {
            // The extension alone picks the format. A path ending in .lab, in any case, is read as
            // a zip archive, and anything else as plain XML.
            if (IsLabPath(path))
                LoadFromLab(path);
            else
                LoadFromXml(path);
            // Listeners are notified only after a load that did not throw, so they see a fully
            // filled model.
            Reloaded?.Invoke();
        }

        private void LoadFromXml(string path)
        {
            var doc = new XmlDocument();
            // With no resolver, references to external resources such as a DTD are not fetched
            // while loading.
            doc.XmlResolver = null;
            doc.Load(path);
            LoadFromXmlDocument(doc);
            FilePath = path;
            // Runs after the system fields are loaded, because ResolveDriverPath joins relative
            // driver names with the DriverPath system field.
            ImportDriverMetadataForAllDevices();
            // Cleared last, so the loaded model starts unmodified regardless of what the import
            // changed.
            ClearDirty();
        }

        /// <summary>
        /// Clears all four collections before looking for the root. A file without a SysInfo root
        /// therefore throws with the model already emptied, while FilePath keeps its earlier value.
        /// </summary>
        private void LoadFromXmlDocument(XmlDocument xml)
        {
            Ports.Clear();
            AllDevices.Clear();
            System.Fields.Clear();
            System.CustomFields.Clear();

            // A bare name matches only a document element named exactly SysInfo. Info, PortInfo
            // and DeviceInfo are each optional, and a missing one leaves its part empty.
            var root = xml.SelectSingleNode("SysInfo");
            if (root == null) throw new InvalidDataException("Missing SysInfo root");

            LoadSystem(root.SelectSingleNode("Info"));
            LoadPorts(root.SelectSingleNode("PortInfo"));
            LoadDevices(root.SelectSingleNode("DeviceInfo"));

            // Must follow LoadDevices, because it renames the Script field each device read from
            // the file.
            NormalizeDeviceDriverTags();

            foreach (var p in Ports)
            {
                // Ports of type YouRenPort, in any case, get Port set to "23" when that field is
                // missing or blank. Other ports are left as read.
                if (StringComparer.OrdinalIgnoreCase.Equals(p.Type, "YouRenPort"))
                {
                    if (!p.Fields.TryGetValue("Port", out var portNumber) || string.IsNullOrWhiteSpace(portNumber))
                        p.Fields["Port"] = "23";
                }
            }

            // The baseline is captured only after all fields, including the default above, are in
            // place.
            foreach (var p in Ports) p.CaptureGatewayPushBaseline();
        }

        /// <summary>
        /// The file's tag for the driver is Script, while the model uses PyDriver. A device with a
        /// Script element ends up with only PyDriver holding its value, and WriteDeviceChildren
        /// reverses this on save.
        /// </summary>
        private void NormalizeDeviceDriverTags()
        {
            foreach (var d in AllDevices)
            {
                if (d.Fields.TryGetValue("Script", out var script))
                {
                    d.Fields["PyDriver"] = script ?? "";
                    d.Fields.Remove("Script");
                }
            }
        }

        /// <summary>
        /// Follows the XML path but reads the config.xml extracted from the archive, then repoints
        /// packed driver references at their extracted files.
        /// </summary>
        private void LoadFromLab(string labPath)
        {
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(ExtractLab(labPath));
            LoadFromXmlDocument(doc);
            // FilePath is the .lab itself, not the extracted config.xml, so later saves and
            // TryGetLabEntryName work on the archive.
            FilePath = labPath;

            foreach (var d in AllDevices)
            {
                if (!d.Fields.TryGetValue("PyDriver", out var pyDriver) || string.IsNullOrWhiteSpace(pyDriver)) continue;
                // A value such as drivers/meter.py becomes the full path of that file in the work
                // folder. Absolute paths, and drivers not found after extraction, keep their
                // value.
                var localPath = ExtractedDriverPath(labPath, pyDriver);
                if (localPath != null)
                    d.Fields["PyDriver"] = localPath;
            }

            ImportDriverMetadataForAllDevices();
            ClearDirty();
        }

        /// <summary>Extracts a .lab where it is not yet, or is older than the .lab, and gives its config.xml there.</summary>
        public static string ExtractLab(string labPath)
        {
            var workDir = GetLabWorkDir(labPath);
            var labConfig = Path.Combine(workDir, LabConfigEntry);
            // Extraction is skipped when the work folder already holds a config.xml whose write
            // time is not older than the archive's. Reopening an unchanged .lab therefore reuses
            // the earlier extraction.
            var needExtract = !Directory.Exists(workDir) || !File.Exists(labConfig) || File.GetLastWriteTimeUtc(labPath) > File.GetLastWriteTimeUtc(labConfig);
            if (needExtract)
            {
                // Errors here are ignored. A folder that cannot be created surfaces later as the
                // missing config.xml exception.
                try { Directory.CreateDirectory(workDir); } catch { }
                try
                {
                    // The path is made to end with a separator so the prefix test below accepts
                    // only paths inside the folder. Otherwise a folder named abcd would also match
                    // a base of abc.
                    var baseFull = Path.GetFullPath(workDir);
                    if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                        baseFull += Path.DirectorySeparatorChar;
                    using (var fs = File.OpenRead(labPath))
                    using (var zip = new ZipArchive(fs, ZipArchiveMode.Read))
                    {
                        foreach (var entry in zip.Entries)
                        {
                            // Entries with an empty Name are folder entries and have no content to
                            // write.
                            if (string.IsNullOrEmpty(entry.Name)) continue;
                            var rel = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                            string outPath;
                            try { outPath = Path.GetFullPath(Path.Combine(workDir, rel)); }
                            catch { continue; }
                            // Entries whose resolved path falls outside the work folder, for
                            // example through ../ segments, are skipped.
                            if (!outPath.StartsWith(baseFull, StringComparison.Ordinal)) continue;
                            try { Directory.CreateDirectory(Path.GetDirectoryName(outPath)); } catch { }
                            // A failure on one entry skips only that entry. Existing files of the
                            // same name are overwritten by File.Create.
                            try
                            {
                                using (var es = entry.Open())
                                using (var outStream = File.Create(outPath))
                                    es.CopyTo(outStream);
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }

            // Whatever failed during extraction, the only error reported is a missing config.xml.
            // A config.xml left by an earlier extraction is still returned.
            if (!File.Exists(labConfig))
                throw new InvalidDataException(".lab missing config.xml");
            return labConfig;
        }

        /// <summary>Where a driver packed in a .lab ("drivers/…") is once extracted; null for another driver path.</summary>
        public static string ExtractedDriverPath(string labPath, string pyDriver)
        {
            // Keeps only the file name, so drivers/sub/x.py maps to x.py in the work folder's
            // drivers directory. Backslashes are turned into slashes first, and the prefix test
            // ignores case. Returns null when that file does not exist.
            var driversDir = Path.Combine(GetLabWorkDir(labPath), LabDriversDir);
            var norm = pyDriver.Replace('\\', '/');
            if (!norm.StartsWith("drivers/", StringComparison.OrdinalIgnoreCase)) return null;
            var fileName = Path.GetFileName(norm);
            var localPath = Path.Combine(driversDir, fileName);
            return File.Exists(localPath) ? localPath : null;
        }

        private static bool IsLabPath(string path)
        {
            return !string.IsNullOrEmpty(path)
                && path.EndsWith(".lab", StringComparison.OrdinalIgnoreCase);
        }

        private static string GetLabWorkDir(string labPath)
        {
            // One folder per .lab path: two .lab files of one name in different folders never share it.
            byte[] key;
            using (var sha = global::System.Security.Cryptography.SHA256.Create())
                key = sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(labPath).ToUpperInvariant()));
            // The hash input is the full path upper-cased, so paths differing only in case share a
            // folder. Its first four bytes become eight hex digits with the dashes removed.
            // Example: C:\Lab\plant.lab maps to DalvaNia_lab\plant_ plus those eight digits, under
            // the temp folder.
            return Path.Combine(Path.GetTempPath(), "DalvaNia_lab",
                Path.GetFileNameWithoutExtension(labPath) + "_" + BitConverter.ToString(key, 0, 4).Replace("-", ""));
        }

        private void LoadSystem(XmlNode info)
        {
            if (info == null) return;
            // Elements named among FieldSchema's known system keys go into Fields, where a
            // repeated element overwrites the earlier value. Any other element is kept as a custom
            // field under its original tag, repeats included.
            var known = new HashSet<string>(FieldSchema.GetKnownSystemKeys(), StringComparer.OrdinalIgnoreCase);
            foreach (XmlNode child in info.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Element) continue;
                // client_name, in any case, is looked up as Workspace. If Workspace is a known
                // key, the value is stored and later saved under the Workspace tag; otherwise it
                // stays a custom field named client_name.
                var key = string.Equals(child.Name, "client_name", StringComparison.OrdinalIgnoreCase)
                    ? "Workspace" : child.Name;
                if (known.Contains(key)) System.Fields[key] = child.InnerText;
                else System.CustomFields.Add(new CustomFieldItem(child.Name, child.InnerText));
            }
        }

        /// <summary>
        /// Each element under PortInfo becomes a port named by its tag, in file order.
        /// SetFieldFromXml decides for each child where its value goes.
        /// </summary>
        private void LoadPorts(XmlNode portInfo)
        {
            if (portInfo == null) return;
            foreach (XmlNode portEl in portInfo.ChildNodes)
            {
                if (portEl.NodeType != XmlNodeType.Element) continue;
                var port = new PortNode(this, portEl.Name);
                foreach (XmlNode child in portEl.ChildNodes)
                {
                    if (child.NodeType != XmlNodeType.Element) continue;
                    port.SetFieldFromXml(child.Name, child.InnerText);
                }
                Ports.Add(port);
            }
        }

        private void LoadDevices(XmlNode deviceInfo)
        {
            if (deviceInfo == null) return;
            foreach (XmlNode devEl in deviceInfo.ChildNodes)
            {
                if (devEl.NodeType != XmlNodeType.Element) continue;
                var dev = new DeviceNode(this, devEl.Name);
                // Full mode (addOnlyMissing false), so every child element is applied to the new
                // device.
                LoadDeviceFromElement(devEl, dev, false);
                AllDevices.Add(dev);
            }
        }

        /// <summary>
        /// Fills a device from its element. Children with type="control" become ControlNode
        /// entries, and all others go to SetFieldFromXml. With addOnlyMissing true it merges into
        /// an existing device: controls and custom fields already present by name, in any case, are
        /// kept, and a known field is filled only when it is absent, blank or a none sentinel.
        /// </summary>
        public static void LoadDeviceFromElement(XmlNode deviceEl, DeviceNode dev, bool addOnlyMissing)
        {
            if (deviceEl == null || dev == null) return;
            // The two sets exist only in merge mode. They grow as elements are added, so a name
            // repeated within the same element is taken only once.
            HashSet<string> existingControls = null, existingCustomNames = null;
            if (addOnlyMissing)
            {
                existingControls = new HashSet<string>(
                    dev.Controls.Select(c => c.Name ?? ""), StringComparer.OrdinalIgnoreCase);
                existingCustomNames = new HashSet<string>(
                    dev.CustomFields.Select(cf => cf.Key ?? ""), StringComparer.OrdinalIgnoreCase);
            }

            foreach (XmlNode child in deviceEl.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Element) continue;
                // The cast holds because non-element nodes were skipped above. GetAttribute
                // returns an empty string when type is absent, and the comparison is
                // case-sensitive.
                if (((XmlElement)child).GetAttribute("type") == "control")
                {
                    if (addOnlyMissing && existingControls.Contains(child.Name)) continue;
                    var ctrl = new ControlNode(dev, child.Name);
                    foreach (XmlNode fieldEl in child.ChildNodes)
                    {
                        if (fieldEl.NodeType != XmlNodeType.Element) continue;
                        ctrl.SetFieldFromXml(fieldEl.Name, fieldEl.InnerText);
                    }
                    dev.Controls.Add(ctrl);
                    if (addOnlyMissing) existingControls.Add(child.Name);
                    continue;
                }

                if (addOnlyMissing)
                {
                    // Example in merge mode: an existing known field holding None is replaced by
                    // the element's text, while one holding 5 is kept.
                    var isKnown = DeviceNode.KnownKeys.Contains(child.Name);
                    var alreadySet = isKnown
                        ? (dev.Fields.TryGetValue(child.Name, out var existingValue) && !IsUnsetOrNoneSentinel(existingValue))
                        : existingCustomNames.Contains(child.Name);
                    if (alreadySet) continue;
                    dev.SetFieldFromXml(child.Name, child.InnerText);
                    if (!isKnown) existingCustomNames.Add(child.Name);
                }
                else
                {
                    dev.SetFieldFromXml(child.Name, child.InnerText);
                }
            }
        }

        /// <summary>
        /// Null, whitespace, the listed sentinel text, and None in any case (after trimming) all
        /// count as no value.
        /// </summary>
        private static bool IsUnsetOrNoneSentinel(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return true;
            var t = v.Trim();
            return t == "无" || t.Equals("None", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes device fields, custom fields and controls under the device element.
        /// </summary>
        public static void WriteDeviceChildren(
            XmlDocument xml,
            XmlElement deviceEl,
            DeviceNode d,
            string pyDriverOverride,
            ICollection<string> excludeFields = null)
        {
            // The model's PyDriver is written under the Script tag, and any stored Script field is
            // dropped so the tag appears only once. A non-null pyDriverOverride replaces only that
            // value. Example: a device with PyDriver C:\d\a.py saved into a .lab with override
            // drivers/a.py gets <Script>drivers/a.py</Script>.
            foreach (var kv in d.Fields)
            {
                // excludeFields is matched with the collection's own comparison, before the Script
                // handling below.
                if (excludeFields != null && excludeFields.Contains(kv.Key))
                    continue;
                if (string.Equals(kv.Key, "Script", StringComparison.OrdinalIgnoreCase))
                    continue;
                var pyDriver = string.Equals(kv.Key, "PyDriver", StringComparison.OrdinalIgnoreCase);
                var outKey = pyDriver ? "Script" : kv.Key;
                var outVal = pyDriver && pyDriverOverride != null ? pyDriverOverride : kv.Value;
                AppendTextElement(xml, deviceEl, outKey, outVal);
            }

            foreach (var cf in d.CustomFields)
            {
                if (string.IsNullOrEmpty(cf.Key)) continue;
                AppendTextElement(xml, deviceEl, cf.Key, cf.Value);
            }

            // Each control becomes a child element marked type="control", the same marker
            // LoadDeviceFromElement uses to read it back. The control's fields and custom fields
            // become its children.
            foreach (var ctrl in d.Controls)
            {
                var ctrlEl = xml.CreateElement(SafeElementName(ctrl.Name));
                ctrlEl.SetAttribute("type", "control");
                deviceEl.AppendChild(ctrlEl);

                foreach (var kv in ctrl.Fields)
                    AppendTextElement(xml, ctrlEl, kv.Key, kv.Value);
                foreach (var cf in ctrl.CustomFields)
                {
                    if (string.IsNullOrEmpty(cf.Key)) continue;
                    AppendTextElement(xml, ctrlEl, cf.Key, cf.Value);
                }
            }
        }

        // =========================================================
        // Save
        // =========================================================
        public void Save()
        {
            // A document that was never loaded or saved has no path to reuse.
            if (string.IsNullOrEmpty(FilePath))
                throw new InvalidOperationException("FilePath is empty; call SaveAs first.");
            SaveAs(FilePath);
        }

        public void SaveAs(string path)
        {
            // The target's extension decides the format. Saving a loaded .lab as .xml writes plain
            // XML with driver paths as they are stored.
            if (IsLabPath(path))
                SaveAsLab(path);
            else
                SaveAsXml(path);
        }

        private void SaveAsXml(string path)
        {
            // Driver files are synced before the XML is built, on every save in either format.
            SyncDriverFiles();
            // No rewriter is passed, so PyDriver values are written exactly as they are in the
            // model.
            var doc = BuildXmlDocument(null);
            using (var writer = XmlWriter.Create(path, CreateWriterSettings()))
                doc.Save(writer);
            FilePath = path;
            ClearDirty();
        }

        private void SaveAsLab(string labPath)
        {
            SyncDriverFiles();

            // Maps each distinct resolved driver file to one archive entry, and each device to its
            // entry path. Devices whose driver does not resolve get no entry and keep their stored
            // value in the XML.
            var entryByDriverPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var usedNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var deviceToRel = new Dictionary<DeviceNode, string>();

            foreach (var d in AllDevices)
            {
                if (!d.Fields.TryGetValue("PyDriver", out var raw) || string.IsNullOrWhiteSpace(raw))
                    continue;
                var clean = ResolveDriverPath(raw);
                if (clean == null) continue;

                // Devices sharing a driver file reuse its entry. Distinct files with the same
                // name, compared ignoring case, get numbered names: the first a.py stays a.py, the
                // next becomes a_2.py, then a_3.py.
                if (!entryByDriverPath.TryGetValue(clean, out var rel))
                {
                    var fileName = Path.GetFileName(clean);

                    var entryName = fileName;
                    var suffix = 1;
                    while (usedNames.TryGetValue(entryName, out var existingPath)
                           && !string.Equals(existingPath, clean, StringComparison.OrdinalIgnoreCase))
                        entryName = Path.GetFileNameWithoutExtension(fileName) + "_" + (++suffix) + Path.GetExtension(fileName);

                    usedNames[entryName] = clean;
                    rel = "drivers/" + entryName;

                    entryByDriverPath[clean] = rel;
                }
                deviceToRel[d] = rel;
            }

            // The rewriter returns each packed device's drivers/ entry path, and returns null for
            // other devices so their value is left unchanged.
            var configDoc = BuildXmlDocument(d =>
                deviceToRel.TryGetValue(d, out var rel) ? rel : null);

            // The archive is built in a side file and moved over the target only once complete. An
            // exception while writing therefore leaves the existing .lab in place.
            var tempPath = labPath + ".tmp";
            if (File.Exists(tempPath)) File.Delete(tempPath);

            using (var fs = File.Create(tempPath))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                using (var entryStream = zip.CreateEntry(LabConfigEntry, CompressionLevel.Optimal).Open())
                {
                    var settings = CreateWriterSettings();
                    // The entry stream is closed by its own using block rather than by the writer.
                    settings.CloseOutput = false;
                    using (var w = XmlWriter.Create(entryStream, settings))
                        configDoc.Save(w);
                }

                // Driver entries follow config.xml in dictionary order. A driver file that cannot
                // be opened throws out of SaveAsLab before the replace step.
                foreach (var kv in entryByDriverPath)
                {
                    using (var entryStream = zip.CreateEntry(kv.Value, CompressionLevel.Optimal).Open())
                    using (var driverFile = File.OpenRead(kv.Key))
                        driverFile.CopyTo(entryStream);
                }
            }

            ReplaceFileWithRetry(labPath, tempPath);
            FilePath = labPath;
            ClearDirty();
        }

        /// <summary>
        /// Replace target file with source; retries on IOException (file locked by another process).
        /// </summary>
        private static void ReplaceFileWithRetry(string target, string source)
        {
            // Makes up to six delete-then-move tries, waiting 80, 160, 320, 640, 1280 and 2560 ms
            // after each failed try, about five seconds in all. It then rethrows the last
            // IOException or UnauthorizedAccessException. Any other exception propagates at once.
            const int maxAttempts = 6;
            var delayMs = 80;
            Exception last = null;
            for (var i = 0; i < maxAttempts; i++)
            {
                try
                {
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(source, target);
                    return;
                }
                catch (IOException ex)
                {
                    last = ex;
                }
                catch (UnauthorizedAccessException ex)
                {
                    last = ex;
                }
                Thread.Sleep(delayMs);
                delayMs *= 2;
            }
            throw last ?? new IOException("Failed to replace " + target);
        }

        /// <summary>
        /// Counts from the last SyncDriverFiles: files written, and devices whose driver did not
        /// resolve or whose write returned false.
        /// </summary>
        public int LastDriverSyncWritten { get; private set; }
        public int LastDriverSyncSkipped { get; private set; }

        /// <summary>
        /// Totals from the last ImportDriverMetadataForAllDevices of the fields and controls that
        /// DriverMetadata reported adding.
        /// </summary>
        public int LastDriverImportFields { get; private set; }
        public int LastDriverImportControls { get; private set; }

        /// <summary>
        /// Resets both totals, then adds up what TryApplyFromFile reports for each device with a
        /// resolvable PyDriver. Blank or unresolvable driver values are skipped without counting.
        /// </summary>
        private void ImportDriverMetadataForAllDevices()
        {
            LastDriverImportFields = 0;
            LastDriverImportControls = 0;
            foreach (var d in AllDevices)
            {
                if (!d.Fields.TryGetValue("PyDriver", out var raw) || string.IsNullOrWhiteSpace(raw)) continue;
                var path = ResolveDriverPath(raw);
                if (path == null) continue;
                var (fieldsAdded, controlsAdded) = DriverMetadata.TryApplyFromFile(path, d);
                LastDriverImportFields += fieldsAdded;
                LastDriverImportControls += controlsAdded;
            }
        }

        private void SyncDriverFiles()
        {
            LastDriverSyncWritten = 0;
            LastDriverSyncSkipped = 0;
            // Each resolved driver file is written once, from the first device that uses it. Later
            // devices sharing that file are neither written nor counted, while unresolvable paths
            // count as skipped once per device.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in AllDevices)
            {
                if (!d.Fields.TryGetValue("PyDriver", out var raw) || string.IsNullOrWhiteSpace(raw)) continue;
                var path = ResolveDriverPath(raw);
                if (path == null)
                {
                    LastDriverSyncSkipped++;
                    continue;
                }
                if (!seen.Add(path)) continue;
                if (DriverMetadata.TryWriteToFile(path, d))
                    LastDriverSyncWritten++;
                else
                    LastDriverSyncSkipped++;
            }
        }

        /// <summary>
        /// Returns an existing file path or null. An absolute path is used as is when the file
        /// exists; otherwise the value is joined to the DriverPath system field. Path.Combine
        /// returns a rooted second part unchanged, so a missing absolute file still gives null, and
        /// path exceptions also give null.
        /// </summary>
        public string ResolveDriverPath(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            try
            {
                if (Path.IsPathRooted(raw) && File.Exists(raw)) return raw;

                if (System.Fields.TryGetValue("DriverPath", out var driverDir)
                    && !string.IsNullOrWhiteSpace(driverDir))
                {
                    var combined = Path.Combine(driverDir, raw);
                    if (File.Exists(combined)) return combined;
                }
            }
            catch { }
            return null;
        }

        public bool LabContainsEntry(string entryName)
        {
            // Reads the .lab as saved on disk, not unsaved changes. An exact GetEntry match is
            // tried first, then a case-insensitive search of full names, and any read error gives
            // false.
            if (!IsLabPath(FilePath) || string.IsNullOrWhiteSpace(entryName)) return false;
            try
            {
                using (var fs = File.OpenRead(FilePath))
                using (var zip = new ZipArchive(fs, ZipArchiveMode.Read))
                {
                    if (zip.GetEntry(entryName) != null) return true;
                    return zip.Entries.Any(e =>
                        string.Equals(e.FullName, entryName, StringComparison.OrdinalIgnoreCase));
                }
            }
            catch { return false; }
        }

        public string TryGetLabEntryName(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            if (!IsLabPath(FilePath)) return null;
            try
            {
                var normalized = raw.Replace('\\', '/');
                if (normalized.StartsWith("drivers/", StringComparison.OrdinalIgnoreCase))
                    return normalized;

                if (Path.IsPathRooted(raw))
                {
                    var driversDir = Path.Combine(GetLabWorkDir(FilePath), LabDriversDir);
                    if (string.Equals(Path.GetDirectoryName(raw) ?? "", driversDir,
                            StringComparison.OrdinalIgnoreCase))
                        return "drivers/" + Path.GetFileName(raw);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Builds SysInfo with Info, PortInfo and DeviceInfo in that order, following collection
        /// order. Every tag passes through SafeElementName, so a name it changed is read back in
        /// its changed form, and custom fields with an empty key are left out. pyDriverRewriter, if
        /// given, supplies each device's PyDriver override.
        /// </summary>
        private XmlDocument BuildXmlDocument(Func<DeviceNode, string> pyDriverRewriter)
        {
            var doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));

            var root = doc.CreateElement("SysInfo");
            doc.AppendChild(root);

            var info = doc.CreateElement("Info");
            root.AppendChild(info);
            foreach (var kv in System.Fields)
                AppendTextElement(doc, info, kv.Key, kv.Value);
            foreach (var cf in System.CustomFields)
            {
                if (string.IsNullOrEmpty(cf.Key)) continue;
                AppendTextElement(doc, info, cf.Key, cf.Value);
            }

            var portInfo = doc.CreateElement("PortInfo");
            root.AppendChild(portInfo);
            foreach (var p in Ports)
            {
                var portEl = doc.CreateElement(SafeElementName(p.Name));
                portInfo.AppendChild(portEl);
                foreach (var kv in p.Fields)
                    AppendTextElement(doc, portEl, kv.Key, kv.Value);
                foreach (var cf in p.CustomFields)
                {
                    if (string.IsNullOrEmpty(cf.Key)) continue;
                    AppendTextElement(doc, portEl, cf.Key, cf.Value);
                }
            }

            var deviceInfo = doc.CreateElement("DeviceInfo");
            root.AppendChild(deviceInfo);
            foreach (var d in AllDevices)
            {
                var devEl = doc.CreateElement(SafeElementName(d.Name));
                deviceInfo.AppendChild(devEl);
                WriteDeviceChildren(
                    doc,
                    devEl,
                    d,
                    pyDriverRewriter != null ? pyDriverRewriter(d) : null);
            }

            return doc;
        }

        private static XmlWriterSettings CreateWriterSettings()
        {
            // Two-space indent, CRLF line ends and UTF-8, shared by both save paths.
            return new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "  ",
                Encoding = Encoding.UTF8,
                NewLineChars = "\r\n"
            };
        }

        private static void AppendTextElement(XmlDocument xml, XmlElement parent, string name, string value)
        {
            var el = xml.CreateElement(SafeElementName(name));
            // A null value becomes an empty element. InnerText escapes markup characters in the
            // value.
            el.InnerText = value ?? "";
            parent.AppendChild(el);
        }

        /// <summary>
        /// Turns any string into a usable XML tag. Characters other than letters, digits, _ and -
        /// become _, and a first character that is not a letter or _ gets a leading _. Example: "3
        /// Phase/A" becomes "_3_Phase_A", and empty or null gives Unnamed.
        /// </summary>
        private static string SafeElementName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "Unnamed";
            var chars = name.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                var c = chars[i];
                if (!(char.IsLetterOrDigit(c) || c == '_' || c == '-'))
                    chars[i] = '_';
            }
            if (!char.IsLetter(chars[0]) && chars[0] != '_')
                return "_" + new string(chars);
            return new string(chars);
        }

        // =========================================================
        // Lookup helpers
        // =========================================================
        public PortNode FindPort(string name)
        {
            // Matches the name exactly and case-sensitively; the first port wins if names repeat,
            // and null is returned when none matches.
            return Ports.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.Ordinal));
        }

        public IEnumerable<DeviceNode> DevicesForPort(string portName)
        {
            // An empty name yields nothing, rather than matching devices whose primary port name
            // is also empty.
            if (string.IsNullOrEmpty(portName)) yield break;
            foreach (var d in AllDevices)
                if (string.Equals(d.PrimaryPortName, portName, StringComparison.Ordinal))
                    yield return d;
        }

        public IEnumerable<DeviceNode> OrphanDevices()
        {
            // Returns devices with no primary port name, or with one that matches no port by exact
            // name.
            var names = new HashSet<string>(Ports.Select(p => p.Name), StringComparer.Ordinal);
            foreach (var d in AllDevices)
            {
                var portName = d.PrimaryPortName;
                if (string.IsNullOrEmpty(portName) || !names.Contains(portName))
                    yield return d;
            }
        }

        public string UniquePortName(string baseName)
        {
            return UniqueName(baseName, n => Ports.Any(p => p.Name == n));
        }

        public string UniqueDeviceName(string baseName)
        {
            return UniqueName(baseName, n => AllDevices.Any(d => d.Name == n));
        }

        public static string UniqueControlName(DeviceNode dev, string baseName)
        {
            return UniqueName(baseName, n => dev.Controls.Any(c => c.Name == n));
        }

        /// <summary>
        /// Appends 1, 2 and so on to the base until the predicate finds no match, comparing names
        /// exactly. Example: with Port and Port1 taken, Port2 is returned. After 9999 tries it
        /// appends six hex digits from a new GUID, and an empty base becomes New.
        /// </summary>
        private static string UniqueName(string baseName, Func<string, bool> exists)
        {
            if (string.IsNullOrEmpty(baseName)) baseName = "New";
            if (!exists(baseName)) return baseName;
            for (var i = 1; i < 10000; i++)
            {
                var cand = baseName + i;
                if (!exists(cand)) return cand;
            }
            return baseName + Guid.NewGuid().ToString("N").Substring(0, 6);
        }
    }
}
