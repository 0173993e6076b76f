/*
 * Installs or updates an application from a JSON package description fetched over the network, and
 * can also update this tool itself. Upgrade drives the flow. It parses the description and asks
 * NeedUpdate to compare it with the version.json saved in the target folder. It then downloads
 * each listed file into a sibling ".tmp" folder, checking checksums, swaps that folder into place
 * (backing up or deleting the old one), and runs install and run actions through DoAction. One
 * WebClient instance serves every download and prints progress to the console.
 */
using System;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Security.Cryptography;

namespace UmUpgrader
{
	class Downloader
	{

		public const string VERSION = "1.0.13";

		public const string VERSION_FILE = "version.json";
		/// <summary>
		/// Package description for this tool itself, built from the version server address that
		/// Program reads from app settings.
		/// </summary>
		public static readonly string SELF_UPDATE_VERSION_URI = Program.DEFAULT_VER_SERVER_URI + "uuversion.json";

		/// <summary>
		/// Written into the self-update folder; when a later launch finds it in its working
		/// directory, Program.Main copies itself over the executable path stored inside.
		/// </summary>
		public const string SELF_UPDATE_MARK_FILE = "need-self-update.txt";

		/// <summary>
		/// Relative path, so it resolves against the current working directory, not the
		/// executable's folder.
		/// </summary>
		public const string SELF_UPDATE_TMP_DIR = "self.tmp";

		/// <summary>
		/// Shared by every download; WebClient runs one operation at a time, so files are fetched
		/// strictly in sequence.
		/// </summary>
		WebClient webclient;
		public Downloader ()
		{
			webclient = new WebClient();
			webclient.DownloadProgressChanged += Webclient_DownloadProgressChanged;
		}

		void Webclient_DownloadProgressChanged (object sender, DownloadProgressChangedEventArgs e)
		{
			// The leading \r rewrites the same console line on each update; once all bytes have
			// arrived, a newline closes that line.
			if(e.BytesReceived == e.TotalBytesToReceive) 
			{
				Console.Write("\r\n");
				return;
			}
			Console.Write(string.Format("\r下载进度：{0}%", e.ProgressPercentage));
		}


		//packageMetaUri 为软件的元数据, appRoot为要下载到的目录

		public bool Upgrade(string packageMetaUri, string appRoot, bool force = false, bool backup = true)
		{
		   
		    try
			{
				Logger.I ("UmUpgrader程序版本:", VERSION);
				Logger.I ("正在检查更新文件....");
				string json = webclient.DownloadString(packageMetaUri); 
				UmApp app = Utils.shared().ReadFromJson(json);

				if (appRoot == null)
				{
					// With no target given, the app goes in a folder named after the package's
					// Appname beside this executable.
					appRoot = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, app.Appname);
					
				}

				UmApp oldApp = null;

				// force skips the comparison, which also leaves oldApp null, so the backup below
				// falls back to a timestamp name.
				if (!force && !NeedUpdate (app, appRoot, out oldApp)) {
					
					Logger.I ("您已经是最新版本了！");
					
					Logger.I ("开始运行...");
					this.DoActions (app.RunActions, appRoot);
					Logger.I ("运行结束");
					return false;
				}


				DumpUmapp (app);
				// Files gather beside the target, so the live folder stays untouched until every
				// download and checksum has passed.
				string tmpDir = appRoot + ".tmp";
				DownloadFiles (app, tmpDir);

				if (Directory.Exists (appRoot))
				{
					string backupPath = appRoot + DateTimeOffset.Now.ToString("_yyyyMMdd_HHmmss");
					if (oldApp != null)
					{
						// Example: appRoot "App" with old version 1.2 build 5 gives "App_1.2_5";
						// if that folder already exists, a "_yyyyMMdd_HHmmss" stamp is appended.
						backupPath = string.Format ("{0}_{1}_{2}",appRoot, oldApp.Version, oldApp.Build);
					}
					// SelfUpdate passes backup=false, so its scratch folder is simply replaced.
					if (backup) {
						if (Directory.Exists (backupPath)) {
							Directory.Move (appRoot, backupPath + DateTimeOffset.Now.ToString ("_yyyyMMdd_HHmmss"));
						} else {
							Directory.Move (appRoot, backupPath);
						}
					} else {
						Directory.Delete (appRoot, true);
					}
				}

				Directory.Move (tmpDir, appRoot);

				Logger.I ("开始安装...");
				DoActions (app.InstallActions, appRoot);
				Logger.I ("安装完成");

				Logger.I ("开始运行...");
				DoActions (app.RunActions, appRoot);
				Logger.I ("运行结束");

				//结束再写入，防止更新中断
				File.WriteAllText(Path.Combine(appRoot, VERSION_FILE), json);

				Logger.I ("操作完成。");
			}
			catch (WebException e)
			{
				// Checksum mismatches are raised as WebException too, so they are reported here;
				// the exception is rethrown for Program to handle.
				Logger.E ("无法下载文件!\n", e.Message);
				throw e;
			}
			catch (Exception e)
			{
				Logger.E ("解析文件出错!\n", e.Message);
				throw e;
			}
		    // true means a new package was installed; SelfUpdate relies on this to decide whether
		    // to relaunch.
		    return true;

		}


		/// <summary>
		/// Returns true and sets oldApp when the saved description is older than the new one.
		/// Example: old "1.2.9" and new "1.3.0" tie at the first part, then 2&lt;3 sets need; old
		/// "2.0" against new "1.9" sets older, and the build is then ignored.
		/// </summary>
		bool NeedUpdate(UmApp umapp, string appRoot, out UmApp oldApp)
		{
			if (Directory.Exists (appRoot) && File.Exists (Path.Combine (appRoot, VERSION_FILE))) {
				string oldVerFile = File.ReadAllText (Path.Combine (appRoot, VERSION_FILE));

				oldApp = Utils.shared ().ReadFromJson (oldVerFile);
				if (oldApp != null) {
					bool need = false;
					bool older = false;

					string[] oldVers = oldApp.Version.Split (new char[] { '.' });
					string[] newVers = umapp.Version.Split (new char[] { '.' });
					// Only the parts both versions share are compared, so "1.2" against "1.2.1"
					// ties; a non-numeric part makes int.Parse throw.
					for (int i = 0; i < newVers.Length && i < oldVers.Length; i++) {
						if (int.Parse (oldVers [i]) < int.Parse (newVers [i])) {
							need = true;
							break;
						}
						if (int.Parse (oldVers [i]) > int.Parse (newVers [i])) {
							older = true;
							break;
						}
					}
					// The build decides only when the dotted parts tie, e.g. 1.2.3 build 4 to
					// 1.2.3 build 5 updates.
					if (!need && !older && oldApp.Build < umapp.Build) {
						need = true;
					}
					return need;
				}

			}

			// A missing folder, a missing version.json or a description that deserializes to null
			// all count as needing an update.
			oldApp = null;
			return true;
		}

		public  void SelfUpdate()
		{
			// Seeds the scratch folder with a version.json holding the running VERSION (build 0),
			// so NeedUpdate compares against this executable.
			if (!Directory.Exists (SELF_UPDATE_TMP_DIR)) {
				Directory.CreateDirectory (SELF_UPDATE_TMP_DIR);
				UmApp app = new UmApp ();
				app.Version = VERSION;
				File.WriteAllText (Path.Combine (SELF_UPDATE_TMP_DIR, VERSION_FILE), Utils.shared().WriteToJson(app));

			}

			bool needUpdate = Upgrade (SELF_UPDATE_VERSION_URI, SELF_UPDATE_TMP_DIR, false, false);



			if (needUpdate) {
				// The mark file stores the full path of the running executable, which the
				// relaunched copy overwrites.
				File.WriteAllText (Path.Combine (SELF_UPDATE_TMP_DIR, SELF_UPDATE_MARK_FILE), Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, AppDomain.CurrentDomain.FriendlyName));
				UmAction action = new UmAction ();
				action.Action = "run";
				action.Data = AppDomain.CurrentDomain.FriendlyName;
				action.Message = "更新UmUpgrader";
				// Starts the downloaded copy with self.tmp as its working directory, so its Main
				// finds the mark file; this process does not wait for it.
				DoAction (action, SELF_UPDATE_TMP_DIR);
			}
		}

		public void DoActions(List<UmAction> Actions, string appRoot)
		{
			// A failing action is logged and the loop moves on to the next one.
			foreach(var action in Actions)
			{
				try
				{
					this.DoAction(action, appRoot);
				}
				catch(Exception e)
				{
					Logger.E ("执行指令失败", e.Message);
				}
			}
		}

		public void DoAction(UmAction action, string appRoot)
		{
			Logger.I (action.Message);
			// Data is a path relative to appRoot for every supported action.
			switch (action.Action)
			{
				case "unzip":
					// ExtractToDirectory throws if a file already exists; DoActions catches that.
					ZipFile.ExtractToDirectory (Path.Combine (appRoot, action.Data), appRoot);
					break;
				case "delete":
					File.Delete (Path.Combine (appRoot, action.Data));
					break;
				case "deleteDir":
					Directory.Delete (Path.Combine (appRoot, action.Data), true);
					break;
				case "run":

					ProcessStartInfo psi = new ProcessStartInfo ();
					psi.FileName = Path.GetFullPath (Path.Combine (appRoot, action.Data));
					psi.WorkingDirectory = appRoot;
					Logger.D ("运行", action.Data, appRoot);
					// Process.Start does not wait for the program; null means no new process was
					// started.
					if (Process.Start (psi) == null) {
						Logger.E ("运行程序失败！", action.Data);
					}
					break;
				default:
					// Unknown actions only warn, so new action names are skipped by this version.
					Logger.W ("不支持的指令:", action.Action, action.Data);

					break;
			}


		}

		void DownloadFiles(UmApp umapp, string appRoot)
		{
			Logger.I ("开始下载文件...");

			foreach(var f in umapp.Files)
			{
				string fpath = f.Path;
				// "$EXENAME" maps to this executable's own file name, so a self-update package
				// lands under the running name.
				if (f.Path == "$EXENAME")
				{
					fpath = AppDomain.CurrentDomain.FriendlyName;
				}
				string localPath = Path.Combine (appRoot, fpath);
				DownloadFile (f.Download, localPath);
				if (!string.IsNullOrEmpty (f.Checksum)) {
					using (SHA256 sha = SHA256.Create ())
					using (FileStream stream = File.OpenRead (localPath)) {
						// BitConverter gives "AB-CD-..." in uppercase; with hyphens removed and
						// the expected value uppercased, the case of the expected checksum does
						// not matter.
						if (BitConverter.ToString (sha.ComputeHash (stream)).Replace ("-", "") != f.Checksum.ToUpperInvariant ()) {
							throw new WebException ("文件校验失败: " + f.Download);
						}
					}
				}
			}

			Logger.I ("所有文件下载完成。");
		}

		void DownloadFile(string uri, string path)
		{
			
			
			string dir = Path.GetDirectoryName(path);
			if (!Directory.Exists(dir)) {
				Logger.D ("创建文件目录", dir);
				Directory.CreateDirectory (dir);
			}
			Logger.D ("下载文件", uri, "到", path);
			// The task is started asynchronously so progress events fire, then the loop polls once
			// a second until WebClient is idle.
			Task download = webclient.DownloadFileTaskAsync (new Uri (uri), path);

			while (webclient.IsBusy)
			{
				Thread.Sleep(1000);
			}
			// GetResult rethrows any download failure here.
			download.GetAwaiter ().GetResult ();
			

		}

		void DumpUmapp(UmApp umapp)
		{
			// Debug-level only, so these lines appear only when the log level is 0.
			Logger.D ("应用程序名:", umapp.Appname);
			Logger.D ("应用程序版本号:", umapp.Version);
			Logger.D (String.Format("应用程序构建号:{0}", umapp.Build));
			Logger.D (String.Format("应用需下载文件数:{0}", umapp.Files.Count));
			Logger.D (String.Format("应用下载完成后需执行动作数:Install: {0} Run: {1}", umapp.InstallActions.Count, umapp.RunActions.Count));
		}


	}
}
