/*
 * Implements the SMS provider contract against a web SMS service by driving one shared web agent.
 * Each operation navigates to a page, may attach a form post, reads the whole HTML reply and pulls
 * values out of it with plain string searches. Replies and the login and send form bodies use the
 * EUC-KR encoding set up in the constructor. Login stores the account holder's name, which
 * GetStatus copies into its result, so GetStatus reports a null user name unless Login ran first.
 * The address book, history and status readers turn page markup into contacts, history entries and
 * usage counts, while Send posts one request per message page.
 */
using SolvaVo.Library.Web;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;

namespace SolvaVo.App.FreeSMS
{
    class Auction : ISMSProvider
    {
        /// <summary>
        /// Shared by every method; the proxy property reads and writes straight through to it.
        /// </summary>
        SWebAgent TheWebAgent;
        Encoding TheKoreanEncoding;
        string UserName;

        public Auction()
        {
            // The same encoding object is passed to the agent for reading replies and to the login
            // and send posts for encoding their bodies.
            this.TheKoreanEncoding = Encoding.GetEncoding("EUC-KR");

            this.TheWebAgent = new SWebAgent(this.TheKoreanEncoding);
        }

        public void ShowAboutDialog()
        {

        }//public void ShowAboutDialog()

        public void ShowSettingsDialog()
        {

        }//public void ShowSettingsDialog()

        public WebProxy TheProxy
        {
            get
            {
                return this.TheWebAgent.TheProxy;
            }
            set
            {
                this.TheWebAgent.TheProxy = value;
            }
        }

        public bool SupportsHistory
        {
            get
            {
                return true;
            }
        }//public bool SupportsHistory

        public int BytesPerPage
        {
            get
            {
                return 80;
            }
        }//public int BytesPerPage

        public bool SupportsAddressBook
        {
            get
            {
                return true;
            }
        }//public bool SupportsAddressBook

        public string Name
        {
            get
            {
                return "옥션";
            }
        }//public string Name

        public Contact[] GetAddressBook()
        {
            this.TheWebAgent.GoToNext("http://sms.auction.co.kr/addr_xls.asp");

            string RawXls = this.TheWebAgent.SendRequestAndReadAllHtml();

            int StartIndex = 0;
            int LastIndex = 0;
            List<Contact> RetContactList = new List<Contact>();

            while (true)
            {
                // Each contact row starts at this marker. Searching from the end of the previous
                // row's last cell moves the loop forward, and the loop ends when no further row is
                // found.
                StartIndex = RawXls.IndexOf(@"<tr bgcolor=""#FFFFFF"">", LastIndex);
                if (StartIndex == -1)
                    break;

                // The four cells are read in a fixed order (name, mobile number, home number,
                // group). Each is the text between the next center-aligned cell opening and the
                // following tag, with non-breaking space entities turned into spaces.
                StartIndex = RawXls.IndexOf(@"center"">", StartIndex);
                StartIndex += @"center"">".Length;
                LastIndex = RawXls.IndexOf(@"<", StartIndex);

                string Name = RawXls.Substring(StartIndex, LastIndex - StartIndex).Replace(@"&nbsp;", " ");

                StartIndex = RawXls.IndexOf(@"center"">", StartIndex);
                StartIndex += @"center"">".Length;
                LastIndex = RawXls.IndexOf(@"<", StartIndex);

                string MobileTel = RawXls.Substring(StartIndex, LastIndex - StartIndex).Replace(@"&nbsp;", " ");

                StartIndex = RawXls.IndexOf(@"center"">", StartIndex);
                StartIndex += @"center"">".Length;
                LastIndex = RawXls.IndexOf(@"<", StartIndex);

                string HomeTel = RawXls.Substring(StartIndex, LastIndex - StartIndex).Replace(@"&nbsp;", " ");

                StartIndex = RawXls.IndexOf(@"center"">", StartIndex);
                StartIndex += @"center"">".Length;
                LastIndex = RawXls.IndexOf(@"<", StartIndex);

                string Group = RawXls.Substring(StartIndex, LastIndex - StartIndex).Replace(@"&nbsp;", " ");

                // The constructor takes the group first, unlike the order in which the cells were
                // read.
                Contact TheContact = new Contact(Group, Name, MobileTel, HomeTel);

                RetContactList.Add(TheContact);
            }//while (true)

            return RetContactList.ToArray();
        }//public Contact[] GetAddressBook()

        public SentHistory[] GetHistories()
        {
            CultureInfo TheKoCulture = new CultureInfo("ko-KR");

            this.TheWebAgent.GoToNext("http://sms.auction.co.kr/sms_06.asp");

            // The query covers the current month from day 01 to day 31. The MM format pads the
            // month to two digits, so March is sent as 03.
            string Year = DateTime.Now.Year.ToString();
            string Month = DateTime.Now.ToString("MM");

            StringPost HistoryPost = new StringPost();
            HistoryPost.AddItem("s_year", Year);
            HistoryPost.AddItem("s_mon", Month);
            HistoryPost.AddItem("s_day", "01");
            HistoryPost.AddItem("e_year", Year);
            HistoryPost.AddItem("e_mon", Month);
            HistoryPost.AddItem("e_day", "31");
            HistoryPost.AddItem("rec_count", 0);

            this.TheWebAgent.ThePostHandler = HistoryPost;

            string RawHtml = this.TheWebAgent.SendRequestAndReadAllHtml();

            int Index;
            int LastIndex;

            Index = 0;
            LastIndex = 0;

            List<SentHistory> RetHistoryList = new List<SentHistory>();
            
            while (true)
            {
                // Each history row begins with this exact marker, trailing space included. A row's
                // fields are then read in sequence, each search starting after the previous
                // field's end.
                Index = RawHtml.IndexOf(@"<tr style=""border-bottom:#E1E1E1 1px solid""> ", LastIndex);
                if (Index == -1)
                    break;
                
                Index = RawHtml.IndexOf(@"center"">", Index);
                Index += @"center"">".Length;
                LastIndex = RawHtml.IndexOf(@"<", Index);
                string Time = RawHtml.Substring(Index, LastIndex - Index).Replace(@"&nbsp;", " ");

                Index = RawHtml.IndexOf(@"text_gray"">", LastIndex);
                Index += @"text_gray"">".Length;
                LastIndex = RawHtml.IndexOf(@"<", Index);
                // The message text is kept as found, without the non-breaking space replacement
                // applied to the time.
                string Text = RawHtml.Substring(Index, LastIndex - Index);

                Index = RawHtml.IndexOf(@"solid"">", LastIndex);
                Index += @"solid"">".Length;
                LastIndex = RawHtml.IndexOf(@"<", Index);
                // Recipients and status are both located through the same marker, so only their
                // order in the row tells them apart.
                string Recipients = RawHtml.Substring(Index, LastIndex - Index);

                Index = RawHtml.IndexOf(@"solid"">", LastIndex);
                Index += @"solid"">".Length;
                LastIndex = RawHtml.IndexOf(@"<", Index);
                string Status = RawHtml.Substring(Index, LastIndex - Index);

                SentHistory SingleHistory = new SentHistory();
                SingleHistory.Message = Text;
                // A row yields one recipient string, which becomes a one-element array.
                SingleHistory.Recipients = new string[] { Recipients };
                // The time is parsed with Korean culture rules. A time the parser cannot read
                // makes DateTime.Parse throw, and the whole list is lost.
                SingleHistory.Sent = DateTime.Parse(Time, TheKoCulture);
                SingleHistory.Status = Status;

                RetHistoryList.Add(SingleHistory);
            }//while (true)

            return RetHistoryList.ToArray();
        }//public SentHistory[] GetHistories()

        public void Login(string id, string password)
        {
            //로그인 페이지로 이동한다.
            this.TheWebAgent.GoToNext("https://memberssl.auction.co.kr/authenticate/login.aspx");

            //로그인을 하기 위해 Post 오브젝트를 만든다.
            StringPost LoginPost = new StringPost(this.TheKoreanEncoding);
            // The form body is built from pre-encoded raw fragments placed around the id and
            // password items, so the order of these calls is the order of fields sent.
            LoginPost.AddRawItems(@"url=http%3A%2F%2Fwww.auction.co.kr%2F&seller=&seqno=");
            LoginPost.AddItem("id", id);
            LoginPost.AddItem("password", password);
            LoginPost.AddRawItems(@"&image1.x=62&image1.y=7");

            //Post 오브젝트와 로그인 페이지 주소를 이용해 로그인을 시도한다.
            this.TheWebAgent.ThePostHandler = LoginPost;
            string RetHtml = this.TheWebAgent.SendRequestAndReadAllHtml();

            int Index1 = 0;
            int Index2 = 0;

            // A failed login is detected by this redirect address in the reply. Its return_value,
            // read up to the next ampersand, is the error code. If the address is absent, the
            // login counts as successful.
            Index1 = RetHtml.IndexOf(@"http://www.auction.co.kr/login/default.asp?return_value=");
            if (Index1 > -1)
            {
                Index1 += @"http://www.auction.co.kr/login/default.asp?return_value=".Length;
                Index2 = RetHtml.IndexOf(@"&", Index1);

                string ErrorCode = RetHtml.Substring(Index1, Index2 - Index1);

                // Code -1 maps to a wrong-ID message and -2 to a wrong-password message. Any other
                // code is reported verbatim.
                if (ErrorCode.Equals("-1"))
                    throw new LoginException("ID가 틀립니다.");
                else if (ErrorCode.Equals("-2"))
                    throw new LoginException("비밀번호가 틀립니다.");
                else
                    throw new LoginException("로그인 오류 코드 : " + ErrorCode);
            }//if (Index1 > -1)

            //정보 변경 페이지 주소로 이동한다.
            this.TheWebAgent.GoToNext("https://memberssl.auction.co.kr/Membership/MyInfo/MyInfo.aspx");

            //정보 변경 페이지를 읽어들여 이름을 뽑아낸다.
            RetHtml = this.TheWebAgent.SendRequestAndReadAllHtml();

            // The holder's name is the text after the name-class attribute up to the next tag,
            // trimmed. A page without the marker raises the unexpected-response exception.
            Index1 = RetHtml.IndexOf(@"class=""name"">");
            if (Index1 == -1)
                throw new UnexpectedServerResponseException(@"https://memberssl.auction.co.kr/Membership/MyInfo/MyInfo.aspx");
            Index1 += @"class=""name"">".Length;
            Index2 = RetHtml.IndexOf(@"<", Index1);
            this.UserName = RetHtml.Substring(Index1, Index2 - Index1).Trim();
        }//public void Login(string id, string password)

        public AccountStatistics GetStatus()
        {
            this.TheWebAgent.GoToNext("http://sms.auction.co.kr/");

            string RetHtml = this.TheWebAgent.SendRequestAndReadAllHtml();

            int Index1 = 0;
            int Index2 = 0;

            // The balance is the text between the tag that closes after the point label and the
            // word point, with commas removed. For example, " 1,250 " becomes 1250.
            Index1 = RetHtml.IndexOf("옥션포인트: ");
            if (Index1 == -1)
                throw new UnexpectedServerResponseException(@"http://sms.auction.co.kr");
            Index1 = RetHtml.IndexOf(">", Index1) + 1;
            Index2 = RetHtml.IndexOf("point", Index1);

            string Point = RetHtml.Substring(Index1, Index2 - Index1).Trim().Replace(",", "");

            // The sent-count label is searched only after the balance, so it cannot match earlier
            // text. Its value ends at the counter character.
            Index1 = RetHtml.IndexOf("발송:", Index2);
            if (Index1 == -1)
                throw new UnexpectedServerResponseException(@"http://sms.auction.co.kr");
            Index1 = RetHtml.IndexOf(">", Index1) + 1;
            Index2 = RetHtml.IndexOf("건", Index1);

            string Sent = RetHtml.Substring(Index1, Index2 - Index1).Trim().Replace(",", "");

            int PointNum;
            int SentNum;

            // Parse failures are rewrapped, so callers see one exception type for any malformed
            // status page.
            try
            {
                PointNum = int.Parse(Point);
                SentNum = int.Parse(Sent);
            }
            catch (Exception er)
            {
                throw new UnexpectedServerResponseException(er.Message, @"http://sms.auction.co.kr");
            }

            AccountStatistics ret = new AccountStatistics();
            ret.ServerType = AccountStatisticsType.PointBasedWithKnownMonthlyUsage;
            ret.UserName = this.UserName;
            ret.Used = SentNum;
            // Max adds the sends covered by points to those already used. With 1250 points and 12
            // sent, floor(1250 / 25.0) = 50, so Max = 62 and Used = 12.
            ret.Max = (int)Math.Floor(PointNum / 25.0) + SentNum;

            return ret;
        }//public AccountStatistics GetStatus()

        public void Send(SMS package)
        {
            // Every page is a separate form post to the same endpoint. If a reply carries the
            // error text, the exception stops the loop, and the requests for earlier pages have
            // already been made.
            foreach (string Page in package.Pages)
            {
                this.TheWebAgent.GoToNext("http://sms.auction.co.kr/sms_01_ok.asp");

                StringPost SendPost = new StringPost(this.TheKoreanEncoding);
                SendPost.AddItem("send_name", "직접입력");
                // Only the first recipient is read, and it fills both the address-book id and the
                // phone number fields.
                SendPost.AddItem("send_addr_id", package.Recipients[0]);
                SendPost.AddItem("send_hand_telno", package.Recipients[0]);
                SendPost.AddItem("content", Page);
                SendPost.AddItem("cbyte", 0);
                SendPost.AddItem("mem_ct", 1);
                // The sender number comes from the package, not from the logged-in account.
                SendPost.AddItem("snd_phn_id", package.MyNumber);
                SendPost.AddItem("mode", "S");
                SendPost.AddItem("paytp", "P");

                this.TheWebAgent.ThePostHandler = SendPost;
                string RetHtml = this.TheWebAgent.SendRequestAndReadAllHtml();

                if (RetHtml.Contains(@"에러가 발생 했습니다"))
                    throw new Exception("전송 오류가 발생했습니다. 프로그래머에게 문의하십시오.");
            }//foreach (string Page in package.Pages)
        }//public void Send(SMS package)
    }//class Auction : ISMSProvider
}//namespace SolvaVo.App.FreeSMS
