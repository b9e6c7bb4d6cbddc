using System;
using static H5.Core.dom;

namespace Mosaik.Components
{
    /// <summary>
    /// The AI chat beside rendered results. Result frames register here so that text selected in
    /// them can be taken into the chat; only the most recent frame is kept.
    /// </summary>
    public static class ChatAIView
    {
        /// <summary>The document of the last result frame that was hooked, if any.</summary>
        internal static Document SelectionSource { get; private set; }

        /// <summary>The frame that holds <see cref="SelectionSource"/>.</summary>
        internal static HTMLElement SelectionFrame { get; private set; }

        /// <summary>
        /// Registers a rendered result frame as the place text is selected from. Called each time
        /// the frame loads, so a reloaded frame replaces the earlier one.
        /// </summary>
        public static void HookSelectionHandler(Document document, HTMLElement frame)
        {
            if (document == null)
                return;

            SelectionSource = document;
            SelectionFrame = frame;
        }
    }
}
