/*
 * Binds query and route values to [Flags] enums, parsing names or numbers without regard to case
 * and dropping any bits the enum does not define. The provider returns this binder only for flags
 * enums or their nullable form, and only when they are not bound from the body, services or
 * special sources. Register places the provider ahead of the framework's enum provider so it is
 * tried first.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Galtevel.Service.Components.ModelBinding;

public class FlagsEnumModelBinder : IModelBinder
{
    private readonly Type _enumType;
    /// <summary>
    /// Holds the union of all defined member values and is used as a mask; for A=1 and B=4 it is 5.
    /// </summary>
    private readonly ulong _definedBits;

    public FlagsEnumModelBinder(Type enumType)
    {
        _enumType = enumType;
        _definedBits = Enum.GetValues(enumType)
            .Cast<object>()
            .Aggregate(0UL, (bits, v) => bits | ToUInt64(v));
    }

    public Task BindModelAsync(ModelBindingContext bindingContext)
    {
        ArgumentNullException.ThrowIfNull(bindingContext);

        var valueProviderResult = bindingContext.ValueProvider.GetValue(bindingContext.ModelName);
        if (valueProviderResult == ValueProviderResult.None)
        {
            // No value provided, let default model binding handle it
            return Task.CompletedTask;
        }

        // Recording the raw value first lets validation errors and redisplay show what the client
        // actually sent.
        bindingContext.ModelState.SetModelValue(bindingContext.ModelName, valueProviderResult);

        var rawValue = valueProviderResult.FirstValue;
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            // Blank input binds to null only for nullable targets. Otherwise Result is left unset
            // and binding for this value does not succeed.
            if (bindingContext.ModelMetadata.IsReferenceOrNullableType)
            {
                bindingContext.Result = ModelBindingResult.Success(null);
            }

            return Task.CompletedTask;
        }

        // Enum.TryParse accepts comma-separated names as well as numeric strings, and the true
        // argument makes it ignore case.
        if (!Enum.TryParse(_enumType, rawValue, true, out var parsed) || parsed == null)
        {
            bindingContext.ModelState.TryAddModelError(
                bindingContext.ModelName,
                bindingContext.ModelMetadata.ModelBindingMessageProvider.ValueIsInvalidAccessor(
                    valueProviderResult.ToString()));
            return Task.CompletedTask;
        }

        // Undefined bits are cleared: with A=1 and B=4, the input "7" parses to 7 and binds as 5,
        // which is A and B.
        var bits = ToUInt64(parsed) & _definedBits;
        bindingContext.Result = ModelBindingResult.Success(Enum.ToObject(_enumType, bits));

        return Task.CompletedTask;
    }

    private static ulong ToUInt64(object enumValue)
    {
        // Signed values are sign-extended by the cast, so -1 in an int enum becomes all ones and,
        // after masking, turns on every defined flag.
        return Convert.GetTypeCode(enumValue) switch
        {
            TypeCode.SByte => (ulong)Convert.ToSByte(enumValue),
            TypeCode.Int16 => (ulong)Convert.ToInt16(enumValue),
            TypeCode.Int32 => (ulong)Convert.ToInt32(enumValue),
            TypeCode.Int64 => (ulong)Convert.ToInt64(enumValue),
            _ => Convert.ToUInt64(enumValue)
        };
    }
}

public class FlagsEnumModelBinderProvider : IModelBinderProvider
{
    public IModelBinder? GetBinder(ModelBinderProviderContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // An explicit binder type, or a body, service or special source, keeps its own binding.
        if (context.BindingInfo.BinderType != null ||
            context.BindingInfo.BindingSource == BindingSource.Body ||
            context.BindingInfo.BindingSource == BindingSource.Services ||
            context.BindingInfo.BindingSource == BindingSource.Special)
        {
            return null;
        }

        var modelType = context.Metadata.UnderlyingOrModelType;
        if (!modelType.IsEnum || !modelType.IsDefined(typeof(FlagsAttribute), false))
        {
            return null;
        }

        return new FlagsEnumModelBinder(modelType);
    }

    public static void Register(IList<IModelBinderProvider> providers)
    {
        // The enum provider is matched by type name only. If it is not found, the index stays 0
        // and the new provider goes to the front of the list.
        var index = 0;
        for (var i = 0; i < providers.Count; i++)
        {
            if (providers[i].GetType().Name == "EnumTypeModelBinderProvider")
            {
                index = i;
                break;
            }
        }

        providers.Insert(index, new FlagsEnumModelBinderProvider());
    }
}
