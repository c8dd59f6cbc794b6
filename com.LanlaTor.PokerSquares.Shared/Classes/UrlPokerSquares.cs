/*
 * Holds a set of named string keys so code can refer to a symbol instead of repeating a literal.
 * Each value is spelled exactly like its field name, including case. The fields are static but
 * neither const nor readonly, so they are read at runtime and can be reassigned.
 */
namespace com.LanlaTor.PokerSquares.Shared.Classes
{
    public class UrlPokerSquares
    {
        #region Members

        public static string HelloWorld = "HelloWorld";
        public static string HelloWorldResponse = "HelloWorldResponse";
        public static string Login = "Login";
        public static string NewUser = "NewUser";
        public static string CheckConnection = "CheckConnection";
        public static string NewGameRequest = "NewGameRequest";
        public static string MyGames = "MyGames";
        public static string GetGame = "GetGame";
        public static string MakeMove = "MakeMove";
        /// <summary>
        /// The three Bot-prefixed entries are plain strings like the rest; nothing in this class
        /// groups them.
        /// </summary>
        public static string BotConnectNewGames = "BotConnectNewGames";
        public static string BotCheckResigns = "BotCheckResigns";
        public static string BotGetGames = "BotGetGames";
        public static string ReportError = "ReportError";
        public static string PushToken = "PushToken";
        public static string ForgotPassword = "ForgotPassword";
        public static string UpdateUserInfo = "UpdateUserInfo";
        /// <summary>
        /// UpdateUserInfo2 holds a separate value from UpdateUserInfo, so the two are distinct
        /// keys, not aliases.
        /// </summary>
        public static string UpdateUserInfo2 = "UpdateUserInfo2";
        public static string GetUserInfo = "GetUserInfo";
        public static string SearchUsers = "SearchUsers";
        public static string InviteUser = "InviteUser";
        public static string InvitationResponse = "InvitationResponse";
        public static string InviteUserByEmail = "InviteUserByEmail";
        public static string MyGamesLastActivity = "MyGamesLastActivity";
        public static string GetTop10Scores = "GetTop10Scores";
        public static string InviteBot = "InviteBot";
        public static string GetStats = "GetStats";
        public static string ResignFromGame = "ResignFromGame";
        public static string GetMyStats = "GetMyStats";

        #endregion Members
    }
}
