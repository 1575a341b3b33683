/*
 * Parses the command line, picks one provider by name and runs one command on it, printing results
 * to standard output. Options are pulled out of the argument list first, so the remaining
 * positions are fixed: provider, command, then that command's own arguments. The argument count is
 * checked before any network use. A wrong provider, an unknown command or a wrong count prints the
 * usage and returns 2. Each command that reaches a site logs in first. Any exception from the run
 * is printed on standard error and returns 1.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace SolvaVo.App.FreeSMS
{
	/// <summary>
	/// Console start: creates a provider and runs one job on it.
	/// </summary>
	public class Program
	{
		const string Usage =
			"usage: mono FreeSMS.exe [--proxy URL] PROVIDER COMMAND ...\n" +
			"  PROVIDER: ezin | paran | megapass | auction\n" +
			"  COMMAND:  about\n" +
			"            status ID PASSWORD\n" +
			"            send ID PASSWORD MYNUMBER RECIPIENT TEXT [--page-numbers] [--reverse] [--keep-spaces]\n" +
			"            history ID PASSWORD\n" +
			"            contacts ID PASSWORD";

		public static int Main(string[] args)
		{
			List<string> Args = new List<string>(args);
			string ProxyUrl = null;
			int ProxyIndex = Args.IndexOf("--proxy");
			if (ProxyIndex >= 0 && ProxyIndex + 1 < Args.Count)
			{
				ProxyUrl = Args[ProxyIndex + 1];
				Args.RemoveRange(ProxyIndex, 2);
			}
			// List.Remove returns whether the flag was found, so each flag sets its bool and is
			// taken out of the list wherever it appeared, leaving only positional arguments.
			bool PageNumbers = Args.Remove("--page-numbers");
			bool Reverse = Args.Remove("--reverse");
			bool KeepSpaces = Args.Remove("--keep-spaces");

			ISMSProvider Provider = null;
			switch (Args.Count > 0 ? Args[0] : "")
			{
				case "ezin": Provider = new Ezin(); break;
				case "paran": Provider = new Paran(); break;
				case "megapass": Provider = new Megapass(); break;
				case "auction": Provider = new Auction(); break;
			}
			string Command = Args.Count > 1 ? Args[1] : "";
			// Counts include the provider and command themselves; for example, send needs
			// provider, command, ID, PASSWORD, MYNUMBER, RECIPIENT and TEXT, which is 7.
			Dictionary<string, int> ArgumentCounts = new Dictionary<string, int>
				{ { "about", 2 }, { "status", 4 }, { "send", 7 }, { "history", 4 }, { "contacts", 4 } };
			if (Provider == null || !ArgumentCounts.ContainsKey(Command) || ArgumentCounts[Command] != Args.Count)
			{
				Console.Error.WriteLine(Usage);
				return 2;
			}

			try
			{
				if (ProxyUrl != null)
					Provider.TheProxy = new WebProxy(ProxyUrl);

				switch (Command)
				{
					case "about":
						Provider.ShowAboutDialog();
						break;
					case "status":
						Provider.Login(Args[2], Args[3]);
						AccountStatistics Statistics = Provider.GetStatus();
						Console.WriteLine("{0}: {1}, Used / Max: {2} / {3} ({4})",
							Provider.Name, Statistics.UserName, Statistics.Used, Statistics.Max, Statistics.ServerType);
						break;
					case "send":
						SMS Message = new SMS();
						// Options are set before SetText, so the pages printed below and the
						// FragmentInfoChanged output reflect the provider's page size and the
						// chosen flags.
						Message.BytePerPage = Provider.BytesPerPage;
						Message.InsertPageNumbers = PageNumbers;
						Message.ReverseOrder = Reverse;
						// Leading spaces are removed unless --keep-spaces was given.
						Message.RemoveHeadingSpaces = !KeepSpaces;
						Message.MyNumber = Args[4];
						Message.Recipients = new string[] { Args[5] };
						Message.FragmentInfoChanged += delegate(object sender, FragmentInfo info)
						{
							Console.WriteLine("{0} page(s), last page {1} bytes", info.NumberOfPages, info.LastPageBytes);
						};
						string Text = Args[6];
						Message.SetText(ref Text);
						foreach (string Page in Message.Pages)
							Console.WriteLine("| " + Page);
						// Pages are printed before logging in, so the split is shown even when
						// login or sending then fails.
						Provider.Login(Args[2], Args[3]);
						Provider.Send(Message);
						Console.WriteLine("Sent to {0} through {1}.", Args[5], Provider.Name);
						break;
					case "history":
						// Providers without this feature print a note and still return 0, without
						// logging in.
						if (!Provider.SupportsHistory)
						{
							Console.WriteLine("{0} has no sent history.", Provider.Name);
							break;
						}
						Provider.Login(Args[2], Args[3]);
						foreach (SentHistory History in Provider.GetHistories())
							Console.WriteLine(History.ToString());
						break;
					case "contacts":
						if (!Provider.SupportsAddressBook)
						{
							Console.WriteLine("{0} has no address book.", Provider.Name);
							break;
						}
						Provider.Login(Args[2], Args[3]);
						foreach (Contact Entry in Provider.GetAddressBook())
							Console.WriteLine("{0} | {1} | {2} | {3}", Entry.GroupName, Entry.Name, Entry.Phone, Entry.Note);
						break;
				}
				return 0;
			}
			catch (UnexpectedServerResponseException ex)
			{
				// Server-response errors also print the URL whose response was unexpected.
				Console.Error.WriteLine("{0} ({1})", ex.Message, ex.URL);
				return 1;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(ex.Message);
				return 1;
			}
		}
	}
}
