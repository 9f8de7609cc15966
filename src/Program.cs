#region Using Directives


#endregion Using Directives

namespace Slither
{
    /// <summary>
    /// The main class.
    /// </summary>
    static class Program
    {
        #region Entry Point

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            using (SlitherGame game = new SlitherGame())
            {
                // An optional first argument overrides DataPath before Run, so it is in place
                // before the game loads content.
                if (args.Length > 0)
                {
                    game.DataPath = args[0];
                }
                
                game.Run();
            }
        }

        #endregion Entry Point
    }
}
