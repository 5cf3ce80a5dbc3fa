// Stand-in for the S7netplus package (namespace S7.Net), which is not served here.
namespace S7.Net;

public class PlcException : Exception
{
    public PlcException(ErrorCode errorCode, string message) : base(message)
    {
        ErrorCode = errorCode;
    }

    public ErrorCode ErrorCode { get; }
}
