/*
 * Builds a multipart/form-data body: each AddItem appends one part headed by the boundary, and
 * GetBody adds the closing boundary. The boundary is made from the current time's ticks. The text
 * is encoded with the given encoding only when GetBody is called.
 */
using System;
using System.Text;

namespace SolvaVo.Library.Web
{
	/// <summary>
	/// A multipart/form-data POST body.
	/// </summary>
	public class MultipartPost : IPostHandler
	{
		private Encoding TheEncoding;
		private string Boundary = "----SWebAgent" + DateTime.Now.Ticks.ToString("x");
		private StringBuilder Body = new StringBuilder();

		/// <param name="encoding">Encoding of the values.</param>
		public MultipartPost(Encoding encoding)
		{
			TheEncoding = encoding;
		}

		public string ContentType
		{
			get { return "multipart/form-data; boundary=" + Boundary; }
		}

		public byte[] GetBody()
		{
			return TheEncoding.GetBytes(Body.ToString() + "--" + Boundary + "--\r\n");
		}

		public void AddItem(string name, string value)
		{
			Body.AppendFormat("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n", Boundary, name, value);
		}
	}
}
