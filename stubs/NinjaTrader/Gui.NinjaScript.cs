// A stand-in for the NinjaTrader 8 platform (NinjaTrader.Gui.NinjaScript and
// NinjaTrader.Gui.MarketAnalyzer): only what the studies call.
using System;
using System.Collections.Generic;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using SharpDX.Direct2D1;
using Brush = System.Windows.Media.Brush;

namespace NinjaTrader.Gui.NinjaScript
{
	public abstract class IndicatorRenderBase : NinjaScriptBase
	{
		private readonly List<Series<double>> values = new List<Series<double>>();

		public bool IsOverlay { get; set; }
		public bool DisplayInDataBox { get; set; }
		public bool DrawOnPricePanel { get; set; }
		public bool IsSuspendedWhileInactive { get; set; }
		public int BarsRequiredToPlot { get; set; }
		public ScaleJustification ScaleJustification { get; set; }
		public int ZOrder { get; private set; }

		/// <summary>
		/// One series per plot, in the order the plots were added.
		/// </summary>
		public List<Series<double>> Values
		{
			get { return values; }
		}

		public ChartControl ChartControl { get; set; }
		public ChartPanel ChartPanel { get; set; }
		public ChartBars ChartBars { get; set; }
		public RenderTarget RenderTarget { get; set; }

		protected void AddPlot(Brush brush, string name)
		{
			values.Add(new Series<double>(this));
		}

		protected void AddPlot(Stroke stroke, PlotStyle plotStyle, string name)
		{
			values.Add(new Series<double>(this));
		}

		protected void SetZOrder(int zOrder)
		{
			ZOrder = zOrder;
		}

		/// <summary>
		/// Asks the chart to render again.
		/// </summary>
		public void ForceRefresh()
		{
			if (ChartControl != null)
				ChartControl.InvalidateVisual();
		}

		protected virtual void OnMarketData(MarketDataEventArgs marketDataUpdate)
		{
		}

		protected virtual void OnRender(ChartControl chartControl, ChartScale chartScale)
		{
		}

		public virtual void OnRenderTargetChanged()
		{
		}

		/// <summary>
		/// Appends a new instance to its cache, gives it its input and this script as parent, and
		/// returns it.
		/// </summary>
		protected T CacheIndicator<T>(T indicator, ISeries<double> input, ref T[] cache) where T : IndicatorRenderBase
		{
			indicator.Input = input;
			indicator.Parent = this;
			Array.Resize(ref cache, cache == null ? 1 : cache.Length + 1);
			cache[cache.Length - 1] = indicator;
			return indicator;
		}

		public bool EqualsInput(ISeries<double> input)
		{
			return Input == input;
		}
	}

	public abstract class StrategyRenderBase : NinjaScriptBase
	{
	}
}

namespace NinjaTrader.Gui.MarketAnalyzer
{
	public abstract class MarketAnalyzerColumnBase : NinjaScriptBase
	{
	}
}
