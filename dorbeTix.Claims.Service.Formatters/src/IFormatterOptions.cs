/*
 * Exposes options as a name-to-value dictionary through one method.
 */
namespace dorbeTix.Claims.Service.Formatters;

public interface IFormatterOptions
{
    IDictionary<string, object> GetProperties();
}
