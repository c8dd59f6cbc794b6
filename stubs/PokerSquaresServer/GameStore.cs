// Stand-in for the game server's store and rules of play: users, games, invitations, the bot and
// the statistics, all in memory behind one lock, built on the project's own Deck and
// PokerSquaresTable. Everything is answered from the caller's side.
using System;
using System.Collections.Generic;
using System.Linq;
using com.LanlaTor.PokerSquares.Shared.Classes;
using com.LanlaTor.PokerSquares.Shared.DTO;
using LanlaTor.AppShared.Dto;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PokerSquaresServer
{
    public class GameStore
    {
        class User
        {
            public int Id;
            public string Username, Email, Password, DeviceType, PushToken, ImageUrl;
            public byte[] ImageData;
            public DateTime Joined, LastActive;
        }

        class Game
        {
            public int Id;
            public enumPokerSquaresGameType Type;
            public GameStatus Status;
            public int[] Players = new int[2];
            public PokerSquaresTable[] Tables;
            public Deck Deck = new Deck(true);
            public int Turn;
            public int? Winner;
            public DateTime Started = DateTime.Now, LastActivity = DateTime.Now;
            public DateTime? Ended;
            public int LastX, LastY;
            public string LastEvent = "";
            public int Side(int userId) => Players[0] == userId ? 0 : Players[1] == userId ? 1 : -1;
            public bool Finished => Status == GameStatus.Completed || Status == GameStatus.PlayerResigned;
            public int Score(int side) => Tables[side].Score();
        }

        readonly object m_Lock = new object();
        readonly List<User> m_Users = new List<User>();
        readonly List<Game> m_Games = new List<Game>();
        readonly User m_Bot;
        int m_NextGameId = 1;

        public const string BotName = "Bot";

        public GameStore()
        {
            m_Bot = AddUser(BotName, "bot@cardgames.example", Guid.NewGuid().ToString());
        }

        User AddUser(string username, string email, string password)
        {
            var user = new User { Id = m_Users.Count + 1, Username = username, Email = email, Password = password, Joined = DateTime.Now, LastActive = DateTime.Now };
            m_Users.Add(user);
            return user;
        }

        static T Read<T>(string json) => JsonConvert.DeserializeObject<T>(json, new IsoDateTimeConverter());

        User FindUser(int id) => m_Users.FirstOrDefault(u => u.Id == id);
        User FindUser(string username, string email) => m_Users.FirstOrDefault(u =>
            (!string.IsNullOrWhiteSpace(username) && string.Equals(u.Username, username.Trim(), StringComparison.OrdinalIgnoreCase)) ||
            (!string.IsNullOrWhiteSpace(email) && string.Equals(u.Email, email.Trim(), StringComparison.OrdinalIgnoreCase)));

        public byte[] UserImage(int id)
        {
            lock (m_Lock) return FindUser(id)?.ImageData;
        }

        /// <summary>Answers one route with the request's JSON; null for an unknown route.</summary>
        public object Handle(string route, string json)
        {
            lock (m_Lock)
            {
                switch (route)
                {
                    case "Login": return Login(Read<DtoLogin>(json));
                    case "NewUser": return NewUser(Read<DtoNewUser>(json));
                    case "ForgotPassword": return ForgotPassword(Read<DtoLogin>(json));
                    case "MyGames": return MyGames(Read<DtoMyGames>(json).UserId);
                    case "NewGameRequest": return NewGameRequest(Read<DtoNewGame>(json));
                    case "InviteBot": return InviteBot(Read<DtoInviteUser>(json));
                    case "InviteUser": return InviteUser(Read<DtoInviteUser>(json));
                    case "InviteUserByEmail": return InviteUserByEmail(Read<DtoInviteUser>(json));
                    case "InvitationResponse": return InvitationResponse(Read<DtoInvitationResponse>(json));
                    case "GetGame": return GetGame(Read<DtoGetGame>(json));
                    case "MakeMove": return MakeMove(Read<DtoPokerSquaresMove>(json));
                    case "ResignFromGame": return Resign(Read<DtoResign>(json));
                    case "GetUserInfo": return GetUserInfo(Read<int>(json));
                    case "UpdateUserInfo": return UpdatePassword(Read<DeoUserInfo>(json));
                    case "UpdateUserInfo2": return UpdateUserInfo(Read<DeoUserInfo>(json));
                    case "SearchUsers": return SearchUsers(Read<DeoBase>(json).Message);
                    case "GetTop10Scores": return Top10();
                    case "GetMyStats": return MyStats(Read<DeoBase>(json).Id);
                    case "GetStats": return Stats();
                    case "PushToken": return PushToken(Read<DtoPushToken>(json));
                    default: return null;
                }
            }
        }

        static T Fail<T>(string message) where T : DroResponse, new() => new T { Ok = false, Message = message };

        #region Users
        DroMyGames Login(DtoLogin dto)
        {
            var user = FindUser(dto.Username, dto.Email);
            if (user == null || user == m_Bot || user.Password != dto.Password)
                return Fail<DroMyGames>("Invalid username or password");
            user.DeviceType = dto.DeviceType;
            if (!string.IsNullOrEmpty(dto.PushToken))
                user.PushToken = dto.PushToken;
            return MyGames(user.Id);
        }

        DroMyGames NewUser(DtoNewUser dto)
        {
            if (FindUser(dto.Username, null) != null)
                return Fail<DroMyGames>($"The username {dto.Username} is taken");
            if (FindUser(null, dto.Email) != null)
                return Fail<DroMyGames>($"The e-mail {dto.Email} is taken");
            return MyGames(AddUser(dto.Username.Trim(), dto.Email.Trim(), dto.Password).Id);
        }

        DroResponse ForgotPassword(DtoLogin dto)
        {
            var user = FindUser(dto.Username, dto.Email);
            if (user == null || user == m_Bot)
                return Fail<DroResponse>("No user with that username or e-mail");
            return new DroResponse { Ok = true, Id = user.Id, Message = $"A mail to reset the password would go to {user.Email}" };
        }

        /// <summary>The password goes only to the user's own account pages.</summary>
        DeoUserInfo Info(User user, bool withPassword) => new DeoUserInfo { Id = user.Id, Ok = true, Username = user.Username, Email = user.Email, Password = withPassword ? user.Password : null, ImageUrl = user.ImageUrl, DeviceType = user.DeviceType };

        DeoUserInfo GetUserInfo(int id)
        {
            var user = FindUser(id);
            return user == null ? new DeoUserInfo { Message = "Unknown user" } : Info(user, true);
        }

        DroResponse UpdatePassword(DeoUserInfo dto)
        {
            var user = FindUser(dto.Id);
            if (user == null)
                return Fail<DroResponse>("Unknown user");
            if (user.Password != dto.OldPassword)
                return Fail<DroResponse>("The old password is wrong");
            user.Password = dto.Password;
            return new DroResponse { Ok = true, Id = user.Id };
        }

        DeoUserInfo UpdateUserInfo(DeoUserInfo dto)
        {
            var user = FindUser(dto.Id);
            if (user == null)
                return new DeoUserInfo { Message = "Unknown user" };
            var other = FindUser(dto.Username, dto.Email);
            if (other != null && other != user)
                return new DeoUserInfo { Id = user.Id, Message = "The username or e-mail is taken" };
            user.Username = string.IsNullOrWhiteSpace(dto.Username) ? user.Username : dto.Username.Trim();
            user.Email = string.IsNullOrWhiteSpace(dto.Email) ? user.Email : dto.Email.Trim();
            if (dto.ImageData != null)
            {
                user.ImageData = dto.ImageData;
                user.ImageUrl = $"UserImages/{user.Id}.png";
            }
            return Info(user, true);
        }

        DroSearchUserResult SearchUsers(string text)
        {
            var result = new DroSearchUserResult { Ok = true };
            result.Users = m_Users.Where(u => u != m_Bot && u.Username.IndexOf(text ?? "", StringComparison.OrdinalIgnoreCase) >= 0)
                                  .Select(u => Info(u, false)).ToList();
            return result;
        }

        DroResponse PushToken(DtoPushToken dto)
        {
            var user = FindUser(dto.UserId);
            if (user == null)
                return Fail<DroResponse>("Unknown user");
            user.PushToken = dto.PushToken;
            user.DeviceType = dto.DeviceType;
            return new DroResponse { Ok = true, Id = user.Id };
        }
        #endregion

        #region Games
        static Player From(int? side, int viewer) => side == null ? Player.None : side == viewer ? Player.You : Player.Opponent;

        /// <summary>Whose turn it is; in a resigned game, who resigned; none once completed.</summary>
        static Player TurnOf(Game game, int viewer) => game.Status == GameStatus.Completed ? Player.None : From(game.Turn, viewer);

        DroMyGames MyGames(int userId, string message = null)
        {
            var user = FindUser(userId);
            if (user == null)
                return Fail<DroMyGames>("Unknown user");
            user.LastActive = DateTime.Now;
            var result = new DroMyGames { Ok = true, Id = userId, Message = message };
            foreach (var game in m_Games.Where(g => g.Side(userId) >= 0).ToList())
            {
                RunBot(game);
                int side = game.Side(userId);
                var opponent = FindUser(game.Players[1 - side]);
                result.Games.Add(new DroMyGame
                {
                    Id = game.Id,
                    Started = game.Started,
                    LastActivity = game.LastActivity,
                    LastActivityHours = Math.Round((DateTime.Now - game.LastActivity).TotalHours, 1),
                    Ended = game.Ended,
                    OpponentId = opponent?.Id ?? 0,
                    OpponentUsername = opponent?.Username ?? "",
                    OpponentImage = opponent?.ImageUrl,
                    MyImage = user.ImageUrl,
                    GameStatus = game.Status,
                    PlayerTurn = TurnOf(game, side),
                    MyScore = game.Score(side),
                    OpponentScore = game.Score(1 - side),
                    LastEvent = game.Status != GameStatus.Invitations ? game.LastEvent
                              : side == 1 ? $"{opponent.Username} invites you" : $"You invited {opponent.Username}",
                    PlayerVinner = game.Finished ? From(game.Winner, side) : Player.None,
                    GameType = game.Type,
                });
            }
            return result;
        }

        Game NewGame(int player1, int player2, enumPokerSquaresGameType type, GameStatus status, Rules rules = Rules.American)
        {
            var game = new Game { Id = m_NextGameId++, Type = type, Status = status, Players = new[] { player1, player2 } };
            game.Tables = new[] { new PokerSquaresTable(rules), new PokerSquaresTable(rules) };
            m_Games.Add(game);
            return game;
        }

        DroMyGames NewGameRequest(DtoNewGame dto)
        {
            if (FindUser(dto.UserId) == null)
                return Fail<DroMyGames>("Unknown user");
            var waiting = m_Games.Where(g => g.Status == GameStatus.WaitingForOpponent && g.Type == dto.GameType && g.Players[0] != dto.UserId)
                                 .OrderBy(g => g.Started).FirstOrDefault();
            if (waiting == null)
            {
                NewGame(dto.UserId, 0, dto.GameType, GameStatus.WaitingForOpponent);
                return MyGames(dto.UserId);
            }
            waiting.Players[1] = dto.UserId;
            waiting.Status = GameStatus.GameStarted;
            waiting.Started = waiting.LastActivity = DateTime.Now;
            return MyGames(dto.UserId);
        }

        DroMyGames InviteBot(DtoInviteUser dto)
        {
            if (FindUser(dto.InviterId) == null)
                return Fail<DroMyGames>("Unknown user");
            var rules = dto.GameRules == Rules.English.ToString() ? Rules.English : Rules.American;
            // The bot opens (its card is down before this reply), so the player's last card ends the game.
            NewGame(dto.InviterId, m_Bot.Id, dto.GameType, GameStatus.GameStarted, rules).Turn = 1;
            return MyGames(dto.InviterId);
        }

        DroMyGames InviteUser(DtoInviteUser dto)
        {
            var invited = FindUser(dto.InvitedId ?? -1);
            if (FindUser(dto.InviterId) == null || invited == null || invited.Id == dto.InviterId)
                return Fail<DroMyGames>("Unknown user");
            if (invited == m_Bot)
                return InviteBot(dto);
            var game = NewGame(dto.InviterId, invited.Id, dto.GameType, GameStatus.Invitations);
            game.Turn = 1;
            return MyGames(dto.InviterId, $"{invited.Username} is invited");
        }

        DroMyGames InviteUserByEmail(DtoInviteUser dto)
        {
            var invited = FindUser(null, dto.InvitedEmail);
            if (invited != null)
            {
                dto.InvitedId = invited.Id;
                return InviteUser(dto);
            }
            if (FindUser(dto.InviterId) == null)
                return Fail<DroMyGames>("Unknown user");
            return MyGames(dto.InviterId, $"An invitation went to {dto.InvitedEmail} by mail");
        }

        DroMyGames InvitationResponse(DtoInvitationResponse dto)
        {
            var game = m_Games.FirstOrDefault(g => g.Id == dto.InvitationId && g.Status == GameStatus.Invitations && g.Side(dto.UserId) >= 0);
            if (game == null)
                return Fail<DroMyGames>("Unknown invitation");
            if (dto.Accept && game.Side(dto.UserId) == 1)
            {
                game.Status = GameStatus.GameStarted;
                game.Started = game.LastActivity = DateTime.Now;
            }
            else
                m_Games.Remove(game);
            return MyGames(dto.UserId);
        }

        DroPokerSquaresGame GameFor(Game game, int side, bool ok = true, string message = null)
        {
            var peek = game.Deck.PeekCardList;
            game.Tables[0].Score();
            game.Tables[1].Score();
            return new DroPokerSquaresGame
            {
                Id = game.Id,
                Ok = ok,
                Message = message,
                MyTable = game.Tables[side],
                OpponentTable = game.Tables[1 - side],
                NextCard = peek.FirstOrDefault(),
                NextCards = peek.Take(3).ToList(),
                GameStatus = game.Status,
                LastPositionX = game.LastX,
                LastPositionY = game.LastY,
                PlayerTurn = TurnOf(game, side),
                PlayerVinner = game.Finished ? From(game.Winner, side) : Player.None,
                LastActivity = game.LastActivity,
                GameType = game.Type,
            };
        }

        Game FindGame(int gameId, int userId)
        {
            var game = m_Games.FirstOrDefault(g => g.Id == gameId && g.Side(userId) >= 0);
            if (game != null)
                RunBot(game);
            return game;
        }

        DroPokerSquaresGame GetGame(DtoGetGame dto)
        {
            var game = FindGame(dto.GameId, dto.UserId);
            return game == null ? Fail<DroPokerSquaresGame>("Unknown game") : GameFor(game, game.Side(dto.UserId));
        }

        /// <summary>Checks the move; null when it may be made, else why not.</summary>
        static string CheckMove(Game game, int side, int x, int y, string code)
        {
            if (game.Status != GameStatus.GameStarted && game.Status != GameStatus.Playing)
                return "The game is not being played";
            if (game.Turn != side)
                return "It is not your turn";
            if (x < 0 || x > 4 || y < 0 || y > 4)
                return "There is no such square";
            if (game.Tables[side].CardAt(x, y))
                return "That square already holds a card";
            var dealt = game.Deck.PeekCardList.Take(game.Type == enumPokerSquaresGameType.Battle ? 3 : 1);
            if (!dealt.Any(c => c.Code == code))
                return "That card was not dealt to you";
            return null;
        }

        static void Place(Game game, int side, int x, int y, string code)
        {
            var card = game.Deck.RemoveCard(code);
            game.Tables[side].PutAt(x, y, card);
            game.LastX = x;
            game.LastY = y;
            game.LastEvent = "placed the " + card.Name;
            game.LastActivity = DateTime.Now;
            game.Status = GameStatus.Playing;
            if (game.Tables[0].TableFull && game.Tables[1].TableFull)
            {
                int mine = game.Score(0), theirs = game.Score(1);
                game.Status = GameStatus.Completed;
                game.Winner = mine == theirs ? (int?)null : mine > theirs ? 0 : 1;
                game.Ended = DateTime.Now;
            }
            else
                game.Turn = 1 - side;
        }

        DroPokerSquaresGame MakeMove(DtoPokerSquaresMove dto)
        {
            var game = FindGame(dto.GameId, dto.UserId);
            if (game == null)
                return Fail<DroPokerSquaresGame>("Unknown game");
            int side = game.Side(dto.UserId);
            var error = CheckMove(game, side, dto.PosX, dto.PosY, dto.CardCode);
            if (error != null)
                return GameFor(game, side, false, error);
            Place(game, side, dto.PosX, dto.PosY, dto.CardCode);
            return GameFor(game, side);
        }

        /// <summary>
        /// The bot's pending move, made before anything about its game is answered: the first
        /// card dealt to it, in its first empty square.
        /// </summary>
        void RunBot(Game game)
        {
            if ((game.Status != GameStatus.GameStarted && game.Status != GameStatus.Playing) || game.Players[game.Turn] != m_Bot.Id)
                return;
            int cell = Enumerable.Range(0, 25).First(i => !game.Tables[game.Turn].CardAt(i % 5, i / 5));
            Place(game, game.Turn, cell % 5, cell / 5, game.Deck.PeekCardList[0].Code);
        }

        DroResponse Resign(DtoResign dto)
        {
            var game = FindGame(dto.GameId, dto.UserId);
            if (game == null)
                return Fail<DroResponse>("Unknown game");
            if (game.Finished)
                return Fail<DroResponse>("The game is over");
            game.Status = GameStatus.PlayerResigned;
            game.Turn = game.Side(dto.UserId);
            game.Winner = 1 - game.Turn;
            game.Ended = game.LastActivity = DateTime.Now;
            return new DroResponse { Ok = true, Id = game.Id };
        }
        #endregion

        #region Statistics
        /// <summary>Each finished game seen from each of its players: (user, score, result).</summary>
        IEnumerable<(int User, int Score, Player Result, bool Resigned)> Results() =>
            m_Games.Where(g => g.Finished).SelectMany(g => new[] { 0, 1 }.Select(side =>
                (g.Players[side], g.Score(side), From(g.Winner, side), g.Status == GameStatus.PlayerResigned && g.Winner != side)));

        List<DroTop10UserScore> Top(Func<IGrouping<int, (int User, int Score, Player Result, bool Resigned)>, decimal> score)
        {
            return Results().GroupBy(r => r.User)
                .Select(g => new DroTop10UserScore { UserId = g.Key, Username = FindUser(g.Key).Username, ImageUrl = FindUser(g.Key).ImageUrl, GamesPlayed = g.Count(), Score = score(g) })
                .OrderByDescending(s => s.Score).Take(10).ToList();
        }

        DroTop10 Top10() => new DroTop10
        {
            Ok = true,
            TopScores = Top(g => g.Max(r => r.Score)),
            TopAvgScores = Top(g => Math.Round((decimal)g.Average(r => r.Score), 2)),
            GamesPlayed = Top(g => g.Count()),
            TopWinRatio = Top(g => Math.Round((decimal)g.Count(r => r.Result == Player.You) / g.Count(), 4)),
        };

        DroMyStats MyStats(int userId)
        {
            if (FindUser(userId) == null)
                return Fail<DroMyStats>("Unknown user");
            var mine = Results().Where(r => r.User == userId).ToList();
            var stats = new DroMyStats { Ok = true, Id = userId, GamesPlayed = mine.Count };
            if (mine.Count == 0)
                return stats;
            stats.TopScore = mine.Max(r => r.Score);
            stats.AverageScore = Math.Round((decimal)mine.Average(r => r.Score), 2);
            stats.GamedWon = mine.Count(r => r.Result == Player.You);
            stats.GamesLost = mine.Count(r => r.Result == Player.Opponent);
            stats.GamesDraw = mine.Count(r => r.Result == Player.None);
            stats.TimesResigned = mine.Count(r => r.Resigned);
            stats.WinRatio = Math.Round((decimal)stats.GamedWon / mine.Count, 4);
            return stats;
        }

        DroStats Stats()
        {
            var people = m_Users.Where(u => u != m_Bot).ToList();
            int ActiveSince(int days) => people.Count(u => u.LastActive >= DateTime.Now.AddDays(-days));
            int Devices(string type) => people.Count(u => string.Equals(u.DeviceType, type, StringComparison.OrdinalIgnoreCase));
            var gamesPerUser = people.Select(u => m_Games.Count(g => g.Side(u.Id) >= 0)).Where(n => n > 0).ToList();
            return new DroStats
            {
                Ok = true,
                ActiveGames = m_Games.Count(g => g.Status == GameStatus.GameStarted || g.Status == GameStatus.Playing),
                ActiveUsersToday = ActiveSince(1),
                ActiveUsersLast7Days = ActiveSince(7),
                ActiveUsersLast30Days = ActiveSince(30),
                TotalGamesPlayed = m_Games.Count(g => g.Finished),
                AndroidDevices = Devices("Android"),
                UwpDevices = Devices("UWP"),
                IosDevices = Devices("iOS"),
                RepetedPlayersPerc = gamesPerUser.Count == 0 ? 0 : Math.Round((decimal)gamesPerUser.Count(n => n > 1) / gamesPerUser.Count, 4),
                Last7JoinedUsers = people.OrderByDescending(u => u.Joined).Take(7).Select(u => Info(u, false)).ToList(),
                Last7ActiveUsers = people.OrderByDescending(u => u.LastActive).Take(7).Select(u => Info(u, false)).ToList(),
            };
        }
        #endregion
    }
}
