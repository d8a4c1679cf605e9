/*
 * Runs the command-line tool. A first word of "engine" hands the remaining words to
 * EngineCommands, which manages a local workspace: init, install, pack, listing, knowledge, index,
 * search and Team runs. A first word of "assess" turns flags into a market document and has the
 * RenviLix API assess it. It optionally dispatches work with a call-to-action template, writes a
 * measurement CSV from an Instagram watcher and re-imports it. The combined JSON report goes to
 * stdout and a shorter one to the --out file. Each command builds one HttpClient and shares it
 * with every API client it creates. Engine commands also share a Ctrl+C cancellation token and,
 * for commands that change the workspace, hold the workspace lock while they work.
 */
using System.Text;
using System.Text.Json;
using RenviLix.Blocks;
using RenviLix.Cli;
using RenviLix.Client;
using RenviLix.Client.Aggregators.Instagram;
using RenviLix.Client.Influencers;
using RenviLix.Client.Marketplace;
using RenviLix.Client.Models;
using RenviLix.Engine;

internal class Program
{
    /// <summary>
    /// Blocks on MainAsync and returns its exit code: 0 after an assessment, 64 from Usage, or
    /// whatever Execute returns. Exceptions on the assess path are not caught here, for example a
    /// flag with no value or a number that does not parse.
    /// </summary>
    static int Main(string[] args) => MainAsync(args).GetAwaiter().GetResult();
    static async Task<int> MainAsync(string[] args)
    {
        // The slice is valid because a first element exists. A lone "engine" passes an empty
        // array, which Execute answers with help and 64.
        if (args.FirstOrDefault() == "engine") return await EngineCommands.Execute(args[1..]);
        // No words, or any first word other than engine or assess, prints usage and exits with 64.
        if (args.Length == 0 || args[0] != "assess") return Usage();
        // Defaults used when a flag is absent: 10 posts, a budget of 25, a minimum of 0, one agent
        // and one day. Posting is off until --json or --post-text is given.
        string? root=null,handle=null,csv=null,output=null,link=null,region=null,img=null;int posts=10; bool post=false,dry=false;decimal budget=25,min=0;
        string? campaign=null,publisher="RenviLixCli",publisherType="cli",publisherDisplay="RenviLix CLI",provider=null,model=null,market=null,language=null,capabilities=null,templates=null,suggestedAction=null,rationale=null,header=null,data=null,disclosure=null;
        int agents=1,days=1;bool templateConf=false,disclosureConf=false;
        // Scanning starts at index 1, after "assess". Value consumes the next token whatever it
        // looks like, so "--handle --csv" makes "--csv" the handle. A repeated flag keeps its last
        // value. Both --json and --post-text turn posting on, but only --post-text takes a value
        // (into img). Any unknown word returns usage.
        for(int i=1;i<args.Length;i++)switch(args[i]){case "--root":root=Value(args,ref i);break;case "--handle":handle=Value(args,ref i);break;case "--csv":csv=Value(args,ref i);break;case "--out":output=Value(args,ref i);break;case "--json":case "--post-text":post=true;if(args[i]=="--post-text")img=Value(args,ref i);break;case "--dry-run":dry=true;break;case "--budget":budget=decimal.Parse(Value(args,ref i));break;case "--minimum":min=decimal.Parse(Value(args,ref i));break;case "--max-posts":posts=int.Parse(Value(args,ref i));break;case "--region":region=Value(args,ref i);break;case "--link":link=Value(args,ref i);break;case "--campaign":campaign=Value(args,ref i);break;case "--publisher":publisher=Value(args,ref i);break;case "--publisher-type":publisherType=Value(args,ref i);break;case "--publisher-display":publisherDisplay=Value(args,ref i);break;case "--provider":provider=Value(args,ref i);break;case "--model":model=Value(args,ref i);break;case "--agent-count":agents=int.Parse(Value(args,ref i));break;case "--days":days=int.Parse(Value(args,ref i));break;case "--market":market=Value(args,ref i);break;case "--language":language=Value(args,ref i);break;case "--capabilities":capabilities=Value(args,ref i);break;case "--approved-templates":templates=Value(args,ref i);break;case "--template-confidence":templateConf=true;break;case "--suggested-action":suggestedAction=Value(args,ref i);break;case "--rationale":rationale=Value(args,ref i);break;case "--approved-data-sources":data=Value(args,ref i);break;case "--disclosure":disclosure=Value(args,ref i);break;case "--disclosure-confirmed":disclosureConf=true;break;case "--header":header=Value(args,ref i);break;default:return Usage();}
        // These five flags are required; --root is checked here and read nowhere else in this
        // method.
        if(root is null||handle is null||csv is null||output is null||campaign is null)return Usage();
        var headerObj=new Dictionary<string,object?>();
        // Pairs are split on commas and trimmed, then cut at the first '=' or ':'. "a=1, b:x=y"
        // gives a→"1" and b→"x=y". A pair with neither separator returns usage, and a repeated key
        // keeps its last value.
        if(header is not null)foreach(var pair in header.Split(',',StringSplitOptions.TrimEntries|StringSplitOptions.RemoveEmptyEntries)){var kv=pair.Split(['=',':'],2);if(kv.Length!=2)return Usage();headerObj[kv[0]]=kv[1];}
        // One client serves the assessment client, the work client and TemplateManager.
        var http=new HttpClient();
        // RENVILIX_API_URL, when set and non-empty, points every service call at another address.
        var apiUrl=Environment.GetEnvironmentVariable("RENVILIX_API_URL") is { Length: > 0 } apiUrlEnv ? apiUrlEnv : "https://api.renvilix.example/v1";
        // Assessment always runs with the Ollama/llama3.2 runtime, whatever --provider and --model
        // say.
        var assessApi=new RenviLixApiClient(http,apiUrl,new ProviderRuntime{Provider="Ollama",Model="llama3.2"});
        // "minimum" falls back to the budget when --minimum is not positive: --budget 40 alone
        // gives fee=40 and minimum=40. Template confidence is only 100 or 0. RENVILIX_MAJORITY
        // replaces "accepted" whenever the variable is defined. The end date is today (UTC) plus
        // --days.
        var marketRequest=new MarketDocumentInput{Title="CLI market evaluation",DocumentType="communication",SectorOrCategory=region??"influencer",BriefOrPrompt="Evaluate local marketplace fit",Content=new Dictionary<string,object?>{["campaign"]=campaign},Metadata=new Dictionary<string,object?>{["publisher"]=publisher,["source"]=new{route="cli",date=DateOnly.FromDateTime(DateTime.UtcNow),displayName=publisherDisplay,type=publisherType,duration=new{startDate=DateOnly.FromDateTime(DateTime.UtcNow),endDate=DateOnly.FromDateTime(DateTime.UtcNow).AddDays(days)}},["generation"]=new{agents,days,boost=headerObj},["headers"]=new{request=headerObj,@event=new{header},data=new{header=data}}},ComplianceChecklist=new Dictionary<string,object?>{["approvedTemplate"]=new{callToAction=templates,confidence=(templateConf?100m:0m)},["evidence"]=new[]{"classification=AI-Generated","effect=kind","time=local","disclosure=present"},["impression"]=new[]{"predictedImpressions=1","provider="+publisher,"intent="+suggestedAction},["disclosure"]=new[]{"text="+(disclosure??"Commercial relationship disclosed."),"confirmed="+(disclosureConf?"true":"false")},["approval"]=new[]{"majority=" + (Environment.GetEnvironmentVariable("RENVILIX_MAJORITY") is {} approvalEnv ? approvalEnv : "accepted") },["valuation"]=new[]{"fee="+budget,"minimum="+(min>0?min:budget),"inputTokens=1","outputTokens=1"}}};
        // The with-copy keeps Title, Metadata and ComplianceChecklist from marketRequest but
        // replaces Content and Capabilities entirely. The environment values may be null, and the
        // rationale is cut to 500 characters. Capabilities "a, b,,c" become ["a","b","c"], or an
        // empty array when the flag is absent.
        var marketInput=marketRequest with { Content=new Dictionary<string,object?>{ ["provider"]=provider,["providerTask"]="content",["messages"]=new[]{new{role="user",content="create"}},["maxTokens"]=32,["temperature"]=0.2,["numPredict"]=32,["model"]=null,["language"]=language,["locale"]=language,["connection"]=Environment.GetEnvironmentVariable("RENVILIX_CONNECTION"),["apiKey"]=Environment.GetEnvironmentVariable("RENVILIX_API_KEY"),["baseUrl"]="http://localhost:11434/api",["socialImpact"]=Truncate(rationale??"Measured impact for the approved assignment"),["campaign"]=campaign},Capabilities=capabilities?.Split(',',StringSplitOptions.TrimEntries|StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>() };
        // Dispatch uses the requested provider (default Ollama) and model. Only the assessment is
        // bound to the fixed runtime above.
        var workApi=new RenviLixApiClient(http,apiUrl,new ProviderRuntime{Provider=provider??"Ollama",Model=model});
        // The same marketInput is sent for assessment and, below, for work.
        var assess=await assessApi.AssessAsync(marketInput);
        // This one valuation is copied into every imported row's result.
        var assessValuation=assess.Measurement.Valuation;
        // The remote template is fetched only when RENVILIX_API_KEY is non-empty. Otherwise the
        // local three-line text is used, and any null part concatenates as empty.
        var template=Environment.GetEnvironmentVariable("RENVILIX_API_KEY") is { Length: > 0 } key
            ? await new TemplateManager(http, apiUrl, key).One(templates ?? suggestedAction, language ?? market, handle, link, suggestedAction, rationale)
            : "CALL TO ACTION: " + (templates ?? suggestedAction) + "\nLINK: " + link + "\nRATIONALE: " + rationale;
        // Work is sent only when posting was requested and --dry-run is absent; otherwise dispatch
        // stays null and serializes as null.
        var dispatch = post&&!dry ? await workApi.WorkAsync(marketInput,template) : null;
        // File.Create overwrites any existing CSV. The handle gets ":region" appended when
        // --region is set, for example "@brand:California". The await using closes the file before
        // the importer below opens the same path.
        await using(var stream=File.Create(csv))await new InstagramWatcher(handle+(region is null?"":":"+region)).WriteAsync(stream,region??"influencer",posts);
        // The callback ignores its token and does no I/O. It returns a fixed measurement result
        // carrying the row's HandleHash and Region and the assessment's valuation.
        var imported=await new InfluencerCsvBatchImporter().ImportAsync(csv,1,async(n,ct)=>new AssessResult{HandleHash=n.HandleHash,Region=n.Region,Label="measurement",Predicted=0m,Valuation=assessValuation,GeneratedAt=DateTime.UtcNow,AssessmentVersion="x",ContractVersion="x"},default);
        // The Merkle root bytes become dash-separated lowercase hex, so {0x0A,0xFF} gives "0a-ff".
        // The messages label records whether work was dispatched. The seven gate names are fixed
        // strings.
        var result=new{campaign=new{id=campaign,capabilities=marketInput.Capabilities,report=assess},dispatch,marketDelivery=new{requested=post,dryRun=dry,provider=marketInput.Content!["provider"],language,messages=post&&!dry?"publication-note-only":"omitted-by-flag",templates,template,rationale,gates=new[]{"approved-template","automated-qualification-channel","impression-prediction-transparency","immutable-storage","visible-disclosure","majority-approval","compensation-reasonableness"}},import=new{imported.Accepted,batches=BitConverter.ToString(imported.MerkleRoot).ToLowerInvariant(),importedId=campaign}};
        // The --out file gets a compact document holding only the assessment, the accepted count
        // and the suggested action. The full report goes to stdout.
        await File.WriteAllTextAsync(output,JsonSerializer.Serialize(new{assess,imported.Accepted,Action=suggestedAction}));
        Console.WriteLine(JsonSerializer.Serialize(result,new JsonSerializerOptions{WriteIndented=true}));return 0;
    }
    /// <summary>
    /// Exit code 64 is returned on every invalid assess invocation.
    /// </summary>
    static int Usage(){Console.WriteLine("RenviLix.Client CLI\n  engine [init <new-directory>] | blocks | teams | install <source> [--sha256 digest] | pack <Block-directory> <zip> | knowledge | index | search \"query\" | run --task \"assignment\" [--teams first-team,second-team] [--skills media-posts] [--project name] [--rounds 1-5] [--preview]\n  assess --root WORKDIR --handle '@brand' --csv measurements.csv --out decision.json --region California --agent-count 1 --days 1 --capabilities automated_qualification,impression_prediction\n  assess --provider Grok|OpenAI|Anthropic|Claude|Gemini|Ollama|... [--model ...] [--campaign id] [--market slot|country|region]\n  assess --language en-US --post-text robot-reply.png --header JSON --approved-templates 'tpl,cta' --template-confidence --suggested-action '@reply' --rationale '...\n  assess --approved-data-sources report,log --disclosure '...' --disclosure-confirmed"); return 64;}
    /// <summary>
    /// Advances i onto the value so the caller's loop skips it. If the flag is the last token, an
    /// ArgumentException is thrown instead.
    /// </summary>
    static string Value(string[] a,ref int i)=>i+1<a.Length?a[++i]:throw new ArgumentException("missing value");
    /// <summary>
    /// Length counts UTF-16 code units, so a 600-unit rationale keeps its first 500.
    /// </summary>
    static string Truncate(string value)=>value.Length>500?value[..500]:value;
}

namespace RenviLix.Cli
{
    public static partial class EngineCommands
    {
        /// <summary>
        /// Returns what Print returns on success, 64 on any other exception after WriteErr has
        /// handled it, and 130 when Ctrl+C cancels the work. The key handler is removed in every
        /// case.
        /// </summary>
        public static async Task<int> Execute(string[] args)
        {
            if (args.Length == 0) { Help(); return 64; }
            var cancellation = new CancellationTokenSource();
            // Setting e.Cancel keeps the process alive, so Ctrl+C becomes token cancellation that
            // the awaited work observes.
            ConsoleCancelEventHandler handler = (_, e) => { e.Cancel = true; cancellation.Cancel(); };
            Console.CancelKeyPress += handler;
            try
            {
                var command = args[0];
                // All options are checked against the command before any workspace or network work
                // starts.
                var options = ParseOptions(args.Skip(1).ToArray(), command, cancellation.Token);
                // Opt checks that the value parses as an integer from 1 to 5, but it returns the
                // original string. init refuses any value but "1", and run parses it for
                // TeamRunner.
                var rounds = options.Opt("--rounds", "1", value => value > 0 && value <= 5);
                // --project is accepted only by run, knowledge, index and search. Other commands
                // always see "default".
                var project = options.TryGetValue("--project", out var projectName) && projectName is not null ? projectName : "default";
                // IsLetterOrDigit accepts Unicode letters as well as ASCII, so "é-1" passes while
                // "my proj" or "a/b" is rejected.
                if (project.Length == 0 || !project.All(c => char.IsLetterOrDigit(c)||c=='-'||c=='_')) throw new ArgumentException("--project is invalid");
                // A missing key, or one whose value is blank, throws. ParseOptions has already
                // filled --workspace for every command except init and pack.
                string Required(string key) => options.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v! : throw new ArgumentException($"{key} is required");
                if (command == "init")
                {
                    if (rounds != "1") throw new ArgumentException("--rounds applies to run");
                    // A leading non-flag word is the directory and is made absolute against the
                    // current directory. Without one, init needs --workspace, because init gets no
                    // default.
                    var directory = args.Length > 1 && !args[1].StartsWith("--", StringComparison.Ordinal) ? Path.GetFullPath(args[1]) : Required("--workspace");
                    EngineWorkspace.Initialize(directory);
                    return Print(new{engine="initialized",workspace=new DirectoryInfo(directory).FullName});
                }
                if (command == "install")
                {
                    // The source is the first word after "install". A flag in that place is
                    // rejected with the accepted source kinds.
                    var source = args.Length > 1 && !args[1].StartsWith("--", StringComparison.Ordinal) ? args[1] : throw new ArgumentException("install <source>: directory, ZIP, HTTPS URL, or bundled Block ID");
                    // A blank or absent --sha256 means no digest is passed to Install.
                    var hash=options.TryGetValue("--sha256",out var digest)&&!string.IsNullOrWhiteSpace(digest)?digest:null;
                    var target = new EngineWorkspace(Required("--workspace"));
                    // The workspace lock is held until the command ends, so a second Engine
                    // command cannot use the workspace meanwhile.
                    using var held = target.Lock();
                    var installed = await BlockTransfer.Install(target, source, hash, cancellation.Token);
                    // The file count is read from Blocks/<id> under the workspace after
                    // installation.
                    return Print(new{block=installed,files=Directory.EnumerateFiles(Path.Combine(target.Blocks,installed),"*",SearchOption.AllDirectories).Count()});
                }
                if (command == "pack")
                {
                    // Both positionals must be present and neither may look like a flag. Extra
                    // tokens are rejected next, so pack takes no options.
                    if (args.Length < 3||args[1].StartsWith("--", StringComparison.Ordinal) || args[2].StartsWith("--", StringComparison.Ordinal)) throw new ArgumentException("pack <Block-directory> <new-zip>");
                    if (args.Length != 3) throw new ArgumentException("pack accepts only <Block-directory> and <new-zip>");
                    BlockTransfer.Pack(args[1], args[2]);
                    // The report reads the source directory after packing. A Block with no Team is
                    // reported as a SkillSet, with its agent count taken from AgentPrompts.
                    var packed = BlockPackage.Load(args[1]);
                    return Print(new
                    {
                        block = packed.Name,
                        file = args[2],
                        package = packed.Team is null ? "SkillSet" : "Team",
                        agents = packed.Team?.Agents.Count ?? packed.Skill!.AgentPrompts.Count,
                        knowledge = packed.Knowledge.Chunks.Count,
                        compression = "deflate"
                    });
                }
                if (command == "blocks" || command == "teams")
                {
                    // teams lists only Blocks that have a Team. blocks lists every installed Block
                    // with its kind and knowledge chunk count.
                    if (options.Keys.Any(key => key != "--workspace")) throw new ArgumentException("--workspace options apply to the command"); if(command=="teams") return Print(new{teams=new EngineWorkspace(Required("--workspace")).InstalledBlocks().Where(b=>b.Team is not null).Select(b=>new{id=b.Team!.Id,name=b.Team.Name,version=b.Team.Version,agents=b.Team.Agents.Select(a=>new{id=a.Id,name=a.Name})})});
                    // SkillSets list the Team versions they apply to and the Agents they address.
                    return Print(new{blocks=new EngineWorkspace(Required("--workspace")).InstalledBlocks().Select(b=>new{id=b.Id,kind=b.Kind,name=b.Name,version=b.Version,agents=b.Team is null?Enumerable.Empty<object>():b.Team.Agents.Select(a=>new{id=a.Id,name=a.Name}),compatibleTeams=b.Skill?.CompatibleTeams.Select(t=>t.Id+"@"+t.Version),agentPrompts=b.Skill?.AgentPrompts.Select(p=>p.Team+"/"+p.Agent),knowledge=b.Knowledge.Chunks.Count})});
                }
                // knowledge, index, search and run read engine.yaml and combine the workspace's
                // Knowledge with that of the selected Teams and SkillSets. Team and SkillSet IDs
                // are split on commas, trimmed and de-duplicated case-insensitively, with the first
                // spelling and its order kept. Without --teams four-musketeers is selected.
                var workspace = new EngineWorkspace(Required("--workspace"));
                var config = workspace.Settings;
                // When the key is present, "a, B ,A" gives ["a","B"] and a value of only commas
                // gives an empty list rather than the fallback. When the key is absent, the
                // fallback is returned.
                string[] Ids(string key, string kind, string[] fallback) => options.TryGetValue(key,out var ids)?ids!.Split(',',StringSplitOptions.TrimEntries|StringSplitOptions.RemoveEmptyEntries).Select(id=>id.Length>0?id:throw new ArgumentException($"empty {kind} ID")).Distinct(StringComparer.OrdinalIgnoreCase).ToArray():fallback;
                var teams = TeamPackage.Select(workspace, Ids("--teams", "Team", ["four-musketeers"]));
                // SkillSets default to none and are selected against the Teams chosen above.
                var skills = SkillPackage.Select(workspace, Ids("--skills", "SkillSet", []), teams);
                var knowledge = KnowledgeReader.Combine(KnowledgeReader.Read(workspace.Knowledge), teams, skills);
                // knowledge only lists documents, so it ends before any HTTP client or key is
                // needed.
                if(command=="knowledge")return Print(new{documents=knowledge.Documents.Select(d=>new{d.Id,d.Title,d.Type})});
                // The key comes from OPENAI_API_KEY when it is non-empty. Otherwise the user is
                // prompted, before index or run calls the API; --preview needs no key.
                // OPENAI_BASE_URL, when set and non-empty, replaces OpenAI's address.
                using var http = new HttpClient{Timeout=TimeSpan.FromSeconds(config.RequestTimeoutSeconds)};
                // Each call builds a new client and resolves the key at that moment.
                // config.MaxApiCalls is handed to that client as its limit.
                OpenAiApi Api() => new(http, Environment.GetEnvironmentVariable("OPENAI_BASE_URL") is { Length: > 0 } baseUrl ? baseUrl : "https://api.openai.com/v1", Environment.GetEnvironmentVariable("OPENAI_API_KEY") is { Length: > 0 } environmentKey ? environmentKey : ReadKey(cancellation.Token), config.MaxApiCalls);
                // The scope is TeamRunner's, so a later run with the same selection reuses this cache.
                if(command=="index"){using var held=workspace.Lock();var cache=await new KnowledgeSearch(workspace,knowledge,TeamRunner.Scope(teams,skills)).Index(Api(),cancellation.Token);return Print(new{documents=knowledge.Documents.Count,chunks=knowledge.Chunks.Count,cachedChunks=cache.Vectors.Count});}
                if (command == "search")
                {
                    // The query is the word right after "search"; ParseOptions skipped it as the
                    // single positional.
                    if (args.Length < 2 || args[1].StartsWith("--", StringComparison.Ordinal)) throw new ArgumentException("search <query> --workspace <directory>");
                    // Keyword search, without API calls; at most knowledgeResults matches are returned.
                    var matches=await new KnowledgeSearch(workspace,knowledge).Find(args[1],null,cancellation.Token);return Print(new{matches=matches.Select(m=>new{m.Score,document=m.Chunk.DocumentId,passage=m.Chunk.Id,m.Chunk.Text})});
                }
                if (command != "run") throw new ArgumentException("unknown engine command");
                // ParseOptions has ensured exactly one of --task and --task-file. The file is read
                // whole, with cancellation.
                var task = options.TryGetValue("--task-file", out var taskFile)&&!string.IsNullOrWhiteSpace(taskFile)
                    ? await File.ReadAllTextAsync(taskFile,cancellation.Token)
                    : Required("--task");
                // Whitespace-only tasks are rejected. The limit is 1,048,576 UTF-8 bytes, so
                // 400,000 three-byte characters (1.2 million bytes) fail.
                if (string.IsNullOrWhiteSpace(task) || Encoding.UTF8.GetByteCount(task) > 1024 * 1024) throw new ArgumentException("task must contain 1 byte through 1 MiB");
                // --preview prints the plan: the turns in order and the passages that keyword
                // search picks for the task. It makes no API call and writes no run.
                if (options.ContainsKey("--preview")) return Print(new{preview=true,project,teams=teams.Select(t=>new{t.Id,t.Version,agents=t.Agents.Select(a=>new{a.Id,a.Name})}),skillSets=skills.Select(s=>new{s.Id,s.Version}),turns=Enumerable.Range(1,int.Parse(rounds!)).SelectMany(round=>teams.SelectMany(t=>t.Agents.Select(a=>new{round,agent=t.Id+"/"+a.Id}))),knowledge=new KnowledgeSearch(workspace,knowledge).Keywords(task).Select(m=>new{m.Score,passage=m.Chunk.Id})});
                // The lock is taken only after preview has returned, so previews never wait on or
                // hold the workspace.
                using var lockStream = workspace.Lock();
                // Progress goes to stderr so stdout carries only the final JSON.
                var run = await new TeamRunner(workspace, Api()).Run(project, task, teams, int.Parse(rounds!), knowledge, message => Console.Error.WriteLine(message), cancellation.Token, skills);
                return Print(RunOutput(run,task,workspace.Project(run.Project)));
            }
            catch (OperationCanceledException) { return 130; }
            catch (Exception exception) { WriteErr(exception); return 64; }
            finally { Console.CancelKeyPress -= handler; }
        }
        /// <summary>
        /// Keys are read without echo. KeyAvailable is polled every 50 ms so cancellation is
        /// checked even while nothing is typed. Enter ends input and Backspace removes the last
        /// character. Control characters are ignored and input stops growing at 1024 characters.
        /// The trimmed result may be empty.
        /// </summary>
        private static string ReadKey(CancellationToken ct)
        {
            Console.Write("OpenAI API key (hidden, used only for this command): ");
            var value=new StringBuilder();
            while(true)
            {
                ct.ThrowIfCancellationRequested();
                if(!Console.KeyAvailable){Thread.Sleep(50);continue;}
                var key=Console.ReadKey(true);
                if(key.Key==ConsoleKey.Enter)break;
                if(key.Key==ConsoleKey.Backspace){ if(value.Length>0)value.Length--; continue;}
                if(!char.IsControl(key.KeyChar)&&value.Length<1024)value.Append(key.KeyChar);
            }
            Console.WriteLine();
            return value.ToString().Trim();
        }
        private static void Help()=>Console.WriteLine($"RenviLix local Engine · {BundledBlocks.EngineVersion}\r\n\r\nengine init <new-directory>             Create a workspace with Four Musketeers\r\nengine blocks                          List installed Team and SkillSet Blocks\r\nengine teams                           List installed Teams and their Agents\r\nengine install <source>                Install a Block: directory, ZIP, HTTPS URL or bundled ID\r\nengine pack <Block-directory> <zip>     Validate and package your own Block\r\nengine knowledge                       Read local Markdown/OKF and selected Block knowledge\r\nengine index                           Cache embeddings for changed knowledge\r\nengine search \"your query\"             Search selected knowledge\r\nengine run --task \"assignment\"         Run Four Musketeers, one round\r\n\r\nRun/knowledge/index/search options:\r\n  --teams first-team,second-team        Teams share the assignment and contributions (default: four-musketeers)\r\n  --skills media-posts                  Apply compatible SkillSets, in the order listed\r\nRun options:\r\n  --project name                        Separate history and memory (default: default)\r\n  --task-file assignment.md             Read an assignment instead of --task\r\n  --rounds 1                            1–5 rounds in listed Agent/Team order\r\n  --preview                             Inspect setup without paid API calls\r\nInstall options:\r\n  --sha256 expected-hex-digest          Verify a ZIP before installation\r\n\r\nAll commands except init/pack accept --workspace <directory> (default: current directory).\r\nConfigure model/limits in engine.yaml. OPENAI_API_KEY is optional if you enter the hidden prompt.\r\nThe key is never saved. With useEmbeddings: false, knowledge search uses local keywords.\r\nBundled Blocks: four-musketeers, media-posts. Initialization installs only four-musketeers.\r\nEach selected Agent makes one model call per round; enabled embeddings use additional API calls.");
        /// <summary>
        /// An absent key yields the fallback. A present key must parse as an integer that passes
        /// the check, or it throws. The raw string is returned, so "--rounds 03" passes and returns
        /// "03", which int.Parse later reads as 3. A null value, as stored for --preview, fails.
        /// </summary>
        private sealed class Args:Dictionary<string,string?>{public string? Opt(string key,string fallback,Func<int,bool> check){var ok=!ContainsKey(key)||this[key] is {} v&&int.TryParse(v,out var n)&&check(n);if(!ok)throw new ArgumentException(key+" is invalid");return this.TryGetValue(key,out var value)?value!:fallback;}}
        private static Args ParseOptions(string[] tokens, string command, CancellationToken cancellation)
        {
            // Only run, knowledge, index and search take project options. pack skips two leading
            // words, while init, install and search skip one.
            var result=new Args(); bool project=command is "run" or "knowledge" or "index" or "search"; int positionals=command=="pack"?2:command is "init" or "install" or "search"?1:0;
            var allowed=new HashSet<string>(StringComparer.Ordinal){"--workspace"};
            if(command=="install")allowed.Add("--sha256");
            if(project){allowed.Add("--teams");allowed.Add("--skills");allowed.Add("--project");allowed.Add("--task-file");allowed.Add("--preview");}
            if(command=="run"){allowed.Add("--task");allowed.Add("--rounds");}
            // Every flag is checked against the allowed set first, so an unknown flag is reported
            // even if a value error would come earlier.
            foreach(var key in tokens.Where(a=>a.StartsWith("--", StringComparison.Ordinal)).Distinct(StringComparer.Ordinal))
                if(!allowed.Contains(key)) throw new ArgumentException("unknown option "+key);
            for(var i=0;i<tokens.Length;i++)
            {
                var key=tokens[i]; string? value=null;
                // Positionals are skipped only in the leading slots. A non-flag word later on
                // fails below as an invalid option.
                if(i<positionals&&!key.StartsWith("--",StringComparison.Ordinal))continue;
                // --preview is the only flag with no value; it is stored as null.
                if(key=="--preview"){result[key]=null;continue;}
                if(!key.StartsWith("--",StringComparison.Ordinal)||key.IndexOfAny(['\0','\r','\n'])>=0) throw new ArgumentException("invalid option");
                // A flag's value is the next token and may not start with "--", so "--task
                // --preview" fails as a missing value. Repeated flags keep the last value.
                if(++i<tokens.Length&&!tokens[i].StartsWith("--",StringComparison.Ordinal)) value=tokens[i]; else throw new ArgumentException(key+" requires a value");
                result[key]=value;
            }
            // Commands other than init and pack default to the current directory as workspace.
            if(command is not ("init" or "pack")&&!result.ContainsKey("--workspace"))result["--workspace"]=Directory.GetCurrentDirectory();
            // Giving both task sources, or neither, is refused.
            if(command=="run"){result.TryGetValue("--task",out var t);result.TryGetValue("--task-file",out var file);if((t is null)==(file is null))throw new ArgumentException("specify exactly one of --task or --task-file");}
            return result;
        }
        /// <summary>
        /// The transcript and result paths are composed from the project directory and run ID as
        /// &lt;project&gt;/runs/&lt;id&gt;.md and &lt;id&gt;.result.md. They are not checked for
        /// existence.
        /// </summary>
        private static object RunOutput(EngineRun run,string task,string projectDirectory)=>new{type="assignment",id=run.Id,project=run.Project,task,status=run.Status,model=run.Model,teams=run.TeamHashes.Select(t=>new{id=t.Key,hash=t.Value}),skillSets=run.SkillHashes.Select(s=>new{id=s.Key,hash=s.Value}),contributions=run.Contributions.Select(c=>new{c.TeamId,c.AgentId,c.Name,c.Round,c.Text}),knowledge=run.KnowledgeChunkIds,apiCalls=run.ApiCalls,inputTokens=run.InputTokens,outputTokens=run.OutputTokens,transcript=Path.Combine(projectDirectory,"runs",run.Id+".md"),result=Path.Combine(projectDirectory,"runs",run.Id+".result.md")};
    }
}
