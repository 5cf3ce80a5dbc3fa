// Stand-in for the S7netplus package (namespace S7.Net), which is not served here: only the
// enum members that SolleRa.S7 names.
namespace S7.Net;

public enum CpuType
{
    S7200,
    S7200Smart,
    S7300,
    S7400,
    S71200,
    S71500
}

public enum VarType
{
    Bit,
    Byte,
    Word,
    DWord,
    Int,
    DInt,
    Real,
    LReal,
    String,
    S7String,
    Timer,
    DateTime,
    DateTimeLong
}

public enum DataType
{
    Input,
    Output,
    Memory,
    DataBlock
}

/// <summary>
/// The failures this stand-in raises.
/// </summary>
public enum ErrorCode
{
    ConnectionError,
    WrongVarFormat,
    OutOfRange
}
