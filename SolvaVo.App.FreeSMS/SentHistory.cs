/*
 * Formats one sent-message record as a single comma-separated line, leaving out null fields.
 */
using System;
using System.Text;

namespace SolvaVo.App.FreeSMS
{
	/// <summary>
	/// ISP가 제공하는 전송 기록.
	/// </summary>
	public class SentHistory
	{
		public string ID;
		public DateTime Sent;
		public string Status;
		public string[] Recipients;
		public string Sender;
		public string Message;

		/// <summary>
		/// Convert the informations of a sending to string.
		/// </summary>
		/// <returns>String</returns>
		public override string ToString()
		{
			StringBuilder b = new StringBuilder();
			if (ID != null)
				b.AppendFormat("{0}: ", ID);

			// The send time is always written, since a DateTime cannot be null.
			b.AppendFormat("시각:{0}, ", Sent);

			if (Status != null)
				b.AppendFormat("결과:{0}, ", Status);

			if (Message != null)
			{
				// Messages over 10 characters are cut to their first 10 followed by "...".
				if (Message.Length>10)
					b.AppendFormat("내용:{0}..., ", Message.Substring(0,10));
				else
					b.AppendFormat("내용:{0}, ", Message);
			}

			if (Sender != null)
				b.AppendFormat("보낸 번호:{0}, ", Sender);

			// Only the first recipient is shown.
			if (Recipients != null)
				b.AppendFormat("받는 번호:{0}", Recipients[0]);

			// Drops the separator left by whichever field was written last.
			if (b.ToString().EndsWith(", "))
				b.Remove(b.Length -2, 2);

			return b.ToString();
		}
	}
}
