// A stand-in for the NinjaTrader 8 platform (NinjaTrader.Data): only what the studies call.
using System;
using System.Collections.Generic;
using NinjaTrader.Cbi;

namespace NinjaTrader.Data
{
	public enum BarsPeriodType
	{
		Tick,
		Minute
	}

	public enum MarketDataType
	{
		Ask,
		Bid,
		Last
	}

	public class MarketDataEventArgs : EventArgs
	{
		public MarketDataType MarketDataType { get; set; }
		public double Price { get; set; }
		public long Volume { get; set; }
	}

	/// <summary>
	/// One data series: its instrument and the time of each bar, oldest first.
	/// </summary>
	public class Bars
	{
		private readonly List<DateTime> times = new List<DateTime>();

		public Instrument Instrument { get; set; }
		public bool IsFirstBarOfSession { get; set; }

		public List<DateTime> Times
		{
			get { return times; }
		}

		/// <summary>
		/// The index of the first bar stamped at or after time, or of the last bar when none is.
		/// </summary>
		public int GetBar(DateTime time)
		{
			int index = times.FindIndex(barTime => barTime >= time);
			return index < 0 ? times.Count - 1 : index;
		}
	}
}
