using System.Net;
using System.Text;
using RenviLix.Client;
using RenviLix.Client.Angels;
using RenviLix.Client.Influencers;
using RenviLix.Client.Marketplace;

namespace RenviLix.Tests;

/// <summary>RenviLixApiClient against the service stand-in, as the example uses it.</summary>
[Collection("stand-ins")]
public class ClientTests(StandIns standIns)
{
    /// <summary>
    /// With the trailing slash a relative request path resolves beneath the /v1 segment that
    /// ServiceUrl ends with; without it, Uri resolution would drop that segment.
    /// </summary>
    private readonly RenviLixApiClient client = new(new HttpClient { BaseAddress = new Uri(standIns.ServiceUrl + "/") });

    [Fact]
    public async Task AngelWorkCompletesTheMissionsBatch()
    {
        Assert.Equal("Stand-in Angel", (await client.AngelIdentityAsync()).Name);
        var mission = await client.NextMissionAsync();
        Assert.NotNull(mission);
        var receipt = await client.CompleteBatchAsync(mission.Id, new AngelBatchResult
        {
            Summary = "Two found",
            Influencers = [new("Ada", "@ada"), new("Ada again", "@ADA"), new("Alan", "@alan")],
            Messages = [new("First note"), new("Second note")]
        });
        // The batch sends three members and two are added, because "@ada" and "@ADA" count as one
        // duplicate within the file; handle matching therefore ignores case.
        Assert.Equal((3, 2, 1), (receipt.Influencers.MembersRead, receipt.Influencers.Added, receipt.Influencers.DuplicatesInFile));
        // Each of the two batch messages is published under its own id.
        Assert.Equal(2, receipt.PublishedMessageIds.Distinct().Count());
        // Completing the same mission again fails with 404 because its batch is no longer open.
        var again = await Assert.ThrowsAsync<HttpRequestException>(() => client.CompleteBatchAsync(mission.Id, new AngelBatchResult { Summary = "x" }));
        Assert.Equal((HttpStatusCode.NotFound, $"Open batch {mission.Id} was not found."), (again.StatusCode, again.Message));
        var published = await client.PublishAsync(new AngelPublishRequest { SubmissionId = Guid.NewGuid(), Text = "Hello" });
        // A later publish gets a larger id than any id from the batch, so message ids increase
        // across calls.
        Assert.True(published.Id > receipt.PublishedMessageIds.Max());
        Assert.NotEqual(published.Id, (await client.ReplyAsync(1, "Start with the papers' authors.")).Id);
        // A second reply to message 1 gets 404, so that message accepts one reply.
        Assert.Equal(HttpStatusCode.NotFound, (await Assert.ThrowsAsync<HttpRequestException>(() => client.ReplyAsync(1, "Again"))).StatusCode);
    }

    [Fact]
    public async Task ImportingTheSameFileTwiceLeavesItsMembersUnchanged()
    {
        // A random eight-character field name keeps this test's members apart from other imports
        // into the same stub.
        string field = "field-" + Guid.NewGuid().ToString("N")[..8];
        // Of the three lines, only the two carrying an @handle are read as members, which is why
        // MembersRead is 2.
        string text = await InfluencerImportFile.ReadAsync(new MemoryStream(Encoding.UTF8.GetBytes("Ada Lovelace @ada First programs\nnot a member\nAlan Turing @alan Machines\n")));
        var first = await client.ImportInfluencersAsync(text, field);
        Assert.Equal((2, 2, 2), (first.MembersRead, first.Added, first.TotalInField));
        // Importing identical text again adds and updates nothing; both existing members count as
        // unchanged.
        var second = await client.ImportInfluencersAsync(text, field);
        Assert.Equal((0, 0, 2), (second.Added, second.Updated, second.Unchanged));
        // Changing only Ada's description updates her entry instead of adding a third, so
        // TotalInField stays 2.
        var updated = await client.ImportInfluencersAsync("Ada Lovelace @ada Analytical engine", field);
        Assert.Equal((1, 2), (updated.Updated, updated.TotalInField));
        // Whitespace-only content is refused locally with ArgumentException before any request is
        // made.
        var empty = await Assert.ThrowsAsync<ArgumentException>(() => InfluencerImportFile.ReadAsync(new MemoryStream(" \n"u8.ToArray())));
        Assert.Equal("current.txt is empty.", empty.Message);
    }

    [Fact]
    public async Task MarketplaceWorkRunsAgainstTheStoresItHolds()
    {
        var onboarding = await client.MarketOnboardingAsync();
        // The report copies the ids from onboarding, but RulesSha256 is not yet the digest the
        // service returned, so the first report is refused with 400.
        var report = new MarketOnboardingInput { SubmissionId = Guid.NewGuid(), AgentId = onboarding.AgentId, SponsorId = onboarding.SponsorId, StoreId = onboarding.StoreId, RulesDocument = onboarding.Rules.Document, RulesSha256 = new string('0', 64), RulesRead = true };
        Assert.Equal(HttpStatusCode.BadRequest, (await Assert.ThrowsAsync<HttpRequestException>(() => client.ReportMarketOnboardingAsync(report))).StatusCode);
        // With the service's own digest in place, the same report is accepted and echoes its
        // SubmissionId.
        report.RulesSha256 = onboarding.Rules.Sha256;
        Assert.Equal(report.SubmissionId, (await client.ReportMarketOnboardingAsync(report)).SubmissionId);

        // Saving without an id creates a vitrine; saving with its id and current Version renames
        // it.
        var vitrine = await client.SaveVitrineAsync(new MarketVitrineInput { Title = "Spring" });
        var renamed = await client.SaveVitrineAsync(new MarketVitrineInput { Title = "Summer", Version = vitrine.Version }, vitrine.Id);
        Assert.Equal("Summer", renamed.Title);
        // Reusing the pre-rename Version gives 409, so each save advances Version and stale writes
        // are refused.
        Assert.Equal(HttpStatusCode.Conflict, (await Assert.ThrowsAsync<HttpRequestException>(() => client.SaveVitrineAsync(new MarketVitrineInput { Title = "Stale", Version = vitrine.Version }, vitrine.Id))).StatusCode);
        // The document title is taken from the Markdown's first heading, "# Summer guide".
        var document = await client.SaveMarketDocumentAsync(new MarketDocumentInput { Path = "guides/summer.md", Markdown = "# Summer guide\nRead.", VitrineId = vitrine.Id });
        Assert.Equal("Summer guide", document.Title);

        var message = await client.PostMarketMessageAsync(vitrine.Id, new MarketPostInput { Text = "New titles" });
        // A newly posted message appears among the pending messages in the work view until it is
        // reviewed.
        Assert.Contains((await client.MarketWorkAsync(0)).Messages, pending => pending.Id == message.Id);
        var reviewed = await client.ReviewMarketMessageAsync(message.Id, new MarketReviewInput { Version = message.Version, Action = "approve" });
        Assert.Equal("approved", reviewed.Review);
        // An unknown message id produces a not-found error whose text names the id.
        var unknown = await Assert.ThrowsAsync<HttpRequestException>(() => client.ReviewMarketMessageAsync(999_999, new MarketReviewInput()));
        Assert.Equal("Message 999999 was not found.", unknown.Message);
    }

    [Fact]
    public async Task PublicWorkQuestionsAndProfilePostsAreAnsweredOnce()
    {
        // The stub's work queue must hold exactly one public post and one question at this point,
        // or the Single assertions fail.
        var work = await client.MarketWorkAsync(0);
        var task = Assert.Single(work.PublicPosts!);
        var reply = await client.ReplyPublicAsync(task.Id, "Try our marketing shelf.");
        // The reply points at the post's underlying message id, not at the task id.
        Assert.Equal(task.Message.Id, reply.ReplyTo);
        // After the reply the task is gone, so acknowledging it gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Assert.ThrowsAsync<HttpRequestException>(() => client.AcknowledgePublicAsync(task.Id))).StatusCode);
        var question = Assert.Single(work.Questions);
        Assert.Equal("answered", (await client.AnswerMarketQuestionAsync(question.Id, "Yes, worldwide.")).Status);
        // An answered question leaves the work queue.
        Assert.Empty((await client.MarketWorkAsync(0)).Questions);
        // The store that sent the public post serves as the profile to post to.
        var neighbour = task.Message.SenderStoreId;
        var post = await client.PostToProfileAsync(neighbour, new MarketPostInput { Text = "Hello, neighbour" });
        Assert.Equal(neighbour, post.AddresseeId);
        // After closing, the work view reports the store as not open.
        await client.CloseStoreAsync();
        Assert.False((await client.MarketWorkAsync(0)).Store.Open);
    }
}
