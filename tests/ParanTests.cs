/*
 * Tests the paran provider through Main, where the ID must be a full e-mail address. It covers a
 * bare ID refused before any request, a wrong password, status, a two-page send with page numbers,
 * contacts, and a send refused for an unconfirmed account.
 */
using Xunit;

namespace SolvaVo.App.FreeSMS.Tests
{
	public class ParanTests
	{
		[Fact]
		public void AnIdWithoutTheDomainStopsBeforeAnyRequest()
		{
			Start.Fails("ID는 전체 e-mail 주소로 입력하십시오.", "paran", "status", "puser", "ppass");
		}

		[Fact]
		public void AWrongPasswordIsRefusedWithTheSitesMessage()
		{
			Start.Fails("아이디 또는 비밀번호를 다시 확인하세요.", "paran", "status", "puser@paran.com", "wrong");
		}

		[Fact]
		public void StatusShowsTheNameAndMax()
		{
			Start.Result Status = Start.Run("paran", "status", "puser@paran.com", "ppass");
			Assert.Equal(0, Status.Code);
			// Used is expected to be 0 while Max varies, matching the
			// MonthlyVariableWithUnknownUsage type printed at the end.
			Assert.Matches(@"^파란: 박파란, Used / Max: 0 / \d+ \(MonthlyVariableWithUnknownUsage\)", Status.Out);
		}

		[Fact]
		public void ATwoPageMessageIsSentAndShownInTheHistory()
		{
			int[] Before = Start.UsedAndMax("paran", "status", "puser@paran.com", "ppass");
			Start.Result Send = Start.Run("paran", "send", "puser@paran.com", "ppass", "01099998888", "01022223333",
				"파란으로_보내는_두_쪽짜리_시험_문자입니다._첫_쪽은_팔십_바이트에서_끝나고_나머지는_둘째_쪽으로_갑니다.",
				"--page-numbers");
			Assert.Equal(0, Send.Code);

			string History = Start.Run("paran", "history", "puser@paran.com", "ppass").Out;
			// With --page-numbers each page starts with an [n/total] label, and history keeps that
			// label in the content.
			Assert.Contains("내용:[1/2]파란으로_..., 보낸 번호:01099998888, 받는 번호:01022223333", History);
			Assert.Contains("내용:[2/2]", History);
			// Used is not tracked, so the send shows up as Max falling by the two pages sent.
			Assert.Equal(Before[1] - 2, Start.UsedAndMax("paran", "status", "puser@paran.com", "ppass")[1]);
		}

		[Fact]
		public void ContactsListsTheStoredEntries()
		{
			Start.Result Contacts = Start.Run("paran", "contacts", "puser@paran.com", "ppass");
			Assert.Equal(0, Contacts.Code);
			Assert.Equal("파란 | 이영희 | 010-2222-3333 | 동창\n파란 | 최민수 | 010-4444-5555 | \n", Contacts.Out);
		}

		[Fact]
		public void AnUnconfirmedAccountCannotSend()
		{
			Start.Fails("휴대 전화 인증 과정을 거쳐야 합니다", "paran", "send", "newbie@hitel.net", "npass", "010", "011", "hi");
		}
	}
}
