using System;
using System.Windows.Forms;

namespace MelleRix
{
	static class Program
	{
		/// <summary>
		/// OnlineUpdater.exe ToolName CurrentVersion [startup: 1 at the tool's start, 0 from its toolbar] [log]
		/// </summary>
		/// <returns>the ReturnCode of the version check</returns>
		[STAThread]
		static int Main(string[] args)
		{
			if(args.Length < 2)
			{
				Console.Error.WriteLine("usage: OnlineUpdater.exe <ToolName> <CurrentVersion> [<startup: 1|0>] [log]");
				return -1;
			}
			string			toolName	= args[0];
			string			curVer		= args[1];
			byte			startup		= (args.Length > 2 && args[2] == "1") ? (byte)1 : (byte)0;
			bool			bLog		= args.Length > 3 && args[3] == "log";

			OnlineUpdater	updater		= new OnlineUpdater();
			ReturnCode		code		= updater.CheckVersion(ref toolName, ref curVer, ref startup, ref bLog);
			if(code != ReturnCode.needNotCheck)
			{
				Application.EnableVisualStyles();
				Application.Run(new Form1(ref code, ref updater));
			}
			return (int)code;
		}
	}
}
