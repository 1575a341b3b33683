using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

// The start redirects the console, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolvaVo.App.FreeSMS.Tests
{
	/// <summary>
	/// Runs the program's start as a user does, against the stand-in sites that ./test starts.
	/// </summary>
	static class Start
	{
		public class Result
		{
			public int Code;
			public string Out, Error;
		}

		public static Result Run(params string[] args)
		{
			string Proxy = Environment.GetEnvironmentVariable("FREESMS_PROXY");
			StringWriter Out = new StringWriter(), Error = new StringWriter();
			TextWriter OldOut = Console.Out, OldError = Console.Error;
			Console.SetOut(Out);
			Console.SetError(Error);
			try
			{
				string[] Arguments = new string[args.Length + 2];
				Arguments[0] = "--proxy";
				Arguments[1] = Proxy;
				args.CopyTo(Arguments, 2);
				int Code = Program.Main(Arguments);
				return new Result { Code = Code, Out = Out.ToString(), Error = Error.ToString() };
			}
			finally
			{
				Console.SetOut(OldOut);
				Console.SetError(OldError);
			}
		}

		/// <summary>
		/// Runs `status` and returns its Used and Max.
		/// </summary>
		public static int[] UsedAndMax(params string[] args)
		{
			Result Status = Run(args);
			Assert.Equal(0, Status.Code);
			Match Figures = Regex.Match(Status.Out, @"Used / Max: (\d+) / (\d+)");
			Assert.True(Figures.Success, Status.Out);
			return new int[] { int.Parse(Figures.Groups[1].Value), int.Parse(Figures.Groups[2].Value) };
		}

		public static void Fails(string message, params string[] args)
		{
			Result Run = Start.Run(args);
			Assert.Equal(1, Run.Code);
			Assert.Contains(message, Run.Error);
		}
	}
}
