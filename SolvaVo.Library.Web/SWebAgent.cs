using System.IO;
using System.Net;
using System.Text;

namespace SolvaVo.Library.Web
{
	/// <summary>
	/// A browser-like agent: one request at a time, cookies kept across requests.
	/// </summary>
	public class SWebAgent
	{
		private Encoding TheEncoding;

		/// <summary>
		/// Proxy used for every request when set.
		/// </summary>
		public WebProxy TheProxy;

		/// <summary>
		/// Cookies kept across all requests of this agent.
		/// </summary>
		public CookieContainer TheCookies = new CookieContainer();

		/// <summary>
		/// The request made by the last GoToNext, not sent yet.
		/// </summary>
		public HttpWebRequest Req;

		/// <summary>
		/// When set, the next send is a POST of its body; the send clears it.
		/// </summary>
		public IPostHandler ThePostHandler;

		/// <param name="encoding">Encoding of the pages read.</param>
		public SWebAgent(Encoding encoding)
		{
			TheEncoding = encoding;
		}

		/// <summary>
		/// Creates the next request, exposed as Req until it is sent.
		/// </summary>
		public void GoToNext(string url)
		{
			Req = (HttpWebRequest)WebRequest.Create(url);
			Req.CookieContainer = TheCookies;
			if (TheProxy != null)
				Req.Proxy = TheProxy;
		}

		private HttpWebResponse Send()
		{
			if (ThePostHandler != null)
			{
				byte[] Body = ThePostHandler.GetBody();
				Req.Method = "POST";
				Req.ContentType = ThePostHandler.ContentType;
				Req.ContentLength = Body.Length;
				ThePostHandler = null;
				using (Stream RequestStream = Req.GetRequestStream())
					RequestStream.Write(Body, 0, Body.Length);
			}
			return (HttpWebResponse)Req.GetResponse();
		}

		/// <summary>
		/// Sends the request and returns the whole response, decoded with the agent's encoding.
		/// </summary>
		public string SendRequestAndReadAllHtml()
		{
			using (HttpWebResponse Response = Send())
			using (StreamReader Reader = new StreamReader(Response.GetResponseStream(), TheEncoding))
				return Reader.ReadToEnd();
		}

		/// <summary>
		/// Sends the request and reads nothing of the response.
		/// </summary>
		public void SendRequestAndClose()
		{
			Send().Close();
		}
	}
}
