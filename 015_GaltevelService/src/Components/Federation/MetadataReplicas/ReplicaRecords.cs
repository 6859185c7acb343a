/*
 * Plain records describe a replicated resource (its revision, raw JSON, sort fields and postings)
 * and catalog entries addressed by kind and key. A posting may carry a range value, which
 * ReplicaRangeValue stores as a type tag plus invariant-culture text so it can be written out and
 * later rebuilt as the same IComparable type. From and ToComparable must agree on every tag. A
 * runtime type or tag outside the eight listed ones throws ArgumentException in either direction.
 */
using System;
using System.Collections.Generic;
using Galtevel.Abstractions.Models.Domain.Constants;

namespace Galtevel.Service.Components.Federation.MetadataReplicas;

public sealed record ReplicaResourceSort
{
    public string Path { get; init; }
    public string FileName { get; init; }
    public DateTime CreateDt { get; init; }
    public DateTime FileCreateDt { get; init; }
    public DateTime FileModifyDt { get; init; }
    public DateTime? PlayedAt { get; init; }
    public ResourceTag Tags { get; init; }
    public decimal? HealthScore { get; init; }
}

/// <summary>
/// Keeping the tag beside the text means an int 42 comes back as an int rather than a long, so
/// values compared later keep their original type.
/// </summary>
public sealed record ReplicaRangeValue(string Type, string Value)
{
    public static ReplicaRangeValue From(IComparable value)
    {
        // Invariant culture fixes the separators, so 1.5m becomes ("decimal", "1.5") on any
        // machine; floats and doubles use "R" and dates use "O" so parsing restores the same
        // value, and a TimeSpan is stored as its tick count.
        return value switch
        {
            decimal d => new ReplicaRangeValue("decimal", d.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            int i => new ReplicaRangeValue("int32", i.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            long l => new ReplicaRangeValue("int64", l.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            float f => new ReplicaRangeValue("single", f.ToString("R", System.Globalization.CultureInfo.InvariantCulture)),
            double d => new ReplicaRangeValue("double", d.ToString("R", System.Globalization.CultureInfo.InvariantCulture)),
            DateTime dt => new ReplicaRangeValue("datetime", dt.ToString("O", System.Globalization.CultureInfo.InvariantCulture)),
            DateTimeOffset dto => new ReplicaRangeValue("datetimeoffset", dto.ToString("O", System.Globalization.CultureInfo.InvariantCulture)),
            TimeSpan ts => new ReplicaRangeValue("timespan", ts.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            _ => throw new ArgumentException("Unsupported replica range type.")
        };
    }

    /// <summary>
    /// RoundtripKind restores the UTC, local or unspecified Kind written by "O"; a malformed Value
    /// throws from the matching Parse call.
    /// </summary>
    public IComparable ToComparable() => Type switch
    {
        "decimal" => decimal.Parse(Value, System.Globalization.CultureInfo.InvariantCulture),
        "int32" => int.Parse(Value, System.Globalization.CultureInfo.InvariantCulture),
        "int64" => long.Parse(Value, System.Globalization.CultureInfo.InvariantCulture),
        "single" => float.Parse(Value, System.Globalization.CultureInfo.InvariantCulture),
        "double" => double.Parse(Value, System.Globalization.CultureInfo.InvariantCulture),
        "datetime" => DateTime.Parse(Value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind),
        "datetimeoffset" => DateTimeOffset.Parse(Value, System.Globalization.CultureInfo.InvariantCulture),
        "timespan" => TimeSpan.FromTicks(long.Parse(Value, System.Globalization.CultureInfo.InvariantCulture)),
        _ => throw new ArgumentException("Unsupported replica range type.")
    };
}

public sealed record ReplicaPosting(
    PropertyPool Pool,
    int PropertyId,
    string ValueKey,
    ReplicaRangeValue? RangeValue = null);

public sealed record ReplicaResource(
    int ResourceId,
    long Revision,
    string ResourceJson,
    ReplicaResourceSort Sort,
    IReadOnlyList<ReplicaPosting> Postings);

public sealed record ReplicaCatalog(string Kind, string Key, string Json);

/// <summary>
/// As a record, two keys with equal Kind and Key strings compare equal, which fits use as a
/// dictionary or set key.
/// </summary>
public sealed record ReplicaCatalogKey(string Kind, string Key);
