// Stand-in for the maker's framework library "Bootstrap", which no package registry serves:
// the response models the controllers return, with only the members the project calls.
namespace Bootstrap.Models.ResponseModels;

/// <summary>A response with a status code (0 is success) and an optional message.</summary>
public class BaseResponse
{
    public BaseResponse()
    {
    }

    public BaseResponse(int code, string? message)
    {
        Code = code;
        Message = message;
    }

    public static BaseResponse Ok => new(0, null);

    public int Code { get; set; }
    public string? Message { get; set; }
}

/// <summary>A response carrying one value.</summary>
public class SingletonResponse<T> : BaseResponse
{
    public SingletonResponse()
    {
    }

    public SingletonResponse(T? data)
    {
        Data = data;
    }

    public SingletonResponse(int code, string? message) : base(code, message)
    {
    }

    public T? Data { get; set; }
}

/// <summary>A response carrying a list of values.</summary>
public class ListResponse<T> : BaseResponse
{
    public ListResponse()
    {
    }

    public ListResponse(IEnumerable<T>? data)
    {
        Data = data?.ToList() ?? [];
    }

    public List<T> Data { get; set; } = [];
}

/// <summary>A response carrying one page of a search, with the total count of matches.</summary>
public class SearchResponse<T> : ListResponse<T>
{
    public SearchResponse()
    {
    }

    public SearchResponse(IEnumerable<T>? data, int totalCount, int pageIndex, int pageSize) : base(data)
    {
        TotalCount = totalCount;
        PageIndex = pageIndex;
        PageSize = pageSize;
    }

    public int TotalCount { get; set; }
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
}
