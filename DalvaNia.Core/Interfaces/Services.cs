/*
 * Declares the port manager contract used for acquisition, with no implementation here, and
 * FieldKind, the display formats for config editor fields. Going by its summaries, Load builds the
 * port factory, ports, groups, filters and attitude calculation, OpenAllAsync and CloseAll open
 * and close every port, and Unload tells devices to disconnect at app exit. Values are read and
 * written by device id and control name, while the sheet members toggle ports and devices and
 * change polling intervals. An empty GetDisconnectedEnabledPorts result means every enabled port
 * is connected.
 */
using System.Collections.Generic;

namespace DalvaNia.Core.Interfaces
{
    /// <summary>ポートマネージャー（Acquire 向け公開 API）</summary>
    public interface IPortManager
    {
        /// <summary>登録済みポート名一覧</summary>
        IReadOnlyList<string> PortNames { get; }

        /// <summary>すべてのポートが正常に開いているかどうか</summary>
        bool IsAllOpen { get; }

        /// <summary>
        /// 有効に設定されているがオープンに失敗したポート名リストを返す。空の場合は全ポート接続済み。
        /// </summary>
        IReadOnlyList<string> GetDisconnectedEnabledPorts();

        /// <summary>計測起動時刻（Ticks）</summary>
        long StartTime { get; }

        #region 初期化

        /// <summary>ポートファクトリー・各ポート・グループ・フィルター・姿勢演算を構築する</summary>
        void Load();

        /// <summary>各ポートのデバイスに切断を通知し参照を解放する。アプリ終了用</summary>
        void Unload();

        #endregion 初期化

        #region 接続管理

        /// <summary>全ポートを非同期で開く</summary>
        System.Threading.Tasks.Task OpenAllAsync();

        /// <summary>全ポートを閉じる（同期）</summary>
        void CloseAll();

        /// <summary>計測起動時刻（Ticks）をリセットする</summary>
        void ResetStartTime();

        #endregion 接続管理

        #region ポーリング

        /// <summary>ループインデックス依存項の初期演算</summary>
        void StepInitial(List<int> loopIndex);

        /// <summary>指定デバイス・ユーザーコントロールの最新値を返す</summary>
        object GetLastValue(string deviceId, string control);

        /// <summary>指定デバイスの入力コントロールに値をセットする</summary>
        void SetExpression(string deviceId, string control, object value);

        /// <summary>全ポートのポーリングを中断する</summary>
        void PollAbortAll();

        #endregion ポーリング

        #region シート管理

        /// <summary>デバックシートに渡すポート情報一覧</summary>
        IReadOnlyList<Models.PortRuntimeInfo> GetPortInfos();

        /// <summary>ポート名に登録済みデバイス名一覧</summary>
        IReadOnlyList<string> GetDeviceNames(string portName);

        /// <summary>ポートの有効/無効を切り替える</summary>
        System.Threading.Tasks.Task SetPortEnabledAsync(string portName, bool enabled);

        /// <summary>デバイスの有効/無効を切り替える</summary>
        void SetDeviceEnabled(string portName, string deviceName, bool enabled);

        /// <summary>ポートのポーリング間隔を更新する</summary>
        void SetPortInterval(string portName, bool isRead, int intervalMs);

        #endregion シート管理

        #region リソース管理

        /// <summary>指定グループに属するユーザーコントロール名一覧を返す</summary>
        IReadOnlyList<string> GetGroupControls(string group);

        /// <summary>指定デバイス名のプライマリポート名を返す</summary>
        string GetPrimaryPort(string deviceName);

        /// <summary>
        /// 指定デバイスのユーザーコントロールが現在保持する全値を返す。
        /// </summary>
        double[] GetControlAllValues(string deviceId, string control);

        /// <summary>
        /// 指定デバイスのユーザーコントロールから前回読み込み以降に追加された値を取得する。
        /// </summary>
        Models.ControlDelta GetControlNewValues(string deviceId, string control);

        #endregion リソース管理

        /// <summary>プライマリ接続デバイスのリソース情報を取得する</summary>
        IReadOnlyList<Models.DeviceExportData> GetPrimaryDeviceExportData();

        /// <summary>メッセージ テキストを通知するイベント</summary>
        event System.Action<string> MessageReceived;
    }
}

namespace DalvaNia.Core.Models.ConfigEditor
{
    /// <summary>設定フィールドの表示形式</summary>
    public enum FieldKind
    {
        /// <summary>
        /// No member has an explicit value, so C# numbers them 0 (Text) through 9 (DynamicCombo) in
        /// declaration order. Inserting or reordering members shifts the numeric value of every
        /// later one, and default(FieldKind) is Text.
        /// </summary>
        Text,
        Combo,
        Bool,
        Numeric,
        FilePath,
        Ip,
        Multiline,
        GatewayIp,
        Driver,
        /// <summary>
        /// Appending new kinds after this member keeps the existing numeric values unchanged.
        /// </summary>
        DynamicCombo
    }
}
