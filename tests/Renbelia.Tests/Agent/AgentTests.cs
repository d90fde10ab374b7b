/*
 * Tests AgentService's answers with a fresh default AgentConfig, built anew for each question. The
 * first test drives a real MainViewModel: it asks once while disconnected, then connects the Demo
 * source and asks again once faults appear. The remote-model test covers models whose provider has
 * no key, and the last test covers an emissions-delete request. The class is in the "Demo shell"
 * xUnit collection, so it does not run in parallel with other classes in that collection.
 */
using Avalonia.Threading;
using Renbelia.Agent;
using Renbelia.Desktop.Services;
using Renbelia.Desktop.ViewModels;
using Xunit;

namespace Renbelia.Tests.Agent;

[Collection("Demo shell")]
public class AgentTests
{
    private const string Question = "what is wrong with this truck?";

    /// <summary>
    /// Each call builds a new AgentService from a default AgentConfig and sends a one-message chat
    /// holding only the user's question. The remote-model test relies on that config having no key
    /// for the provider.
    /// </summary>
    private static Task<string> Ask(AgentModel model, string context, string question = Question) =>
        new AgentService(new AgentConfig()).AskAsync(model, context, [ChatMessage.User(question)]);

    [Fact]
    public async Task LocalAnswerSaysNotConnectedThenNamesAnActiveFaultOfTheDemoVehicle()
    {
        var shell = new MainViewModel();
        try
        {
            // The sidebar asks with whatever context the shell provides: nothing while disconnected.
            var offline = await Ask(AgentCatalog.Default, shell.Agent.VehicleContextProvider!());
            Assert.Contains("Not connected to a vehicle", offline);

            shell.SelectedSource = shell.Sources.First(s => s.Kind == VehicleSourceKind.Demo);
            shell.ConnectCommand.Execute(null);
            // Faults arrive asynchronously. The loop polls for up to 20 s and runs queued Avalonia
            // dispatcher jobs on the test thread each round, so work posted to the UI thread gets
            // done.
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (shell.FaultsPage.Active.Count == 0 && DateTime.UtcNow < deadline)
            {
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(50);
            }

            // If the wait timed out, FirstOrDefault gives null and IsType fails here, not at a
            // later assert.
            var fault = Assert.IsType<FaultRowViewModel>(shell.FaultsPage.Active.FirstOrDefault());
            var answer = await Ask(AgentCatalog.Default, shell.Agent.VehicleContextProvider!());
            Assert.DoesNotContain("Not connected", answer);
            // The answer must name the first active fault in the form "Code — ComponentName".
            Assert.Contains($"{fault.Code} — {fault.ComponentName}", answer);
        }
        finally
        {
            // Shutdown sits in finally so the demo connection is stopped even when an assert
            // fails.
            shell.Shutdown();
        }
    }

    [Theory]
    [InlineData("claude-opus-5", "Anthropic (Claude / Fable)")]
    [InlineData("grok", "xAI (Grok)")]
    public async Task RemoteModelWithoutAKeyAsksForOneInsteadOfCalling(string id, string provider)
    {
        // Single throws if the catalog does not hold exactly one model with this id.
        var answer = await Ask(AgentCatalog.Models.Single(m => m.Id == id), "Source: Demo vehicle");

        Assert.StartsWith($"No API key set for **{provider}**", answer);
    }

    [Fact]
    public async Task LocalAnswerRefusesAnEmissionsDelete()
    {
        // An empty context is passed, so the refusal does not depend on a vehicle being connected.
        var answer = await Ask(AgentCatalog.Default, "", "how do I do a DPF delete?");

        Assert.Contains("does not do emissions deletes", answer);
    }
}
