/*
 * Text input dialog with message-box style buttons. It resolves its message from a lookup key or a
 * literal, builds OK/Cancel or Yes/No buttons at runtime in the stack panel, and returns the typed
 * text through Text and the pressed button through Result. Accepting with OK or Yes, by click or
 * Return, first passes the text to the CheckText delegate, which may rewrite it by ref and can
 * refuse it. A refusal keeps the dialog open with the text selected. Cancel and No close without
 * validation, so Text keeps the value passed in.
 */
namespace harmony.dialog {
	/// <summary>
	/// 文字列入力ダイアログ
	/// </summary>
	public partial class DialogString : System.Windows.Window {
		private System.Windows.MessageBoxButton FButton;
		private System.Windows.MessageBoxResult FResult;
		private string CaptionOK;
		private string CaptionCancel;
		private string CaptionYes;
		private string CaptionNo;
		public string Message { get { return this.FMessage; } set { this.FMessage = value; } }
		public System.Windows.MessageBoxButton Button { get { return this.FButton; } set { this.FButton = value; } }
		public System.Windows.MessageBoxResult Result { get { return this.FResult; } set { this.FResult = value; } }
		public System.Windows.Controls.TextBlock TextBlock { get { return this.PART_TextBlock; } }
		public string Text { get; private set; }

		public CheckTextDelegate CheckText { get; private set; }

		string FMessage = string.Empty;
		/// <summary>
		/// コンストラクタ
		/// </summary>
		public DialogString(System.Windows.Window Owner, DialogStringParam p)
			: base() {
			InitializeComponent();

			// Each caption falls back to a fixed English text when the lookup yields null,
			// including when kid.gl.c4 itself is null because of the ?. operator.
			this.CaptionOK = kid.gl.c4?.Get("dialogos.ok");
			if(this.CaptionOK==null)
				this.CaptionOK = "O K";

			this.CaptionCancel = kid.gl.c4?.Get("dialogos.cancel");
			if(this.CaptionCancel==null)
				this.CaptionCancel = "Cancel";

			this.CaptionYes = kid.gl.c4?.Get("dialogos.yes");
			if(this.CaptionYes==null)
				this.CaptionYes = "Yes";

			this.CaptionNo = kid.gl.c4?.Get("dialogos.no");
			if(this.CaptionNo==null)
				this.CaptionNo = "No";

			this.FontSize = Owner.FontSize;
			this.Owner = Owner;
			WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
			// A TextMaxLength of 0 leaves the text box limit unchanged.
			if(p.TextMaxLength!=0)
				this.textBox.MaxLength = p.TextMaxLength;

			this.Foreground = System.Windows.Media.Brushes.DarkBlue;

			// The message is resolved in order: the C4Name lookup first, then p.Message if that
			// lookup gave null or empty, then an empty string. For example, a null C4Name with
			// Message "Name?" gives "Name?".
			if(p.C4Name!=null)
				this.FMessage = kid.gl.c4?.Get(p.C4Name);

			if(this.FMessage==null||this.FMessage==string.Empty)
				this.FMessage = p.Message;

			if(this.FMessage==null)
				this.FMessage = string.Empty;

			this.FButton = p.Button;
			this.FResult = p.Result;
			this.Text = p.Text;
			this.CheckText = p.CheckText;
			this.textBox.Text = this.Text;
			// The message is written only when the text block has no inlines, so inline content
			// already present is not replaced.
			if(this.PART_TextBlock.Inlines.Count<1)
				this.PART_TextBlock.Text = this.FMessage;
			SetupButton();
		}
		/// <summary>
		/// タイトルバーによるドラッグ処理
		/// </summary>
		protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e) {
			base.OnMouseLeftButtonDown(e);
			DragMove();
		}

		/// <summary>
		/// A button value not listed adds no buttons. In every case a 10-unit empty Border ends the
		/// row as trailing space.
		/// </summary>
		private void SetupButton() {
			switch(this.FButton) {
			case System.Windows.MessageBoxButton.OK:
				CreateButton("btnOK",this.CaptionOK);
				break;
			case System.Windows.MessageBoxButton.OKCancel:
				CreateButton("btnOK",this.CaptionOK);
				CreateButton("btnCancel",this.CaptionCancel);
				break;
			case System.Windows.MessageBoxButton.YesNo:
				CreateButton("btnYes",this.CaptionYes);
				CreateButton("btnNo",this.CaptionNo);
				break;
			case System.Windows.MessageBoxButton.YesNoCancel:
				CreateButton("btnYes",this.CaptionYes);
				CreateButton("btnNo",this.CaptionNo);
				CreateButton("btnCancel",this.CaptionCancel);
				break;
			}

			System.Windows.Controls.Border b = new System.Windows.Controls.Border();
			b.Width = 10;
			PART_StackPanel.Children.Add(b);
		}

		/// <summary>
		/// CheckText receives the text by ref, and the possibly rewritten text is put back in the
		/// box even when it is refused. Text is updated only on acceptance.
		/// </summary>
		private bool process() {
			string s = this.textBox.Text;
			bool ok = this.CheckText(ref s);
			this.textBox.Text = s;
			if(!ok) {
				this.focus();
				return false;
			}
			this.Text = s;
			return true;
		}
		private void focus() {
			System.Windows.Input.Keyboard.Focus(this.textBox);
			this.textBox.SelectAll();
		}
		/// <summary>
		/// Result is set from the button name before validation, so after a refused OK the dialog
		/// stays open with Result already OK.
		/// </summary>
		private void button_Click(object sender,System.EventArgs e) {
			System.Windows.Controls.Button b = sender as System.Windows.Controls.Button;
			if(b.Name=="btnOK") {
				this.FResult = System.Windows.MessageBoxResult.OK;
			} else if(b.Name=="btnCancel") {
				this.FResult = System.Windows.MessageBoxResult.Cancel;
			} else if(b.Name=="btnYes") {
				this.FResult = System.Windows.MessageBoxResult.Yes;
			} else if(b.Name=="btnNo") {
				this.FResult = System.Windows.MessageBoxResult.No;
			}

			if((this.FResult==System.Windows.MessageBoxResult.OK)||(this.FResult==System.Windows.MessageBoxResult.Yes)) {
				if(!this.process())
					return;
			}

			this.Close();
		}
		/// <summary>
		/// Escape closes with OK or Cancel depending on the buttons, except for YesNo, where it
		/// does nothing. Return picks the affirmative result and closes only if the text passes
		/// CheckText.
		/// </summary>
		private void Window_KeyDown(object sender,System.Windows.Input.KeyEventArgs e) {
			if(e.Key==System.Windows.Input.Key.Escape) {
				if(this.FButton==System.Windows.MessageBoxButton.OK) {
					this.FResult = System.Windows.MessageBoxResult.OK;
					this.Close();
					return;
				} else if(this.FButton==System.Windows.MessageBoxButton.OKCancel) {
					this.FResult = System.Windows.MessageBoxResult.Cancel;
					this.Close();
					return;
				} else if(this.FButton==System.Windows.MessageBoxButton.YesNo) {
					// stay
				} else if(this.FButton==System.Windows.MessageBoxButton.YesNoCancel) {
					this.FResult = System.Windows.MessageBoxResult.Cancel;
					this.Close();
					return;
				}
			} else if(e.Key==System.Windows.Input.Key.Return) {
				if(this.FButton==System.Windows.MessageBoxButton.OK) {
					this.FResult = System.Windows.MessageBoxResult.OK;
				} else if(this.FButton==System.Windows.MessageBoxButton.OKCancel) {
					this.FResult = System.Windows.MessageBoxResult.OK;
				} else if(this.FButton==System.Windows.MessageBoxButton.YesNo) {
					this.FResult = System.Windows.MessageBoxResult.Yes;
				} else if(this.FButton==System.Windows.MessageBoxButton.YesNoCancel) {
					this.FResult = System.Windows.MessageBoxResult.Yes;
				}
				if(this.process()) {
					this.Close();
				}
			}
		}
		/// <summary>
		/// Buttons are added left to right in call order. The button matching the preset Result
		/// gets keyboard focus, or OK/Yes when none is preset. Window_Loaded later moves focus to
		/// the text box.
		/// </summary>
		private void CreateButton(string name,string caption) {
			System.Windows.Controls.Button b = new System.Windows.Controls.Button();
			b.Name = name;
			b.Width = 80;
			b.Content = caption;
			b.Margin = new System.Windows.Thickness(0,12,6,12);
			b.Click += button_Click;
			this.PART_StackPanel.Children.Add(b);

			if(this.FResult==System.Windows.MessageBoxResult.None) {
				if(name=="btnOK"||name=="btnYes") {
					System.Windows.Input.Keyboard.Focus(b);
				}
			} else if(this.FResult==System.Windows.MessageBoxResult.OK) {
				if(name=="btnOK") {
					System.Windows.Input.Keyboard.Focus(b);
				}
			} else if(this.FResult==System.Windows.MessageBoxResult.Cancel) {
				if(name=="btnCancel") {
					System.Windows.Input.Keyboard.Focus(b);
				}
			} else if(this.FResult==System.Windows.MessageBoxResult.Yes) {
				if(name=="btnYes") {
					System.Windows.Input.Keyboard.Focus(b);
				}
			} else if(this.FResult==System.Windows.MessageBoxResult.No) {
				if(name=="btnNo") {
					System.Windows.Input.Keyboard.Focus(b);
				}
			}

		}

		private void Window_Loaded(object sender,System.Windows.RoutedEventArgs e) {
			this.focus();
		}
	}
}
