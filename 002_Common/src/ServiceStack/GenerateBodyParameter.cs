namespace ServiceStack
{
    /// <summary>
    /// Plain int constants rather than an enum.
    /// </summary>
    public static class GenerateBodyParameter
    {
        public const int IfNotDisabled = 0;
        public const int Always = 1;
        public const int Never = 2;
    }
}
