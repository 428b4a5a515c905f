// A stand-in for the NinjaTrader 8 platform (NinjaTrader.Gui.Tools): only what the studies call.
using System;
using System.Windows;
using SharpDX.DirectWrite;

namespace NinjaTrader.Gui.Tools
{
	public class SimpleFont : ICloneable
	{
		public SimpleFont(string familySerialize, double size)
		{
			FamilySerialize = familySerialize;
			Size = size;
		}

		public string FamilySerialize { get; set; }
		public double Size { get; set; }
		public bool Bold { get; set; }

		public object Clone()
		{
			return MemberwiseClone();
		}

		public TextFormat ToDirectWriteTextFormat()
		{
			return new TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, FamilySerialize,
				Bold ? SharpDX.DirectWrite.FontWeight.Bold : SharpDX.DirectWrite.FontWeight.Normal, SharpDX.DirectWrite.FontStyle.Normal, (float)Size);
		}
	}

	public static class ChartingExtensions
	{
		/// <summary>
		/// Device-independent units to the device pixels of the given source.
		/// </summary>
		public static double ConvertToHorizontalPixels(this double x, PresentationSource source)
		{
			if (source == null || source.CompositionTarget == null)
				return x;
			return x * source.CompositionTarget.TransformToDevice.M11;
		}
	}
}
