// A stand-in for the NinjaTrader 8 platform (NinjaTrader.Core): only what the studies call.
using System;
using System.IO;

namespace NinjaTrader.Core
{
	public static class Globals
	{
		private static readonly Lazy<SharpDX.DirectWrite.Factory> directWriteFactory =
			new Lazy<SharpDX.DirectWrite.Factory>(() => new SharpDX.DirectWrite.Factory());
		private static readonly Lazy<SharpDX.WIC.ImagingFactory> wicImagingFactory =
			new Lazy<SharpDX.WIC.ImagingFactory>(() => new SharpDX.WIC.ImagingFactory());

		public static SharpDX.DirectWrite.Factory DirectWriteFactory
		{
			get { return directWriteFactory.Value; }
		}

		public static SharpDX.WIC.ImagingFactory WicImagingFactory
		{
			get { return wicImagingFactory.Value; }
		}

		/// <summary>
		/// The user's data folder, where scripts look for their own files.
		/// </summary>
		public static string UserDataDir
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NinjaTrader 8"); }
		}
	}
}
