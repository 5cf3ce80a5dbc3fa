/*
 * Gives config types a settable description and a default Validate that reports no errors.
 */
namespace SolleRa.Config;

/// <summary>
/// 配置基类，派生类重写 Validate 添加自己的校验错误
/// </summary>
public abstract class ConfigBase : IConfig
{
    public string? Description { get; set; }

    public virtual ConfigValidationResult Validate()
    {
        return new ConfigValidationResult();
    }
}
