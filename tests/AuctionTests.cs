/*
 * Runs the auction provider end to end through Main. It checks refusals for a wrong ID and a wrong
 * password, the status line, a send that appears in history and is counted, the contact list, and
 * a send refused for lack of points.
 */
using Xunit;

namespace SolvaVo.App.FreeSMS.Tests
{
	public class AuctionTests
	{
		[Fact]
		public void AWrongIdAndAWrongPasswordAreRefusedWithTheirMessages()
		{
			// Each refusal must exit with code 1 and carry the site's own message on standard
			// error.
			Start.Fails("ID가 틀립니다.", "auction", "status", "nobody", "apass");
			Start.Fails("비밀번호가 틀립니다.", "auction", "status", "auser", "wrong");
		}

		[Fact]
		public void StatusShowsTheNameAndUsedOfMaxFromPointsAndSentCount()
		{
			// 1,260 points pay for 50 messages; each one sent costs 25 and counts as used.
			Start.Result Status = Start.Run("auction", "status", "auser", "apass");
			Assert.Equal(0, Status.Code);
			Assert.Matches(@"^옥션: 안옥션, Used / Max: \d+ / 50 \(PointBasedWithKnownMonthlyUsage\)", Status.Out);
		}

		[Fact]
		public void AMessageIsSentShownInTheHistoryAndCounted()
		{
			int[] Before = Start.UsedAndMax("auction", "status", "auser", "apass");
			Assert.Equal(0, Start.Run("auction", "send", "auser", "apass", "01099998888", "01012123434", "옥션 시험 문자").Code);

			string History = Start.Run("auction", "history", "auser", "apass").Out;
			Assert.Contains("결과:성공, 내용:옥션 시험 문자, 받는 번호:01012123434", History);
			// Max must still be 50 after one send: the sent message is counted in Used, and Max
			// does not shrink.
			Assert.Equal(new[] { Before[0] + 1, 50 }, Start.UsedAndMax("auction", "status", "auser", "apass"));
		}

		[Fact]
		public void ContactsListsEachFieldInItsPlace()
		{
			Start.Result Contacts = Start.Run("auction", "contacts", "auser", "apass");
			Assert.Equal(0, Contacts.Code);
			// The comparison is exact, including the spacing after the last separator of the
			// second entry.
			Assert.Equal("거래처 | 오상인 | 010-1212-3434 | 02-555-1234\n친구 | 한친구 | 010-5656-7878 |  \n", Contacts.Out);
		}

		[Fact]
		public void AnAccountWhosePointsCannotPayCannotSend()
		{
			Start.Fails("전송 오류가 발생했습니다.", "auction", "send", "apoor", "ppoor", "010", "011", "hi");
		}
	}
}
