/*
 * Carries the settings for showing a dialog: a lookup key or literal message, buttons, icon,
 * preselected result, and a completion source for the answer.
 */
namespace kid.wpf {
    /// <summary>
    /// ダイアログ表示時のパラメータ
    /// </summary>
    public struct DialogosParam {
        public string C4Name;
        public string Message;
        public System.Windows.MessageBoxButton Button;
        public System.Windows.MessageBoxImage Image;
        public System.Windows.MessageBoxResult Result;
        public System.Threading.Tasks.TaskCompletionSource<System.Windows.MessageBoxResult> TCS;
    }
}
