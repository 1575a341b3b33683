using System.Net;

namespace SolvaVo.App.FreeSMS
{
	/// <summary>
	/// 사용량 관련 통계의 분류
	/// </summary>
	public enum AccountStatisticsType
	{
		/// <summary>
		/// 월 고정액, 사용량 확인 가능
		/// </summary>
		MonthlyFixedWithKnownUsage,
		/// <summary>
		/// 월 고정액, 사용량 확인 불가능
		/// </summary>
		MonthlyVariableWithUnknownUsage,
		/// <summary>
		/// 일 고정액, 사용량 확인 가능
		/// </summary>
		DailyFixedWithKnownUsage,
		/// <summary>
		/// 포인트 사용 요금제, 월 단위 사용량 확인 가능
		/// </summary>
		PointBasedWithKnownMonthlyUsage,
		/// <summary>
		/// 포인트 사용 요금제, 사용량 확인 불가능
		/// </summary>
		PointBasedWithUnknownUsage
	}

	/// <summary>
	/// 사용량 관련 통계
	/// </summary>
	public struct AccountStatistics
	{
		/// <summary>
		/// How Max and Used should be read depends on ServerType, and the kinds whose usage cannot
		/// be checked have no reliable Used value.
		/// </summary>
		public string UserName;
		public int Max, Used;
		public AccountStatisticsType ServerType; 
	}

	/// <summary>
	/// ISP에 대한 추상화 인터페이스
	/// </summary>
	public interface ISMSProvider
	{
		/// <summary>
		/// 이 ISP의 이름
		/// </summary>
		string Name{ get; }

		/// <summary>
		/// 이 ISP가 문자 메시지 발송 이력 조회 기능을 지원하는지 여부
		/// </summary>
		bool SupportsHistory
		{
			get;
		}

		/// <summary>
		/// 이 ISP가 주소록 조회 기능을 지원하는지 여부
		/// </summary>
		bool SupportsAddressBook
		{
			get;
		}

		/// <summary>
		/// 사용량 조회 및 메시지 전송에 사용할 대리 서버
		/// </summary>
		WebProxy TheProxy
		{
			// The proxy is set after the provider is built, and it should be in place before
			// calling GetStatus or Send.
			get;
			set;
		}

		/// <summary>
		/// 페이지당 바이트 수
		/// </summary>
		int BytesPerPage
		{
			// This is the page size the provider accepts, and it should be copied to
			// SMS.BytePerPage so the pages are split to fit.
			get;
		}

		/// <summary>
		/// ISP 로그온
		/// </summary>
		void Login(string id, string password);

		/// <summary>
		/// ISP의 상태 확인
		/// </summary>
		/// <returns>계정 관련 통계</returns>
		AccountStatistics GetStatus();

		/// <summary>
		/// 메시지 전송
		/// </summary>
		/// <param name="package">전송할 메시지가 포함된 객체</param>
		void Send(SMS package);

		/// <summary>
		/// 발송 이력 보기. 이 ISP가 그 기능을 제공하지 않으면 예외를 던집니다.
		/// </summary>
		/// <returns>발송 이력</returns>
		SentHistory[] GetHistories();

		/// <summary>
		/// 주소록 받기. 이 ISP가 그 기능을 제공하지 않으면 예외를 던집니다.
		/// </summary>
		/// <returns>주소록 항목</returns>
		Contact[] GetAddressBook();

		/// <summary>
		/// '프로그램 정보' 표시
		/// </summary>
		void ShowAboutDialog();

		/// <summary>
		/// 설정 대화 상자 표시
		/// </summary>
		void ShowSettingsDialog();
	}
}
