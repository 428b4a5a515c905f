// A stand-in for the NinjaTrader 8 platform (NinjaTrader.NinjaScript): only what the studies
// call. Its licence server refuses every VendorLicense call.
using System;
using System.Collections.Generic;
using NinjaTrader.Cbi;
using NinjaTrader.Data;

namespace NinjaTrader.NinjaScript
{
	public enum State
	{
		SetDefaults,
		Configure,
		DataLoaded,
		Historical,
		Terminated
	}

	public enum Calculate
	{
		OnEachTick,
		OnPriceChange
	}

	public interface ISeries<T>
	{
		T this[int barsAgo] { get; }
	}

	/// <summary>
	/// One value per bar of its owner, indexed bars ago from the owner's CurrentBar. A bar not
	/// yet written reads as default(T).
	/// </summary>
	public class Series<T> : ISeries<T>
	{
		private readonly NinjaScriptBase owner;
		private readonly List<T> values = new List<T>();

		public Series(NinjaScriptBase owner)
		{
			this.owner = owner;
		}

		public T this[int barsAgo]
		{
			get
			{
				int index = owner.CurrentBar - barsAgo;
				return index >= 0 && index < values.Count ? values[index] : default(T);
			}
			set
			{
				int index = owner.CurrentBar - barsAgo;
				while (values.Count <= index)
					values.Add(default(T));
				values[index] = value;
			}
		}
	}

	public static class NinjaScript
	{
		public static void Log(string message, LogLevel logLevel)
		{
			Console.Error.WriteLine(logLevel + ": " + message);
		}
	}

	public abstract class NinjaScriptBase
	{
		private readonly List<NinjaScriptBase> ninjaScripts = new List<NinjaScriptBase>();
		private readonly List<Bars> barsArray = new List<Bars>();
		private readonly List<bool> isTickReplays = new List<bool>();

		protected NinjaScriptBase()
		{
			Open = new Series<double>(this);
			High = new Series<double>(this);
			Low = new Series<double>(this);
			Close = new Series<double>(this);
			Volume = new Series<double>(this);
			Time = new Series<DateTime>(this);
			Input = Close;
			IsLicensed = true;
		}

		public string Name { get; set; }
		public string Description { get; set; }
		public State State { get; set; }
		public Calculate Calculate { get; set; }
		public ISeries<double> Input { get; set; }
		public NinjaScriptBase Parent { get; set; }
		public bool IsDataSeriesRequired { get; set; }
		public bool IsLicensed { get; private set; }

		/// <summary>
		/// The scripts this one hosts; callers lock it while they add to it.
		/// </summary>
		public List<NinjaScriptBase> NinjaScripts
		{
			get { return ninjaScripts; }
		}

		public virtual string DisplayName
		{
			get { return Name; }
		}

		public Instrument Instrument { get; set; }
		public Bars Bars { get; set; }
		public double TickSize { get; set; }
		public int CurrentBar { get; set; }
		public int BarsInProgress { get; set; }
		public bool IsFirstTickOfBar { get; set; }

		public List<Bars> BarsArray
		{
			get { return barsArray; }
		}

		public List<bool> IsTickReplays
		{
			get { return isTickReplays; }
		}

		public Series<double> Open { get; private set; }
		public Series<double> High { get; private set; }
		public Series<double> Low { get; private set; }
		public Series<double> Close { get; private set; }
		public Series<double> Volume { get; private set; }
		public Series<DateTime> Time { get; private set; }

		protected virtual void OnStateChange()
		{
		}

		protected virtual void OnBarUpdate()
		{
		}

		/// <summary>
		/// Adds a series of the script's own instrument, as the next BarsInProgress.
		/// </summary>
		protected void AddDataSeries(BarsPeriodType barsPeriodType, int barsPeriodValue)
		{
			barsArray.Add(new Bars { Instrument = Instrument });
			isTickReplays.Add(false);
		}

		protected void AddDataSeries(string instrumentName, BarsPeriodType barsPeriodType, int barsPeriodValue, MarketDataType marketDataType)
		{
			barsArray.Add(new Bars { Instrument = Instrument != null && Instrument.FullName == instrumentName ? Instrument : new Instrument { FullName = instrumentName } });
			isTickReplays.Add(false);
		}

		/// <summary>
		/// Stands in for the vendor licence server, which refuses every licence: the refusal is
		/// logged and the script is marked as not licensed. Nothing passed here changes that.
		/// </summary>
		protected void VendorLicense(string vendorName, string productName, string vendorUrl, string vendorEmail, object callback)
		{
			IsLicensed = false;
			Log(string.Format("{0}: no licence for {1} of {2}", GetType().Name, productName, vendorName), LogLevel.Error);
		}

		public void Print(object value)
		{
			Console.WriteLine(value);
		}

		public void Log(string message, LogLevel logLevel)
		{
			NinjaScript.Log(message, logLevel);
		}
	}
}

namespace NinjaTrader.NinjaScript.DrawingTools
{
	public abstract class DrawingTool : NinjaScriptBase
	{
	}
}
