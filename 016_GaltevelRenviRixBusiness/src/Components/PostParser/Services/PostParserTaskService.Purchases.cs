/*
 * Confirms content purchases that a client chose from an earlier preview, and queues each one that
 * still matches that preview. The request is bounded and validated first, then every entry is
 * rechecked while the execution gate's semaphore is held. Each recheck compares the stored parser
 * task row, its workflow run and the filter scope against what the client saw. PurchaseSelection
 * rebuilds the quote and its hash from current data, and any difference skips the entry. Accepted
 * entries go to the workflow service, and the result tallies one queued, skipped or failed outcome
 * per requested task.
 */
using System.Collections;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Galtevel.Abstractions.Components.Tasks;
using Galtevel.Abstractions.Extensions;
using Galtevel.Abstractions.Models.Domain.Constants;
using Galtevel.Modules.ThirdParty.ThirdParties.SoulPlus;
using Galtevel.RenviRix.Business.Components.Gui;
using Galtevel.RenviRix.Business.Components.PostParser.Extensions;
using Galtevel.RenviRix.Business.Components.PostParser.Fetchers;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Db;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Input;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;
using Galtevel.RenviRix.Business.Components.PostParser.Workflow;
using Galtevel.RenviRix.Models.Constants;
using Galtevel.RenviRix.Models.Configs;
using Galtevel.Modules.PostParser.Models.Domain;
using Bootstrap.Components.Configuration.Abstractions;
using Bootstrap.Components.Miscellaneous.ResponseBuilders;
using Bootstrap.Components.Orm;
using Galtevel.RenviRix.Models.RequestModels;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Galtevel.Modules.Workflow.Abstractions.Components;
using Galtevel.Modules.Workflow.Abstractions.Extensions;
using Galtevel.Modules.Workflow.Abstractions.Models.Db;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain.Constants;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain;

namespace Galtevel.RenviRix.Business.Components.PostParser.Services
{
    public partial class PostParserTaskService<TDbContext>(
        TDbContext db,
        FullMemoryCacheResourceService<TDbContext, PostParserTaskDbModel, int> cache,
        PostParserTaskExecutionGate gate,
        PostParserWorkflowService<TDbContext> workflow,
        BTaskManager tasks,
        IBOptions<ThirdPartyOptions> options,
        IHubContext<WebGuiHub, IWebGuiClient> uiHub,
        IBOptions<SoulPlusOptions> purchaseOptions,
        ILogger<PostParserTaskService<TDbContext>> logger,
        IEnumerable<ISharedContentPurchaser> purchasers) : IPostParserTaskService where TDbContext : DbContext
    {
        private DbSet<PostParserTaskDbModel> ParserTasks => db.Set<PostParserTaskDbModel>();

        /// <summary>
        /// Each entry in input.Tasks yields exactly one outcome item. A cancellation propagates out
        /// instead, and no counts are returned.
        /// </summary>
        public async Task<PostParserTaskPurchaseResult> ConfirmPurchases(
            ConfirmPostParserTaskPurchasesInput input,
            CancellationToken ct = default)
        {
            var scope = ValidateFilterScope(input.Scope);
            // The selection must have 1 to 10000 entries with distinct task ids, positive ids, and
            // 1 to 100 distinct non-blank lock URLs. Each URL can be at most 8192 characters, and
            // the quote hash must be 64 hex characters, the length of a hex SHA-256 digest.
            // Anything else rejects the whole request before any purchase.
            if (input.Tasks == null ||
                input.Tasks.Count > 10000 ||
                input.Tasks.Select(t => t?.TaskId).Distinct().Count() != input.Tasks.Count ||
                input.Tasks.Any(t =>
                    t == null ||
                    t.TaskId <= 0 ||
                    t.Revision < 0 ||
                    t.WorkflowRunId <= 0 ||
                    t.LockUrls == null ||
                    t.LockUrls.Count is > 100 or 0 ||
                    t.LockUrls.Any(u => string.IsNullOrWhiteSpace(u) || u.Length > 8192) ||
                    t.LockUrls.Distinct(StringComparer.Ordinal).Count() != t.LockUrls.Count ||
                    t.MaxTotalCost < 0 ||
                    t.QuoteHash == null ||
                    t.QuoteHash.Length != 64 ||
                    !t.QuoteHash.All(Uri.IsHexDigit)))
            {
                throw new ArgumentException("Provide a bounded, unique purchase selection from the preview.");
            }

            var result = new PostParserTaskPurchaseResult { RequestedCount = input.Tasks.Count };
            // All checks and queuing happen while the gate's semaphore is held, and the finally
            // block releases it even on cancellation or error.
            await gate.Semaphore.WaitAsync(ct);
            try
            {
                var facts = await ReadFacts(scope.Keyword, ct);
                // Eligibility is computed once for the whole batch from the scope's keyword. It is
                // rechecked per task further down.
                var eligible = facts.Where(f => MatchesScope(f, scope)).Select(f => f.Id).ToHashSet();
                foreach (var requested in input.Tasks)
                {
                    ct.ThrowIfCancellationRequested();
                    var row = await ParserTasks.AsNoTracking().SingleOrDefaultAsync(
                        t => t.Id == requested.TaskId, ct);
                    // The nested conditional is checked in order: a missing or deleted row, then a
                    // revision or run id mismatch, then scope. For example, a live row whose
                    // Revision is 3 when the client sent 2 gives "snapshotChanged" even if it is
                    // in scope.
                    var problem = row == null || row.IsDeleted
                        ? "missingOrDeleted"
                        : row.Revision == requested.Revision &&
                          row.WorkflowRunId == requested.WorkflowRunId
                            ? eligible.Contains(row.Id) ? null : "scopeChanged"
                            : "snapshotChanged";
                    if (problem == null)
                    {
                        // The facts are read again for this task alone, so the scope test uses
                        // data read after the batch-wide set above. A task that drifted out of
                        // scope during the loop is then skipped.
                        var sameFact = (await ReadFacts(scope.Keyword, ct, requested.TaskId)).SingleOrDefault();
                        if (sameFact == null || !MatchesScope(sameFact, scope))
                        {
                            problem = "scopeChanged";
                        }
                    }
                    if (problem != null)
                    {
                        result.Items.Add(new PostParserTaskPurchaseOutcome(
                            requested.TaskId, "skipped",
                            requested.WorkflowRunId, problem));
                        continue;
                    }
                    // The run is looked up by the requested run id. The check above has already
                    // made it equal to row.WorkflowRunId.
                    var run = await db.Set<WorkflowRunDbModel>()
                        .AsNoTracking().Include(r => r.NodeExecutions)
                        .SingleOrDefaultAsync(r => r.Id == requested.WorkflowRunId, ct);
                    // row is non-null here because a null row always produces a problem and is
                    // skipped above.
                    var selection = PurchaseSelection(row!, run, out problem, out var accountKeyHash);
                    // The recomputed quote must match the client's hash, total and lock URL list
                    // exactly, including URL order, or the purchase is skipped as "quoteChanged".
                    if (selection != null &&
                        (selection.QuoteHash != requested.QuoteHash ||
                         selection.MaxTotalCost != requested.MaxTotalCost ||
                         !selection.LockUrls.SequenceEqual(
                             requested.LockUrls, StringComparer.Ordinal)))
                        problem = "quoteChanged";
                    if (problem != null)
                    {
                        result.Items.Add(new PostParserTaskPurchaseOutcome(
                            requested.TaskId, "skipped",
                            requested.WorkflowRunId, problem));
                        continue;
                    }
                    try
                    {
                        // accountKeyHash is non-null here because PurchaseSelection sets it
                        // whenever it returns a selection.
                        await workflow.PurchaseAndResumeUnderGateAsync(
                            row!.Id, requested.Revision,
                            requested.WorkflowRunId, requested.LockUrls,
                            requested.MaxTotalCost, ct, accountKeyHash!);
                        result.Items.Add(new PostParserTaskPurchaseOutcome(
                            row.Id, "queued",
                            requested.WorkflowRunId, null));
                    }
                    catch (Exception e) when (e is not OperationCanceledException)
                    {
                        // Other failures are recorded per task so the rest of the batch continues.
                        // The exception filter lets cancellation escape instead.
                        logger.LogWarning(e, "Could not queue confirmed content purchase for parser task {TaskId}.", requested.TaskId);
                        result.Items.Add(new PostParserTaskPurchaseOutcome(
                            requested.TaskId, "failed",
                            requested.WorkflowRunId, "queueFailed"));
                    }
                }
            }
            finally { gate.Semaphore.Release(); }
            // Counts are derived from the collected items. When the method returns, the three
            // counts add up to RequestedCount.
            result.QueuedCount = result.Items.Count(i => i.Status == "queued");
            result.SkippedCount = result.Items.Count(i => i.Status == "skipped");
            result.FailedCount = result.Items.Count(i => i.Status == "failed");
            return result;
        }

        /// <summary>
        /// Returns null with a problem code when the task cannot be bought now. Otherwise it
        /// returns the current quote and sets accountKeyHash for the chosen purchaser.
        /// </summary>
        private PostParserTaskPurchaseSelection? PurchaseSelection(
            PostParserTaskDbModel row, WorkflowRunDbModel? run, out string? problem,
            out string? accountKeyHash)
        {
            problem = null;
            accountKeyHash = null;
            // The run must be in a Canceled, Completed or Failed status, and CurrentActivityKind
            // must report "postParser.unlockContent". Otherwise the result is
            // "notWaitingForPurchase".
            if (run == null || run.Status is not (WorkflowRunStatus.Canceled or
                    WorkflowRunStatus.Completed or WorkflowRunStatus.Failed) ||
                PostParserPurchaseRules.CurrentActivityKind(run) !=
                    "postParser.unlockContent")
            {
                problem = "notWaitingForPurchase";
                return null;
            }
            // A managed task whose id is "workflow.run." plus the run id blocks the purchase while
            // it has an attached execution or is unfinished. For run 42 that id is
            // "workflow.run.42".
            if (tasks.Tasks.Any(t => t.Id == $"workflow.run.{run.Id}" &&
                                      (t.HasAttachedExecution || !t.Task.Status.IsFinished())))
            {
                problem = "operationBusy";
                return null;
            }
            PostParserInput? input = null;
            try
            {
                // A null payload is deserialized from "null", which gives a null input. Malformed
                // JSON also leaves input null, and both cases fall through to "snapshotChanged"
                // below.
                input = JsonSerializer.Deserialize<PostParserInput>(run.PayloadJson ?? "null",
                    Galtevel.Modules.Workflow.Abstractions.Components.WorkflowJson.Options);
            }
            catch (JsonException) { }
            // The payload must describe this row at its current revision. If input is null, the
            // null-conditional comparison is already true and input.Revision is not evaluated.
            if (input?.TaskId != row.Id || input.Revision != row.Revision)
            {
                problem = "snapshotChanged";
                return null;
            }
            var task = row.ToDomainModel();
            var content = task.ContentSnapshot;
            var availability = ParseLightJson<PostAvailabilityAssessment>(row.AvailabilityJson);
            if (content == null)
            {
                problem = "noPurchaseQuote";
                return null;
            }
            var sourceHint = content.SourceHint ?? input.SourceHint;
            if (!PostParserPurchaseRules.SupportsSource(sourceHint, purchasers))
            {
                problem = "sourceUnsupported";
                return null;
            }
            var quote = PostParserPurchaseQuote.Create(
                content, purchaseOptions.Value.AutoBuyThreshold,
                purchaseOptions.Value.MinimumRemainingCoins);
            if (quote.EligibleLockUrls.Count == 0)
            {
                var reasons = PostParserAttentionReasons.Create(
                    row.ParsingState, false, content, availability?.Status,
                    availability?.Evidence, purchaseOptions.Value.AutoBuyThreshold,
                    purchaseOptions.Value.MinimumRemainingCoins);
                // The first code in this fixed order that the attention reasons contain is
                // reported. If reasons holds both "balanceUnknown" and "overPurchaseLimit", the
                // result is "overPurchaseLimit".
                problem = new[] { "priceUnknown", "overPurchaseLimit", "balanceUnknown",
                        "insufficientBalance" }.FirstOrDefault(reasons.Contains) ?? "noEligibleItems";
                return null;
            }
            // This upper bound matches the 100-URL limit that ConfirmPurchases enforces on
            // requests.
            if (quote.EligibleLockUrls.Count > 100)
            {
                problem = "noEligibleItems";
                return null;
            }
            // The purchaser is picked by a case-insensitive match of its Source name with
            // sourceHint, which SupportsSource accepted just above.
            var purchaser = purchasers.First(p =>
                string.Equals(p.Source.ToString(), sourceHint, StringComparison.OrdinalIgnoreCase));
            accountKeyHash = SharedContentPurchasePolicy.HashAccountKey(purchaser.AccountKey);
            // The hash covers the row's stored JSON, the run's progress fields, both purchase
            // option values, the account key hash and the eligible URLs with their total. A change
            // in any of them between preview and confirmation changes the hash. The anonymous
            // type's fixed property order keeps the serialized text stable for equal inputs.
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
                LockUrls = quote.EligibleLockUrls,
                quote.EligibleTotal
            }))));
            // The selection carries the hash together with the values ConfirmPurchases compares
            // against the client's request.
            return new PostParserTaskPurchaseSelection
            {
                TaskId = row.Id,
                Revision = row.Revision,
                WorkflowRunId = run.Id,
                LockUrls = quote.EligibleLockUrls,
                CurrencyCode = quote.CurrencyCode,
                CurrencyName = quote.CurrencyName,
                MaxTotalCost = quote.EligibleTotal,
                QuoteHash = quoteHash
            };
        }
    }
}
