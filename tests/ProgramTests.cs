/*
 * Checks that an unknown provider, or a send with too few arguments, exits with code 2 and writes
 * the usage to standard error.
 */
using Xunit;

namespace SolvaVo.App.FreeSMS.Tests
{
	public class ProgramTests
	{
		[Theory]
		[InlineData("nate", "status", "id", "password")]
		[InlineData("ezin", "send", "id", "password", "010")]
		public void WrongArgumentsPrintTheUsage(params string[] args)
		{
			Start.Result Run = Start.Run(args);
			Assert.Equal(2, Run.Code);
			Assert.StartsWith("usage: mono FreeSMS.exe", Run.Error);
		}
	}
}
