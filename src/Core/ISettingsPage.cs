using System.Collections.Generic;
using System.Threading.Tasks;
using Tesserae;

namespace Mosaik.Settings
{
    /// <summary>A settings page listed in a hub's navigation (SearchHub, NlpHub).</summary>
    public interface ISettingsPage
    {
        /// <summary>The part of the hub route that opens the page (<c>?show=Path</c>).</summary>
        string Path { get; }

        string Name { get; }

        UIcons Icon { get; }

        /// <summary>Builds the page; <paramref name="path"/> holds the route parts after <see cref="Path"/>.</summary>
        Task<IComponent> CreateView(string path, List<ISettingsPage> visibleSettings);
    }
}
