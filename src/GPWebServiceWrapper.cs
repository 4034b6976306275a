using System;
using System.Configuration;
using System.Net;
using System.Text;

namespace GPWebServiceWrapper
{
	/// <summary>
	/// Client of the vendor's version web service: an HTTP GET of the URL in the setting
	/// "VersionWebServiceUrl" with the tool's internal number as the query parameter InternalNo.
	/// </summary>
	public class GPWebService_ToolVersionInfo
	{
		/// <param name="internalNo">the tool's internal number</param>
		/// <param name="rt">the XML of the tool's VersionInfo records, or the error message</param>
		/// <returns>0 when answered, negative when the web service can't be reached</returns>
		public int GetToolVersionInfo(ref string internalNo, out string rt)
		{
			string url = ConfigurationManager.AppSettings["VersionWebServiceUrl"];
			try
			{
				using (WebClient wc = new WebClient())
				{
					wc.Encoding = Encoding.UTF8;
					wc.QueryString.Add("InternalNo", internalNo);
					rt = wc.DownloadString(url);
				}
			}
			catch(Exception e)
			{
				rt = e.Message;
				return -1;
			}
			return 0;
		}
	}
}
