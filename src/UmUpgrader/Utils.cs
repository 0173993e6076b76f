using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace UmUpgrader
{
	class Utils
	{
		static Utils gUtils = new Utils();
		public static Utils shared()
		{
			return gUtils;
		}





		public UmApp ReadFromJson(string json)
		{
			UmApp app = new UmApp();
			MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json));


			DataContractJsonSerializer deserializer = new DataContractJsonSerializer(app.GetType());
			UmApp umapp = deserializer.ReadObject(stream) as UmApp;
			stream.Close();
			return umapp;

		}

		public string WriteToJson(UmApp app)
		{
			MemoryStream stream1 = new MemoryStream();

			DataContractJsonSerializer ser = new
				DataContractJsonSerializer(typeof(UmApp));
			ser.WriteObject(stream1, app);

			byte[] json = stream1.ToArray();
			stream1.Close();
			return Encoding.UTF8.GetString(json, 0, json.Length);
		}
	}
}
