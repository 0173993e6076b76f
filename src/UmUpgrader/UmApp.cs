/*
 * Data contracts for the package description JSON: an app's name, dotted version and build number,
 * the files to fetch with optional SHA-256 checksums, and actions run after install and on every
 * launch.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;

namespace UmUpgrader
{
	[DataContract]
	class UmAction
	{
		[DataMember]
		public string Action { get; set; }
		[DataMember]
		public string Data { get; set;}
		[DataMember]
		public string Message{ get; set;}
	}

	[DataContract]
	class UmFile
	{
		[DataMember]
		public string Download{ get; set; }
		[DataMember]
		public string Path { get; set;}
		[DataMember]
		public string Checksum{ get; set; }
	}

	[DataContract]
	internal class UmApp
	{
		[DataMember]
		public string Appname { get; set; }
		[DataMember]
		public string Version { get; set; }
		[DataMember]
		public int Build { get; set; }

		[DataMember]
		public List<UmFile> Files { get; set;}

		[DataMember]
		public List<UmAction> InstallActions { get; set;}
		[DataMember]
		public List<UmAction> RunActions { get; set;}

		public UmApp ()
		{
			// DataContractJsonSerializer does not run this constructor, so these defaults apply
			// only to instances built with new, such as the one SelfUpdate writes.
			Appname = "";
			Version= "1.0.0";
			Build = 0;
			Files = new List<UmFile>();
			InstallActions = new List<UmAction>();
			RunActions = new List<UmAction>();
		}
	}


}
