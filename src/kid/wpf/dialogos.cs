/*
 * Shows a message box window owned by another window, with a message, a shell stock icon and a row
 * of buttons chosen by a MessageBoxButton value. The constructors fill in the message, button set,
 * icon and preselected result, and Window_Loaded then places the text, loads the icon and creates
 * the buttons. Clicking a button or pressing Escape sets Result and closes the window, so callers
 * read Result once it has closed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using kid.native;

namespace kid.wpf {
public partial class Dialogos:Window {
	public string Message { get { return FMessage;  } set { FMessage = value;  } }
	public MessageBoxButton Button { get { return FButton;  } set { FButton = value;  } }
	public MessageBoxImage Image { get { return FImage;  } set { FImage = value;  } }
	public MessageBoxResult Result { get { return FResult;  } set { FResult = value;  } }
	/// <summary>
	/// Exposes the text block so callers can fill its Inlines before loading; Window_Loaded then
	/// keeps them instead of Message.
	/// </summary>
	public TextBlock TextBlock { get { return PART_TextBlock;  } }

	private string FMessage = string.Empty;
	private MessageBoxButton FButton;
	private MessageBoxImage FImage = MessageBoxImage.Asterisk;
	private MessageBoxResult FResult;
	private string CaptionOK;
	private string CaptionCancel;
	private string CaptionYes;
	private string CaptionNo;


	/// <summary>
	/// Captions come from gl.c4?.Get, with fixed English fallbacks used when gl.c4 is null or
	/// returns null. Owner must not be null, since its FontSize is read.
	/// </summary>
	public Dialogos(Window Owner) {
		InitializeComponent();
		CaptionOK = gl.c4?.Get("dialogos.ok"); if(CaptionOK==null) {CaptionOK="O K";}
		CaptionCancel = gl.c4?.Get("dialogos.cancel"); if(CaptionCancel==null) {CaptionCancel="Cancel";}
		CaptionYes = gl.c4?.Get("dialogos.yes"); if(CaptionYes==null) {CaptionYes="Yes";}
		CaptionNo = gl.c4?.Get("dialogos.no"); if(CaptionNo==null) {CaptionNo="No";}
		FontSize=Owner.FontSize;
		this.Owner=Owner;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		ShowInTaskbar = false;
		Foreground=Brushes.DarkBlue;
	}

	public Dialogos(Window Owner,DialogosParam p):this(Owner) {
		// Message precedence: the text found via p.C4Name when non-empty, else p.Message, else an
		// empty string.
		if (p.C4Name!=null) {FMessage = gl.c4?.Get(p.C4Name);}
		if (FMessage==null || FMessage==string.Empty) {FMessage = p.Message;}
		if (FMessage==null) {FMessage=string.Empty;}
		FButton=p.Button;
		FImage=p.Image;
		// None is replaced by Asterisk so the info icon is chosen instead of no icon.
		if (FImage==MessageBoxImage.None) {FImage=MessageBoxImage.Asterisk;}
		FResult=p.Result;
	}

	void Window_Loaded(object sender, RoutedEventArgs e) {
		// Message is applied only when no inlines were added through TextBlock.
		if (PART_TextBlock.Inlines.Count < 1) {PART_TextBlock.Text = FMessage;}
		SetupButtonImage();
		SetupButton();
		Methods.SendKey(40,true);  // VK_DOWN
		Methods.SendKey(38,true);  // VK_UP
	}

	protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
		base.OnMouseLeftButtonDown(e);
		// Lets the user drag the window by pressing anywhere that does not handle the click
		// itself.
		this.DragMove();
	}

	void SetupButton() {
		if (FButton==MessageBoxButton.OK) {
			CreateButton("btnOK", CaptionOK);
		} else if (FButton==MessageBoxButton.OKCancel) {
			CreateButton("btnOK", CaptionOK);
			CreateButton("btnCancel", CaptionCancel);
		} else if (FButton==MessageBoxButton.YesNo) {
			CreateButton("btnYes", CaptionYes);
			CreateButton("btnNo", CaptionNo);
		} else if (FButton==MessageBoxButton.YesNoCancel) {
			CreateButton("btnYes", CaptionYes);
			CreateButton("btnNo", CaptionNo);
			CreateButton("btnCancel", CaptionCancel);
		}
		// Trailing 10-unit spacer after the last button.
		Border b=new Border();
		b.Width=10;
		PART_StackPanel.Children.Add(b);
	}

	void button_Click(object sender, EventArgs e) {
		Button b=sender as Button;
		// The Name set in CreateButton picks the result; the window closes in every case.
		if (b.Name == "btnOK") {
			FResult=MessageBoxResult.OK;
		} else if (b.Name == "btnCancel") {
			FResult=MessageBoxResult.Cancel;
		} else if (b.Name == "btnYes") {
			FResult=MessageBoxResult.Yes;
		} else if (b.Name == "btnNo") {
			FResult=MessageBoxResult.No;
		}
		this.Close();
	}

	void Window_KeyDown(object sender, KeyEventArgs e) {
		// Escape maps to the dismiss choice: OK for an OK-only box, otherwise Cancel where one
		// exists. A YesNo box ignores Escape and stays open.
		if (e.Key==Key.Escape) {
			if (FButton==MessageBoxButton.OK) {
				FResult=MessageBoxResult.OK;
				this.Close();
			} else if (FButton==MessageBoxButton.OKCancel) {
				FResult=MessageBoxResult.Cancel;
				this.Close();
			} else if (FButton==MessageBoxButton.YesNoCancel) {
				FResult=MessageBoxResult.Cancel;
				this.Close();
			}
		}
	}

	void CreateButton(string name,string caption) {
		Button b=new Button();
		b.Name = name;
		b.Width = 80;
		b.Content = caption;
		b.Margin=new Thickness(0,10,6,10);
		b.Click+=button_Click;
		PART_StackPanel.Children.Add(b);
		// Focus goes to the button matching the preset Result, or to OK or Yes when none is
		// preset. Example: YesNoCancel with Result No focuses the No button.
		if (FResult==MessageBoxResult.None) {
			if (name=="btnOK" || name=="btnYes") {Keyboard.Focus(b);}
		} else if (FResult==MessageBoxResult.OK) {
			if (name=="btnOK") {Keyboard.Focus(b);}
		} else if (FResult==MessageBoxResult.Cancel) {
			if (name=="btnCancel") {Keyboard.Focus(b);}
		} else if (FResult==MessageBoxResult.Yes) {
			if (name=="btnYes") {Keyboard.Focus(b);}
		} else if (FResult==MessageBoxResult.No) {
			if (name=="btnNo") {Keyboard.Focus(b);}
		}
	}

	void SetupButtonImage() {
		StockIconId e=StockIconId.SIID_INFO;
		// Hand, Question and Exclamation, and enum values equal to them, get their own icons;
		// everything else, including Asterisk, shows the info icon.
		switch (FImage) {
		case MessageBoxImage.Hand: e = StockIconId.SIID_ERROR; break;
		case MessageBoxImage.Question: e = StockIconId.SIID_HELP; break;
		case MessageBoxImage.Exclamation: e = StockIconId.SIID_WARNING; break;
		}
		PART_Image.Source = GetStockIconById(e, StockIconFlags.Large);
	}

	/// <summary>
	/// Asks the shell for an icon handle, copies it into a BitmapSource and destroys the handle,
	/// which the bitmap no longer needs; returns null when no handle comes back.
	/// </summary>
	BitmapSource GetStockIconById(StockIconId id, StockIconFlags flag) {
		BitmapSource bitmap = null;
		StockIconFlags flags = StockIconFlags.Handle | flag;
		// cbSize must hold the struct size before the call.
		var s = new StockIconInfo {cbSize = (UInt32) Marshal.SizeOf(typeof(StockIconInfo))};
		SHGetStockIconInfo(id, flags, ref s);
		if (s.hIcon != IntPtr.Zero) {
			bitmap = Imaging.CreateBitmapSourceFromHIcon(s.hIcon, Int32Rect.Empty, null);
			DestroyIcon(s.hIcon);
		}
		return bitmap;
	}

	#region Native methods and structs

	/// <summary>
	/// Handle asks SHGetStockIconInfo to fill hIcon; Large, being zero, keeps the default large
	/// size.
	/// </summary>
	[Flags]
	private enum StockIconFlags {
		Large = 0,
		Small = 1,
		ShellSize = 4,
		Handle = 256,
		SystemIndex = 16384,
		LinkOverlay = 32768,
		Selected = 65536
	}

	private enum StockIconId :int {
		SIID_HELP = 23,
		SIID_WARNING = 78,
		SIID_INFO = 79,
		SIID_ERROR = 80
	}

	/// <summary>
	/// Layout must match the native structure the shell fills, so field order and the fixed-size
	/// Unicode path buffer matter.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct StockIconInfo {
		public UInt32 cbSize;
		public IntPtr hIcon;
		public Int32 iSysImageIndex;
		public Int32 iIcon;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public string szPath;
	}

	[DllImport("User32.dll", EntryPoint="DestroyIcon")]
	private static extern bool DestroyIcon(IntPtr hIcon);

	[DllImport("Shell32.dll", EntryPoint="SHGetStockIconInfo")]
	private static extern IntPtr SHGetStockIconInfo(StockIconId siid, StockIconFlags uFlags, ref StockIconInfo psii);
	#endregion
}
}
