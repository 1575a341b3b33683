/*
 * Tests the megapass provider through Main and through the provider object directly. It covers a
 * refused password, status with a max of 60, a send that is counted and shown in history, one
 * message to two recipients, contacts, and a send refused when no free messages are left.
 */
using System;
using System.Net;
using Xunit;

namespace SolvaVo.App.FreeSMS.Tests
{
	public class MegapassTests
	{
		[Fact]
		public void AWrongPasswordIsRefused()
		{
			Start.Fails("ID나 비밀 번호를 확인하십시오.", "megapass", "status", "muser", "wrong");
		}

		[Fact]
		public void StatusShowsTheNameAndUsedOfMaxWithTheBonus()
		{
			Start.Result Status = Start.Run("megapass", "status", "muser", "mpass");
			Assert.Equal(0, Status.Code);
			Assert.Matches(@"^메가패스: 문메가, Used / Max: \d+ / 60 \(MonthlyFixedWithKnownUsage\)", Status.Out);
		}

		[Fact]
		public void AMessageIsSentShownInTheHistoryAndCounted()
		{
			int[] Before = Start.UsedAndMax("megapass", "status", "muser", "mpass");
			Assert.Equal(0, Start.Run("megapass", "send", "muser", "mpass", "01099998888", "01077778888", "메가패스 시험 문자").Code);

			string History = Start.Run("megapass", "history", "muser", "mpass").Out;
			// Only the presence of the time field is checked, not its value.
			Assert.Contains(": 시각:", History);
			Assert.Contains("결과:성공, 내용:메가패스 시험 문자, 보낸 번호:01099998888, 받는 번호:01077778888", History);
			Assert.Equal(Before[0] + 1, Start.UsedAndMax("megapass", "status", "muser", "mpass")[0]);
		}

		[Fact]
		public void AMessageGoesToEveryRecipient()
		{
			// Main sets a single recipient, so this test builds the SMS by hand to give it two,
			// following the same order as Main: page size, then text, then Login before Send.
			Megapass Provider = new Megapass();
			// The proxy comes from the same variable Start uses, so the direct calls reach the
			// same sites as the command-line runs.
			Provider.TheProxy = new WebProxy(Environment.GetEnvironmentVariable("FREESMS_PROXY"));
			SMS Message = new SMS();
			Message.BytePerPage = Provider.BytesPerPage;
			Message.MyNumber = "01099998888";
			Message.Recipients = new string[] { "01011112222", "01033334444" };
			string Text = "두 사람에게";
			Message.SetText(ref Text);
			Provider.Login("muser", "mpass");
			Provider.Send(Message);

			// Each recipient must get its own history entry.
			string History = Start.Run("megapass", "history", "muser", "mpass").Out;
			Assert.Contains("받는 번호:01011112222", History);
			Assert.Contains("받는 번호:01033334444", History);
		}

		[Fact]
		public void ContactsListsTheStoredEntries()
		{
			Start.Result Contacts = Start.Run("megapass", "contacts", "muser", "mpass");
			Assert.Equal(0, Contacts.Code);
			Assert.Equal("가족 | 문아빠 | 010-5555-6666 | 집\n친구 | 정우성 | 010-7777-8888 | \n", Contacts.Out);
		}

		[Fact]
		public void AnAccountWithNoFreeMessagesLeftCannotSend()
		{
			Start.Fails("무료 문자 메시지 건 수가 부족해서 발송할 수 없습니다.", "megapass", "send", "mempty", "epass", "010", "011", "hi");
		}
	}
}
