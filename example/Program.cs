using System;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Strategies;

namespace Start
{
	/// <summary>
	/// Does the platform's part and no more: a strategy asks for both studies through the
	/// generated methods, and, as the platform does, no script whose licence was refused is
	/// started.
	/// </summary>
	internal static class Program
	{
		private static void Main()
		{
			Strategy strategy = new Strategy();
			NinjaScriptBase[] studies = { strategy.PrinoNorTPOProfile(), strategy.PrinoNorVolumeFlow() };
			foreach (NinjaScriptBase study in studies)
			{
				if (!study.IsLicensed)
					Console.WriteLine(study.GetType().Name + ": licence refused, not started");
			}
		}
	}
}
