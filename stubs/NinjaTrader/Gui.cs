// A stand-in for the NinjaTrader 8 platform (NinjaTrader.Gui): only what the studies call.
using System;
using System.Linq;
using System.Windows.Markup;
using SharpDX;
using SharpDX.Direct2D1;
using Brush = System.Windows.Media.Brush;

namespace NinjaTrader.Gui
{
	/// <summary>
	/// In the order of SharpDX.Direct2D1.DashStyle, so the one casts to the other.
	/// </summary>
	public enum DashStyleHelper
	{
		Solid,
		Dash,
		Dot,
		DashDot
	}

	public enum PlotStyle
	{
		Line
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class CategoryOrderAttribute : Attribute
	{
		public CategoryOrderAttribute(string category, int order)
		{
			Category = category;
			Order = order;
		}

		public string Category { get; private set; }
		public int Order { get; private set; }
	}

	/// <summary>
	/// A WPF brush with a dash style and width. Setting RenderTarget makes the Direct2D brush and
	/// stroke style that draw it on that target.
	/// </summary>
	public class Stroke
	{
		private readonly DashStyleHelper dashStyleHelper;
		private RenderTarget renderTarget;

		public Stroke(Brush brush, DashStyleHelper dashStyleHelper, float width)
		{
			Brush = brush;
			this.dashStyleHelper = dashStyleHelper;
			Width = width;
		}

		public Brush Brush { get; set; }
		public float Width { get; set; }
		public SharpDX.Direct2D1.Brush BrushDX { get; private set; }
		public StrokeStyle StrokeStyle { get; private set; }

		public RenderTarget RenderTarget
		{
			get { return renderTarget; }
			set
			{
				renderTarget = value;
				BrushDX = Brush.ToDxBrush(value);
				StrokeStyle = new StrokeStyle(value.Factory, new StrokeStyleProperties { DashStyle = (DashStyle)dashStyleHelper });
			}
		}
	}

	/// <summary>
	/// Brushes go through workspace files as XAML.
	/// </summary>
	public static class Serialize
	{
		public static string BrushToString(Brush brush)
		{
			return brush == null ? null : XamlWriter.Save(brush);
		}

		public static Brush StringToBrush(string value)
		{
			return string.IsNullOrEmpty(value) ? null : (Brush)XamlReader.Parse(value);
		}
	}

	public static class DxExtensions
	{
		/// <summary>
		/// A Direct2D brush for a solid or linear-gradient WPF brush, with the brush's opacity.
		/// Any other brush gives a transparent one.
		/// </summary>
		public static SharpDX.Direct2D1.Brush ToDxBrush(this Brush brush, RenderTarget renderTarget)
		{
			SharpDX.Direct2D1.Brush dxBrush;
			var gradient = brush as System.Windows.Media.LinearGradientBrush;
			if (gradient != null)
			{
				GradientStop[] stops = gradient.GradientStops
					.Select(stop => new GradientStop { Color = ToColor4(stop.Color), Position = (float)stop.Offset }).ToArray();
				using (var stopCollection = new GradientStopCollection(renderTarget, stops))
					dxBrush = new SharpDX.Direct2D1.LinearGradientBrush(renderTarget, new LinearGradientBrushProperties
					{
						StartPoint = new Vector2((float)gradient.StartPoint.X, (float)gradient.StartPoint.Y),
						EndPoint = new Vector2((float)gradient.EndPoint.X, (float)gradient.EndPoint.Y)
					}, stopCollection);
			}
			else
			{
				var solid = brush as System.Windows.Media.SolidColorBrush;
				dxBrush = new SharpDX.Direct2D1.SolidColorBrush(renderTarget, solid != null ? ToColor4(solid.Color) : new Color4(0, 0, 0, 0));
			}
			dxBrush.Opacity = (float)brush.Opacity;
			return dxBrush;
		}

		private static Color4 ToColor4(System.Windows.Media.Color color)
		{
			return new Color4(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);
		}
	}
}
