/*
 * Implements an SMS provider by driving a portal's web pages and scraping the HTML it returns.
 * Every request goes through one SWebAgent built for EUC-KR text: GoToNext sets the URL,
 * ThePostHandler optionally sets a form body, and SendRequestAndReadAllHtml returns the page.
 * Login must run before Send and GetStatus, because it stores the ID and UserName they use.
 * Replies are parsed by finding a fixed marker with IndexOf and cutting the text up to the next
 * delimiter.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Text;
using System.Web;

using System.Globalization;

using System.Security.Authentication;

using SolvaVo.Library;
using SolvaVo.Library.Web;

namespace SolvaVo.App.FreeSMS
{
    /// <summary>
    /// 파란 서버와의 상호작용을 담당합니다.
    /// </summary>
    class Paran : ISMSProvider
    {
        /// <summary>
        /// Shared by every method, so all requests run one after another through the same agent.
        /// </summary>
        private SWebAgent TheWebAgent;
        /// <summary>
        /// EUC-KR is used both for the agent and for the posted forms, and for URL-decoding the
        /// login error text.
        /// </summary>
        private Encoding TheKoreanEncoding;
        private string ID;
        /// <summary>
        /// Read from the mail page after login and copied into the result of GetStatus.
        /// </summary>
        private string UserName;
        public Paran()
        {
            this.TheKoreanEncoding = Encoding.GetEncoding("EUC-KR");
            this.TheWebAgent = new SWebAgent(this.TheKoreanEncoding);
            
        }
        public void ShowAboutDialog()
        {
        }
        public void ShowSettingsDialog()
        {
            
        }
        public WebProxy TheProxy
        {
            get { return this.TheWebAgent.TheProxy; }
            set { this.TheWebAgent.TheProxy = value; }
        }

        public bool SupportsHistory
        {
            get { return true; }
        }

        /// <summary>
        /// Send relies on package.Pages already being cut to this size.
        /// </summary>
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
            get { return "파란"; }
        }

        /// <summary>
        /// Downloads the whole address book as CSV text and turns each line after the header into a
        /// Contact.
        /// </summary>
        public Contact[] GetAddressBook()
        {
            TheWebAgent.GoToNext("http://addr.paran.com/manage/CsvDownAllPro.do");
            // The form field csv_gubun is sent with the value 1.
            StringPost sp = new StringPost();
            sp.AddItem("csv_gubun", 1);
            TheWebAgent.ThePostHandler = sp;

            string html = TheWebAgent.SendRequestAndReadAllHtml();

            List<Contact> result = new List<Contact>();

            int lineStart = 0;
            int lineEnd = 0;
            // The first line of the CSV is skipped. If there is no newline, IndexOf gives -1 and
            // lineStart becomes 0.
            lineStart = html.IndexOf("\n") + "\n".Length;

            while (true)
            {
                lineEnd = html.IndexOf("\n", lineStart);
                if (lineEnd < 0) { break; }
                #region 파싱

                // A final line with no trailing newline is never read, because the loop stops as
                // soon as no newline is found.
                string line = html.Substring(lineStart, lineEnd - lineStart);
                // Splitting is done on plain commas, and the double quotes are then removed from
                // each field.
                string[] fields = line.Split(',');

                // Fields are passed in the order 0, 2, 1. For the line "\"a\",\"b\",\"c\"" the
                // arguments are "a", "c", "b".
                Contact contact = new Contact("파란", 
                    fields[0].Replace("\"", ""), 
                    fields[2].Replace("\"", ""), 
                    fields[1].Replace("\"", ""));
                // Rows whose Phone is exactly a single space are dropped.
                if (contact.Phone != " ") { result.Add(contact); }

                #endregion

                // Moves past the newline so the next IndexOf starts on the following line.
                lineStart = lineEnd + "\n".Length;
            }

            return result.ToArray();
        }
        /// <summary>
        /// Reads the sent-message list page and pulls five values per record from fixed markers in
        /// order: message, sender, recipient, date and status.
        /// </summary>
        public SentHistory[] GetHistories()
        {
            CultureInfo ko = new CultureInfo("ko-KR");
            TheWebAgent.GoToNext("http://mailsms.paran.com/sendList.do?cmd=list&type=sended&p_eye=mail^sms^sms^mai^menu_vw");
            string html = TheWebAgent.SendRequestAndReadAllHtml();

            List<SentHistory> results = new List<SentHistory>();
            int start = 0;
            int end = 0;

            while (true)
            {
                // end carries the scan position, so each search starts after the previous record.
                // When no message marker is left, parsing ends.
                start = html.IndexOf("onclick=\"doSendMsg2(this)\">", end);
                if (start == -1) { break; }
                start += "onclick=\"doSendMsg2(this)\">".Length;
                end = html.IndexOf("<", start);
                // The message is the text from just after the marker up to the next tag.
                string msg = html.Substring(start, end - start);

                // The sender sits inside an HTML comment. The search starts at end, so it finds
                // the b4 cell of the current record and not an earlier one.
                start = html.IndexOf("<!--td class=\"b4\">", end) + "<!--td class=\"b4\">".Length;
                end = html.IndexOf("<", start);
                string sender = html.Substring(start, end - start);

                start = html.IndexOf("<td class=\"b5\">", end) + "<td class=\"b5\">".Length;
                end = html.IndexOf("<", start);
                string recipient = html.Substring(start, end - start);

                start = html.IndexOf("<td class=\"b6\">", end) + "<td class=\"b6\">".Length;
                end = html.IndexOf("<", start);
                string date = html.Substring(start, end - start).Trim();

                // The status is the text after the next double quote followed by " >", up to the
                // next tag.
                start = html.IndexOf("\" >", end) + "\" >".Length;
                end = html.IndexOf("<", start);
                string status = html.Substring(start, end - start);

                // The date is parsed with the Korean culture. Each record has exactly one
                // recipient.
                results.Add(new SentHistory { Message = msg, Recipients = new string[] { recipient }, Sender = sender, Sent = DateTime.Parse(date, ko), Status = status });
            }

            return results.ToArray();
        }

        public void Login(string id, string password)
        {
            int t = id.IndexOf('@');
            if (t == -1)
            {
                throw new FormatException("ID는 전체 e-mail 주소로 입력하십시오.\r\n예)myid@paran.com , myid@hitel.net");
            }
            string fId = id.Substring(0, t);
            string fDomain = id.Substring(t + 1);

            TheWebAgent.GoToNext("https://main.paran.com/mainAction.do?method=paranMainLogin");
            StringPost LoginPost = new StringPost(TheKoreanEncoding);
            // These raw items carry the return addresses already URL-encoded, so they are added
            // without further encoding.
            LoginPost.AddRawItems(@"wbFurl=http%3A%2F%2Fmailsms.paran.com&wbSurl=http%3A%2F%2Fmailsms.paran.com");
                LoginPost.AddItem("wbUserid", fId);
                LoginPost.AddItem("wbDomain", fDomain);
                LoginPost.AddItem("wbPasswd", password);
                LoginPost.AddRawItems("&wbSaveID=1&wbSecure=1&x=0&y=0");
            TheWebAgent.ThePostHandler = LoginPost;
            string html = TheWebAgent.SendRequestAndReadAllHtml();
            // The result is judged from this second page, not from the reply to the post.
            TheWebAgent.GoToNext("http://main.paran.com/paran/login_proc.jsp");
            html = TheWebAgent.SendRequestAndReadAllHtml();
            
            int start = 0;
            int end = 0;

            // When wbErrstr is present, its URL-decoded value must be the success text, or the
            // value is thrown as an AuthenticationException. When it is absent, login goes on.
            start = html.IndexOf("wbErrstr=");
            if (start != -1)
            {
                start += "wbErrstr=".Length;
                end = html.IndexOf("&", start);
                string message = HttpUtility.UrlDecode(html.Substring(start, end - start), this.TheKoreanEncoding);
                if (message != "로그인 성공")
                {
                    throw new AuthenticationException(message);
                }
            }

            // Without the userName marker on this page, the login is treated as failed.
            TheWebAgent.GoToNext("http://mailsms.paran.com");
            html = TheWebAgent.SendRequestAndReadAllHtml();
            start = html.IndexOf("userName = '");
            if (start == -1)
            {
                throw new Exception("웹 서버의 응답이 예상과 다릅니다.");
            }
            start += "userName = '".Length;
            end = html.IndexOf("'", start);
            UserName = html.Substring(start, end - start);
            // ID is set only after every check has passed, so a failed Login leaves it unchanged.
            ID = id;
        }

        /// <summary>
        /// Max is parsed from the text between "'smsinfo','" and the next quote. For
        /// "'smsinfo','150'" it is 150. Used is always reported as 0.
        /// </summary>
        public AccountStatistics GetStatus()
        {
            TheWebAgent.GoToNext(@"http://bill.paran.com/userSmsInfo.jspa");
            string html = TheWebAgent.SendRequestAndReadAllHtml();
            int start = 0;
            int end = 0;
            start = html.IndexOf(@"'smsinfo','");
            if (start == -1)
            {
                throw new UnexpectedServerResponseException(@"http://bill.paran.com/userSmsInfo.jspa");
            }

            start += @"'smsinfo','".Length;
            end = html.IndexOf("'", start);

            var statistics = new AccountStatistics();
            try
            {
                statistics.Max = int.Parse(html.Substring(start, end - start));
            }
            catch (Exception e)
            {
                // A parse failure, for example on empty or non-numeric text, is rethrown with the
                // page URL.
                throw new UnexpectedServerResponseException(e.Message, @"http://bill.paran.com/userSmsInfo.jspa");
            }
            statistics.Used = 0;
            statistics.UserName = UserName;
            statistics.ServerType = AccountStatisticsType.MonthlyVariableWithUnknownUsage;
            return statistics;
        }

        /// <summary>
        /// Posts each page separately and only to the first recipient. Pages the server answers
        /// with a script alert are collected and sent again in the next pass.
        /// </summary>
        public void Send(SMS package)
        {
            int PassCount = 0;
            // 본문이 여러 개로 잘려 있다면.
            // 보내는 동안에는, 최초에 잘라 둔 본문을 사용합니다.
            //
            // 또한 서버가 거부한 경우에는 잘라둔 본문을 다시 잘라서 보냅니다.
            string[] Pages = package.Pages;
            while (true)
            {
                // Recreated on each pass, so it holds only the pages refused in this pass.
                List<string> Refused = new List<string>();

                for (int i = 0; i < Pages.Length; i++)
                {
                    string Page = Pages[i];

                    // Uses the ID stored by Login, so Send depends on Login having run.
                    TheWebAgent.GoToNext("http://mailsms.paran.com/send/send.do?cmd=send&check=" + this.ID);
                    // The Referer is set after GoToNext, on the request that call prepares.
                    TheWebAgent.Req.Referer = "http://mailsms.paran.com/send.html";

                    StringPost spost = new StringPost(this.TheKoreanEncoding);
                    spost.AddItem("call", package.Recipients[0]);
                    spost.AddItem("callNames", "null");
                    spost.AddItem("phoneNum", package.MyNumber);
                    spost.AddItem("hiddenAdverText");
                    spost.AddItem("msg", Page);
                    spost.AddItem("reserve");


                    TheWebAgent.ThePostHandler = spost;
                    String html = TheWebAgent.SendRequestAndReadAllHtml();

                

                    // This reply ends the whole send at once and is not retried.
                    if (html.Contains("본인 확인을 받지 않았습니다"))
                    {
                        throw new ApplicationException("파란 서버에서 SMS를 보내기 위해서는 처음에 한 번 파란 웹사이트에서 휴대 전화 인증 과정을 거쳐야 합니다. ");
                    }

                    // Any alert script in the reply counts as a refusal of this page.
                    if (html.Contains(@"<script>alert("))
                    {
                        Refused.Add(Page);
                    }

                    // 파란서버는 연속으로 메세지를 보내다가 보냈다는 응답이 왔는데도 전달하지 않는 버그가 있습니다.
                    // 문제 해결을 위해서 보낸 다음, 잠시 쉬도록 합니다.
                    // 이렇게 하지 않으면 80바이트 메세지가 4개 이상 오는 경우에 무조건 한두개 정도를 못 받게 됩니다.
                    // 좀 느리기는 하지만, 안전성을 위해서 적용합니다.
                    // 무료서비스를 이용하는 것이므로, 불편함을 감수해야 합니다.
                    if (i != Pages.Length - 1 + Refused.Count)
                    {
                        Thread.Sleep(2100);
                    }
                   
                }

                // Only the refused pages are sent in the next pass, in their original order.
                Pages = Refused.ToArray();
                // After ten passes, a pass that still leaves refused pages ends in an exception.
                PassCount += 1;
                // The check passes while PassCount is 10 or less. So up to 11 passes are made, and
                // the 11th throws if pages are still refused.
                if (PassCount > 10 && Refused.Count > 0)
                {
                    throw new ApplicationException("서버의 거부로 페이지를 다 보낼 수 없었습니다.");
                }

                // 보내지 못한 것이 없을 때 까지 다시 들어갑니다.
                if (Refused.Count <= 0) { break; }
            }
        }
    }
}
