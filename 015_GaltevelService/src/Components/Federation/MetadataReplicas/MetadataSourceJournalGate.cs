/*
 * Pairs an initialization flag with a semaphore that admits one caller at a time.
 */
using System.Threading;

namespace Galtevel.Service.Components.Federation.MetadataReplicas;

public sealed class MetadataSourceJournalGate
{
    internal bool Initialized;
    internal readonly SemaphoreSlim Gate = new(1);
}
