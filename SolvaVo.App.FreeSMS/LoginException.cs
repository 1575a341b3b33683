using System;

namespace SolvaVo.App.FreeSMS
{
	/// <summary>
	/// Exception thrown when login is failed.
	/// </summary>
	public class LoginException : Exception
	{
		/// <summary>
		/// Default constructor
		/// </summary>
		public LoginException() : base("ID나 비밀 번호를 확인하십시오.")
		{}

		/// <summary>
		/// Constructor to set message
		/// </summary>
		/// <param name="message">message</param>
		public LoginException(string message) : base(message)
		{}
	}
}
