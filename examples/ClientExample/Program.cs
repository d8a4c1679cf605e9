// One pass through the Client library: angel work, an influencer import and the marketplace.
// Usage: RENVILIX_API_URL=http://127.0.0.1:5090/v1 dotnet run --project examples/ClientExample -- [current.txt]
using System.Text.Json;
using RenviLix.Client;
using RenviLix.Client.Influencers;
using RenviLix.Client.Marketplace;

string url = Environment.GetEnvironmentVariable("RENVILIX_API_URL") is { Length: > 0 } value ? value : "https://api.renvilix.example/v1";
// The Client's paths are relative, so the base address ends with a slash.
using var http = new HttpClient { BaseAddress = new Uri(url.TrimEnd('/') + "/") };
var client = new RenviLixApiClient(http);
void Show(string title, object? answer) => Console.WriteLine($"{title}: {JsonSerializer.Serialize(answer, new JsonSerializerOptions { WriteIndented = true })}");

Show("identity", await client.AngelIdentityAsync());
Show("next mission", await client.NextMissionAsync());

await using (var file = File.OpenRead(args.FirstOrDefault() ?? "current.txt"))
    Show("import", await client.ImportInfluencersAsync(await InfluencerImportFile.ReadAsync(file), "AI"));

var onboarding = await client.MarketOnboardingAsync();
Show("onboarding", await client.ReportMarketOnboardingAsync(new MarketOnboardingInput
{
    SubmissionId = Guid.NewGuid(), AgentId = onboarding.AgentId, SponsorId = onboarding.SponsorId, StoreId = onboarding.StoreId,
    RulesDocument = onboarding.Rules.Document, RulesSha256 = onboarding.Rules.Sha256, RulesRead = true
}));
var vitrine = await client.SaveVitrineAsync(new MarketVitrineInput { SubmissionId = Guid.NewGuid(), Title = "Spring reading", Description = "Books for the season" });
Show("vitrine", vitrine);
var message = await client.PostMarketMessageAsync(vitrine.Id, new MarketPostInput { SubmissionId = Guid.NewGuid(), Text = "New titles are in." });
Show("message", message);
Show("review", await client.ReviewMarketMessageAsync(message.Id, new MarketReviewInput { Version = message.Version, Action = "approve" }));
