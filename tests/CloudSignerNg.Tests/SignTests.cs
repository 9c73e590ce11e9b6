/*
 * Tests signing end to end. Request starts the RepoServer sign command as a separate dotnet
 * process for a card, and the program opens a SignatureWindow for it. The test commits a code
 * through the window's view model, then reads the request's verdict from the last line the process
 * prints. Created subscribes a second repository client to new transaction nodes, so a test can
 * patch one with an error while the program waits on it. The cases are refused codes, error 7,
 * closing before or during the auto-commit countdown, session codes, the provider's hash limit and
 * the tray's Test command. Dispose closes any leftover windows, so Window() never sees two.
 */
using System.Diagnostics;
using Avalonia.Headless.XUnit;
using CloudSigner.Configuration;
using CloudSigner.DataModel;
using CloudSignerNg.Interfaces;
using CloudSignerNg.Models;
using CloudSignerNg.ViewModels;
using CloudSignerNg.Views;
using Microsoft.Extensions.DependencyInjection;

namespace CloudSignerNg.Tests;

public class SignTests : IDisposable
{
	/// <summary>A failed test leaves no signing window to take the next test's requests.</summary>
	public void Dispose()
	{
		foreach (var window in TestApp.Lifetime.Windows.OfType<SignatureWindow>().ToList())
			window.Close();
	}

	/// <summary>The PKCS#11 side: a signing request for the card, as the RepoServer stand-in's sign command writes it.</summary>
	private static Process Request(string card, string text)
	{
		// Starts in the test output folder so the relative RepoServer.dll resolves; standard
		// output is redirected for Result and for the line read in the hash-limit test.
		var process = Process.Start(new ProcessStartInfo("dotnet", ["RepoServer.dll", "sign", "--card", card, "--text", text])
		{
			WorkingDirectory = AppContext.BaseDirectory,
			RedirectStandardOutput = true
		})!;
		return process;
	}

	private static async Task<string> Result(Process request)
	{
		await TestApp.WaitFor(() => request.HasExited, 30);
		// Only the last printed line counts: output "path\nDone\n" trims to "path\nDone", and its
		// last split element is "Done".
		return request.StandardOutput.ReadToEnd().Trim().Split('\n')[^1];
	}

	/// <summary>
	/// It must be called before the commit, because it only records creations seen after it
	/// subscribes.
	/// </summary>
	private static List<string> Created(CloudSigner.RepoClient.RpcRepoClient client) => TestApp.Created(client, "/sign_transactions/");

	/// <summary>
	/// SingleOrDefault gives null while no signing window is open and throws if two are open.
	/// </summary>
	private static SignatureWindow Window() => TestApp.Lifetime.Windows.OfType<SignatureWindow>().SingleOrDefault();

	/// <summary>Waits for the signing window to open.</summary>
	private static async Task<SignatureWindow> Opened()
	{
		await TestApp.WaitFor(() => Window() != null);
		return Window();
	}

	[AvaloniaFact]
	public async Task A_request_opens_the_signing_window_and_the_code_signs_it()
	{
		var card = await CardsTests.AddedCard();
		var request = Request(card, "hello");
		var window = await Opened();
		var model = (SignTransactionWindowViewModel)window.DataContext!;
		var signature = Assert.Single(model.Signatures);
		Assert.Equal("2cf24d...8b9824", signature.HashShort);
		Assert.Equal("Signing key 1", signature.KeyLabel);

		// The code and its completion flag are set as the OTT input would set them; Subscribe is
		// what makes the command's observable run.
		model.OttCode = "123456";
		model.OttComplete = true;
		model.CommitTransactionCommand.Execute().Subscribe();
		// The tray passes through ConfirmationRequired before the model reports done.
		await TestApp.WaitFor(() => TestApp.Tray.AppState == CloudSignerState.ConfirmationRequired);
		await TestApp.WaitFor(() => model.IsDone);
		Assert.Equal("Done", await Result(request));
		Assert.Equal(0, request.ExitCode);
		// One signed request raises the first key's use counter from 0 to 1.
		Assert.Equal(1, TestApp.Context.GetAllCards().Single(c => c.NodePath == card).Keys[0].UseCounter);
		window.Close();
	}

	private static async Task<SignTransactionWindowViewModel> Commit(SignatureWindow window, string ott)
	{
		var model = (SignTransactionWindowViewModel)window.DataContext!;
		model.OttCode = ott;
		model.OttComplete = true;
		model.CommitTransactionCommand.Execute().Subscribe();
		// Returns as soon as the commit is in flight, so the caller can wait for it to end.
		await TestApp.WaitFor(() => model.TransactionPending);
		return model;
	}

	[AvaloniaFact]
	public async Task Refused_codes_let_the_user_type_a_new_one()
	{
		var card = await CardsTests.AddedCard();
		var request = Request(card, "refused");
		var window = await Opened();

		// Code 1 comes from the provider; code 9 is set on the transaction before the provider answers.
		var model = await Commit(window, "000000");
		// A refusal from the provider ends the pending state with the error shown and the code
		// entry visible again.
		await TestApp.WaitFor(() => !model.TransactionPending);
		Assert.True(model.IsError);
		Assert.True(model.ShowOtt);

		var client = TestApp.Client();
		try
		{
			var created = Created(client);
			model = await Commit(window, "123456");
			await TestApp.WaitFor(() => created.Count > 0);
			// The program's own transaction is set to Error before the provider answers; the
			// window must leave the pending state and allow another commit.
			client.Patch(created[0], new { State = "Error", Error = new Error { Code = 9, Description = "Expired" } });
			await TestApp.WaitFor(() => !model.TransactionPending);
			Assert.True(model.CommitEnabled);
		}
		finally
		{
			client.Disconnect();
		}

		await Commit(window, "123456");
		await TestApp.WaitFor(() => model.IsDone);
		Assert.Equal("Done", await Result(request));
		window.Close();
	}

	[AvaloniaFact]
	public async Task Error_code_7_finishes_the_transaction_and_marks_its_signatures()
	{
		var card = await CardsTests.AddedCard();
		var request = Request(card, "seven");
		var window = await Opened();
		var client = TestApp.Client();
		try
		{
			var created = Created(client);
			var model = await Commit(window, "123456");
			await TestApp.WaitFor(() => created.Count > 0);
			// Code 7 marks the single signature Error, and the request process reports "Error".
			client.Patch(created[0], new { State = "Error", Error = new Error { Code = 7, Description = "Confirm" } });
			await TestApp.WaitFor(() => model.IsError);
			Assert.Equal(State.Error, Assert.Single(model.Signatures).State);
			Assert.Equal("Error", await Result(request));
		}
		finally
		{
			client.Disconnect();
		}
		window.Close();
	}

	[AvaloniaFact]
	public async Task Closing_the_window_during_the_countdown_commits_nothing()
	{
		var settings = ServicesRegistry.ServiceProvider.GetService<ICloudSignerConfig>()!.Settings;
		var card = await CardsTests.AddedCard();
		// A cached code for the card makes the window start the auto-commit countdown at once;
		// AutoCommitTime is cut to 1 and restored in finally.
		ServicesRegistry.ServiceProvider.GetService<ICacheService>()!.CacheOtt(card, "123456");
		var autoCommitTime = settings.AutoCommitTime;
		settings.AutoCommitTime = 1;
		var client = TestApp.Client();
		try
		{
			var created = Created(client);
			var request = Request(card, "countdown");
			var window = await Opened();
			// ManualCommitActive shows that the countdown is running when the window is closed.
			Assert.True(((SignTransactionWindowViewModel)window.DataContext!).ManualCommitActive);
			window.Close();
			Assert.Equal("Canceled", await Result(request));
			// Two settle periods of about a second each let any queued repository changes arrive,
			// and still no transaction may appear.
			await TestApp.Settle();
			await TestApp.Settle();
			Assert.Empty(created);
		}
		finally
		{
			settings.AutoCommitTime = autoCommitTime;
			client.Disconnect();
		}
	}

	[AvaloniaFact]
	public async Task Closing_the_window_before_done_cancels_the_request()
	{
		var card = await CardsTests.AddedCard();
		var request = Request(card, "cancel");
		(await Opened()).Close();
		Assert.Equal("Canceled", await Result(request));
		// A cancel ends the request with exit code 1, where a successful sign gives 0.
		Assert.Equal(1, request.ExitCode);
	}

	[AvaloniaFact]
	public async Task A_session_code_signs_the_next_request_by_itself_and_the_window_hides_after_success()
	{
		var settings = (ConfigurationViewModel)ServicesRegistry.ServiceProvider.GetKeyedService<IPageViewModel>("Configuration")!;
		settings.SessionOTT = true;
		settings.HideWindowAfterSuccessfulSign = true;
		try
		{
			var card = await CardsTests.AddedCard();
			var first = Request(card, "first");
			var window = await Opened();
			var client = TestApp.Client();
			var created = Created(client);
			var model = await Commit(window, "123456");
			Assert.True(model.MultiSign);
			await TestApp.WaitFor(() => created.Count > 0);
			// With SessionOTT on, the authorization is the code with an STT prefix, so code 123456
			// gives "STT123456".
			Assert.Equal("STT123456", client.Read<SignTransaction>(created[0]).Authorization);
			client.Disconnect();
			// HideWindowAfterSuccessfulSign closes the window with no test step.
			await TestApp.WaitFor(() => Window() == null);
			Assert.Equal("Done", await Result(first));

			var second = Request(card, "second");
			model = (SignTransactionWindowViewModel)(await Opened()).DataContext!;
			// The second window asks for no code: the entry is hidden and the countdown commits
			// with the session code.
			Assert.False(model.ShowOtt);
			Assert.True(model.ManualCommitActive);
			Assert.Equal("Done", await Result(second));
			await TestApp.WaitFor(() => Window() == null);
		}
		finally
		{
			settings.SessionOTT = false;
			settings.HideWindowAfterSuccessfulSign = false;
		}
	}

	[AvaloniaFact]
	public async Task Requests_beyond_the_providers_hash_limit_wait_for_the_next_window()
	{
		var card = await CardsTests.AddedCard();
		var requests = new List<Process>();
		foreach (var text in new[] { "one", "two", "three" })
		{
			requests.Add(Request(card, text));
			// It prints the request's path once it is written.
			await requests[^1].StandardOutput.ReadLineAsync();
		}
		await TestApp.WaitFor(() => Window() != null && ((SignTransactionWindowViewModel)Window().DataContext!).Signatures.Count == 2);
		var window = Window();
		// After a one-second pause the window still holds two signatures, showing the third
		// request was not added to it.
		await Task.Delay(1000);
		Assert.Equal(2, ((SignTransactionWindowViewModel)window.DataContext!).Signatures.Count);

		var model = await Commit(window, "123456");
		await TestApp.WaitFor(() => model.IsDone);
		window.Close();
		// The third request gets a new window only after the first one is closed.
		model = await Commit(await Opened(), "123456");
		Assert.Single(model.Signatures);
		await TestApp.WaitFor(() => model.IsDone);
		Window().Close();
		foreach (var request in requests)
			Assert.Equal("Done", await Result(request));
	}

	[AvaloniaFact]
	public void Test_opens_the_empty_signing_window()
	{
		var tray = (TrayViewModel)TestApp.Tray;
		tray.TestCommand.Execute().Subscribe();
		// The window is read straight after the command, without waiting, so the command must open
		// it before returning.
		var window = Window();
		var model = Assert.IsType<SignTransactionWindowViewModel>(window.DataContext);
		Assert.Empty(model.Signatures);
		window.Close();
		Assert.Null(Window());
	}
}
