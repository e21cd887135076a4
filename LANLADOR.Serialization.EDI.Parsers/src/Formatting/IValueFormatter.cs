using System.Threading;
using System.Threading.Tasks;

namespace LANLADOR.Formatting.Abstractions.Generic
{
    /// <summary>
    /// Turns a value into its formatted form of the same type.
    /// </summary>
    public interface IValueFormatter<T>
    {
        T Format(T value);

        Task<T> FormatAsync(T value, CancellationToken cancellationToken = default);
    }
}
