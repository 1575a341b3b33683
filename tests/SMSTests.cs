/*
 * Unit tests for how SMS splits text into pages by EUC-KR byte count, with no network use. Split
 * sets the options before SetText, in the same order Main does. The tests then check pages, raw
 * bytes, page labels, reverse order, heading spaces, the FragmentInfoChanged event and empty text.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace SolvaVo.App.FreeSMS.Tests
{
	public class SMSTests
	{
		/// <summary>
		/// In EUC-KR, Korean characters take two bytes and ASCII characters one; the expected page
		/// sizes below are counted this way.
		/// </summary>
		static Encoding Korean = Encoding.GetEncoding("EUC-KR");

		static SMS Split(string text, bool pageNumbers, bool reverse, bool removeSpaces)
		{
			SMS Message = new SMS();
			Message.BytePerPage = 80;
			Message.InsertPageNumbers = pageNumbers;
			Message.ReverseOrder = reverse;
			Message.RemoveHeadingSpaces = removeSpaces;
			Message.SetText(ref text);
			return Message;
		}

		[Fact]
		public void KoreanAndAsciiAreCutAt80BytesWithoutSplittingACharacter()
		{
			// 1 + 100 bytes: the 40th Korean character would end at byte 81, so it opens page 2.
			string Text = "a" + new string('가', 50);
			SMS Message = Split(Text, false, false, true);

			Assert.Equal(new[] { "a" + new string('가', 39), new string('가', 11) }, Message.Pages);
			// 1 byte for "a" plus 39 × 2 gives 79; a 40th character would make 81.
			Assert.Equal(79, Message.RawPages[0].Length);
			Assert.Equal(2, Message.CurrentFragments.NumberOfPages);
			// The 11 remaining characters at two bytes each make the 22-byte last page.
			Assert.Equal(22, Message.CurrentFragments.LastPageBytes);
		}

		[Fact]
		public void PageNumbersAreInsertedAndCountedInThePageSize()
		{
			// 700 + 60 × 2 = 820 bytes, already more than ten 80-byte pages before any labels take
			// room from each page.
			string Text = new string('x', 700) + new string('한', 60);
			SMS Message = Split(Text, true, false, true);
			string[] Pages = Message.Pages;

			StringBuilder Joined = new StringBuilder();
			for (int i = 0; i < Pages.Length; i++)
			{
				string Label = string.Format("[{0}/{1}]", i + 1, Pages.Length);
				Assert.StartsWith(Label, Pages[i]);
				Assert.True(Korean.GetByteCount(Pages[i]) <= 80, Pages[i]);
				Assert.Equal(Korean.GetBytes(Pages[i]), Message.RawPages[i]);
				// Stripping each label and joining the rest must give back the text exactly, so no
				// character is lost or repeated at a cut.
				Joined.Append(Pages[i].Substring(Label.Length));
			}
			Assert.Equal(Text, Joined.ToString());
			Assert.True(Pages.Length >= 10);
			Assert.Equal(Pages.Length, Message.CurrentFragments.NumberOfPages);
			Assert.Equal(Korean.GetByteCount(Pages[Pages.Length - 1]), Message.CurrentFragments.LastPageBytes);
		}

		[Fact]
		public void ReverseOrderKeepsEachPageItsNumber()
		{
			string Text = new string('가', 100);
			string[] Forward = Split(Text, true, false, true).Pages;
			SMS Message = Split(Text, true, false, true);
			// Turning ReverseOrder on after SetText must give the same pages as setting it before,
			// which the next assertions compare.
			Message.ReverseOrder = true;

			List<string> Expected = new List<string>(Forward);
			Expected.Reverse();
			Assert.Equal(Expected.ToArray(), Message.Pages);
			Assert.Equal(Expected.ToArray(), Split(Text, true, true, true).Pages);
			// 200 bytes, with a 5-byte label leaving 75 per page, fit 37 characters per page: 37 +
			// 37 + 26 makes 3 pages. Reversing only reorders them, so the first page keeps its
			// [3/3] label.
			Assert.StartsWith("[3/3]", Message.Pages[0]);
		}

		[Fact]
		public void HeadingSpacesAreRemovedFromEachPageUnlessKept()
		{
			string Text = "  " + new string('a', 80) + "   b";
			// The two leading spaces are dropped, so page one holds all 80 "a"s; the three spaces
			// that would open page two are dropped as well, leaving "b".
			Assert.Equal(new[] { new string('a', 80), "b" }, Split(Text, false, false, true).Pages);

			SMS Kept = Split(Text, false, false, false);
			// With spaces kept, page one is the two spaces plus 78 "a"s, which is 80 bytes, and
			// the two remaining "a"s open page two.
			Assert.Equal("  " + new string('a', 78), Kept.Pages[0]);
			Assert.Equal("aa   b", Kept.Pages[1]);
		}

		[Fact]
		public void FragmentInfoChangedTellsThePageCountAndLastPageBytes()
		{
			SMS Message = new SMS();
			List<FragmentInfo> Raised = new List<FragmentInfo>();
			Message.FragmentInfoChanged += delegate(object sender, FragmentInfo info) { Raised.Add(info); };
			string Text = new string('b', 90);
			// No BytePerPage is set here, yet 90 bytes split into 2 pages with 10 on the last,
			// which shows the default page size is 80.
			Message.SetText(ref Text);
			// Changing InsertPageNumbers after SetText splits the text again and raises the event
			// a second time.
			Message.InsertPageNumbers = true;

			Assert.Equal(2, Raised.Count);
			Assert.Equal(2, Raised[0].NumberOfPages);
			Assert.Equal(10, Raised[0].LastPageBytes);
			Assert.Equal(2, Raised[1].NumberOfPages);
			Assert.Equal(Korean.GetByteCount(Message.Pages[1]), Raised[1].LastPageBytes);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void AnEmptyTextHasNoPages(bool pageNumbers)
		{
			// Empty text gives no pages and zero counts, whether page numbers are on or off.
			SMS Message = Split("", pageNumbers, false, true);
			Assert.Empty(Message.Pages);
			Assert.Equal(0, Message.CurrentFragments.NumberOfPages);
			Assert.Equal(0, Message.CurrentFragments.LastPageBytes);
		}
	}
}
