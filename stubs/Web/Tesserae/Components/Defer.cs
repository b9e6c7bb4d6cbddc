// Stands in for Tesserae's deferred components: a placeholder whose content an async factory fills in on the event loop.
using System;
using System.Threading.Tasks;
using H5.Core;
using static H5.Core.dom;

namespace Tesserae
{
    /// <summary>Renders a placeholder, runs the factory on the event loop and swaps in its result; runs again on Refresh().</summary>
    internal sealed class DeferedComponent : Component, IDefer
    {
        private readonly Func<Task<IComponent>> _factory;
        private bool _rendered;
        private bool _scheduled;
        private int _version;
        private int _debounce;

        public DeferedComponent(Func<Task<IComponent>> factory)
        {
            _factory = factory;
            InnerElement = Html.El("div", "tss-defer");
        }

        /// <summary>Re-runs the factory whenever the observable changes.</summary>
        public DeferedComponent Watch<T>(IObservable<T> observable)
        {
            observable.ObserveFutureChanges(_ => Refresh());
            return this;
        }

        public override HTMLElement Render()
        {
            if (!_rendered)
            {
                _rendered = true;
                Schedule();
            }
            return InnerElement;
        }

        /// <summary>Waits this long after a refresh before running the factory, so quick successive changes run it once.</summary>
        internal void Debounce(int milliseconds) => _debounce = milliseconds;

        public void Refresh()
        {
            if (_rendered) Schedule();
        }

        private void Schedule()
        {
            if (_scheduled) return;
            _scheduled = true;
            setTimeout(_ =>
            {
                _scheduled = false;
                RunAsync().FireAndForget();
            }, _debounce);
        }

        private async Task RunAsync()
        {
            var version = ++_version;
            IComponent content;
            try
            {
                content = await _factory();
            }
            catch (Exception e)
            {
                lock (EventLoop.Errors) EventLoop.Errors.Add(e);
                Console.Error.WriteLine("Error rendering a deferred component: " + e);
                return;
            }
            if (version != _version) return;
            Html.SetContent(InnerElement, content);
        }
    }
}
