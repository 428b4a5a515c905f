/*
 * Draws a TPO (time price opportunity) market profile with an optional volume histogram on a price
 * chart. OnBarUpdate groups bars into profiles by day, week, month, year or a custom number of
 * days. Letters come from the primary series and volume from an added one-minute series, and both
 * feed the newest Profile in the shared `profiles` list. Each Profile keeps its price rows, point
 * of control, value area, initial balance and single-print flags up to date as letters and volume
 * arrive. OnRender reads the same list under a lock and draws rows, lines, labels and statistics.
 * Shift-click and Ctrl-click switch profiles between a time-spread layout and a packed layout.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using SharpDX.WIC;
using NinjaTrader.Data;
using NinjaTrader.Gui.Tools;
using PixelFormat = SharpDX.WIC.PixelFormat;
using Brush = System.Windows.Media.Brush;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using TextAlignment = SharpDX.DirectWrite.TextAlignment;
using BitmapInterpolationMode = SharpDX.Direct2D1.BitmapInterpolationMode;
#endregion

//This namespace holds Indicators in this folder and is required. Do not change it. 
namespace NinjaTrader.NinjaScript.Indicators
{
	/// <summary>
	/// The CategoryOrder attributes fix the order of the property groups in the settings grid, and
	/// every Display attribute below names one of these five groups.
	/// </summary>
	[CategoryOrder("General Settings", 1)]
	[CategoryOrder("Volume Profile Settings", 2)]
	[CategoryOrder("TPO Profile Settings", 3)]
	[CategoryOrder("TPO Colors", 4)]
	[CategoryOrder("Misc", 5)]
	public class PrinoNorTPOProfile : Indicator
	{
		/// <summary>
		/// Picks how OnBarUpdate computes each profile's DateMin and DateMax; CustomDays uses
		/// `rangePeriodCustomDays` as the span length.
		/// </summary>
		public enum tpoProfileSession
		{
			Daily,
			Weekly,
			Monthly,
			Yearly,
			CustomDays
		}

		/// <summary>
		/// PercentageSchema colours volume rows by their share of the largest row; ValueArea
		/// colours them by VPOC, volume value area and everything else.
		/// </summary>
		public enum tpoVolumeProfilePlotStyles
		{
			PercentageSchema,
			ValueArea
		}

		/// <summary>
		/// TPOBoxes draws each letter as text, while ColorBoxes fills the letter's cell with its
		/// colour instead.
		/// </summary>
		public enum tpoProfilePlotStyles
		{
			TPOBoxes,
			ColorBoxes
		}

		/// <summary>
		/// Lines only draws VAH and VAL lines, while Histogram also shades value-area cells and
		/// adds a vertical bar at the profile start.
		/// </summary>
		public enum tpoProfileValueAreaPlotStyle
		{
			Lines,
			Histogram
		}

		#region Variables

		// Wizard generated variables
			private int profileTickSize = 50; // Default setting for ProfileTickSize
			/// <summary>
			/// Chooses the date arithmetic in OnBarUpdate; a change only affects profiles opened
			/// afterwards.
			/// </summary>
			private tpoProfileSession rangePeriod = tpoProfileSession.Daily; // Default setting for Period
			/// <summary>
			/// Span in calendar days of a CustomDays profile, counted from the date of the bar that
			/// opens it.
			/// </summary>
			private int rangePeriodCustomDays = 10; // Default setting for RangePeriodCustomDays
			private bool showPriceBars = false; // Default setting for ShowPriceBars
			private bool debug_info = false; // Default setting for debug_info
		
			private bool volumeProfile = true; // Default setting for VolumeProfile
			private tpoVolumeProfilePlotStyles volumeProfilePlotStyle = tpoVolumeProfilePlotStyles.ValueArea; // Default setting for VolumeProfilePlotStyle
			/// <summary>
			/// Percent of total profile volume the volume value area must exceed; it is multiplied
			/// by .01 before it reaches calculateVolumeValueArea.
			/// </summary>
			private double volumeValueAreaPercentage = 68; // Default setting for VolumeValueAreaPercentage
			private Brush highestVolumeColor = Brushes.Red; // Default setting for HighestVolumeColor
			private Brush secondVolumeRangeColor = Brushes.White; // Default setting for SecondVolumeRangeColor
			/// <summary>
			/// The 2nd, 3rd and 4th range percents are thresholds against the largest row volume,
			/// tested in that order in OnRender, so each band only gets rows the earlier bands did
			/// not take.
			/// </summary>
			private int secondVolumeRangePercent = 90; // Default setting for SecondVolumeRangePercent
			private Brush thirdVolumeRangeColor = Brushes.Silver; // Default setting for ThirdVolumeRangeColor
			private int thirdVolumeRangePercent = 70; // Default setting for ThirdVolumeRangePercent
			private Brush fourthVolumeRangeColor = Brushes.DarkGray; // Default setting for FourthVolumeRangeColor
			private int fourthVolumeRangePercent = 50; // Default setting for FourthVolumeRangePercent
			private Brush fifthVolumeRangeColor = Brushes.Gray; // Default setting for FifthVolumeRangeColor
			/// <summary>
			/// Applied as the Direct2D brush opacity of every volume row, so 1 is fully opaque and
			/// 0 invisible.
			/// </summary>
			private float volumeOpacity = 1; // Default setting for VolumeOpacity
		
			/// <summary>
			/// Percent of a profile's horizontal span reserved for letters; the remaining width is
			/// left for the volume histogram.
			/// </summary>
			private double tpoProfileAreaPercentage = 75; // Default setting for TpoProfileAreaPercentage
			private tpoProfilePlotStyles tpoProfilePlotStyle = tpoProfilePlotStyles.TPOBoxes; // Default setting for TpoProfilePlotStyle
			/// <summary>
			/// Its size (fontHeight, 45) is the upper bound for the per-profile letter size that
			/// OnRender shrinks to fit rows and width.
			/// </summary>
			private SimpleFont tpoFont = new SimpleFont(Custom.Resource.NinjaScriptFont, fontHeight) { Bold = true }; // Default setting for TpoFont
			private bool tpoHighlightOpens = true; // Default setting for TpoHighlightOpens
			private bool tpoSplitLastSession = true; // Default setting for TpoSplitLastSession
			private bool tpoHalfback = true; // Default setting for TpoHalfback
			private bool tpoPOC = true; // Default setting for TpoPOC
			private Brush tpoPOCColor = Brushes.Red; // Default setting for TpoPOCColor
			private DashStyleHelper tpoPOCLineStyle = DashStyleHelper.DashDot; // Default setting for TpoPOCLineStyle
			private float tpoPOCLineWidth = 2; // Default setting for TpoPOCLineWidth
			private bool tpoVPOC = true; // Default setting for TpoVPOC
			private Brush tpoVPOCColor = Brushes.Blue; // Default setting for TpoVPOCColor
			private DashStyleHelper tpoVPOCLineStyle = DashStyleHelper.Dash; // Default setting for TpoVPOCLineStyle
			private float tpoVPOCLineWidth = 2; // Default setting for TpoVPOCLineWidth
			private bool tpoValueArea = true; // Default setting for TpoValueArea
			/// <summary>
			/// Percent of all letters the TPO value area must exceed before calculateValueArea
			/// stops widening it.
			/// </summary>
			private double tpoValueAreaPercentage = 68; // Default setting for TpoValueAreaPercentage
			private tpoProfileValueAreaPlotStyle tpoValueAreaPlotStyle = tpoProfileValueAreaPlotStyle.Lines; // Default setting for TpoValueAreaPlotStyle
			private Brush tpoValueAreaColor = Brushes.DodgerBlue; // Default setting for TpoValueAreaColor
			/// <summary>
			/// Used for both the value-area cell shading and the POC cell shading in Histogram
			/// style.
			/// </summary>
			private float tpoValueAreaHistogramOpacity = 0.3f; // Default setting for TpoValueAreaHistogramOpacity
			private DashStyleHelper tpoValueAreaLineStyle = DashStyleHelper.Dash; // Default setting for TpoValueAreaLineStyle
			private float tpoValueAreaLineWidth = 2; // Default setting for TpoValueAreaLineWidth
			private bool tpoInitialBalance = true; // Default setting for TpoInitialBalance
			/// <summary>
			/// Number of primary bars, counted from a profile's first bar, whose high and low set
			/// the initial balance and after which single prints may start.
			/// </summary>
			private int tpoInitialBalanceDuration = 2; // Default setting for TpoInitialBalanceDuration
			private Brush tpoInitialBalanceColor = Brushes.Orange; // Default setting for TpoInitialBalanceColor
			private DashStyleHelper tpoInitialBalanceLineStyle = DashStyleHelper.Dot; // Default setting for TpoInitialBalanceLineStyle
			private float tpoInitialBalanceLineWidth = 2; // Default setting for TpoInitialBalanceLineWidth
			private bool tpoInitialBalanceLabels = true; // Default setting for TpoInitialBalanceLabels
			private SimpleFont tpoInitialBalanceLabelsFont = new SimpleFont(Custom.Resource.NinjaScriptFont, 10) { Bold = true }; // Default setting for TpoInitialBalanceLabelsFont
			private bool tpoSinglePrint = true; // Default setting for TpoSinglePrint
			private Brush tpoSinglePrintColor = Brushes.Yellow; // Default setting for TpoSinglePrintColor
			private bool tpoLabels = true; // Default setting for TpoLabels
			private SimpleFont tpoLabelsFont = new SimpleFont(Custom.Resource.NinjaScriptFont, 10) { Bold = false }; // Default setting for TpoLabelsFont
			private bool tpoStatistic = true; // Default setting for TpoStatistic
			private SimpleFont tpoStatisticFont = new SimpleFont(Custom.Resource.NinjaScriptFont, 11) { Bold = true }; // Default setting for TpoStatisticFont
			private Brush tpoStatisticColor = Brushes.White; // Default setting for TpoStatisticColor
		
			private Brush openTpoColor = Brushes.White; // Default setting for OpenTpoColor
			/// <summary>
			/// The sixteen TPO colours are cycled in this order by GetTPOSymbol, so letter n gets
			/// colour n modulo 16.
			/// </summary>
			private SolidColorBrush tpoColor1 = new SolidColorBrush(Color.FromRgb(0, 157, 255)); // Default setting for TpoColor1
			private SolidColorBrush tpoColor2 = new SolidColorBrush(Color.FromRgb(0, 60, 255)); // Default setting for TpoColor2
			private SolidColorBrush tpoColor3 = new SolidColorBrush(Color.FromRgb(39, 0, 255)); // Default setting for TpoColor3
			private SolidColorBrush tpoColor4 = new SolidColorBrush(Color.FromRgb(132, 0, 255)); // Default setting for TpoColor4
			private SolidColorBrush tpoColor5 = new SolidColorBrush(Color.FromRgb(229, 0, 255)); // Default setting for TpoColor5
			private SolidColorBrush tpoColor6 = new SolidColorBrush(Color.FromRgb(255, 0, 0)); // Default setting for TpoColor6
			private SolidColorBrush tpoColor7 = new SolidColorBrush(Color.FromRgb(255, 98, 0)); // Default setting for TpoColor7
			private SolidColorBrush tpoColor8 = new SolidColorBrush(Color.FromRgb(255, 191, 0)); // Default setting for TpoColor8
			private SolidColorBrush tpoColor9 = new SolidColorBrush(Color.FromRgb(221, 255, 0)); // Default setting for TpoColor9
			private SolidColorBrush tpoColor10 = new SolidColorBrush(Color.FromRgb(138, 255, 0)); // Default setting for TpoColor10
			private SolidColorBrush tpoColor11 = new SolidColorBrush(Color.FromRgb(30, 255, 0)); // Default setting for TpoColor11
			private SolidColorBrush tpoColor12 = new SolidColorBrush(Color.FromRgb(0, 255, 68)); // Default setting for TpoColor12
			private SolidColorBrush tpoColor13 = new SolidColorBrush(Color.FromRgb(0, 255, 161)); // Default setting for TpoColor13
			private SolidColorBrush tpoColor14 = new SolidColorBrush(Color.FromRgb(0, 250, 255)); // Default setting for TpoColor14
			private SolidColorBrush tpoColor15 = new SolidColorBrush(Color.FromRgb(255, 0, 187)); // Default setting for TpoColor15
			private SolidColorBrush tpoColor16 = new SolidColorBrush(Color.FromRgb(255, 0, 89)); // Default setting for TpoColor16

		// User defined variables (add any user defined variables below)
		bool isLoaded = false;
		/// <summary>
		/// Built once in State.DataLoaded from the sixteen colour fields; GetTPOSymbol indexes it
		/// by bar count modulo its length.
		/// </summary>
		private List<Brush> tpoColors;
		/// <summary>
		/// Volume[0] already counted for the current one-minute bar, so each real-time tick adds
		/// only the increase since the last one.
		/// </summary>
		private double cumulativeVolume;
		/// <summary>
		/// Set and cleared by the key handlers and read on mouse-up to decide whether a click
		/// toggles a single profile.
		/// </summary>
		private bool shiftDown = false;
		private bool controlDown = false;
		/// <summary>
		/// The chart style brushes and widths as they were before the indicator hid the price bars,
		/// kept so State.Terminated can restore them.
		/// </summary>
		private Brush candleDown;
		private Brush candleUp;
		private Brush candleOutline;
		private float candleOutlineWidth;
		private Brush candleOutline2;
		private float candleOutline2Width;
		private float chartBarWidth;
		/// <summary>
		/// Device-dependent bitmaps tied to the current RenderTarget, reloaded whenever it changes;
		/// null when loading fails, which makes the watermark fall back to text.
		/// </summary>
		private SharpDX.Direct2D1.Bitmap bitmapLockEmoji;
		private SharpDX.Direct2D1.Bitmap bitmapCopyrightEmoji;
		/// <summary>
		/// All profiles in time order, the newest last; OnBarUpdate only ever adds to or edits the
		/// last entry, and every access to the list is done under a lock on it.
		/// </summary>
		private List<Profile> profiles;
		/// <summary>
		/// Fifty letter codes, cycled by bar count; after "AX" the sequence starts again at "A".
		/// </summary>
		private string[] tpoSymbols = {"A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z", "AA", "AB", "AC", "AD", "AE", "AF", "AG", "AH", "AI", "AJ", "AK", "AL", "AM", "AN", "AO", "AP", "AQ", "AR", "AS", "AT", "AU", "AV", "AW", "AX"};
		/// <summary>
		/// Filled only by assignTPOSymbols, as a precomputed map from a bar number to its letter
		/// and colour.
		/// </summary>
		private Dictionary<int, TPOSymbol> tpoSymbolsColored;
		/// <summary>
		/// Also used as the watermark image height, with fontWidth as its width, in pixels.
		/// </summary>
		private const int fontHeight = 45;
		private const int fontWidth = 141;
		
		/// <summary>
		/// Registers the licensing check with the platform when an instance is created.
		/// </summary>
		public PrinoNorTPOProfile()
		{
			VendorLicense("ExampleVendor", "ExampleProduct", "https://www.vendor.example", "support@vendor.example", null);
		}
		
		/// <summary>
		/// Shows only the indicator name on the chart, without the parameter list the platform
		/// would otherwise append.
		/// </summary>
		public override string DisplayName
		{
			get
			{
				return Name;
			}
		}
		#endregion
		
		#region Fonts and Bitmaps
		/// <summary>
		/// Releases both watermark bitmaps; it is called before each reload so the old device
		/// bitmaps do not outlive their render target.
		/// </summary>
		private void DisposeFontsAndBitmaps()
		{
			if (bitmapLockEmoji != null)
			{
				bitmapLockEmoji.Dispose();
			}

			if (bitmapCopyrightEmoji != null)
			{
				bitmapCopyrightEmoji.Dispose();
			}
		}
		
		/// <summary>
		/// Direct2D bitmaps belong to one render target, so each new target gets freshly loaded
		/// bitmaps.
		/// </summary>
		public override void OnRenderTargetChanged()
		{
			base.OnRenderTargetChanged();
			InitFontsAndBitmaps();
		}
		
		/// <summary>
		/// Any failure while loading is logged and leaves the bitmaps as they ended up, so
		/// rendering continues with the text fallback.
		/// </summary>
		private void InitFontsAndBitmaps()
		{
		
			try
			{
			   DisposeFontsAndBitmaps();
				bitmapLockEmoji = LoadBitmap("emoji_u1f512.png", Custom.Resource.lockEmoji);
				bitmapCopyrightEmoji = LoadBitmap("emoji_u1f512.png", Custom.Resource.copyright);
			}
			catch (Exception e)
			{
				Log(e.ToString(), LogLevel.Error);
			}
		}
		
		/// <summary>
		/// Finds an embedded resource whose name ends with `customPath`, decodes it through WIC and
		/// turns it into a Direct2D bitmap for the current RenderTarget. It returns null when the
		/// resource cannot be found, cannot be decoded or there is no live target, and in every
		/// case it disposes the stream and the WIC objects.
		/// </summary>
		private SharpDX.Direct2D1.Bitmap LoadBitmap(string FileNameEnding, string customPath)
		{
			Stream stream = null;

			try{
				var assembly = System.Reflection.Assembly.GetExecutingAssembly();

				var resourceNames = assembly.GetManifestResourceNames();

				var resourceName = "";
				// With no embedded resources the name stays empty and the method returns null
				// below.
				if (resourceNames.Length > 0)
				{
					// Single throws when no name or more than one name ends with the path; the
					// surrounding catch turns that into a null result.
					resourceName = resourceNames.Single(str => str.EndsWith(customPath, StringComparison.InvariantCultureIgnoreCase));
				}

				if (string.IsNullOrEmpty(resourceName))
				{
					return null;
				}
				stream = assembly.GetManifestResourceStream(resourceName);
			}
			catch (Exception)
			{
				return null;
			}
			
			SharpDX.WIC.BitmapDecoder bitmapDecoder = null;
			SharpDX.WIC.FormatConverter converter = null;
			SharpDX.WIC.BitmapFrameDecode frame = null;

			try
			{
				// CacheOnDemand makes WIC decode pixels only when they are first read, which here
				// happens during the conversion below.
				bitmapDecoder = new SharpDX.WIC.BitmapDecoder(Globals.WicImagingFactory, stream, DecodeOptions.CacheOnDemand);

				frame = bitmapDecoder.GetFrame(0);

				converter = new SharpDX.WIC.FormatConverter(Globals.WicImagingFactory);
				// Converts to 32-bit premultiplied RGBA, the layout FromWicBitmap is given for the
				// Direct2D bitmap.
				converter.Initialize(frame, PixelFormat.Format32bppPRGBA);
			
				// A missing or disposed RenderTarget skips bitmap creation and falls through to
				// the null return after cleanup.
				if (RenderTarget != null) {
					if (!RenderTarget.IsDisposed) {
						return SharpDX.Direct2D1.Bitmap.FromWicBitmap(RenderTarget, converter);
					}
				}
			}
			catch (Exception e)
			{
				Log(e.ToString(), LogLevel.Error);
			}
			finally
			{
				// The finally block runs after the return above as well, so the WIC objects and
				// stream are released on success too.
				if (bitmapDecoder != null)
				{
					bitmapDecoder.Dispose();
				}
				if (converter != null)
				{
					converter.Dispose();
				}
				if (frame != null)
				{
					frame.Dispose();
				}

				if (stream != null)
				{
					stream.Dispose();
				}
			}

			return null;
		}
		
		/// <summary>
		/// Draws the top-right and bottom-right chart marks on every render. Each mark is a bitmap
		/// when one is loaded, otherwise text from the resources in Goldenrod. The panel origin
		/// plus width and height anchor both marks to the panel's right edge.
		/// </summary>
		private void PlotProfileWaterMark()
		{
			SimpleFont font0 = new SimpleFont(Custom.Resource.NinjaScriptChartFont, 12) { Bold = false };
			TextFormat textFormat0 = font0.ToDirectWriteTextFormat();
			try
			{
				int topChartMargin = ChartPanel.Y;
				int leftChartMargin = ChartPanel.X;
				float w = ChartPanel.W;
				float h = ChartPanel.H;
			
				// Top-right image box, 141 by 45 pixels, inset 50 pixels from the right edge and
				// 10 from the top.
				SharpDX.RectangleF rectEmoji1 = new SharpDX.RectangleF((leftChartMargin + w) - fontWidth - 50, topChartMargin + 10, fontWidth, fontHeight);
				SharpDX.RectangleF rect1;
				SharpDX.RectangleF rect2;
				BitmapInterpolationMode im = BitmapInterpolationMode.Linear;
				float op = 1f;
				
				textFormat0.TextAlignment = TextAlignment.Center;
				textFormat0.ParagraphAlignment = ParagraphAlignment.Center;
				// The text fallback is measured with a TextLayout first so its box can be
				// right-aligned 20 pixels from the panel edge.
				if (bitmapLockEmoji != null)
				{
					RenderTarget.DrawBitmap(bitmapLockEmoji, rectEmoji1, op, im);
				}
				else
				{
					using (var textLayout0 = new TextLayout(Globals.DirectWriteFactory, Custom.Resource.QuasaLinText, textFormat0, ChartPanel.W, ChartPanel.H))
					{
						float textWidth = textLayout0.Metrics.Width;

						rect1 = new RectangleF((leftChartMargin + w) - textWidth - 20, topChartMargin + 34, textWidth + 10, textLayout0.Metrics.Height);

						using (var textFormat1 = font0.ToDirectWriteTextFormat())
						using (var textBrush = Brushes.Goldenrod.ToDxBrush(RenderTarget))
						{
							RenderTarget.DrawText(Custom.Resource.QuasaLinText, textFormat1, rect1,
								textBrush);
						}
					}
				}

				// Bottom-right mark: a fixed 112 by 20 pixel image box, 25 pixels from the right
				// and 5 from the bottom.
				if (bitmapCopyrightEmoji != null)
				{
					int width = 112;
					int height = 20;
					SharpDX.RectangleF rect = new SharpDX.RectangleF((leftChartMargin + w) - width - 25, topChartMargin + h - height -5, width,
							height);
					RenderTarget.DrawBitmap(bitmapCopyrightEmoji, rect, op, im);
				}
				else
				{
					using (var textLayout1 = new TextLayout(Globals.DirectWriteFactory, Custom.Resource.CopyRight, textFormat0, ChartPanel.W, ChartPanel.H))
					{
						float textWidth = textLayout1.Metrics.Width;

						rect2 = new RectangleF((leftChartMargin + w) - textWidth - 20, topChartMargin + h - 34,
							textWidth + 10, textLayout1.Metrics.Height);

						using (var textFormat1 = font0.ToDirectWriteTextFormat())
						using (var textBrush = Brushes.Goldenrod.ToDxBrush(RenderTarget))
						{
							RenderTarget.DrawText(Custom.Resource.CopyRight, textFormat1, rect2,
								textBrush);
						}
					}
				}
			}
			catch(Exception)
			{
				// On any drawing failure only the resource text is printed, so a watermark problem
				// never stops the rest of OnRender.
				Print(Custom.Resource.QuasaLinText);
			}
			finally
			{
				// textFormat0 is created outside the try, so it is disposed here whether drawing
				// succeeded or not.
				textFormat0.Dispose();
			}
		}
		#endregion
	
		#region Wizard generated code
		/// <summary>
		/// Rows per profile are this many instrument ticks tall; for example 50 ticks of 0.25 give
		/// rows 12.5 points high, the step GetTrimmedPrice rounds to.
		/// </summary>
		[Display(GroupName = "General Settings", Name = "Profile Tick Size", Order = 0)]
		[Range(1, int.MaxValue)]
		public int _ProfileTickSize
		{
			get { return profileTickSize; }
			set { profileTickSize = value; }
		}

		[Display(GroupName = "General Settings", Name = "Profile Period", Order = 1)]
		public tpoProfileSession _RangePeriod
		{
			get { return rangePeriod; }
			set { rangePeriod = value; }
		}

		/// <summary>
		/// Only read when the period is CustomDays; the Range attribute keeps it at one day or
		/// more.
		/// </summary>
		[Range(1, int.MaxValue)]
		[Display(GroupName = "General Settings", Name = "Profile Period Custom Days", Order = 2)]
		public int _RangePeriodCustomDays
		{
			get { return rangePeriodCustomDays; }
			set { rangePeriodCustomDays = value; }
		}

		[Display(GroupName = "General Settings", Name = "Show Price Bars", Order = 3)]
		public bool _ShowPriceBars
		{
			get { return showPriceBars; }
			set { showPriceBars = value; }
		}

		/// <summary>
		/// Browsable(false) hides this from the settings grid; when true, handlers and OnRender
		/// print trace lines to the output window.
		/// </summary>
		[Display(GroupName = "General Settings", Name = "Debug Info", Order = 4)]
		[Browsable(false)]
		public bool _debug_info
		{
			get { return debug_info; }
			set { debug_info = value; }
		}

		[Display(GroupName = "Volume Profile Settings", Name = "Show Volume Profile", Order = 0)]
		public bool _VolumeProfile
		{
			get { return volumeProfile; }
			set { volumeProfile = value; }
		}

		[Display(GroupName = "Volume Profile Settings", Name = "Plot Style", Order = 1)]
		public tpoVolumeProfilePlotStyles _VolumeProfilePlotStyle
		{
			get { return volumeProfilePlotStyle; }
			set { volumeProfilePlotStyle = value; }
		}

		/// <summary>
		/// Range 0 to 100 is a percent; 100 widens the volume value area until no neighbouring rows
		/// remain.
		/// </summary>
		[Display(GroupName = "Volume Profile Settings", Name = "Value Area Percentage", Order = 2)]
		[Range(0, 100)]
		public double _VolumeValueAreaPercentage
		{
			get { return volumeValueAreaPercentage; }
			set { volumeValueAreaPercentage = value; }
		}

		/// <summary>
		/// XmlIgnore keeps the Brush itself out of saved workspaces; the paired string property
		/// below stores it instead.
		/// </summary>
		[XmlIgnore]
		[Display(GroupName = "Volume Profile Settings", Name = "Highest Volume Color", Order = 3)]
		public Brush _HighestVolumeColor
		{
			get { return highestVolumeColor; }
			set { highestVolumeColor = value; }
		}
	
		/// <summary>
		/// Saves and restores the brush as a string through Serialize, and is hidden from the grid
		/// by Browsable(false).
		/// </summary>
		[Browsable(false)]
		public string HighestVolumeColorSerialize
		{
			get { return Serialize.BrushToString(highestVolumeColor); }
			set { highestVolumeColor = Serialize.StringToBrush(value); }
		}

		[XmlIgnore]
		[Display(GroupName = "Volume Profile Settings", Name = "2nd Volume Range Color", Order = 4)]
		public Brush _SecondVolumeRangeColor
		{
			get { return secondVolumeRangeColor; }
			set { secondVolumeRangeColor = value; }
		}
	
		[Browsable(false)]
		public string SecondVolumeRangeColorSerialize
		{
			get { return Serialize.BrushToString(secondVolumeRangeColor); }
			set { secondVolumeRangeColor = Serialize.StringToBrush(value); }
		}

		/// <summary>
		/// No Range attribute here, so values above 100 make the band unreachable except for rows
		/// equal to the maximum, which take the highest colour first.
		/// </summary>
		[Display(GroupName = "Volume Profile Settings", Name = "2nd Volume Range Percent", Order = 5)]
		public int _SecondVolumeRangePercent
		{
			get { return secondVolumeRangePercent; }
			set { secondVolumeRangePercent = value; }
		}

		[XmlIgnore]
		[Display(GroupName = "Volume Profile Settings", Name = "3rd Volume Range Color", Order = 6)]
		public Brush _ThirdVolumeRangeColor
		{
			get { return thirdVolumeRangeColor; }
			set { thirdVolumeRangeColor = value; }
		}
	
		[Browsable(false)]
		public string ThirdVolumeRangeColorSerialize
		{
			get { return Serialize.BrushToString(thirdVolumeRangeColor); }
			set { thirdVolumeRangeColor = Serialize.StringToBrush(value); }
		}

		[Display(GroupName = "Volume Profile Settings", Name = "3rd Volume Range Percent", Order = 7)]
		public int _ThirdVolumeRangePercent
		{
			get { return thirdVolumeRangePercent; }
			set { thirdVolumeRangePercent = value; }
		}

		[XmlIgnore]
		[Display(GroupName = "Volume Profile Settings", Name = "4th Volume Range Color", Order = 8)]
		public Brush _FourthVolumeRangeColor
		{
			get { return fourthVolumeRangeColor; }
			set { fourthVolumeRangeColor = value; }
		}
	
		[Browsable(false)]
		public string FourthVolumeRangeColorSerialize
		{
			get { return Serialize.BrushToString(fourthVolumeRangeColor); }
			set { fourthVolumeRangeColor = Serialize.StringToBrush(value); }
		}

		[Display(GroupName = "Volume Profile Settings", Name = "4th Volume Range Percent", Order = 9)]
		public int _FourthVolumeRangePercent
		{
			get { return fourthVolumeRangePercent; }
			set { fourthVolumeRangePercent = value; }
		}

		[XmlIgnore]
		[Display(GroupName = "Volume Profile Settings", Name = "5th Volume Range Color", Order = 10)]
		public Brush _FifthVolumeRangeColor
		{
			get { return fifthVolumeRangeColor; }
			set { fifthVolumeRangeColor = value; }
		}
	
		[Browsable(false)]
		public string FifthVolumeRangeColorSerialize
		{
			get { return Serialize.BrushToString(fifthVolumeRangeColor); }
			set { fifthVolumeRangeColor = Serialize.StringToBrush(value); }
		}

		/// <summary>
		/// Direct2D opacity scale, 0 to 1, not a percent like the other settings in this group.
		/// </summary>
		[Display(GroupName = "Volume Profile Settings", Name = "Volume Opacity", Order = 11)]
		public float _VolumeOpacity
		{
			get { return volumeOpacity; }
			set { volumeOpacity = value; }
		}

		/// <summary>
		/// With 75, a profile 400 pixels wide gives 300 pixels to letters and starts the volume
		/// histogram at 300; the last profile moves its histogram further right in OnRender.
		/// </summary>
		[Range(0, 100)]
		[Display(GroupName = "TPO Profile Settings", Name = "Profile Area %", Order = 0)]
		public double _TpoProfileAreaPercentage
		{
			get { return tpoProfileAreaPercentage; }
			set { tpoProfileAreaPercentage = value; }
		}

		[Display(GroupName = "TPO Profile Settings", Name = "Plot Style", Order = 1)]
		public tpoProfilePlotStyles _TpoProfilePlotStyle
		{
			get { return tpoProfilePlotStyle; }
			set { tpoProfilePlotStyle = value; }
		}

		/// <summary>
		/// Sets the largest letter size; OnRender only shrinks letters below it to fit the row
		/// height and the letter area.
		/// </summary>
		[Display(GroupName = "TPO Profile Settings", Name = "TPO Font", Order = 2)]
		public SimpleFont _TpoFont
		{
			get { return tpoFont; }
			set { tpoFont = value; }
		}

		[Display(GroupName = "TPO Profile Settings", Name = "Highlight Bars Open", Order = 3)]
		public bool _TpoHighlightOpens
		{
			get { return tpoHighlightOpens; }
			set { tpoHighlightOpens = value; }
		}

		/// <summary>
		/// When true, each new profile starts in the time-spread layout and the previous one is
		/// switched back to packed when the next profile opens.
		/// </summary>
		[Display(GroupName = "TPO Profile Settings", Name = "Last Session Split Profile", Order = 4)]
		public bool _TpoSplitLastSession
		{
			get { return tpoSplitLastSession; }
			set { tpoSplitLastSession = value; }
		}

		[Display(GroupName = "TPO Profile Settings", Name = "Show Halfback", Order = 4)]
		public bool _TpoHalfback
		{
			get { return tpoHalfback; }
			set { tpoHalfback = value; }
		}

		[Display(GroupName = "TPO Profile Settings", Name = "Show POC", Order = 5)]
		public bool _TpoPOC
		{
			get { return tpoPOC; }
			set { tpoPOC = value; }
		}

		[XmlIgnore]
		[Display(GroupName = "TPO Profile Settings", Name = "POC Color", Order = 6)]
		public Brush _TpoPOCColor
		{
			get { return tpoPOCColor; }
			set { tpoPOCColor = value; }
		}
	
		[Browsable(false)]
		public string TpoPOCColorSerialize
		{
			get { return Serialize.BrushToString(tpoPOCColor); }
			set { tpoPOCColor = Serialize.StringToBrush(value); }
		}

		[Display(GroupName = "TPO Profile Settings", Name = "POC Line Style", Order = 7)]
		public DashStyleHelper _TpoPOCLineStyle
		{
			get { return tpoPOCLineStyle; }
			set { tpoPOCLineStyle = value; }
		}

		[Display(GroupName = "TPO Profile Settings", Name = "POC Line Width", Order = 8)]
		public float _TpoPOCLineWidth
		{
			get { return tpoPOCLineWidth; }
			set { tpoPOCLineWidth = value; }
		}

		[Display(GroupName = "TPO Profile Settings", Name = "Show VPOC", Order = 9)]
		public bool _TpoVPOC
		{
			get { return tpoVPOC; }
			set { tpoVPOC = value; }
		}

		[XmlIgnore]
		[Display(GroupName = "TPO Profile Settings", Name = "VPOC Color", Order = 10)]
		public Brush _TpoVPOCColor
		{
			get { return tpoVPOCColor; }
			set { tpoVPOCColor = value; }
		}
	
		[Browsable(false)]
		public string TpoVPOCColorSerialize
		{
			get { return Serialize.BrushToString(tpoVPOCColor); }
			set { tpoVPOCColor = Serialize.StringToBrush(value); }
		}

		[Display(GroupName = "TPO Profile Settings", Name = "VPOC Line Style", Order = 11)]
		public DashStyleHelper _TpoVPOCLineStyle
		{
			get { return tpoVPOCLineStyle; }
			set { tpoVPOCLineStyle = value; }
		}

		[Display(GroupName = "TPO Profile Settings", Name = "VPOC Line Width", Order = 12)]
		public float _TpoVPOCLineWidth
		{
			get { return tpoVPOCLineWidth; }
			set { tpoVPOCLineWidth = value; }
		}

		[Display(GroupName = "TPO Profile Settings", Name = "Show Value Area", Order = 13)]
		public bool _TpoValueArea
		{
			get { return tpoValueArea; }
			set { tpoValueArea = value; }
		}

		[Range(0, 100)]
		[Display(GroupName = "TPO Profile Settings", Name = "Value Area %", Order = 14)]
		public double _TpoValueAreaPercentage
		{
			get { return tpoValueAreaPercentage; }
			set { tpoValueAreaPercentage = value; }
		}

		[Display(GroupName = "TPO Profile Settings", Name = "Value Area Plot Style", Order = 15)]
		public tpoProfileValueAreaPlotStyle _TpoValueAreaPlotStyle
		{
			get { return tpoValueAreaPlotStyle; }
			set { tpoValueAreaPlotStyle = value; }
		}

		[XmlIgnore]
		[Display(GroupName = "TPO Profile Settings", Name = "Value Area Color", Order = 16)]
		public Brush _TpoValueAreaColor
		{
			get { return tpoValueAreaColor; }
			set { tpoValueAreaColor = value; }
		}
	
		[Browsable(false)]
		public string TpoValueAreaColorSerialize
		{
			get { return Serialize.BrushToString(tpoValueAreaColor); }
			set { tpoValueAreaColor = Serialize.StringToBrush(value); }
		}

		[Display(GroupName = "TPO Profile Settings", Name = "Value Area Histogram Opacity", Order = 17)]
		public float _TpoValueAreaHistogramOpacity
		{
			get { return tpoValueAreaHistogramOpacity; }
			set { tpoValueAreaHistogramOpacity = value; }
		}

		[Display(GroupName = "TPO Profile Settings", Name = "Value Area Line Style", Order = 18)]
		public DashStyleHelper _TpoValueAreaLineStyle
		{
			get { return tpoValueAreaLineStyle; }
			set { tpoValueAreaLineStyle = value; }
		}

		[Display(GroupName = "TPO Profile Settings", Name = "Value Area Line Width", Order = 19)]
		public float _TpoValueAreaLineWidth
		{
			get { return tpoValueAreaLineWidth; }
			set { tpoValueAreaLineWidth = value; }
		}

		[Display(GroupName = "TPO Profile Settings", Name = "Show Initial Balance", Order = 20)]
		public bool _TpoInitialBalance
		{
			get { return tpoInitialBalance; }
			set { tpoInitialBalance = value; }
		}

		/// <summary>
		/// Counted in primary bars, so on a 30-minute chart the default 2 covers the first hour of
		/// the profile.
		/// </summary>
		[Display(GroupName = "TPO Profile Settings", Name = "Initial Balance Duration", Order = 21)]
		public int _TpoInitialBalanceDuration
		{
			get { return tpoInitialBalanceDuration; }
			set { tpoInitialBalanceDuration = value; }
		}

		[XmlIgnore]
		[Display(GroupName = "TPO Profile Settings", Name = "Initial Balance Color", Order = 22)]
		public Brush _TpoInitialBalanceColor
		{
			get { return tpoInitialBalanceColor; }
			set { tpoInitialBalanceColor = value; }
		}
	
		[Browsable(false)]
		public string TpoInitialBalanceColorSerialize
		{
			get { return Serialize.BrushToString(tpoInitialBalanceColor); }
			set { tpoInitialBalanceColor = Serialize.StringToBrush(value); }
		}

		[Display(GroupName = "TPO Profile Settings", Name = "Initial Balance Line Style", Order = 23)]
		public DashStyleHelper _TpoInitialBalanceLineStyle
		{
			get { return tpoInitialBalanceLineStyle; }
			set { tpoInitialBalanceLineStyle = value; }
		}

		[Display(GroupName = "TPO Profile Settings", Name = "Initial Balance Line Width", Order = 24)]
		public float _TpoInitialBalanceLineWidth
		{
			get { return tpoInitialBalanceLineWidth; }
			set { tpoInitialBalanceLineWidth = value; }
		}

		[Display(GroupName = "TPO Profile Settings", Name = "Show Initial Balance Labels", Order = 25)]
		public bool _TpoInitialBalanceLabels
		{
			get { return tpoInitialBalanceLabels; }
			set { tpoInitialBalanceLabels = value; }
		}

		[Display(GroupName = "TPO Profile Settings", Name = "Initial Balance Labels Font", Order = 26)]
		public SimpleFont _TpoInitialBalanceLabelsFont
		{
			get { return tpoInitialBalanceLabelsFont; }
			set { tpoInitialBalanceLabelsFont = value; }
		}

		[Display(GroupName = "TPO Profile Settings", Name = "Show Single Print", Order = 27)]
		public bool _TpoSinglePrint
		{
			get { return tpoSinglePrint; }
			set { tpoSinglePrint = value; }
		}

		[XmlIgnore]
		[Display(GroupName = "TPO Profile Settings", Name = "Single Print Color", Order = 28)]
		public Brush _TpoSinglePrintColor
		{
			get { return tpoSinglePrintColor; }
			set { tpoSinglePrintColor = value; }
		}
	
		[Browsable(false)]
		public string TpoSinglePrintColorColorSerialize
		{
			get { return Serialize.BrushToString(tpoSinglePrintColor); }
			set { tpoSinglePrintColor = Serialize.StringToBrush(value); }
		}

		[Display(GroupName = "TPO Profile Settings", Name = "Show Labels", Order = 29)]
		public bool _TpoLabels
		{
			get { return tpoLabels; }
			set { tpoLabels = value; }
		}

		[Display(GroupName = "TPO Profile Settings", Name = "Labels Font", Order = 30)]
		public SimpleFont _TpoLabelsFont
		{
			get { return tpoLabelsFont; }
			set { tpoLabelsFont = value; }
		}

		[Display(GroupName = "TPO Profile Settings", Name = "Show Statistics", Order = 31)]
		public bool _TpoStatistic
		{
			get { return tpoStatistic; }
			set { tpoStatistic = value; }
		}

		[Display(GroupName = "TPO Profile Settings", Name = "Statistics Font", Order = 32)]
		public SimpleFont _TpoStatisticFont
		{
			get { return tpoStatisticFont; }
			set { tpoStatisticFont = value; }
		}

		[XmlIgnore]
		[Display(GroupName = "TPO Profile Settings", Name = "Statistics Color", Order = 33)]
		public Brush _TpoStatisticColor
		{
			get { return tpoStatisticColor; }
			set { tpoStatisticColor = value; }
		}
	
		[Browsable(false)]
		public string TpoStatisticColorColorSerialize
		{
			get { return Serialize.BrushToString(tpoStatisticColor); }
			set { tpoStatisticColor = Serialize.StringToBrush(value); }
		}

		[XmlIgnore]
		[Display(GroupName = "TPO Colors", Name = "Open TPO Color", Order = 0)]
		public Brush _OpenTpoColor
		{
			get { return openTpoColor; }
			set { openTpoColor = value; }
		}
	
		[Browsable(false)]
		public string OpenTpoColorSerialize
		{
			get { return Serialize.BrushToString(openTpoColor); }
			set { openTpoColor = Serialize.StringToBrush(value); }
		}

		[XmlIgnore]
		[Display(GroupName = "TPO Colors", Name = "TPO Color 1", Order = 1)]
		public Brush TpoColor1
		{
			get { return tpoColor1; }
			// The setter casts to SolidColorBrush, so assigning any other kind of Brush throws
			// InvalidCastException.
			set { tpoColor1 = (SolidColorBrush) value; }
		}
	
		/// <summary>
		/// Goes through the public TpoColor1 property, so a restored brush passes the same
		/// SolidColorBrush cast.
		/// </summary>
		[Browsable(false)]
		public string TpoColor1Serialize
		{
			get { return Serialize.BrushToString(TpoColor1); }
			set { TpoColor1 = Serialize.StringToBrush(value); }
		}

		[XmlIgnore]
		[Display(GroupName = "TPO Colors", Name = "TPO Color 2", Order = 2)]
		public Brush TpoColor2
		{
			get { return tpoColor2; }
			set { tpoColor2 = (SolidColorBrush) value; }
		}
	
		[Browsable(false)]
		public string TpoColor2Serialize
		{
			get { return Serialize.BrushToString(TpoColor2); }
			set { TpoColor2 = Serialize.StringToBrush(value); }
		}

		[XmlIgnore]
		[Display(GroupName = "TPO Colors", Name = "TPO Color 3", Order = 3)]
		public Brush TpoColor3
		{
			get { return tpoColor3; }
			set { tpoColor3 = (SolidColorBrush) value; }
		}
	
		[Browsable(false)]
		public string TpoColor3Serialize
		{
			get { return Serialize.BrushToString(TpoColor3); }
			set { TpoColor3 = Serialize.StringToBrush(value); }
		}

		[XmlIgnore]
		[Display(GroupName = "TPO Colors", Name = "TPO Color 4", Order = 4)]
		public Brush TpoColor4
		{
			get { return tpoColor4; }
			set { tpoColor4 = (SolidColorBrush) value; }
		}
	
		[Browsable(false)]
		public string TpoColor4Serialize
		{
			get { return Serialize.BrushToString(TpoColor4); }
			set { TpoColor4 = Serialize.StringToBrush(value); }
		}

		[XmlIgnore]
		[Display(GroupName = "TPO Colors", Name = "TPO Color 5", Order = 5)]
		public Brush TpoColor5
		{
			get { return tpoColor5; }
			set { tpoColor5 = (SolidColorBrush) value; }
		}
	
		[Browsable(false)]
		public string TpoColor5Serialize
		{
			get { return Serialize.BrushToString(TpoColor5); }
			set { TpoColor5 = Serialize.StringToBrush(value); }
		}

		[XmlIgnore]
		[Display(GroupName = "TPO Colors", Name = "TPO Color 6", Order = 6)]
		public Brush TpoColor6
		{
			get { return tpoColor6; }
			set { tpoColor6 = (SolidColorBrush) value; }
		}
	
		[Browsable(false)]
		public string TpoColor6Serialize
		{
			get { return Serialize.BrushToString(TpoColor6); }
			set { TpoColor6 = Serialize.StringToBrush(value); }
		}

		[XmlIgnore]
		[Display(GroupName = "TPO Colors", Name = "TPO Color 7", Order = 7)]
		public Brush TpoColor7
		{
			get { return tpoColor7; }
			set { tpoColor7 = (SolidColorBrush) value; }
		}
	
		[Browsable(false)]
		public string TpoColor7Serialize
		{
			get { return Serialize.BrushToString(TpoColor7); }
			set { TpoColor7 = Serialize.StringToBrush(value); }
		}

		[XmlIgnore]
		[Display(GroupName = "TPO Colors", Name = "TPO Color 8", Order = 8)]
		public Brush TpoColor8
		{
			get { return tpoColor8; }
			set { tpoColor8 = (SolidColorBrush) value; }
		}
	
		[Browsable(false)]
		public string TpoColor8Serialize
		{
			get { return Serialize.BrushToString(TpoColor8); }
			set { TpoColor8 = Serialize.StringToBrush(value); }
		}

		[XmlIgnore]
		[Display(GroupName = "TPO Colors", Name = "TPO Color 9", Order = 9)]
		public Brush TpoColor9
		{
			get { return tpoColor9; }
			set { tpoColor9 = (SolidColorBrush) value; }
		}
	
		[Browsable(false)]
		public string TpoColor9Serialize
		{
			get { return Serialize.BrushToString(TpoColor9); }
			set { TpoColor9 = Serialize.StringToBrush(value); }
		}

		[XmlIgnore]
		[Display(GroupName = "TPO Colors", Name = "TPO Color 10", Order = 10)]
		public Brush TpoColor10
		{
			get { return tpoColor10; }
			set { tpoColor10 = (SolidColorBrush) value; }
		}
	
		[Browsable(false)]
		public string TpoColor10Serialize
		{
			get { return Serialize.BrushToString(TpoColor10); }
			set { TpoColor10 = Serialize.StringToBrush(value); }
		}

		[XmlIgnore]
		[Display(GroupName = "TPO Colors", Name = "TPO Color 11", Order = 11)]
		public Brush TpoColor11
		{
			get { return tpoColor11; }
			set { tpoColor11 = (SolidColorBrush) value; }
		}
	
		[Browsable(false)]
		public string TpoColor11Serialize
		{
			get { return Serialize.BrushToString(TpoColor11); }
			set { TpoColor11 = Serialize.StringToBrush(value); }
		}

		[XmlIgnore]
		[Display(GroupName = "TPO Colors", Name = "TPO Color 12", Order = 12)]
		public Brush TpoColor12
		{
			get { return tpoColor12; }
			set { tpoColor12 = (SolidColorBrush) value; }
		}
	
		[Browsable(false)]
		public string TpoColor12Serialize
		{
			get { return Serialize.BrushToString(TpoColor12); }
			set { TpoColor12 = Serialize.StringToBrush(value); }
		}

		[XmlIgnore]
		[Display(GroupName = "TPO Colors", Name = "TPO Color 13", Order = 13)]
		public Brush TpoColor13
		{
			get { return tpoColor13; }
			set { tpoColor13 = (SolidColorBrush) value; }
		}
	
		[Browsable(false)]
		public string TpoColor13Serialize
		{
			get { return Serialize.BrushToString(TpoColor13); }
			set { TpoColor13 = Serialize.StringToBrush(value); }
		}

		[XmlIgnore]
		[Display(GroupName = "TPO Colors", Name = "TPO Color 14", Order = 14)]
		public Brush TpoColor14
		{
			get { return tpoColor14; }
			set { tpoColor14 = (SolidColorBrush) value; }
		}
	
		[Browsable(false)]
		public string TpoColor14Serialize
		{
			get { return Serialize.BrushToString(TpoColor14); }
			set { TpoColor14 = Serialize.StringToBrush(value); }
		}

		[XmlIgnore]
		[Display(GroupName = "TPO Colors", Name = "TPO Color 15", Order = 15)]
		public Brush TpoColor15
		{
			get { return tpoColor15; }
			set { tpoColor15 = (SolidColorBrush) value; }
		}
	
		[Browsable(false)]
		public string TpoColor15Serialize
		{
			get { return Serialize.BrushToString(TpoColor15); }
			set { TpoColor15 = Serialize.StringToBrush(value); }
		}

		[XmlIgnore]
		[Display(GroupName = "TPO Colors", Name = "TPO Color 16", Order = 16)]
		public Brush TpoColor16
		{
			get { return tpoColor16; }
			set { tpoColor16 = (SolidColorBrush) value; }
		}
	
		[Browsable(false)]
		public string TpoColor16Serialize
		{
			get { return Serialize.BrushToString(TpoColor16); }
			set { TpoColor16 = Serialize.StringToBrush(value); }
		}
		#endregion

		/// <summary>
		/// Lifecycle handler. Configure adds the one-minute series that feeds volume, DataLoaded
		/// builds the colour list and empty profile list, Historical hides the price bars and hooks
		/// the input events once, and Terminated undoes that.
		/// </summary>
		protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Description									= @"";
				Name										= Custom.Resource.TPOProfileName;
				Calculate									= Calculate.OnPriceChange;
				IsOverlay									= true;
				DisplayInDataBox							= false;
				DrawOnPricePanel							= true;
				IsSuspendedWhileInactive					= false;
			
			}
			else if (State == State.Configure)
			{
				// This series becomes BarsInProgress 1 in OnBarUpdate, the only path that adds
				// volume to profiles.
				AddDataSeries(BarsPeriodType.Minute, 1);
				shiftDown = false;
				return;
			}
			else if (State == State.DataLoaded)
			{
				// The colours are captured here, so later changes to the colour properties only
				// take effect after the indicator reloads.
				tpoColors = new List<Brush>() { tpoColor1, tpoColor2, tpoColor3, tpoColor4, tpoColor5, tpoColor6, tpoColor7, tpoColor8, tpoColor9, tpoColor10, tpoColor11, tpoColor12, tpoColor13, tpoColor14, tpoColor15, tpoColor16}; 
				profiles = new List<Profile>();
				
				return;
			}
			else if (State == State.Historical)
			{
				// isLoaded makes the style capture and event subscription happen once, even if
				// this state is reached again.
				if (!isLoaded)
				{
					if(ChartControl != null) {
						// The current chart style is saved before any change so Terminated can put
						// it back exactly.
						candleDown = ChartBars.Properties.ChartStyle.DownBrush;
						candleUp = ChartBars.Properties.ChartStyle.UpBrush;
						candleOutline = ChartBars.Properties.ChartStyle.Stroke.Brush;
						candleOutlineWidth = ChartBars.Properties.ChartStyle.Stroke.Width;
						candleOutline2 = ChartBars.Properties.ChartStyle.Stroke2.Brush;
						candleOutline2Width = ChartBars.Properties.ChartStyle.Stroke2.Width;
						chartBarWidth = (float)ChartControl.BarWidth;
						
						// Hiding uses transparent brushes instead of removing the bars, so the
						// bars still drive the chart's price scale.
						if (!showPriceBars) {
							ChartBars.Properties.ChartStyle.Stroke.Brush = Brushes.Transparent;
							ChartBars.Properties.ChartStyle.Stroke2.Brush = Brushes.Transparent;
							ChartBars.Properties.ChartStyle.UpBrush = Brushes.Transparent;
							ChartBars.Properties.ChartStyle.DownBrush = Brushes.Transparent;
						}
						
						// Keyboard events come from ChartControl and the click from ChartPanel;
						// all three are removed in State.Terminated.
						ChartControl.KeyDown += ChartControl_KeyDown;
						ChartControl.KeyUp += ChartControl_KeyUp;
					}
					
					if (ChartPanel != null) {
						ChartPanel.MouseLeftButtonUp += ChartPanelOnMouseLeftButtonUp;
                    }

					isLoaded = true;
					return;
				}
			}
			else if (State == State.Terminated)
			{
				// Cleanup only runs when Historical actually hooked the events and saved the
				// style.
				if (isLoaded)
				{
					if(ChartControl != null) {
						ChartControl.KeyDown -= ChartControl_KeyDown;
						ChartControl.KeyUp -= ChartControl_KeyUp;
					}
					if (ChartPanel != null) {
						ChartPanel.MouseLeftButtonUp -= ChartPanelOnMouseLeftButtonUp;
                    }
					
					// Restores the style saved on load, but only if it was hidden and there is a
					// chart to restore it on.
					if (!showPriceBars && ChartBars != null) {
						ChartBars.Properties.ChartStyle.Stroke.Brush = candleOutline;
						ChartBars.Properties.ChartStyle.Stroke2.Brush = candleOutline2;
						ChartBars.Properties.ChartStyle.UpBrush = candleUp;
						ChartBars.Properties.ChartStyle.DownBrush = candleDown;
					}
				}
			}
		}
		
		/// <summary>
		/// Sets the modifier flags that ChartPanelOnMouseLeftButtonUp reads; only Shift and Ctrl
		/// keys change anything.
		/// </summary>
		protected void ChartControl_KeyDown(object sender, KeyEventArgs e)
		{
			if (debug_info) {
				Print($"ChartControl_KeyDown {e.Key}");
			}
			if(e.Key == Key.LeftShift || e.Key == Key.RightShift) {
				shiftDown = true;
			}
			// Tracks Ctrl so that a left click can toggle every profile.
			if(e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl) {
				controlDown = true;
			}
		}
		
		protected void ChartControl_KeyUp(object sender, KeyEventArgs e)
		{
			if (debug_info) {
				Print($"ChartControl_KeyUp {e.Key}");
			}
			if(e.Key == Key.LeftShift || e.Key == Key.RightShift) {
				shiftDown = false;
			}
			if(e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl) {
				controlDown = false;
			}
		}
	
		/// <summary>
		/// Shift-click toggles the layout of the profile under the cursor; Ctrl-click toggles every
		/// profile. With both keys held, both run, so the clicked profile is toggled twice and ends
		/// where it started.
		/// </summary>
		private void ChartPanelOnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (shiftDown)
			{
	       		Point panelMousePoint = default(Point);
	            Point mouse = e.GetPosition(ChartPanel);
	            // The WPF position is in device-independent units; converting to device pixels
	            // makes it match the slot coordinates ChartControl works in.
	            panelMousePoint.X = mouse.X.ConvertToHorizontalPixels(ChartControl.PresentationSource);
				// The slot index is turned into the bar time of that slot, which is then matched
				// against profile date ranges.
				int clickedSlot = (int)ChartControl.GetSlotIndexByX((int)panelMousePoint.X);
				DateTime clickDate = ChartControl.GetTimeBySlotIndex(clickedSlot);
				
				if (debug_info) {
					Print($"Selecting profile {clickDate}");
				}
				
				lock (profiles)
				foreach (Profile profile in profiles)
				{
					// Both ends are inclusive, so a click on a bar stamped exactly at DateMax
					// still selects that profile.
					if(clickDate >= profile.DateMin && clickDate <= profile.DateMax )
					{
						// ForceProfile switches OnRender between placing each letter at its bar's
						// offset from DateMin and packing letters from the left.
						profile.ForceProfile = !profile.ForceProfile;
						
						if (debug_info) {
							Print($"Profile found {profile.DateMin}-{profile.DateMax}-{profile.ForceProfile}");
						}
						
						// Redraws at once instead of waiting for the next bar update, and the
						// break stops after the first matching profile.
						base.ForceRefresh();
						break;
					}
				}
			}
            
			if (controlDown)
			{
				lock (profiles)
				foreach (Profile profile in profiles) {
					profile.ForceProfile = !profile.ForceProfile;
				}
				base.ForceRefresh();
			}
		}
		
		/// <summary>
		/// Handles both series. Every call first finds the current period and opens a new profile
		/// when the bar is past the last profile's DateMax. Primary bars then add letters, and
		/// one-minute bars add volume, always to the newest profile. Historical bars without tick
		/// replay are handled in one pass over the bar's whole range; real-time updates walk from
		/// the last seen price to the new close.
		/// </summary>
		protected override void OnBarUpdate()
		{
			// Skips the call made before any bar exists.
			if (CurrentBar < 0)
			{
				return;
			}
			
			// Determine start and end dates
			DateTime dateMin = Time[0].Date;
            // Daily default: DateMax is the next midnight, and because a new profile needs Time
            // greater than DateMax, a bar stamped exactly at midnight stays in the ending day.
            DateTime dateMax = dateMin.AddDays(1);
			
			if (rangePeriod == tpoProfileSession.CustomDays)
			{
				// A custom span starts at the date of the bar that opens the profile, so with 10
				// days a profile opened on the 3rd runs until the 13th at midnight.
				dateMin = Time[0].Date;
            	dateMax = dateMin.AddDays(rangePeriodCustomDays);
			}
			if (rangePeriod == tpoProfileSession.Weekly)
			{
				// Weeks start on Sunday, because DayOfWeek counts Sunday as 0. The end is the last
				// instant before the next Sunday.
				dateMin = Time[0].AddDays(-1 * (int)Time[0].DayOfWeek).Date;
	            dateMax = dateMin.AddDays(7).AddTicks(-1);
			}
			if (rangePeriod == tpoProfileSession.Monthly)
			{
				dateMin = new DateTime(Time[0].Year, Time[0].Month, 1);
	            // December rolls over to January of the next year. One tick is subtracted so the
	            // end stays inside the month.
	            dateMax = (dateMin.Month == 12 ? new DateTime(dateMin.Year + 1, 1, 1).Date : new DateTime(dateMin.Year, dateMin.Month + 1, 1)).AddTicks(-1);
			}
			if (rangePeriod == tpoProfileSession.Yearly)
			{
				dateMin = new DateTime(Time[0].Year, 1, 1);
	            dateMax = new DateTime(dateMin.Year + 1, 1, 1).AddTicks(-1);
			}
			
			// Check if current bar part of a past profile, split or new. The profiles are changed
			// under a lock on the list, which OnRender also holds while it draws them.
			lock (profiles)
			if (profiles.Count == 0)
			{
				// Either series can open the first profile. Row height is profileTickSize times
				// TickSize, and the profile is seeded with the opening bar's prices.
				profiles.Add(new Profile(dateMin, profileTickSize * TickSize, tpoInitialBalanceDuration, Open[0], High[0], Low[0], Close[0]));
				profiles[profiles.Count-1].DateMax = dateMax;
				// The newest profile starts in the time-spread layout when the split option is on.
				if (tpoSplitLastSession)
				{
					profiles[profiles.Count-1].ForceProfile = true;		
				}
				if (debug_info) {
					Print($"New Profile {Time[0]} {rangePeriod} {profiles[profiles.Count-1].DateMin}-{profiles[profiles.Count-1].DateMax}");
				}
			}
			else
			{
				// Bars inside the current profile's span reuse it; a profile is never reopened, so
				// bars are only ever added to the last one.
				if (Time[0] > profiles[profiles.Count-1].DateMax)
				{
					profiles.Add(new Profile(dateMin, profileTickSize * TickSize, tpoInitialBalanceDuration, Open[0], High[0], Low[0], Close[0]));
					profiles[profiles.Count-1].DateMax = dateMax;
					if (tpoSplitLastSession)
					{
						profiles[profiles.Count-1].ForceProfile = true;
					}
					// The previous profile loses the LastProfile treatment in OnRender and goes
					// back to the packed layout.
					if (profiles.Count > 1)
					{
						profiles[profiles.Count-2].LastProfile = false;
						profiles[profiles.Count-2].ForceProfile = false;
					}
					if (debug_info) {
						Print($"New Profile {Time[0]} {rangePeriod} {profiles[profiles.Count-1].DateMin}-{profiles[profiles.Count-1].DateMax}");
					}
				}
			}

			// Primary time frame calcs
			lock (profiles)
			if (BarsInProgress == 0)
			{
				// TotalBars counts primary bars in the profile starting from -1, so the first bar
				// becomes 0 and gets letter "A" with the first colour.
				if (IsFirstTickOfBar)
				{
					profiles[profiles.Count-1].TotalBars += 1;
				}

				// Without tick replay a historical bar arrives once with its final values, so
				// every tick from Low to High is marked with that bar's letter.
				if (State == State.Historical && IsTickReplays[0] == false)
				{
					var replayBarOpenPrice = GetTrimmedPrice(Open[0]);
					var replayBarClosePrice =  GetTrimmedPrice(Close[0]);

					// Each tick is rounded up to its row; addTPO keeps one letter per bar per row,
					// so several ticks in the same row add only one letter.
					for (var tick = Low[0]; tick <= High[0]; tick += TickSize)
					{
						var trimmedTick = GetTrimmedPrice(tick);
						// The row holding the bar's open gets the open symbol and colour instead
						// of the bar's letter when highlighting is on.
						TPOSymbol tpos = tpoHighlightOpens && trimmedTick == replayBarOpenPrice ? new TPOSymbol(Custom.Resource.OpenInitialTPOSymbol, openTpoColor) : GetTPOSymbol(profiles[profiles.Count-1].TotalBars);
						profiles[profiles.Count-1].addTPO(CurrentBar, trimmedTick, tick, tpos);
						profiles[profiles.Count-1].BarCloseTrimmedPrice = replayBarClosePrice;
						profiles[profiles.Count-1].LastPrice = Close[0];
					}

					// The value area, print statistics and bar midpoint are recomputed after every
					// bar, so they always reflect all letters seen so far.
					profiles[profiles.Count-1].calculateValueArea(tpoValueAreaPercentage * .01);
					profiles[profiles.Count-1].calcStats();
					profiles[profiles.Count-1].setAVG(CurrentBar, (High[0] + Low[0]) / 2);
					// Passing the index of the newest profile rechecks every older profile's naked
					// flag against all later ranges, including the newest one.
					UpdateNakedPOCs(profiles.Count-1);
					return;
				}

				// Real-time and tick-replay path: letters are added along the price path between
				// calls, not over the bar's full range.
				var barOpenPrice = GetTrimmedPrice(Open[0]);
				var barClosePrice = GetTrimmedPrice(Close[0]);

				var trimmedTickPrint = 0.0;

				// On a new bar the walk starts from the first close, so the previous bar's last
				// price does not paint letters for this bar.
				if(IsFirstTickOfBar)
				{
					profiles[profiles.Count-1].LastPrice = Close[0];
				}

				// Walks in TickSize steps from the last price to the close; for example 100.00 to
				// 100.75 with 0.25 ticks visits four prices, each trimmed to its row.
				if(Close[0] > profiles[profiles.Count-1].LastPrice)
				{
					for (var i = profiles[profiles.Count-1].LastPrice; i <= Close[0]; i += TickSize)
				        {
							trimmedTickPrint = GetTrimmedPrice(i);
							TPOSymbol tpos = tpoHighlightOpens && trimmedTickPrint == barOpenPrice ? new TPOSymbol(Custom.Resource.OpenInitialTPOSymbol, openTpoColor) : GetTPOSymbol( profiles[profiles.Count-1].TotalBars);
							profiles[profiles.Count-1].addTPO(CurrentBar, trimmedTickPrint, Close[0], tpos );
				        }
				}
				else
				{
					// The same walk downwards; when the close equals LastPrice it runs once and
					// marks the close's row.
					for (var i = profiles[profiles.Count-1].LastPrice; i >= Close[0]; i -= TickSize)
				        {
							trimmedTickPrint = GetTrimmedPrice(i);
							TPOSymbol tpos = tpoHighlightOpens && trimmedTickPrint == barOpenPrice ? new TPOSymbol(Custom.Resource.OpenInitialTPOSymbol, openTpoColor) : GetTPOSymbol(profiles[profiles.Count-1].TotalBars);
							profiles[profiles.Count-1].addTPO(CurrentBar, trimmedTickPrint, Close[0], tpos );
				        }
				}

				profiles[profiles.Count-1].BarCloseTrimmedPrice = barClosePrice;
				profiles[profiles.Count-1].LastPrice = Close[0];

				// trimmedTickPrint is non-zero once the walk has trimmed at least one positive
				// price, and only then are the naked POC flags rechecked.
				if(trimmedTickPrint > 0)
				{
					UpdateNakedPOCs(profiles.Count-1);
				}

				// Recomputed after every tick, which costs a full pass over the profile's rows
				// each time.
				profiles[profiles.Count-1].calculateValueArea(tpoValueAreaPercentage * .01);

				profiles[profiles.Count-1].calcStats();
				profiles[profiles.Count-1].setAVG(CurrentBar, (High[0] + Low[0]) / 2);
				return;
			}

			lock (profiles)
			if (BarsInProgress == 1)
			{

				//Volume Profiles
				if (profiles.Count == 0) 
				{
					return;
				}
			
				// A historical minute bar's volume is spread evenly over its ticks; High 100.50,
				// Low 100.00 and TickSize 0.25 give 3 ticks, so 300 contracts add 100 per tick.
				if (State == State.Historical && IsTickReplays[1] == false)
				{
					// The extra 1 counts both ends of the range, so a bar with High equal to Low
					// gets all its volume on one tick.
					var totalTickCount = 1d + (High[0] - Low[0]) / TickSize;
					var volumePerTick = Volume[0] / totalTickCount;

					for (var tick = Low[0]; tick <= High[0]; tick += TickSize )
					{
						var trimmedTick = GetTrimmedPrice(tick);
						profiles[profiles.Count-1].incrementVolume(trimmedTick, volumePerTick);
					}

					profiles[profiles.Count-1].setVolume( Volume[0] );
					profiles[profiles.Count-1].calculateVolumeValueArea(volumeValueAreaPercentage * .01);
					// Stores the full bar volume so a later real-time tick in the same bar adds
					// only the difference.
					cumulativeVolume =  Volume[0];
					return;
				}

				// Volume[0] is the bar's running total, so the baseline resets to 0 at each new
				// minute bar.
				if (IsFirstTickOfBar)
				{
					cumulativeVolume = 0;
				}

				var trimmedClosePrice = GetTrimmedPrice(Close[0]);
				// Only the increase since the last call is booked at the close's row; for example
				// totals 5 then 8 add 5 and then 3.
				profiles[profiles.Count-1].incrementVolume(trimmedClosePrice, Volume[0] - cumulativeVolume);
				profiles[profiles.Count-1].setVolume( Volume[0] - cumulativeVolume);
				profiles[profiles.Count-1].calculateVolumeValueArea(volumeValueAreaPercentage * .01);
				cumulativeVolume = Volume[0];
			}
		}
	
		/// <summary>
		/// Marks a profile's POC as naked when no later profile's trimmed price range contains it.
		/// Only profiles with an index below `profileCount` are visited, so the newest profile is
		/// never reached and keeps the constructor's false. Each check scans forward and stops at
		/// the first later profile that covers the price.
		/// </summary>
		private void UpdateNakedPOCs(int profileCount){
			for (var index = 0; index < profileCount; index++)
			{
				var profile = profiles[index];
				profile.NakedPOC = true;
				var profileIndex = index + 1;
				while (profileIndex < profiles.Count)
				{
					var nextProfile = profiles[profileIndex];
					// Both bounds are inclusive, so a later range ending exactly at the POC price
					// counts as touching it.
					if (profile.POCPrice <= nextProfile.ProfileRangeMax && profile.POCPrice >= nextProfile.ProfileRangeMin)
					{
						profile.NakedPOC = false;
						break;
					}
					profileIndex++;
				}
			}
		}
	
		/// <summary>
		/// Rounds a price up to the next multiple of the row height, which makes it the key of its
		/// row. With TickSize 0.25 and 50 ticks per row the step is 12.5, so 4013.25 becomes 4025
		/// and 4012.50 stays 4012.50.
		/// </summary>
		private double GetTrimmedPrice(double value)
		{
			var trimPrice = profileTickSize * TickSize;
			// Prices already on a row boundary are returned unchanged instead of going through the
			// division.
			if (value % trimPrice != 0)
			{
				return Math.Ceiling(value / trimPrice) * trimPrice;
			}

			return value;
		}

		/// <summary>
		/// Builds one output line for a profile: its dates, bar and letter counts, POC and value
		/// area, then every row from the top with its letters and their count. It recalculates the
		/// volume value area before printing.
		/// </summary>
		private void DebugInformation(int selectProfile)
		{
			profiles[selectProfile].calculateVolumeValueArea(volumeValueAreaPercentage * .01);
			string debug = $"Debug {selectProfile}: ";
			debug += $"{profiles[selectProfile].DateMin}-{profiles[selectProfile].DateMax} ";
			debug += $"{profiles[selectProfile].TotalBars} ";
			debug += $"{profiles[selectProfile].TotalCount} ";
			debug += $"{profiles[selectProfile].ValueAreaCount} ";
			debug += $"{profiles[selectProfile].POCPrice} ";
			debug += $"{profiles[selectProfile].ValueAreaHigh} ";
			debug += $"{profiles[selectProfile].ValueAreaLow} ";
			
			string debugLevels = "";
			foreach (var price in profiles[selectProfile].TimeProfiles.OrderByDescending(level => level.Key))
			{
				debugLevels += $"Level:{price.Key} : ";
				foreach (var price2 in price.Value.Letters)
				{
					debugLevels += $"{price2.Value.Letter}";
				}
				debugLevels += $" - {price.Value.Letters.Values.Count}";
			}
			debug += debugLevels;
			Print( debug );
		}

		/// <summary>
		/// Maps a bar count to a letter and colour by stepping both indices `value` times with
		/// wraparound, so colour is value mod 16 and letter is value mod 50. For example 20 gives
		/// "U" in the fifth colour. Zero or negative counts give "A" in the first colour.
		/// </summary>
		private TPOSymbol GetTPOSymbol(int value){
			var colorIndex = 0;
			var letterIndex = 0;
			
			for (var i = 0; i < value; i++)
			{
				colorIndex++;
				if (colorIndex >= tpoColors.Count)
				{
					colorIndex = 0;
				}
		
				letterIndex++;
				if (letterIndex >= tpoSymbols.Length)
				{
					letterIndex = 0;
				}
			}
		
			return new TPOSymbol( tpoSymbols[letterIndex], tpoColors[colorIndex] );
		}
		
		/// <summary>
		/// Fills `tpoSymbolsColored` with 1440 entries by the same wraparound rule as GetTPOSymbol,
		/// using local copies of the colours and letters.
		/// </summary>
		private void assignTPOSymbols(){
			tpoSymbolsColored = new Dictionary<int, TPOSymbol>();
			List<Brush> tpoColors = new List<Brush>() { tpoColor1, tpoColor2, tpoColor3, tpoColor4, tpoColor5, tpoColor6, tpoColor7, tpoColor8, tpoColor9, tpoColor10, tpoColor11, tpoColor12, tpoColor13, tpoColor14, tpoColor15, tpoColor16}; 
			string[] tpoSymbols = {"A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z", "AA", "AB", "AC", "AD", "AE", "AF", "AG", "AH", "AI", "AJ", "AK", "AL", "AM", "AN", "AO", "AP", "AQ", "AR", "AS", "AT", "AU", "AV", "AW", "AX"};
			int tpoColor = 0;
			int tpoSymbol = 0;
			for(int i = 0; i < 1440; i++){
				tpoSymbolsColored.Add( i, new TPOSymbol( tpoSymbols[tpoSymbol], tpoColors[tpoColor] ));
				tpoColor += 1;
				if(tpoColor >= tpoColors.Count){
					tpoColor = 0;
				}
				tpoSymbol += 1;
				if(tpoSymbol >= tpoSymbols.Length){
					tpoSymbol = 0;
				}
			}
			return;
		}

		/// <summary>
		/// Draws every visible profile in time order: letter rows, optional value-area shading, POC
		/// and value-area lines with labels, the volume histogram, halfback marks, the initial
		/// balance bar and a statistics block. A second pass then extends naked POC lines to the
		/// right edge. Each profile gets its own letter size, fitted to its row height and letter
		/// area.
		/// </summary>
		protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
		{
			base.OnRender(chartControl, chartScale);
			// The watermark is drawn before the null checks, so it appears even when there are no
			// bars to profile.
			PlotProfileWaterMark();

			if (Bars == null || ChartControl == null)
			{
				return;
			}

			// Pixel height of one instrument tick at the current zoom; with single-tick rows half
			// of it pads each row so adjacent rows touch.
			float tickHeight = chartScale.GetPixelsForDistance(TickSize);
			float halfTickHeight = tickHeight / 2f;
			float rowHeight = tickHeight * profileTickSize;

			// Each Stroke gets the RenderTarget so its BrushDX is built for this target.
			Stroke pocStroke = new Stroke(tpoPOCColor, tpoPOCLineStyle, tpoPOCLineWidth) { RenderTarget = RenderTarget };
			Stroke vpocStroke = new Stroke(tpoVPOCColor, tpoVPOCLineStyle, tpoVPOCLineWidth) { RenderTarget = RenderTarget };
			Stroke valueAreaStroke = new Stroke(tpoValueAreaColor, tpoValueAreaLineStyle, tpoValueAreaLineWidth) { RenderTarget = RenderTarget };
			Stroke initialBalanceStroke = new Stroke(tpoInitialBalanceColor, tpoInitialBalanceLineStyle, tpoInitialBalanceLineWidth) { RenderTarget = RenderTarget };

			TextFormat labelsFormat = tpoLabelsFont.ToDirectWriteTextFormat();
			labelsFormat.TextAlignment = TextAlignment.Center;
			labelsFormat.ParagraphAlignment = ParagraphAlignment.Center;
			TextFormat initialBalanceFormat = tpoInitialBalanceLabelsFont.ToDirectWriteTextFormat();
			initialBalanceFormat.TextAlignment = TextAlignment.Center;
			initialBalanceFormat.ParagraphAlignment = ParagraphAlignment.Center;

			SharpDX.Direct2D1.Brush lastPriceBrush = Brushes.Chartreuse.ToDxBrush(RenderTarget);
			SharpDX.Direct2D1.Brush singlePrintBrush = tpoSinglePrintColor.ToDxBrush(RenderTarget);
			SharpDX.Direct2D1.Brush statisticBrush = tpoStatisticColor.ToDxBrush(RenderTarget);
			SharpDX.Direct2D1.Brush valueAreaBrush = tpoValueAreaColor.ToDxBrush(RenderTarget);
			SharpDX.Direct2D1.Brush pocAreaBrush = tpoPOCColor.ToDxBrush(RenderTarget);
			// Opacity is set on the Direct2D brushes, not on the WPF colours, so the user's
			// brushes stay untouched.
			valueAreaBrush.Opacity = tpoValueAreaHistogramOpacity;
			pocAreaBrush.Opacity = tpoValueAreaHistogramOpacity;

			// Works on a snapshot so that OnBarUpdate adding a profile during rendering does not
			// break the enumeration. OnBarUpdate changes rows and letters under the same lock, so
			// the profiles are drawn while holding it.
			List<Profile> renderProfiles;
			lock (profiles)
			{
				renderProfiles = new List<Profile>(profiles);
			}
			lock (profiles)
			foreach (Profile profile in renderProfiles)
			{
				// Horizontal placement comes from the profile's time span, so the profile width
				// follows the chart's bar spacing.
				float profileStartX = chartControl.GetXByTime(profile.DateMin);
				float profileEndX = chartControl.GetXByTime(profile.DateMax);
				// Profiles entirely left or right of the panel are skipped before any text
				// measuring.
				if (profileEndX < 0 || profileStartX > ChartPanel.W)
				{
					continue;
				}

				// Letters start 10 pixels after the profile's left edge, leaving room for the
				// value-area and initial-balance bars drawn there.
				float tpoStartX = profileStartX + 10f;
				// Example: a span of 400 pixels at 75% gives 300 pixels for letters and 100 for
				// volume.
				float tpoAreaWidth = (profileEndX - profileStartX) * (float)(tpoProfileAreaPercentage * .01);
				float volumeStartX = profileStartX + tpoAreaWidth;
				float volumeAreaWidth = profileEndX - profileStartX - tpoAreaWidth;
				float previousBottom = 0f;

				if (debug_info) {
					Print("Rendering profile");
				}

				// The POC row is used as the reference row height for fitting the letter size.
				double levelPrice = profile.POCPrice;
				double levelLowPrice = levelPrice - profile.TPOTrimPrice;
				float top = chartScale.GetYByValue(levelPrice) - (profileTickSize == 1 ? halfTickHeight : 0f);
				float bottom = chartScale.GetYByValue(levelLowPrice) + (profileTickSize == 1 ? halfTickHeight : 0f);

				if (debug_info) {
					Print($"POC {profile.POCPrice} {levelPrice} {levelLowPrice}");
				}

				// rowHeight is replaced by the measured POC row, so the earlier tickHeight
				// estimate is only a starting value.
				rowHeight = bottom - top;

				// Fit the letter size to the row height and the profile area width
				SimpleFont letterFont = (SimpleFont)tpoFont.Clone();
				TextFormat letterFormat = letterFont.ToDirectWriteTextFormat();
				letterFormat.TextAlignment = TextAlignment.Center;
				letterFormat.ParagraphAlignment = ParagraphAlignment.Center;
				TextLayout letterLayout = new TextLayout(Globals.DirectWriteFactory, "V", letterFormat, ChartPanel.W, ChartPanel.H);
				float letterWidth = letterLayout.Metrics.Width + 2f;
				float letterHeight = letterLayout.Metrics.Height;

				// Grows the letter until it fills the row, never past the configured font size.
				if (letterFont.Size < tpoFont.Size && letterHeight < rowHeight)
				{
					while (letterHeight < rowHeight)
					{
						letterFont.Size += 1;
						if (letterFont.Size > tpoFont.Size)
						{
							break;
						}
						letterFormat.Dispose();
						letterLayout.Dispose();
						letterFormat = letterFont.ToDirectWriteTextFormat();
						letterLayout = new TextLayout(Globals.DirectWriteFactory, "V", letterFormat, ChartPanel.W, ChartPanel.H);
						letterWidth = letterLayout.Metrics.Width + 2f;
						letterHeight = letterLayout.Metrics.Height;
					}
				}

				// Shrinks the letter one point at a time until it fits the row, stopping at 4
				// points.
				if (letterHeight > rowHeight)
				{
					while (letterHeight > rowHeight)
					{
						letterFont.Size -= 1;
						if (letterFont.Size < 5)
						{
							break;
						}
						letterFormat.Dispose();
						letterLayout.Dispose();
						letterFormat = letterFont.ToDirectWriteTextFormat();
						letterLayout = new TextLayout(Globals.DirectWriteFactory, "V", letterFormat, ChartPanel.W, ChartPanel.H);
						letterWidth = letterLayout.Metrics.Width + 2f;
						letterHeight = letterLayout.Metrics.Height;
					}
				}

				// In the time-spread layout the width needed follows the bar count, otherwise the
				// widest row, which is the POC count; for example 12 letters of 8 pixels need 13
				// times 10, or 130 pixels.
				float profileWidth = (profile.ForceProfile ? profile.TotalBars + 1 : profile.POCCount + 1) * (letterWidth + 2f);
				if (profileWidth > tpoAreaWidth - 10f)
				{
					while (profileWidth > tpoAreaWidth - 10f)
					{
						letterFont.Size -= 1;
						if (letterFont.Size < 5)
						{
							break;
						}
						letterFormat.Dispose();
						letterLayout.Dispose();
						letterFormat = letterFont.ToDirectWriteTextFormat();
						letterLayout = new TextLayout(Globals.DirectWriteFactory, "V", letterFormat, ChartPanel.W, ChartPanel.H);
						letterWidth = letterLayout.Metrics.Width;
						letterHeight = letterLayout.Metrics.Height;
						profileWidth = (profile.ForceProfile ? profile.TotalBars : profile.POCCount) * (letterWidth + 2f);
					}
				}

				if (debug_info) {
					Print($"Font {letterFont.Size} Row {rowHeight} Letter {letterHeight} Width {profileWidth} Area {tpoAreaWidth}");
				}

				// For the newest profile the volume histogram starts right after the letters and
				// the POC label plus 50 pixels, keeping its width, so it can extend past DateMax.
				if (profile.LastProfile)
				{
					string pocLabel = $"POC {Instrument.MasterInstrument.FormatPrice(profile.POCPrice, true)}";
					TextLayout pocLabelLayout = new TextLayout(Globals.DirectWriteFactory, pocLabel, labelsFormat, ChartPanel.W, ChartPanel.H);
					volumeStartX = profileStartX + profileWidth + pocLabelLayout.Metrics.Width + 50f;
					profileEndX = volumeStartX + volumeAreaWidth;
					pocLabelLayout.Dispose();
				}

				// Rows are drawn from the highest price down so each row can be placed just below
				// the previous one.
				foreach (var level in profile.TimeProfiles.OrderByDescending(level => level.Key))
				{
					levelPrice = level.Key;
					levelLowPrice = levelPrice - profile.TPOTrimPrice;
					float levelTop = chartScale.GetYByValue(levelPrice) - (profileTickSize == 1 ? halfTickHeight : 0f);
					float levelBottom = chartScale.GetYByValue(levelLowPrice) + (profileTickSize == 1 ? halfTickHeight : 0f);
					float levelHeight = levelBottom - levelTop;
					// The box is shifted up by half its height, which centres it on the row's key
					// price.
					top = levelTop - levelHeight / 2f;
					bottom = levelBottom - levelHeight / 2f;
					// From the second row on, the top is set 1 pixel below the previous bottom, so
					// rows never overlap even when rounding differs.
					if (previousBottom > 0)
					{
						top = previousBottom + 1f;
					}
					float boxHeight = bottom - top;
					float lineY = levelTop;
					float letterX = tpoStartX;

					foreach (var letter in level.Value.Letters)
					{
						// Time-spread layout: the letter's x is its bar's offset from the
						// profile's first bar, so one bar's letters line up in a column.
						if (profile.ForceProfile)
						{
							letterX = tpoStartX + (letter.Key - BarsArray[0].GetBar(profile.DateMin)) * (letterWidth + 1f);
						}

						// Cells outside the panel are skipped, but letterX still advances so the
						// rest of the row keeps its place.
						if (letterX + letterWidth > 0 && letterX < ChartPanel.W && top + boxHeight > 0 && top < ChartPanel.H)
						{
							SharpDX.RectangleF letterRect = new SharpDX.RectangleF(letterX, top, letterWidth + 1f, boxHeight);
							SharpDX.Direct2D1.Brush letterBrush = letter.Value.Color.ToDxBrush(RenderTarget);

							// Histogram style shades value-area cells, with the POC row in the POC
							// colour, beneath the letter.
							if (tpoValueArea && tpoValueAreaPlotStyle != tpoProfileValueAreaPlotStyle.Lines)
							{
								if (level.Key >= profile.ValueAreaLow && level.Key <= profile.ValueAreaHigh)
								{
									SharpDX.RectangleF areaRect = new SharpDX.RectangleF(letterX, top - 1f, letterWidth + 2f, boxHeight + 1f);
									RenderTarget.FillRectangle(areaRect, level.Key == profile.POCPrice ? pocAreaBrush : valueAreaBrush);
								}
							}

							// ColorBoxes fills the cell with the letter colour; TPOBoxes writes
							// the letter in that colour instead.
							if (tpoProfilePlotStyle == tpoProfilePlotStyles.ColorBoxes)
							{
								RenderTarget.FillRectangle(letterRect, letterBrush);
							}
							else
							{
								RenderTarget.DrawText(letter.Value.Letter, letterFormat, letterRect, letterBrush);
							}

							// Single-print rows, flagged by calcStats, get an outline in the
							// single-print colour.
							if (tpoSinglePrint && level.Value.IsSinglePrint)
							{
								RenderTarget.DrawRectangle(new SharpDX.RectangleF(letterX, top, letterWidth + 1f, boxHeight), singlePrintBrush);
							}

							// The row of the last close on the latest bar gets a filled circle one
							// letter width to the right of its letter.
							if (level.Key == profile.BarCloseTrimmedPrice && letter.Key == profile.LastBarIndex)
							{
								letterX += letterWidth + 4f;
								Ellipse lastPriceMark = new Ellipse(new Vector2(letterX + letterWidth / 2f, top + boxHeight / 2f), letterWidth / 2f, letterWidth / 2f);
								RenderTarget.FillEllipse(lastPriceMark, lastPriceBrush);
							}

							letterBrush.Dispose();
						}

						// Packed layout advances 2 pixels per letter; in the time-spread layout
						// the next letter's position is set again from its bar index.
						letterX += letterWidth + 2f;
					}

					// Lines and labels start one letter width after the row's last letter.
					letterX += letterWidth;

					// The POC line runs from the letters to 5 pixels before the volume histogram.
					if (tpoPOC && level.Key == profile.POCPrice)
					{
						RenderTarget.DrawLine(new Vector2(letterX, lineY), new Vector2(volumeStartX - 5f, lineY), pocStroke.BrushDX, pocStroke.Width, pocStroke.StrokeStyle);
						if (tpoLabels)
						{
							string pocText = $"POC {Instrument.MasterInstrument.FormatPrice(profile.POCPrice, true)}";
							TextLayout pocLayout = new TextLayout(Globals.DirectWriteFactory, pocText, labelsFormat, ChartPanel.W, ChartPanel.H);
							float textWidth = pocLayout.Metrics.Width;
							float textHeight = pocLayout.Metrics.Height;
							// The label is right-aligned to the end of the line and sits 2 pixels
							// above it.
							RenderTarget.DrawText(pocText, labelsFormat, new SharpDX.RectangleF(volumeStartX - 5f - textWidth, lineY - textHeight - 2f, textWidth, textHeight), pocStroke.BrushDX);
							pocLayout.Dispose();
						}
					}

					if (tpoValueArea)
					{
						// ValueAreaHigh is either a row key or the clamped raw High, so trimming
						// finds the row it belongs to; the line itself is drawn at the exact
						// price.
						double valueAreaHighLevel = GetTrimmedPrice(profile.ValueAreaHigh);
						if (level.Key == valueAreaHighLevel)
						{
							// VAH and VAL lines are drawn in both value-area styles, while shading
							// is added only in Histogram style.
							float vahY = chartScale.GetYByValue(profile.ValueAreaHigh);
							RenderTarget.DrawLine(new Vector2(letterX, vahY), new Vector2(volumeStartX - 5f, vahY), valueAreaStroke.BrushDX, valueAreaStroke.Width, valueAreaStroke.StrokeStyle);
							if (tpoLabels)
							{
								string vahText = $"VAH {Instrument.MasterInstrument.FormatPrice(profile.ValueAreaHigh, true)}";
								TextLayout vahLayout = new TextLayout(Globals.DirectWriteFactory, vahText, labelsFormat, ChartPanel.W, ChartPanel.H);
								float textWidth = vahLayout.Metrics.Width;
								float textHeight = vahLayout.Metrics.Height;
								RenderTarget.DrawText(vahText, labelsFormat, new SharpDX.RectangleF(volumeStartX - 5f - textWidth, vahY - textHeight - 2f, textWidth, textHeight), valueAreaStroke.BrushDX);
								vahLayout.Dispose();
							}
						}

						double valueAreaLowLevel = GetTrimmedPrice(profile.ValueAreaLow);
						if (level.Key == valueAreaLowLevel)
						{
							float valY = chartScale.GetYByValue(profile.ValueAreaLow);
							RenderTarget.DrawLine(new Vector2(letterX, valY), new Vector2(volumeStartX - 5f, valY), valueAreaStroke.BrushDX, valueAreaStroke.Width, valueAreaStroke.StrokeStyle);
							if (tpoLabels)
							{
								string valText = $"VAL {Instrument.MasterInstrument.FormatPrice(profile.ValueAreaLow, true)}";
								TextLayout valLayout = new TextLayout(Globals.DirectWriteFactory, valText, labelsFormat, ChartPanel.W, ChartPanel.H);
								float textWidth = valLayout.Metrics.Width;
								float textHeight = valLayout.Metrics.Height;
								RenderTarget.DrawText(valText, labelsFormat, new SharpDX.RectangleF(volumeStartX - 5f - textWidth, valY + 2f, textWidth, textHeight), valueAreaStroke.BrushDX);
								valLayout.Dispose();
							}
						}
					}

					if (volumeProfile)
					{
						// The bar length scales with the row's share of the largest row: a row
						// with half the maximum fills half the space between volumeStartX and 5
						// pixels before profileEndX.
						float volumeWidth = (profileEndX - volumeStartX - 5f) * (float)(level.Value.volume / profile.MaxVolume);
						if (volumeWidth < 1f)
						{
							volumeWidth = 1f;
						}
						SharpDX.RectangleF volumeRect = new SharpDX.RectangleF(volumeStartX, top, volumeWidth, boxHeight);
						Brush volumeColor = fifthVolumeRangeColor;
						// The percentage schema colours rows by volume as a share of the maximum, using the
						// configured thresholds from highest down. Otherwise it colours by VPOC
						// and volume value area.
						if (volumeProfilePlotStyle == tpoVolumeProfilePlotStyles.PercentageSchema)
						{
							// Example with MaxVolume 1000 and thresholds 90, 70 and 50: 1000 is
							// highest, 950 second, 800 third, 600 fourth and 300 fifth.
							if (level.Value.volume == profile.MaxVolume)
								volumeColor = highestVolumeColor;
							else if (level.Value.volume >= profile.MaxVolume * (secondVolumeRangePercent * .01))
								volumeColor = secondVolumeRangeColor;
							else if (level.Value.volume >= profile.MaxVolume * (thirdVolumeRangePercent * .01))
								volumeColor = thirdVolumeRangeColor;
							else if (level.Value.volume >= profile.MaxVolume * (fourthVolumeRangePercent * .01))
								volumeColor = fourthVolumeRangeColor;
							else
								volumeColor = fifthVolumeRangeColor;
						}
						else
						{
							// Value-area style: the VPOC row gets the highest colour, rows inside
							// the volume value area the second colour and all others the fifth.
							if (level.Key == profile.VPOCPrice)
								volumeColor = highestVolumeColor;
							else if (level.Key >= profile.VolumeValueAreaLow && level.Key <= profile.VolumeValueAreaHigh)
								volumeColor = secondVolumeRangeColor;
							else
								volumeColor = fifthVolumeRangeColor;
						}
						SharpDX.Direct2D1.Brush volumeBrush = volumeColor.ToDxBrush(RenderTarget);
						// Each volume brush is created, used once and disposed, because the colour
						// can differ per row.
						volumeBrush.Opacity = volumeOpacity;
						RenderTarget.FillRectangle(volumeRect, volumeBrush);
						volumeBrush.Dispose();
					}

					previousBottom = bottom;
				}

				// Halfback marks are only drawn for the newest profile in the time-spread layout,
				// one per bar at that bar's (High + Low) / 2.
				if (tpoHalfback && profile.LastProfile && profile.ForceProfile)
				{
					foreach (var average in profile.AvgPrices)
					{
						double averagePrice = average.Value.Price;
						double averageLowPrice = averagePrice - profile.TPOTrimPrice;
						float averageTop = chartScale.GetYByValue(averagePrice) - (profileTickSize == 1 ? halfTickHeight : 0f);
						float averageHeight = chartScale.GetYByValue(averageLowPrice) + (profileTickSize == 1 ? halfTickHeight : 0f) - averageTop;
						float averageY = averageTop - averageHeight / 2f;
						// Same x formula as the time-spread letters, so each mark sits in its
						// bar's letter column.
						float averageX = tpoStartX + (average.Key - BarsArray[0].GetBar(profile.DateMin)) * (letterWidth + 1f);
						SharpDX.Direct2D1.Brush halfbackBrush = Brushes.Aqua.ToDxBrush(RenderTarget);
						RenderTarget.DrawRectangle(new SharpDX.RectangleF(averageX, averageY + 1f, letterWidth - 1f, 1f), halfbackBrush);
						halfbackBrush.Dispose();
					}
				}

				// Histogram style adds a vertical line at the profile's left edge spanning the
				// value area.
				if (tpoValueArea && tpoValueAreaPlotStyle != tpoProfileValueAreaPlotStyle.Lines)
				{
					top = chartScale.GetYByValue(profile.ValueAreaHigh);
					bottom = chartScale.GetYByValue(profile.ValueAreaLow);
					RenderTarget.DrawLine(new Vector2(profileStartX, top), new Vector2(profileStartX, bottom), valueAreaStroke.BrushDX, valueAreaStroke.Width, valueAreaStroke.StrokeStyle);
				}

				if (tpoInitialBalance)
				{
					top = chartScale.GetYByValue(profile.InitialBalanceHigh);
					bottom = chartScale.GetYByValue(profile.InitialBalanceLow);
					RenderTarget.DrawLine(new Vector2(profileStartX + 5f, top), new Vector2(profileStartX + 5f, bottom), initialBalanceStroke.BrushDX, initialBalanceStroke.Width, initialBalanceStroke.StrokeStyle);
					if (tpoInitialBalanceLabels)
					{
						string ibHighText = $"IBH {Instrument.MasterInstrument.FormatPrice(profile.InitialBalanceHigh, true)}";
						TextLayout ibHighLayout = new TextLayout(Globals.DirectWriteFactory, ibHighText, initialBalanceFormat, ChartPanel.W, ChartPanel.H);
						float highWidth = ibHighLayout.Metrics.Width;
						float highHeight = ibHighLayout.Metrics.Height;
						RenderTarget.DrawText(ibHighText, initialBalanceFormat, new SharpDX.RectangleF(profileStartX - 5f - highWidth, top - highHeight / 2f, highWidth, highHeight), initialBalanceStroke.BrushDX);
						ibHighLayout.Dispose();

						string ibLowText = $"IBL {Instrument.MasterInstrument.FormatPrice(profile.InitialBalanceLow, true)}";
						TextLayout ibLowLayout = new TextLayout(Globals.DirectWriteFactory, ibLowText, initialBalanceFormat, ChartPanel.W, ChartPanel.H);
						float lowWidth = ibLowLayout.Metrics.Width;
						float lowHeight = ibLowLayout.Metrics.Height;
						RenderTarget.DrawText(ibLowText, initialBalanceFormat, new SharpDX.RectangleF(profileStartX - 5f - lowWidth, bottom - lowHeight / 2f, lowWidth, lowHeight), initialBalanceStroke.BrushDX);
						ibLowLayout.Dispose();
					}
				}

				// The statistics block is placed 10 pixels below the last drawn row.
				if (tpoStatistic)
				{
					string printsInfo = "";
					if (profile.SinglePrintHigh)
					{
						printsInfo += "Single Print High\n";
					}
					if (profile.DoublePrintHigh)
					{
						printsInfo += "Double Print High\n";
					}
					if (profile.SinglePrintLow)
					{
						printsInfo += "Single Print Low\n";
					}
					if (profile.DoublePrintLow)
					{
						printsInfo += "Double Print Low\n";
					}

					// Volume is shown in thousands, truncated: a total of 12,345.6 is cast to
					// 12345 and divided as an integer to show 12K.
					string statistics = string.Format("IB Range: {0}\nPOC: {1}\nIB High: {2}\nIB Low: {3}\nVA High: {4}\nVA Low: {5}\n{6}Volume: {7}K",
						(profile.InitialBalanceHigh - profile.InitialBalanceLow).ToString("0.00"),
						Instrument.MasterInstrument.FormatPrice(profile.POCPrice, true),
						Instrument.MasterInstrument.FormatPrice(profile.InitialBalanceHigh, true),
						Instrument.MasterInstrument.FormatPrice(profile.InitialBalanceLow, true),
						Instrument.MasterInstrument.FormatPrice(profile.ValueAreaHigh, true),
						Instrument.MasterInstrument.FormatPrice(profile.ValueAreaLow, true),
						printsInfo,
						(int)profile.TotalVolume / 1000);

					TextFormat statisticFormat = tpoStatisticFont.ToDirectWriteTextFormat();
					statisticFormat.TextAlignment = TextAlignment.Leading;
					statisticFormat.ParagraphAlignment = ParagraphAlignment.Near;
					TextLayout statisticLayout = new TextLayout(Globals.DirectWriteFactory, statistics, statisticFormat, ChartPanel.W, ChartPanel.H);
					SharpDX.RectangleF statisticRect = new SharpDX.RectangleF(tpoStartX, previousBottom + 10f, statisticLayout.Metrics.Width, statisticLayout.Metrics.Height);
					RenderTarget.DrawText(statistics, statisticFormat, statisticRect, statisticBrush);
					statisticFormat.Dispose();
					statisticLayout.Dispose();
				}

				letterFormat.Dispose();
				letterLayout.Dispose();
			}

			// Naked POC lines are drawn in a separate pass after all profiles, so they lie on top
			// of later profiles' rows.
			if (tpoVPOC)
			{
				foreach (Profile profile in renderProfiles)
				{
					// Only profiles whose POC no later profile has traded through get a line.
					if (!profile.NakedPOC)
					{
						continue;
					}

					// The line is drawn at the row key of the POC, and rows whose y falls outside
					// the panel are skipped.
					double pocLevel = GetTrimmedPrice(profile.POCPrice);
					float pocY = chartScale.GetYByValue(pocLevel);
					if (pocY < 0 || pocY > ChartPanel.H)
					{
						continue;
					}

					// The line starts at the profile's end, or at the left edge when that end has
					// scrolled off, and runs to the right edge.
					float lineStartX = chartControl.GetXByTime(profile.DateMax);
					if (lineStartX < 0)
					{
						lineStartX = 0;
					}
					RenderTarget.DrawLine(new Vector2(lineStartX, pocY), new Vector2(ChartPanel.W, pocY), vpocStroke.BrushDX, vpocStroke.Width, vpocStroke.StrokeStyle);

					if (tpoLabels)
					{
						string vpocText = $"vPOC {profile.POCPrice} {profile.DateMin.ToShortDateString()}";
						TextLayout vpocLayout = new TextLayout(Globals.DirectWriteFactory, vpocText, labelsFormat, ChartPanel.W, ChartPanel.H);
						SharpDX.RectangleF vpocRect = new SharpDX.RectangleF(ChartPanel.W - vpocLayout.Metrics.Width, pocY - vpocLayout.Metrics.Height - 2f, vpocLayout.Metrics.Width, vpocLayout.Metrics.Height);
						// The label is right-aligned at the panel edge and is only drawn when the
						// line is long enough to hold it plus 5 pixels.
						if (lineStartX + vpocLayout.Metrics.Width + 5f < ChartPanel.W)
						{
							RenderTarget.DrawText(vpocText, labelsFormat, vpocRect, vpocStroke.BrushDX);
						}
						vpocLayout.Dispose();
					}
				}
			}

			labelsFormat.Dispose();
			initialBalanceFormat.Dispose();
			lastPriceBrush.Dispose();
			singlePrintBrush.Dispose();
			statisticBrush.Dispose();
			valueAreaBrush.Dispose();
			pocAreaBrush.Dispose();
		}
		
	    #region TPO Classes
	    /// <summary>
	    /// A letter code and its colour for one bar in one row.
	    /// </summary>
	    private class TPOSymbol
	    {	
	        public TPOSymbol()
			{
				
			}
			public TPOSymbol(string letter, Brush color)
			{
				this.Letter = letter;
				this.Color = color;
			}
	        public string Letter { get; set; }
	        public Brush Color { get; set; }
	        public bool IsUsed { get; set; }
	    }

	    /// <summary>
	    /// One profile's data: its time span, price rows keyed by trimmed price, letter and volume
	    /// totals, and the derived POC, value areas, initial balance and print flags. The caller
	    /// calls addTPO and incrementVolume as data arrives, then the calculate methods to refresh
	    /// the derived values.
	    /// </summary>
	    private class Profile
	    {
			/// <summary>
			/// Number of primary bars, counted by TotalBars, during which addTPO keeps updating the
			/// initial balance.
			/// </summary>
			private int initialBalanceDuration;

	        public Profile(DateTime dateMin, double tpoTrimPrice, int initialBalanceDuration, double open, double high, double low, double close)
	        {
	            this.DateMin = dateMin;
	            DateMax = dateMin;
				// -1 so the first primary bar's increment makes it 0, which lines up with
				// GetTPOSymbol's first letter and the initial balance test.
				TotalBars = -1;
				
	            this.TPOTrimPrice = tpoTrimPrice;
	            this.initialBalanceDuration = initialBalanceDuration;
	            this.Open = open;
	            // The range bounds are seeded with the opening close and then widened by each
	            // trimmed price passed to addTPO.
	            ProfileRangeMax = close;
	            High = high;
	            ProfileRangeMin = close;
	            Low = low;
	            BarCloseTrimmedPrice = close;
	            LastPrice = close;
				// -1 marks that no letter has been added yet; addTPO sets it to the first letter's
				// bar index.
				StartIndex = -1;
				LastBarIndex = 0;
				
				TimeProfiles = new Dictionary<double, TPOPriceLevel>();
				AvgPrices = new Dictionary<int, AvgPoint>();
				
				TotalVolume = 0;
				MaxVolume = 0;
				VPOCPrice = 0;
				VolumeValueAreaHigh = 0;
				VolumeValueAreaLow = 0;
				
				TotalCount = 0;
				POCCount = 0;
				POCPrice = 0;
				ValueAreaHigh = 0;
				ValueAreaLow = 0;
				NakedPOC = false;
				InitialBalanceHigh = 0;
				InitialBalanceLow = 0;
				
				// A new profile is the last one until OnBarUpdate opens the next.
				LastProfile = true;
	        }
			
			public DateTime DateMin {get;set;}
			public DateTime DateMax {get;set;}
	        public int TotalBars { get; set; }
	        public double TPOTrimPrice { get; set; }
			
	        public double Open { get; set; }
	        public double High { get; set; }
	        public double Low { get; set; }
	        public double ProfileRangeMax { get; set; }
	        public double ProfileRangeMin { get; set; }
	        public double BarCloseTrimmedPrice { get; set; }
	        public double LastPrice { get; set; }
	        public int StartIndex { get; set; }
	        public int LastBarIndex { get; set; }
			/// <summary>
			/// Selects the time-spread layout in OnRender; it is toggled by clicks and set for new
			/// profiles by the split option.
			/// </summary>
			public bool ForceProfile { get; set; }
			
			/// <summary>
			/// Rows keyed by trimmed price; each holds its letters by bar index and its volume, and
			/// rows can be created by letters or by volume alone.
			/// </summary>
			public Dictionary<double, TPOPriceLevel> TimeProfiles {get;set;}
	        /// <summary>
	        /// One midpoint per primary bar, keyed by bar index; setAVG overwrites the entry, so
	        /// the last update in a bar wins.
	        /// </summary>
	        public Dictionary<int, AvgPoint> AvgPrices { get; set; }
			
			public double TotalVolume {get; set;}
			public double MaxVolume { get; set; }
			public double VPOCPrice {get; set;}
			public double VolumeValueAreaHigh {get; set;}
			public double VolumeValueAreaLow {get; set;}
			public double VolumeValueAreaTotal {get; set;}
			
	        public int TotalCount { get; set; }
			public int POCCount { get; set; }
			public double POCPrice {get; set;}
			public double ValueAreaHigh {get; set;}
			public double ValueAreaLow {get; set;}
			public double ValueAreaCount {get; set;}
			/// <summary>
			/// Set only by UpdateNakedPOCs; OnRender draws the extended POC line for profiles where
			/// it is true.
			/// </summary>
			public bool NakedPOC {get; set;}
			public double InitialBalanceHigh {get; set;}
			public double InitialBalanceLow {get; set;}
			public bool SinglePrintLow {get; set;}
			public bool DoublePrintLow {get; set;}
			public bool SinglePrintHigh {get; set;}
			public bool DoublePrintHigh {get; set;}
			/// <summary>
			/// Set true in the constructor and cleared by OnBarUpdate when a newer profile is
			/// opened.
			/// </summary>
			public bool LastProfile {get;set;}

			/// <summary>
			/// Adds the bar's letter to a row and refreshes the extremes, initial balance, letter
			/// count and POC. A bar can have only one letter per row: repeats for the same bar
			/// index change nothing but the extremes and the POC check.
			/// </summary>
			public void addTPO(int barIndex, double price, double rawPrice, TPOSymbol symbol)
			{
				// High and Low follow raw prices, while the range bounds follow trimmed row
				// prices.
				High = Math.Max(High, rawPrice);
				Low = Math.Min(Low, rawPrice);
				ProfileRangeMax = Math.Max(ProfileRangeMax, price);
				ProfileRangeMin = Math.Min(ProfileRangeMin, price);

				// With duration 2, bars with TotalBars 0 and 1 keep moving the initial balance to
				// the current High and Low; from the third bar it stays fixed.
				if (TotalBars < initialBalanceDuration)
				{
					InitialBalanceHigh = High;
					InitialBalanceLow = Low;
				}

				if (!TimeProfiles.ContainsKey(price))
				{
					TimeProfiles.Add(price, new TPOPriceLevel());
				}

				// The bar index key is the per-bar deduplication; TotalCount grows only when a bar
				// first reaches a row.
				if (!TimeProfiles[price].Letters.ContainsKey(barIndex))
				{
					TimeProfiles[price].Letters.Add(barIndex, symbol);
					TotalCount++;
					// StartIndex is -1 until the profile's first letter sets it.
					if (StartIndex == -1)
					{
						StartIndex = barIndex;
					}
					LastBarIndex = barIndex;
				}

				// The POC is the level with the most letters, closest to the middle of the range
				if (TimeProfiles[price].Letters.Count >= POCCount)
				{
					int letterCount = TimeProfiles[price].Letters.Count;
					double middle = (High + Low) / 2;
					double closestDistance = double.MaxValue;
					foreach (var level in TimeProfiles)
					{
						if (level.Value.Letters.Count == letterCount)
						{
							double distance = Math.Abs(level.Key - middle);
							if (closestDistance > distance)
							{
								POCCount = letterCount;
								POCPrice = level.Key;
								closestDistance = distance;
							}
						}
					}
				}
			}

			/// <summary>
			/// Widens the TPO value area outward from the POC until its letter count exceeds
			/// `percentage` of all letters, each step taking the neighbour row with more letters or
			/// both on a tie. For example rows 110:3, 100:5 (POC) and 90:4 with 13 letters at 0.68
			/// take 90, reach 9 &gt; 8.84 and stop, so VAH is 100 and VAL is 90.
			/// </summary>
			public void calculateValueArea(double percentage)
			{
				double count = POCCount;
				double upperPrice = POCPrice;
				double lowerPrice = POCPrice;
				int upSteps = 1;
				int downSteps = 1;

				// Stops when the threshold is passed or, below, when neither neighbour row exists.
				while (count <= TotalCount * percentage)
				{
					double abovePrice = findLevel(POCPrice + upSteps * TPOTrimPrice);
					double belowPrice = findLevel(POCPrice - downSteps * TPOTrimPrice);

					// Neighbours are counted in row steps from the POC, and findLevel tolerates
					// small floating differences in the keys.
					if (TimeProfiles.ContainsKey(abovePrice) && TimeProfiles.ContainsKey(belowPrice))
					{
						int aboveCount = TimeProfiles[abovePrice].Letters.Count;
						int belowCount = TimeProfiles[belowPrice].Letters.Count;
						if (aboveCount > belowCount)
						{
							count += aboveCount;
							upperPrice = abovePrice;
							upSteps++;
						}
						else if (aboveCount < belowCount)
						{
							count += belowCount;
							lowerPrice = belowPrice;
							downSteps++;
						}
						else
						{
							// On a tie both rows are added, so the area can overshoot the target
							// by one extra row.
							count += aboveCount;
							upperPrice = abovePrice;
							upSteps++;
							count += belowCount;
							lowerPrice = belowPrice;
							downSteps++;
						}
					}
					else if (TimeProfiles.ContainsKey(abovePrice))
					{
						count += TimeProfiles[abovePrice].Letters.Count;
						upperPrice = abovePrice;
						upSteps++;
					}
					else
					{
						// No row on either side means the profile is exhausted, so the loop ends
						// even below the threshold.
						if (!TimeProfiles.ContainsKey(belowPrice))
						{
							break;
						}
						count += TimeProfiles[belowPrice].Letters.Count;
						lowerPrice = belowPrice;
						downSteps++;
					}
				}

				// Clamping keeps the value area inside the traded High and Low, since row keys are
				// rounded up and can exceed the High.
				ValueAreaHigh = upperPrice > High ? High : upperPrice;
				ValueAreaLow = lowerPrice < Low ? Low : lowerPrice;
				ValueAreaCount = count;
			}

			/// <summary>
			/// Returns the existing row key less than one row height from `price`, or 0 when none
			/// is that close.
			/// </summary>
			private double findLevel(double price)
			{
				foreach (var level in TimeProfiles)
				{
					if (Math.Abs(level.Key - price) < TPOTrimPrice)
					{
						return level.Key;
					}
				}
				return 0;
			}

			/// <summary>
			/// Recomputes the single and double print flags for both ends of the profile and the
			/// IsSinglePrint flag of each row. A letter only counts when its bar comes after the
			/// initial balance, so rows printed during the initial balance never count as single or
			/// double prints.
			/// </summary>
			public void calcStats()
			{
				SinglePrintHigh = false;
				DoublePrintHigh = false;
				SinglePrintLow = false;
				DoublePrintLow = false;

				// StartIndex is the first letter's bar index, so with duration 2 and a start at
				// bar 500, letters from bar 502 on are post-balance.
				int firstPeriodAfterBalance = StartIndex + initialBalanceDuration;
				int singleHighCount = 0;
				int doubleHighCount = 0;
				bool bodyReached = false;

				foreach (var level in TimeProfiles.OrderByDescending(level => level.Key))
				{
					// From the top, consecutive rows with one post-balance letter are counted as
					// the high tail.
					if (!bodyReached && level.Value.Letters.Count == 1 && level.Value.Letters.ElementAt(0).Key >= firstPeriodAfterBalance)
					{
						singleHighCount++;
						level.Value.IsSinglePrint = false;
						continue;
					}

					// Double prints at the top are counted only when there was no single-print
					// tail above them.
					if (!bodyReached && singleHighCount == 0 && level.Value.Letters.Count == 2
						&& level.Value.Letters.ElementAt(0).Key >= firstPeriodAfterBalance
						&& level.Value.Letters.ElementAt(1).Key >= firstPeriodAfterBalance)
					{
						doubleHighCount++;
						level.Value.IsSinglePrint = false;
						continue;
					}

					// The first row that is neither ends the tail, and from there on any row with
					// one post-balance letter is marked as a single print.
					bodyReached = true;
					level.Value.IsSinglePrint = level.Value.Letters.Count == 1 && level.Value.Letters.ElementAt(0).Key >= firstPeriodAfterBalance;
				}

				// SinglePrintHigh needs exactly one single-print row at the top; a longer tail
				// clears all of them and sets no flag.
				if (singleHighCount == 1)
				{
					SinglePrintHigh = true;
					TimeProfiles[ProfileRangeMax].IsSinglePrint = true;
				}
				if (doubleHighCount != 0)
				{
					DoublePrintHigh = true;
					TimeProfiles[ProfileRangeMax].IsSinglePrint = true;
				}

				int singleLowCount = 0;
				int doubleLowCount = 0;

				// The low end is scanned upwards with the same rules, but stops at the first row
				// that is neither single nor double.
				foreach (var level in TimeProfiles.OrderBy(level => level.Key))
				{
					if (level.Value.Letters.Count == 1 && level.Value.Letters.ElementAt(0).Key >= firstPeriodAfterBalance)
					{
						singleLowCount++;
						level.Value.IsSinglePrint = false;
						continue;
					}

					// A double-print row only continues the scan when no single-print row was
					// found below it.
					if (singleLowCount != 0 || level.Value.Letters.Count != 2
						|| level.Value.Letters.ElementAt(0).Key < firstPeriodAfterBalance
						|| level.Value.Letters.ElementAt(1).Key < firstPeriodAfterBalance)
					{
						break;
					}

					doubleLowCount++;
					level.Value.IsSinglePrint = false;
				}

				if (singleLowCount == 1)
				{
					SinglePrintLow = true;
					TimeProfiles[ProfileRangeMin].IsSinglePrint = true;
				}
				if (doubleLowCount != 0)
				{
					DoublePrintLow = true;
					TimeProfiles[ProfileRangeMin].IsSinglePrint = true;
				}
			}

			/// <summary>
			/// Adds volume to a row, creating the row when missing, and moves the VPOC when the row
			/// exceeds the previous maximum. A row that only ties the maximum leaves the earlier
			/// VPOC in place.
			/// </summary>
			public void incrementVolume(double price, double volume)
			{
				if (!TimeProfiles.ContainsKey(price))
				{
					TimeProfiles.Add(price, new TPOPriceLevel());
				}

				TimeProfiles[price].volume += volume;
				// MaxVolume only ever rises, so it stays the largest row volume because volume is
				// only ever added.
				if (TimeProfiles[price].volume > MaxVolume)
				{
					MaxVolume = TimeProfiles[price].volume;
					VPOCPrice = price;
				}
			}

			/// <summary>
			/// Keeps the profile total that the volume value area percentage and the statistics are
			/// measured against.
			/// </summary>
			public void setVolume(double volume)
			{
				TotalVolume += volume;
			}

			/// <summary>
			/// Same outward walk as calculateValueArea, but from the VPOC and summing row volumes
			/// against TotalVolume, without clamping to High and Low.
			/// </summary>
			public void calculateVolumeValueArea(double percentage)
			{
				double volume = MaxVolume;
				double upperPrice = VPOCPrice;
				double lowerPrice = VPOCPrice;
				int upSteps = 1;
				int downSteps = 1;

				// Example: total 1000 at 0.68 keeps adding neighbour rows until the summed volume
				// exceeds 680.
				while (volume <= TotalVolume * percentage)
				{
					double abovePrice = findLevel(VPOCPrice + upSteps * TPOTrimPrice);
					double belowPrice = findLevel(VPOCPrice - downSteps * TPOTrimPrice);

					if (TimeProfiles.ContainsKey(abovePrice) && TimeProfiles.ContainsKey(belowPrice))
					{
						if (TimeProfiles[abovePrice].volume > TimeProfiles[belowPrice].volume)
						{
							volume += TimeProfiles[abovePrice].volume;
							upperPrice = abovePrice;
							upSteps++;
						}
						else if (TimeProfiles[abovePrice].volume < TimeProfiles[belowPrice].volume)
						{
							volume += TimeProfiles[belowPrice].volume;
							lowerPrice = belowPrice;
							downSteps++;
						}
						else if (TimeProfiles[abovePrice].volume == TimeProfiles[belowPrice].volume)
						{
							volume += TimeProfiles[abovePrice].volume;
							upperPrice = abovePrice;
							upSteps++;
							volume += TimeProfiles[belowPrice].volume;
							lowerPrice = belowPrice;
							downSteps++;
						}
					}
					else if (TimeProfiles.ContainsKey(abovePrice))
					{
						volume += TimeProfiles[abovePrice].volume;
						upperPrice = abovePrice;
						upSteps++;
					}
					else
					{
						if (!TimeProfiles.ContainsKey(belowPrice))
						{
							break;
						}
						volume += TimeProfiles[belowPrice].volume;
						lowerPrice = belowPrice;
						downSteps++;
					}
				}

				// The result is the outermost rows taken; when the VPOC row alone exceeds the
				// threshold both ends equal the VPOC.
				VolumeValueAreaHigh = upperPrice;
				VolumeValueAreaLow = lowerPrice;
				VolumeValueAreaTotal = volume;
			}

			/// <summary>
			/// Stores the bar's midpoint for the halfback marks, replacing any earlier value for
			/// the same bar.
			/// </summary>
			public void setAVG(int barIndex, double price)
			{
				AvgPrices[barIndex] = new AvgPoint() { BarIndex = barIndex, Price = price };
			}
	    }

	    /// <summary>
	    /// A bar index and the midpoint price recorded for that bar.
	    /// </summary>
	    private class AvgPoint
	    {
	        public int BarIndex;
	        public double Price;
	    }

		/// <summary>
		/// One price row of a profile: its letters by bar index, its accumulated volume and its
		/// single-print flag.
		/// </summary>
		private class TPOPriceLevel
		{
			public double volume;
			/// <summary>
			/// Keyed by bar index, which is what keeps one letter per bar per row and what the
			/// time-spread layout uses for x positions.
			/// </summary>
			public Dictionary<int, TPOSymbol> Letters;
			public bool IsSinglePrint;
			public double High;
			public double Low;

			public TPOPriceLevel()
			{
				volume = 0;
				Letters = new Dictionary<int, TPOSymbol>();
				IsSinglePrint = false;
				High = 0;
				Low = 0;
			}
		}
	    #endregion
	}
}
