/*
 * Lets a strategy call two indicator methods by forwarding each call to a helper indicator created
 * in the constructor. The constructor parents the helper to the strategy and adds it to
 * NinjaScripts under a lock. Overloads without an argument use the strategy's Input series.
 */
#region Using declarations
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
#endregion

//This namespace holds Strategies in this folder and is required. Do not change it. 
namespace NinjaTrader.NinjaScript.Strategies
{
	public class Strategy : NinjaTrader.Gui.NinjaScript.StrategyRenderBase
	{
		private NinjaTrader.NinjaScript.Indicators.Indicator
			indicator;

		public Strategy()
		{
			// Creating and adding the helper under this lock keeps both steps together for other
			// code that locks NinjaScripts.
			lock (NinjaScripts)
			{
				indicator =
					new NinjaTrader.NinjaScript.Indicators.Indicator();
				indicator.Parent = this;
				NinjaScripts.Add(indicator);
			}
		}

		public
			NinjaTrader.NinjaScript.Indicators.PrinoNorTPOProfile
			PrinoNorTPOProfile()
		{
			// Passes the strategy's own Input, so this matches calling the overload with
			// base.Input.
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
	}
}
