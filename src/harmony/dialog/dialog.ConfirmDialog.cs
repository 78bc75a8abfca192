/*
 * Shows one overwrite or delete confirmation at a time for requests queued in the param's
 * Confirmation object, and sends each button choice back to it. setup pulls the next request into
 * Item. It refreshes the prompt and button captions when the request kind changes, and fills the
 * detail box from the destination file and, for copies, the source file. process replies for the
 * current Item and then calls setup again, so one open dialog walks through every pending request
 * and closes once GetRequest yields none. Abort tells Confirmation to stop and closes without
 * replying to the current item.
 */
using System;
using System.IO;
using System.Text;

namespace harmony.dialog {

	/// <summary>
	/// harmony.confirm.dialog.xaml の相互作用ロジック
	/// </summary>
	public partial class ConfirmDialog : System.Windows.Window {
		private ConfirmDialogParam param;
		public FileListItem Item;
		public FileListTask Task { get; set; }
		public ConfirmationListReply Result { get; set; }
		public FileListKey Key;

		/// <summary>
		/// The first request is loaded before Owner and FontSize are set. The Abort caption is
		/// fixed here, while the other captions depend on the request kind.
		/// </summary>
		public ConfirmDialog(System.Windows.Window Owner, ConfirmDialogParam p):base() {
			this.InitializeComponent();
			this.buttonAbort.Content = kid.gl.c4.Get("dialog.confirm.abort");
			this.param = p;
			this.setup();
			this.FontSize = Owner.FontSize;
			this.Owner = Owner;
			WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            this.Foreground = System.Windows.Media.Brushes.DarkBlue;
		}

		/// <summary>
		/// Returns false when no request is pending, leaving Item null. Captions are rewritten only
		/// when the request kind differs from Task, so consecutive copy confirmations reuse the
		/// labels set for the first one.
		/// </summary>
		private bool setup() {
			this.Item = null;
			this.param.Confirmation.GetRequest(out this.Item);
			if(this.Item==null) {
				return false;
			}

			if(this.Item.task!= this.Task) {
				this.Task = this.Item.task;
				switch(this.Task) {
				case FileListTask.CopyConfirm:
					this.textBlock.Text = kid.gl.c4.Get("dialog.confirm.overwrite.text");
					this.buttonYes.Content = kid.gl.c4.Get("dialog.confirm.overwrite.yes");
					this.buttonNo.Content = kid.gl.c4.Get("dialog.confirm.overwrite.no");
					this.buttonYesFolder.Content = kid.gl.c4.Get("dialog.confirm.overwrite.yesfolder");
					this.buttonNoFolder.Content = kid.gl.c4.Get("dialog.confirm.overwrite.nofolder");
					this.buttonYesAll.Content = kid.gl.c4.Get("dialog.confirm.overwrite.yesall");
					this.buttonNoAll.Content = kid.gl.c4.Get("dialog.confirm.overwrite.noall");
					break;
				case FileListTask.DeleteConfirm:
					this.textBlock.Text = kid.gl.c4.Get("dialog.confirm.delete.text");
					this.buttonYes.Content = kid.gl.c4.Get("dialog.confirm.delete.yes");
					this.buttonNo.Content = kid.gl.c4.Get("dialog.confirm.delete.no");
					this.buttonYesFolder.Content = kid.gl.c4.Get("dialog.confirm.delete.yesfolder");
					this.buttonNoFolder.Content = kid.gl.c4.Get("dialog.confirm.delete.nofolder");
					this.buttonYesAll.Content = kid.gl.c4.Get("dialog.confirm.delete.yesall");
					this.buttonNoAll.Content = kid.gl.c4.Get("dialog.confirm.delete.noall");
					break;
				}
			}

			// Only CopyConfirm and DeleteConfirm update the detail text; any other kind leaves the
			// previous text in place.
			switch(this.Task) {
			case FileListTask.CopyConfirm:
				this.textBox.Text = this.getCopyText();
				break;
			case FileListTask.DeleteConfirm:
				this.textBox.Text = this.getDeleteText();
				break;
			}

			return true;
		}
		/// <summary>
		/// Describes the destination file about to be deleted: its name, folder, last write time
		/// and size. The size appears both in the SizeToString form and as the exact byte count,
		/// e.g. 1234567 is appended as (1,234,567) under a culture that groups with commas.
		/// </summary>
		private string getDeleteText() {
			if(this.Item==null) {
				return "";
			}

			StringBuilder sb = new StringBuilder();
			FileInfo di = new FileInfo(this.param.Folder.GetDestName(this.Item));
			if(di!=null) {
				sb.Append(kid.gl.c4.Get("dialog.confirm.file"));
				sb.Append(di.Name);
				sb.AppendLine();
				sb.Append(kid.gl.c4.Get("dialog.confirm.folder"));
				sb.Append(di.DirectoryName);
				sb.AppendLine();
				sb.AppendLine();

				sb.Append(kid.gl.c4.Get("dialog.confirm.moddate"));
				sb.Append(di.LastWriteTime.ToString());
				sb.AppendLine();
				sb.Append(kid.gl.c4.Get("dialog.confirm.size"));
				sb.Append(kid.text.tool.SizeToString(di.Length));
				sb.Append(String.Format(" ({0:#,0})",di.Length));
			}

			return sb.ToString();
		}
		/// <summary>
		/// Shows the file under its original_filename, then the destination's folder, time and
		/// size, then the same details for the source, so the user can compare the two before
		/// overwriting.
		/// </summary>
		private string getCopyText() {
			if(this.Item==null) {
				return "";
			}

			StringBuilder sb = new StringBuilder();
			FileInfo di = new FileInfo(this.param.Folder.GetDestName(this.Item));
			FileInfo si = new FileInfo(this.param.Folder.GetSourceName(this.Item));
			sb.Append(kid.gl.c4.Get("dialog.confirm.file"));
			sb.Append(this.Item.original_filename);
			if(di!=null) {
				sb.AppendLine();
				sb.AppendLine();
				sb.Append(kid.gl.c4.Get("dialog.confirm.destfolder"));
				sb.Append(di.DirectoryName);
				sb.AppendLine();
				sb.Append(kid.gl.c4.Get("dialog.confirm.moddate"));
				sb.Append(di.LastWriteTime.ToString());
				sb.AppendLine();
				sb.Append(kid.gl.c4.Get("dialog.confirm.size"));
				sb.Append(kid.text.tool.SizeToString(di.Length));
				sb.Append(String.Format(" ({0:#,0})",di.Length));
			}
			if(si!=null) {
				sb.AppendLine();
				sb.AppendLine();
				sb.Append(kid.gl.c4.Get("dialog.confirm.sourcefolder"));
				sb.Append(si.DirectoryName);
				sb.AppendLine();
				sb.Append(kid.gl.c4.Get("dialog.confirm.moddate"));
				sb.Append(si.LastWriteTime.ToString());
				sb.AppendLine();
				sb.Append(kid.gl.c4.Get("dialog.confirm.size"));
				sb.Append(kid.text.tool.SizeToString(si.Length));
				sb.Append(String.Format(" ({0:#,0})",si.Length));
			}

			return sb.ToString();
		}

		/// <summary>
		/// Lets the user move the dialog by pressing the left button on any area that does not
		/// handle the click itself.
		/// </summary>
		protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e) {
			base.OnMouseLeftButtonDown(e);
			DragMove();
		}

		private void Window_KeyDown(object sender,System.Windows.Input.KeyEventArgs e) {
		}

		/// <summary>
		/// The reply is keyed by Item.key. After it, setup fetches the next request, and the dialog
		/// closes only when none is left.
		/// </summary>
		private void process(ConfirmationListReply reply) {
			if(this.Item!=null) {
				this.param.Confirmation.Reply(this.Item.key,reply);
			}
			if(this.setup()==false) {
				this.Close();
			}
		}

		private void buttonYes_Click(object sender,System.Windows.RoutedEventArgs e) {
			this.process(ConfirmationListReply.Yes);
		}
		private void buttonNo_Click(object sender,System.Windows.RoutedEventArgs e) {
			this.process(ConfirmationListReply.No);
		}
		private void buttonYesFolder_Click(object sender,System.Windows.RoutedEventArgs e) {
			this.process(ConfirmationListReply.YesFolder);
		}
		private void buttonNoFolder_Click(object sender,System.Windows.RoutedEventArgs e) {
			this.process(ConfirmationListReply.NoFolder);
		}
		private void buttonYesAll_Click(object sender,System.Windows.RoutedEventArgs e) {
			this.process(ConfirmationListReply.YesAll);
		}
		private void buttonNoAll_Click(object sender,System.Windows.RoutedEventArgs e) {
			this.process(ConfirmationListReply.NoAll);
		}
		/// <summary>
		/// Stops the whole confirmation sequence rather than answering the current item.
		/// </summary>
		private void buttonAbort_Click(object sender,System.Windows.RoutedEventArgs e) {
			this.param.Confirmation.Abort();
			this.Close();
		}
	}
}
