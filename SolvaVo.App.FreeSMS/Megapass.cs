/*
 * Implements an SMS provider by scripting a web site through one shared SWebAgent. Login posts
 * credentials and relays the forms it gets back through a chain of authentication pages.
 * GetStatus, GetAddressBook, GetHistories and Send then each fetch or post one page and pick
 * values out of the reply by searching for fixed text markers. Every request goes through the same
 * agent, so the requests Login made come before the later ones on that agent.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SolvaVo.Library.Web;
using System.Net;

namespace SolvaVo.App.FreeSMS
{
    /// <summary>
    /// Offers no paging or splitting of its own: Send posts whatever pages the SMS package already
    /// holds.
    /// </summary>
    class Megapass : ISMSProvider
    {
        /// <summary>
        /// Carries every request, so the proxy and anything the agent keeps between requests apply
        /// to all methods.
        /// </summary>
        private SWebAgent TheWebAgent;
        /// <summary>
        /// Used for the agent and for posts that carry user text (credentials and message pages);
        /// the address-book and relay posts use StringPost's parameterless form.
        /// </summary>
        private Encoding TheKoreanEncoding;

        public Megapass()
        {
            TheKoreanEncoding = Encoding.GetEncoding("EUC-KR");
            // The encoding must exist before the agent is built, hence this order.
            TheWebAgent = new SWebAgent(TheKoreanEncoding);
        }

        #region ISMSProvider 멤버

        public void ShowAboutDialog()
        {
        }

        public void ShowSettingsDialog()
        {
        }

        /// <summary>
        /// Stores nothing here; reads and writes go straight to the agent.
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

        public bool SupportsHistory
        {
            get { return true; }
        }

        public int BytesPerPage
        {
            // Fixed page size in bytes that callers can use when splitting a message; Send posts
            // each page as given.
            get { return 80; }
        }

        public bool SupportsAddressBook
        {
            get { return true; }
        }

        public string Name
        {
            get { return "메가패스"; }
        }

        public Contact[] GetAddressBook()
        {
            TheWebAgent.GoToNext("http://mzsms.megapass.net/MegaSms/mobile/sms/address_downloader.html");
            StringPost post = new StringPost();
            // Raw items are appended as they are, without passing through the Korean encoding.
            post.AddRawItems("param=LIST&type=csv");
            TheWebAgent.ThePostHandler = post;
            string result = TheWebAgent.SendRequestAndReadAllHtml();
            int lineStart = 0;
            int lineEnd = 0;
            // Skips the first CRLF-terminated line as a header; for "h\r\na|b|c|d\r\n" lineStart
            // becomes 3.
            lineStart = result.IndexOf("\r\n") + "\r\n".Length;
            List<Contact> contacts = new List<Contact>();
            while (true)
            {
                lineEnd = result.IndexOf("\r\n", lineStart);
                // Only lines ending in CRLF are read, so trailing text without one is dropped.
                if (lineEnd < 0)
                {
                    break;
                }
                string line = result.Substring(lineStart, lineEnd - lineStart);
                string[] fields = line.Split('|');
                // Takes the first four '|' fields in order; a line with fewer than four throws
                // IndexOutOfRangeException.
                Contact contact = new Contact(fields[0], fields[1], fields[2], fields[3]);
                contacts.Add(contact);
                lineStart = lineEnd + "\r\n".Length;
            }
            return contacts.ToArray();
        }

        public SentHistory[] GetHistories()
        {
            TheWebAgent.GoToNext("http://mzsms.megapass.net/MegaSms/mobile/sms/send_list.html");
            string result = TheWebAgent.SendRequestAndReadAllHtml();
            int start = 0;
            int index = 0;
            List<SentHistory> histories = new List<SentHistory>();
            while (true)
            {
                // Each record starts at a "td2" cell holding the ID; the loop ends when no such
                // cell remains or its text is empty.
                start = result.IndexOf("\"td2\">", index);
                if (start == -1)
                {
                    break;
                }
                start += "\"td2\">".Length;
                index = result.IndexOf("<", start);
                string id = result.Substring(start, index - start);
                if (id.Length == 0)
                {
                    break;
                }
                start = result.IndexOf("\"td3\">", index);
                start += "\"td3\">".Length;
                index = result.IndexOf("<", start);
                string time = result.Substring(start, index - start);
                // Status is read from the next title attribute after the time cell.
                start = result.IndexOf("title=\"", index) + "title=\"".Length;
                index = result.IndexOf("\"", start);
                string status = result.Substring(start, index - start);
                start = result.IndexOf("', '", index) + "', '".Length;
                // Skips two "', '" separators, so the recipient is the third quoted argument that
                // follows.
                start = result.IndexOf("', '", start) + "', '".Length;
                index = result.IndexOf("'", start);
                string recipient = result.Substring(start, index - start);
                // Searches from the recipient's start, so this lands on the fourth argument, the
                // sender.
                start = result.IndexOf("', '", start) + "', '".Length;
                index = result.IndexOf("'", start);
                string sender = result.Substring(start, index - start);
                // The message body is the next value attribute.
                start = result.IndexOf("value=\"", index) + "value=\"".Length;
                index = result.IndexOf("\"", start);
                string message = result.Substring(start, index - start);
                SentHistory history = new SentHistory();
                history.ID = id;
                history.Message = message;
                // Each history entry holds exactly one recipient.
                history.Recipients = new string[] { recipient };
                history.Sender = sender;
                // Parsed with the current culture; a time text it cannot read throws
                // FormatException.
                history.Sent = DateTime.Parse(time);
                history.Status = status;
                histories.Add(history);
            }
            return histories.ToArray();
        }

        public void Login(string id, string password)
        {
            TheWebAgent.GoToNext("https://megazone.megapass.net/common/login_form.html");
            StringPost post = new StringPost(TheKoreanEncoding);
            // The site expects a return URL alongside the credentials.
            post.AddItem("wbSurl", "http://megazone.megapass.net/top/index.html");
            post.AddItem("ktloginid", id);
            post.AddItem("password", password);
            TheWebAgent.ThePostHandler = post;
            string result = TheWebAgent.SendRequestAndReadAllHtml();
            HtmlFormParser parser = new HtmlFormParser();
            // Set before Parse so the parser accepts the reply's markup.
            parser.TolerateStupidity = true;
            parser.Parse(ref result);
            TheWebAgent.GoToNext("https://login.megapass.net/auth/loginauth.php");
            StringPost post2 = new StringPost();
            // Reposts every input of the first form in the reply to the next authentication page.
            post2.AddItemRange(parser[0].InputElements);
            TheWebAgent.ThePostHandler = post2;
            result = TheWebAgent.SendRequestAndReadAllHtml();
            // The URL-encoded "&wbResult=N&" in the reply marks a failed login, reported as
            // LoginException.
            if (result.Contains("%26wbResult%3DN%26"))
            {
                throw new LoginException();
            }
            TheWebAgent.GoToNext("http://withkt.ktmobile.co.kr/auth/saidlogin.php");
            StringPost post3 = new StringPost();
            // The same parser is reused on the second reply, and its first form feeds the third
            // step.
            parser.Parse(ref result);
            post3.AddItemRange(parser[0].InputElements);
            TheWebAgent.ThePostHandler = post3;
            // The reply is discarded; only the request itself is needed.
            TheWebAgent.SendRequestAndClose();
            // The final request is a GET, since ThePostHandler is left from the earlier step only
            // if the agent keeps it; the reply is discarded too.
            TheWebAgent.GoToNext("http://megazone.megapass.net/common/login_auth.html?wbSurl=http://megazone.megapass.net/top/index.html&method=mzLogin&wbResult=Y&wbCoop=megazone&okurl=::");
            TheWebAgent.SendRequestAndClose();
        }

        public AccountStatistics GetStatus()
        {
            TheWebAgent.GoToNext("http://megazone.megapass.net/top/index.html");
            string result = TheWebAgent.SendRequestAndReadAllHtml();

            int start;
            int end;

            // 아이디 찾기
            start = result.IndexOf("class=\"green b\">");
            if (start < 0)
            {
                throw new UnexpectedServerResponseException("http://megazone.megapass.net/top/index.html");
            }
            else
            {
                start += "class=\"green b\">".Length;
            }
            start = result.IndexOf("class=\"green b\">", start);
            start += "class=\"green b\">".Length;
            end = result.IndexOf("<", start);
            string userName = result.Substring(start, end - start);

            // 사용한 바이트 수 찾기
            start = result.IndexOf("use_cnt2", end);
            if (start < 0)
            {
                throw new UnexpectedServerResponseException("http://megazone.megapass.net/top/index.html");
            }
            // The used count is the text after the tag that holds "use_cnt2", trimmed.
            start = result.IndexOf(">", start) + 1;
            end = result.IndexOf("<", start);
            string usedBytesStr = result.Substring(start, end - start).Trim();

            // The limit follows "> /" after the used count and runs to the next closing tag.
            start = result.IndexOf("> /", end);
            if (start < 0)
            {
                throw new UnexpectedServerResponseException("http://megazone.megapass.net/top/index.html");
            }
            start += "> /".Length;
            end = result.IndexOf("</", start);
            string maxBytesStr = result.Substring(start, end - start);
            
            // '+' 가 있는 경우...
            int plusIndex = maxBytesStr.IndexOf("(+");

            int max;
            int plus;

            if (plusIndex > -1)
            {
                end = maxBytesStr.IndexOf(")", plusIndex + "(+".Length);
                plus = int.Parse(maxBytesStr.Substring(
                    plusIndex + "(+".Length,
                    end - plusIndex - "(+".Length));
                maxBytesStr = maxBytesStr.Substring(0, plusIndex);
                max = int.Parse(maxBytesStr) + plus;
            }
            else
            {
                max = int.Parse(maxBytesStr);
            }            

            AccountStatistics ret = new AccountStatistics();
            // Reported as a monthly fixed quota whose usage is known.
            ret.ServerType = AccountStatisticsType.MonthlyFixedWithKnownUsage;
            ret.UserName = userName;

            if (usedBytesStr.Length == 0)
            {
                ret.Used = max;
            }
            else
            {
                ret.Used = int.Parse(usedBytesStr);
            }
            
            ret.Max = max;
            return ret;
        }

        public void Send(SMS package)
        {
            // Sends one post per page, so a message of several pages makes several requests.
            foreach (string page in package.Pages)
            {
                TheWebAgent.GoToNext("http://mzsms.megapass.net/MegaSms/mobile/sms/sms_main.html");
                StringPost post = new StringPost(TheKoreanEncoding);
                // An empty reservation date is sent with each page.
                post.AddItem("reserveDate");
                post.AddItem("message", page);
                foreach (string recipient in package.Recipients)
                {
                    // Each recipient's number goes with an empty name, keeping the names and
                    // phonenos lists the same length.
                    post.AddItem("names");
                    post.AddItem("phonenos", recipient);
                }
                // Extra empty name and number pairs follow the filled ones.
                post.AddRawItems("&names=&phonenos=&names=&phonenos=&names=&phonenos=&names=&phonenos=&names=&phonenos=&names=&phonenos=&names=&phonenos=&names=&phonenos=&names=&phonenos=&names=&phonenos=&names=&phonenos=&names=&phonenos=&names=&phonenos=&names=&phonenos=&names=&phonenos=&names=&phonenos=&names=&phonenos=&names=&phonenos=&names=&phonenos=");

                post.AddItem("myphone", package.MyNumber);

                TheWebAgent.ThePostHandler = post;
                string ret = TheWebAgent.SendRequestAndReadAllHtml();
                // A reply saying free messages have run out throws InvalidOperationException;
                // pages posted before it are not taken back.
                if (ret.Contains("무료 건수가 부족합니다"))
                {
                    throw new InvalidOperationException("무료 문자 메시지 건 수가 부족해서 발송할 수 없습니다.");
                }
            }
        }
        #endregion
    }
}
