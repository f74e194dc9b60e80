namespace Companion.SharedErrors;

/// <summary>
/// Reply body sent over the pipe with Serialize from its JSON base. The factories produce code 200
/// with empty message and details, 400, or 500; details defaults to empty for the last two.
/// </summary>
public class Error : Harmony.Grounds.JSON
{
    public required string Message { get; set; }
    public required int Code { get; set; }
    public required string Details { get; set; }

    public static Error Success()
    {
        return new Error
        {
            Message = string.Empty,
            Code = 200,
            Details = string.Empty
        };
    }

    public static Error BadParameters(string details = "")
    {
        return new Error
        {
            Message = "Wrong parameters sent to the endpoint.",
            Code = 400,
            Details = details
        };
    }

    public static Error InternalError(string details = "")
    {
        return new Error
        {
            Message = "Internal failure of the MassLynx Web API.",
            Code = 500,
            Details = details
        };
    }
}
