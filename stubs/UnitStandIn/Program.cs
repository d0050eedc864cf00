// Stand-in for the real units (see Unit.cs): plays one unit for each argument, until the process
// is ended.
using System;
using System.Net;
using System.Threading;

namespace UnitStandIn
{
	internal static class Program
	{
		/// <summary>
		/// Each argument is address,mac,name,group[,token], for example
		/// 127.0.0.2,00-1A-2B-3C-4D-02,Gate,Yard.
		/// </summary>
		private static int Main(string[] args) {
			if(args.Length == 0) {
				Console.Error.WriteLine("usage: UnitStandIn.exe address,mac,name,group[,token] ...");
				return 2;
			}

			foreach(string arg in args) {
				string[] parts = arg.Split(',');
				Unit unit = new Unit(IPAddress.Parse(parts[0]), ParseMac(parts[1]), parts[2], parts[3], parts.Length > 4 ? parts[4] : null);
				unit.Start();
				Console.WriteLine("Stand-in unit {0} at {1}", parts[2], parts[0]);
			}

			Thread.Sleep(Timeout.Infinite);
			return 0;
		}

		public static byte[] ParseMac(string mac) {
			string[] parts = mac.Split('-', ':');
			byte[] ret = new byte[parts.Length];
			for(int i = 0; i < parts.Length; i++) {
				ret[i] = Convert.ToByte(parts[i], 16);
			}
			return ret;
		}
	}
}
