namespace MellaZa.Tests
{
    /// <summary>
    /// Names no other test uses: the tests run in parallel against one emulator.
    /// </summary>
    static class Unique
    {
        public static string Name(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
    }
}
