namespace NinjaTrader.Custom
{
	/// <summary>
	/// The strings the studies read as Custom.Resource.
	/// </summary>
	public static class Resource
	{
		// Font families for SimpleFont
		public const string NinjaScriptFont = "Arial";
		public const string NinjaScriptChartFont = "Courier New";

		public const string TPOProfileName = "QuasaLin™TPOProfile (PrinoNor)";

		// Drawn on the row of a bar's open
		public const string OpenInitialTPOSymbol = "O";

		// Watermark texts, drawn when no bitmap is loaded
		public const string QuasaLinText = "QuasaLin™";
		public const string CopyRight = "© PrinoNor";

		// Endings of the embedded image names that LoadBitmap looks for
		public const string lockEmoji = "emoji_u1f512.png";
		public const string copyright = "copyright.png";
	}
}
