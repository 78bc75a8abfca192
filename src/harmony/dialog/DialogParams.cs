/*
 * Types for dialogs requested through the messenger: the sender fills a parameter struct and
 * awaits its TCS. Because TCS is a reference, every copy of the struct shares the same completion
 * source.
 */
namespace harmony.dialog {
    public struct ConfirmDialogParam {
        public FolderList Folder;
        public ConfirmationList Confirmation;
    }
    /// <summary>
    /// 文字列入力ダイアログの入力チェック
    /// </summary>
    public delegate bool CheckTextDelegate(ref string text);
    /// <summary>
    /// 文字列入力ダイアログのパラメータ
    /// </summary>
    public struct DialogStringParam {
        public string C4Name;
        public string Message;
        public System.Windows.MessageBoxButton Button;
        public System.Windows.MessageBoxResult Result;
        public string Text;
        /// <summary>
        /// 設定する場合は、0より大きな値を指定する
        /// </summary>
        public int TextMaxLength;
        /// <summary>
        /// The text comes by ref, so the check can change it as well as accept or reject it.
        /// </summary>
        public CheckTextDelegate CheckText;
        /// <summary>
        /// Shared by all copies of this struct; the sender's await ends when it is completed.
        /// </summary>
        public System.Threading.Tasks.TaskCompletionSource<DialogStringResult> TCS;
    }
    /// <summary>
    /// 文字列入力ダイアログの結果
    /// </summary>
    public struct DialogStringResult
    {
        public string Text;
        public System.Windows.MessageBoxResult Result;
    }
}
