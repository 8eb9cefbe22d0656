// Stand-in for XNA's Microsoft.Xna.Framework.GamerServices, a store and sign-in service that
// MonoGame does not have. It shows no Guide: the game is always unpaid (trial mode) unless a test
// sets IsTrialMode itself, and ShowMarketplace only says on the console that the offer was shown.
using System;

namespace Microsoft.Xna.Framework.GamerServices
{
    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Game game) : base(game) { }
    }

    public static class Guide
    {
        public static bool IsTrialMode { get; set; } = true;

        public static bool IsVisible { get { return false; } }

        public static void ShowMarketplace(PlayerIndex player)
        {
            Console.WriteLine("Marketplace offer shown to player " + player + ".");
        }
    }
}
