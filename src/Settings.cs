/*
 * Holds the user settings as one shared Settings instance. That instance is saved to, and loaded
 * from, an XML file named after the entry executable, and the previous file is kept as a .old
 * backup. Some setters clamp byte limits into range, and XmlSerializer assigns through these
 * setters, so the clamps also apply to values read from the file. SaveTagSeparator carries five
 * button presets, each a caption plus start and end markers for prompt, negative and environment
 * text, which AnalyzeWindow reads by button number.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;

namespace PNGAnalyzer
{
	/// <summary>
	/// XmlSerializer writes public read/write properties and public fields. The private backing
	/// fields below reach the XML only through their properties.
	/// </summary>
	[Serializable()]
	public class Settings
    {
        public string                   Version                 { set; get; }
        /// <summary>
        /// The constructor overwrites these initializers, for example placing the window at 8, 8
        /// rather than 0, 0.
        /// </summary>
        private double                  _posx                   = 0;
        private double                  _posy                   = 0;
        private double                  _w                      = 1024;
        private double                  _h                      = 640;
        private double                  _divInfo                = 302;
        private double                  _divViewer              = 267;
        private string                  _LastDirectoryLog       = "";
        private string                  _LastDirectoryPNG       = "";
        private bool                    _WindowMaximized        = false;
        private bool                    _IsStretch              = false;
        private bool                    _IsAutoSave             = false;
        private string                  _LastLogName            = "";
        private string                  _CheckTagString         = "";
        private int                     _CheckHeaderSkipByte    = 32;
        private int                     _CheckTagMaxByte        = 1024;
        private int                     _CheckMaxParametersByte = 65535;

        public int                      tagDescriptionPad = 4;
        public int                      tagParametersPad = 4;

        /// <summary>
        /// Size of the analysis window; the constructor sets 960 by 640.
        /// </summary>
        public int                      AnalyzeWindowX;
        public int                      AnalyzeWindowY;

        public double                   MainPosX
        {
            set { _posx = value; }
            get { return _posx;  }
        }
        public double                   MainPosY
        {
            set { _posy = value; }
            get { return _posy; }
        }
        public double                   MainWidth
        {
            set { _w = value; }
            get { return _w; }
        }
        public double                   MainHeight
        {
            set { _h = value; }
            get { return _h; }
        }
        public double                   MainDivInfo
        {
            set { _divInfo = value; }
            get { return _divInfo; }
        }
        public double                   MainDivViewer
        {
            set { _divViewer = value; }
            get { return _divViewer; }
        }

        public string                   LastLogDirectory
        {
            set { _LastDirectoryLog = value; }
            get { return _LastDirectoryLog; }
        }
        public string                   LastDirectoryPNG
        {
            set { _LastDirectoryPNG = value; }
            get { return _LastDirectoryPNG; }
        }

        public bool                     WindowMaximized
        {
            set { _WindowMaximized = value; }
            get { return _WindowMaximized; }
        }
        public bool                     IsStretch
        {
            set { _IsStretch = value; }
            get { return _IsStretch; }
        }

        public bool                     IsAutoSave
        {
            set { _IsAutoSave = value; }
            get { return _IsAutoSave; }
        }
        public string                   LastLogFileName
        {
            set { _LastLogName = value; }
            get { return _LastLogName; }
        }

        public string                   CheckTagString
        {
            set { _CheckTagString = value; }
            get { return _CheckTagString; }
        }
        /// <summary>
        /// Clamped to 0..32: -5 becomes 0 and 40 becomes 32.
        /// </summary>
        public int                      CheckHeaderSkipMaxByte
        {
            set {
                if (value < 0)
                {
                    value = 0;
                }
                else if (value > 32)
                {
                    value = 32;
                }
                _CheckHeaderSkipByte = value;
            }
            get { return _CheckHeaderSkipByte; }
        }
        /// <summary>
        /// Values below 1 fall to 256, not to 1, and values over 1024 become 1024: 0 gives 256,
        /// 2000 gives 1024, and 500 stays 500.
        /// </summary>
        public int                      CheckTagMaxByte
        {
            set {
                if (value < 1)
                {
                    value = 256;
                }
                else if (value > 1024)
                {
                    value = 1024;
                }
                _CheckTagMaxByte = value;
            }
            get { return _CheckTagMaxByte; }
        }
        /// <summary>
        /// Clamped to 1024..65535: 100 becomes 1024 and 70000 becomes 65535.
        /// </summary>
        public int                      CheckMaxParametersByte
        {
            set {
                if (value < 1024)
                {
                    value = 1024;
                }
                else if (value > 65535)
                {
                    value = 65535;
                }
                _CheckMaxParametersByte = value;
            }
            get { return _CheckMaxParametersByte; }
        }
        public string LogStartString;
        public string LogEndString;
        /// <summary>
        /// XmlSerializer calls this constructor before filling in elements from the file, so any
        /// element missing from an older file keeps the default set here.
        /// </summary>
        public Settings ( )
        {
            Version = "";
            MainPosX    = MainPosY = 8;
            MainWidth   = 1024;
            MainHeight  = 640;
            MainDivInfo = 302;
            MainDivViewer = 267;
            LastDirectoryPNG = "";
            LastLogDirectory = "";
            WindowMaximized = false;
            IsStretch = false;
            CheckTagString = "Parameters,Description,Dream,sd-metadata,UNICODE";
            CheckHeaderSkipMaxByte = 32;
            CheckTagMaxByte = 1024;
            CheckMaxParametersByte = 65535;
            tagDescriptionPad = 4;
            tagParametersPad = 4;
            IsAutoSave = false;
            LastLogFileName = string.Empty;

            AnalyzeWindowX = 960;
            AnalyzeWindowY = 640;

            LogStartString = "----PngInfoStart----";
            LogEndString = "----PngInfoEnd----";

        }

        [NonSerialized]
        private static Settings _instance;

		/// <summary>
		/// The first get creates a default Settings. Assigning replaces the shared object, which is
		/// the one WriteConfig saves.
		/// </summary>
		[XmlIgnore]
		public static Settings Instance
        {
            set { _instance = value; }
            get
            {
                if ( _instance == null )
                {
                    _instance = new Settings( );
                }
                return _instance;
            }
        }

        /// <summary>
        /// Replaces only the ".exe" extension at the end of the path, in any case.
        /// </summary>
        public static String GetConfigFilePath()
        {
            return Regex.Replace( Assembly.GetEntryAssembly( ).Location, @"\.exe$", ".xml", RegexOptions.IgnoreCase );
        }
        /// <summary>
        /// Path of the single backup that WriteConfig keeps.
        /// </summary>
        public static String GetOldConfigFilePath()
        {
            return Regex.Replace( Assembly.GetEntryAssembly( ).Location, @"\.exe$", ".old", RegexOptions.IgnoreCase );
        }


        /// <summary>
        /// Example: for app.exe and i = 2, the path ends in app.old2.
        /// </summary>
        public static string GetBakConfigFilePath( int i )
        {

            return Regex.Replace( Assembly.GetEntryAssembly( ).Location, @"\.exe$", ".old" + i.ToString(), RegexOptions.IgnoreCase );
        }

        /// <summary>
        /// Returns null when the file is missing, cannot be read or does not deserialize, so the
        /// caller must keep or create defaults. The outer catch stops any exception from escaping.
        /// </summary>
        public static Settings ReadConfig()
        {
            var    path = GetConfigFilePath( );

            try
            {
                if ( !File.Exists( path ) )
                {
                    return null;
                }

                // Read as UTF-8 without a byte order mark, the same encoding WriteConfig writes.
                using ( var sr = new StreamReader( path, new UTF8Encoding( false ) ) )
                {
                    var xmls = new XmlSerializer( typeof( Settings ) );
                    try
                    {
                        // XmlSerializer reports malformed or mismatched XML as
                        // InvalidOperationException, which becomes null here.
                        return ( Settings )xmls.Deserialize( sr );
                    }
                    catch ( InvalidOperationException )
                    {
                        return null;
                    }
                }
            }
            catch ( Exception )
            {
            }

            return null;
        }

		/// <summary>
		/// Saves Instance after moving any current file to .old, so at most one earlier version is
		/// kept. It returns false only on UnauthorizedAccessException; other exceptions reach the
		/// caller.
		/// </summary>
		public static bool WriteConfig()
		{
			var	path = GetConfigFilePath();

			try
			{
                if ( File.Exists( path ) )
                {
                    var old = GetOldConfigFilePath();

                    if ( File.Exists( old ) )
                    {
                        // File.Move throws if its target already exists, so the old backup is
                        // deleted first.
                        File.Delete( old );
                    }

                    File.Move( path, old );
                }

				// The previous file has been moved away, so OpenWrite creates a fresh file.
				// OpenWrite does not truncate, so writing over a longer existing file would leave
				// its old tail behind.
				using (Stream stream = File.OpenWrite(path))
				{
					using (var sw = new StreamWriter(stream, new UTF8Encoding(false)))
					{
						var xmls = new XmlSerializer(typeof(Settings));
						xmls.Serialize(sw, Instance);
						// Returning inside the using blocks still disposes the writer and the
						// stream, flushing the XML, before the result reaches the caller.
						return true;
					}
				}
			}
			catch (UnauthorizedAccessException)
			{
			}

			return false;
        }
	}

    /// <summary>
    /// Five button presets; AnalyzeWindow's button N reads the buttonN_ fields. In each preset the
    /// Negative and Env marker pairs are optional, and EnvDisp keeps the environment start marker
    /// in the shown text.
    /// </summary>
    [Serializable()]
    public class SaveTagSeparator
    {
        public string button1_Caption;
        public string button1_Parameter ;
        public string button1_ParameterEnd ;
        public string button1_Negative;
        public string button1_NegativeEnd;
        public string button1_Env;
        public string button1_EnvEnd;
        public bool button1_EnvDisp;
        public string button2_Caption;
        public string button2_Parameter ;
        public string button2_ParameterEnd ;
        public string button2_Negative;
        public string button2_NegativeEnd;
        public string button2_Env;
        public string button2_EnvEnd;
        public bool button2_EnvDisp;
        public string button3_Caption;
        public string button3_Parameter ;
        public string button3_ParameterEnd ;
        public string button3_Negative;
        public string button3_NegativeEnd;
        public string button3_Env;
        public string button3_EnvEnd;
        public bool button3_EnvDisp;
        public string button4_Caption;
        public string button4_Parameter;
        public string button4_ParameterEnd;
        public string button4_Negative;
        public string button4_NegativeEnd;
        public string button4_Env;
        public string button4_EnvEnd;
        public bool button4_EnvDisp;
        public string button5_Caption;
        public string button5_Parameter ;
        public string button5_ParameterEnd ;
        public string button5_Negative;
        public string button5_NegativeEnd;
        public string button5_Env;
        public string button5_EnvEnd;
        public bool button5_EnvDisp;

    }
}
