/*
 * Contract for a config object: a settable description and a Validate call that returns collected
 * errors.
 */
namespace SolleRa.Config;

/// <summary>
/// 配置对象
/// </summary>
public interface IConfig
{
    string? Description { get; set; }

    ConfigValidationResult Validate();
}
