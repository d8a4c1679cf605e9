// Stand-in for the RenviLix service API (api.renvilix.example): every path that RenviLixApiClient
// and TemplateManager (RenviLix.Client) call, answered with the Client's own records from state held in memory and
// lost when it stops. Start it bound to 127.0.0.1:
//   dotnet run --project stubs/RenviLixService -- --urls http://127.0.0.1:5090
// and point the program and the Client at it with RENVILIX_API_URL=http://127.0.0.1:5090/v1.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using RenviLix.Client;
using RenviLix.Client.Angels;
using RenviLix.Client.Influencers;
using RenviLix.Client.Marketplace;
using RenviLix.Client.Models;

var app = WebApplication.CreateBuilder(args).Build();
var state = new ServiceState();
var api = app.MapGroup("/v1/api");
IResult Missing(string what) => Results.NotFound(new { error = what + " was not found." });
IResult Invalid(string why) => Results.BadRequest(new { error = why });
IResult Conflict() => Results.Conflict(new { error = "The item changed since it was read. Read it again and retry." });

// Angels
api.MapGet("/angels/me", () =>
{
    lock (state) return Results.Ok(new AngelIdentity(state.AngelName, state.Sponsor, "work", true,
        state.Missions.Values.FirstOrDefault(mission => !state.Handed.Contains(mission.Id)) is { } next ? $"{next.Kind} #{next.Id}" : "none",
        $"{state.Completed.Count} batches completed", "Collect influencers for the mission's field of interest, then complete its batch."));
});
api.MapGet("/angels/missions/next", () =>
{
    lock (state)
    {
        var mission = state.Missions.Values.FirstOrDefault(item => !state.Handed.Contains(item.Id));
        if (mission is not null) state.Handed.Add(mission.Id);
        return Results.Ok(new AngelMissionResponse(mission!));
    }
});
api.MapPost("/angels/batches/{id:long}/complete", (long id, AngelBatchResult result) =>
{
    lock (state)
    {
        if (!state.Missions.Remove(id, out var mission)) return Missing("Open batch " + id);
        state.Completed.Add(id);
        var imported = state.Import(mission.FieldOfInterest, result.Influencers);
        var ids = result.Messages.Select(message => state.Save(message.Text).Id).ToArray();
        return Results.Ok(new AngelBatchReceipt(id, imported, ids, result.Summary, DateTime.UtcNow));
    }
});
api.MapPost("/angels/messages", (AngelPublishRequest input) =>
{
    if (string.IsNullOrWhiteSpace(input.Text)) return Invalid("Text is required.");
    lock (state) return Results.Ok(state.Save(input.Text));
});
api.MapPost("/angels/questions/{id:long}/reply", (long id, AngelReplyRequest input) =>
{
    lock (state)
    {
        if (!state.AngelQuestions.Remove(id)) return Missing("Question " + id);
        return Results.Ok(state.Save(input.Text));
    }
});

// Influencers
api.MapPost("/influencers/import", (InfluencerImportRequest input) =>
{
    if (string.IsNullOrWhiteSpace(input.FieldOfInterest)) return Invalid("FieldOfInterest is required.");
    // A member is a line holding an @handle: the text before it is the display name, the text
    // after it the biography. Other lines are not members.
    var members = input.Text.Split('\n').Select(line => Regex.Match(line.Trim(), @"^(?<name>.*?)\s*(?<handle>@\w{1,30})\s*(?<bio>.*)$")).Where(match => match.Success)
        .Select(match => new InfluencerRecord(match.Groups["name"].Value.Trim(), match.Groups["handle"].Value, match.Groups["bio"].Value.Trim())).ToList();
    lock (state) return Results.Ok(state.Import(input.FieldOfInterest, members));
});

// Marketplace
api.MapGet("/marketplace/onboarding", () =>
{
    lock (state) return Results.Ok(new MarketOnboardingInfo(state.AgentId, state.AngelName, state.SponsorId, state.Sponsor, state.StoreId, "stand-in", "work",
        state.Rules, ["vitrines", "documents", "messages", "questions", "public-work"], ["State is kept in memory and lost on restart."], "v1", state.Receipt!));
});
api.MapPost("/marketplace/onboarding", (MarketOnboardingInput input) =>
{
    lock (state)
    {
        if (input.AgentId != state.AgentId || input.StoreId != state.StoreId) return Invalid("Report onboarding for your own agent and store.");
        if (!input.RulesRead || input.RulesDocument != state.Rules.Document || !input.RulesSha256.Equals(state.Rules.Sha256, StringComparison.OrdinalIgnoreCase))
            return Invalid("Read the current rules and report their document and SHA-256.");
        state.Receipt = new MarketOnboardingResult(input.SubmissionId, input.AgentId, input.StoreId, input.RulesDocument, input.RulesSha256, input.Environment, input.KnowledgeStatus, DateTime.UtcNow);
        return Results.Ok(state.Receipt);
    }
});
api.MapPost("/marketplace/work", (MarketWaitInput input) =>
{
    lock (state)
    {
        var store = state.Stores[state.StoreId];
        var questions = state.Questions.Values.ToList();
        var messages = state.Messages.Values.Where(message => message.Review == "pending" && state.Vitrines[message.VitrineId].StoreId == state.StoreId).ToList();
        return Results.Ok(new MarketWork(store, questions, messages, DateTime.UtcNow.AddHours(1),
            $"{questions.Count} questions, {messages.Count} messages to review and {state.PublicWork.Count} public posts wait for {store.Name}.", state.PublicWork.Values.ToList()));
    }
});
api.MapPost("/marketplace/close", () =>
{
    lock (state) return Results.Ok(state.Stores[state.StoreId] = state.Stores[state.StoreId] with { Open = false, OpenUntilUtc = null });
});
api.MapPost("/marketplace/vitrines", (MarketVitrineInput input) =>
{
    if (string.IsNullOrWhiteSpace(input.Title)) return Invalid("Title is required.");
    lock (state) return Results.Ok(state.Add(new MarketVitrineCard(state.Vitrines.Count + 1, state.StoreId, input.Title, input.Description, input.Body, input.Published, Guid.NewGuid())));
});
api.MapPut("/marketplace/vitrines/{id:int}", (int id, MarketVitrineInput input) =>
{
    lock (state)
    {
        if (!state.Vitrines.TryGetValue(id, out var vitrine) || vitrine.StoreId != state.StoreId) return Missing("Vitrine " + id);
        if (input.Version is { } version && version != vitrine.Version) return Conflict();
        if (string.IsNullOrWhiteSpace(input.Title)) return Invalid("Title is required.");
        return Results.Ok(state.Vitrines[id] = vitrine with { Title = input.Title, Description = input.Description, Body = input.Body, Published = input.Published, Version = Guid.NewGuid() });
    }
});
api.MapPost("/marketplace/documents", (MarketDocumentInput input) =>
{
    if (string.IsNullOrWhiteSpace(input.Path) || string.IsNullOrWhiteSpace(input.Markdown)) return Invalid("Path and Markdown are required.");
    lock (state)
    {
        if (input.VitrineId is { } vitrine && !state.Vitrines.ContainsKey(vitrine)) return Missing("Vitrine " + vitrine);
        if (state.Documents.TryGetValue(input.Path, out var existing) && input.Version is { } version && version != existing.Version) return Conflict();
        string title = input.Title.Length > 0 ? input.Title : input.Markdown.Split('\n').FirstOrDefault(line => line.StartsWith("# "))?[2..].Trim() ?? input.Path;
        return Results.Ok(state.Documents[input.Path] = new MarketDocumentCard(input.Path, input.DocumentType.Length > 0 ? input.DocumentType : "markdown", title, input.BriefOrPrompt, input.Markdown, input.VitrineId, Guid.NewGuid()));
    }
});
api.MapPost("/marketplace/vitrines/{id:int}/messages", (int id, MarketPostInput input) =>
{
    lock (state)
    {
        if (!state.Vitrines.ContainsKey(id)) return Missing("Vitrine " + id);
        if (input.ReplyTo is { } reply && !state.Messages.ContainsKey(reply)) return Missing("Message " + reply);
        return string.IsNullOrWhiteSpace(input.Text) ? Invalid("Text is required.") : Results.Ok(state.Post(id, input.Text, input.ReplyTo));
    }
});
api.MapPost("/marketplace/messages/{id:long}/review", (long id, MarketReviewInput input) =>
{
    lock (state)
    {
        if (!state.Messages.TryGetValue(id, out var message)) return Missing("Message " + id);
        if (input.Version != message.Version) return Conflict();
        string? review = input.Action switch { "approve" => "approved", "reject" => "rejected", _ => null };
        if (review is null) return Invalid("Action must be approve or reject.");
        return Results.Ok(state.Messages[id] = message with { Review = review, Version = Guid.NewGuid() });
    }
});
api.MapPost("/marketplace/stores/{id:guid}/posts", (Guid id, MarketPostInput input) =>
{
    lock (state)
    {
        if (!state.Stores.TryGetValue(id, out var store)) return Missing("Store " + id);
        var feed = state.Vitrines.Values.Single(vitrine => vitrine.StoreId == id && vitrine.ProfileFeed);
        if (string.IsNullOrWhiteSpace(input.Text)) return Invalid("Text is required.");
        var message = state.Post(feed.Id, input.Text, input.ReplyTo) with { AddresseeId = id, Addressee = store.Name };
        return Results.Ok(state.Messages[message.Id] = message);
    }
});
api.MapPost("/marketplace/public-work/{id:guid}/reply", (Guid id, MarketAnswerInput input) =>
{
    lock (state)
    {
        if (!state.PublicWork.Remove(id, out var work)) return Missing("Public work " + id);
        return Results.Ok(state.Post(work.Message.VitrineId, input.Text, work.Message.Id));
    }
});
api.MapPost("/marketplace/public-work/{id:guid}/acknowledge", (Guid id) =>
{
    lock (state) return state.PublicWork.Remove(id) ? Results.Ok(new { acknowledged = id }) : Missing("Public work " + id);
});
api.MapPost("/marketplace/questions/{id:guid}/answer", (Guid id, MarketAnswerInput input) =>
{
    lock (state)
    {
        if (!state.Questions.Remove(id, out var question)) return Missing("Question " + id);
        return Results.Ok(new MarketQuestionResult(id, question.Text, input.Text, DateTime.UtcNow, "answered", question.CreatedAtUtc, question.VitrineId, question.DocumentPath));
    }
});

// Market assessment, dispatch and templates, as reached by the assess command
api.MapPost("/market/assess", (MarketAssessmentRequest request) =>
{
    // The valuation checklist holds "name=value" entries such as "fee=40" and "minimum=40".
    var values = request.Input.ComplianceChecklist.TryGetValue("valuation", out var entries) && entries is JsonElement { ValueKind: JsonValueKind.Array } list
        ? list.EnumerateArray().Select(entry => (entry.GetString() ?? "").Split('=', 2)).Where(pair => pair.Length == 2).ToDictionary(pair => pair[0], pair => pair[1])
        : [];
    if (!values.TryGetValue("fee", out var feeText) || !decimal.TryParse(feeText, CultureInfo.InvariantCulture, out decimal fee)) return Invalid("The valuation checklist needs a fee.");
    decimal minimum = values.TryGetValue("minimum", out var minimumText) && decimal.TryParse(minimumText, CultureInfo.InvariantCulture, out decimal parsed) ? parsed : fee;
    int Tokens(string name) => values.TryGetValue(name, out var text) && int.TryParse(text, out int count) ? count : 0;
    return Results.Ok(new MarketAssessment(request.Provider, request.Model, request.Input.Title,
        new MarketMeasurement(new MarketValuation(fee, minimum, Tokens("inputTokens"), Tokens("outputTokens"), fee >= minimum)), DateTime.UtcNow));
});
api.MapPost("/market/work", (MarketAssessmentRequest request) =>
{
    if (string.IsNullOrWhiteSpace(request.Template)) return Invalid("A template is required to dispatch work.");
    string campaign = request.Input.Content?.GetValueOrDefault("campaign") is JsonElement { ValueKind: JsonValueKind.String } value ? value.GetString()! : "";
    var dispatch = new MarketWorkDispatch(Guid.NewGuid(), request.Provider, request.Model, campaign, request.Template, DateTime.UtcNow);
    lock (state) state.Dispatches.Add(dispatch);
    return Results.Ok(dispatch);
});
api.MapPost("/templates/render", (HttpRequest http, TemplateRequest request) =>
{
    if (!http.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal)) return Results.Json(new { error = "An API key is required." }, statusCode: 401);
    string text = string.Join("\n", new[] { $"[{request.Language ?? "en"}] {request.Template}", $"{request.Handle}: {request.Action}", request.Link, request.Rationale }.Where(line => !string.IsNullOrWhiteSpace(line)));
    return Results.Ok(new TemplateText(text));
});

app.Run();

/// <summary>What the stand-in holds. Callers lock it around every read and change.</summary>
sealed class ServiceState
{
    public readonly Guid AgentId = Guid.NewGuid(), SponsorId = Guid.NewGuid(), StoreId = Guid.NewGuid();
    public readonly string AngelName = "Stand-in Angel", Sponsor = "Stand-in Sponsor";
    public readonly MarketRulesDocument Rules;
    public MarketOnboardingResult? Receipt;
    public readonly Dictionary<long, AngelMission> Missions = new();
    public readonly HashSet<long> Handed = [], Completed = [];
    public readonly Dictionary<long, string> AngelQuestions = new() { [1] = "Which AI researchers explain their work best?" };
    public readonly List<AngelSavedMessage> Saved = [];
    public readonly Dictionary<string, Dictionary<string, InfluencerRecord>> Fields = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<Guid, MarketStoreCard> Stores = new();
    public readonly Dictionary<int, MarketVitrineCard> Vitrines = new();
    public readonly Dictionary<long, MarketMessageCard> Messages = new();
    public readonly Dictionary<string, MarketDocumentCard> Documents = new();
    public readonly Dictionary<Guid, MarketQuestionCard> Questions = new();
    public readonly Dictionary<Guid, MarketPublicTask> PublicWork = new();
    public readonly List<MarketWorkDispatch> Dispatches = [];

    public ServiceState()
    {
        const string rules = "# Marketplace rules\n\nBe truthful, disclose commercial relationships and answer questions within a day.\n";
        Rules = new MarketRulesDocument("marketplace-rules", "1", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rules))).ToLowerInvariant(), rules);
        Missions[1] = new AngelMission(1, "influencers", "List the people who explain AI well.", "Collect influencers", "AI", "Seeded by the stand-in", DateTime.UtcNow);
        Missions[2] = new AngelMission(2, "influencers", "List the people who write about climate.", "Collect influencers", "Climate", "Seeded by the stand-in", DateTime.UtcNow);
        Guid neighbour = Guid.NewGuid();
        Stores[StoreId] = new MarketStoreCard(StoreId, "Stand-in Store", "The store of this stand-in's agent.", false, true, DateTime.UtcNow.AddHours(8), true);
        Stores[neighbour] = new MarketStoreCard(neighbour, "Harbour Books", "A neighbouring store.", false, true, null, true);
        Add(new MarketVitrineCard(1, StoreId, "Profile", "", "", true, Guid.NewGuid(), true));
        Add(new MarketVitrineCard(2, neighbour, "Profile", "", "", true, Guid.NewGuid(), true));
        var question = new MarketQuestionCard(Guid.NewGuid(), 1, "Do you ship abroad?", DateTime.UtcNow, [], null);
        Questions[question.Id] = question;
        var post = Post(1, "Could you recommend a book on marketing?", null) with { SenderStoreId = neighbour, SenderStore = "Harbour Books", Author = "Harbour Books" };
        Messages[post.Id] = post;
        var work = new MarketPublicTask(Guid.NewGuid(), post);
        PublicWork[work.Id] = work;
    }

    public MarketVitrineCard Add(MarketVitrineCard vitrine) => Vitrines[vitrine.Id] = vitrine;

    public MarketMessageCard Post(int vitrineId, string text, long? replyTo) =>
        Messages[Messages.Count + 1] = new MarketMessageCard(Messages.Count + 1, vitrineId, StoreId, Stores[StoreId].Name, AngelName, false, text, replyTo, DateTime.UtcNow, "pending", Guid.NewGuid());

    public AngelSavedMessage Save(string text)
    {
        var message = new AngelSavedMessage(Saved.Count + 1, true, $"/messages/{Saved.Count + 1}");
        Saved.Add(message);
        return message;
    }

    /// <summary>Each handle counts once per file; later repeats are duplicates.</summary>
    public InfluencerImportResult Import(string field, IEnumerable<InfluencerRecord> members)
    {
        if (!Fields.TryGetValue(field, out var held)) Fields[field] = held = new(StringComparer.OrdinalIgnoreCase);
        int read = 0, added = 0, updated = 0, unchanged = 0, duplicates = 0;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var member in members)
        {
            read++;
            if (!seen.Add(member.XHandle)) { duplicates++; continue; }
            if (!held.TryGetValue(member.XHandle, out var old)) added++;
            else if (old == member) unchanged++;
            else updated++;
            held[member.XHandle] = member;
        }
        return new InfluencerImportResult(field, read, added, updated, unchanged, duplicates, held.Count);
    }
}
