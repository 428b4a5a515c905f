/*
 * Returns one shared instance of each of two indicator types per input series. Each factory first
 * scans its own cache array for an instance matching the input, and otherwise creates a new one
 * through CacheIndicator. The parameterless overloads forward the default Input.
 */
#region Using declarations
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.Data;

using System.Windows;
using System.Xml.Serialization;
using System.ComponentModel.DataAnnotations;

#endregion


namespace NinjaTrader.NinjaScript.Indicators
{
    public class Indicator : NinjaTrader.Gui.NinjaScript.IndicatorRenderBase
	{
		#region Indicator generated code. Do not modify!
        /// <summary>
        /// Holds one array per indicator type; it is null until first filled, and null entries are
        /// skipped by the lookups.
        /// </summary>
        private PrinoNorTPOProfile[] cachePrinoNorTPOProfile;
        private PrinoNorVolumeFlow[] cachePrinoNorVolumeFlow;

		public PrinoNorTPOProfile PrinoNorTPOProfile()
		{
            return PrinoNorTPOProfile(Input);
        }

		public PrinoNorTPOProfile PrinoNorTPOProfile(ISeries<double> input)
		{
            // Returns the first cached instance whose EqualsInput matches, so repeated calls with
            // the same series reuse one object.
            if (cachePrinoNorTPOProfile != null)
                for (int idx = 0; idx < cachePrinoNorTPOProfile.Length; idx++)
                    if (cachePrinoNorTPOProfile[idx] != null && cachePrinoNorTPOProfile[idx].EqualsInput(input))
                        return cachePrinoNorTPOProfile[idx];
            // With no match or no array yet, the new instance and the array go to CacheIndicator;
            // passing the array by ref lets it be replaced.
            return CacheIndicator<PrinoNorTPOProfile>(new PrinoNorTPOProfile(), input, ref cachePrinoNorTPOProfile);
        }

		public PrinoNorVolumeFlow PrinoNorVolumeFlow()
		{
            return PrinoNorVolumeFlow(Input);
        }

		public PrinoNorVolumeFlow PrinoNorVolumeFlow(ISeries<double> input)
		{
            if (cachePrinoNorVolumeFlow != null)
                for (int idx = 0; idx < cachePrinoNorVolumeFlow.Length; idx++)
                    if (cachePrinoNorVolumeFlow[idx] != null && cachePrinoNorVolumeFlow[idx].EqualsInput(input))
                        return cachePrinoNorVolumeFlow[idx];
            // Same fallback as the other indicator type, but on its own cache array.
            return CacheIndicator<PrinoNorVolumeFlow>(new PrinoNorVolumeFlow(), input, ref cachePrinoNorVolumeFlow);
        }
		#endregion

    }

}
