// A stand-in for the NinjaTrader 8 platform (NinjaTrader.Gui.Chart): only what the studies call.
// The chart is a WPF control and its panel a WPF element; their input events and Background
// are WPF's own.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Brush = System.Windows.Media.Brush;

namespace NinjaTrader.Gui.Chart
{
	public enum ScaleJustification
	{
		Right
	}

	/// <summary>
	/// Slots are the chart's bar positions, BarDistance pixels apart, stamped with SlotTimes.
	/// </summary>
	public class ChartControl : Control
	{
		private readonly List<DateTime> slotTimes = new List<DateTime>();

		public double BarWidth { get; set; }
		public float BarDistance { get; set; }

		public List<DateTime> SlotTimes
		{
			get { return slotTimes; }
		}

		public PresentationSource PresentationSource
		{
			get { return PresentationSource.FromVisual(this); }
		}

		public int GetXByTime(DateTime time)
		{
			int slot = slotTimes.FindIndex(slotTime => slotTime >= time);
			return (int)((slot < 0 ? slotTimes.Count : slot) * BarDistance);
		}

		public double GetSlotIndexByX(int x)
		{
			return BarDistance > 0 ? x / BarDistance : 0;
		}

		public DateTime GetTimeBySlotIndex(int slotIndex)
		{
			return slotIndex >= 0 && slotIndex < slotTimes.Count ? slotTimes[slotIndex] : DateTime.MinValue;
		}
	}

	public class ChartPanel : FrameworkElement
	{
		public int X { get; set; }
		public int Y { get; set; }
		public int W { get; set; }
		public int H { get; set; }
	}

	/// <summary>
	/// The price axis: MaxValue at the panel's top, MinValue Height pixels below.
	/// </summary>
	public class ChartScale
	{
		public double MaxValue { get; set; }
		public double MinValue { get; set; }
		public int Height { get; set; }

		public int GetYByValue(double value)
		{
			return (int)Math.Round(GetPixelsForDistance(MaxValue - value));
		}

		public float GetPixelsForDistance(double distance)
		{
			return MaxValue > MinValue ? (float)(distance / (MaxValue - MinValue) * Height) : 0f;
		}
	}

	public class ChartBars
	{
		public ChartBarsProperties Properties { get; set; }
	}

	public class ChartBarsProperties
	{
		public ChartStyle ChartStyle { get; set; }
	}

	public class ChartStyle
	{
		public Brush UpBrush { get; set; }
		public Brush DownBrush { get; set; }
		public Stroke Stroke { get; set; }
		public Stroke Stroke2 { get; set; }
	}
}
