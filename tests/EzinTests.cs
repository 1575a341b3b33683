/*
 * Tests the ezin provider through Main against the sites reached through the proxy. It covers a
 * refused password, the status line with a max of 5, a two-page send to a new number, and the
 * stored contacts.
 */
using Xunit;

namespace SolvaVo.App.FreeSMS.Tests
{
	public class EzinTests
	{
		[Fact]
		public void AWrongPasswordIsRefusedWithTheSitesMessage()
		{
			Start.Fails("아이디 또는 비밀번호가 일치하지 않습니다", "ezin", "status", "ezuser", "wrong");
		}

		[Fact]
		public void StatusShowsTheNameAndUsedOfMax()
		{
			Start.Result Status = Start.Run("ezin", "status", "ezuser", "ezpass");
			Assert.Equal(0, Status.Code);
			Assert.Matches(@"^이지인: 김이지, Used / Max: \d / 5 \(DailyFixedWithKnownUsage\)", Status.Out);
		}

		[Fact]
		public void AMessageToANewNumberIsRegisteredSentAndCounted()
		{
			int[] Before = Start.UsedAndMax("ezin", "status", "ezuser", "ezpass");
			Start.Result Send = Start.Run("ezin", "send", "ezuser", "ezpass", "01099998888", "01055556666",
				"이지인으로_보내는_두_쪽짜리_시험_문자입니다._첫_쪽은_팔십_바이트에서_끝나고_나머지는_둘째_쪽으로_갑니다.");
			Assert.Equal(0, Send.Code);
			// The text does not fit one page, so it is sent as two, and Used must rise by two:
			// each page counts as one message.
			Assert.Contains("2 page(s)", Send.Out);

			string History = Start.Run("ezin", "history", "ezuser", "ezpass").Out;
			// History shows the content cut short with "..." and the recipient written with
			// dashes, unlike the number given on the command line.
			Assert.Contains("내용:이지인으로_보내는_..., 보낸 번호:01099998888, 받는 번호:010-5555-6666", History);
			Assert.Equal(Before[0] + 2, Start.UsedAndMax("ezin", "status", "ezuser", "ezpass")[0]);
			// After sending, the new recipient is listed among the contacts.
			Assert.Contains("기본 | 무료SMS보내기 | 010-5555-6666 | ", Start.Run("ezin", "contacts", "ezuser", "ezpass").Out);
		}

		[Fact]
		public void ContactsListsTheStoredEntries()
		{
			Start.Result Contacts = Start.Run("ezin", "contacts", "ezuser", "ezpass");
			Assert.Equal(0, Contacts.Code);
			Assert.StartsWith("친구 | 홍길동 | 010-1111-2222 | 고향 친구\n회사 | 김철수 | 010-3333-4444 | 팀장님\n", Contacts.Out);
		}
	}
}
