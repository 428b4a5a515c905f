/*
 * Builds one volume profile per calendar period (four hours, day, week, month or year) and draws
 * it with a bid/ask profile, delta totals, value area, VPOC and a session-anchored VWAP with one
 * and two standard deviation bands. OnBarUpdate routes by BarsInProgress: the primary series
 * drives the VWAP plots and each profile's high, low and close. The 1-minute series fills
 * per-bucket total volume and recomputes the POC and value area, and the 1-tick series adds
 * up/down-tick volume to the ask and bid sides. In realtime with the BidAsk calculation type,
 * OnMarketData classifies trades against the latest bid and ask instead. These writers change the
 * shared _profile list while holding a lock on it, and OnRender copies the list and draws the
 * visible profiles under the same lock. Prices are grouped into buckets of _profileTickSize ticks,
 * keyed by the upper edge that GetApproximatePrice computes.
 */
namespace NinjaTrader.NinjaScript.Indicators
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.ComponentModel.DataAnnotations;
	using System.Linq;
	using System.IO;
	using System.Reflection;
	using System.Windows.Media;
	using System.Xml.Serialization;

	using NinjaTrader.Cbi;
	using NinjaTrader.Core;
	using NinjaTrader.Data;
	using NinjaTrader.Gui;
	using NinjaTrader.Gui.Chart;
	using NinjaTrader.Gui.Tools;
	using SharpDX;
	using SharpDX.Direct2D1;
	using SharpDX.DirectWrite;
	
	using TextAlignment = SharpDX.DirectWrite.TextAlignment;
	using Brush = System.Windows.Media.Brush;
	using Brushes = System.Windows.Media.Brushes;
	using DashStyleHelper = NinjaTrader.Gui.DashStyleHelper;
	using Point = System.Windows.Point;
	using RectangleF = SharpDX.RectangleF;

	//This namespace holds Indicators in this folder and is required. Do not change it.

	/// <summary>
	/// Volume profile per period (value area, VPOC) combined with a bid/ask profile,
	/// delta totals and a VWAP with standard deviation bands.
	/// </summary>
	[CategoryOrder("General", 1)]
	[CategoryOrder("Values", 3)]
	[CategoryOrder("Bid/Ask Profile", 2)]
	[CategoryOrder("Volume Profile", 4)]
	[CategoryOrder("Misc", 6)]
	[CategoryOrder("VWAP StdDev", 5)]
	public class PrinoNorVolumeFlow : Indicator
	{
		/// <summary>
		/// Chooses how the bid/ask side of each profile is drawn: Histogram draws bars to the left
		/// and right of a center line, and Values writes the numbers in boxes. None matches neither
		/// drawing branch in OnRender, but the totals boxes are still drawn while ShowBidAskProfile
		/// is on.
		/// </summary>
		public enum Display
		{
			None,
			Histogram,
			Values
		}

		public enum ValuesDisplayType
		{
			UpDown,
			BuySell
		}

		/// <summary>
		/// BidAsk classifies realtime trades in OnMarketData against the latest bid and ask.
		/// UpDownTicks compares each tick's close with the previous one in ProcessDelta. Historical
		/// data goes through ProcessDelta whichever type is set.
		/// </summary>
		public enum DeltaCalculationType
		{
			BidAsk,
			UpDownTicks
		}

		/// <summary>
		/// Daily has no branch of its own in OnBarUpdate; it uses the default
		/// midnight-to-next-midnight window computed before the branches.
		/// </summary>
		public enum ProfilePeriod
		{
			FourHour,
			Daily,
			Weekly,
			Monthly,
			Yearly
		}

		public enum RangeSize
		{
			Milli = 1,
			Micro = 2,
			Mini = 3,
			Small = 5,
			Medium = 10,
			Large = 15,
			ExtraLarge = 50,
			Huge = 100,
			ExtraHuge = 200,
			Gigantic = 300,
			Maximum = 600
		}		
		
		/// <summary>
		/// PercentageSchema colors each volume row by its share of the POC volume, using the 2nd,
		/// 3rd and 4th percent thresholds. ValueArea colors the POC row, the rows inside the value
		/// area, and all other rows.
		/// </summary>
		public enum VolumeProfilePlotStyles
		{
			PercentageSchema,
			ValueArea,
		}

		/// <summary>
		/// State of one profile period. Distribution is written by OnBarUpdate, ProcessDelta and
		/// OnMarketData under the lock on the outer list, and read by OnRender. totalVolume comes
		/// from the minute series, while askVolume and bidVolume come from the tick series or
		/// market data, so they are separate tallies.
		/// </summary>
		private class Profile
		{
			public readonly DateTime Time;
			public DateTime TimeEnd;
			public double Open;
			public double Close;
			public double High;
			public double Low;
			/// <summary>
			/// Keyed by bucket upper edge, as GetApproximatePrice returns it. For example, with
			/// 12.5-point buckets a trade at 4003 lands under key 4012.5.
			/// </summary>
			public readonly Dictionary<double, VolumeAtPrice> Distribution;

			/// <summary>
			/// The POC, based on totalVolume only. TestMaxVolume keeps it current; the bid and ask
			/// volumes play no part.
			/// </summary>
			public double MaxVolume;
			public double MaxVolumePrice;
			private double _totalVolume;
			private bool _isLastProfile;
			public double ValueAreaHigh;
			public double ValueAreaLow;
			private double _valueAreaVol;
			/// <summary>
			/// Holds the bucket height in price (_profileTickSize * TickSize), not the instrument
			/// tick, so each value-area step moves one whole bucket.
			/// </summary>
			private readonly double tickSize;
			/// <summary>
			/// Stays false unless UpdateDisplayedVPOCs sets it, and that method skips the newest
			/// profile. As a result, the newest profile never gets an extended VPOC line.
			/// </summary>
			public bool DisplayVPOC;

			public Profile(DateTime time, double tickSize)
			{
				Time = time;
				TimeEnd = time;
				Distribution = new Dictionary<double, VolumeAtPrice>();
				this.tickSize = tickSize;
				// A new profile starts as the last one. OnBarUpdate clears the flag on its
				// predecessor, and only a profile with the flag set draws the close marker.
				IsLastProfile = true;
			}

			private double TotalVolume
			{
				get { return _totalVolume; }
				set { _totalVolume = value; }
			}

			public bool IsLastProfile
			{
				get { return _isLastProfile; }
				set { _isLastProfile = value; }
			}

			/// <summary>
			/// Finds a bucket key less than one bucket height away from a computed price. This lets
			/// MaxVolumePrice plus or minus n buckets match an existing key even when the
			/// floating-point sum drifts slightly. It returns 0 as the not-found value, which
			/// CalculateValueArea then tests with ContainsKey.
			/// </summary>
			private double getApproximateDistPrice(double price)
			{
				foreach (var distItem in Distribution)
				{
					if (Math.Abs(distItem.Key - price) < tickSize)
						return distItem.Key;
				}

				return 0;
			}

			/// <summary>
			/// Grows the value area outward from the POC, one bucket at a time, until it holds more
			/// than the given fraction of TotalVolume. Example with 1-point buckets 100:10, 101:40
			/// (POC), 102:30, 103:5: total is 85 and 0.68 of it is 57.8. Starting at 40, the upper
			/// neighbour 102 (30) beats the lower neighbour 100 (10), so executed becomes 70, which
			/// ends the loop. The result is VAH 102 and VAL 101.
			/// </summary>
			public void CalculateValueArea(double valueAreaPercentage)
			{
				double executed = MaxVolume;
				double upper = MaxVolumePrice;
				double lower = MaxVolumePrice;

				// These count how many buckets each side has taken. Each side advances only when
				// it is taken, so the two edges grow independently.
				int upperPointer = 1;

				int lowerPointer = 1;

				// Uses <= rather than <, so reaching the target exactly still takes one more step.
				// At a fraction of 1.0 the loop only stops at the break below, once no neighbour
				// exists.
				while (executed <= TotalVolume * valueAreaPercentage)
				{
					double nextUpperPrice = getApproximateDistPrice(MaxVolumePrice + upperPointer * tickSize);
					double nextLowerPrice = getApproximateDistPrice(MaxVolumePrice - lowerPointer * tickSize);
					// When both neighbours exist, the side with more volume is taken. On a tie,
					// both sides are taken in the same pass.
					if (Distribution.ContainsKey(nextUpperPrice) && Distribution.ContainsKey(nextLowerPrice))
					{
						if (Distribution[nextUpperPrice].totalVolume > Distribution[nextLowerPrice].totalVolume)
						{
							executed += Distribution[nextUpperPrice].totalVolume;
							upper = nextUpperPrice;

							upperPointer++;
						}
						else if (Distribution[nextUpperPrice].totalVolume < Distribution[nextLowerPrice].totalVolume)
						{
							executed += Distribution[nextLowerPrice].totalVolume;
							lower = nextLowerPrice;

							lowerPointer++;
						}
						else
						{
							executed += Distribution[nextUpperPrice].totalVolume;
							upper = nextUpperPrice;

							upperPointer++;

							executed += Distribution[nextLowerPrice].totalVolume;
							lower = nextLowerPrice;

							lowerPointer++;
						}
					}
					else if (Distribution.ContainsKey(nextUpperPrice))
					{
						executed += Distribution[nextUpperPrice].totalVolume;
						upper = nextUpperPrice;

						upperPointer++;
					}
					else if (Distribution.ContainsKey(nextLowerPrice))
					{
						executed += Distribution[nextLowerPrice].totalVolume;
						lower = nextLowerPrice;

						lowerPointer++;
					}
					else
					{
						// Neither neighbour bucket exists, either because an empty bucket forms a
						// gap or the distribution has ended. The area stops growing even if it is
						// short of the target.
						break;
					}
				}

				ValueAreaHigh = upper;
				ValueAreaLow = lower;
				_valueAreaVol = executed;
			}

			public void AddTotalVolume(double totalVol)
			{
				TotalVolume = TotalVolume + totalVol;
			}

			/// <summary>
			/// The comparison is strict, so on a tie the bucket that reached the volume first stays
			/// the POC.
			/// </summary>
			public void TestMaxVolume(double priceLevel, double volumeAtPrice)
			{
				if (volumeAtPrice > MaxVolume)
				{
					MaxVolumePrice = priceLevel;
					MaxVolume = volumeAtPrice;
				}
			}

		}

		/// <summary>
		/// Volume in one price bucket. The ask and bid sides are whole counts from trades. The
		/// total is a double because historical minute volume is spread over prices in fractional
		/// shares.
		/// </summary>
		private class VolumeAtPrice
		{
			/// <summary>
			/// Volume executed at the Ask		
			/// </summary>
			public long askVolume;

			/// <summary>
			/// Volume executed at the Bid		
			/// </summary>
			public long bidVolume;

			/// <summary>
			/// Total Volume (combined bid/ask volume)
			/// </summary>
			public double totalVolume;

			public VolumeAtPrice()
			{
				askVolume = 0;
				bidVolume = 0;
				totalVolume = 0;
			}
		}

		#region Variables
		// Plots
		private const int VWAP_SERIES = 0;
		private const int STD_P1_SERIES = 1;
		private const int STD_N1_SERIES = 2;
		private const int STD_P2_SERIES = 3;
		private const int STD_N2_SERIES = 4;

		/// <summary>
		/// Size of the logo rectangle that DrawLogo draws at the top right of the panel.
		/// </summary>
		private const int LogoWidth = 141;
		private const int LogoHeight = 45;

		/// <summary>
		/// Bucket height in ticks. It is used both for grouping prices and for the Profile's
		/// value-area step.
		/// </summary>
		private int _profileTickSize = 50;
		private Bitmap bmpLogo;
		private Bitmap bmpSponsor;
		private ProfilePeriod _rangePeriod;
		private Brush _closePriceMarkerColor;
		
		private DeltaCalculationType _calculationType;
		private Display _displayMode;
		/// <summary>
		/// When false, the chart's own bars are made transparent while the indicator is loaded and
		/// restored on termination.
		/// </summary>
		private bool _showPriceBars = true;
		private bool _showClosePriceMarker = true;
		private bool _showBidAskProfile;
		private bool _showDeltaMarker;
		private Brush _bidColor;
		private Brush _askColor;
		/// <summary>
		/// Divisor for the Show in Lots mode. The integer volumes divide with truncation, and the
		/// totals divide as doubles.
		/// </summary>
		private int _lotSize;
		private bool _showInLots;
		private float _histogramOpacity;
		private SimpleFont _orderNumberFont;
		private Brush _orderNumberColor;
		private SimpleFont _pocLabelsFont;
		private Brush _pocLabelsColor;
		private SimpleFont _vaLabelsFont;
		private Brush _valueAreaColor;
		private DashStyleHelper _tpoValueAreaLineStyle;
		private float _tpoValueAreaLineWidth;
		private bool _tpoVPOC;
		private SimpleFont _vPocLabelsFont;
		private Brush _tpoVPOCColor;
		private DashStyleHelper _tpoVPOCLineStyle;
		private float _tpoVPOCLineWidth;
		private SimpleFont _totalNumbersFont;
		private Brush _valuesPocColor;
		private Brush _positiveBarColor;
		private Brush _negativeBarColor;
		private int _outlineWidth;
		private int _totalNumbersShift;
		private Brush _neutralBarColor;
		private Brush _highestVolumeColor;
		private Brush _secondVolumeRangeColor;
		/// <summary>
		/// Thresholds in percent of the POC volume, used only by the PercentageSchema plot style.
		/// </summary>
		private int _secondVolumeRangePercent;
		private Brush _thirdVolumeRangeColor;
		private int _thirdVolumeRangePercent;
		private Brush _fourthVolumeRangeColor;
		private int _fourthVolumeRangePercent;
		private Brush _fifthVolumeRangeColor;


		private bool _debug;
		/// <summary>
		/// Makes the chart style capture in the Historical state run once, so the brushes restored
		/// on termination are the originals and not the transparent ones.
		/// </summary>
		private bool _isLoaded;
		private VolumeProfilePlotStyles _volumePlotStyle;
		/// <summary>
		/// In percent (68 means 68%). It is multiplied by .01 before being passed to
		/// CalculateValueArea.
		/// </summary>
		private double _valueAreaPercentage;
		private bool _valueArea;
		private float _volumeOpacity;
		private bool _showVolumeBars;

		private bool _addVwap = true;
		private bool _stdDev1 = true;
		private bool _stdDev2 = true;

		/// <summary>
		/// Running session sums of volume times typical price and of volume. Their quotient is the
		/// VWAP.
		/// </summary>
		double _cumPV;
		double _sumBarsTimesVol;
		/// <summary>
		/// First bar of the current session; the deviation loop walks back to this bar.
		/// </summary>
		int _vwapStartBar;
		/// <summary>
		/// Cumulative volume of the primary bar already added to the VWAP sums, so realtime ticks
		/// add only the increase.
		/// </summary>
		double _vwapLastVolume;

		/// <summary>
		/// Latest ask and bid seen in OnMarketData, against which each trade is classified.
		/// </summary>
		private double _askAtClose;
		private double _bidAtClose;
		/// <summary>
		/// Volume of the current minute bar already added to the profile, so each realtime update
		/// adds only the difference.
		/// </summary>
		private double _lastVolume;
		/// <summary>
		/// Profiles ordered oldest first; the newest is always at Count - 1. The list is also the
		/// lock object shared by the bar, market-data and render threads.
		/// </summary>
		private List<Profile> _profile;
		/// <summary>
		/// Previous tick close, used by ProcessDelta to tell up-ticks from down-ticks.
		/// </summary>
		private double _prev;
		/// <summary>
		/// Chart style brushes and widths saved before any hiding, so they can be put back on
		/// termination.
		/// </summary>
		private Brush _downColor;
		private Brush _upColor;
		private Brush _strokeColor;
		private float _strokeWidth;
		private Brush _stroke2Color;
		private float _stroke2Width;
		private float _barWidth;

		#endregion

		#region other methods

		#region Indicator events methods

		/// <summary>
		/// User-facing defaults are set here in the constructor. The SetDefaults branch only sets
		/// indicator-level settings and plots.
		/// </summary>
		public PrinoNorVolumeFlow()
		{
			_profileTickSize = 50;
			_rangePeriod = ProfilePeriod.Daily;
			_showPriceBars = true;
			_showClosePriceMarker = true;
			_closePriceMarkerColor = Brushes.SlateGray;
			_showBidAskProfile = true;
			_calculationType = DeltaCalculationType.UpDownTicks;
			_displayMode = Display.Histogram;
			_lotSize = 75;
			_bidColor = Brushes.Red;
			_askColor = Brushes.LimeGreen;
			_histogramOpacity = 0.5f;
			_orderNumberFont = new SimpleFont("Courier New", 11) { Bold = true };
			_orderNumberColor = Brushes.White;
			_valuesPocColor = Brushes.Gray;
			_positiveBarColor = Brushes.Green;
			_negativeBarColor = Brushes.OrangeRed;
			_neutralBarColor = Brushes.Teal;
			_outlineWidth = 2;
			_totalNumbersShift = 10;
			_totalNumbersFont = new SimpleFont("Courier New", 11) { Bold = true };
			_showVolumeBars = true;
			_volumePlotStyle = VolumeProfilePlotStyles.ValueArea;
			// 68 here means 68% of the period's volume.
			_valueAreaPercentage = 68;
			_valueArea = true;
			_valueAreaColor = Brushes.PaleGreen;
			_tpoValueAreaLineStyle = DashStyleHelper.Solid;
			_tpoValueAreaLineWidth = 1;
			_vaLabelsFont = new SimpleFont("Courier New", 10) { Bold = false };
			_tpoVPOC = true;
			_vPocLabelsFont = new SimpleFont("Courier New", 11) { Bold = false };
			_tpoVPOCColor = Brushes.LightSeaGreen;
			_tpoVPOCLineWidth = 2;
			_pocLabelsFont = new SimpleFont("Courier New", 10) { Bold = false };
			_pocLabelsColor = Brushes.Crimson;
			_highestVolumeColor = Brushes.Red;
			_secondVolumeRangeColor = Brushes.White;
			_secondVolumeRangePercent = 90;
			_thirdVolumeRangeColor = Brushes.Silver;
			_thirdVolumeRangePercent = 70;
			_fourthVolumeRangeColor = Brushes.DarkGray;
			_fourthVolumeRangePercent = 50;
			_fifthVolumeRangeColor = Brushes.Gray;
			_volumeOpacity = 0.5f;
			_addVwap = true;
			_stdDev1 = true;
			_stdDev2 = true;


			base.VendorLicense("VENDOR_NAME", "PRODUCT_NAME", "https://vendor.example", "support@vendor.example", null);
		}

		/// <summary>
		/// Adds plots in the same order as the *_SERIES indices, which the Plot properties
		/// read by index.
		/// </summary>
		protected override void OnStateChange()
		{
			// Adds the five plots in the order of the *_SERIES constants. Changing this order
			// would make the Plot* properties read the wrong series.
			if (State == State.SetDefaults)
			{
				Description = @"";
				Name = "QuasaLinâ„¢VolumeProfile (PrinoNor)";
				// Per-tick updates are needed because the realtime VWAP and the minute-series
				// volume are both accumulated from increments between ticks.
				Calculate = Calculate.OnEachTick;
				IsOverlay = true;
				ScaleJustification = NinjaTrader.Gui.Chart.ScaleJustification.Right;
				// Keeps processing while the chart is inactive, so profiles do not miss volume
				// that arrives in the meantime.
				IsSuspendedWhileInactive = false;
				BarsRequiredToPlot = 0;

				AddPlot(Brushes.Orange, "VWAP");
				AddPlot(new Stroke(Brushes.Aqua, DashStyleHelper.DashDot, 1), PlotStyle.Line, "StdDev Upper Band");
				AddPlot(new Stroke(Brushes.Crimson, DashStyleHelper.DashDot, 1), PlotStyle.Line, "StdDev Lower Band");
				AddPlot(new Stroke(Brushes.Aqua, DashStyleHelper.DashDot, 1), PlotStyle.Line, "StdDev Upper Band");
				AddPlot(new Stroke(Brushes.Crimson, DashStyleHelper.DashDot, 1), PlotStyle.Line, "StdDev Lower Band");
			}
			else if (State == State.Configure)
			{
				// The order here fixes the BarsInProgress indices that OnBarUpdate checks: 1 is
				// the minute series and 2 is the tick series of Last trades.
				AddDataSeries(BarsPeriodType.Minute, 1);
				AddDataSeries(Instrument.FullName, BarsPeriodType.Tick, 1, MarketDataType.Last);
			}
			else if (State == State.DataLoaded)
			{
				// Created before any OnBarUpdate or OnMarketData call, since both lock on this
				// list and index into it.
				_profile = new List<Profile>();
			}
			else if (State == State.Historical)
			{
				// A lower z-order makes the profiles render beneath chart objects that have a
				// higher order.
				SetZOrder(-1);
				// ChartControl is null when there is no chart, as in a strategy or analyzer. In
				// that case there is nothing to capture or hide, but the flag is still set.
				if (!_isLoaded )
				{
					if (ChartControl != null)
					{
						_downColor = ChartBars.Properties.ChartStyle.DownBrush;
						_upColor = ChartBars.Properties.ChartStyle.UpBrush;
						_strokeColor = ChartBars.Properties.ChartStyle.Stroke.Brush;
						_strokeWidth = ChartBars.Properties.ChartStyle.Stroke.Width;
						_stroke2Color = ChartBars.Properties.ChartStyle.Stroke2.Brush;
						_stroke2Width = ChartBars.Properties.ChartStyle.Stroke2.Width;
						_barWidth = (float)ChartControl.BarWidth;

						// Hides the price bars by making every brush transparent. The saved values
						// above are what bring them back.
						if (!_showPriceBars)
						{
							ChartBars.Properties.ChartStyle.Stroke.Brush = Brushes.Transparent;
							ChartBars.Properties.ChartStyle.Stroke2.Brush = Brushes.Transparent;
							ChartBars.Properties.ChartStyle.UpBrush = Brushes.Transparent;
							ChartBars.Properties.ChartStyle.DownBrush = Brushes.Transparent;
						}
					}
					_isLoaded = true;
				}
			}
			else if (State == State.Terminated && _isLoaded && !_showPriceBars && ChartBars != null)
			{
				// Runs only if the bars were hidden and the originals were captured, so a chart
				// that never had its style changed is left alone.
				ChartBars.Properties.ChartStyle.Stroke.Brush = _strokeColor;
				ChartBars.Properties.ChartStyle.Stroke2.Brush = _stroke2Color;
				ChartBars.Properties.ChartStyle.UpBrush = _upColor;
				ChartBars.Properties.ChartStyle.DownBrush = _downColor;
			}
		}

		public override string DisplayName
		{
			get { return Name; }
		}

		/// <summary>
		/// Bitmaps are created for a specific render target, so the sponsor image is reloaded
		/// whenever the target changes.
		/// </summary>
		public override void OnRenderTargetChanged()
		{
			base.OnRenderTargetChanged();
			LoadSponsorBitmap();
		}

		/// <summary>
		/// Only the realtime BidAsk mode uses market data. Historical events and events outside the
		/// primary context are ignored, and UpDownTicks takes its data from the tick series
		/// instead.
		/// </summary>
		protected override void OnMarketData(MarketDataEventArgs e)
		{
			if (!(ShowBidAskProfile && _calculationType == DeltaCalculationType.BidAsk))
				return;

			if (BarsInProgress != 0)
				return;

			if (State != State.Historical)
			{
				if (e.MarketDataType == MarketDataType.Last)
				{
					double baseprice = 0;
					double upperprice = 0;
					// The first ref receives the bucket's upper edge, which is the Distribution
					// key used everywhere else.
					GetApproximatePrice(e.Price, ref baseprice, ref upperprice);

					// Trades before the first profile exists are dropped. Buckets change under the
					// lock that OnRender holds while it draws.
					lock (_profile)
					if (_profile.Count > 0)
					{
						if (!_profile[_profile.Count - 1].Distribution.ContainsKey(baseprice))
						{
							_profile[_profile.Count - 1].Distribution.Add(baseprice, new VolumeAtPrice());
						}

						// Buying, check for Price >= Ask
						if (e.Price >= _askAtClose)
						{
							// A trade at a locked market, where bid equals ask, passes both tests
							// and is counted on both sides. A trade strictly between bid and ask
							// is counted on neither.
							_profile[_profile.Count - 1].Distribution[baseprice].askVolume += e.Volume;
						}

						// Selling, check for Price <= Bid
						if (e.Price <= _bidAtClose)
						{
							_profile[_profile.Count - 1].Distribution[baseprice].bidVolume += e.Volume;
						}
					}

				}
				else if (e.MarketDataType == MarketDataType.Ask)
				{
					// Only the most recent quote is kept. Each trade is compared with whatever bid
					// and ask arrived last.
					_askAtClose = e.Price;
				}
				else if (e.MarketDataType == MarketDataType.Bid)
				{
					_bidAtClose = e.Price;
				}
			}
		}

		/// <summary>
		/// Adds one volume increment to the session VWAP, then recomputes the volume-weighted
		/// standard deviation over all bars of the session. Example: a bar with volume 100 and
		/// typical price 9, then a bar with 300 at 11, gives a VWAP of 4200 / 400 = 10.5.
		/// </summary>
		private void Cumulvwap(double volume, bool isHistorical)
		{
			// The sums restart on the first bar of each session, so the VWAP is anchored to the
			// session open. In realtime that bar is updated tick by tick, so only its first tick
			// restarts them.
			if (Bars.IsFirstBarOfSession && (isHistorical || IsFirstTickOfBar))
			{
				_sumBarsTimesVol = volume;
				_cumPV = volume * ((High[0] + Low[0] + Close[0]) / 3);
			}
			else
			{
				_sumBarsTimesVol += volume;
				_cumPV += volume * ((High[0] + Low[0] + Close[0]) / 3);
			}

			// In realtime, volume is only the increment since the last tick. Each tick's increment
			// is weighted by that tick's typical price of the forming bar.
			double vwap = _cumPV / _sumBarsTimesVol;

			PlotVWAP[0] = vwap;

			// Resets the bands to the VWAP and records the start bar. The deviation loop below
			// then overwrites the bands from this bar onward.
			if (Bars.IsFirstBarOfSession)
			{
				if (_stdDev1)
				{
					PlotStdP1[0] = vwap;
					PlotStdN1[0] = vwap;
				}

				if (_stdDev2)
				{
					PlotStdP2[0] = vwap;
					PlotStdN2[0] = vwap;
				}

				_vwapStartBar = CurrentBar;
			}

			double nVolSum = 0;

			// Weights each session bar by its full bar volume over the session volume. For the
			// example above: 0.25 * (9 - 10.5)^2 + 0.75 * (11 - 10.5)^2 = 0.75, so the deviation
			// is about 0.866. The bands are then 10.5 ± 0.866 and ± 1.732.
			for (int barsBack = CurrentBar - _vwapStartBar; barsBack >= 0; barsBack--)
			{
				double nNormalTypicalPrice = (High[barsBack] + Low[barsBack] + Close[barsBack]) / 3;
				nVolSum += Volume[barsBack] / _sumBarsTimesVol * (nNormalTypicalPrice - vwap) * (nNormalTypicalPrice - vwap);
			}

			double nStandardDeviation = Math.Sqrt(nVolSum);

			if (_stdDev1)
			{
				PlotStdP1[0] = vwap + nStandardDeviation;
				PlotStdN1[0] = vwap - nStandardDeviation;
			}

			if (_stdDev2)
			{
				PlotStdP2[0] = vwap + (nStandardDeviation * 2);
				PlotStdN2[0] = vwap - (nStandardDeviation * 2);
			}
		}

		/// <summary>
		/// Runs for all three series. The VWAP, the period window and profile creation happen
		/// first, and then the BarsInProgress value decides whether OHLC, volume or delta is
		/// updated.
		/// </summary>
		protected override void OnBarUpdate()
		{
			if (CurrentBar < 0)
				return;

			if (_addVwap)
			{
				// The VWAP uses only the primary series. Historical bars are complete, so their
				// whole volume is added once.
				if (BarsInProgress == 0)
				{
					if (State == State.Historical)
					{
						Cumulvwap(Volume[0], true);
						_vwapLastVolume = Volume[0];
					}
					else
					{
						// A new realtime bar starts with no volume counted, so its first increment
						// is its whole volume so far.
						if (IsFirstTickOfBar)
							_vwapLastVolume = 0;

						// Example: a bar reading 5 contracts, then 8 on the next tick, adds 5 and
						// then 3.
						Cumulvwap(Volume[0] - _vwapLastVolume, false);
						_vwapLastVolume = Volume[0];
					}
				}
			}
			

			// Calculate the current Profile period
			var currentProfileStart = Time[0].Date;
			// The default window runs from midnight to the next midnight. A bar stamped exactly at
			// that next midnight is not later than TimeEnd, so it still belongs to the old
			// profile.
			var currentProfileEnd = currentProfileStart.AddDays(1);

			// Steps 4-hour windows from midnight until one ends at or after the bar. Example: a
			// bar at 09:30 passes the 04:00 and 08:00 ends and stops at 08:00–12:00. A bar at
			// exactly 12:00 also stays in that window.
			if (_rangePeriod == ProfilePeriod.FourHour)
			{
				currentProfileStart = Time[0].Date;
				currentProfileEnd = currentProfileStart.AddHours(4);
				while (currentProfileEnd < Time[0])
				{
					currentProfileStart = currentProfileEnd;
					currentProfileEnd = currentProfileStart.AddHours(4);
				}
			}
			else if (_rangePeriod == ProfilePeriod.Weekly)
			{
				// DayOfWeek counts Sunday as 0, so weeks start at Sunday midnight and end at the
				// last instant before the next Sunday.
				currentProfileStart = Time[0].AddDays((-1) * (int)Time[0].DayOfWeek).Date;
				currentProfileEnd = currentProfileStart.AddDays(7).AddTicks(-1);
			}
			else if (_rangePeriod == ProfilePeriod.Monthly)
			{
				currentProfileStart = new DateTime(Time[0].Year, Time[0].Month, 1);
				// December rolls over into January of the next year. The end is the last instant of
				// the month.
				currentProfileEnd = (currentProfileStart.Month != 12
										? new DateTime(currentProfileStart.Year, currentProfileStart.Month + 1, 1)
										: new DateTime(currentProfileStart.Year + 1, 1, 1).Date).AddTicks(-1);
			}
			else if (_rangePeriod == ProfilePeriod.Yearly)
			{
				// Yearly runs from January 1 to the last instant of December 31.
				currentProfileStart = new DateTime(Time[0].Year, 1, 1);
				currentProfileEnd = new DateTime(currentProfileStart.Year + 1, 1, 1).AddTicks(-1);
			}

			// Add a new profile if we are at the start of a new profiled period. Profiles and
			// buckets change under a lock on the list, which OnRender also holds while it draws.
			lock (_profile)
			if (_profile.Count == 0)
			{
				// The first bar of any series creates the first profile, and its Open is that
				// bar's open. The Profile receives the bucket height in price, not in ticks.
				_profile.Add(new Profile(currentProfileStart, _profileTickSize * TickSize));
				_profile[_profile.Count - 1].TimeEnd = currentProfileEnd;
				_profile[_profile.Count - 1].Open = Open[0];
				_profile[_profile.Count - 1].High = High[0];
				_profile[_profile.Count - 1].Low = Low[0];
				_profile[_profile.Count - 1].Close = Close[0];
				if (_debug)
					Print(string.Format("{0} {1} New Profile - SessionStart {2} - ExpectedEnd {3}", Time[0],
						_rangePeriod, _profile[_profile.Count - 1].Time, _profile[_profile.Count - 1].TimeEnd));
			}
			else if (Time[0] > _profile[_profile.Count - 1].TimeEnd)
			{
				// A new profile starts only when a bar is strictly later than TimeEnd. The window
				// is recomputed from that bar, so periods with no bars leave no empty profiles.
				_profile.Add(new Profile(currentProfileStart, _profileTickSize * TickSize));
				_profile[_profile.Count - 1].TimeEnd = currentProfileEnd;
				_profile[_profile.Count - 1].Open = Open[0];
				_profile[_profile.Count - 1].High = High[0];
				_profile[_profile.Count - 1].Low = Low[0];
				_profile[_profile.Count - 1].Close = Close[0];
				if (_profile.Count > 1)
				{
					// Only the newest profile keeps IsLastProfile, which limits the close marker
					// to it.
					_profile[_profile.Count - 2].IsLastProfile = false;
				}
				if (_debug)
					Print(string.Format("{0} {1} New Profile - SessionStart {2} - ExpectedEnd {3}", Time[0],
						_rangePeriod, _profile[_profile.Count - 1].Time, _profile[_profile.Count - 1].TimeEnd));
			}

			// The primary series only extends the current profile's range and close. The minute
			// and tick series feed volume and delta below.
			lock (_profile)
			if (BarsInProgress == 0)
			{
				// draw OHLC
				if (_profile.Count > 0)
				{
					// High and Low come from primary bars only. UpdateDisplayedVPOCs and the
					// totals box placement rely on these values.
					_profile[_profile.Count - 1].High = Math.Max(_profile[_profile.Count - 1].High, High[0]);
					_profile[_profile.Count - 1].Low = Math.Min(_profile[_profile.Count - 1].Low, Low[0]);
					_profile[_profile.Count - 1].Close = Close[0];
				}
			}
			else
			{
				#region calculate volume profile
				if(_showVolumeBars)
				{
					if(BarsInProgress == 1)
					{
						// Volume before the first profile exists has nowhere to go and is dropped.
						if(_profile.Count == 0)
							return;
						
						// Without tick replay, a historical minute bar carries no price-by-price
						// volume. Its volume is spread evenly over the prices from its low to its
						// high. Example: a range of 1.00 at a 0.25 tick is 5 prices, so a volume of
						// 500 gives 100 per step.
						if (State == State.Historical && IsTickReplays[1] == false)
						{
							// Counts price steps including both ends. For example, a low-to-high
							// range of 1.00 at a 0.25 tick gives 5 steps.
							double totalTickCount = 1d + (High[0] - Low[0])/TickSize;
							double volumePerUpdate = Volume[0]/totalTickCount;
							
							for(double priceSteps = Low[0]; priceSteps <= High[0]; priceSteps += TickSize)
							{
								double baseprice = 0;
								double upperprice = 0;
								GetApproximatePrice(priceSteps, ref baseprice, ref upperprice);
								if (!_profile[_profile.Count - 1].Distribution.ContainsKey(baseprice))
								{
									_profile[_profile.Count - 1].Distribution.Add(baseprice, new VolumeAtPrice());
								}
	
								// With buckets wider than one tick, several steps fall into the
								// same bucket, which then receives several equal shares.
								_profile[_profile.Count - 1].Distribution[baseprice].totalVolume += volumePerUpdate;
								var atPrice = _profile[_profile.Count - 1].Distribution[baseprice].totalVolume;
								_profile[_profile.Count - 1].TestMaxVolume(baseprice, atPrice);
							}
							// The profile total gets the bar's full volume in one call, while the
							// buckets got it in shares. The value area is recomputed after the
							// whole bar is spread.
							_profile[_profile.Count - 1].AddTotalVolume(Volume[0]);
							_profile[_profile.Count - 1].CalculateValueArea(_valueAreaPercentage * .01);

							_lastVolume = Volume[0];
							// The VPOC display flags are refreshed only from this minute-series
							// path. They stay unchanged while the volume profile is turned off.
							UpdateDisplayedVPOCs(_profile.Count - 1);
							return;
						}

						// Realtime data, and historical data with tick replay, arrive tick by
						// tick. Each update adds only the growth of the minute bar's volume, at
						// the bucket of its current close.
						if(IsFirstTickOfBar)
							_lastVolume = 0;
						
						double baseprice2 = 0;
						double upperprice2 = 0;
						GetApproximatePrice(Close[0], ref baseprice2, ref upperprice2);
						if (!_profile[_profile.Count - 1].Distribution.ContainsKey(baseprice2))
						{
							_profile[_profile.Count - 1].Distribution.Add(baseprice2, new VolumeAtPrice());
						}
						_profile[_profile.Count - 1].Distribution[baseprice2].totalVolume += Volume[0] - _lastVolume;

						var atPrice2 = _profile[_profile.Count - 1].Distribution[baseprice2].totalVolume;
						_profile[_profile.Count - 1].TestMaxVolume(baseprice2, atPrice2);
						_profile[_profile.Count - 1].AddTotalVolume(Volume[0] - _lastVolume);
						// The value area is recomputed on every update, so it always reflects the
						// volume so far.
						_profile[_profile.Count - 1].CalculateValueArea(_valueAreaPercentage * .01);

						_lastVolume = Volume[0];
						
						// Skips the VPOC refresh when the bucket key is 0 or below.
						if(baseprice2 > 0)
						{
							UpdateDisplayedVPOCs(_profile.Count - 1);
						}
						return;
					}
				}
				#endregion

				#region DeltaCalculation
				// Historical delta always uses up/down ticks from the tick series, whatever
				// calculation type is chosen, because OnMarketData ignores historical events.
				if (ShowBidAskProfile)
				{
					if (State == State.Historical && BarsInProgress == 2)
					{
						ProcessDelta();
						return;
					}
				}

				// In realtime, the tick series feeds delta only for UpDownTicks; BidAsk is handled
				// in OnMarketData.
				if (ShowBidAskProfile && _calculationType == DeltaCalculationType.UpDownTicks)
				{
					if (State != State.Historical)
					{
						if (BarsInProgress == 2)
						{
							ProcessDelta();
						}
					}
				}
				#endregion
			}
		}

		/// <summary>
		/// Assigns each tick's volume to the ask side when the price rose or stayed the same, and
		/// to the bid side when it fell. This always happens at the bucket of the tick's close, in
		/// the newest profile.
		/// </summary>
		private void ProcessDelta()
		{
			// The first tick of a session only seeds the previous close, so no comparison is made
			// across the session gap.
			if (Bars.IsFirstBarOfSession)
			{
				_prev = Close[0];
				return;
			}

			double baseprice = 0;
			double upperprice = 0;
			GetApproximatePrice(Close[0], ref baseprice, ref upperprice);


			if (_profile.Count > 0)
			{
				// Add price to profile
				if (!_profile[_profile.Count - 1].Distribution.ContainsKey(baseprice))
				{
					_profile[_profile.Count - 1].Distribution.Add(baseprice, new VolumeAtPrice());
				}

				// Tick Up
				if (_prev <= Close[0])
				{
					// An unchanged price counts as an up-tick, so the bid branch below is reached
					// only when the price strictly fell.
					_profile[_profile.Count - 1].Distribution[baseprice].askVolume += (long)Volume[0];
				}
				else if (_prev >= Close[0])
				{
					_profile[_profile.Count - 1].Distribution[baseprice].bidVolume += (long)Volume[0];
				}
			}

			_prev = Close[0];
		}

		/// <summary>
		/// Marks each earlier profile's VPOC for an extended line until a later profile's high-low
		/// range covers that price. Example: a POC at 4012.5 stays shown after a profile ranging
		/// 4000–4010, then is hidden once a later one spans 4005–4020. The profile at index last
		/// keeps false.
		/// </summary>
		private void UpdateDisplayedVPOCs(int last)
		{
			for (int i = 0; i < last; i++)
			{
				_profile[i].DisplayVPOC = true;
				for (int j = i + 1; j < _profile.Count; j++)
				{
					if (_profile[i].MaxVolumePrice <= _profile[j].High)
					{
						if (_profile[i].MaxVolumePrice >= _profile[j].Low)
						{
							_profile[i].DisplayVPOC = false;
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Maps a price to the bucket that contains it. Buckets run from just above bottom up to
		/// top. Example: TickSize 0.25 and 50 ticks give 12.5-point buckets, so 4003 gets top
		/// 4012.5 and bottom 4000. An exact multiple such as 4000 gets top 4000 and bottom 3987.5.
		/// </summary>
		private void GetApproximatePrice(double price, ref double top, ref double bottom)
		{
			double roundTo = _profileTickSize * TickSize;
			if ((price % roundTo) > 0)
			{
				top = Math.Ceiling(price / roundTo) * roundTo;
				bottom = Math.Floor(price / roundTo) * roundTo;
			}
			else
			{
				// With one-tick buckets, each price is its own bucket, so top and bottom are the
				// same. OnRender then pads the row by half a tick on each side.
				if (_profileTickSize > 1)
				{
					top = price;
					bottom = top - roundTo;
				}
				else
				{
					top = price;
					bottom = price;
				}
			}
		}

		/// <summary>
		/// Debug helper that prints one profile's start, end and buckets, from the highest key
		/// down.
		/// </summary>
		private void PrintDistribution(int profileIndx)
		{
			string toPrint = string.Format("Profile - SessionStart {0} - ExpectedEnd {1}",
				_profile[profileIndx].Time,
				_profile[profileIndx].TimeEnd);
			foreach (var distItem in _profile[profileIndx].Distribution.OrderByDescending(dist => dist.Key))
			{
				toPrint += string.Format("\n| {0:c} | bid volume {1} | ask volume {2} | total volume {3} |",
					distItem.Key, distItem.Value.askVolume, distItem.Value.bidVolume, distItem.Value.totalVolume);
			}
			Print(toPrint);
		}

		/// <summary>
		/// Draws each profile whose time span overlaps the panel. It first scans the buckets for
		/// the maxima and deltas, then draws the rows, the value area and POC, the totals boxes and
		/// the close marker. After that it draws VPOC lines across to the right edge from the
		/// snapshot. Brushes and text formats are created per render and disposed at the end.
		/// </summary>
		protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
		{
			base.OnRender(chartControl, chartScale);

			if (ChartControl == null)
				return;

			if (Bars == null)
				return;

			try
			{
				// A failure while drawing the logo is printed and does not stop the profiles from
				// drawing.
				DrawLogo();
			}
			catch (Exception e)
			{
				Print(e.ToString());
			}

			// Half a tick in pixels. It gives one-tick buckets, whose top and bottom are the same
			// price, a visible height.
			float halfTickHeight = chartScale.GetPixelsForDistance(TickSize) / 2f;

			// Volume profile
			var bidBrshDx = _bidColor.ToDxBrush(RenderTarget);
			// One shared semi-transparent fill per side is reused for every histogram row.
			bidBrshDx.Opacity = _histogramOpacity;
			var askBrshDx = _askColor.ToDxBrush(RenderTarget);
			askBrshDx.Opacity = _histogramOpacity;

			var pocBrshDx = _valuesPocColor.ToDxBrush(RenderTarget);
			var txtBrshDx = _orderNumberColor.ToDxBrush(RenderTarget);

			var tpoVAStroke = new Stroke(_valueAreaColor, _tpoValueAreaLineStyle, _tpoValueAreaLineWidth) { RenderTarget = RenderTarget };

			var vaTxtFormat = _vaLabelsFont.ToDirectWriteTextFormat();
			vaTxtFormat.TextAlignment = TextAlignment.Center;
			vaTxtFormat.ParagraphAlignment = ParagraphAlignment.Center;

			TextFormat valuesTxtFormat = null;
			// Rendering works on a snapshot, so a profile added by OnBarUpdate during the loop
			// does not break the enumeration. OnBarUpdate and OnMarketData change the buckets
			// under the same lock, so the profiles are drawn while holding it.
			List<Profile> list;
			lock (_profile)
			{
				list = new List<Profile>(_profile);
			}
			lock (_profile)
			foreach (Profile profile in list)
			{
				int xStart = chartControl.GetXByTime(profile.Time);
				int xEnd = chartControl.GetXByTime(profile.TimeEnd);

				// Profiles entirely off the left or right of the panel are skipped, but they are
				// still counted by the VPOC lines below.
				if (xEnd >= 0 && xStart <= ChartPanel.W)
				{
					double summedBid = 0;
					double summedAsk = 0;
					double maxVolume = 0;
					double maxPrice = 0;
					// Starting at double.MinValue means the first bucket sets the scale for the
					// bid/ask histogram widths.
					double maxDelta = double.MinValue;
					double maxProfileVolume = profile.MaxVolume;
					double highestPrice = profile.High;

					long maxPosDelta = 0;
					long maxNegDelta = 0;

					double maxPosDeltaPrice = 0;
					double maxNegDeltaPrice = 0;

					// First pass over the buckets. It finds the row with the most bid+ask volume,
					// the summed bid and ask, the largest single side, the highest total, the top
					// price, and the prices of the largest positive and negative ask-minus-bid
					// delta.
					foreach (var distItem in profile.Distribution.OrderByDescending(dist => dist.Key))
					{
						if (distItem.Value.bidVolume + distItem.Value.askVolume > maxVolume)
						{
							maxVolume = distItem.Value.bidVolume + distItem.Value.askVolume;
							maxPrice = distItem.Key;
						}

						summedBid += distItem.Value.bidVolume;
						summedAsk += distItem.Value.askVolume;
						// The histogram is scaled by the largest single side, so the longest bid
						// or ask bar fills the available half-width.
						maxDelta = Math.Max(maxDelta, Math.Max(distItem.Value.bidVolume, distItem.Value.askVolume));
						maxProfileVolume = Math.Max(maxProfileVolume, distItem.Value.totalVolume);
						highestPrice = Math.Max(highestPrice, distItem.Key);

						long delta = distItem.Value.askVolume - distItem.Value.bidVolume;
						if (delta > maxPosDelta)
						{
							maxPosDelta = delta;
							maxPosDeltaPrice = distItem.Key;
						}
						if (delta < maxNegDelta)
						{
							maxNegDelta = delta;
							maxNegDeltaPrice = distItem.Key;
						}
					}

					// Splits the profile's width into thirds. Volume bars start at the left, and
					// the bid/ask histogram centers at one and a half thirds. Example: 0 to 300 px
					// gives a center at 150 and rows up to 45 px long on each side.
					float rangeThird = (xEnd - xStart) / 3f;
					float xStartRange = xStart;
					float histogramCenterX = xStart + rangeThird + rangeThird / 2;
					float rangeWidth = rangeThird / 2 - 5;
					float prevYTop = 0;

					// Without volume bars, the bid/ask histogram moves to the middle of the
					// profile.
					if (!(_showVolumeBars))
						histogramCenterX = xStart + (xEnd - xStart) / 2f;

					float priceGridOpacity = 0.06f;

					foreach (var distItem in profile.Distribution.OrderByDescending(dist => dist.Key))
					{
						double maxPrice1 = 0;
						double minPrice1 = 0;
						GetApproximatePrice(distItem.Key, ref maxPrice1, ref minPrice1);

						// Rows run from the bucket's top to its bottom price. Only one-tick
						// buckets, whose two edges are the same, get the half-tick padding.
						float yTop = chartScale.GetYByValue(maxPrice1) - (_profileTickSize == 1 ? halfTickHeight : 0);
						float yBottom = chartScale.GetYByValue(minPrice1) + (_profileTickSize == 1 ? halfTickHeight : 0);

						// Rows are drawn from the highest bucket down, and each top is pulled to
						// the previous row's bottom, so pixel rounding leaves no seams between
						// consecutive rows.
						if (prevYTop > 0)
						{
							if (Math.Abs(yTop - prevYTop) > 0)
								yTop = prevYTop;
						}

						if (_showVolumeBars)
						{
							// The POC row is 20% of the width less 5 px, and other rows scale by
							// their share of it. Example: a 300 px profile gives 59 px for the POC
							// and 29.5 px for a row with half its volume.
							var barWidth = (xEnd - xStartRange - 5)*0.2f*(float)(distItem.Value.totalVolume/maxProfileVolume);
							var r = new RectangleF(xStartRange + 5, yTop, barWidth, yBottom - yTop);

							// With PercentageSchema and a POC of 1000, the thresholds are 900, 700
							// and 500. A row of 750 therefore gets the third color and a row of
							// 400 the fifth. The POC row is matched by exact volume equality.
							Brush rangeColor = null;

							if (_volumePlotStyle == VolumeProfilePlotStyles.ValueArea)
								rangeColor =
									distItem.Value.totalVolume == maxProfileVolume ? _highestVolumeColor :
									(distItem.Key >= profile.ValueAreaLow && distItem.Key <= profile.ValueAreaHigh) ? _secondVolumeRangeColor : _fifthVolumeRangeColor;
							else
								rangeColor =
									distItem.Value.totalVolume == maxProfileVolume ? _highestVolumeColor :
									distItem.Value.totalVolume >= maxProfileVolume * (_secondVolumeRangePercent * .01) ?
										_secondVolumeRangeColor :
									distItem.Value.totalVolume >= maxProfileVolume * (_thirdVolumeRangePercent * .01) ?
										_thirdVolumeRangeColor :
									distItem.Value.totalVolume >= maxProfileVolume * (_fourthVolumeRangePercent * .01) ? 
									_fourthVolumeRangeColor : _fifthVolumeRangeColor;

							// Each row converts its chosen color to a new device brush and
							// disposes it after the fill and the faint outline.
							var rangeColorDx = rangeColor.ToDxBrush(RenderTarget);
							rangeColorDx.Opacity = _volumeOpacity;
							RenderTarget.FillRectangle(r, rangeColorDx);
							rangeColorDx.Opacity = priceGridOpacity;
							RenderTarget.DrawRectangle(r, rangeColorDx);
							rangeColorDx.Dispose();
						}

						if (ShowBidAskProfile)
						{
							// Histogram
							if (_displayMode == Display.Histogram)
							{
								// Volume Bid
								var bidWidth = (rangeThird/2 - 5)*(float) (distItem.Value.bidVolume/maxDelta);
								// The bid bar grows left from the center and the ask bar grows
								// right, each as a share of the largest single side. Example: a
								// bid of half that value draws 22.5 of the 45 px.
								var r = new RectangleF(histogramCenterX - bidWidth, yTop, bidWidth, yBottom - yTop);
								RenderTarget.FillRectangle(r, bidBrshDx);

								var bidStrokeBrush = _bidColor.ToDxBrush(RenderTarget);
								bidStrokeBrush.Opacity = priceGridOpacity;
								RenderTarget.DrawRectangle(r, bidStrokeBrush);
								bidStrokeBrush.Dispose();

								// Volume ask
								var askWidth = (rangeThird/2 - 5)*(float) (distItem.Value.askVolume/maxDelta);
								r = new RectangleF(histogramCenterX, yTop, askWidth, yBottom - yTop);
								RenderTarget.FillRectangle(r, askBrshDx);

								var askStrokeBrush = _askColor.ToDxBrush(RenderTarget);
								askStrokeBrush.Opacity = priceGridOpacity;
								RenderTarget.DrawRectangle(r, askStrokeBrush);
								askStrokeBrush.Dispose();
							}
							// Values
							else if (_displayMode == Display.Values)
							{
								// The Values boxes take the profile's direction color: positive
								// when the close is at or above the open.
								Brush barBrush = profile.Open <= profile.Close ? _positiveBarColor : _negativeBarColor;

								var backBrushDx = barBrush.ToDxBrush(RenderTarget);
								var r = new RectangleF(histogramCenterX - rangeWidth, yTop, rangeWidth*2, yBottom - yTop);

								// The row with the most bid+ask volume gets the POC fill. Its
								// upper edge equals its key, so it can be compared directly with
								// maxPrice.
								if (BarsArray[0].Instrument.MasterInstrument.Compare(maxPrice1, maxPrice) == 0)
								{
									RenderTarget.DrawRectangle(r, backBrushDx, _outlineWidth);
									RenderTarget.FillRectangle(r, pocBrshDx);
								}
								else if (BarsArray[0].Instrument.MasterInstrument.Compare(maxPrice1, Math.Min(profile.Open, profile.Close)) >= 0)
								{
									// Rows that overlap the profile's open-to-close body get a
									// gradient from the chart background to the direction color.
									// The casts require both to be solid color brushes.
									if (BarsArray[0].Instrument.MasterInstrument.Compare(minPrice1, Math.Max(profile.Open, profile.Close)) <= 0)
									{
										RenderTarget.DrawRectangle(r, backBrushDx, _outlineWidth);
										var blend = new System.Windows.Media.LinearGradientBrush(((System.Windows.Media.SolidColorBrush)chartControl.Background).Color,
											((System.Windows.Media.SolidColorBrush)barBrush).Color, new Point(histogramCenterX - rangeWidth, yBottom),
											new Point(histogramCenterX + rangeWidth, yBottom));
										var blendDx = blend.ToDxBrush(RenderTarget);
										RenderTarget.FillRectangle(r, blendDx);
										blendDx.Dispose();
									}
								}

								// The text format is built once per render, sized to the first
								// drawn row's pixel height, and reused for every row and profile.
								if (valuesTxtFormat == null)
								{
									var txtfont = new SimpleFont(_orderNumberFont.FamilySerialize, Math.Abs(yBottom - yTop));
									valuesTxtFormat = txtfont.ToDirectWriteTextFormat();
									valuesTxtFormat.TextAlignment = TextAlignment.Center;
									valuesTxtFormat.ParagraphAlignment = ParagraphAlignment.Center;
								}

								var txtLeft = new SharpDX.RectangleF((histogramCenterX - rangeWidth),
									yTop, rangeWidth, yBottom - yTop);
								// Bid goes in the left half and ask in the right. In lots, the
								// long volume divided by the int lot size truncates; for example,
								// 149 with a lot of 75 shows 1.
								RenderTarget.DrawText(_showInLots
										? (distItem.Value.bidVolume/_lotSize).ToString()
										: distItem.Value.bidVolume.ToString(),
									valuesTxtFormat, txtLeft, txtBrshDx);

								var txtRight = new SharpDX.RectangleF(histogramCenterX,
									yTop, rangeWidth, yBottom - yTop);
								RenderTarget.DrawText(
									_showInLots
										? (distItem.Value.askVolume/_lotSize).ToString()
										: distItem.Value.askVolume.ToString(),
									valuesTxtFormat, txtRight,
									txtBrshDx);
								backBrushDx.Dispose();
							}
						}
						prevYTop = yBottom;
					}

					#region Value Area and Point Of Control
					if (_valueArea)
					{
						// Draw top/bottom lines
						int yPriceTop = chartScale.GetYByValue(profile.ValueAreaHigh);
						int yPriceBottom = chartScale.GetYByValue(profile.ValueAreaLow);
						var x = new Vector2(xStart, yPriceTop);
						var x1 = new Vector2(xStart, yPriceBottom);
						// A vertical line at the profile's left edge spans from VA High down to VA
						// Low.
						RenderTarget.DrawLine(x, x1, tpoVAStroke.BrushDX, tpoVAStroke.Width, tpoVAStroke.StrokeStyle);

						var brush = _valueAreaColor.ToDxBrush(RenderTarget);
						string text = string.Format("VA High: {0}",
							Instrument.MasterInstrument.FormatPrice(profile.ValueAreaHigh, true));
						var vaText = new SharpDX.DirectWrite.TextLayout(NinjaTrader.Core.Globals.DirectWriteFactory, text,
							vaTxtFormat, ChartPanel.W, ChartPanel.H);
						var txtWidth = vaText.Metrics.Width;
						var txtHeight = vaText.Metrics.Height;

						// The VA labels are placed right-aligned just left of the profile start
						// and centered vertically on their line.
						var txt = new SharpDX.RectangleF(xStart - 5 - txtWidth, yPriceTop - (txtHeight/2), txtWidth,
							txtHeight);
						RenderTarget.DrawText(text, vaTxtFormat, txt, brush);
						vaText.Dispose();

						string text1 = string.Format("VA Low: {0}",
							Instrument.MasterInstrument.FormatPrice(profile.ValueAreaLow, true));
						var vaText1 = new SharpDX.DirectWrite.TextLayout(NinjaTrader.Core.Globals.DirectWriteFactory,
							text1, vaTxtFormat, ChartPanel.W, ChartPanel.H);
						var txtWidth1 = vaText1.Metrics.Width;
						var txtHeight1 = vaText1.Metrics.Height;

						var txt1 = new SharpDX.RectangleF(xStart - 5 - txtWidth1, yPriceBottom - (txtHeight1/2), txtWidth1,
							txtHeight1);
						RenderTarget.DrawText(text1, vaTxtFormat, txt1, brush);
						vaText1.Dispose();


						var tpoVpTxtFormat = _pocLabelsFont.ToDirectWriteTextFormat();
						tpoVpTxtFormat.TextAlignment = TextAlignment.Center;
						tpoVpTxtFormat.ParagraphAlignment = ParagraphAlignment.Center;

						// Draw VPOC
						int yPriceVPOC = chartScale.GetYByValue(profile.MaxVolumePrice);
						string text2 = string.Format("VPOC: {0}", Instrument.MasterInstrument.FormatPrice(profile.MaxVolumePrice, true));
						var vaText2 = new SharpDX.DirectWrite.TextLayout(NinjaTrader.Core.Globals.DirectWriteFactory, text2,
							tpoVpTxtFormat, ChartPanel.W, ChartPanel.H);
						var txtWidth2 = vaText2.Metrics.Width;
						var txtHeight2 = vaText2.Metrics.Height;
						var txt2 = new SharpDX.RectangleF(xStart - 6 - txtWidth2, yPriceVPOC - (txtHeight2 / 2), txtWidth2,
							txtHeight2);
						using (var bdash = _pocLabelsColor.ToDxBrush(RenderTarget))
							RenderTarget.DrawText(text2, tpoVpTxtFormat, txt2, bdash);
						// The POC marker is at least 6 px wide, and wider for thicker value-area
						// lines.
						var pocPointSize = Math.Max(tpoVAStroke.Width*2, 6);
						var vpocPointV = new RectangleF(xStart - pocPointSize/2, yPriceVPOC, pocPointSize, 6);
						using (var bdash = _highestVolumeColor.ToDxBrush(RenderTarget))
							RenderTarget.FillRectangle(vpocPointV, bdash);
						RenderTarget.DrawRectangle(vpocPointV, brush);

						vaText2.Dispose();
						tpoVpTxtFormat.Dispose();
						brush.Dispose();
					}

					#endregion

					#region Print Volume
					if (ShowBidAskProfile)
					{
						// Delta is ask minus bid, so a positive number means more volume counted
						// on the ask side.
						double totalToPrint = summedBid + summedAsk;
						double deltaToPrint = summedAsk - summedBid;
						// The total and net delta divide as doubles and may show fractions. The
						// max deltas are longs and truncate toward zero; for example, -149 with a
						// lot of 75 gives -1.
						if (_showInLots)
						{
							totalToPrint = (totalToPrint/_lotSize);
							deltaToPrint = (deltaToPrint/_lotSize);
							maxPosDelta = maxPosDelta/_lotSize;
							maxNegDelta = maxNegDelta/_lotSize;
						}

						var txtFormat1 = _totalNumbersFont.ToDirectWriteTextFormat();
						txtFormat1.TextAlignment = TextAlignment.Center;
						txtFormat1.ParagraphAlignment = ParagraphAlignment.Center;
						var totalLayout = new SharpDX.DirectWrite.TextLayout(NinjaTrader.Core.Globals.DirectWriteFactory,
							totalToPrint.ToString(), txtFormat1, ChartPanel.W, ChartPanel.H);
						var txtHeight = totalLayout.Metrics.Height + 10;
						// The anchor is the middle of the bucket above the highest price, so the
						// boxes clear both the price range and the top row.
						var yPos = ((chartScale.GetYByValue(highestPrice) +
									chartScale.GetYByValue(highestPrice + _profileTickSize*TickSize))/2);
						var deltaRectX = histogramCenterX - (rangeWidth*2);
						// Four boxes are stacked upward from the anchor. From top to bottom they
						// are the total, the largest negative delta, the largest positive delta,
						// and the net delta nearest the profile.
						var deltaRectY = yPos - _totalNumbersShift - 4*txtHeight;
						var deltaRectYPercent = yPos - _totalNumbersShift - 3*txtHeight;
						float deltaRectW = (rangeWidth*3);

						Brush borderSummed;
						// The border is positive only when the profile rose and the delta is
						// positive, and negative only when both fell. Any disagreement, or zero,
						// is neutral.
						if (profile.Open < profile.Close && deltaToPrint > 0)
							borderSummed = _positiveBarColor;
						else if (profile.Open > profile.Close && deltaToPrint < 0)
							borderSummed = _negativeBarColor;
						else
							borderSummed = _neutralBarColor;

						var deltaBrushDx = borderSummed.ToDxBrush(RenderTarget);
						var positiveBrushDx = _positiveBarColor.ToDxBrush(RenderTarget);
						var negativeBrushDx = _negativeBarColor.ToDxBrush(RenderTarget);
						var whiteBrushDx = Brushes.White.ToDxBrush(RenderTarget);

						SharpDX.RectangleF rect = new SharpDX.RectangleF(deltaRectX, deltaRectY, deltaRectW, txtHeight);
						RenderTarget.DrawRectangle(rect, deltaBrushDx, _outlineWidth);
						RenderTarget.DrawText(totalToPrint.ToString(), txtFormat1, rect,
							deltaBrushDx);
						SharpDX.RectangleF rect1 = new SharpDX.RectangleF(deltaRectX, deltaRectYPercent, deltaRectW,
							txtHeight);
						RenderTarget.FillRectangle(rect1, negativeBrushDx);
						RenderTarget.DrawRectangle(rect1, deltaBrushDx, _outlineWidth);
						RenderTarget.DrawText("Max Î” = " + maxNegDelta, txtFormat1, rect1,
							whiteBrushDx);

						SharpDX.RectangleF rect2 = new SharpDX.RectangleF(deltaRectX, deltaRectYPercent + txtHeight, deltaRectW,
							txtHeight);
						RenderTarget.FillRectangle(rect2, positiveBrushDx);
						RenderTarget.DrawRectangle(rect2, deltaBrushDx, _outlineWidth);
						RenderTarget.DrawText("Max Î” = " + maxPosDelta, txtFormat1, rect2,
							whiteBrushDx);

						SharpDX.RectangleF rect3 = new SharpDX.RectangleF(deltaRectX, deltaRectYPercent + (txtHeight*2), deltaRectW,
							txtHeight);
						RenderTarget.FillRectangle(rect3, deltaBrushDx);
						RenderTarget.DrawRectangle(rect3, deltaBrushDx, _outlineWidth);
						RenderTarget.DrawText("Î” = " + deltaToPrint.ToString(), txtFormat1, rect3,
							whiteBrushDx);


						// Delta bar max
						if (_showDeltaMarker)
						{
							// Small squares at the profile's right edge mark the buckets with the
							// largest positive and negative delta.
							var maxDeltaY = chartScale.GetYByValue(maxPosDeltaPrice);
							RectangleF maxDeltaRect = new RectangleF(xEnd - 10, maxDeltaY - 4, 8, 8);
							RenderTarget.FillRectangle(maxDeltaRect, positiveBrushDx);
							RenderTarget.DrawRectangle(maxDeltaRect, whiteBrushDx, 2);

							var maxNegDeltaY = chartScale.GetYByValue(maxNegDeltaPrice);
							RectangleF maxNegDeltaRect = new RectangleF(xEnd - 10, maxNegDeltaY - 4, 8, 8);
							RenderTarget.FillRectangle(maxNegDeltaRect, negativeBrushDx);
							RenderTarget.DrawRectangle(maxNegDeltaRect, whiteBrushDx, 2);
						}

						deltaBrushDx.Dispose();
						positiveBrushDx.Dispose();
						negativeBrushDx.Dispose();
						whiteBrushDx.Dispose();
						txtFormat1.Dispose();
						totalLayout.Dispose();
					}
					#endregion


					#region Close marker
					if (_showClosePriceMarker)
					{
						// Only the newest profile has its close drawn, as a line from its start to
						// the right edge of the panel.
						if (profile.IsLastProfile)
						{
							int yClose = chartScale.GetYByValue(profile.Close);
							var x = new Vector2(xStart, yClose);
							var x1 = new Vector2(ChartPanel.W, yClose);
							var markerStroke = new Stroke(_closePriceMarkerColor, DashStyleHelper.Solid, 1) { RenderTarget = RenderTarget };
							RenderTarget.DrawLine(x, x1, markerStroke.BrushDX, markerStroke.Width, markerStroke.StrokeStyle);
						}
					}
					#endregion

				}
				
			}

			#region VPOC lines
			// Drawn from the snapshot outside the lock, after all profiles, so these lines run
			// over them. Only flagged earlier profiles whose POC is vertically inside the panel
			// get a line.
			if (_tpoVPOC)
			{
				var stroke = new Stroke(_tpoVPOCColor, _tpoVPOCLineStyle, _tpoVPOCLineWidth) { RenderTarget = RenderTarget };

				var txtFormat = _vPocLabelsFont.ToDirectWriteTextFormat();
				txtFormat.TextAlignment = TextAlignment.Center;
				txtFormat.ParagraphAlignment = ParagraphAlignment.Center;

				foreach (Profile profile in list)
				{
					if (profile.DisplayVPOC)
					{
						// Max volume
						float yPriceMaxVolume = chartScale.GetYByValue(profile.MaxVolumePrice);
						if (!(yPriceMaxVolume < 0) && !(yPriceMaxVolume > ChartPanel.H))
						{
							// The line starts at the profile's end, clamped to the left edge when
							// that end is off screen, and runs to the right edge.
							float x = chartControl.GetXByTime(profile.TimeEnd);
							if (x < 0)
								x = 0;
							var xy = new Vector2(x, yPriceMaxVolume);
							var xy1 = new Vector2(ChartPanel.W, yPriceMaxVolume);
							RenderTarget.DrawLine(xy, xy1, stroke.BrushDX, stroke.Width, stroke.StrokeStyle);
							var text = string.Format("{0} {1}", profile.MaxVolumePrice,
								profile.Time.ToShortDateString());

							var labelLayout = new SharpDX.DirectWrite.TextLayout(NinjaTrader.Core.Globals.DirectWriteFactory, text,
								txtFormat, ChartPanel.W, ChartPanel.H);
							var txt = new SharpDX.RectangleF(ChartPanel.W - labelLayout.Metrics.Width,
								yPriceMaxVolume - labelLayout.Metrics.Height - 2,
								labelLayout.Metrics.Width, labelLayout.Metrics.Height);
							// The label sits right-aligned above the line. It is drawn only when
							// it fits between the line start and the right edge with 5 px to
							// spare.
							if (x + labelLayout.Metrics.Width + 5 < ChartPanel.W)
								RenderTarget.DrawText(text, txtFormat, txt, stroke.BrushDX);

							labelLayout.Dispose();
						}
					}
				}

				txtFormat.Dispose();
			}
			#endregion

			// The device brushes and text formats made at the start of this render are released
			// here.
			bidBrshDx.Dispose();
			askBrshDx.Dispose();
			pocBrshDx.Dispose();
			txtBrshDx.Dispose();

			if (valuesTxtFormat != null)
				valuesTxtFormat.Dispose();

			vaTxtFormat.Dispose();
		}

		#endregion

		#region Indicator helper methods

		private void DisposeBitmaps()
		{
			if (bmpLogo != null)
				bmpLogo.Dispose();

			if (bmpSponsor != null)
				bmpSponsor.Dispose();
		}

		/// <summary>
		/// Both bitmaps are released before the sponsor image is loaded again for the new render
		/// target. A load failure is logged and leaves the text fallback in DrawLogo.
		/// </summary>
		private void LoadSponsorBitmap()
		{
			try
			{
				DisposeBitmaps();
				bmpSponsor = LoadBitmap("resources", "sponsor.png");
			}
			catch (Exception e)
			{
				NinjaScript.Log(e.ToString(), LogLevel.Error);
			}
		}

		/// <summary>
		/// Looks first for a file under the user data folder, then for an embedded resource whose
		/// name ends with the file name. It decodes the image through WIC into a bitmap for the
		/// current render target, or returns null.
		/// </summary>
		private Bitmap LoadBitmap(string folder, string fileName)
		{
			string path = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, folder, fileName);
			Stream stream = null;

			if (File.Exists(path))
			{
				stream = new SharpDX.IO.NativeFileStream(path, SharpDX.IO.NativeFileMode.Open, SharpDX.IO.NativeFileAccess.Read, SharpDX.IO.NativeFileShare.Read);
			}
			else
			{
				try
				{
					Assembly assembly = Assembly.GetExecutingAssembly();
					string[] resourceNames = assembly.GetManifestResourceNames();
					string resourceName = "";
					// Single throws when no resource name or more than one matches. The catch
					// below turns that into a null result.
					if (resourceNames.Length != 0)
						resourceName = resourceNames.Single(name => name.EndsWith(fileName, StringComparison.InvariantCultureIgnoreCase));

					if (string.IsNullOrEmpty(resourceName))
						return null;

					stream = assembly.GetManifestResourceStream(resourceName);
				}
				catch (Exception)
				{
					return null;
				}
			}

			SharpDX.WIC.BitmapDecoder decoder = null;
			SharpDX.WIC.FormatConverter converter = null;
			SharpDX.WIC.BitmapFrameDecode frame = null;
			try
			{
				decoder = new SharpDX.WIC.BitmapDecoder(NinjaTrader.Core.Globals.WicImagingFactory, stream, SharpDX.WIC.DecodeOptions.CacheOnDemand);
				frame = decoder.GetFrame(0);
				converter = new SharpDX.WIC.FormatConverter(NinjaTrader.Core.Globals.WicImagingFactory);
				converter.Initialize(frame, SharpDX.WIC.PixelFormat.Format32bppPRGBA);

				// A missing or disposed render target gives null rather than a bitmap.
				if (RenderTarget != null && !RenderTarget.IsDisposed)
					return Bitmap.FromWicBitmap(RenderTarget, converter);
			}
			catch (Exception e)
			{
				NinjaScript.Log(e.ToString(), LogLevel.Error);
			}
			finally
			{
				// The decoder, converter, frame and stream are released whether decoding succeeds
				// or fails.
				if (decoder != null)
					decoder.Dispose();
				if (converter != null)
					converter.Dispose();
				if (frame != null)
					frame.Dispose();
				if (stream != null)
					stream.Dispose();
			}

			return null;
		}

		/// <summary>
		/// Writes the text near the top right and bottom right corners of the panel, offset 34 px
		/// from each edge.
		/// </summary>
		private void DrawWatermarkText()
		{
			var font = new SimpleFont("Courier New", 12);
			TextFormat textFormat = font.ToDirectWriteTextFormat();
			try
			{
				int top = ChartPanel.Y;
				int left = ChartPanel.X;
				float width = ChartPanel.W;
				float height = ChartPanel.H;

				using (var topLayout = new SharpDX.DirectWrite.TextLayout(NinjaTrader.Core.Globals.DirectWriteFactory, "PrinoNor", textFormat, ChartPanel.W, ChartPanel.H))
				{
					float textWidth = topLayout.Metrics.Width;
					var rect = new SharpDX.RectangleF(left + width - textWidth - 20f, top + 34, textWidth + 10f, topLayout.Metrics.Height);
					RenderTarget.DrawText("PrinoNor", font.ToDirectWriteTextFormat(), rect, Brushes.Goldenrod.ToDxBrush(RenderTarget));
				}

				using (var bottomLayout = new SharpDX.DirectWrite.TextLayout(NinjaTrader.Core.Globals.DirectWriteFactory, "PrinoNor", textFormat, ChartPanel.W, ChartPanel.H))
				{
					float textWidth = bottomLayout.Metrics.Width;
					var rect = new SharpDX.RectangleF(left + width - textWidth - 20f, top + height - 34f, textWidth + 10f, bottomLayout.Metrics.Height);
					RenderTarget.DrawText("PrinoNor", font.ToDirectWriteTextFormat(), rect, Brushes.Goldenrod.ToDxBrush(RenderTarget));
				}
			}
			catch (Exception)
			{
				Print("An Error has Occurred while drawing the watermark text");
			}
			finally
			{
				textFormat.Dispose();
			}
		}

		/// <summary>
		/// Draws the top logo and the bottom sponsor image at the right of the panel, with
		/// "PrinoNor" text in place of any bitmap that is not loaded.
		/// </summary>
		private void DrawLogo()
		{
			try
			{
				var top = ChartPanel.Y;
				var right = ChartPanel.X + ChartPanel.W;

				// The logo area is 141 by 45 px, placed 50 px in from the right edge and 10 px
				// below the top.
				SharpDX.RectangleF rect =
					new SharpDX.RectangleF(right - LogoWidth - 50, top + (10), LogoWidth, LogoHeight);

				BitmapInterpolationMode bitmapInterpolationMode = BitmapInterpolationMode.Linear;
				const float opacity = 1.0f;

				if (bmpLogo != null)
				{
					RenderTarget.DrawBitmap(bmpLogo, rect, opacity, bitmapInterpolationMode);
				}
				else
				{
					var rect1 = new SharpDX.RectangleF(right - (150 + 20), top + (34), 150, 30);

					var logoFont = new SimpleFont("Courier New", 12);
					using (var logoTxtFormat = logoFont.ToDirectWriteTextFormat())
					using (var logoBrush = Brushes.Goldenrod.ToDxBrush(RenderTarget))
						RenderTarget.DrawText("PrinoNor", logoTxtFormat, rect1, logoBrush);
				}

				var bottom = ChartPanel.Y + ChartPanel.H;


				if (bmpSponsor != null)
				{
					int spWidth = 112; // The width of the image
					int spHeight = 20; // The height of the image;

					SharpDX.RectangleF rectS =
						new SharpDX.RectangleF(right - spWidth - 25, bottom - spHeight - 5, spWidth, spHeight);

					RenderTarget.DrawBitmap(bmpSponsor, rectS, opacity, bitmapInterpolationMode);
				}
				else
				{
					var rect1 = new SharpDX.RectangleF(right - (150 + 20), bottom - (34), 150, 30);

					var logoFont = new SimpleFont("Courier New", 12);
					using (var logoTxtFormat = logoFont.ToDirectWriteTextFormat())
					using (var logoBrush = Brushes.Goldenrod.ToDxBrush(RenderTarget))
						RenderTarget.DrawText("PrinoNor", logoTxtFormat, rect1, logoBrush);
				}
			}
			catch (Exception)
			{
				Print("An Error has Occurred, Use Default Watermark Instead");
			}
		}

		private System.Windows.Media.Color FindContrastColor(System.Windows.Media.Color color)
		{
			byte nDiff = 0;

			// Weighted brightness in the range 0 to 1. For example, pure white gives 1.0 and pure
			// black gives 0.
			double luma = (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255;

			if (luma > 0.5)
				nDiff = 0; // bright colors - black font
			else
				nDiff = 255; // dark colors - white font

			return System.Windows.Media.Color.FromArgb(nDiff, nDiff, nDiff, 0);

		}
		#endregion

		#region Properties

		/// <summary>
		/// Bucket height in ticks. At least 1 is required, because GetApproximatePrice divides by
		/// it.
		/// </summary>
		[Range(1, int.MaxValue), Display(GroupName = "General", Name = "Profile Tick Size", Order = 2)]
		public int _ProfileTickSize
		{
			get { return _profileTickSize; }
			set { _profileTickSize = value; }
		}

		[Display(GroupName = "General", Name = "Profile Period", Order = 3)]
		public ProfilePeriod _RangePeriod
		{
			get { return _rangePeriod; }
			set { _rangePeriod = value; }
		}

		[Display(GroupName = "General", Name = "Show Price Bars", Order = 5)]
		public bool _ShowPriceBars
		{
			get { return _showPriceBars; }
			set { _showPriceBars = value; }
		}

		[Display(GroupName = "General", Name = "Close Price Marker Line", Order = 8)]
		public bool _ShowClosePriceMarker
		{
			get { return _showClosePriceMarker; }
			set { _showClosePriceMarker = value; }
		}

		[XmlIgnore, Display(GroupName = "General", Name = "Close Price Marker Color", Order = 9)]
		public Brush _ClosePriceMarkerColor
		{
			get { return _closePriceMarkerColor; }
			set { _closePriceMarkerColor = value; }
		}

		/// <summary>
		/// The brush property is XmlIgnore, so this hidden string property saves and restores it
		/// through Serialize. Every color property below uses the same pair.
		/// </summary>
		[Browsable(false)]
		public string ShowPriceMarkerColorSerialize
		{
			get { return Serialize.BrushToString(_closePriceMarkerColor); }
			set { _closePriceMarkerColor = Serialize.StringToBrush(value); }
		}

		[Browsable(false)]
		[Display(GroupName = "General", Name = "Debug Info", Order = 50)]
		public bool _debug_info
		{
			get { return _debug; }
			set { _debug = value; }
		}

		#endregion

		#region Bid/Ask Profile

		[Display(GroupName = "Bid/Ask Profile", Name = "Show Bid/Ask Profile", Order = 0)]
		public bool ShowBidAskProfile
		{
			get { return _showBidAskProfile; }
			set { _showBidAskProfile = value; }
		}

		[Display(GroupName = "Bid/Ask Profile", Name = "Show Delta Marker", Order = 1)]
		public bool _ShowDeltaMarker
		{
			get { return _showDeltaMarker; }
			set { _showDeltaMarker = value; }
		}

		[Display(GroupName = "Bid/Ask Profile", Name = "Calculation Type", Order = 2)]
		public DeltaCalculationType _CalculationType
		{
			get { return _calculationType; }
			set { _calculationType = value; }
		}

		[Display(GroupName = "Bid/Ask Profile", Name = "Display Style", Order = 4)]
		public Display _DisplayMode
		{
			get { return _displayMode; }
			set { _displayMode = value; }
		}

		[Display(GroupName = "Bid/Ask Profile", Name = "Show in Lots", Order = 6)]
		public bool _ShowInLots
		{
			get { return _showInLots; }
			set { _showInLots = value; }
		}

		/// <summary>
		/// Kept at 1 or more because the Show in Lots mode divides by it.
		/// </summary>
		[Range(1, int.MaxValue), Display(GroupName = "Bid/Ask Profile", Name = "Lot Size", Order = 7)]
		public int _LotSize
		{
			get { return _lotSize; }
			set { _lotSize = value; }
		}

		[XmlIgnore, Display(GroupName = "Bid/Ask Profile", Name = "Histogram Bid Color", Order = 9)]
		public Brush _BidColor
		{
			get { return _bidColor; }
			set { _bidColor = value; }
		}

		[Browsable(false)]
		public string BidColorSerialize
		{
			get { return Serialize.BrushToString(_bidColor); }
			set { _bidColor = Serialize.StringToBrush(value); }
		}

		[XmlIgnore, Display(GroupName = "Bid/Ask Profile", Name = "Histogram Ask Color", Order = 10)]
		public Brush _AskColor
		{
			get { return _askColor; }
			set { _askColor = value; }
		}

		[Browsable(false)]
		public string AskColorSerialize
		{
			get { return Serialize.BrushToString(_askColor); }
			set { _askColor = Serialize.StringToBrush(value); }
		}

		[Display(GroupName = "Bid/Ask Profile", Name = "Histogram Opacity", Order = 60)]
		public float _HistorgamOpacity
		{
			get { return _histogramOpacity; }
			set { _histogramOpacity = value; }
		}

		#endregion

		#region Values
		[Display(GroupName = "Values", Name = "Values Font", Order = 1)]
		public SimpleFont _OrderNumberFont
		{
			get { return _orderNumberFont; }
			set { _orderNumberFont = value; }
		}

		[Display(GroupName = "Values", Name = "Values Color", Order = 2)]
		[XmlIgnore]
		public Brush _OrderNumberColor
		{
			get { return _orderNumberColor; }
			set { _orderNumberColor = value; }
		}

		[Browsable(false)]
		public string OrderNumberColorSerialize
		{
			get { return Serialize.BrushToString(_orderNumberColor); }
			set { _orderNumberColor = Serialize.StringToBrush(value); }
		}

		[Display(GroupName = "Values", Name = "Values POC Color", Order = 3)]
		[XmlIgnore]
		public Brush _ValuesPocColor
		{
			get { return _valuesPocColor; }
			set { _valuesPocColor = value; }
		}

		[Browsable(false)]
		public string POCColorSerialize
		{
			get { return Serialize.BrushToString(_valuesPocColor); }
			set { _valuesPocColor = Serialize.StringToBrush(value); }
		}

		[XmlIgnore]
		[Display(GroupName = "Values", Name = "Values Positive Bar Color", Order = 4)]
		public Brush _PositiveBarColor
		{
			get { return _positiveBarColor; }
			set { _positiveBarColor = value; }
		}

		[Browsable(false)]
		public string PositiveBarColorSerialize
		{
			get { return Serialize.BrushToString(_positiveBarColor); }
			set { _positiveBarColor = Serialize.StringToBrush(value); }
		}

		[Display(GroupName = "Values", Name = "Values Negative Bar Color", Order = 5)]
		[XmlIgnore]
		public Brush _NegativeBarColor
		{
			get { return _negativeBarColor; }
			set { _negativeBarColor = value; }
		}

		[Browsable(false)]
		public string NegativeBarColorSerialize
		{
			get { return Serialize.BrushToString(_negativeBarColor); }
			set { _negativeBarColor = Serialize.StringToBrush(value); }
		}

		[XmlIgnore]
		[Display(GroupName = "Values", Name = "Values Neutral Bar Color", Order = 6)]
		public Brush _NeutralBarColor
		{
			get { return _neutralBarColor; }
			set { _neutralBarColor = value; }
		}

		[Browsable(false)]
		public string NeutralBarColorSerialize
		{
			get { return Serialize.BrushToString(_neutralBarColor); }
			set { _neutralBarColor = Serialize.StringToBrush(value); }
		}

		[Range(0, int.MaxValue), Display(GroupName = "Values", Name = "Outline Width", Order = 7)]
		public int _OutlineWidth
		{
			get { return _outlineWidth; }
			// Negative widths are raised to 0 here as well as by the Range attribute.
			set { _outlineWidth = Math.Max(0, value); }
		}

		[Range(0, int.MaxValue), Display(GroupName = "Values", Name = "Total Numbers Box Shift", Order = 8)]
		public int _TotalNumbersShift
		{
			get { return _totalNumbersShift; }
			set { _totalNumbersShift = value; }
		}

		[Display(GroupName = "Values", Name = "Total Numbers Font", Order = 9)]
		public SimpleFont _TotalNumbersFont
		{
			get { return _totalNumbersFont; }
			set { _totalNumbersFont = value; }
		}
		#endregion

		#region Volume Profile
		[Display(GroupName = "Volume Profile", Name = "Show Volume Profile", Order = 0)]
		public bool _ShowVolumeBars
		{
			get { return _showVolumeBars; }
			set { _showVolumeBars = value; }
		}

		[Display(GroupName = "Volume Profile", Name = "Plot Style", Order = 1)]
		public VolumeProfilePlotStyles VolumeProfilePlotStyle
		{
			get { return _volumePlotStyle; }
			set { _volumePlotStyle = value; }
		}

		/// <summary>
		/// At 0 the value area is only the POC bucket. At 100 it spreads until a gap or the edge of
		/// the distribution stops CalculateValueArea.
		/// </summary>
		[Range(0, 100)]
		[Display(GroupName = "Volume Profile", Name = "Value Area Percentage", Order = 2)]
		public double VolumeValueAreaPercentage
		{
			get { return _valueAreaPercentage; }
			set { _valueAreaPercentage = value; }
		}

		[Display(GroupName = "Volume Profile", Name = "Show Value Area", Order = 3)]
		public bool _ValueArea
		{
			get { return _valueArea; }
			set { _valueArea = value; }
		}

		[XmlIgnore]
		[Display(GroupName = "Volume Profile", Name = "Value Area Color", Order = 4)]
		public Brush _ValueAreaColor
		{
			get { return _valueAreaColor; }
			set { _valueAreaColor = value; }
		}

		[Browsable(false)]
		public string TpoValueAreaColorSerialize
		{
			get { return Serialize.BrushToString(_valueAreaColor); }
			set { _valueAreaColor = Serialize.StringToBrush(value); }
		}

		[Display(GroupName = "Volume Profile", Name = "Value Area Line Style", Order = 5)]
		public DashStyleHelper _TpoValueAreaLineStyle
		{
			get { return _tpoValueAreaLineStyle; }
			set { _tpoValueAreaLineStyle = value; }
		}

		[Display(GroupName = "Volume Profile", Name = "Value Area Line Width", Order = 6)]
		public float _TpoValueAreaLineWidth
		{
			get { return _tpoValueAreaLineWidth; }
			set { _tpoValueAreaLineWidth = value; }
		}

		[Display(GroupName = "Volume Profile", Name = "Value Area Label Font", Order = 7)]
		public SimpleFont _VaLabelsFont
		{
			get { return _vaLabelsFont; }
			set { _vaLabelsFont = value; }
		}

		[Display(GroupName = "Volume Profile", Name = "Show VPOC", Order = 12)]
		public bool _TpoVPOC
		{
			get { return _tpoVPOC; }
			set { _tpoVPOC = value; }
		}

		[Display(GroupName = "Volume Profile", Name = "VPOC Label Font", Order = 13)]
		public SimpleFont _VPocLabelsFont
		{
			get { return _vPocLabelsFont; }
			set { _vPocLabelsFont = value; }
		}

		[XmlIgnore]
		[Display(GroupName = "Volume Profile", Name = "VPOC Color", Order = 14)]
		public Brush _TpoVPOCColor
		{
			get { return _tpoVPOCColor; }
			set { _tpoVPOCColor = value; }
		}

		[Browsable(false)]
		public string TpoVPOCColorSerialize
		{
			get { return Serialize.BrushToString(_tpoVPOCColor); }
			set { _tpoVPOCColor = Serialize.StringToBrush(value); }
		}

		[Display(GroupName = "Volume Profile", Name = "VPOC Line Style", Order = 15)]
		public DashStyleHelper _TpoVPOCLineStyle
		{
			get { return _tpoVPOCLineStyle; }
			set { _tpoVPOCLineStyle = value; }
		}

		[Display(GroupName = "Volume Profile", Name = "VPOC Line Width", Order = 16)]
		public float _TpoVPOCLineWidth
		{
			get { return _tpoVPOCLineWidth; }
			set { _tpoVPOCLineWidth = value; }
		}

		[Display(GroupName = "Volume Profile", Name = "POC Label Font", Order = 18)]
		public SimpleFont _PocLabelsFont
		{
			get { return _pocLabelsFont; }
			set { _pocLabelsFont = value; }
		}

		[XmlIgnore]
		[Display(GroupName = "Volume Profile", Name = "POC Label Color", Order = 19)]
		public Brush _PocLabelsColor
		{
			get { return _pocLabelsColor; }
			set { _pocLabelsColor = value; }
		}

		[Browsable(false)]
		public string PocLabelsColorSerialize
		{
			get { return Serialize.BrushToString(_pocLabelsColor); }
			set { _pocLabelsColor = Serialize.StringToBrush(value); }
		}

		[XmlIgnore]
		[Display(GroupName = "Volume Profile", Name = "POC Color", Order = 20)]
		public Brush _HighestVolumeColor
		{
			get { return _highestVolumeColor; }
			set { _highestVolumeColor = value; }
		}

		[Browsable(false)]
		public string HighestVolumeColorSerialize
		{
			get { return Serialize.BrushToString(_highestVolumeColor); }
			set { _highestVolumeColor = Serialize.StringToBrush(value); }
		}

		[XmlIgnore]
		[Display(GroupName = "Volume Profile", Name = "2nd Volume Range Color", Order = 21)]
		public Brush _SecondVolumeRangeColor
		{
			get { return _secondVolumeRangeColor; }
			set { _secondVolumeRangeColor = value; }
		}

		[Browsable(false)]
		public string SecondVolumeRangeColorSerialize
		{
			get { return Serialize.BrushToString(_secondVolumeRangeColor); }
			set { _secondVolumeRangeColor = Serialize.StringToBrush(value); }
		}

		[Display(GroupName = "Volume Profile", Name = "2nd Volume Range Percent", Order = 22)]
		public int _SecondVolumeRangePercent
		{
			get { return _secondVolumeRangePercent; }
			set { _secondVolumeRangePercent = value; }
		}

		[Display(GroupName = "Volume Profile", Name = "3rd Volume Range Color", Order = 23)]
		[XmlIgnore]
		public Brush _ThirdVolumeRangeColor
		{
			get { return _thirdVolumeRangeColor; }
			set { _thirdVolumeRangeColor = value; }
		}

		[Browsable(false)]
		public string ThirdVolumeRangeColorSerialize
		{
			get { return Serialize.BrushToString(_thirdVolumeRangeColor); }
			set { _thirdVolumeRangeColor = Serialize.StringToBrush(value); }
		}

		[Display(GroupName = "Volume Profile", Name = "3rd Volume Range Percent", Order = 24)]
		public int _ThirdVolumeRangePercent
		{
			get { return _thirdVolumeRangePercent; }
			set { _thirdVolumeRangePercent = value; }
		}

		[XmlIgnore]
		[Display(GroupName = "Volume Profile", Name = "4th Volume Range Color", Order = 25)]
		public Brush _FourthVolumeRangeColor
		{
			get { return _fourthVolumeRangeColor; }
			set { _fourthVolumeRangeColor = value; }
		}

		[Browsable(false)]
		public string FourthVolumeRangeColorSerialize
		{
			get { return Serialize.BrushToString(_fourthVolumeRangeColor); }
			set { _fourthVolumeRangeColor = Serialize.StringToBrush(value); }
		}

		[Display(GroupName = "Volume Profile", Name = "4th Volume Range Percent", Order = 26)]
		public int _FourthVolumeRangePercent
		{
			get { return _fourthVolumeRangePercent; }
			set { _fourthVolumeRangePercent = value; }
		}

		[XmlIgnore]
		[Display(GroupName = "Volume Profile", Name = "5th Volume Range Color", Order = 27)]
		public Brush _FifthVolumeRangeColor
		{
			get { return _fifthVolumeRangeColor; }
			set { _fifthVolumeRangeColor = value; }
		}

		[Browsable(false)]
		public string FifthVolumeRangeColorSerialize
		{
			get { return Serialize.BrushToString(_fifthVolumeRangeColor); }
			set { _fifthVolumeRangeColor = Serialize.StringToBrush(value); }
		}

		[Display(GroupName = "Volume Profile", Name = "Volume Opacity", Order = 28)]
		public float _VolumeOpacity
		{
			get { return _volumeOpacity; }
			set { _volumeOpacity = value; }
		}

		#endregion

		#region VWAP StdDev
		[Display(GroupName = "VWAP StdDev", Name = "VWAP", Order = 0)]
		public bool _AddVwap
		{
			get { return _addVwap; }
			set { _addVwap = value; }
		}

		[Display(GroupName = "VWAP StdDev", Name = "StdDev 1", Order = 1)]
		public bool StdDev1
		{
			get { return _stdDev1; }
			set { _stdDev1 = value; }
		}

		[Display(GroupName = "VWAP StdDev", Name = "StdDev 2", Order = 2)]
		public bool StdDev2
		{
			get { return _stdDev2; }
			set { _stdDev2 = value; }
		}


		#endregion

		#region Plot Properties
		/// <summary>
		/// Each Plot property reads Values at the index that matches the AddPlot order in
		/// SetDefaults.
		/// </summary>
		[Browsable(false), XmlIgnore]
		public Series<double> PlotVWAP
		{
			get { return Values[VWAP_SERIES]; }
		}

		[XmlIgnore, Browsable(false)]
		public Series<double> PlotStdP1
		{
			get { return Values[STD_P1_SERIES]; }
		}

		[XmlIgnore, Browsable(false)]
		public Series<double> PlotStdN1
		{
			get { return Values[STD_N1_SERIES]; }
		}

		[XmlIgnore, Browsable(false)]
		public Series<double> PlotStdP2
		{
			get { return Values[STD_P2_SERIES]; }
		}

		[XmlIgnore, Browsable(false)]
		public Series<double> PlotStdN2
		{
			get { return Values[STD_N2_SERIES]; }
		}
		#endregion

		#endregion
	}
}
