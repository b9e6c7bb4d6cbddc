using System;
using Tesserae;
using static Tesserae.UI;

namespace Mosaik.Components
{
    /// <summary>
    /// A dialog that shows a message until it is dismissed with OK; used where a toast would go
    /// by too fast.
    /// </summary>
    public static class Alert
    {
        public static void Error(string title, string message) => Show(title, message, "Error");

        public static void Info(string title, string message) => Show(title, message, null);

        public static void Success(string title, string message) => Show(title, message, null);

        private static void Show(string title, string message, string kind)
        {
            var text = TextBlock(message ?? "");
            if (kind == "Error") text.Danger();

            Dialog(content: VStack().Children(text), title: TextBlock(title ?? "").SemiBold())
                .Ok(() => { });
        }
    }
}
