using System.Collections.Specialized;
using System.Text;
using System.Web;

namespace SolvaVo.Library.Web
{
	/// <summary>
	/// A form-urlencoded POST body.
	/// </summary>
	public class StringPost : IPostHandler
	{
		private Encoding TheEncoding;
		private StringBuilder Body = new StringBuilder();

		/// <summary>
		/// Items are encoded in UTF-8.
		/// </summary>
		public StringPost() : this(Encoding.UTF8)
		{}

		/// <param name="encoding">Encoding that names and values are URL-encoded with.</param>
		public StringPost(Encoding encoding)
		{
			TheEncoding = encoding;
		}

		public string ContentType
		{
			get { return "application/x-www-form-urlencoded"; }
		}

		public byte[] GetBody()
		{
			return Encoding.ASCII.GetBytes(Body.ToString());
		}

		/// <summary>
		/// Adds an item with an empty value.
		/// </summary>
		public void AddItem(string name)
		{
			AddItem(name, "");
		}

		public void AddItem(string name, int value)
		{
			AddItem(name, value.ToString());
		}

		public void AddItem(string name, string value)
		{
			if (Body.Length > 0)
				Body.Append('&');
			Body.Append(HttpUtility.UrlEncode(name, TheEncoding)).Append('=').Append(HttpUtility.UrlEncode(value, TheEncoding));
		}

		/// <summary>
		/// Appends already-encoded text as it is, separators included.
		/// </summary>
		public void AddRawItems(string text)
		{
			Body.Append(text);
		}

		/// <summary>
		/// Adds every input of a parsed form.
		/// </summary>
		public void AddItemRange(NameValueCollection items)
		{
			foreach (string Name in items)
				AddItem(Name, items[Name]);
		}
	}
}
