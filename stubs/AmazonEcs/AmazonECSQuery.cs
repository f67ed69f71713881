// Stand-in for the Amazon ECS query library's client (Amazon.ECS.Query.AmazonECSQuery), which is
// not in the repo. ItemSearch sends a signed REST ItemSearch request to the "AmazonEcsServiceUrl"
// app setting (or the AppDomain data of that name), else to a server on 127.0.0.1, and reads the XML reply into the model classes.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Amazon.ECS.Model;

namespace Amazon.ECS.Query
{
	public class AmazonECSQuery
	{
		protected string m_awsAccessKeyId, m_associateTag, m_awsSecretKey;

		public AmazonECSQuery(string awsAccessKeyId, string associateTag, string awsSecretKey)
		{
			m_awsAccessKeyId = awsAccessKeyId;
			m_associateTag = associateTag;
			m_awsSecretKey = awsSecretKey;
		}

		public ItemSearchResponse ItemSearch(ItemSearchRequest request)
		{
			SortedDictionary<string, string> prms = new SortedDictionary<string, string>(StringComparer.Ordinal);
			prms["Service"] = "AWSECommerceService";
			prms["Operation"] = "ItemSearch";
			prms["AWSAccessKeyId"] = m_awsAccessKeyId;
			prms["AssociateTag"] = m_associateTag;
			prms["Timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
			prms["SearchIndex"] = request.SearchIndex;
			prms["Keywords"] = request.Keywords;
			if (request.Brand != null)
				prms["Brand"] = request.Brand;
			if (request.ResponseGroup.Count > 0)
				prms["ResponseGroup"] = string.Join(",", request.ResponseGroup.ToArray());

			Uri url = new Uri(ConfigurationManager.AppSettings["AmazonEcsServiceUrl"] ?? AppDomain.CurrentDomain.GetData("AmazonEcsServiceUrl") as string ?? "http://127.0.0.1:8092/onca/xml");
			StringBuilder query = new StringBuilder();
			foreach (KeyValuePair<string, string> prm in prms)
				query.Append(query.Length == 0 ? "" : "&").Append(prm.Key).Append('=').Append(Uri.EscapeDataString(prm.Value ?? ""));
			string toSign = "GET\n" + url.Host.ToLower() + "\n" + url.AbsolutePath + "\n" + query;
			using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(m_awsSecretKey)))
				query.Append("&Signature=").Append(Uri.EscapeDataString(Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(toSign)))));

			using (WebClient client = new WebClient())
			using (XmlReader reader = XmlReader.Create(new System.IO.StringReader(client.DownloadString(url.GetLeftPart(UriPartial.Path) + "?" + query))))
			{
				reader.MoveToContent();
				return (ItemSearchResponse)new XmlSerializer(typeof(ItemSearchResponse), reader.NamespaceURI).Deserialize(reader);
			}
		}
	}
}
