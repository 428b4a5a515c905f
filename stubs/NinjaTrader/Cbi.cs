// A stand-in for the NinjaTrader 8 platform (NinjaTrader.Cbi): only what the studies call.
using System;
using System.Globalization;

namespace NinjaTrader.Cbi
{
	public enum LogLevel
	{
		Error
	}

	public class Instrument
	{
		public string FullName { get; set; }
		public MasterInstrument MasterInstrument { get; set; }
	}

	public class MasterInstrument
	{
		public double TickSize { get; set; }

		/// <summary>
		/// Prices less than half a tick apart are equal; otherwise -1 or 1 as price1 is below or
		/// above price2.
		/// </summary>
		public int Compare(double price1, double price2)
		{
			if (Math.Abs(price1 - price2) < TickSize / 2)
				return 0;
			return price1 < price2 ? -1 : 1;
		}

		public string FormatPrice(double price, bool roundToTickSize)
		{
			if (roundToTickSize && TickSize > 0)
				price = Math.Round(price / TickSize) * TickSize;
			return Math.Round(price, 10).ToString(CultureInfo.InvariantCulture);
		}
	}
}
