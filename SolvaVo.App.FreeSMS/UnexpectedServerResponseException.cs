using System;

namespace SolvaVo.App.FreeSMS
{
	/// <summary>
	/// Exception when a server does not respond as expected.
	/// </summary>
	public class UnexpectedServerResponseException : Exception
	{
		/// <summary>
		/// URL of the server returned a bad response.
		/// </summary>
		protected string _URL;

		/// <summary>
		/// Get the response-server's URL
		/// </summary>
		public string URL
		{
			get
			{
				return _URL;
			}
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="url">URL of the server that gives bad response.</param>
		public UnexpectedServerResponseException(string url) 
			: base("웹 서버에서 기대하지 않은 응답을 했습니다. 서버가 변경되었을 가능성이 크므로, 개발자에게 보고해 주십시오.") 
		{
			// The URL is kept apart from the message so callers can report which page changed
			// without parsing the localized text.
			_URL = url;
		}

		/// <summary>
		/// Constructor with custom message.
		/// </summary>
		/// <param name="message">Custom message.</param>
		/// <param name="url">URL of the server that gives bad response.</param>
		public UnexpectedServerResponseException(string message, string url) : base(message) 
		{
			// The custom message replaces the default advice to report to the developer, and the
			// URL is still recorded.
			_URL = url;
		}
	}
}
