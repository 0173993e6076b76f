/*
 * Console entry point: first finishes or cleans up a pending self-update, then parses arguments
 * and hands a description URI and target folder to Downloader.Upgrade.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Security.Cryptography;
using System.Configuration;

namespace UmUpgrader
{
	class Program
	{
		static string EXENAME = AppDomain.CurrentDomain.FriendlyName;
		public static readonly string DEFAULT_VER_SERVER_URI = ConfigurationManager.AppSettings ["VerServerUri"];
		/// <summary>
		/// Default description name from the executable name: "foo-update-v2.exe" keeps the text
		/// before the first "update" and gives "foo-update.json"; "Tool.exe" gives "Tool.json".
		/// </summary>
		static string DEFAULT_VER_URI = DEFAULT_VER_SERVER_URI + (EXENAME.Contains("update") ? EXENAME.Split(new string[]{"update"}, 2, StringSplitOptions.None)[0] + "update.json" : EXENAME.Replace(".exe", ".json"));

		static string verUri = null;
		static string targetPath = null;

		static void Main (string[] args)
		{

			Downloader dl = new Downloader ();

			bool force = false;
			bool needWait = true;
			//process for self update
			if (File.Exists (Downloader.SELF_UPDATE_MARK_FILE)) {
				// Reached when launched from self.tmp by SelfUpdate: the pause gives the old
				// process time to exit, then this copy overwrites the original and launches it
				// from its own folder.
				Thread.Sleep(500);
				string originFile = File.ReadAllText (Downloader.SELF_UPDATE_MARK_FILE);

				File.Copy(AppDomain.CurrentDomain.FriendlyName, originFile, true);
				File.Delete (Downloader.SELF_UPDATE_MARK_FILE);
				Logger.I ("更新完成。");

				UmAction action = new UmAction ();
				action.Action = "run";
				action.Data = originFile;
				action.Message = "清理临时文件";
				dl.DoAction (action, Path.GetDirectoryName(originFile));

				return;
			}

			// The relaunched original, working in its own folder, lands here and removes the
			// leftover self.tmp.
			if (Directory.Exists (Downloader.SELF_UPDATE_TMP_DIR)) {
				//fix file move cache, do clear here
				Thread.Sleep (500);
				Directory.Delete (Downloader.SELF_UPDATE_TMP_DIR, true);
				Logger.I ("清理完成。");
			}

			//processing arguments:

			if(args.Length > 0)
			{
				if (args [0] == "help" || args [0] == "--help" || args[0] == "-h" || args[0] == "/?")
				{
					printHelp ();
					return;
				}

				// "self-update" is recognized only as the first argument.
				if (args [0] == "self-update") 
				{
					dl.SelfUpdate ();
					return;
				}
			}

			List<string> paths = new List<string> ();

			// The first argument without a "--" prefix is the description URI and the second is
			// the target folder; further paths and unknown "--" flags are ignored.
			foreach (string arg in args)
			{
				if (arg == "--force") {
					force = true;
					continue;
				}
				if (arg == "--no-need-wait")
				{
					needWait = false;
					continue;
				}
				if (!arg.StartsWith ("--"))
				{
					paths.Add (arg);
				}
			}

			if (paths.Count > 0) {
				verUri = paths [0];
			}

			if (paths.Count > 1) {
				targetPath = paths [1];
			}



			try
			{
				dl.Upgrade (verUri == null ? DEFAULT_VER_URI: verUri, targetPath, force);
			}
			catch (Exception)
			{
				// Upgrade has already logged the error; waiting for a key keeps the console window
				// open.
				if (needWait) {
					Logger.I ("按任意键退出...");

					Console.ReadKey (true);
				}
			}


		}

		static void printHelp()
		{
			Console.WriteLine ("UmUpgrader Version: " + Downloader.VERSION);
			Console.WriteLine ("=================================================");
			Console.WriteLine ("使用方法：\n");
			Console.WriteLine ("1. 查看帮助信息：\n" + EXENAME + " help|-h|/?\n");
			Console.WriteLine ("2. 更新程序自我更新：\n" + EXENAME + " self-update\n");
			Console.WriteLine ("3. 下载或更新指定程序：\n" + EXENAME + " [--force] [--no-need-wait] versionUri targetPath\n");
			Console.WriteLine ("参数说明：\n");
			Console.WriteLine ("versionUri: 版本说明配置文件的URI地址.默认地址为: " + DEFAULT_VER_URI);
			Console.WriteLine ("targetPath: 下载后的文件目录，也是脚本执行的工作目录.默认目录为配置文件的Appname");
			Console.WriteLine ("--force: 不管是不是最新，强制更新");
			Console.WriteLine ("--no-need-wait: 下载出错时，不提示用户按下任意键再退出");
			Console.WriteLine ("");


		}
	}
}
