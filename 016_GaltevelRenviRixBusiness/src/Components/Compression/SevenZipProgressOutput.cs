/*
 * Turns 7-Zip's console stream into short progress messages. CreatePipe decodes UTF-8 chunks into
 * Append, which splits records at carriage return, backspace or newline. A record such as " 42% "
 * is reported as "42%" the moment its fifth character, a space, arrives. Otherwise Complete sends
 * each non-blank record when it ends, and the reported flag keeps a percentage from being sent
 * twice.
 */
using System.Globalization;
using System.Text;
using CliWrap;

namespace Galtevel.RenviRix.Business.Components.Compression;
#nullable enable

internal sealed class SevenZipProgressOutput(Action<string> output)
{
    private readonly StringBuilder record = new();
    private bool reported;

    internal static PipeTarget CreatePipe(Action<string> output) => PipeTarget.Create(async (stream, ct) =>
    {
        using var reader = new StreamReader(stream, Encoding.UTF8, false, 4096, true);
        var decoder = new SevenZipProgressOutput(output);
        var buffer = new char[4096];
        while (await reader.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false) is var length and > 0)
            decoder.Append(buffer.AsSpan(0, length), ct);
        // Checked before the final Complete so that a cancelled run does not flush a partial
        // record.
        ct.ThrowIfCancellationRequested();
        decoder.Complete();
    });

    internal void Append(ReadOnlySpan<char> text, CancellationToken ct = default)
    {
        foreach (char value in text)
        {
            ct.ThrowIfCancellationRequested();
            if (value is '\r' or '\b' or '\n')
            {
                Complete();
                continue;
            }

            record.Append(value);
            // Example: " 42% " is five characters ending in a space, trims to "42%" and is sent at
            // once.
            if (!reported && value == ' ' && record.Length == 5 && TryPercentage(record.ToString(), out int percentage))
            {
                output(percentage.ToString(CultureInfo.InvariantCulture) + "%");
                reported = true;
            }
        }
    }

    internal void Complete()
    {
        if (!reported && record.Length > 0)
        {
            var value = record.ToString();
            if (TryPercentage(value, out int percentage))
                output(percentage.ToString(CultureInfo.InvariantCulture) + "%");
            else if (!string.IsNullOrWhiteSpace(value))
                output(value);
        }

        record.Clear();
        reported = false;
    }

    internal static bool TryPercentage(string record, out int percentage)
    {
        var span = record.AsSpan().Trim(' ');
        percentage = 0;
        // The trimmed record must have 2 to 4 characters, end in '%', hold only digits and lie in
        // 0 to 100: "100%" passes, while "101%" and "-1%" fail.
        return span.Length is >= 2 and <= 4 && span[^1] == '%' &&
            int.TryParse(span[..^1], NumberStyles.None, CultureInfo.InvariantCulture, out percentage) &&
            percentage is >= 0 and <= 100;
    }
}
