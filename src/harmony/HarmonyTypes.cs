namespace harmony {
    /// <summary>
    /// Harmonyのファイル同期で使用するパス関連の定数
    /// </summary>
    public static class HarmonyConst
    {
        public const int MaxText = 128;
        public const int MaxPath = 256;
        public const int MaxSmallData = 256;
        /// <summary>
        /// Equals 1024 × 1024 bytes, i.e. 1 MiB.
        /// </summary>
        public const int MaxHarmonySize = 1048576;
        public const int MaxHarmony = 100;
        public const int MaxTask = 100;
        public const string HarmonyExtension = ".harmony";
        public const string LogExtension = ".log";
        public const string LogFile = "harmony.log";
        public const string SettingsFile = "harmony.data";
        public const string UpdateFolder = "update";
        public const string RegistryKey = @"Software\oblera\harmony";
        /// <summary>
        /// A trailing space leaves room for a number to be appended.
        /// </summary>
        public const string NewHarmonyName = "New Harmony ";
        public const string NewTaskName = "Task ";
        public const string UriBase = "https://oblera.example/data/";
        public const string UriXml = "harmony.latest.xml";
        public const string UriHarmony = "harmony";
    }

    /// <summary>
    /// ハーモニー実行エンジンのメーセージID
    /// </summary>
    internal enum HarmonyEngineId
    {
        ScrollLog,
        CopyLog,
        ClearLog,
        ScrollTaskLog,
        CopyTaskLog,
        ClearTaskLog,
        InformHarmonySelected,
        InformHarmonyAdded,
        InformHarmonyDeleted,
        InformTaskSelected,
        InformTaskAdded,
        InformTaskDeleted,
        NotifyHarmonyItemReloaded,
        SetHarmonyTab,
        SetHarmonyErrorTab,
        SetTaskTab,
        SetInformationTab,
        TransitTab,
        LicenseUpdated,
        InformProcessChanged,
    }
    /// <summary>
    /// ハーモニー実行エンジンのパラメータ
    /// </summary>
    public struct HarmonyEngineParam {
        /// <summary>
        /// プログラム・パス
        /// </summary>
        public string BaseFolder;
        /// <summary>
        /// ハーモニー設定保存フォルダ
        /// </summary>
        public string HarmonyFolder;
        /// <summary>
        /// ハーモニー・ログ保存フォルダ
        /// </summary>
        public string LogFolder;
    }
    /// <summary>
    /// ログ種別
    /// </summary>
    public enum HarmonyLogType {
        /// <summary>
        /// データ確認用ログ
        /// </summary>
        Normal,
        /// <summary>
        /// デバッグ用ログ
        /// </summary>
        Debug,
        /// <summary>
        /// エラーログ（起動直後のエラー）
        /// </summary>
        Error,
    }
    /// <summary>
    /// ログ種別フラグ
    /// </summary>
    [System.Flags]
    public enum HarmonyLogFlag : int {
        /// <summary>
        /// 未設定
        /// </summary>
        None = 0,
        /// <summary>
        /// オン
        /// </summary>
        Save1 = 0x0001,
        /// <summary>
        /// オン
        /// </summary>
        Show1 = 0x0002,
    }
    /// <summary>
    /// ハーモニー処理の返り値
    /// </summary>
    public enum HarmonyCoreResult {
        /// <summary>
        /// 正常値（正常に同期完了）
        /// </summary>
        Success = 0,
        /// <summary>
        /// 何もしなかった
        /// </summary>
        None = 1,
        /// <summary>
        /// ワーニングあり
        /// </summary>
        Warning = 2,
        /// <summary>
        /// エラーあり
        /// </summary>
        Error = 3,
        /// <summary>
        /// 初期化に失敗した
        /// </summary>
        Abort = 4,
        /// <summary>
        /// 致命的な失敗（操作不可能）
        /// </summary>
        Fatal = 5,
    }
    /// <summary>
    /// タスクの種類
    /// </summary>
    public enum HarmonyTaskType {
        /// <summary>
        /// 未定義（未設定）
        /// </summary>
        none,
        /// <summary>
        /// ファイルの同期
        /// </summary>
        sync,
        /// <summary>
        /// ファイルのコピー
        /// </summary>
        copy,
        /// <summary>
        /// 実行報告（結果をすぐに報告する）
        /// </summary>
        tree,
    }

    /// <summary>
    /// Harmony Engineに依頼する処理の状態
    /// </summary>
    public enum HarmonyProcessState {
        /// <summary>
        /// 処理不要
        /// </summary>
        None,
        /// <summary>
        /// 処理待ち
        /// </summary>
        Waiting,
        /// <summary>
        /// 正常に処理中
        /// </summary>
        Working,
        /// <summary>
        /// エラーが発生しているが、処理中はそのままにしておく
        /// </summary>
        WorkingError,
        /// <summary>
        /// 正常に処理完了
        /// </summary>
        Done,
        /// <summary>
        /// エラーが発生して処理中止
        /// </summary>
        Error,
        /// <summary>
        /// ユーザーの操作により強制中止
        /// </summary>
        Abort,
    }
    /// <summary>
    /// ファイル・リストの処理内容
    /// </summary>
    public enum FileListTask {
        None,
        Copy,
        /// <summary>
        /// The Confirm forms are the ones that ConfirmDialog displays; the dialog leaves any other
        /// task unhandled.
        /// </summary>
        CopyConfirm,
        Delete,
        DeleteConfirm,
    }
    /// <summary>
    /// ファイル・リクエストの処理状態
    /// </summary>
    public enum ConfirmationListState {
        Complete,
        Requesting,
        Replyed,
        Abort,
    }
    /// <summary>
    /// ファイル・リクエストの返答
    /// </summary>
    public enum ConfirmationListReply {
        None,
        Yes,
        /// <summary>
        /// The Folder and All answers apply to more than the current item; how far they reach is
        /// decided by whoever consumes the reply.
        /// </summary>
        YesFolder,
        YesAll,
        No,
        NoFolder,
        NoAll,
        Abort,
    }
    
    public enum HarmonyStatusType {
        None,
        Preparing,
        Copying,
        Deleting,
    }
}
