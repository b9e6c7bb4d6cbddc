using Tesserae;

namespace Mosaik
{
    /// <summary>How a workspace source is shown (its built-in icon).</summary>
    public static class Sources
    {
        public static SourceDisplay GetSourceDisplay(string sourceName) => new SourceDisplay(sourceName);
    }

    /// <summary>The built-in display of one source.</summary>
    public sealed class SourceDisplay
    {
        public SourceDisplay(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public IComponent IconOrImageComponent() => Tesserae.UI.Icon(UIcons.Link);
    }
}
