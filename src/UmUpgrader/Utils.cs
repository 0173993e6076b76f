/*
 * Shared singleton that converts UmApp to and from UTF-8 JSON using DataContractJsonSerializer.
 */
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
			MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json));


			DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(UmApp));
			// as yields null rather than throwing when the result is not an UmApp; malformed JSON
			// still throws from ReadObject.
			UmApp umapp = deserializer.ReadObject(stream) as UmApp;
			stream.Close();
			return umapp;

		}

		public string WriteToJson(UmApp app)
		{
			MemoryStream stream = new MemoryStream();

			DataContractJsonSerializer ser = new
				DataContractJsonSerializer(typeof(UmApp));
			ser.WriteObject(stream, app);

			byte[] json = stream.ToArray();
			stream.Close();
			return Encoding.UTF8.GetString(json, 0, json.Length);
		}
	}
}
