/*
 * Writes tagged console messages filtered by one static threshold: D, I, W, E and F use levels 0
 * to 4, and a message prints only when its level is at least the one set by setLogLevel, which
 * starts at 0.
 */
using System;
namespace UmUpgrader
{
	class Logger
	{
		static int logLevel = 0;

		public static void setLogLevel(int level = 0)
		{
			logLevel = level;
		}

		public static void Raw(int level, string tag, params object[] paramArray)
		{
			if(level < logLevel)
			{
				return;
			}
			Console.Write (tag);
			foreach (var p in paramArray)
			{
				Console.Write (p);
				Console.Write (" ");
			}
			Console.WriteLine ();
		}

		public static void D(params object[] paramArray)
		{
			Raw(0, "[D] ", paramArray);
		}
		public static void I(params object[] paramArray)
		{
			Raw(1, "[I] ", paramArray);
		}
		public static void W(params object[] paramArray)
		{
			Raw(2, "[W] ", paramArray);
		}
		public static void E(params object[] paramArray)
		{
			Raw(3, "[E] ", paramArray);
		}
		public static void F(params object[] paramArray)
		{
			Raw(4, "[F] ", paramArray);
			// F ends the process with exit code -1 even when its message is filtered out.
			Environment.Exit (-1);
		}

	}
}
