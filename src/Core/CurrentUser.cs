/*
 * Loads the signed-in user from user/me without the progress bar and copies the answer into static
 * properties. A null answer leaves the previous values, which start as empty strings and false.
 */
using System;
using System.Threading.Tasks;
using Mosaik.Helpers;
using UID;

namespace Mosaik
{
    /// <summary>The signed-in user, as the server reports it (GET api/user/me).</summary>
    public static class CurrentUser
    {
        public static UID128 UID { get; private set; }

        public static string Name { get; private set; } = "";

        public static string Email { get; private set; } = "";

        public static bool IsAdmin { get; private set; }

        public static async Task LoadAsync()
        {
            var me = await REQ.New("user", "me").WithoutProgressBar().GetAsync<UserInfo>();

            if (me is object)
            {
                UID = me.UID;
                // A null name or email becomes "", so callers never need to check these for null.
                Name = me.Name ?? "";
                Email = me.Email ?? "";
                IsAdmin = me.IsAdmin;
            }
        }

        /// <summary>The answer of GET api/user/me.</summary>
        public sealed class UserInfo
        {
            public UID128 UID { get; set; }

            public string Name { get; set; }

            public string Email { get; set; }

            public bool IsAdmin { get; set; }
        }
    }
}
