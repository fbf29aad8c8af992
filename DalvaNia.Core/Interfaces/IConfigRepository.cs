/*
 * Declares access to a loaded configuration file: its path, workspace, application settings and
 * port configs by name, plus loading, reloading, path selection, reset and a FilePathChanged
 * notification.
 */
using System;
using System.Collections.Generic;
using DalvaNia.Core.Models;

namespace DalvaNia.Core.Interfaces
{
    public interface IConfigRepository
    {
        string FilePath { get; }
        bool IsLoaded { get; }
        string Workspace { get; }
        AppSettings Settings { get; }
        IReadOnlyDictionary<string, PortConfig> PortConfigs { get; }

        void Load(string path);
        void Reload();
        void RecallFilePath();
        void ChooseFilePath();
        void Reset();
        event Action FilePathChanged;
    }
}
