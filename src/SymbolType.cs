namespace PSSymbolStore
{
    /// <summary>
    /// Matches the "bin", "pri" or "pub" value found in refs files.
    /// </summary>
    public enum SymbolType
    {
        Binary,
        PrivateSymbols,
        PublicSymbols
    }
}
