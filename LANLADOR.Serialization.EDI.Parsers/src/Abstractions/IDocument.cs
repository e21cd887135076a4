namespace LANLADOR.Serialization.Abstractions
{
    /// <summary>
    /// A document that can be written out as text, whatever its format.
    /// </summary>
    public interface IDocument
    {
        string AsString();
    }
}
