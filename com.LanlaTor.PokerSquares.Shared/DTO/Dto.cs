/*
 * Holds plain request and response objects. Request types derive from DtoBase, and several accept
 * a DtoWebApiAuth to fill the inherited Authentication in one step. Response types derive from
 * DroResponse or DeoBase and start with Id -1 and Ok false, so an object nobody fills in reads as
 * not ok. Game responses embed PokerSquaresTable and Card objects, and most list-valued responses
 * create empty lists up front so readers can iterate without null checks.
 */
using com.LanlaTor.PokerSquares.Shared.Classes;
using LanlaTor.AppShared.Dto;
using System;
using System.Collections.Generic;

namespace com.LanlaTor.PokerSquares.Shared.DTO
{
    #region Requests    
    /// <summary>
    /// Carries username, email, password, language and push-token fields. The DtoWebApiAuth
    /// constructor only sets the inherited Authentication and leaves every other field null.
    /// </summary>
    public class DtoLogin : DtoBase
    {
        public string Username { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string Language { get; set; }
        public string PushToken { get; set; }
        public string DeviceType { get; set; }

        public DtoLogin() { }
        public DtoLogin(DtoWebApiAuth auth)
        {
            this.Authentication = auth;
        }
    }

    /// <summary>
    /// Same auth-constructor pattern as DtoLogin, keyed by UserId instead of credentials.
    /// </summary>
    public class DtoPushToken : DtoBase
    {
        public int UserId { get; set; }
        public string PushToken { get; set; }
        public string DeviceType { get; set; }
        public DtoPushToken() { }
        public DtoPushToken(DtoWebApiAuth auth)
        {
            this.Authentication = auth;
        }
    }

    /// <summary>
    /// Matches DtoLogin without the PushToken and DeviceType fields.
    /// </summary>
    public class DtoNewUser : DtoBase
    {
        public string Username { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string Language { get; set; }


        public DtoNewUser() { }
        public DtoNewUser(DtoWebApiAuth auth)
        {
            this.Authentication = auth;
        }
    }

    /// <summary>
    /// Has no constructor taking DtoWebApiAuth, unlike DtoLogin, so Authentication is not filled at
    /// construction.
    /// </summary>
    public class DtoNewGame : DtoBase
    {
        public int UserId { get; set; }
        public enumPokerSquaresGameType GameType { get; set; }
        public DtoNewGame() { }
    }

    public class DtoResign : DtoBase
    {
        public int UserId { get; set; }
        public int GameId { get; set; }
    }

    /// <summary>
    /// InvitedId is nullable while the invitee's username and email are plain strings; nothing here
    /// enforces which of them are filled. GameRules is text, not the Rules type used by
    /// PokerSquaresTable.
    /// </summary>
    public class DtoInviteUser : DtoBase
    {
        public int InviterId { get; set; }
        public int? InvitedId { get; set; }
        public string InvitedUsername { get; set; }
        public string InvitedEmail { get; set; }
        public string GameRules { get; set; }
        public enumPokerSquaresGameType GameType { get; set; }
        public DtoInviteUser() { }
        public DtoInviteUser(DtoWebApiAuth auth)
        {
            this.Authentication = auth;
        }
    }

    public class DtoInvitationResponse : DtoBase
    {
        public int InvitationId { get; set; }
        public int UserId { get; set; }
        public bool Accept { get; set; }
    }

    /// <summary>
    /// Sends the card as its code string rather than a Card object; Card's string constructor can
    /// rebuild suit and value from such a code.
    /// </summary>
    public class DtoPokerSquaresMove : DtoBase
    {
        public int UserId { get; set; }
        public int GameId { get; set; }
        public int PosX { get; set; }
        public int PosY { get; set; }
        public string CardCode { get; set; }
    }

    public class DtoGetGame : DtoBase
    {
        public int UserId { get; set; }
        public int GameId { get; set; }
    }

    public class DtoMyGames : DtoBase
    {
        public int UserId { get; set; }
    }
    #endregion

    #region Responses    

    /// <summary>
    /// The constructor marks the reply unsuccessful with Id -1 and null texts, so a handler must
    /// set Ok to true explicitly.
    /// </summary>
    public class DroResponse
    {
        public int Id { get; set; }
        public bool Ok { get; set; }
        public string Message { get; set; }
        public string ResourceString { get; set; }

        public DroResponse()
        {
            this.Id = -1;
            this.Ok = false;
            this.Message = null;
            this.ResourceString = null;
        }
    }
    /// <summary>
    /// Carries both Password and OldPassword, and the picture both as ImageUrl and as raw ImageData
    /// bytes. It derives from DeoBase rather than DroResponse, so it also carries Authentication.
    /// </summary>
    public class DeoUserInfo : DeoBase
    {
        public string Username { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string OldPassword { get; set; }
        public string Language { get; set; }
        public string PushToken { get; set; }
        public string DeviceType { get; set; }
        public string ImageUrl { get; set; }
        public byte[] ImageData { get; set; }

        public DeoUserInfo() { }

        public DeoUserInfo(DtoWebApiAuth auth)
        {
            this.Authentication = auth;
        }
    }

    /// <summary>
    /// Unlike DroResponse, it has no ResourceString but does carry Authentication. Id starts at -1
    /// and Ok at false, and Message is left null.
    /// </summary>
    public class DeoBase
    {
        public DtoWebApiAuth Authentication { get; set; }
        public int Id { get; set; }
        public bool Ok { get; set; }
        public string Message { get; set; }

        public DeoBase()
        {
            this.Id = -1;
            this.Ok = false;
        }
    }

    /// <summary>
    /// Users starts as an empty list, so a result with no users holds an empty list, not null.
    /// </summary>
    public class DroSearchUserResult : DroResponse
    {
        public List<DeoUserInfo> Users { get; set; }

        public DroSearchUserResult()
        {
            this.Users = new List<DeoUserInfo>();
        }
    }

    /// <summary>
    /// The constructor gives both tables empty American-rules grids and stamps LastActivity with
    /// DateTime.Now in local time. NextCard and NextCards stay null until set.
    /// </summary>
    public class DroPokerSquaresGame : DroResponse
    {
        public PokerSquaresTable MyTable { get; set; }
        public PokerSquaresTable OpponentTable { get; set; }
        public Card NextCard { get; set; }

        public GameStatus GameStatus { get; set; }
        public int LastPositionX { get; set; }
        public int LastPositionY { get; set; }
        public Player PlayerTurn { get; set; }
        public Player PlayerVinner { get; set; }
        public DateTime LastActivity { get; set; }
        public List<Card> NextCards { get; set; }
        public enumPokerSquaresGameType GameType { get; set; }
        public DroPokerSquaresGame()
        {
            this.NextCard = null;
            this.NextCards = null;
            this.MyTable = new PokerSquaresTable(Rules.American);
            this.OpponentTable = new PokerSquaresTable(Rules.American);
            this.LastActivity = DateTime.Now;
        }
    }

    /// <summary>
    /// The parameterless constructor starts with an empty Peeklist, MyId -1 and American rules.
    /// </summary>
    public class DroBotPokerSquaresGame : DroPokerSquaresGame
    {
        public List<Card> Peeklist { get; set; }

        public DateTime? NextBotMove { get; set; }
        public int MyId { get; set; }
        public Rules Rules { get; set; }
        public int PlayerId { get; set; }
        public string PlayerName { get; set; }
        public string BotName { get; set; }
        public DateTime? PlayerLastActivity { get; set; }

        public DroBotPokerSquaresGame()
        {
            this.Peeklist = new List<Card>();
            this.MyId = -1;
            this.Rules = Rules.American;
        }

        /// <summary>
        /// Copies the listed fields from bObj. The tables, the card and the card list are shared
        /// references rather than copies, so changing a table here also changes it in bObj. Rules
        /// is always American here.
        /// </summary>
        public DroBotPokerSquaresGame(DroPokerSquaresGame bObj)
        {
            this.GameStatus = bObj.GameStatus;
            this.Id = bObj.Id;
            this.LastPositionX = bObj.LastPositionX;
            this.LastPositionY = bObj.LastPositionY;
            this.Message = bObj.Message;
            this.MyTable = bObj.MyTable;
            this.PlayerTurn = bObj.PlayerTurn;
            this.NextCard = bObj.NextCard;
            this.NextCards = bObj.NextCards;
            this.Ok = bObj.Ok;
            this.OpponentTable = bObj.OpponentTable;
            this.Peeklist = new List<Card>();
            this.ResourceString = bObj.ResourceString;
            this.Rules = Rules.American;
            this.GameType = bObj.GameType;
        }
    }

    /// <summary>
    /// GameList starts empty; TotalBotGames is a separate count and is not derived from the list.
    /// </summary>
    public class DroBotPokerSquaresGames : DroResponse
    {
        public List<DroBotPokerSquaresGame> GameList { get; set; }
        public int TotalBotGames { get; set; }

        public DroBotPokerSquaresGames()
        {
            this.GameList = new List<DroBotPokerSquaresGame>();
        }
    }

    /// <summary>
    /// Every counter and ratio defaults to zero, and nothing here computes WinRatio from the other
    /// counts.
    /// </summary>
    public class DroMyStats : DroResponse
    {
        public decimal TopScore { get; set; }
        public decimal AverageScore { get; set; }
        public int GamesPlayed { get; set; }
        public int GamedWon { get; set; }
        public int GamesLost { get; set; }
        public int GamesDraw { get; set; }
        public int TimesResigned { get; set; }
        public decimal WinRatio { get; set; }
    }

    public class DroMyGame
    {
        public int Id { get; set; }
        public DateTime Started { get; set; }
        public DateTime LastActivity { get; set; }
        /// <summary>
        /// Stored alongside LastActivity rather than computed from it.
        /// </summary>
        public double LastActivityHours { get; set; }
        /// <summary>
        /// Nullable, unlike Started, so it can stay unset.
        /// </summary>
        public DateTime? Ended { get; set; }
        public int OpponentId { get; set; }
        public string OpponentUsername { get; set; }
        public GameStatus GameStatus { get; set; }
        public Player PlayerTurn { get; set; }
        public int MyScore { get; set; }
        public int OpponentScore { get; set; }
        public string LastEvent { get; set; }
        public Player PlayerVinner { get; set; }
        public string OpponentImage { get; set; }
        public string MyImage { get; set; }

        public enumPokerSquaresGameType GameType { get; set; }
    }

    public class DroMyGames : DroResponse
    {
        public List<DroMyGame> Games { get; set; }

        public DroMyGames()
        {
            this.Games = new List<DroMyGame>();
        }
    }

    /// <summary>
    /// Both fields start null and stay null unless set.
    /// </summary>
    public class DroMyGamesLastActivity : DroResponse
    {
        public DateTime? LastActivity { get; set; }
        public int? GameId { get; set; }

        public DroMyGamesLastActivity()
        {
            this.LastActivity = null;
            this.GameId = null;
        }
    }

    /// <summary>
    /// The four ranking lists start empty and share the DroTop10UserScore shape, whose Score is a
    /// decimal rather than an int.
    /// </summary>
    public class DroTop10 : DroResponse
    {
        public List<DroTop10UserScore> TopScores { get; set; }
        public List<DroTop10UserScore> TopAvgScores { get; set; }
        public List<DroTop10UserScore> GamesPlayed { get; set; }
        public List<DroTop10UserScore> TopWinRatio { get; set; }

        public DroTop10()
        {
            this.TopScores = new List<DroTop10UserScore>();
            this.TopAvgScores = new List<DroTop10UserScore>();
            this.GamesPlayed = new List<DroTop10UserScore>();
            this.TopWinRatio = new List<DroTop10UserScore>();
        }
    }
    public class DroTop10UserScore
    {
        public int UserId { get; set; }
        public string Username { get; set; }
        public decimal Score { get; set; }
        public int GamesPlayed { get; set; }
        public string ImageUrl { get; set; }
        public byte[] ImageData { get; set; }
    }

    /// <summary>
    /// Unlike the other list-valued responses, Last7JoinedUsers and Last7ActiveUsers have no
    /// initializer and start null.
    /// </summary>
    public class DroStats : DroResponse
    {
        public int ActiveGames { get; set; }
        public int ActiveUsersToday { get; set; }
        public int ActiveUsersLast7Days { get; set; }
        public int ActiveUsersLast30Days { get; set; }
        public int TotalGamesPlayed { get; set; }
        public int AndroidDevices { get; set; }
        public int UwpDevices { get; set; }
        public int IosDevices { get; set; }
        public decimal RepetedPlayersPerc { get; set; }
        public List<DeoUserInfo> Last7JoinedUsers { get; set; }
        public List<DeoUserInfo> Last7ActiveUsers { get; set; }
    }

    #endregion
}
