namespace Garlalor.Core.Cleaning;

/// <summary>Untouchable'ın reddettiği bir yol karantinaya taşınmak istendiğinde fırlatılır.</summary>
public sealed class UntouchablePathException : Exception
{
    public UntouchablePathException(string path)
        : base("Korunan bir konum karantinaya taşınamaz: " + path)
    {
    }
}
