// Stand-in for Tesserae's DomObserver: runs a callback once an element enters or leaves the page.
using System;
using static H5.Core.dom;

namespace Tesserae
{
    public static class DomObserver
    {
        public static void WhenMounted(HTMLElement element, Action callback) => Html.WhenMounted(element, callback);

        public static void WhenRemoved(HTMLElement element, Action callback) => Html.WhenRemoved(element, callback);
    }
}
