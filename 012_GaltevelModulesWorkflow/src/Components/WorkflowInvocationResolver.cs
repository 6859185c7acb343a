/*
 * Resolves a workflow's declared parameters into concrete values and writes them into node
 * configurations. ResolveCore works on the plan read back from its serialized form and checks the
 * whole contract with ValidateContract. It then layers values in the order default, caller,
 * override, with later layers replacing earlier ones per key. Each value is checked by
 * ValidateValue and written into the node's ConfigJson at the JSON Pointer that Locate finds. A
 * plan that already holds a ParameterSnapshot goes back after validation and refuses new values.
 * SafeSources and SafeValue turn a snapshot into display rows and withhold values that look
 * private.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Galtevel.Modules.Workflow.Abstractions.Components;
using Galtevel.Modules.Workflow.Abstractions.Models;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain;

namespace Galtevel.Modules.Workflow.Components;

public static class WorkflowInvocationResolver
{
    /// <summary>
    /// One cap reused for declarations, values per input layer, allowed values, bindings per node,
    /// snapshot entries and displayed sources.
    /// </summary>
    const int MaximumParameters = 64;
    /// <summary>
    /// Compared against the raw JSON text length, so the limit is 262144 characters including
    /// quotes and escapes.
    /// </summary>
    const int MaximumValueCharacters = 256 * 1024;
    /// <summary>
    /// For example, "build.target-2" matches, while "2target" and "_x" do not.
    /// </summary>
    static readonly Regex KeyPattern = new("^[A-Za-z][A-Za-z0-9_.-]*$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Unanchored and case-insensitive, so any key containing one of these fragments hides its
    /// value; "api.?key" matches "apikey", "api_key" and "api-key".
    /// </summary>
    static readonly Regex PrivateKey = new(
        "token|password|secret|cookie|authorization|credential|api.?key|bduss|access.?code", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Resolve demands a value for every Required parameter, while Preview skips that check so
    /// partial input can still be shown.
    /// </summary>
    public static WorkflowRunPlan Resolve(WorkflowRunPlan plan, WorkflowInvocationInput? input = null) => ResolveCore(plan, input, true);

    internal static WorkflowRunPlan Preview(WorkflowRunPlan plan, WorkflowInvocationInput? input = null) => ResolveCore(plan, input, false);

    static WorkflowRunPlan ResolveCore(WorkflowRunPlan plan, WorkflowInvocationInput? input, bool requireValues)
    {
        plan = WorkflowRunPlans.Read(WorkflowRunPlans.Serialize(plan));
        var declarations = ValidateContract(plan);
        // The saved snapshot was already checked inside ValidateContract; null or empty input
        // layers are accepted, but any supplied value is an error.
        if (plan.ParameterSnapshot != null)
        {
            if (input?.CallerDefaults?.Count > 0 || input?.Overrides?.Count > 0)
                throw new ArgumentException("A saved workflow invocation cannot receive new parameter values.");
            return plan;
        }

        // Put overwrites by key, so a parameter with default 1, caller value 2 and override 3 ends
        // as 3 with Source "override".
        var values = new Dictionary<string, WorkflowResolvedParameter>(StringComparer.Ordinal);
        foreach (var parameter in plan.Parameters)
            if (parameter.DefaultValue is { } value)
                Put(parameter.Key, value, "default");
        Apply(input?.CallerDefaults, "caller");
        Apply(input?.Overrides, "override");

        if (requireValues)
            foreach (var parameter in plan.Parameters.Where(p => p.Required))
                if (!values.ContainsKey(parameter.Key))
                    throw new ArgumentException($"Workflow parameter '{parameter.Key}' requires a value.");
        // Parameters that got no value have no snapshot entry.
        return plan with
        {
            ParameterSnapshot = new() { Values = [.. values.Values] },
            Nodes = plan.Nodes.Select(node =>
            {
                // Nodes without bindings keep their ConfigJson text exactly as it was.
                if (node.ParameterBindings.Count == 0) return node;
                var config = JsonNode.Parse(node.ConfigJson)!;
                foreach (var binding in node.ParameterBindings)
                {
                    // An unvalued optional parameter, or any missing one in Preview, leaves the
                    // config's existing value at that path.
                    if (!values.TryGetValue(binding.ParameterKey, out var value)) continue;
                    var target = Locate(config, binding.ConfigPath);
                    // Parsing the raw text yields a new node per binding, so a value bound in
                    // several places never needs one node under two parents.
                    target.Parent[target.Name] = JsonNode.Parse(value.Value.GetRawText());
                }
                return node with { ConfigJson = config.ToJsonString(WorkflowJson.Options) };
            }).ToArray()
        };

        void Apply(IReadOnlyDictionary<string, JsonElement>? layer, string source)
        {
            if (layer == null) return;
            // The count is checked before any key is compared against the declarations.
            if (layer.Count > MaximumParameters)
                throw new ArgumentException("Too many workflow parameter values.");
            foreach (var (key, value) in layer) Put(key, value, source);
        }

        void Put(string key, JsonElement value, string source)
        {
            if (!declarations.TryGetValue(key, out var parameter))
                throw new ArgumentException("An invocation contains an undeclared workflow parameter.");
            ValidateValue(parameter, value);
            // Clone detaches the element from the caller's JsonDocument, so the snapshot stays
            // readable after that document is disposed.
            values[key] = new()
            {
                Key = key,
                Type = parameter.Type,
                Value = value.Clone(),
                Source = source,
                Sensitive = parameter.Sensitive,
                DisplayInRun = parameter.DisplayInRun
            };
        }
    }

    internal static IReadOnlyDictionary<string, WorkflowParameterDefinition> ValidateContract(WorkflowRunPlan plan)
    {
        if (plan.Parameters == null || plan.Parameters.Count > MaximumParameters)
            throw new ArgumentException("Provide a bounded workflow parameter contract.");
        var declarations = new Dictionary<string, WorkflowParameterDefinition>(StringComparer.Ordinal);
        foreach (var parameter in plan.Parameters)
        {
            // TryAdd inside the condition both records the declaration and rejects a duplicate
            // key; Format may only be "directory", and only on string parameters.
            if (parameter == null || parameter.Key == null || parameter.Key.Length > 128
                || !KeyPattern.IsMatch(parameter.Key) || !declarations.TryAdd(parameter.Key, parameter)
                || parameter.Type is not("string" or "boolean" or "integer" or "number" or "object" or "array")
                || parameter.Format is not (null or "directory") || parameter.Format != null && parameter.Type != "string"
                || parameter.Label?.Length > 256 || parameter.Description?.Length > 2048
                || parameter.AllowedValues?.Count > MaximumParameters)
                throw new ArgumentException("Workflow parameters require unique keys and supported, bounded types.");
            if (parameter.AllowedValues != null)
                foreach (var candidate in parameter.AllowedValues)
                {
                    // Combined with the type check below, object and array parameters can never
                    // have a non-empty AllowedValues list.
                    if (candidate.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
                        throw new ArgumentException("Allowed parameter values must be scalars.");
                    // AllowedValues is cleared so each candidate is checked for type and size
                    // only, not against the list it belongs to.
                    ValidateValue(parameter with { AllowedValues = null }, candidate);
                }

            if (parameter.DefaultValue is { } value)
                ValidateValue(parameter, value);
        }

        foreach (var node in plan.Nodes)
        {
            if (node.ParameterBindings == null || node.ParameterBindings.Count > MaximumParameters)
                throw new ArgumentException("Provide bounded node parameter bindings.");
            if (node.ParameterBindings.Count == 0) continue;
            JsonNode config;
            // A configuration of literal null parses to null and is rejected, and parse errors
            // surface as ArgumentException.
            try { config = JsonNode.Parse(node.ConfigJson) ?? throw new ArgumentException("A bound node requires an object configuration."); }
            catch (JsonException) { throw new ArgumentException("A bound node requires valid JSON configuration."); }
            var paths = new List<string>();
            foreach (var binding in node.ParameterBindings)
            {
                if (binding == null || binding.ParameterKey == null || !declarations.ContainsKey(binding.ParameterKey))
                    throw new ArgumentException("Node bindings must reference a declared workflow parameter.");
                // Called only for its exceptions: the pointed-to member must already exist in the
                // stored configuration.
                Locate(config, binding.ConfigPath);
                // The separator is appended before comparing, so "/a" conflicts with "/a/b" but
                // not with "/ab"; raw escaped pointers are compared.
                if (paths.Any(path => path == binding.ConfigPath
                        || path.StartsWith(binding.ConfigPath + "/", StringComparison.Ordinal)
                        || binding.ConfigPath.StartsWith(path + "/", StringComparison.Ordinal)))
                    throw new ArgumentException("Node parameter bindings must not overlap.");
                paths.Add(binding.ConfigPath);
            }
        }

        if (plan.ParameterSnapshot != null)
        {
            if (plan.ParameterSnapshot.Values == null || plan.ParameterSnapshot.Values.Count > MaximumParameters)
                throw new ArgumentException("Invalid workflow parameter snapshot.");
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var value in plan.ParameterSnapshot.Values)
            {
                // Each snapshot entry must be unique and must match its declaration's type,
                // sensitivity and display flag.
                if (value == null || !seen.Add(value.Key) || !declarations.TryGetValue(value.Key, out var declaration)
                    || value.Type != declaration.Type || value.Source is not ("default" or "caller" or "override")
                    || value.Sensitive != declaration.Sensitive || value.DisplayInRun != declaration.DisplayInRun)
                    throw new ArgumentException("Invalid workflow parameter snapshot.");
                ValidateValue(declaration, value.Value);
            }
            foreach (var required in plan.Parameters.Where(p => p.Required))
                if (!seen.Contains(required.Key)) throw new ArgumentException("A saved invocation is missing a required parameter.");
        }
        return declarations;
    }

    static void ValidateValue(WorkflowParameterDefinition parameter, JsonElement value)
    {
        var valid = parameter.Type switch
        {
            "string" => value.ValueKind == JsonValueKind.String,
            "boolean" => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
            "integer" => value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out _),
            "number" => value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) && double.IsFinite(number),
            "object" => value.ValueKind == JsonValueKind.Object,
            "array" => value.ValueKind == JsonValueKind.Array,
            _ => false
        };
        if (!valid || value.GetRawText().Length > MaximumValueCharacters)
            throw new ArgumentException($"Workflow parameter '{parameter.Key}' requires a bounded {parameter.Type} value.");
        // DeepEquals compares JSON structure, so the check does not depend on property order or
        // whitespace.
        if (parameter.AllowedValues?.Count > 0 && !parameter.AllowedValues.Any(candidate => JsonElement.DeepEquals(candidate, value)))
            throw new ArgumentException($"Workflow parameter '{parameter.Key}' is not an allowed value.");
    }

    static (JsonObject Parent, string Name) Locate(JsonNode config, string pointer)
    {
        // An empty pointer would mean the whole document, which has no parent member to replace,
        // so a leading "/" is required.
        if (string.IsNullOrEmpty(pointer) || pointer.Length > 1024 || pointer[0] != '/' || pointer.Any(char.IsControl))
            throw new ArgumentException("A node binding requires an object-member JSON Pointer.");
        var segments = pointer[1..].Split('/');
        if (segments.Length > 16) throw new ArgumentException("A node parameter binding is too deeply nested.");
        for (var i = 0; i < segments.Length; i++)
        {
            // A "~" must be followed by 0 or 1, so "a~2" and a trailing "~" are rejected; decoding
            // "~1" first makes "~01" become the literal "~1" rather than "/".
            if (Regex.IsMatch(segments[i], "~(?:[^01]|$)")) throw new ArgumentException("Invalid JSON Pointer escape.");
            segments[i] = segments[i].Replace("~1", "/", StringComparison.Ordinal).Replace("~0", "~", StringComparison.Ordinal);
        }
        var cursor = config;
        // Every segment except the last must name a non-null object member; arrays cannot be
        // traversed.
        foreach (var segment in segments[..^1])
        {
            if (cursor is not JsonObject obj || !obj.TryGetPropertyValue(segment, out cursor) || cursor == null)
                throw new ArgumentException("A node binding must reference an existing object member.");
        }
        // Bindings replace existing members and never add new ones: "/build/target" needs a config
        // shaped like {"build":{"target":...}}.
        if (cursor is not JsonObject parent || !parent.ContainsKey(segments[^1]))
            throw new ArgumentException("A node binding must reference an existing object member.");
        return (parent, segments[^1]);
    }

    /// <summary>
    /// HasValue is always true because snapshots list only parameters that received a value; at
    /// most MaximumParameters rows are returned.
    /// </summary>
    public static IReadOnlyList<WorkflowParameterSourceView> SafeSources(WorkflowInvocationSnapshot? snapshot) =>
        snapshot?.Values.Take(MaximumParameters).Select(value => new WorkflowParameterSourceView
        {
            Key = value.Key,
            Type = value.Type,
            Source = value.Source,
            HasValue = true,
            Sensitive = value.Sensitive,
            DisplayValue = SafeValue(value)
        }).ToArray() ?? [];

    static string? SafeValue(WorkflowResolvedParameter value)
    {
        // Hidden, sensitive, credential-like keys and structured values return null rather than
        // their text.
        if (!value.DisplayInRun || value.Sensitive || PrivateKey.IsMatch(value.Key)
            || value.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
            return null;
        // Strings are shown without quotes; numbers and booleans use their raw JSON text.
        var text = value.Value.ValueKind == JsonValueKind.String ? value.Value.GetString()! : value.Value.GetRawText();
        // Text with control characters, a URL scheme separator, a bearer prefix or more than 1024
        // characters is withheld.
        if (text.Any(char.IsControl) || text.Contains("://", StringComparison.Ordinal)
            || text.Contains("Bearer ", StringComparison.OrdinalIgnoreCase) || text.Length > 1024)
            return null;
        return text;
    }
}
