/*
 * Collects validation error messages in the order they are added; a result counts as valid exactly
 * while none have been added.
 */
namespace SolleRa.Config;

/// <summary>
/// 配置校验结果，没有错误即为有效
/// </summary>
public class ConfigValidationResult
{
    private readonly List<string> _errors = [];

    public IReadOnlyList<string> Errors => _errors;

    public bool IsValid => _errors.Count == 0;

    public void AddError(string error)
    {
        _errors.Add(error);
    }
}
