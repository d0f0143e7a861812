namespace SubImagePreviewer;

/// <summary>
/// net48 has no Array.MaxLength; this gives it the value that .NET 6 and later use.
/// </summary>
internal static class ArrayExtensions
{
    extension(Array)
    {
        public static int MaxLength => 0x7FFFFFC7;
    }
}
