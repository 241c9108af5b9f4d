/*
 * Shows the text metadata embedded in image files. A dropped or chosen file is first checked for a
 * JFIF header with a UNICODE comment; otherwise its raw bytes are scanned for PNG tEXt or iTXt
 * chunks, and the result, preceded by access, name, creation and modification lines, fills the
 * info box and can be appended to a log file. UpdatePngInfo sends each file to GetInfoJFIF_Unicode
 * or GetInfoOldPNG; CheckParameter sets isOldAutomatic1111, which GetList_tEXt reads through
 * GetDefText, so detection must run before extraction. The extracted text without the header is
 * kept in orgFullText and handed with the tag separators to AnalyzeWindow. The preview keeps the
 * decoded image in bmpsrc and fits it to the grid when stretching is on, with IsImgResizeUpdate
 * blocking re-entry, while window layout, options and separators are loaded in the constructor and
 * written back when the window closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PNGAnalyzer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Key-binding command that runs ExecuteDelegate when its gesture is pressed. CanExecute
        /// returns true unconditionally and CanExecuteChanged is never raised, so the shortcut
        /// stays enabled. Execute throws InvalidOperationException when no delegate was assigned.
        /// </summary>
        public class WindowCommand : ICommand
        {
            private MainWindow _window;

            /// <summary>
            /// Assigned through an object initializer in the MainWindow constructor. The delegate
            /// takes no arguments, so the command parameter is ignored.
            /// </summary>
            public System.Action ExecuteDelegate { get; set; }

            public WindowCommand(MainWindow window)
            {
                _window = window;
            }

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public event System.EventHandler CanExecuteChanged;

            public void Execute(object parameter)
            {
                if (ExecuteDelegate != null)
                    ExecuteDelegate();
                else
                    throw new System.InvalidOperationException();
            }
        }

        /// <summary>
        /// Tag names read from the check-tag text box at startup. CheckParameter tries them in list
        /// order and stops at the first one whose chunk name plus tag is found.
        /// </summary>
        private List<string> CheckTagList = new List<string>();
        /// <summary>
        /// Start and end markers for up to five metadata layouts. After SetTagSeparator they hold
        /// real newlines, and they are passed to AnalyzeWindow.AutoCheck to split orgFullText.
        /// </summary>
        private SaveTagSeparator separator = new SaveTagSeparator();

        /// <summary>
        /// Last image shown in the preview. The stretch handlers and UpdatePreviewImage scale it or
        /// restore from it, and they do nothing while it is null.
        /// </summary>
        private BitmapSource bmpsrc = null;
        // The DQT segment that follows the EXIF block ends the JPEG comment text.
        private byte[] eofChar = new byte[4] { 0xff, 0xdb, 0x00, 0x43 };

        /// <summary>
        /// Chunk size for every file read loop. In the PNG paths the first chunk is also the only
        /// region that CheckParameter searches.
        /// </summary>
        private const int BUFFER_SIZE_1024 = 1024;
      	/// <summary>
      	/// Searches in CheckParameter and GetIndexOf_IDAT begin at this offset, so a match starting
      	/// in the first 32 bytes is never reported.
      	/// </summary>
      	private const int BUFFER_PAD_32 = 32;

        /// <summary>
        /// Set by CheckParameter to the number of tags tried before the hit, or to the full tag
        /// count when none matched.
        /// </summary>
        private int tagHitCount;
        /// <summary>
        /// Tag that CheckParameter matched, or empty when none did.
        /// </summary>
        private string tagText;
        /// <summary>
        /// Chunk type names are compared byte for byte in Get_tEXt_IndexOf, so their case must
        /// match the file exactly.
        /// </summary>
        private const string DEF_TEXT = "tEXt";
        private const string DEF_TEXT_OLD_AUTOMATIC1111 = "iTXt";
        /// <summary>
        /// Start of the image data. GetIndexOf_IDAT finds it so GetList_tEXt can tell which text
        /// chunk comes last before the pixels.
        /// </summary>
        private const string DEF_TEXT_EOT_IDAT = "IDAT";

        /// <summary>
        /// True when a tag was found only after iTXt and not after tEXt. GetDefText reads it, so
        /// the caller of CheckParameter must set it before GetList_tEXt runs. SavePngInfo also
        /// overwrites it.
        /// </summary>
        private bool isOldAutomatic1111;

        /// <summary>
        /// Extracted text without the file header. Empty means the current file has no successful
        /// extraction, which AnalyzeForm checks before opening.
        /// </summary>
        private string orgFullText = string.Empty;

        /// <summary>
        /// Ends the header block after the last-write time. The two newlines leave a blank line
        /// before the extracted text.
        /// </summary>
        public const string DEF_TEXT_MODIFICATION = " :Modification\n\n";


        /// <summary>
        /// 65535. Caps the JFIF read and the IDAT and end-marker searches, and serves as the lower
        /// bound of the tEXt scan limit.
        /// </summary>
        private const int DEF_BUFF_MAX_SIZE = 0xffff;
        /// <summary>
        /// InitializeComponent must run first because LoadFromConfig writes to controls defined in
        /// the XAML.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // Ctrl+L, Ctrl+P, Ctrl+C, Ctrl+S and Ctrl+A are bound at window level to the log-file,
            // PNG-file, copy, save and analyze actions.
            this.InputBindings.Add(new KeyBinding(new WindowCommand(this)
            {
                ExecuteDelegate = LogDialog_WinForm
            },
            new KeyGesture(Key.L, ModifierKeys.Control)));

            this.InputBindings.Add(new KeyBinding(new WindowCommand(this)
            {
                ExecuteDelegate = PNGDialog_WinForm
            },
            new KeyGesture(Key.P, ModifierKeys.Control)));

            this.InputBindings.Add(new KeyBinding(new WindowCommand(this)
            {
                ExecuteDelegate = CopyClipBoard
            },
            new KeyGesture(Key.C, ModifierKeys.Control)));

            this.InputBindings.Add(new KeyBinding(new WindowCommand(this)
            {
                ExecuteDelegate = SaveInfoShortCut
            },
            new KeyGesture(Key.S, ModifierKeys.Control)));

            this.InputBindings.Add(new KeyBinding(new WindowCommand(this)
            {
                ExecuteDelegate = AnalyzeForm
            },
            new KeyGesture(Key.A, ModifierKeys.Control)));

            LoadFromConfig();
        }

		/// <summary>
		/// Only updates the status label; nothing is written to disk. Each call replaces the
		/// previous message, prefixed with the fixed yyyy/MM/dd HH:mm:ss pattern.
		/// </summary>
		private void WriteLog(string mess)
		{
			mess = System.DateTime.Now.ToString("[yyyy/MM/dd HH:mm:ss] ") + mess;
			LabelStatus.Content = mess;
		}
		/// <summary>
		/// Builds the title from the executing assembly's product name and file version, shows it
		/// in the status bar and stores it in Settings.
		/// </summary>
		private void VerUpdate()
        {
            FileVersionInfo fileVer = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            string title_text = fileVer.ProductName + " ver " + fileVer.FileVersion;
            WriteLog(title_text);
            Settings.Instance.Version = title_text;
        }

        /// <summary>
        /// ウインドウが表示されるときに発生する
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Running on ContentRendered means the version text replaces the tag-count message
            // written during construction.
            VerUpdate();
        }

        /// <summary>
        /// The separator file sits next to the entry assembly, so every run from that folder shares
        /// it.
        /// </summary>
        private string GetTagListFileName()
        {
            var AssemblyLocation = Assembly.GetEntryAssembly().Location;
            var fname = System.IO.Path.GetDirectoryName(AssemblyLocation);
            fname = System.IO.Path.Combine(fname, "TagSeparator.xml");

            return fname;
        }

        /// <summary>
        /// Writes the built-in separators for three layouts, plus two empty slots, to
        /// TagSeparator.xml. Newlines are stored as the two characters backslash and n, which
        /// SetTagSeparator turns back into line breaks. After a successful write the in-memory copy
        /// stays escaped until LoadTagSeparator reloads it.
        /// </summary>
        private void MakeTagSeparater()
        {
            /// AUTOMATIC 1111 /// 
            separator.button1_Caption = "AUTOMATIC1111";

            // For example, the 12-character start marker (parameters: and a newline) is stored as
            // 13 characters ending in backslash and n.
            separator.button1_Parameter = "parameters:\n".Replace("\n", "\\n");
            separator.button1_ParameterEnd = "\nnegative prompt: ".Replace("\n", "\\n");
            separator.button1_Negative = "\nnegative prompt: ".Replace("\n", "\\n");
            // The negative prompt ends where the settings line begins. The Env section then runs
            // from steps: to the blank line that GetList_tEXt appends after each chunk.
            separator.button1_NegativeEnd = "\nsteps:".Replace("\n", "\\n");
            separator.button1_Env = "steps:".Replace("\n", "\\n");
            separator.button1_EnvEnd = "\n\n".Replace("\n", "\\n");
            separator.button1_EnvDisp = true;

            /// NAI /// 
            separator.button2_Caption = "NAI";

            // The NAI markers use JSON fragments. The negative text is the quoted value of the uc
            // field, and the settings run from the Comment object up to that field.
            separator.button2_Parameter = "Description:\n".Replace("\n", "\\n");
            separator.button2_ParameterEnd = "\nSoftware:\n".Replace("\n", "\\n");
            separator.button2_Negative = " \"uc\": \"".Replace("\n", "\\n");
            separator.button2_NegativeEnd = "\"}\n\n".Replace("\n", "\\n");
            separator.button2_Env = "Comment:\n{".Replace("\n", "\\n");
            separator.button2_EnvEnd = ", \"uc\":".Replace("\n", "\\n");
            separator.button2_EnvDisp = false;

            /// NMKD ///
            separator.button3_Caption = "NMKD";

            // The NMKD prompt runs from the quote after Dream: to the first space and bracket,
            // which also opens the bracketed negative text. The settings follow the closing
            // bracket and quote.
            separator.button3_Parameter = "Dream:\n\"".Replace("\n", "\\n");
            separator.button3_ParameterEnd = " [".Replace("\n", "\\n");
            separator.button3_Negative = " [".Replace("\n", "\\n");
            separator.button3_NegativeEnd = "]\" -s ".Replace("\n", "\\n");
            separator.button3_Env = "]\" ".Replace("\n", "\\n");
            separator.button3_EnvEnd = "\n\nsd-metadata:\n".Replace("\n", "\\n");
            separator.button3_EnvDisp = false;

            /// button4 ///
            separator.button4_Caption = string.Empty;

            // Slots four and five are empty strings rather than null, so the Replace calls in
            // SetTagSeparator succeed on them.
            separator.button4_Parameter = string.Empty;
            separator.button4_ParameterEnd = string.Empty;
            separator.button4_Negative = string.Empty;
            separator.button4_NegativeEnd = string.Empty;
            separator.button4_Env = string.Empty;
            separator.button4_EnvEnd = string.Empty;
            separator.button4_EnvDisp = false;

            /// button5 ///
            separator.button5_Caption = string.Empty;

            separator.button5_Parameter = string.Empty;
            separator.button5_ParameterEnd = string.Empty;
            separator.button5_Negative = string.Empty;
            separator.button5_NegativeEnd = string.Empty;
            separator.button5_Env = string.Empty;
            separator.button5_EnvEnd = string.Empty;
            separator.button5_EnvDisp = false;


            var fPath = GetTagListFileName();
            // xmlに保存
            try
            {
                // Overwrites any existing file as UTF-8 without a byte-order mark, the same
                // encoding LoadTagSeparator reads with.
                using (var writer = new StreamWriter(fPath, false, new UTF8Encoding(false)))
                {
                    var serializer = new System.Xml.Serialization.XmlSerializer(typeof(SaveTagSeparator));
                    serializer.Serialize(writer, this.separator);
                }
            }
            catch
            {
                // Not saved: the defaults stay in use, with real newlines as a load would give.
                SetTagSeparator(this.separator);
            }

        }

        /// <summary>
        /// Copies every slot from obj into the separator field, turning each stored backslash-n
        /// pair back into a newline. Captions and display flags are copied unchanged. For example,
        /// the stored text backslash-n steps: becomes a line break followed by steps:. A null
        /// string field makes Replace throw after earlier fields were already copied. Passing the
        /// separator object itself works, because each field is read before it is written.
        /// </summary>
        private void SetTagSeparator(SaveTagSeparator obj)
        {
            separator.button1_Caption = obj.button1_Caption;
            separator.button1_Parameter = obj.button1_Parameter.Replace("\\n", "\n"); ;
            separator.button1_ParameterEnd = obj.button1_ParameterEnd.Replace("\\n", "\n"); ;
            separator.button1_Negative = obj.button1_Negative.Replace("\\n", "\n"); ;
            separator.button1_NegativeEnd = obj.button1_NegativeEnd.Replace("\\n", "\n"); ;
            separator.button1_Env = obj.button1_Env.Replace("\\n", "\n"); ;
            separator.button1_EnvEnd = obj.button1_EnvEnd.Replace("\\n", "\n"); ;
            separator.button1_EnvDisp = obj.button1_EnvDisp;

            separator.button2_Caption = obj.button2_Caption;
            separator.button2_Parameter = obj.button2_Parameter.Replace("\\n", "\n"); ;
            separator.button2_ParameterEnd = obj.button2_ParameterEnd.Replace("\\n", "\n"); ;
            separator.button2_Negative = obj.button2_Negative.Replace("\\n", "\n"); ;
            separator.button2_NegativeEnd = obj.button2_NegativeEnd.Replace("\\n", "\n"); ;
            separator.button2_Env = obj.button2_Env.Replace("\\n", "\n"); ;
            separator.button2_EnvEnd = obj.button2_EnvEnd.Replace("\\n", "\n"); ;
            separator.button2_EnvDisp = obj.button2_EnvDisp;

            separator.button3_Caption = obj.button3_Caption;
            separator.button3_Parameter = obj.button3_Parameter.Replace("\\n", "\n"); ;
            separator.button3_ParameterEnd = obj.button3_ParameterEnd.Replace("\\n", "\n"); ;
            separator.button3_Negative = obj.button3_Negative.Replace("\\n", "\n"); ;
            separator.button3_NegativeEnd = obj.button3_NegativeEnd.Replace("\\n", "\n"); ;
            separator.button3_Env = obj.button3_Env.Replace("\\n", "\n"); ;
            separator.button3_EnvEnd = obj.button3_EnvEnd.Replace("\\n", "\n"); ;
            separator.button3_EnvDisp = obj.button3_EnvDisp;

            separator.button4_Caption = obj.button4_Caption;
            separator.button4_Parameter = obj.button4_Parameter.Replace("\\n", "\n"); ;
            separator.button4_ParameterEnd = obj.button4_ParameterEnd.Replace("\\n", "\n"); ;
            separator.button4_Negative = obj.button4_Negative.Replace("\\n", "\n"); ;
            separator.button4_NegativeEnd = obj.button4_NegativeEnd.Replace("\\n", "\n"); ;
            separator.button4_Env = obj.button4_Env.Replace("\\n", "\n"); ;
            separator.button4_EnvEnd = obj.button4_EnvEnd.Replace("\\n", "\n"); ;
            separator.button4_EnvDisp = obj.button4_EnvDisp;

            separator.button5_Caption = obj.button5_Caption;
            separator.button5_Parameter = obj.button5_Parameter.Replace("\\n", "\n"); ;
            separator.button5_ParameterEnd = obj.button5_ParameterEnd.Replace("\\n", "\n"); ;
            separator.button5_Negative = obj.button5_Negative.Replace("\\n", "\n"); ;
            separator.button5_NegativeEnd = obj.button5_NegativeEnd.Replace("\\n", "\n"); ;
            separator.button5_Env = obj.button5_Env.Replace("\\n", "\n"); ;
            separator.button5_EnvEnd = obj.button5_EnvEnd.Replace("\\n", "\n"); ;
            separator.button5_EnvDisp = obj.button5_EnvDisp;

            return;

        }

        /// <summary>
        /// Returns true only when the XML was read, deserialized and applied. A missing file,
        /// malformed XML or a null string field returns false, and the separator may already be
        /// partly updated.
        /// </summary>
        private bool LoadTagSeparator()
        {
            bool ret = false;

            var fPath = GetTagListFileName();

            // xmlから復元
            try
            {
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(SaveTagSeparator));
                using (var reader = new System.IO.StreamReader(fPath, new UTF8Encoding(false)))
                {
                    var newobj = (SaveTagSeparator)serializer.Deserialize(reader);
                    SetTagSeparator(newobj);
                }
                ret = true;
            }
            catch
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Ensures the separator file exists and loads it, then restores Settings, window geometry
        /// and options into the controls. The load result is not checked, so after a failed load
        /// the separator keeps whatever it already held. Always returns true.
        /// </summary>
        private bool LoadFromConfig()
        {

            if(System.IO.File.Exists(GetTagListFileName()) == false)
            {
                MakeTagSeparater();
            }
            LoadTagSeparator();

            // A null result from ReadConfig falls back to a default Settings object, which becomes
            // the shared instance that the rest of the window reads and writes.
            Settings config = Settings.ReadConfig();
            if (config == null)
            {
                config = new Settings();
            }
            Settings.Instance = config;

            // The saved position is applied only if the whole window fits in the virtual screen.
            // With MainPosY 900 and MainHeight 300 on a screen 1080 high, 1200 is not below 1080,
            // so Top keeps its XAML value. Negative coordinates are also rejected.
            if ((config.MainPosY >= 0) && ((config.MainPosY + config.MainHeight) < System.Windows.SystemParameters.VirtualScreenHeight))
                Top = config.MainPosY;

            if ((config.MainPosX >= 0) && ((config.MainPosX + config.MainWidth) < System.Windows.SystemParameters.VirtualScreenWidth))
                Left = config.MainPosX;

            // Saved sizes are used only when positive and no larger than the work area.
            if (config.MainHeight > 0)
            {
                if (config.MainHeight <= System.Windows.SystemParameters.WorkArea.Height)
                    Height = config.MainHeight;
            }
            if (config.MainWidth > 0)
            {
                if (config.MainWidth <= System.Windows.SystemParameters.WorkArea.Width)
                    Width = config.MainWidth;
            }

            // The saved pixel widths are reused as star weights, so only their ratio matters.
            // Values of 400 and 800 make the viewer column twice as wide as the info column.
            LayoutRoot.ColumnDefinitions[0].Width = new GridLength(config.MainDivInfo, GridUnitType.Star);
            LayoutRoot.ColumnDefinitions[2].Width = new GridLength(config.MainDivViewer, GridUnitType.Star);

            if (config.WindowMaximized)
            {
                // Maximizing is deferred to Loaded, so the restored normal bounds are in place
                // first and are what the window returns to.
                Loaded += (object o, RoutedEventArgs e) =>
                {
                    WindowState = WindowState.Maximized;
                };
            }

            CheckBoxStretch.IsChecked = config.IsStretch;

            TextBoxLogName.Text = config.LastLogFileName;

            CheckBoxAutoLogSave.IsChecked = config.IsAutoSave;

            string tagString = TextBoxCheckTag.Text = config.CheckTagString;

            // Tags may be separated by space, comma, period, colon or tab. Split keeps empty
            // entries: "a,,b" yields a, an empty string and b. An empty tag makes CheckParameter
            // match the bare chunk name.
            char[] separators = new char[] { ' ', ',', '.', ':', '\t' };
            string[] strs = tagString.Split(separators);

            if((strs == null) || (strs.Length == 0))
            {
                string filldefTag = "Parameters,Description,Dream,sd-metadata,UNICODE";

                strs = filldefTag.Split(separators);
                TextBoxCheckTag.Text = filldefTag;
            }

            // CheckTagList is only appended to here, and this runs once, from the constructor.
            foreach (var arg in strs)
            {
                CheckTagList.Add(arg);
            }

            WriteLog("check tag count: " + this.CheckTagList.Count);

            FileVersionInfo fileVer = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            string title_text = fileVer.ProductName + " ver " + fileVer.FileVersion;
            Settings.Instance.Version = title_text;

            return true;
        }

        /// <summary>
        /// Writes the window state and options to Settings and persists them. The maximized flag is
        /// recorded and the window set to Normal first, so Top, Left, Height and Width capture the
        /// restored bounds rather than the maximized ones.
        /// </summary>
        private void SaveToConfig()
        {
            Settings.Instance.WindowMaximized = (WindowState == WindowState.Maximized);
            WindowState = WindowState.Normal;

            Settings.Instance.MainPosY = Top;
            Settings.Instance.MainPosX = Left;
            Settings.Instance.MainHeight = Height;
            Settings.Instance.MainWidth = Width;
            // ActualWidth is floored to whole pixels, and LoadFromConfig reloads it as a star
            // weight.
            Settings.Instance.MainDivInfo = System.Math.Floor(LayoutRoot.ColumnDefinitions[0].ActualWidth);
            Settings.Instance.MainDivViewer = System.Math.Floor(LayoutRoot.ColumnDefinitions[2].ActualWidth);
            // Casting IsChecked assumes these boxes are two-state; a null value would throw here.
            Settings.Instance.IsStretch = (bool)CheckBoxStretch.IsChecked;
            Settings.Instance.CheckTagString = TextBoxCheckTag.Text;
            Settings.Instance.LastLogFileName = TextBoxLogName.Text;
            Settings.Instance.IsAutoSave = (bool)CheckBoxAutoLogSave.IsChecked;
            Settings.WriteConfig();

            WriteLog("Option saved");
        }

        /// <summary>
        /// Settings are saved whenever the window starts closing.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            SaveToConfig();
        }

        /// <summary>
        /// Shows the copy cursor only for file drops. Setting Handled in the preview event keeps
        /// controls further along the route from changing the effect.
        /// </summary>
        private void Window_PreviewDragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop, true) == true)
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Rewrites a text box's contents as an integer. Anything TryParse rejects becomes 0,
        /// except a lone minus sign, which is kept so a negative number can be typed. The caret
        /// keeps its distance from the end, and text containing a minus is drawn red, otherwise
        /// black.
        /// </summary>
        private void TextBoxNumericInputTextChageProc(object sender, TextChangedEventArgs e)
        {

            if (!(sender is TextBox))
                return;

            const string MINUS_SIGN = "-";
            TextBox textBox = (TextBox)sender;

            int num = int.TryParse(textBox.Text, out int parsedValue) ? parsedValue : 0;
            int start_pos = textBox.SelectionStart;
            int old_length = textBox.Text.Length;
            int remind_length = old_length - start_pos;

            if (textBox.Text != MINUS_SIGN)
            {
                string newText = num.ToString();
                int length = newText.Length;
                textBox.Text = newText;

                // Example: for "05" with the caret at the end, zero characters follow it. The text
                // becomes "5" and the caret is set to 1 - 0 = 1, still at the end.
                if (length != old_length && length > remind_length)
                    textBox.SelectionStart = length - remind_length;

                // A negative number keeps the caret after the minus sign.
                if (num < 0 && textBox.SelectionStart < 1)
                    textBox.SelectionStart = 1;
            }

            if (textBox.Text.IndexOf(MINUS_SIGN) < 0)
            {
                textBox.Foreground = System.Windows.Media.Brushes.Black;
            }
            else
            {
                textBox.Foreground = System.Windows.Media.Brushes.Red;
            }
        }

        /// <summary>
        /// Delegates to the shared integer normalization.
        /// </summary>
        private void TextBoxBiasNum_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBoxNumericInputTextChageProc(sender, e);
        }

        /// <summary>
        /// BitmapImage to Bitmap
        /// </summary>
        /// <param name="bitmapImage">The BitmapImage to convert</param>
        /// <returns>The converted Bitmap</returns>
        private System.Drawing.Bitmap BitmapImage2Bitmap(BitmapImage bitmapImage)
        {
            using (System.IO.MemoryStream outStream = new System.IO.MemoryStream())
            {
                BitmapEncoder enc = new BmpBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bitmapImage));
                enc.Save(outStream);
                return new System.Drawing.Bitmap(new System.Drawing.Bitmap(outStream));
            }

        }
        /// <summary>
        /// ファイルがウィンドウにドロップされたときに発生する
        /// </summary>
        private void Window_Drop(object sender, DragEventArgs e)
		{
			// Sorts the dropped paths by lower-cased extension, so .PNG counts as PNG. With no
			// PNG, only the first dropped path is previewed, and only if it is one of the listed
			// image types or .webp; the info box and orgFullText are cleared either way. Otherwise
			// the first PNG that UpdatePngInfo accepts is displayed and, when auto-save is
			// checked, the rest are appended to the log through SavePngInfo.
			if (!e.Data.GetDataPresent(DataFormats.FileDrop))
				return;

			// The drop data is an array of full paths; a null array is reported and ignored.
			var fname = (string[])e.Data.GetData(DataFormats.FileDrop, false);
			if (fname == null)
			{
				WriteLog("not found: name list");
				return;
			}

            /// 一時的に最前面へ配置してドロップした直後だけ前面にする
            this.Topmost = true;
            this.Focus();
            this.Topmost = false;

            List<string> images = new List<string>();
            List<string> pngs = new List<string>();
            foreach (var onefile in fname)
            {
                var ext = Path.GetExtension(onefile).ToLower();
                if (ext == ".png") {
                    pngs.Add(onefile);
                }else
                if (ext == ".bmp" || ext == ".jpg" || ext == ".jpeg" ||
                    ext == ".tiff" || ext == ".gif")
                {
                    images.Add(onefile);
                }
            }

            // The first dropped path decides the preview even if a later path is an image. For
            // example, dropping a .txt and then a .jpg shows nothing.
            if (pngs.Count == 0)
            {
                string firstFileName = fname[0];
                var ext = Path.GetExtension(firstFileName).ToLower();
                if (ext == ".bmp" || ext == ".jpg" || ext == ".jpeg" ||
                    ext == ".tiff" || ext == ".gif")
                {
                    UpdatePreviewImage(firstFileName);
                }
                else
                if (ext == ".webp")
                {
                    UpdatePreviewImageWebP(firstFileName);
                }
                WriteLog("The first file is not a PNG file");
				this.PNG_Info.Text = "";
				orgFullText = string.Empty;
				return;
			}

			// Counts the displayed file plus each file saved afterwards. While it is 0, each PNG
			// is tried for display, so a failing first PNG lets the next one be shown.
			int saveCount = 0;
            foreach (var onefile in pngs)
            {
                if (saveCount == 0)
                {
                    if (UpdatePngInfo(onefile) == true)
                    {
                        TextBoxPNGName.Text = onefile;
                        saveCount++;
                    }
                }
                else
                if (CheckBoxAutoLogSave.IsChecked == true)
                {
                    if (SavePngInfo(onefile) == true)
                    {
                        saveCount++;
                    }
                }
                else
                {
                    // Without auto-save only one PNG is handled. The status gets a suffix such as
                    // (1/3), and the method returns before the focus step at the end.
                    LabelStatus.Content += "(1/" + pngs.Count + ")";
                    return;
                }
            }

            // For example, three PNGs with auto-save on that all succeed report Save prompt 3/ PNG
            // 3/ Drag&Drop 3. The displayed file was already logged by the auto-save inside
            // GetInfoOldPNG or GetInfoJFIF_Unicode.
            if (saveCount >= 2)
            {
                WriteLog("Display one of the first PNG files. (*Save prompt " + saveCount + "/ PNG " + pngs.Count + "/ Drag&Drop " + fname.Length + ")");
            }
            // Brought to the front again once processing and preview loading are done.
            this.Topmost = true;
            this.Focus();
            this.Topmost = false;
        }

        /// <summary>
        /// Lets the user pick an existing log file. Because CheckFileExists is set, a new log
        /// cannot be created here, although SaveInfoFromText creates a file typed into the box when
        /// its folder exists. The chosen folder and name are stored in Settings.
        /// </summary>
        public void LogDialog_WinForm()
        {
            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                ofd.FileName = "";
                if (TextBoxLogName.Text != "")
                    ofd.FileName = System.IO.Path.GetFileName(TextBoxLogName.Text);

                string dirName = Settings.Instance.LastLogDirectory;
                // An empty saved folder falls back to the user's Documents folder.
                ofd.InitialDirectory = (dirName == "") ? System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) : dirName;
                ofd.Filter = "log file(*.log;*.txt)|*.log;*.txt|All file(*.*)|*.*";
                ofd.FilterIndex = 1;
                ofd.Title = "Select Log file";
                ofd.RestoreDirectory = false;
                ofd.CheckFileExists = true;
                ofd.CheckPathExists = true;

                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    Settings.Instance.LastLogDirectory = System.IO.Path.GetDirectoryName(ofd.FileName);
                    Settings.Instance.LastLogFileName = TextBoxLogName.Text = ofd.FileName;
                }
            }
        }

        /// <summary>
        /// PNGファイル選択ダイアログを開くボタンをクリック
        /// </summary>
        private void PNGDialog_WinForm()
        {
            // A path already in the PNG name box overrides the saved folder as the starting
            // location. On OK the file is loaded through UpdatePngInfo, whose result is ignored
            // here.
            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                ofd.FileName = "";
                string dirName = Settings.Instance.LastDirectoryPNG;
                ofd.InitialDirectory = (dirName == "") ? System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) : dirName;
                if (TextBoxPNGName.Text != "")
                {
                    ofd.FileName = System.IO.Path.GetFileName(TextBoxPNGName.Text);
                    ofd.InitialDirectory = System.IO.Path.GetDirectoryName(TextBoxPNGName.Text);
                }

                /// 画像ファイルだけ表示したいため。
                ofd.Filter = "PNG file(*.png)|*.png|All file(*.*)|*.*";
                ofd.FilterIndex = 1;
                ofd.Title = "Select PNG file";
                ofd.RestoreDirectory = false;
                ofd.CheckFileExists = true;
                ofd.CheckPathExists = true;

                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    /// ファイルパスをテキストボックスに表示
                    Settings.Instance.LastDirectoryPNG = System.IO.Path.GetDirectoryName(ofd.FileName);
                    TextBoxPNGName.Text = ofd.FileName;
                    UpdatePngInfo(ofd.FileName);
                }
            }
        }

        private void BtnOpenLog_Click(object sender, RoutedEventArgs e)
        {
            LogDialog_WinForm();
        }

        private void BtnOpenPNG_Click(object sender, RoutedEventArgs e)
        {
            PNGDialog_WinForm();
        }

        private void CopyClipBoard()
        {
            // SetText throws on an empty string, so an empty info box is not copied.
            if (this.PNG_Info.Text == string.Empty)
            {
                return;
            }
            System.Windows.Forms.Clipboard.SetText(this.PNG_Info.Text);
            WriteLog("Copied to clipboard");

            return;
        }

        private void BtnCopyClipBoard_Click(object sender, RoutedEventArgs e)
        {
            CopyClipBoard();
        }


        /// <summary>
        /// Saves the info box to the log and beeps on failure. The final status message replaces
        /// the more specific one that SaveInfoFromText wrote.
        /// </summary>
        private void SaveInfoShortCut()
        {
            if (SaveInfoFromText(PNG_Info.Text) == false)
            {
                WriteLog("Failed to write log file: " + TextBoxLogName.Text);
				System.Media.SystemSounds.Asterisk.Play();
				return;
            }
			WriteLog("Saved to log file");
		}

		/// <summary>
		/// Appends buf to the log named in the text box, wrapped in Settings.LogStartString and
		/// LogEndString. The box's name is copied to Settings even when empty. Returns false with a
		/// status message on empty text, an empty name, a missing folder for a new file, or any I/O
		/// exception.
		/// </summary>
		private bool SaveInfoFromText(string buf)
		{
			string tempText = buf;
			if (tempText == string.Empty)
			{
				WriteLog("PNG Infomatin not found.");
				return false;
			}
			string TextFileName = Settings.Instance.LastLogFileName = TextBoxLogName.Text;
			if (TextFileName == string.Empty)
			{
				WriteLog("Skip AutoSave: Please specify the log file name.");
				return false;
			}

			// The start marker is followed by a newline, but the end marker comes straight after
			// the text. Text from the extractors already ends with a blank line.
			tempText = Settings.Instance.LogStartString + "\n" + tempText + Settings.Instance.LogEndString + "\n";
			try
			{
				// A new file is created only when its folder exists. The write and append calls
				// use UTF-8 without a byte-order mark.
				if (File.Exists(TextFileName) == false)
				{
					string logPath = System.IO.Path.GetDirectoryName(TextFileName);
					if (Directory.Exists(logPath) == false)
					{
						WriteLog("Folder not found: " + logPath);
						return false;
					}
					File.WriteAllText(TextFileName, tempText);
				}
				else
				{
					File.AppendAllText(TextFileName, tempText);
				}
			}
			catch
			{
				WriteLog("Access error: " + TextFileName);
				return false;
			}

			return true;
		}
		/// <summary>
		/// The result is ignored; failures show only through the status label.
		/// </summary>
		private void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
			SaveInfoFromText(PNG_Info.Text);
		}

        /// <summary>
        /// Searches bufsize bytes of buf, from offset 32, for defText followed by each tag in turn,
        /// ignoring case, with each byte widened to a char. Returns the index one past the byte
        /// that follows the match, or -1. For example, with defText tEXt and tag Parameters, the
        /// 14-character text textparameters found at 37 gives 37 + 14 + 1 = 52, the first byte
        /// after the separator.
        /// </summary>
        private int CheckParameter(byte[] buf, string defText, int bufsize)
        {
            int fileFindPos = -1;
            tagHitCount = 0;
            tagText = string.Empty;

            foreach (var tag in CheckTagList)
            {
                string findString = defText + tag;
                findString = findString.ToLower();
                for (int startPos = BUFFER_PAD_32; startPos < bufsize; startPos++)
                {
                    var cs = findString.ToCharArray();
                    //　文字列比較
                    int i = 0;
                    for (; i < findString.Length && startPos + i < buf.Length; i++)
                    {
                        if (char.ToLower((char)buf[startPos + i]) != cs[i])
                            break;
                    }
                    if (i >= findString.Length)
                    {
                        fileFindPos = startPos + findString.Length + 1;
                        tagText = tag;
                        break;
                    }
                }
                if (fileFindPos >= 0)
                {
                    break;
                }
                // Counts tags that missed; a hit breaks out of the loop before this increment.
                tagHitCount++;
            }
            return fileFindPos;
        }

        /// <summary>
        /// Case-insensitive search for one tag from offset 0, returning the index one past the byte
        /// after it, or -1. For UNICODE, the skipped byte completes the 8-byte character-code
        /// prefix of an EXIF user comment, so the result is the first text byte. It also clears
        /// tagHitCount and tagText.
        /// </summary>
        private int CheckParameterJFIF_Unicode(byte[] buf, string tag, int bufsize)
        {
            int result = -1;
            tagHitCount = 0;
            tagText = string.Empty;

            tag = tag.ToLower();

            for (int idx = 0; idx < bufsize; ++idx)
            {
                var tagChar = tag.ToCharArray();
                //　文字列比較
                int i = 0;
                for (; i < tag.Length && idx + i < buf.Length; i++)
                {
                    if (char.ToLower((char)buf[idx + i]) != tagChar[i])
                        break;
                }
                if (i >= tag.Length)
                {
                    result = idx + tag.Length + 1;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// 検索するテキストチャンク名を返す
        /// </summary>
        /// <returns></returns>
        private string GetDefText()
        {
            // Depends on isOldAutomatic1111 from the last CheckParameter pass.
            if (this.isOldAutomatic1111 == false)
            {
                return DEF_TEXT;
            }

            return DEF_TEXT_OLD_AUTOMATIC1111;
        }

		/// <summary>
		/// Finds the next exact, case-sensitive occurrence of the current chunk name at or after
		/// startPos. Returns the index just after it, where the keyword begins: a name at 41 gives
		/// 45. A name in the last four bytes is not found, and -1 is returned when the name is
		/// absent.
		/// </summary>
		private int Get_tEXt_IndexOf(int startPos, byte[] buf)
		{
            int fileFindPos = -1;
            string tagtext = GetDefText();

            {
                var cs = tagtext.ToCharArray();
                for (int idx = startPos; idx < buf.Length - tagtext.Length; idx++)
                {
                    int i = 0;
                    for (; i < cs.Length; i++)
                    {
                        if (buf[idx + i] != cs[i])
                            break;
                    }
                    if (i >= cs.Length)
                    {
                        fileFindPos = idx + cs.Length;
                        break;
                    }
                }
            }

            return fileFindPos;
        }

		/// <summary>
		/// Returns the index of the first idat, compared ignoring case, from offset 32, or -1. The
		/// search stops before 65535 or the buffer length minus five, whichever is smaller, so an
		/// IDAT beyond that point is not found and GetList_tEXt then uses only its plain trimming.
		/// </summary>
		private int GetIndexOf_IDAT(byte[] buf)
		{
			int fileFindPos = -1;
			string defText = DEF_TEXT_EOT_IDAT;
			defText = defText.ToLower();
            int maxSize = buf.Length - defText.Length - 1;
            maxSize = maxSize > DEF_BUFF_MAX_SIZE ? DEF_BUFF_MAX_SIZE : maxSize;
            for (int idx = BUFFER_PAD_32; idx < maxSize; idx++)
			{
				var cs = defText.ToCharArray();
				int i = 0;
				for (; i < defText.Length; i++)
				{
					if (char.ToLower((char)buf[idx + i]) != cs[i])
						break;
				}
				if (i >= defText.Length)
				{
					fileFindPos = idx;
					break;
				}
			}

			return fileFindPos;
		}

        /// <summary>
        /// Returns the index of the first byte of eofChar at or after startPos, or -1. The search
        /// goes no further than 65535 or the buffer length minus five, so a startPos at or beyond
        /// that limit returns -1.
        /// </summary>
        private int GetIndexOf_UnicodeEnd(byte[] buf, int startPos)
        {
			int fileFindPos = -1;
			int maxSize = buf.Length - eofChar.Length - 1;
            maxSize = maxSize > DEF_BUFF_MAX_SIZE ? DEF_BUFF_MAX_SIZE : maxSize;
            for (int idx = startPos; idx < maxSize; idx++)
			{
				int i = 0;
				for (; i < eofChar.Length; i++)
				{
					if (buf[idx + i] != eofChar[i])
						break;
				}
				if (i >= eofChar.Length)
				{
					fileFindPos = idx;
					break;
				}
			}

			return fileFindPos;
		}

		/// <summary>
		/// 配列からtEXtを抽出する。
		/// </summary>
		/// <param name="buf"></param>
		/// <returns></returns>
		private string GetList_tEXt(byte[] buf)
        {
            // Collects every chunk of the current type (tEXt or iTXt) as keyword, colon and
            // newline, then the text and a blank line. A chunk with keyword parameters and text a
            // cat becomes parameters:, a newline, a cat and two newlines. Each byte is widened to
            // a char on its own, so non-ASCII UTF-8 text appears as separate Latin-1 characters.
            // Scanning stops when no further chunk name is found or a chunk runs into the scan
            // limit.
            string result = string.Empty;

            // The byte offset 8 before the IDAT name; text ending in the 8 bytes from this point
            // on gets extra trimming below. If IDAT is absent this is -9, so no terminator falls
            // there.
            int eofTagPos = GetIndexOf_IDAT(buf) - 8;

            // The scan limit is the larger of the buffer length and 65535, less the four-byte
            // chunk name. A 2,000,000-byte file gives 1,999,996.
            int chkLen = buf.Length > DEF_BUFF_MAX_SIZE ? buf.Length : DEF_BUFF_MAX_SIZE;
            {
                string tagtext = GetDefText();

                chkLen -= tagtext.Length;
            }

            List<string> list = new List<string>();
            bool abortFlag = false;
            {
                // idx only advances past each chunk's stopping point, so the next name search
                // starts after the text just read.
                for (int idx = 0; idx < chkLen;)
                {
                    { 
                        int pos = Get_tEXt_IndexOf(idx, buf);
                        if (pos < 0)
                        {
                            break;
                        }

                        // Reads the keyword up to its zero terminator and turns it into a heading
                        // line ending in a colon.
                        string str = string.Empty;
                        while (pos < chkLen)
                        {
                            byte buff = buf[pos];
                            if (buff == 0)
                            {
                                str += ":\n";
                                break;
                            }
                            str += (char)buff;

                            if (pos >= chkLen)
                            {
                                /// 識別タグは存在するが、データはありませんで終わっているデータ
                                abortFlag = true;
                            }
                            pos++;
                        }
                        if (abortFlag)
                        {
							WriteLog("Pointer checked from the top to 64KB");
							break;
                        }

                        result += str;

                        str = string.Empty;
                        // Skips the whole run of zero bytes. For tEXt this is the single
                        // separator; for iTXt it also covers zero-valued flag and method bytes and
                        // the terminators of empty language and translated-keyword fields.
                        for (; pos < chkLen; pos++)
                        {
                            if (buf[pos] != 0)
                            {
                                break;
                            }
                        }
                        if (pos >= chkLen)
                        {
                            /// 識別タグは存在するが文字列が存在しないため
                            abortFlag = true;
                            WriteLog("Pointer checked from the top to 64K(No data after tag)");
                            break;
                        }

                        // tEXt text has no terminator, so reading stops at the first zero byte
                        // after it, normally the high byte of the next chunk's length. The four
                        // bytes read past the text are the chunk CRC, which is why four characters
                        // are cut.
                        while (pos < chkLen)
                        {
                            byte buff = buf[pos];
                            if (buff == 0)
                            {
                                // When the stop falls in the eight bytes before the IDAT name, the
                                // string is padded with zero characters up to that name and then
                                // eight are cut. For example, a stop at eofTagPos + 4 pads four,
                                // and cutting eight removes those four plus the four CRC bytes.
                                if (eofTagPos <= pos && pos < eofTagPos + 8)
                                {
                                    for (; pos < eofTagPos + 8; pos++)
                                    {
                                        if (pos >= chkLen)
                                        {
                                            str = str.Substring(0, str.Length - 4);
                                            str += "\n\n";
                                            abortFlag = true;
                                            break;
                                        }
                                        str += (char)buff;
                                    }
                                    str = str.Substring(0, str.Length - 8);
                                    str += "\n\n";
                                }
                                else
                                {
                                    str = str.Substring(0, str.Length - 4);
                                    str += "\n\n";
                                }
                                break;
                            }
                            else
                            {
                                str += (char)buff;

                                if (pos >= chkLen)
                                {
                                    /// identタグは存在するが、データはありません
                                    abortFlag = true;
                                }
                            }
                            pos++;
                        }
                        if(abortFlag)
                        {
							WriteLog("Pointer checked from the top to 64KB");
							break;
						}
						result += str;

                        // The next search resumes two bytes past where reading of this chunk
                        // stopped.
                        idx = pos + 2;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Decodes UTF-16 text stored high byte first, from startPos up to the first eofChar
        /// sequence; bytes 00 61 00 62 give ab. Returns empty when no end marker follows startPos.
        /// </summary>
        private string GetList_Unicode(byte[] buf, int startPos)
        {
          
            int endPos = GetIndexOf_UnicodeEnd(buf, startPos);
            if (endPos < startPos)
            {
                return string.Empty;
            }
            
            string result = string.Empty;

            for (int cp=0; (startPos + cp) < endPos; cp++)
            {
                // The index expression advances the counter, so together with the loop increment
                // each pass consumes two bytes.
                int wch = buf[startPos + cp++];

                wch = wch << 8;

                wch += buf[startPos + cp];

                result += Convert.ToChar(wch);
            }
            // The fixed heading and the closing blank line let the prompt splitter find the same
            // "parameters:" label and end of text it expects from PNG text chunks.
            result = "parameters:\n" + result + "\n\n";

            return result;
        }

        /// <summary>
        /// Returns the bitmap it is given once a thread-pool task completes; no conversion takes
        /// place.
        /// </summary>
        private async Task<System.Drawing.Bitmap> WebPToStream(System.Drawing.Bitmap thumbFrame)
        {
            return await Task.Run(() =>
            {
                try
                {
                    return thumbFrame;
                }
                catch
                {
                    return null;
                }
            });
        }

        /// <summary>
        /// Frees a GDI object. Bitmap handles from GetHbitmap are not released by the garbage
        /// collector.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Decodes a WebP file with the ImageProcessor WebP format and converts it to a WPF
        /// BitmapSource through a GDI bitmap handle. It then stores the result in bmpsrc and shows
        /// it the same way as UpdatePreviewImage(string). Any failure is reported in the status bar
        /// and the info box.
        /// </summary>
        private void UpdatePreviewImageWebP(string fileName)
        {
            try
            {
                using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                using (var image = (System.Drawing.Bitmap)new ImageProcessor.Plugins.WebP.Imaging.Formats.WebPFormat().Load(fs))
                {
                    // https://stackoverflow.com/questions/1806078/creating-a-bitmapimage-from-images-byte-array
                    IntPtr hBitmap = image.GetHbitmap();
                    var src = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                                    hBitmap,
                                    IntPtr.Zero,
                                    Int32Rect.Empty,
                                    BitmapSizeOptions.FromEmptyOptions());
                    // The source holds its own copy, so the GDI bitmap is released here.
                    DeleteObject(hBitmap);

                    this.bmpsrc = src;

                    // 画像プレビューエリアに表示する
                    if (this.PreviewPngImage != null)
                    {
                        // With stretching on, the shared scaler sizes the image and the scroll
                        // bars are hidden. Otherwise the image is shown at its own size, with
                        // scroll bars as needed.
                        if (this.CheckBoxStretch.IsChecked == true)
                        {
                            UpdatePreviewImage();
                            this.ScrollViewerPreview.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
                            this.ScrollViewerPreview.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
                        }
                        else
                        {
                            // While this flag is set, UpdatePreviewImage, run from
                            // PreviewGrid_SizeChanged, returns at once.
                            this.IsImgResizeUpdate = true;
                            this.PreviewPngImage.Source = src;
                            this.PreviewPngImage.Stretch = Stretch.None;
                            this.PreviewPngImage.Width = src.Width;
                            this.PreviewPngImage.Height = src.Height;
                            this.ScrollViewerPreview.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                            this.ScrollViewerPreview.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                            this.IsImgResizeUpdate = false;
                        }
                    }
                }
            }
            catch
            {
                WriteLog("Cannot open the file");
                this.PNG_Info.Text = "Cannot open the file\n" + fileName;
            }
        }


        /// <summary>
        /// イメージプレビューを更新する
        /// </summary>
        /// <param name="fileName"></param>
        private void UpdatePreviewImage(string fileName)
        {

            // Opens the file with System.Drawing only to learn its pixel size. An unreadable file
            // is reported and the preview is left unchanged.
            int w, h;
            try
            {
                using (var image = new System.Drawing.Bitmap(fileName))
                {
                    w = image.Width;
                    h = image.Height;
                }
            }
            catch
            {
                WriteLog("Cannot open the file");
                this.PNG_Info.Text = "Cannot open the file\n" + fileName;
                return;
            }

            // The decode size is set to the native pixel size. OnLoad reads the whole stream
            // during EndInit, which lets the file stream close when the using block ends, and
            // Freeze makes the image read-only.
            var src = new BitmapImage();
            using (var fs = File.OpenRead(fileName))
            {
                src.BeginInit();
                src.StreamSource = fs;
                src.DecodePixelWidth = w;
                src.DecodePixelHeight = h;
                src.CacheOption = BitmapCacheOption.OnLoad;
                src.CreateOptions = BitmapCreateOptions.None;
                src.EndInit();
                src.Freeze();
            }

            this.bmpsrc = src;

            //	画像プレビューエリアに表示する
            if (this.PreviewPngImage != null)
            {
                if (this.CheckBoxStretch.IsChecked == true)
                {
                    UpdatePreviewImage();
                    this.ScrollViewerPreview.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
                    this.ScrollViewerPreview.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
                }
                else
                {
                    this.IsImgResizeUpdate = true;
                    this.PreviewPngImage.Source = src;
                    this.PreviewPngImage.Stretch = Stretch.None;
                    this.PreviewPngImage.Width = src.Width;
                    this.PreviewPngImage.Height = src.Height;
                    this.ScrollViewerPreview.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                    this.ScrollViewerPreview.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                    this.IsImgResizeUpdate = false;
                }
            }
        }

        /// <summary>
        /// PNGファイルを開き、プロンプトデータがあるかを調べる
        /// </summary>
        /// <param name="PNGFilename"></param>
        private bool UpdatePngInfo(string PNGFilename)
        {
            /// ファイル存在チェックロジック ///

            try
            {
                // Loads a file for display after an existence check, with the first 160 bytes
                // deciding the path. A JFIF header with UNICODE in those bytes goes to
                // GetInfoJFIF_Unicode, and a JFIF header without it fails before any preview.
                // Anything else is previewed and passed to GetInfoOldPNG. Returns the chosen
                // method's result.
                if (System.IO.File.Exists(PNGFilename) == false)
                {
                    WriteLog("PNG file not found.");
                    return false;
                }
            }
            catch
            {
                WriteLog("TS file: access error");
                return false;
            }

            // Later failures append to this text or replace it; a decoder exception in
            // GetInfoOldPNG leaves it as is.
            PNG_Info.Text = "[Read PNG Info: " + PNGFilename + "]\r\nWait... \r\n";
            // Cleared so Analyze never splits the text of the previous file.
            orgFullText = string.Empty;

			bool jfif_Unicode = false;
			int findPos = -1;
			/// JFIF フォーマットかチェック
			using (var st = new FileStream(PNGFilename, FileMode.Open, FileAccess.Read))
            {
                var stLen = (int)st.Length;
                // Only the first 160 bytes, or the whole file if shorter, are checked for the JFIF
                // and UNICODE markers.
                byte[] buf = new byte[160];
                int sz, fsz = stLen;
                sz = st.Read(buf, 0, Math.Min(160, fsz));

                // Reset here because the JFIF path never sets it; GetInfoOldPNG sets it again from
                // its own search.
                isOldAutomatic1111 = false;
                findPos = CheckParameterJFIF_Unicode(buf, "JFIF", sz);
                if (findPos >= 0)
                {
                    /// JFIFの中身に対するエンコード判定
					findPos = CheckParameterJFIF_Unicode(buf, "UNICODE", sz);
					if (findPos >= 0)
                    {
						jfif_Unicode = true;
                    }
                    else
                    {

						WriteLog("Parameters not found. Some JFIFs PNG are not supported.");
						PNG_Info.Text += "\r\nParameters not found.\r\n Some JFIFs PNG are not supported.";
                        return false;
                    }
                }
            }

            /// 画像抽出
            UpdatePreviewImage(PNGFilename);
            // Cleared so later grid size changes rescale the preview.
            this.IsImgResizeUpdate = false;


            /// 画像の情報からの展開
            var result = false;
            if (jfif_Unicode)
            {
                result = GetInfoJFIF_Unicode(PNGFilename, findPos);
            }
            else
            {
                result = GetInfoOldPNG(PNGFilename);
            }

            return result;
        }

        /// <summary>
        /// jpgを抽出する
        /// </summary>
        /// <param name="PNGFilename"></param>
        /// <param name="startPos"></param>
        /// <returns></returns>
        private bool GetInfoJFIF_Unicode(string PNGFilename, int startPos)
        {
            // Reads at most the first 65535 bytes, decodes the UTF-16 comment from startPos, and
            // shows it after the file header. Returns true even when no text was found;
            // orgFullText then stays empty and AnalyzeForm refuses to run.
            using (var st = new FileStream(PNGFilename, FileMode.Open, FileAccess.Read))
            {

                var stLen = (int)st.Length;
                if (stLen > DEF_BUFF_MAX_SIZE)
                {
                    stLen = DEF_BUFF_MAX_SIZE;
                }
                byte[] buf = new byte[stLen];
                int sz, fsz = stLen;
                int idx = 0;
                sz = st.Read(buf, idx, Math.Min(BUFFER_SIZE_1024, fsz));
                idx += sz;
                fsz -= sz;
                // Reads in 1024-byte pieces until the capped length is filled.
                while (fsz > 0)
                {
                    sz = st.Read(buf, idx, Math.Min(BUFFER_SIZE_1024, fsz));
                    idx += sz;
                    fsz -= sz;
                }

                ///チャンク抽出
                DateTime now = System.DateTime.Now;
                // The header holds the access line, File Name:, the path, and the creation and
                // modification lines. File times use the current culture's default format, unlike
                // the fixed pattern of the access time.
                string PngHead = now.ToString("yyyy/MM/dd HH:mm:ss") + " :Access\n";
                PngHead += "File Name:\n";
                PngHead += PNGFilename + "\n";

                FileInfo fi = new System.IO.FileInfo(PNGFilename);
                PngHead += fi.CreationTime.ToString() + " :Creation\n";
                PngHead += fi.LastWriteTime.ToString() + MainWindow.DEF_TEXT_MODIFICATION;

                orgFullText = GetList_Unicode(buf, startPos);

                PNG_Info.Text = PngHead + orgFullText;
            }

            ///設定によっては自動保存 ///
            if (CheckBoxAutoLogSave.IsChecked == true)
            {
                // Auto-save writes the whole info box, header included. A failure beeps and
                // reports the log name.
                if (SaveInfoFromText(PNG_Info.Text) == true)
                {
                    WriteLog("Auto Saved");
                }
                else
                {
					System.Media.SystemSounds.Asterisk.Play();
					WriteLog("Auto Save error: " + TextBoxLogName.Text);
                }
            }
            else
            {
                WriteLog("Text extraction is finished.");
            }
            return true;
        }

        /// <summary>
        /// PNGファイルを開き、プロンプトデータがあるかを調べる
        /// </summary>
        /// <param name="PNGFilename"></param>
        private bool GetInfoOldPNG(string PNGFilename)
        {
            /// PNGファイルのメタデータのタグ検出 ///
            try
            {
                // Checks the file with the WPF PNG decoder, then reads the whole file. It requires
                // tEXt or iTXt followed by a configured tag in the first 1024 bytes, collects
                // every chunk of that type with GetList_tEXt, and shows the result after the file
                // header. Returns false on decoder or read errors, a missing frame or metadata, or
                // no tag.
                using (Stream imageStreamSource = new FileStream(PNGFilename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Decoding here confirms the file is a readable PNG with metadata before the
                    // raw bytes are scanned; a read or decoder error returns false.
                    PngBitmapDecoder decoder = new PngBitmapDecoder(imageStreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                    if (decoder.CodecInfo.FileExtensions.Contains("png") == false)
                    {
                        WriteLog("not PNG file");
                        PNG_Info.Text += "\"not PNG file\"\r\n";

                        return false;
                    }

                    if (decoder.Frames[0] == null)
                    {
                        WriteLog("no frame data");
                        PNG_Info.Text += "\"no frame file\"\r\n";
                        return false;
                    }

                    if (decoder.Frames[0].Metadata == null)
                    {
                        WriteLog("no meta data");
                        PNG_Info.Text += "\"no meta file\"\r\n";
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                WriteLog("Access Error: " + PNGFilename);
                return false;
            }


            /// jfifからPNGにシフトしてデータストリームを展開
            byte[] buf;
            int sz, fsz;
            int idx;

            using (Stream st = new FileStream(PNGFilename, FileMode.Open, FileAccess.Read))
            {
                var stLen = (int)st.Length;
                buf = new byte[stLen];
                fsz = stLen;
                idx = 0;
                sz = st.Read(buf, idx, Math.Min(BUFFER_SIZE_1024, fsz));

                isOldAutomatic1111 = false;
                // tEXt is tried with every tag before iTXt. Only when all of them fail is iTXt
                // searched and isOldAutomatic1111 set, which makes GetList_tEXt collect iTXt
                // chunks instead.
                if (CheckParameter(buf, DEF_TEXT, sz) < 0)
                {
                    if (CheckParameter(buf, DEF_TEXT_OLD_AUTOMATIC1111, sz) < 0)
                    {
                        WriteLog("Tags not found");
                        PNG_Info.Text = "Tags not found: \n" + PNGFilename;
                        return false;
                    }
                    isOldAutomatic1111 = true;
                }
                // The rest of the file is read only after the check, so a file without a tag is
                // rejected after reading just the first piece.
                idx += sz;
                fsz -= sz;
                while (fsz > 0)
                {
                    sz = st.Read(buf, idx, Math.Min(BUFFER_SIZE_1024, fsz));
                    idx += sz;
                    fsz -= sz;
                }

                ///チャンク抽出
                DateTime now = DateTime.Now;
                string PngHead = now.ToString("yyyy/MM/dd HH:mm:ss") + " :Access\n";
                PngHead += "File Name:\n";
                PngHead += PNGFilename + "\n";

                FileInfo fi = new System.IO.FileInfo(PNGFilename);
                PngHead += fi.CreationTime.ToString() + " :Creation\n";
                PngHead += fi.LastWriteTime.ToString() + MainWindow.DEF_TEXT_MODIFICATION;

                // All chunks of the detected type are collected, not only the one carrying the
                // matched tag.
                orgFullText = GetList_tEXt(buf);

                PNG_Info.Text = PngHead + orgFullText;
            }

            ///設定によっては自動保存 ///
            if (CheckBoxAutoLogSave.IsChecked == true)
            {
                if (SaveInfoFromText(PNG_Info.Text) == true)
                {
                    WriteLog("Auto Saved");
                }
                else
                {
                    System.Media.SystemSounds.Asterisk.Play();
                    WriteLog("Auto Save error: " + TextBoxLogName.Text);
                }
            }
            else
            {
                WriteLog("Text extraction is finished.");
            }


            return true;
        }

		/// <summary>
		/// Batch variant of GetInfoOldPNG for the extra files of a drop. It runs the same checks
		/// and extraction but sends the result straight to the log through SaveInfoFromText,
		/// leaving the info box, orgFullText and preview untouched. It reports nothing itself
		/// beyond SaveInfoFromText's status messages, and it does overwrite isOldAutomatic1111.
		/// </summary>
		private bool SavePngInfo(string PNGFilename)
		{

			/// PNGファイルのメタデータのタグ検出 ///
			try
			{
				if (System.IO.File.Exists(PNGFilename) == false)
				{
					return false;
				}
			}
			catch
			{
				return false;
			}

			/// PNGファイルのメタデータのタグ検出 ///
			try
			{
				using (Stream imageStreamSource = new FileStream(PNGFilename, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					PngBitmapDecoder decoder = new PngBitmapDecoder(imageStreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
					if (decoder.CodecInfo.FileExtensions.Contains("png") == false)
					{
						return false;
					}

					if (decoder.Frames[0] == null)
					{
						return false;
					}

					if (decoder.Frames[0].Metadata == null)
					{
						return false;
					}
				}
			}
			catch (Exception)
			{
				return false;
			}

			/// jfifからPNGにシフトしてデータストリームを展開
			byte[] buf;
			int sz, fsz;
			int idx;

			using (Stream st = new FileStream(PNGFilename, FileMode.Open, FileAccess.Read))
			{
				var stLen = (int)st.Length;
				buf = new byte[stLen];
				fsz = stLen;
				idx = 0;
				sz = st.Read(buf, idx, Math.Min(BUFFER_SIZE_1024, fsz));

				isOldAutomatic1111 = false;
				if (CheckParameter(buf, DEF_TEXT, sz) < 0)
				{
					if (CheckParameter(buf, DEF_TEXT_OLD_AUTOMATIC1111, sz) < 0)
					{
						return false;
					}
					isOldAutomatic1111 = true;
				}
				idx += sz;
				fsz -= sz;
				while (fsz > 0)
				{
					sz = st.Read(buf, idx, Math.Min(BUFFER_SIZE_1024, fsz));
					idx += sz;
					fsz -= sz;
				}

				///チャンク抽出
				DateTime now = System.DateTime.Now;
				string PngHead = now.ToString("yyyy/MM/dd HH:mm:ss") + " :Access\n";
				PngHead += "File Name:\n";
				PngHead += PNGFilename + "\n";

				FileInfo fi = new System.IO.FileInfo(PNGFilename);
				PngHead += fi.CreationTime.ToString() + " :Creation\n";
				PngHead += fi.LastWriteTime.ToString() + MainWindow.DEF_TEXT_MODIFICATION;

				PngHead += GetList_tEXt(buf);

				return SaveInfoFromText(PngHead);
			}
		}
		/// <summary>
		/// Turning stretch on rescales the current image to the grid and hides the scroll bars.
		/// </summary>
		private void CheckBoxStretch_Checked(object sender, RoutedEventArgs e)
        {
            if (this.PreviewPngImage != null)
            {
                if (this.bmpsrc != null)
                {
                    UpdatePreviewImage();
                    this.ScrollViewerPreview.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
                    this.ScrollViewerPreview.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Turning stretch off shows the unscaled image at its own size with scroll bars as needed,
        /// while IsImgResizeUpdate keeps the resize handler out.
        /// </summary>
        private void CheckBoxStretch_Unchecked(object sender, RoutedEventArgs e)
        {
            if (this.PreviewPngImage != null)
            {
                if (this.bmpsrc != null)
                {
                    this.IsImgResizeUpdate = true;
                    this.PreviewPngImage.Source = this.bmpsrc;
                    this.PreviewPngImage.Width = this.bmpsrc.Width;
                    this.PreviewPngImage.Height = this.bmpsrc.Height;

                    this.ScrollViewerPreview.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                    this.ScrollViewerPreview.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                    this.IsImgResizeUpdate = false;
                }
            }
        }
        /// <summary>
        /// Fits bmpsrc into PreviewGrid without enlarging it and shows the scale in the viewer
        /// header, limiting width first and then height. A 2000 by 1000 image in an 800 by 600 grid
        /// gets scale 0.4 and shows at 800 by 400. A 1000 by 2000 image gets 0.8 from the width;
        /// 1600 then exceeds 600, so the scale becomes 0.3 and it shows at 300 by 600. Smaller
        /// images keep scale 1 and the header x1.000.
        /// </summary>
        private void UpdatePreviewImage()
        {
            if (this.bmpsrc == null)
            {
                return;
            }

            // Re-entry guard: size changes raised while the image is being resized, or while the
            // load paths set its size, are ignored.
            if (this.IsImgResizeUpdate == true)
            {
                return;
            }
            this.IsImgResizeUpdate = true;

            // The checkbox is disabled for the duration, so stretching cannot be toggled
            // mid-update.
            this.CheckBoxStretch.IsEnabled = false;
            if (this.CheckBoxStretch.IsChecked == true)
            {
                double scale = 1;
                if (this.bmpsrc.Width > this.PreviewGrid.ActualWidth)
                {
                    this.PreviewPngImage.Width = this.PreviewGrid.ActualWidth;
                    scale = this.PreviewGrid.ActualWidth / this.bmpsrc.Width;
                }
                else
                {
                    this.PreviewPngImage.Width = this.bmpsrc.Width;
                }
                double height = this.bmpsrc.Height * scale;

                if (height > this.PreviewGrid.ActualHeight)
                {
                    this.PreviewPngImage.Height = this.PreviewGrid.ActualHeight;
                    scale = this.PreviewGrid.ActualHeight / this.bmpsrc.Height;
                    this.PreviewPngImage.Width = this.bmpsrc.Width * scale;
                }
                else
                {
                    this.PreviewPngImage.Height = height;
                }

                if (scale < 1)
                {
                    // Only downscaled images get a TransformedBitmap; at scale 1 the original
                    // source is shown.
                    var img = new TransformedBitmap(this.bmpsrc, new ScaleTransform(scale, scale));
                    this.PreviewPngImage.Source = img;
                }
                else
                {
                    this.PreviewPngImage.Source = this.bmpsrc;
                }

                this.GroupBoxViewer.Header = "Viewer x" + scale.ToString("F3");
            }
            else
            {
                this.PreviewPngImage.Source = this.bmpsrc;
            }
            this.CheckBoxStretch.IsEnabled = true;
            this.IsImgResizeUpdate = false;
        }
        /// <summary>
        /// Every grid resize rescales the preview through the guarded scaler.
        /// </summary>
        private void PreviewGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdatePreviewImage();
        }

        /// <summary>
        /// Set while image sizes are being changed, so that UpdatePreviewImage skips re-entrant
        /// calls.
        /// </summary>
        private bool IsImgResizeUpdate = false;

        /// <summary>
        /// Opens the analysis window modally at the size saved in Settings, after AutoCheck has
        /// split orgFullText with the current separators. If AutoCheck returns false, a tag-setting
        /// error is logged and no window is shown. The window's final size is saved back, truncated
        /// to whole numbers.
        /// </summary>
        private void AnalyzeForm()
        {
            // orgFullText is set only by a successful extraction and cleared when another file is
            // opened, so empty text means the file shown was not parsed.
            if (orgFullText == string.Empty)
            {
                WriteLog("PNG image information is missing");
				System.Media.SystemSounds.Asterisk.Play();
                return;
            }

            var winform = new AnalyzeWindow();

            winform.Width = Settings.Instance.AnalyzeWindowX;
            winform.Height = Settings.Instance.AnalyzeWindowY;

            if (winform.AutoCheck(this.orgFullText, this.separator) == false)
            {
                WriteLog("Tag Setting error");
                return;
            }

            winform.ShowDialog();

            Settings.Instance.AnalyzeWindowX = (int)winform.Width;
            Settings.Instance.AnalyzeWindowY = (int)winform.Height;
        }

        private void ButtonAnalyze_Click(object sender, RoutedEventArgs e)
        {
            AnalyzeForm();
        }
    }
}
