/*
 * Lets a Market Analyzer column call two indicator methods by forwarding each call to a helper
 * indicator that the column creates in its constructor. The constructor parents the helper to the
 * column and adds it to NinjaScripts while holding a lock on that list. Overloads without an
 * argument pass the column's own Input series. The column mirrors its IsDataSeriesRequired flag
 * onto the helper so the two stay in step.
 */
#region Using declarations
using System.Windows;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.MarketAnalyzer;
#endregion

//This namespace holds Market Analyzer columns in this folder and is required. Do not change it.
namespace NinjaTrader.NinjaScript.MarketAnalyzerColumns
{
	public class MarketAnalyzerColumn : MarketAnalyzerColumnBase
	{
		private NinjaTrader.NinjaScript.Indicators.Indicator
			indicator;

		public MarketAnalyzerColumn()
		{
			// Holding the lock makes creating and adding the helper a single step for any other
			// code that locks the same list.
			lock (NinjaScripts)
			{
				indicator =
					new NinjaTrader.NinjaScript.Indicators.Indicator();
				// This copies the flag once at construction, and the setter below keeps later
				// changes in step.
				indicator.IsDataSeriesRequired = IsDataSeriesRequired;
				indicator.Parent = this;
				NinjaScripts.Add(indicator);
			}
		}

		public
			NinjaTrader.NinjaScript.Indicators.PrinoNorTPOProfile
			PrinoNorTPOProfile()
		{
			// The column's own Input is the default series, so calling without an argument is the
			// same as passing base.Input.
			return indicator.
				PrinoNorTPOProfile(base.Input);
		}

		public
			NinjaTrader.NinjaScript.Indicators.PrinoNorTPOProfile
			PrinoNorTPOProfile(ISeries<double> input)
		{
			return indicator.
				PrinoNorTPOProfile(input);
		}

		public
			NinjaTrader.NinjaScript.Indicators.PrinoNorVolumeFlow
			PrinoNorVolumeFlow()
		{
			return indicator.
				PrinoNorVolumeFlow(base.Input);
		}

		public
			NinjaTrader.NinjaScript.Indicators.PrinoNorVolumeFlow
			PrinoNorVolumeFlow(ISeries<double> input)
		{
			return indicator.
				PrinoNorVolumeFlow(input);
		}

		[Browsable(false)]
		public bool IsDataSeriesRequired
		{
			get { return base.IsDataSeriesRequired; }
			set
			{
				base.IsDataSeriesRequired = value;
				// The helper is null until the constructor assigns it, so a set before that only
				// updates the base.
				if (indicator != null)
				{
					indicator.IsDataSeriesRequired =
						value;
				}
			}
		}
	}
}
