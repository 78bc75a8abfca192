/*
 * Holds the application settings as a protobuf-net contract, plus a set of brushes for the
 * colours. Each ProtoMember number is the field's key in the stored data, so existing numbers must
 * stay as they are and a new field needs an unused number. As a struct, app_settings is copied
 * field by field on assignment, but header_width is a List and so stays shared between copies.
 */
namespace harmony {
    /// <summary>
    /// アプリケーション設定、他でも使用
    /// </summary>
    [ProtoBuf.ProtoContract]
    public struct app_settings
    {
        /// <summary>
        /// エラーロードには再起動が必要：0=OK
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public int load_error_flag;
        /// <summary>
        /// ウインドウ・サイズ情報
        /// </summary>
        [ProtoBuf.ProtoMember(2)]
        public kid.native.WINDOWPLACEMENT window_placement;
        /// <summary>
        /// 言語設定、""は既定値を示す
        /// </summary>
        [ProtoBuf.ProtoMember(3)]
        public string culture;
        /// <summary>
        /// データ一覧表の上下の高さ
        /// </summary>
        [ProtoBuf.ProtoMember(4)]
        public double upper_grid;
        /// <summary>
        /// データ一覧表の左右の横幅
        /// </summary>
        [ProtoBuf.ProtoMember(5)]
        public double upper_grid_left;
        /// <summary>
        /// データ一覧表の左右の横幅
        /// </summary>
        [ProtoBuf.ProtoMember(6)]
        public double upper_grid_middle;
        /// <summary>
        /// データ一覧表の上下の高さ
        /// </summary>
        [ProtoBuf.ProtoMember(7)]
        public double upper_grid_top;
        /// <summary>
        /// データ一覧表の上下の高さ
        /// </summary>
        [ProtoBuf.ProtoMember(8)]
        public double upper_grid_bottom;
        /// <summary>
        /// 右端エクスプローラの上下の高さ
        /// </summary>
        [ProtoBuf.ProtoMember(9)]
        public double lower_grid;
        /// <summary>
        /// 右端エクスプローラの左右の横幅
        /// </summary>
        [ProtoBuf.ProtoMember(10)]
        public double lower_grid_left;
        /// <summary>
        /// 右端エクスプローラの左右の横幅
        /// </summary>
        [ProtoBuf.ProtoMember(11)]
        public double lower_grid_right;
        /// <summary>
        /// ヘッダ横幅
        /// </summary>
        [ProtoBuf.ProtoMember(12)]
        public System.Collections.Generic.List<double> header_width;
        /// <summary>
        /// 御名前（下の名前）
        /// </summary>
        [ProtoBuf.ProtoMember(13)]
        public string first_name;
        /// <summary>
        /// 御名前（姓）
        /// </summary>
        [ProtoBuf.ProtoMember(14)]
        public string last_name;
        /// <summary>
        /// ライセンス・コード
        /// </summary>
        [ProtoBuf.ProtoMember(15)]
        public string license_code;
        /// <summary>
        /// ベータ版利用通知用テンポラリ・バッファ
        /// </summary>
        [ProtoBuf.ProtoMember(16)]
        public int beta_alert;
        /// <summary>
        /// updateauto, updateinterval and updatetime are stored under keys 17 to 19; updateinterval
        /// is a uint, so it cannot hold a negative value.
        /// </summary>
        [ProtoBuf.ProtoMember(17)]
        public bool updateauto;
        [ProtoBuf.ProtoMember(18)]
        public uint updateinterval;
        /// <summary>
        /// A struct that was never set holds default(DateTime), which is DateTime.MinValue.
        /// </summary>
        [ProtoBuf.ProtoMember(19)]
        public System.DateTime updatetime;
        /// <summary>
        /// Key 20 is the highest in use, so a new field would start at 21.
        /// </summary>
        [ProtoBuf.ProtoMember(20)]
        public int last_runmode;
    }
    /// <summary>
    /// アプリケーションの色を変更するため
    /// </summary>
    public struct app_skin
    {
        /// <summary>
        /// app_skin has no ProtoContract, so it is not saved with the settings, and its brushes
        /// stay null until they are assigned.
        /// </summary>
        public System.Windows.Media.SolidColorBrush NormalBrush;
        public System.Windows.Media.SolidColorBrush ErrorBrush;
        public System.Windows.Media.SolidColorBrush DebugBrush;
    }
}
