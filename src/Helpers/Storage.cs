/*
 * Thin static wrappers over the browser's storage objects. Each call goes straight to
 * window.localStorage, which keeps data per origin, or to window.sessionStorage, which keeps it
 * for the tab's session.
 */
using static H5.Core.dom;

namespace Mosaik.Helpers
{
    /// <summary>window.localStorage.</summary>
    public static class LocalStorage
    {
        public static string Get(string key) => window.localStorage.getItem(key);

        public static void Set(string key, string value) => window.localStorage.setItem(key, value);

        public static void Remove(string key) => window.localStorage.removeItem(key);
    }

    /// <summary>window.sessionStorage.</summary>
    public static class SessionStorage
    {
        public static string Get(string key) => window.sessionStorage.getItem(key);

        /// <summary>Reads the key into <paramref name="value"/>; false (value unchanged) when it is not stored.</summary>
        public static bool TryGet(string key, ref string value)
        {
            var stored = window.sessionStorage.getItem(key);

            // getItem returns null only when the key is absent, so a stored empty string still
            // counts as found.
            if (stored is null)
            {
                return false;
            }

            value = stored;
            return true;
        }

        public static void Set(string key, string value) => window.sessionStorage.setItem(key, value);

        public static void Remove(string key) => window.sessionStorage.removeItem(key);
    }
}
