using NorsaVia.Network;

namespace NorsaVia.UI
{
    /// <summary>
    /// What a guest (an anonymous account) may not do. Guests look around freely; anything
    /// that needs an account -- friends, trades, rooms of their own, posts -- asks them to
    /// register instead.
    /// </summary>
    public static class GuestGate
    {
        /// <summary>True while the player plays as a guest.</summary>
        public static bool IsGuest
        {
            get
            {
                SupabaseClient client = SupabaseClient.Instance;
                return client != null && client.IsGuestAccount;
            }
        }

        /// <summary>For a guest: shows the register prompt for <paramref name="what"/> ("save rooms")
        /// and returns true, so the caller stops. Returns false for everyone else.</summary>
        public static bool Block(string what)
        {
            if (!IsGuest) return false;
            Prompt(what);
            return true;
        }

        /// <summary>Asks the guest to register to <paramref name="what"/>. Registering signs the
        /// guest out and restarts on the start page.</summary>
        public static void Prompt(string what)
        {
            var spec = new MiniDialog.Spec
            {
                title = "Register for free",
                body = "A free account lets you " + what + ". Your guest visit isn't kept.",
                width = 340f
            };
            spec.buttons.Add(new MiniDialog.Button { label = "Not now", onClick = (text, swatch) => false });
            spec.buttons.Add(new MiniDialog.Button
            {
                label = "Register",
                primary = true,
                onClick = (text, swatch) => { DesktopSignIn.SignOutAndRestart(); return false; }
            });
            MiniDialog.Show(spec);
        }
    }
}
