// Stands in for Tesserae's layers: modals, dialogs, panels, progress modals, toasts, context menus and tooltips (appended to document.body while shown).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using H5.Core;
using static H5.Core.dom;

namespace Tesserae
{
    /// <summary>A component shown on top of the page: in document.body while shown.</summary>
    public abstract class Layer : Component
    {
        private readonly List<Action> _onHide = new List<Action>();

        public bool IsVisible { get; private set; }

        /// <summary>Set when the layer is shown inline inside the page instead of on document.body.</summary>
        internal bool Embedded;

        internal virtual void Show()
        {
            if (IsVisible) return;
            IsVisible = true;
            if (!Embedded) document.body.appendChild(InnerElement);
        }

        internal virtual void Hide()
        {
            if (!IsVisible) return;
            IsVisible = false;
            if (Embedded) Html.Show(InnerElement, false);
            else InnerElement.remove();
            foreach (var a in _onHide.ToArray()) a();
        }

        internal void OnHide(Action onHide) => _onHide.Add(onHide);
    }

    public class Modal : Layer
    {
        private readonly HTMLElement _header = Html.El("div", "tss-modal-header");
        private readonly HTMLElement _content = Html.El("div", "tss-modal-content");
        private readonly HTMLElement _footer = Html.El("div", "tss-modal-footer");
        private readonly HTMLElement _closeButton;

        public Modal(IComponent header = null)
        {
            InnerElement = Html.El("div", "tss-modal");
            InnerElement.setAttribute("role", "dialog");
            _closeButton = Html.El("button", "tss-modal-close", "×");
            _closeButton.addEventListener("click", _ => Hide());
            Html.Show(_closeButton, false);
            _header.appendChild(_closeButton);
            var title = Html.El("div", "tss-modal-title");
            Html.Append(title, header);
            _header.appendChild(title);
            InnerElement.appendChild(_header);
            InnerElement.appendChild(_content);
            InnerElement.appendChild(_footer);
        }

        internal HTMLElement HeaderTitle => (HTMLElement)_header.lastChild;

        internal void SetHeader(IComponent header) => Html.SetContent(HeaderTitle, header);

        internal void SetContent(IComponent content) => Html.SetContent(_content, content);

        internal void SetFooter(IComponent footer) => Html.SetContent(_footer, footer);

        internal void SetFooterCommands(IEnumerable<IComponent> commands)
        {
            Html.Clear(_footer);
            foreach (var c in commands) Html.Append(_footer, c);
        }

        internal void SetHeaderCommands(IEnumerable<IComponent> commands)
        {
            foreach (var c in commands) if (c != null) _header.insertBefore(c.Render(), _closeButton);
        }

        internal void ShowCloseButton() => Html.Show(_closeButton, true);
    }

    public class Panel : Modal
    {
        public Panel(IComponent title = null) : base(title)
        {
            InnerElement.setAttribute("class", "tss-panel");
        }
    }

    public class Dialog : Modal
    {
        public enum Response
        {
            Ok,
            Cancel,
            Yes,
            No
        }

        public Dialog(IComponent content = null, IComponent title = null, bool showCloseButton = false) : base(title)
        {
            SetContent(content);
            if (showCloseButton) ShowCloseButton();
        }

        private Button Command(string text, Action onClick, Func<Button, Button> configure, bool primary)
        {
            var b = new Button(text);
            if (primary) b.Render().setAttribute("class", "tss-btn tss-btn-primary");
            configure?.Invoke(b);
            b.AddClick(_ => { onClick?.Invoke(); Hide(); }, false);
            return b;
        }

        private void ShowWith(params Button[] buttons)
        {
            SetFooterCommands(buttons);
            Show();
        }

        public void Ok(Action onOk, Func<Button, Button> okButton = null) => ShowWith(Command("Ok", onOk, okButton, true));

        public void OkCancel(Action onOk = null, Action onCancel = null, Func<Button, Button> okButton = null, Func<Button, Button> cancelButton = null)
            => ShowWith(Command("Ok", onOk, okButton, true), Command("Cancel", onCancel, cancelButton, false));

        public void YesNo(Action onYesButton = null, Action onNoButton = null, Func<Button, Button> yesConfigure = null, Func<Button, Button> noConfigure = null)
            => ShowWith(Command("Yes", onYesButton, yesConfigure, true), Command("No", onNoButton, noConfigure, false));

        private Task<Response> Ask(Response onClose, params (string text, Response response, Func<Button, Button> configure, bool primary)[] commands)
        {
            var tcs = new TaskCompletionSource<Response>();
            OnHide(() => tcs.TrySetResult(onClose));
            ShowWith(commands.Select(c => Command(c.text, () => tcs.TrySetResult(c.response), c.configure, c.primary)).ToArray());
            return tcs.Task;
        }

        public Task<Response> OkAsync(Func<Button, Button> okButton = null)
            => Ask(Response.Ok, ("Ok", Response.Ok, okButton, true));

        public Task<Response> OkCancelAsync(Func<Button, Button> okButton = null, Func<Button, Button> cancelButton = null)
            => Ask(Response.Cancel, ("Ok", Response.Ok, okButton, true), ("Cancel", Response.Cancel, cancelButton, false));

        public Task<Response> YesNoAsync(Func<Button, Button> yesButton = null, Func<Button, Button> noButton = null)
            => Ask(Response.No, ("Yes", Response.Yes, yesButton, true), ("No", Response.No, noButton, false));

        public Task<Response> YesNoCancelAsync(Func<Button, Button> yesButton = null, Func<Button, Button> noButton = null, Func<Button, Button> cancelButton = null)
            => Ask(Response.Cancel, ("Yes", Response.Yes, yesButton, true), ("No", Response.No, noButton, false), ("Cancel", Response.Cancel, cancelButton, false));
    }

    public class ProgressModal : Layer
    {
        private readonly HTMLElement _title = Html.El("div", "tss-progress-modal-title");
        private readonly HTMLElement _message = Html.El("div", "tss-progress-modal-message");
        private readonly HTMLElement _progress = Html.El("div", "tss-progress-modal-progress");

        public ProgressModal()
        {
            InnerElement = Html.El("div", "tss-progress-modal");
            InnerElement.setAttribute("role", "dialog");
            InnerElement.appendChild(_title);
            InnerElement.appendChild(_message);
            InnerElement.appendChild(_progress);
        }

        internal void SetTitle(string title) => _title.textContent = title ?? "";

        internal void SetMessage(IComponent message) => Html.SetContent(_message, message);

        internal void SetProgress(string text) => _progress.textContent = text;
    }

    public class Toast : Layer
    {
        private TimeSpan _duration = TimeSpan.FromMilliseconds(5000);

        public Toast()
        {
            InnerElement = Html.El("div", "tss-toast");
            InnerElement.setAttribute("role", "status");
        }

        internal void SetDuration(TimeSpan duration) => _duration = duration;

        private Toast ShowToast(string kind, IComponent title, IComponent message)
        {
            InnerElement.setAttribute("class", "tss-toast tss-toast-" + kind);
            Html.Clear(InnerElement);
            Html.Append(InnerElement, title, message);
            Show();
            setTimeout(_ => Hide(), (int)_duration.TotalMilliseconds);
            return this;
        }

        private static IComponent Text(string text) => text == null ? null : new TextBlock(text);

        public Toast Success(string title, string message = null) => ShowToast("success", Text(title), Text(message));
        public Toast Error(string title, string message = null) => ShowToast("error", Text(title), Text(message));
        public Toast Warning(string title, string message = null) => ShowToast("warning", Text(title), Text(message));
        public Toast Information(string title, string message = null) => ShowToast("information", Text(title), Text(message));
        public Toast Information(IComponent message) => ShowToast("information", message, null);
    }

    public class ContextMenu : Layer
    {
        private readonly List<Item> _items = new List<Item>();

        public ContextMenu()
        {
            InnerElement = Html.El("div", "tss-contextmenu");
            InnerElement.setAttribute("role", "menu");
        }

        internal void AddItem(Item item)
        {
            item.Menu = this;
            _items.Add(item);
            InnerElement.appendChild(item.Render());
        }

        private Action<Event> _dismiss;

        /// <summary>
        /// The target argument is ignored in this stub, so the menu is appended to document.body
        /// with no position taken from the target. Tesserae's context menu is placed at the target
        /// it is shown for.
        /// </summary>
        internal void ShowFor(IComponent target)
        {
            if (IsVisible) Hide();
            Show();
        }

        /// <summary>A click anywhere outside the menu closes it (listening starts after the click that opened it).</summary>
        internal override void Show()
        {
            base.Show();
            _dismiss = e =>
            {
                if (!(e.target is Node n && InnerElement.contains(n))) Hide();
            };
            var dismiss = _dismiss;
            Html.Later(() => { if (IsVisible && _dismiss == dismiss) document.body.addEventListener("click", dismiss); });
        }

        internal override void Hide()
        {
            if (_dismiss != null) document.body.removeEventListener("click", _dismiss);
            _dismiss = null;
            base.Hide();
        }

        public class Item : Component, IHasText
        {
            internal ContextMenu Menu;

            public Item(string text) : this(new TextBlock(text)) { }

            public Item(IComponent content)
            {
                InnerElement = Html.El("div", "tss-contextmenu-item");
                InnerElement.setAttribute("role", "menuitem");
                Html.Append(InnerElement, content);
                Text = (content as IHasText)?.Text ?? "";
                InnerElement.addEventListener("click", _ => { if (Enabled) Menu?.Hide(); });
            }

            public string Text { get; }

            internal void AsHeader()
            {
                InnerElement.setAttribute("class", "tss-contextmenu-header");
                InnerElement.removeAttribute("role");
                Enabled = false;
            }

            internal void AsDivider()
            {
                Html.Clear(InnerElement);
                InnerElement.setAttribute("class", "tss-contextmenu-divider");
                Enabled = false;
            }
        }
    }

    public static class Tippy
    {
        private static readonly List<HTMLElement> Shown = new List<HTMLElement>();

        /// <summary>
        /// Everything but content is ignored in this stub: the tooltip is appended to the end of
        /// document.body at once and stays until hide or HideAll runs. Tesserae's Tippy wraps
        /// tippy.js, which anchors the tooltip to the target and applies the placement, animation,
        /// delays, width, arrow, theme and hide-on-click settings.
        /// </summary>
        public static void ShowFor(IComponent target, IComponent content, out Action hide, TooltipAnimation animation = TooltipAnimation.None, TooltipPlacement placement = TooltipPlacement.Top, int delayShow = 0, int delayHide = 0, int maxWidth = 350, bool arrow = false, string theme = null, bool hideOnClick = true)
        {
            var tip = Html.El("div", "tss-tooltip");
            tip.setAttribute("role", "tooltip");
            Html.Append(tip, content);
            document.body.appendChild(tip);
            Shown.Add(tip);
            hide = () =>
            {
                tip.remove();
                Shown.Remove(tip);
            };
        }

        public static void HideAll()
        {
            foreach (var tip in Shown.ToArray()) tip.remove();
            Shown.Clear();
        }
    }
}
