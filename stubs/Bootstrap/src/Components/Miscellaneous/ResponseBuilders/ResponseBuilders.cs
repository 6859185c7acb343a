// Stand-in for the maker's framework library "Bootstrap", which no package registry serves:
// builders for the common responses, with only the members the project calls.
using Bootstrap.Models.ResponseModels;

namespace Bootstrap.Components.Miscellaneous.ResponseBuilders;

public static class BaseResponseBuilder
{
    public static BaseResponse Ok => BaseResponse.Ok;

    public static BaseResponse BuildBadRequest(string message) => new(400, message);
}

public static class SingletonResponseBuilder<T>
{
    public static SingletonResponse<T> BuildBadRequest(string message) => new(400, message);
}
