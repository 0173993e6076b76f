/*
 * Runs the built upgrader exe end to end and checks its results. Each test instance makes a temp
 * root holding two folders: a work folder with a copy of the exe and its config, and a srv folder
 * whose files a background HttpListener serves on a free loopback port. A test publishes manifest
 * JSON into srv, built with App, Act and FileA, then calls Run to start the exe under mono. It
 * then checks the work folder, the captured stdout and the list of requested paths. Dispose closes
 * the listener, which ends Serve, then deletes the temp root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace UmUpgrader.Tests
{
	// Runs the built UmUpgrader.exe under mono in a temp folder, against a temp folder served on 127.0.0.1.
	public class UmUpgraderTests : IDisposable
	{
		/// <summary>
		/// Goes five levels up from the test output folder to the upgrader's Debug net48 build, so
		/// the constructor's File.Copy fails if that build is absent.
		/// </summary>
		static readonly string BUILT = Path.GetFullPath (Path.Combine (AppContext.BaseDirectory, "../../../../../src/UmUpgrader/bin/Debug/net48"));
		readonly string root = Directory.CreateTempSubdirectory ("umupgrader").FullName;
		readonly string work, srv, uri;
		readonly HttpListener listener = new HttpListener ();
		/// <summary>
		/// Holds request paths with the leading slash removed; Serve appends to it under its lock,
		/// and tests read it after the exe has ended.
		/// </summary>
		readonly List<string> requests = new List<string> ();

		public UmUpgraderTests ()
		{
			work = Directory.CreateDirectory (Path.Combine (root, "work")).FullName;
			srv = Directory.CreateDirectory (Path.Combine (root, "srv")).FullName;
			File.Copy (Path.Combine (BUILT, "UmUpgrader.exe"), Path.Combine (work, "UmUpgrader.exe"));
			// Binding to port 0 lets the OS choose a free port, which is read and then released so
			// the HttpListener can take the same port.
			TcpListener tcp = new TcpListener (IPAddress.Loopback, 0);
			tcp.Start ();
			uri = "http://127.0.0.1:" + ((IPEndPoint)tcp.LocalEndpoint).Port + "/";
			tcp.Stop ();
			// Must come after uri is set, since the written config embeds it as the update server.
			Configure ("UmUpgrader.exe");
			listener.Prefixes.Add (uri);
			listener.Start ();
			// A background thread, so the loop blocked in GetContext does not keep the test
			// process alive.
			new Thread (Serve) { IsBackground = true }.Start ();
		}

		// The exe's settings, with the update server pointed at this test's server.
		void Configure (string exe)
		{
			File.WriteAllText (Path.Combine (work, exe + ".config"), $"<configuration><appSettings><add key=\"VerServerUri\" value=\"{uri}\"/></appSettings></configuration>");
		}

		void Serve ()
		{
			while (true) {
				HttpListenerContext ctx;
				try {
					// Throws once Dispose closes the listener, and that is the only way this loop
					// ends.
					ctx = listener.GetContext ();
				} catch (Exception) {
					return;
				}
				// For example, a request for /v.json maps to srv/v.json; an unknown name gets a
				// 404 with an empty body, which is how tests make a URI unfetchable.
				string name = ctx.Request.Url.AbsolutePath.TrimStart ('/');
				lock (requests)
					requests.Add (name);
				string file = Path.Combine (srv, name);
				if (File.Exists (file)) {
					byte[] data = File.ReadAllBytes (file);
					ctx.Response.ContentLength64 = data.Length;
					ctx.Response.OutputStream.Write (data, 0, data.Length);
				} else {
					ctx.Response.StatusCode = 404;
				}
				ctx.Response.Close ();
			}
		}

		public void Dispose ()
		{
			listener.Close ();
			// Only an IOException is swallowed, so a file still held open does not fail the test;
			// other exceptions still surface.
			try {
				Directory.Delete (root, true);
			} catch (IOException) {
			}
		}

		string Run (string args, string exe = "UmUpgrader.exe")
		{
			// With empty args the command line is the exe name and a trailing space; stdout is
			// captured for the assertions.
			ProcessStartInfo psi = new ProcessStartInfo ("mono", exe + " " + args) { WorkingDirectory = work, RedirectStandardInput = true, RedirectStandardOutput = true };
			psi.Environment ["LANG"] = "C.UTF-8";
			using Process p = Process.Start (psi);
			// Closing stdin at once means any key wait in the exe reads end of input instead of
			// blocking the test.
			p.StandardInput.Close ();
			Task<string> output = p.StandardOutput.ReadToEndAsync ();
			// Allows 120000 ms for stdout to reach its end; Result then holds everything the exe
			// printed.
			Assert.True (output.Wait (120000), "UmUpgrader did not end");
			return output.Result;
		}

		static void WaitFor (Func<bool> done)
		{
			// Polls up to 600 times at 100 ms, about a minute, then asserts once more; this is for
			// work that the exe's started processes finish after Run returns.
			for (int i = 0; i < 600 && !done (); i++)
				Thread.Sleep (100);
			Assert.True (done ());
		}

		/// <summary>
		/// Plain interpolation with no escaping; files, install and run must be ready-joined JSON
		/// objects, so App("Demo","1.0.0",1,"") yields empty Files, InstallActions and RunActions
		/// arrays.
		/// </summary>
		static string App (string name, string version, int build, string files, string install = "", string run = "")
		{
			return $"{{\"Appname\":\"{name}\",\"Version\":\"{version}\",\"Build\":{build},\"Files\":[{files}],\"InstallActions\":[{install}],\"RunActions\":[{run}]}}";
		}

		static string Act (string action, string data)
		{
			return $"{{\"Action\":\"{action}\",\"Data\":\"{data}\",\"Message\":\"{action}\"}}";
		}

		// A file a.txt served, and its entry in Files.
		string FileA (string path = "a.txt")
		{
			// Always serves srv/a.txt containing "A"; path only sets where the manifest says it is
			// installed.
			File.WriteAllText (Path.Combine (srv, "a.txt"), "A");
			return $"{{\"Download\":\"{uri}a.txt\",\"Path\":\"{path}\"}}";
		}

		void Publish (string name, string json)
		{
			File.WriteAllText (Path.Combine (srv, name), json);
		}

		string Installed (string version, int build)
		{
			// Fakes an existing install in work/app; the empty old.txt marks where the previous
			// app ends up after an upgrade.
			string app = Directory.CreateDirectory (Path.Combine (work, "app")).FullName;
			File.WriteAllText (Path.Combine (app, "version.json"), App ("Demo", version, build, ""));
			File.WriteAllText (Path.Combine (app, "old.txt"), "");
			return app;
		}

		[Theory]
		[InlineData ("help")]
		[InlineData ("-h")]
		[InlineData ("--help")]
		[InlineData ("/?")]
		public void HelpPrintsUsageWithVersion (string arg)
		{
			string output = Run (arg);
			Assert.Contains ("UmUpgrader Version: 1.0.13", output);
			Assert.Contains (uri + "UmUpgrader.json", output);
		}

		[Fact]
		public void InstallDownloadsFilesAndRunsInstallActions ()
		{
			// Creating zip/dir and taking its Parent yields the zip folder with a subfolder in one
			// call.
			string zip = Directory.CreateDirectory (Path.Combine (root, "zip", "dir")).Parent.FullName;
			File.WriteAllText (Path.Combine (zip, "keep.txt"), "");
			File.WriteAllText (Path.Combine (zip, "gone.txt"), "");
			File.WriteAllText (Path.Combine (zip, "dir", "in.txt"), "");
			// The archive holds keep.txt, gone.txt and dir/in.txt; the install actions unzip it,
			// delete one file, remove the folder, and include an unknown action that must only be
			// reported.
			ZipFile.CreateFromDirectory (zip, Path.Combine (srv, "pack.zip"));
			string json = App ("Demo", "1.0.0", 1, FileA ("sub/a.txt") + $",{{\"Download\":\"{uri}pack.zip\",\"Path\":\"pack.zip\"}}",
				Act ("unzip", "pack.zip") + "," + Act ("delete", "gone.txt") + "," + Act ("deleteDir", "dir") + "," + Act ("bogus", "x"));
			Publish ("v.json", json);

			string output = Run (uri + "v.json app");
			string app = Path.Combine (work, "app");
			Assert.Equal ("A", File.ReadAllText (Path.Combine (app, "sub", "a.txt")));
			Assert.True (File.Exists (Path.Combine (app, "keep.txt")));
			Assert.False (File.Exists (Path.Combine (app, "gone.txt")));
			Assert.False (Directory.Exists (Path.Combine (app, "dir")));
			Assert.Contains ("不支持的指令: bogus x", output);
			// The installed version.json must equal the served manifest exactly, and the app.tmp
			// staging folder must be gone.
			Assert.Equal (json, File.ReadAllText (Path.Combine (app, "version.json")));
			Assert.False (Directory.Exists (app + ".tmp"));
		}

		/// <summary>
		/// Case one shows 1.10.0 outranks 1.9.0 even with a lower build, so parts compare
		/// numerically; case two shows a higher build alone upgrades an equal version.
		/// </summary>
		[Theory]
		[InlineData ("1.9.0", 5, "1.10.0", 1)]
		[InlineData ("2.0.0", 1, "2.0.0", 2)]
		public void UpdateReplacesOlderAppKeepingItUnderItsVersion (string oldVersion, int oldBuild, string version, int build)
		{
			Installed (oldVersion, oldBuild);
			Publish ("v.json", App ("Demo", version, build, FileA ()));
			Run (uri + "v.json app");
			Assert.True (File.Exists (Path.Combine (work, "app", "a.txt")));
			Assert.True (File.Exists (Path.Combine (work, $"app_{oldVersion}_{oldBuild}", "old.txt")));
		}

		[Theory]
		[InlineData ("1.9.0", 2)]
		[InlineData ("1.10.0", 1)]
		public void CurrentAppIsNotDownloaded (string installedVersion, int installedBuild)
		{
			// Installed versions equal to or newer than the published 1.9.0 build 2 must not
			// trigger a download.
			Installed (installedVersion, installedBuild);
			Publish ("v.json", App ("Demo", "1.9.0", 2, FileA ()));
			Assert.Contains ("您已经是最新版本了！", Run (uri + "v.json app"));
			Assert.DoesNotContain ("a.txt", requests);
			// One folder left means no backup or staging folder was created.
			Assert.Single (Directory.GetDirectories (work));
		}

		[Fact]
		public void ForceReinstallsCurrentAppKeepingItUnderTimestamp ()
		{
			Installed ("1.0.0", 1);
			Publish ("v.json", App ("Demo", "1.0.0", 1, FileA ()));
			Run ("--force " + uri + "v.json app");
			Assert.True (File.Exists (Path.Combine (work, "app", "a.txt")));
			string kept = Assert.Single (Directory.GetDirectories (work, "app_*"));
			// With equal versions the backup name is app_ followed by eight digits, an underscore
			// and six digits, rather than the version and build.
			Assert.Matches (@"app_\d{8}_\d{6}$", kept);
			Assert.True (File.Exists (Path.Combine (kept, "old.txt")));
		}

		[Fact]
		public void RunActionStartsProgramOfAppFolderAndGoesOnAfterFailure ()
		{
			string app = Installed ("1.0.0", 1);
			string probe = Path.Combine (Directory.CreateDirectory (Path.Combine (app, "bin")).FullName, "probe.sh");
			// The script writes its working directory into cwd.txt there, so the file appearing in
			// app shows that run actions start in the app folder.
			File.WriteAllText (probe, "#!/bin/sh\npwd > cwd.txt\n");
			File.SetUnixFileMode (probe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
			// The second action names a missing file; the output must show the failure message and
			// still reach the closing message.
			Publish ("v.json", App ("Demo", "1.0.0", 1, "", "", Act ("run", "bin/probe.sh") + "," + Act ("run", "missing.sh")));
			string output = Run (uri + "v.json app");
			Assert.Contains ("执行指令失败", output);
			Assert.Contains ("运行结束", output);
			// The script may finish after the exe exits, hence the polling wait.
			WaitFor (() => File.Exists (Path.Combine (app, "cwd.txt")));
			Assert.Equal (app, File.ReadAllText (Path.Combine (app, "cwd.txt")).Trim ());
		}

		[Fact]
		public void UnfetchableVersionUriWaitsForKeyUnlessNoNeedWait ()
		{
			string output = Run (uri + "missing.json app");
			Assert.Contains ("无法下载文件!", output);
			// Without --no-need-wait the exe prints its key prompt; the closed stdin keeps it from
			// hanging.
			Assert.Contains ("按任意键退出...", output);
			output = Run ("--no-need-wait " + uri + "missing.json app");
			Assert.Contains ("无法下载文件!", output);
			Assert.DoesNotContain ("按任意键退出...", output);
		}

		[Fact]
		public void MissingOrTamperedFileKeepsInstalledApp ()
		{
			string app = Installed ("1.0.0", 1), args = "--no-need-wait " + uri + "v.json app";
			// Lowercase hex SHA-256 of "B", the only content the second manifest accepts.
			string sum = Convert.ToHexString (SHA256.HashData (Encoding.UTF8.GetBytes ("B"))).ToLowerInvariant ();
			// Left without a closing brace so each manifest can append either "}" or a Checksum
			// field and then the brace.
			string b = FileA () + $",{{\"Download\":\"{uri}b.txt\",\"Path\":\"b.txt\"";
			Publish ("v.json", App ("Demo", "1.0.1", 1, b + "}"));
			// b.txt is not yet in srv, so its download gets a 404 and old.txt must stay in the
			// unchanged app.
			Assert.Contains ("无法下载文件!", Run (args));
			Assert.True (File.Exists (Path.Combine (app, "old.txt")));
			// Serving "A" against the checksum of "B" must fail verification and leave the app in
			// place.
			File.WriteAllText (Path.Combine (srv, "b.txt"), "A");
			Publish ("v.json", App ("Demo", "1.0.1", 1, b + $",\"Checksum\":\"{sum}\"}}"));
			Assert.Contains ("文件校验失败", Run (args));
			Assert.True (File.Exists (Path.Combine (app, "old.txt")));
			File.WriteAllText (Path.Combine (srv, "b.txt"), "B");
			Run (args);
			Assert.Equal ("B", File.ReadAllText (Path.Combine (app, "b.txt")));
		}

		[Fact]
		public void NoArgumentsInstallsDefaultAppBesideExe ()
		{
			// With no arguments the exe reads UmUpgrader.json and installs into a folder named by
			// Appname beside itself.
			Publish ("UmUpgrader.json", App ("Demo", "1.0.0", 1, FileA ()));
			Run ("");
			Assert.True (File.Exists (Path.Combine (work, "Demo", "a.txt")));

			// The renamed copy needs its own config and reads demoupdate.json, not a manifest
			// named after its full file name.
			File.Copy (Path.Combine (work, "UmUpgrader.exe"), Path.Combine (work, "demoupdate-v2.exe"));
			Configure ("demoupdate-v2.exe");
			Publish ("demoupdate.json", App ("Demo2", "1.0.0", 1, FileA ()));
			Run ("", "demoupdate-v2.exe");
			Assert.True (File.Exists (Path.Combine (work, "Demo2", "a.txt")));
		}

		[Fact]
		public void SelfUpdateReplacesExeThenInstallsDefaultApp ()
		{
			string exe = Path.Combine (work, "UmUpgrader.exe");
			string self = $"{{\"Download\":\"{uri}new.exe\",\"Path\":\"$EXENAME\"}}";
			// Path $EXENAME targets the running exe; a manifest version equal to the one the exe
			// reports counts as current, so new.exe is never fetched.
			Publish ("uuversion.json", App ("UmUpgrader", "1.0.13", 0, self));
			Assert.Contains ("您已经是最新版本了！", Run ("self-update"));
			Assert.DoesNotContain ("new.exe", requests);

			// The exe's bytes plus one trailing zero, so a successful replacement is detectable
			// byte for byte.
			byte[] served = [.. File.ReadAllBytes (exe), 0];
			File.WriteAllBytes (Path.Combine (srv, "new.exe"), served);
			Publish ("uuversion.json", App ("UmUpgrader", "1.0.14", 0, self));
			Publish ("UmUpgrader.json", App ("Demo", "1.0.0", 1, FileA ()));
			Run ("self-update");
			// The replacement and the default install finish after Run returns, so the test polls
			// for the Demo install before checking the exe and the removed self.tmp folder.
			WaitFor (() => File.Exists (Path.Combine (work, "Demo", "version.json")));
			Assert.Equal (served, File.ReadAllBytes (exe));
			Assert.False (Directory.Exists (Path.Combine (work, "self.tmp")));
		}
	}
}
