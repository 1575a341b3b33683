using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System.Web;

namespace SolvaVo.Library.Web
{
	/// <summary>
	/// A form of a parsed page.
	/// </summary>
	public class HtmlForm
	{
		/// <summary>
		/// The name and value of each input element, in page order.
		/// </summary>
		public NameValueCollection InputElements = new NameValueCollection();
	}

	/// <summary>
	/// Reads the forms of a page and their input elements.
	/// </summary>
	public class HtmlFormParser
	{
		/// <summary>
		/// Accepts attribute values without quotes and a form whose closing tag is missing.
		/// </summary>
		public bool TolerateStupidity;

		private List<HtmlForm> Forms = new List<HtmlForm>();

		/// <summary>
		/// The forms of the last page parsed, in order.
		/// </summary>
		public HtmlForm this[int index]
		{
			get { return Forms[index]; }
		}

		/// <summary>
		/// Parses a page; its forms replace those of the page parsed before.
		/// </summary>
		public void Parse(ref string html)
		{
			string FormEnd = TolerateStupidity ? @"(?:</form>|(?=<form\b)|$)" : "</form>";
			string Value = TolerateStupidity ? @"""([^""]*)""|'([^']*)'|([^\s>""']+)" : @"""([^""]*)""|'([^']*)'";
			Regex Attribute = new Regex(@"\b([\w-]+)\s*=\s*(?:" + Value + ")");

			Forms = new List<HtmlForm>();
			foreach (Match FormMatch in Regex.Matches(html, @"<form\b[^>]*>(.*?)" + FormEnd, RegexOptions.IgnoreCase | RegexOptions.Singleline))
			{
				HtmlForm Form = new HtmlForm();
				foreach (Match Input in Regex.Matches(FormMatch.Groups[1].Value, @"<input\b([^>]*)>", RegexOptions.IgnoreCase))
				{
					string Name = null, InputValue = "";
					foreach (Match Attr in Attribute.Matches(Input.Groups[1].Value))
					{
						string AttrValue = HttpUtility.HtmlDecode(Attr.Groups[2].Value + Attr.Groups[3].Value + Attr.Groups[4].Value);
						if (Attr.Groups[1].Value.ToLower() == "name")
							Name = AttrValue;
						else if (Attr.Groups[1].Value.ToLower() == "value")
							InputValue = AttrValue;
					}
					if (Name != null)
						Form.InputElements.Add(Name, InputValue);
				}
				Forms.Add(Form);
			}
		}
	}
}
