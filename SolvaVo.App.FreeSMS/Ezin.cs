/*
 * Implements an SMS provider by driving a Korean web site through one shared SWebAgent, whose
 * cookies carry the session from call to call. Login must run first: it walks a single sign-on
 * exchange and copies the resulting cookies onto the site's main host. The other operations then
 * fetch site pages, and find values by locating fixed HTML or JavaScript markers with IndexOf and
 * Substring. Send resolves the recipient to an address-book entry, registering it if absent, and
 * posts each page as a separate message, checking the server's alert text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Globalization;
using SolvaVo.Library.Web;

namespace SolvaVo.App.FreeSMS
{
	class Ezin : ISMSProvider
	{
		/// <summary>
		/// One agent is used for every request, so cookies set during Login are sent with every
		/// later request.
		/// </summary>
		private SWebAgent TheWebAgent;
		private Encoding TheKoreanEncoding;
		private string ID;
		private string Password;

		public Ezin()
		{
			// Page text is read as EUC-KR, and the same encoding is passed to the form posts built
			// in the contact and send methods.
			TheKoreanEncoding = Encoding.GetEncoding("EUC-KR");
			TheWebAgent = new SWebAgent(TheKoreanEncoding);
		}

		/// <summary>
		/// Forwards to the agent, so a proxy set here applies to all later requests.
		/// </summary>
		public WebProxy TheProxy
		{
			get
			{
				return TheWebAgent.TheProxy;
			}
			set
			{
				TheWebAgent.TheProxy = value;
			}
		}

		public void ShowAboutDialog()
		{
			System.Diagnostics.Process.Start("http://ezin.kr");
		}

		public void ShowSettingsDialog()
		{
		}

		public bool SupportsHistory
		{
			get { return true; }
		}

		public int BytesPerPage
		{
			get { return 80; }
		}

		public bool SupportsAddressBook
		{
			get { return true; }
		}

		public string Name
		{
			get { return "이지인"; }
		}

		public Contact[] GetAddressBook()
		{
			string Url = "http://ezin.kr/manage/excel.php";

			TheWebAgent.GoToNext(Url);
			string RawData = TheWebAgent.SendRequestAndReadAllHtml();

			List<Contact> ContactList = new List<Contact>();
			string[] Lines = RawData.Split('\n');
			// The first line and the last element of the split are skipped, so only the lines
			// between them become contacts.
			for (int LineIndex = 1; LineIndex < Lines.Length - 1; LineIndex++)
			{
				string[] RawColumns = Lines[LineIndex].Split('\t');
				// The tab-separated columns are used out of order: 0, 1, 6 and 5.
				Contact TheContact = new Contact(RawColumns[0], RawColumns[1], RawColumns[6], RawColumns[5]);
				ContactList.Add(TheContact);
			}

			return ContactList.ToArray();
		}

		public SentHistory[] GetHistories()
		{
			CultureInfo TheKorean = new CultureInfo("ko-KR");
			string Url = "http://ezin.kr/?tpf=message/sms/history";

			TheWebAgent.GoToNext(Url);
			string Html = TheWebAgent.SendRequestAndReadAllHtml();

			int SearchStartIndex = 0;
			int SearchEndIndex = 0;

			List<SentHistory> Histories = new List<SentHistory>();
			// SearchEndIndex acts as a cursor: each field search starts where the previous field
			// ended, so the five markers must appear in this order within each record. The loop
			// ends only when no further time cell is found.
			while (true)
			{
				// Time Sent
				SearchStartIndex = Html.IndexOf("<td colspan=2 align=center>", SearchEndIndex);
				if (SearchStartIndex == -1)
					break;
				SearchStartIndex = SearchStartIndex + "<td colspan=2 align=center>".Length;
				SearchEndIndex = Html.IndexOf("<", SearchStartIndex);
				string TimeSentString = Html.Substring(SearchStartIndex, SearchEndIndex - SearchStartIndex);
				
				// Sender
				SearchStartIndex = Html.IndexOf("<b class=blue12>", SearchEndIndex);
				SearchStartIndex = SearchStartIndex + "<b class=blue12>".Length;
				SearchEndIndex = Html.IndexOf("<", SearchStartIndex);
				string Sender = Html.Substring(SearchStartIndex, SearchEndIndex - SearchStartIndex);

				// Recipients
				SearchStartIndex = Html.IndexOf("<b class=blue12>", SearchEndIndex);
				SearchStartIndex = SearchStartIndex + "<b class=blue12>".Length;
				SearchEndIndex = Html.IndexOf("<", SearchStartIndex);
				string Recipients = Html.Substring(SearchStartIndex, SearchEndIndex - SearchStartIndex);

				// Message
				SearchStartIndex = Html.IndexOf("style='padding:0 0 0 10;'>", SearchEndIndex);
				SearchStartIndex = SearchStartIndex + "style='padding:0 0 0 10;'>".Length;
				SearchEndIndex = Html.IndexOf("<", SearchStartIndex);
				// Only the message text is HTML-decoded; the other fields are used as they appear
				// in the page.
				string Message = System.Web.HttpUtility.HtmlDecode(Html.Substring(SearchStartIndex, SearchEndIndex - SearchStartIndex));

				// Result
				SearchStartIndex = Html.IndexOf("align=center>", SearchEndIndex);
				SearchStartIndex = SearchStartIndex + "align=center>".Length;
				SearchEndIndex = Html.IndexOf("<", SearchStartIndex);
				string Result = Html.Substring(SearchStartIndex, SearchEndIndex - SearchStartIndex);

				// Parse
				SentHistory History = new SentHistory();
				History.Message = Message;
				History.Sender = Sender;
				// The recipient cell is kept as one string, wrapped in a single-element array.
				History.Recipients = new string[] { Recipients };
				// Dates are parsed with Korean culture rules to match the site's format.
				History.Sent = DateTime.Parse(TimeSentString, TheKorean);
				History.Status = Result;
				Histories.Add(History);
			}

			return Histories.ToArray();
		}

		public void Login(string id, string password)
		{
			StringPost Post = new StringPost();

			TheWebAgent.GoToNext("http://ezin.kr");
			string TopPage = TheWebAgent.SendRequestAndReadAllHtml();
			HtmlFormParser TopPageParser = new HtmlFormParser();
			// Only the first form on the top page is read; it supplies the hidden SSO fields used
			// in the next two requests.
			TopPageParser.Parse(ref TopPage);

			// This GET passes the client id and date to the SSO host before the credential post;
			// its response is not inspected.
			string Url = "http://member.whois.co.kr/member/?tpf=is_sso_login&whois_sso_cid=" + TopPageParser[0].InputElements["whois_sso_cid"] + "&whois_sso_current_date=" + TopPageParser[0].InputElements["whois_sso_current_date"];
			TheWebAgent.GoToNext(Url);
			TopPage = TheWebAgent.SendRequestAndReadAllHtml();

			Url = "https://member.whois.co.kr/member/?tpf=login";
			// The hidden values from the top page are posted back together with the credentials.
			Post.AddItem("whois_sso_cid", TopPageParser[0].InputElements["whois_sso_cid"]);
			Post.AddItem("whois_sso_ret_url", TopPageParser[0].InputElements["whois_sso_ret_url"]);
			Post.AddItem("whois_sso_current_date", TopPageParser[0].InputElements["whois_sso_current_date"]);
			Post.AddItem("whois_sso_id", id);
			Post.AddItem("whois_sso_pwd", password);
			Post.AddItem("is_ssl", "on");

			TheWebAgent.GoToNext(Url);
			TheWebAgent.ThePostHandler = Post;
			TopPage = TheWebAgent.SendRequestAndReadAllHtml();
			
			int SearchStart = 0;
			int SearchEnd = 0;

			// An alert in the login response is taken as failure, and its quoted text becomes the
			// exception message.
			SearchStart = TopPage.IndexOf("alert('");
			if (SearchStart > -1)
			{
				SearchStart += "alert('".Length;
				SearchEnd = TopPage.IndexOf("'", SearchStart);
				string AlertMessage = TopPage.Substring(SearchStart, SearchEnd - SearchStart);
				throw new LoginException("서버에서 다음과 같은 오류 메시지를 보내어 왔습니다 : " + AlertMessage);
			}

			// Without an alert, the page is expected to redirect through a JavaScript replace
			// call, and its quoted target is followed next.
			SearchStart = TopPage.IndexOf("replace('") + "replace('".Length;
			SearchEnd = TopPage.IndexOf("'", SearchStart);
			string NextLocation = TopPage.Substring(SearchStart, SearchEnd - SearchStart);
			Uri WhoisUri = new Uri("http://ezin.kr");
			// Cookies that match a subdomain of the site are re-added as plain name/value cookies
			// under the main host URI, so later requests to that host send them.
			foreach (Cookie EachCookie in TheWebAgent.TheCookies.GetCookies(new Uri("http://dummy.ezin.kr")))
			{
				Cookie RealCookie = new Cookie(EachCookie.Name, EachCookie.Value);
				TheWebAgent.TheCookies.Add(WhoisUri, RealCookie);
			}
			Url = NextLocation;
			TheWebAgent.GoToNext(Url);
			// Set after GoToNext, so it applies to the request for NextLocation. The response is
			// read directly instead of following its redirect.
			TheWebAgent.Req.AllowAutoRedirect = false;
			TopPage = TheWebAgent.SendRequestAndReadAllHtml();
			// The copy is repeated because the redirect response may set further cookies.
			foreach (Cookie EachCookie in TheWebAgent.TheCookies.GetCookies(new Uri("http://dummy.ezin.kr")))
			{
				Cookie RealCookie = new Cookie(EachCookie.Name, EachCookie.Value);
				TheWebAgent.TheCookies.Add(WhoisUri, RealCookie);
			}

            ID = id;
            Password = password;
		}

		public AccountStatistics GetStatus()
		{
			string Url = "http://ezin.kr/?tpf=message/sms/send";

			TheWebAgent.GoToNext(Url);
			string TopPage = TheWebAgent.SendRequestAndReadAllHtml();

			int SearchStart = 0;
			int SearchEnd = 0;

			SearchStart = TopPage.IndexOf("<b class=blue12>[");
			// Each marker that is missing raises UnexpectedServerResponseException, instead of
			// leaving a bad substring.
			if (SearchStart < 0)
				throw new UnexpectedServerResponseException("http://ezin.kr/?tpf=message/sms/send");
			SearchStart += "<b class=blue12>[".Length;
			SearchEnd = TopPage.IndexOf("]", SearchStart);

			AccountStatistics Statistics = new AccountStatistics();
			Statistics.UserName = TopPage.Substring(SearchStart, SearchEnd - SearchStart);

			SearchStart = TopPage.IndexOf("무료 문자 : ", SearchEnd);
			if (SearchStart < 0)
				throw new UnexpectedServerResponseException("http://ezin.kr/?tpf=message/sms/send");
			SearchStart += "무료 문자 : ".Length;
			SearchEnd = TopPage.IndexOf(" ", SearchStart);

			Statistics.ServerType = AccountStatisticsType.DailyFixedWithKnownUsage;
			// The free quota is fixed at five a day. The page shows the remaining count, so Used
			// is derived: if 3 remain, Used = 5 - 3 = 2.
			Statistics.Max = 5;

			try
			{
				Statistics.Used = Statistics.Max - int.Parse(TopPage.Substring(SearchStart, SearchEnd - SearchStart));
			}
			catch (FormatException ex)
			{
				throw new UnexpectedServerResponseException(ex.Message, "http://ezin.kr/?tpf=message/sms/send");
			}

			return Statistics;
		}

		// id와 연락처를 한 쌍으로 검색합니다.
		// result:
		// - null 값을 반환하면 존재하지 않음. 
		// - 아니면 id로 출력
		private string GetContactID(string phoneNumber)
		{
			// Search, register if absent, then search once more. A second miss means registration
			// did not take effect, and an exception is raised.
			string ContactID = SearchForContactID(phoneNumber);
			if (ContactID == null)
			{
				RegisterContact(phoneNumber);
				ContactID = SearchForContactID(phoneNumber);
                if (ContactID == null)
					throw new ApplicationException("주소록에 등록할 수 없습니다.");
			}

			return ContactID;
		}

		// 서버에 검색을 요청하여 아이디를 반환합니다.
		// result:
		// - null 인 경우 못찾은 것
		// - null이 아닌 경우 찾은 것
		private string SearchForContactID(string phoneNumber)
		{
			string Url = "http://ezin.kr/?tpf=manage/index";
			TheWebAgent.GoToNext(Url);
			StringPost Post = new StringPost(TheKoreanEncoding);
			// Searches the address book by the hp field. The first list[] checkbox value in the
			// results is taken as the contact's id.
			Post.AddItem("field", "hp");
			Post.AddItem("keyword", phoneNumber);
			Post.AddItem("x", 49);
			Post.AddItem("y", 1);
			TheWebAgent.ThePostHandler = Post;
			string RawHtml = TheWebAgent.SendRequestAndReadAllHtml();

			int ContactIDStart = RawHtml.IndexOf("name=list[] value='");
			if (ContactIDStart < 0)
				return null;
			ContactIDStart += "name=list[] value='".Length;
			int ContactIDEnd = RawHtml.IndexOf("'", ContactIDStart);
			string ContactID = RawHtml.Substring(ContactIDStart, ContactIDEnd - ContactIDStart);

			return ContactID;
		}

		private void RegisterContact(string phoneNumber)
		{
			// 000-000-0000 연락처만 등록가능
			string[] PhoneNumber = phoneNumber.Split('-');
			// Exactly three dash-separated parts are required, because each part fills its own
			// hp1, hp2 or hp3 field. For example, "010-1234-5678" passes, but "01012345678"
			// throws.
			if (PhoneNumber.Length != 3)
				throw new FormatException(phoneNumber + "는 올바르지 않습니다. -를 포함한 형식이 필요합니다.");

			string Url = "https://ezin.kr/?tpf=manage/name_register_process";
			TheWebAgent.GoToNext(Url);
			MultipartPost Post = new MultipartPost(TheKoreanEncoding);
			// Every contact registered this way gets the same fixed name.
			Post.AddItem("name_kor", "무료SMS보내기");
			Post.AddItem("hp1", PhoneNumber[0]);
			Post.AddItem("hp2", PhoneNumber[1]);
			Post.AddItem("hp3", PhoneNumber[2]);
			TheWebAgent.ThePostHandler = Post;
			TheWebAgent.SendRequestAndReadAllHtml();
		}

		public void Send(SMS package)
		{
			// 먼저 이미 등록된 이이디인지를 주소록을 확인한 다음
			// 숫자가 연락처가 아닌 경우 (000-0000-0000형식으로 입력된 경우) 새로 연락ㅊ
			// 하는 작업을 함
			string Recipient = package.Recipients[0];
			string PhoneNumber;
			if (!Recipient.Contains("-"))
			{
				StringBuilder NewPhoneNumber = new StringBuilder();
				NewPhoneNumber.Append(Recipient.Substring(0, 3));
				NewPhoneNumber.Append('-');
				NewPhoneNumber.Append(Recipient.Substring(3, Recipient.Length - 7));
				NewPhoneNumber.Append('-');
				NewPhoneNumber.Append(Recipient.Substring(Recipient.Length - 4));
				PhoneNumber = NewPhoneNumber.ToString();
			}
			else
				PhoneNumber = Recipient;

			string ContactID = GetContactID(PhoneNumber);

			// Each page is posted as its own message to the same contact. An exception on one page
			// stops the loop, and earlier pages have already been sent.
			foreach (string Page in package.Pages)
			{
				string Url = "http://ezin.kr/?tpf=message/sms/send_process";
				TheWebAgent.GoToNext(Url);
				StringPost Post = new StringPost(TheKoreanEncoding);
				Post.AddItem("sender_hp", package.MyNumber);
				// The contact id is sent with a trailing "|".
				Post.AddItem("address_case", ContactID + "|");
				Post.AddItem("mail_content", Page);
				Post.AddItem("txtByte", "0");
                Post.AddItem("address_type", "G");
				Post.AddItem("send_type", "D");
				TheWebAgent.ThePostHandler = Post;

				string Html = TheWebAgent.SendRequestAndReadAllHtml();

				int ResultStart = 0;
				int ResultEnd = 0;
				ResultStart = Html.IndexOf("alert(\"");
				if (ResultStart < 0)
					throw new ApplicationException("알 수 없는 이유로 전송에 실패하였습니다.");
				ResultStart += "alert(\"".Length;
				ResultEnd = Html.IndexOf("\"", ResultStart);
				string Result = Html.Substring(ResultStart, ResultEnd - ResultStart);
				// Only an alert that contains the success phrase counts as sent. Any other alert
				// text is passed to the caller in the exception.
				if (!Result.Contains("발송 되었습니다"))
					throw new ApplicationException("서버에서 다음과 같은 메시지를 보내 왔습니다 : " + Result);
			}
		}
	}
}
