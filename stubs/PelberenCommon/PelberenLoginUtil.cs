// Stand-in for the client of the licence server, which can't be reached from here. It never
// activates anything: every token is refused and every login fails.
namespace PelberenCommon
{
    public static class PelberenLoginUtil
    {
        /// <summary>
        /// The licence server alone can vouch for a token, so without it none is valid.
        /// </summary>
        public static bool ValidateToken(string token)
        {
            return false;
        }

        /// <summary>
        /// Answers the signed token for a valid order, or null. Without the server there is none.
        /// </summary>
        public static string? Login(string orderNumber, string password, string product)
        {
            return null;
        }
    }
}
