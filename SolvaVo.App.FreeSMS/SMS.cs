/*
 * Splits a message into pages of a fixed byte size under EUC-KR, never cutting a two-byte
 * character in half, and can prefix each page with a "[k/n]" marker. SetText stores the text and
 * picks one of two pagination routines. Each routine rebuilds the shared page list and returns the
 * page count and last-page size, which SetText keeps and raises through FragmentInfoChanged.
 * Changing any pagination setting reruns SetText on the stored text. The Pages and RawPages
 * getters add markers only when read, so stored pages hold message bytes alone.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;

namespace SolvaVo.App.FreeSMS
{
	/// <summary>
	/// SMS 단편의 정보 구조체
	/// </summary>
	public struct FragmentInfo
	{
		public int NumberOfPages;
		/// <summary>
		/// When page numbers are inserted, this count includes the marker of the last page.
		/// </summary>
		public int LastPageBytes;
	}

	/// <summary>
	/// SMS 메시지를 표현하는 클래스
	/// </summary>
	public class SMS
	{
		/// <summary>
		/// Kept so that a change of setting can repaginate the same text.
		/// </summary>
		protected string _Original = String.Empty;
		public string MyNumber;
		public string[] Recipients;
		protected bool _RemoveHeadingSpaces = true;
		protected bool _ReverseOrder;
		protected bool _InsertPageNumbers;
		protected int _BytesPerPage = 80;
		/// <summary>
		/// Body bytes of each page, without markers, kept in the order set by ReverseOrder.
		/// </summary>
		protected List<Byte[]> _Pages = new List<Byte[]>();
		protected FragmentInfo _CurrentFragments = new FragmentInfo();

		/// <summary>
		/// In this encoding a byte above 127 starts a two-byte character, which the pagination
		/// loops rely on.
		/// </summary>
		static Encoding KoreanEncoding = Encoding.GetEncoding("EUC-KR");

		public delegate void FragmentInfoChangedDelegate(object sender, FragmentInfo info);

		/// <summary>
		/// 단편화 세팅이 변경되면 발생하는 이벤트
		/// </summary>
		public event FragmentInfoChangedDelegate FragmentInfoChanged;

		/// <summary>
		/// 출력 순서를 뒤집습니다.
		/// </summary>
		public bool ReverseOrder
		{
			get
			{
				return _ReverseOrder;
			}
			set
			{
				if (_ReverseOrder == value)
					return;
				// Reverses the existing pages in place instead of repaginating; the pagination
				// routines also reverse at their end when the flag is set, so the list keeps
				// matching the flag.
				_Pages.Reverse();
				_ReverseOrder = value;
			}
		}

		/// <summary>
		/// 앞부분의 공백 제거 여부
		/// </summary>
		public bool RemoveHeadingSpaces
		{
			get
			{
				return _RemoveHeadingSpaces;
			}
			set
			{
				if (_RemoveHeadingSpaces == value)
					return;
				_RemoveHeadingSpaces = value;
				// Repaginates the stored text so the pages and the raised event reflect the new
				// setting.
				SetText(ref _Original);
			}
		}

		/// <summary>
		/// 페이지 번호 삽입 여부
		/// </summary>
		public bool InsertPageNumbers
		{
			get
			{
				return _InsertPageNumbers;
			}

			set
			{
				if (_InsertPageNumbers == value)
					return;
				_InsertPageNumbers = value;
				SetText(ref _Original);
			}
		}

		/// <summary>
		/// 페이지당 바이트 수
		/// </summary>
		public int BytePerPage
		{
			get
			{
				return _BytesPerPage;
			}
			set
			{
				if (_BytesPerPage == value)
					return;
				_BytesPerPage = value;
				SetText(ref _Original);
			}
		}

		/// <summary>
		/// SMS 단편화
		/// </summary>
		/// <param name="text">SMS 내용</param>
		public void SetText(ref string text)
		{
			_Original = text;
			FragmentInfo info;

			if (_InsertPageNumbers)
			{
				// Assumes two bytes per character; e.g. 100 characters at 80 bytes per page give
				// ceil(200/80) = 3 pages, one digit wide.
				int estimatedPageCount = (int)Math.Ceiling((double)text.Length * 2 / _BytesPerPage);
				int estimatedTotalPageStringWidth = GetStringWidth(estimatedPageCount);
				int estimatedPageStringLength = 2 * estimatedTotalPageStringWidth + 2 + 2;
			
				// When the marker would leave almost no room for text, pages are built without
				// markers; with 80 bytes and a one-digit total the estimate is 6, so markers are
				// used.
				if (estimatedPageStringLength + 2 >= _BytesPerPage)
					info = SetTextWhenNoIndices(ref text);
				else
					info = SetTextWhenIndices(estimatedTotalPageStringWidth, ref text);
			}
			else
				info = SetTextWhenNoIndices(ref text);

			_CurrentFragments = info;

			if (FragmentInfoChanged != null)
				FragmentInfoChanged(this, info);
		}

		/// <summary>
		/// 페이지화 보조 구현 (페이지 번호 삽입)
		/// </summary>
		/// <param name="estimatedTotalPageStringWidth">전체 페이지 수의 추정 길이</param>
		/// <param name="text">SMS 내용</param>
		/// <returns>페이지화 정보</returns>
		protected FragmentInfo SetTextWhenIndices(int estimatedTotalPageStringWidth, ref string text)
		{
			byte[] bSrc = KoreanEncoding.GetBytes(text);
			_Pages = new List<byte[]>();
			MemoryStream ms = new MemoryStream();

			int pageNumber = 1;
			int stringWidth = estimatedTotalPageStringWidth;
			// The first marker "[1/n]" costs three symbols, one digit and the digits of the total,
			// which 4 + width equals.
			int estimatedPageStringLength = 2 + 2 + stringWidth;

			for (int i=0; i<bSrc.Length; ++i)
			{
				// Carriage returns are dropped.
				if (bSrc[i] == 0x0D)
				{
					continue;
				}
				// Only spaces at the very start of a page are dropped; later spaces are kept.
				if (_RemoveHeadingSpaces && ms.Position==0)
				{
					if (bSrc[i]==(byte)' ')
					{
						continue;
					}
				}

				if (bSrc[i] > 127)
				{
					// With one byte left for text a two-byte character cannot fit, so the page is
					// closed early and the character starts the next page.
					if (ms.Position == (_BytesPerPage - estimatedPageStringLength - 1))
					{
						_Pages.Add(ms.ToArray());
						++pageNumber;
						stringWidth = GetStringWidth(pageNumber);

						// Later markers cost 3 plus the digits of this page number and of the
						// total; e.g. page 10 of 12 needs 3 + 2 + 2 = 7 bytes.
						estimatedPageStringLength = 3 + stringWidth + estimatedTotalPageStringWidth;
						ms = new MemoryStream();
					}
					ms.Write(bSrc, i, 2);
					i+=1;
				}
				else
				{
					ms.WriteByte(bSrc[i]);
				}

				if (ms.Position == _BytesPerPage - estimatedPageStringLength)
				{
					_Pages.Add(ms.ToArray());
					++pageNumber;
					stringWidth = GetStringWidth(pageNumber);

					estimatedPageStringLength = 3 + stringWidth + estimatedTotalPageStringWidth;
					ms = new MemoryStream();
				}
			}
			// If the last close left the stream empty, pageNumber was already advanced past the
			// final page, so it is stepped back.
			if (ms.Length != 0)
				_Pages.Add(ms.ToArray());
			else
				--pageNumber;

			FragmentInfo info = new FragmentInfo();
			if (_Pages.Count == 0)
				info.LastPageBytes = 0;
			else
				info.LastPageBytes = _Pages[_Pages.Count - 1].Length + 3 + GetStringWidth(pageNumber) * 2;
			info.NumberOfPages = pageNumber;
			
			if (_ReverseOrder)
				_Pages.Reverse();

			// If the real page count has a different digit width than assumed, every page budget
			// was off, so pagination reruns with the width moved by one and rebuilds _Pages from
			// scratch; e.g. an assumed one digit that yields 10 pages reruns with two.
			if (GetStringWidth(pageNumber) > estimatedTotalPageStringWidth)
				return SetTextWhenIndices(estimatedTotalPageStringWidth + 1, ref text);
			else if (GetStringWidth(pageNumber) < estimatedTotalPageStringWidth)
				return SetTextWhenIndices(estimatedTotalPageStringWidth -  1, ref text);

			return info;
		}

		/// <summary>
		/// 페이지화 보조 구현 (페이지 번호 미삽입)
		/// </summary>
		/// <param name="text">SMS 내용</param>
		/// <returns>페이지화 정보</returns>
		protected FragmentInfo SetTextWhenNoIndices(ref string text)
		{
			byte[] bSrc = KoreanEncoding.GetBytes(text);
			_Pages = new List<byte[]>();
			MemoryStream ms = new MemoryStream();

			
			int pageNumber = 0;
			for (int i=0; i<bSrc.Length; ++i)
			{
				if (bSrc[i] == 0x0D)
				{
					continue;
				}
				if (_RemoveHeadingSpaces && ms.Position==0)
				{
					if (bSrc[i]==(byte)' ')
					{
						continue;
					}
				}
				if (bSrc[i] > 127)
				{
					// A two-byte character never straddles pages: with one byte left the page
					// closes at BytesPerPage - 1 bytes.
					if (ms.Position == _BytesPerPage - 1)
					{
						_Pages.Add(ms.ToArray());
						++pageNumber;

						ms = new MemoryStream();
					}
					ms.Write(bSrc, i, 2);
					i+=1;
				}
				else
				{
					ms.WriteByte(bSrc[i]);
				}

				if (ms.Position == _BytesPerPage)
				{
					_Pages.Add(ms.ToArray());
					++pageNumber;

					ms = new MemoryStream();
				}
			}
			if (ms.Length != 0)
				_Pages.Add(ms.ToArray());
			else if (pageNumber > 0)
				--pageNumber;

			FragmentInfo info = new FragmentInfo();
			if (_Pages.Count == 0)
				info.LastPageBytes = 0;
			else
				info.LastPageBytes = _Pages[_Pages.Count - 1].Length;
			// Example with 80-byte pages: 170 bytes close two pages and leave a 10-byte tail, so
			// NumberOfPages is 3; 160 bytes close two pages, the empty tail steps pageNumber back
			// to 1, and the full last page gives 2.
			if (info.LastPageBytes > 0)
				info.NumberOfPages = pageNumber + 1;
			else
				info.NumberOfPages = pageNumber;

			if (_ReverseOrder)
				_Pages.Reverse();
			
			return info;
		}

		/// <summary>
		/// 자릿수 얻기
		/// </summary>
		/// <param name="num">유효 숫자</param>
		/// <returns>주어진 숫자의 자릿수</returns>
		protected int GetStringWidth(int num)
		{
			// Zero counts as one digit; Log10 of zero would be negative infinity.
			if (num==0)
				return 1;

			// e.g. 99 gives 1 + 1 = 2 and 100 gives 1 + 2 = 3.
			return 1 + (int)Math.Log10(num);
		}

		/// <summary>
		/// 페이지들의 바이트열을 가져옵니다.
		/// </summary>
        public byte[][] RawPages
        {
            get
            {
                // Without markers the stored pages are returned as they are.
                if (_InsertPageNumbers == false)
                    return _Pages.ToArray();

                List<byte[]> ret = new List<byte[]>();

                int index = 0;
                foreach (byte[] p in _Pages)
                {
                    // In reverse order the first stored page is the last one, so markers count
                    // down, e.g. "[3/3]", "[2/3]", "[1/3]".
                    if (_ReverseOrder)
                    {
                        byte[] pageInfo = KoreanEncoding.GetBytes(
                            string.Format("[{0}/{1}]", (_Pages.Count - index), _Pages.Count));
                        byte[] page = new byte[pageInfo.Length + p.Length];
                        Buffer.BlockCopy(pageInfo, 0, page, 0, pageInfo.Length);
                        Buffer.BlockCopy(p, 0, page, pageInfo.Length, p.Length);

                        ret.Add(page);
                    }
                    else
                    {
                        byte[] pageInfo = KoreanEncoding.GetBytes(
                           string.Format("[{0}/{1}]", index + 1, _Pages.Count));
                        byte[] page = new byte[pageInfo.Length + p.Length];
                        Buffer.BlockCopy(pageInfo, 0, page, 0, pageInfo.Length);
                        Buffer.BlockCopy(p, 0, page, pageInfo.Length, p.Length);

                        ret.Add(page);
                    }

                    index++;
                }

                return ret.ToArray();
            }
        }

		/// <summary>
		/// 페이지들을 가져옵니다.
		/// </summary>
		public string[] Pages
		{
			get
			{
				// Decodes each page and adds the same markers as RawPages.
				List<string> ret = new List<string>();

				int index = 0;
				foreach (Byte[] p in _Pages)
				{
					if (_InsertPageNumbers)
					{
                        if (_ReverseOrder)
                            ret.Add(string.Format("[{0}/{1}]", (_Pages.Count - index), _Pages.Count) + KoreanEncoding.GetString(p));
                        else
                            ret.Add(string.Format("[{0}/{1}]", index + 1, _Pages.Count) + KoreanEncoding.GetString(p));
						index++;
					}
					else
                        ret.Add(KoreanEncoding.GetString(p));
						
				}

				return ret.ToArray();

			}
		}

		/// <summary>
		/// 현재 설정된 단편화 정보
		/// </summary>
		public FragmentInfo CurrentFragments
		{
			get
			{
				return _CurrentFragments;
			}
		}
	}
}
