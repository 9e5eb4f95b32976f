namespace DaltaRen.Client.Resources
{
    /// <summary>
    /// Keys of texts in <see cref="LocalizationResources"/> that have no property there.
    /// </summary>
    internal static class Texts
    {
        public const string StatusValueDescriptionFormat = nameof(StatusValueDescriptionFormat);
    }
}
