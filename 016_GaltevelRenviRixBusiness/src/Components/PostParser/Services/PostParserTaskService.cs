/*
 * Confirms content purchases that a user picked from a preview of post parser tasks. The whole
 * batch runs while holding a shared semaphore gate. For each requested task, the code re-reads the
 * task row and its workflow run and rebuilds the purchase quote and its hash with
 * PurchaseSelection. The purchase is handed to the workflow service only when the rebuilt quote
 * matches what the client saw. Each request gets one outcome (queued, skipped or failed) with a
 * reason code, and the outcomes are summed into counts.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Galtevel.Abstractions.Components.Tasks;
using Galtevel.Abstractions.Models.Domain.Constants;
using Galtevel.RenviRix.Business.Components.Configurations.Models.Domain;
using Galtevel.RenviRix.Business.Components.Gui;
using Galtevel.RenviRix.Business.Components.PostParser.Extensions;
using Galtevel.RenviRix.Business.Components.PostParser.Fetchers;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Db;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;
using Galtevel.RenviRix.Business.Components.PostParser.Workflow;
using Galtevel.RenviRix.Models.Configs;
using Galtevel.Modules.PostParser.Models.Domain;
using Galtevel.Modules.Workflow.Abstractions.Components;
using Galtevel.Modules.Workflow.Abstractions.Models.Db;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain.Constants;
using Bootstrap.Components.Configuration.Abstractions;
using Bootstrap.Components.Orm;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Galtevel.RenviRix.Business.Components.PostParser.Services;

public partial class PostParserTaskService<TDbContext> : IPostParserTaskService where TDbContext : DbContext
{
    public PostParserTaskService(TDbContext db, FullMemoryCacheResourceService<TDbContext, PostParserTaskDbModel, int> cache,
        PostParserTaskExecutionGate gate, PostParserWorkflowService<TDbContext> workflow,
        BTaskManager tasks, IBOptions<ThirdPartyOptions> options, IHubContext<WebGuiHub, IWebGuiClient> uiHub,
        IBOptions<SoulPlusOptions> purchaseOptions, ILogger<PostParserTaskService<TDbContext>> logger,
        IEnumerable<ISharedContentPurchaser> purchasers)
    {
        this.db = db;
        this.cache = cache;
        this.gate = gate;
        this.workflow = workflow;
        this.tasks = tasks;
        this.options = options;
        this.uiHub = uiHub;
        this.purchaseOptions = purchaseOptions;
        this.logger = logger;
        this.purchasers = purchasers;
    }

    private DbSet<PostParserTaskDbModel> ParserTasks => db.Set<PostParserTaskDbModel>();

    /// <summary>
    /// Returns one outcome per requested task, in input order. A rejected task never stops the
    /// batch; only cancellation or a failed input check does.
    /// </summary>
    public async Task<PostParserTaskPurchaseResult> ConfirmPurchases(ConfirmPostParserTaskPurchasesInput input,
        CancellationToken ct = default)
    {
        var scope = ValidateFilterScope(input.Scope);
        // The input is refused as a whole if any of these fail: at most 10000 tasks with distinct
        // ids; each task has positive ids and a non-negative revision; 1 to 100 distinct lock URLs
        // per task, each non-blank and at most 8192 chars; a non-negative cost; and a 64-char hex
        // quote hash, which is the length of a SHA-256 hex string.
        if (input.Tasks == null ||
            input.Tasks.Count > 10000 ||
            input.Tasks.Select(t => t?.TaskId).Distinct().Count() != input.Tasks.Count ||
            input.Tasks.Any(t =>
                t == null || t.TaskId <= 0 || t.Revision < 0 || t.WorkflowRunId <= 0 || t.LockUrls == null ||
                t.LockUrls.Count is > 100 or 0 ||
                t.LockUrls.Any(u => string.IsNullOrWhiteSpace(u) || u.Length > 8192) ||
                t.LockUrls.Distinct(StringComparer.Ordinal).Count() != t.LockUrls.Count ||
                t.MaxTotalCost < 0 || t.QuoteHash == null || t.QuoteHash.Length != 64 ||
                !t.QuoteHash.All(Uri.IsHexDigit)))
        {
            throw new ArgumentException("Provide a bounded, unique purchase selection from the preview.");
        }

        var result = new PostParserTaskPurchaseResult { RequestedCount = input.Tasks.Count };
        // The gate is held across every read and purchase in the loop. It is released in the
        // finally block even when cancelled or when something throws.
        await gate.Semaphore.WaitAsync(ct);
        try
        {
            // The eligible set is read once, before the loop. Each task that passes the cheap
            // checks below is read again on its own, so earlier purchases in the same batch cannot
            // leave a stale scope match.
            var facts = await ReadFacts(scope.Keyword, ct, 0);
            var eligible = facts.Where(f => MatchesScope(f, scope)).Select(f => f.Id).ToHashSet();
            foreach (var requested in input.Tasks)
            {
                ct.ThrowIfCancellationRequested();
                // Re-read the task under the gate.
                var row = await ParserTasks.AsNoTracking().SingleOrDefaultAsync(t => t.Id == requested.TaskId, ct);
                // The checks run in order and the first failure sets the reason. For example, a
                // deleted row reports missingOrDeleted even if its revision also changed.
                string? problem;
                if (row is null || row.IsDeleted) problem = "missingOrDeleted";
                else if (row.Revision != requested.Revision || row.WorkflowRunId != requested.WorkflowRunId)
                    problem = "snapshotChanged";
                else if (!eligible.Contains(row.Id)) problem = "scopeChanged";
                else problem = null;

                var scopedFact = problem == null
                    ? (await ReadFacts(scope.Keyword, ct, requested.TaskId)).SingleOrDefault()
                    : null;
                if (problem == null && (scopedFact == null || !MatchesScope(scopedFact, scope))) problem = "scopeChanged";

                if (problem != null)
                {
                    result.Items.Add(new PostParserTaskPurchaseOutcome(requested.TaskId, "skipped", requested.WorkflowRunId, problem));
                    continue;
                }

                var run = await db.Set<WorkflowRunDbModel>()
                    .AsNoTracking()
                    .Include(r => r.NodeExecutions)
                    .SingleOrDefaultAsync(r => r.Id == requested.WorkflowRunId, ct);
                // Rebuilds the quote from current data. The client's copy must match exactly: the
                // same hash, the same cost, and the same lock URLs in the same order under ordinal
                // comparison. The same URLs in a different order count as quoteChanged.
                var purchaseSelection = PurchaseSelection(row!, run, out problem, out var accountKeyHash);
                if (purchaseSelection is not null &&
                    (purchaseSelection.QuoteHash != requested.QuoteHash ||
                     purchaseSelection.MaxTotalCost != requested.MaxTotalCost ||
                     !purchaseSelection.LockUrls.SequenceEqual(requested.LockUrls, StringComparer.Ordinal)))
                    problem = "quoteChanged";
                if (problem != null)
                {
                    result.Items.Add(new PostParserTaskPurchaseOutcome(requested.TaskId, "skipped", requested.WorkflowRunId, problem));
                    continue;
                }

                // A failure to queue one task is recorded as failed and the loop moves on.
                // Cancellation is not caught, so it ends the whole batch.
                try
                {
                    await workflow.PurchaseAndResumeUnderGateAsync(row!.Id, row.Revision, requested.WorkflowRunId,
                        requested.LockUrls, requested.MaxTotalCost, ct, accountKeyHash);
                    result.Items.Add(new PostParserTaskPurchaseOutcome(row.Id, "queued", requested.WorkflowRunId, null));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogWarning(ex, "Could not queue confirmed content purchase for parser task {TaskId}.", requested.TaskId);
                    result.Items.Add(new PostParserTaskPurchaseOutcome(requested.TaskId, "failed", requested.WorkflowRunId, "queueFailed"));
                }
            }
        }
        finally
        {
            gate.Semaphore.Release();
        }

        // Every loop pass adds exactly one item, so when a result is returned, queued + skipped +
        // failed always equals RequestedCount.
        result.QueuedCount = result.Items.Count(i => i.Status == "queued");
        result.SkippedCount = result.Items.Count(i => i.Status == "skipped");
        result.FailedCount = result.Items.Count(i => i.Status == "failed");
        return result;
    }

    /// <summary>
    /// Returns null with a reason code in problem, or a selection with problem null. accountKeyHash
    /// is only set on the success path, so callers must read it only when the selection is
    /// non-null.
    /// </summary>
    private PostParserTaskPurchaseSelection? PurchaseSelection(PostParserTaskDbModel row,
        WorkflowRunDbModel? run, out string? problem, out string accountKeyHash)
    {
        problem = null;
        accountKeyHash = null!;
        // The run must be in a finished state (Completed, Failed or Canceled) and must currently
        // sit on the unlock-content activity. Any other run is not waiting for a purchase.
        if (run is null || run.Status is not (WorkflowRunStatus.Completed or WorkflowRunStatus.Failed or
                WorkflowRunStatus.Canceled) || PostParserPurchaseRules.CurrentActivityKind(run) !=
                "postParser.unlockContent")
        {
            problem = "notWaitingForPurchase";
            return null;
        }

        // A task manager entry for this run that is still unfinished, or has an execution
        // attached, means the run is busy and must not be resumed.
        if (tasks.Tasks.Any(t => t.Id == $"workflow.run.{run.Id}" &&
                               (t.HasAttachedExecution || !t.Task.Status.IsFinished())))
        {
            problem = "operationBusy";
            return null;
        }

        PostParserInput? input;
        // A missing payload is turned into the JSON literal null, and malformed JSON becomes null
        // too. Both then fail the task id check below and report snapshotChanged.
        try { input = JsonSerializer.Deserialize<PostParserInput>(run.PayloadJson ?? "null", WorkflowJson.Options); }
        catch (JsonException) { input = null; }
        if (input?.TaskId != row.Id || input.Revision != row.Revision)
        {
            problem = "snapshotChanged";
            return null;
        }

        var snapshot = row.ToDomainModel().ContentSnapshot;
        // Availability is only used to build the attention reasons when nothing is eligible to
        // buy.
        var availability = ParseLightJson<PostAvailabilityAssessment>(row.AvailabilityJson);
        if (snapshot is null)
        {
            problem = "noPurchaseQuote";
            return null;
        }

        // The snapshot's source hint takes priority over the one in the run's input.
        var source = snapshot.SourceHint ?? input.SourceHint;
        if (!PostParserPurchaseRules.SupportsSource(source, purchasers))
        {
            problem = "sourceUnsupported";
            return null;
        }

        var quote = PostParserPurchaseQuote.Create(snapshot, purchaseOptions.Value.AutoBuyThreshold,
            purchaseOptions.Value.MinimumRemainingCoins);
        if (quote.EligibleLockUrls.Count == 0)
        {
            var reasons = PostParserAttentionReasons.Create(row.ParsingState, hasStructuredDescription: false,
                contentSnapshot: snapshot, snapshotAccessibility: availability?.Status, snapshotEvidence: availability?.Evidence,
                autoBuyThreshold: purchaseOptions.Value.AutoBuyThreshold,
                minimumRemainingCoins: purchaseOptions.Value.MinimumRemainingCoins);
            // Picks the first reason found in this fixed priority order. For example, if both
            // overPurchaseLimit and insufficientBalance are present, the result is
            // overPurchaseLimit. If none are present, the result is noEligibleItems.
            problem = new[]
            {
                "priceUnknown",
                "overPurchaseLimit",
                "balanceUnknown",
                "insufficientBalance"
            }.FirstOrDefault(reasons.Contains) ?? "noEligibleItems";
            return null;
        }

        // ConfirmPurchases accepts at most 100 lock URLs per task, so a quote with more could
        // never be confirmed and is rejected here.
        if (quote.EligibleLockUrls.Count > 100)
        {
            problem = "noEligibleItems";
            return null;
        }

        // Finds the purchaser by comparing source names without regard to case. This relies on the
        // SupportsSource check above having found a match.
        var account = purchasers.First(p => string.Equals(p.Source.ToString(), source, StringComparison.OrdinalIgnoreCase)).AccountKey;
        accountKeyHash = SharedContentPurchasePolicy.HashAccountKey(account);
        // The hash is SHA-256 over a JSON object built from the task row, the run's progress
        // state, the purchase thresholds, the account hash and the eligible URLs with their total.
        // It is written as 64 uppercase hex chars. A change in any of these fields, such as a new
        // threshold or a different account, produces a new hash, and ConfirmPurchases then reports
        // quoteChanged.
        var quoteHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            row.Id,
            row.Revision,
            row.WorkflowRunId,
            row.Source,
            row.Link,
            row.ContentSnapshotJson,
            row.AvailabilityJson,
            row.ContentReadinessJson,
            run.Status,
            run.CurrentStepIndex,
            run.CurrentItemJson,
            run.WaitPromptJson,
            run.PlanSnapshotJson,
            purchaseOptions.Value.AutoBuyThreshold,
            purchaseOptions.Value.MinimumRemainingCoins,
            accountKeyHash,
            quote.EligibleLockUrls,
            quote.EligibleTotal
        }))));
        return new PostParserTaskPurchaseSelection
        {
            TaskId = row.Id, Revision = row.Revision, WorkflowRunId = run.Id,
            LockUrls = quote.EligibleLockUrls, CurrencyCode = quote.CurrencyCode,
            CurrencyName = quote.CurrencyName, MaxTotalCost = quote.EligibleTotal,
            QuoteHash = quoteHash
        };
    }
}
