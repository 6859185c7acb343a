using Bootstrap.Models.ResponseModels;
using Galtevel.RenviRix.Models.Constants;

namespace Galtevel.RenviRix.Business.Components;

/// <summary>Checks that a cookie the user gave for a site works.</summary>
public interface ICookieValidator
{
    CookieValidatorTarget Target { get; }
    Task<BaseResponse> Validate(string cookie);
}
