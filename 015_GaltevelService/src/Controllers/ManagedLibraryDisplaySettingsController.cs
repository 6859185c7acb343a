/*
 * Carries a managed resource's UI options with its ordered property-value scope priority, plus a
 * patch holding only that priority.
 */
using Galtevel.Abstractions.Models.Domain.Constants;
using Galtevel.RenviRix.Models.Configs.UIOptions;

namespace Galtevel.Service.Controllers;

public sealed record ManagedResourceDisplayOptions(
    UIResourceOptions UiResource,
    PropertyValueScope[] PropertyValueScopePriority);

public sealed record ManagedResourceDisplayOptionsPatch(
    PropertyValueScope[] PropertyValueScopePriority);
