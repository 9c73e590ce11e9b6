/*
 * Drives the context's rules for ending a sign transaction directly against the repository. A
 * second client writes a card, two Applying signatures and one transaction that refers to both.
 * FinishTransaction carries each reference's error, or the transaction's own state, onto its
 * signature. CloseSignTransaction puts one state and error on every signature. Of the three cases,
 * only the Applied transaction with an error is left in the repository.
 */
using Avalonia.Headless.XUnit;
using CloudSigner.DataModel;
using CloudSignerNg.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace CloudSignerNg.Tests;

public class SignRulesTests
{
	[AvaloniaFact]
	public async Task Finishing_and_closing_set_each_signatures_state_and_keep_only_applied_transactions_with_failures()
	{
		await TestApp.Connected();
		var client = TestApp.Client();
		try
		{
			var card = TestApp.CreateCard(client, new Card { Label = "Rules", Provider = "/providers/1" });
			string[] signatures = [card + "/signatures/1", card + "/signatures/2"];
			foreach (var signature in signatures)
				client.Create(signature, new Signature { State = State.Applying, Card = card });
			var path = "/providers/1/sign_transactions/rules";
			// The first reference carries the given error and the second none, so each case shows
			// both handlings side by side.
			SignTransaction Transaction(State state, Error first) => new()
			{
				State = state, Card = card,
				Signatures = [new SignatureReference { Reference = signatures[0], Error = first }, new SignatureReference { Reference = signatures[1] }]
			};
			State[] States() => signatures.Select(s => client.Read<Signature>(s).State).ToArray();

			// Error code 5 on an Applied transaction makes the first signature Failed with the
			// description copied over, while the second stays Applied.
			client.Create(path, Transaction(State.Applied, new Error { Code = 5, Description = "Bad key" }));
			TestApp.Context.FinishTransaction(TestApp.Context.GetSignTransaction(path));
			Assert.Equal([State.Failed, State.Applied], States());
			Assert.Equal("Bad key", client.Read<Signature>(signatures[0]).Error.Description);
			Assert.True(client.Exists(path));

			// Code 7: the signature waits for a confirmation.
			client.Update(path, Transaction(State.Done, new Error { Code = 7 }));
			TestApp.Context.FinishTransaction(TestApp.Context.GetSignTransaction(path));
			Assert.Equal([State.Processing, State.Done], States());
			Assert.False(client.Exists(path));

			client.Create(path, Transaction(State.Processing, null));
			// Closing with Failed and code 3 sets both signatures, even though neither reference
			// carries an error.
			TestApp.Context.CloseSignTransaction(null, TestApp.Context.GetSignTransaction(path), State.Failed, new Error { Code = 3 });
			Assert.Equal([State.Failed, State.Failed], States());
			Assert.Equal(3, client.Read<Signature>(signatures[1]).Error.Code);
			Assert.False(client.Exists(path));
			client.Delete<Card>(card);
		}
		finally
		{
			client.Disconnect();
		}
	}
}
