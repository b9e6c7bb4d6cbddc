namespace Mosaik
{
    /// <summary>Hash navigation.</summary>
    public static class Router
    {
        /// <summary>Goes to the route (sets <c>location.hash</c> and shows its page).</summary>
        public static void Navigate(string hash)
        {
            App.Navigate(hash);
        }

        /// <summary>
        /// Goes to the address (a route, or a full address whose hash is the route); with <paramref name="reload"/> the
        /// page is built again even when the route is the current one.
        /// </summary>
        public static void Navigate(string url, bool reload)
        {
            var hashStart = url?.IndexOf('#') ?? -1;
            var hash = hashStart >= 0 ? url.Substring(hashStart) : url;

            if (reload && App.CurrentHash() == (string.IsNullOrEmpty(hash) ? "#/" : hash))
            {
                ForceMatchCurrent();
            }
            else
            {
                App.Navigate(hash);
            }
        }

        /// <summary>Records a new hash for the page already on screen (a history entry; the page is not rebuilt).</summary>
        public static void Push(string hash)
        {
            App.SetHashWithoutRouting(hash);
        }

        /// <summary>Replaces the hash of the page already on screen (the page is not rebuilt).</summary>
        public static void Replace(string hash)
        {
            App.SetHashWithoutRouting(hash);
        }

        /// <summary>Shows the page of the current hash again.</summary>
        public static void ForceMatchCurrent()
        {
            App.MatchCurrentAsync();
        }
    }
}
