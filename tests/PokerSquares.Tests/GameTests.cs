/*
 * Plays the game through AppSession the way a player would, and checks the screens against the
 * server's view of the same game. Helpers open a game, start a bot game and find the first empty
 * cell of the player's own table. Calls through AppSession.Post set up invitations and games for
 * other users who never open the app. AppSession.GetGame reads the user's game back, so dealt
 * cards, scores and status can be compared with what the screen shows. Every case starts a fresh
 * app session and makes its own users, and the cases that use random matchmaking call DrainWaiting
 * for that game type first.
 */
using System;
using System.IO;
using com.LanlaTor.PokerSquares;
using com.LanlaTor.PokerSquares.Classes;
using com.LanlaTor.PokerSquares.Shared.Classes;
using System.Linq;
using System.Text.RegularExpressions;
using com.LanlaTor.PokerSquares.Shared.DTO;
using Xunit;

namespace PokerSquares.Tests
{
    /// <summary>What a player does in a game, each case run from the start.</summary>
    public class GameTests
    {
        /// <summary>Answers the one-time how-to-play hint when it is up.</summary>
        static string Screen(AppSession app)
        {
            var screen = app.Screen();
            // When the hint is up, OK is chosen and the screen after it is returned, so callers
            // can read the game without that alert in the way.
            return screen.Contains("ALERT: How to play") ? app.Choose("OK") : screen;
        }

        /// <summary>The number of the first empty cell of the player's own table.</summary>
        static int EmptyCell(AppSession app)
        {
            var screen = Screen(app);
            // Only the text from Your score: on is searched, so the match comes from the player's
            // own table.
            var mine = screen.Substring(screen.IndexOf("Your score:"));
            // A cell line looks like "[17] Size2_Emptyslot.png", and the bracketed number is the
            // control number that the tap command takes.
            var match = Regex.Match(mine, @"\[(\d+)\] Size\d+_Emptyslot\.png");
            // On failure the whole screen becomes the assertion message, which shows what was on
            // it.
            Assert.True(match.Success, screen);
            return int.Parse(match.Groups[1].Value);
        }

        static string OpenGame(AppSession app, string text)
        {
            app.Tap(text);
            // Waits for the turn text, which appears once the game page has loaded.
            return app.WaitFor("turn!");
        }

        static void NewBotGame(AppSession app, string type)
        {
            app.Tap("IconNew.png");
            app.Choose(type);
            app.Choose("Play with the bot");
            // After the bot is chosen the new game is listed on MyGames as Game with Bot.
            app.WaitFor("Game with Bot");
        }

        [Fact]
        public void ClassicGameAgainstTheBot_FromTheFirstCardToTheLast()
        {
            var user = AppSession.NewUser();
            using (var app = AppSession.LoggedIn(user.Name))
            {
                NewBotGame(app, "Classic");
                Assert.Contains("Your turn", app.Screen());
                OpenGame(app, "Game with Bot");
                // The table has five rows of five cells, so 25 moves fill it.
                for (int move = 0; move < 25; move++)
                {
                    Assert.Contains("Your turn!", Screen(app));
                    // The dealt card is the image name on the line right after the card back.
                    var dealt = Regex.Match(app.Screen(), @"Size\d+_Backside\.png\n\[\d+\] (Size\d+_\w+\.png)").Groups[1].Value;
                    int cell = EmptyCell(app);
                    // The first tap on an empty cell only shows the card there as a preview.
                    app.Do("tap " + cell);
                    if (move == 0)
                    {
                        // The preview moves to another empty cell, and the first is empty again.
                        Assert.Contains($"[{cell}] {dealt}", app.Screen());
                        cell = EmptyCell(app);
                        app.Do("tap " + cell);
                        Assert.Contains($"[{cell}] {dealt}", app.Screen());
                        // Worked case: if the first empty cell is 5, the preview goes there and
                        // the next empty cell is 6. Tapping 6 moves the preview, cell 5 is empty
                        // again, and EmptyCell returns 6 - 1 = 5.
                        Assert.Equal(cell - 1, EmptyCell(app));
                    }
                    // A second tap on the cell that holds the preview places the card.
                    app.Do("tap " + cell);
                    // The game ends after the 25th card, so there is no bot turn left to wait for.
                    if (move < 24)
                    {
                        app.WaitFor("Bots turn!");
                        // Refresh is tapped after the bot's turn text, before the next loop checks
                        // for Your turn!.
                        app.Tap("refresh.png");
                    }
                }
                var end = app.WaitFor("ALERT: Invite to a new game");
                // The server's copy of the finished game decides the expected winner text and
                // scores.
                var game = AppSession.GetGame(user.Id);
                Assert.Equal(GameStatus.Completed, game.GameStatus);
                // Any PlayerVinner other than You or Opponent is taken as a draw.
                var result = game.PlayerVinner == Player.You ? "You won!" : game.PlayerVinner == Player.Opponent ? "Bot won!" : "Draw!";
                Assert.Contains(result, end);
                Assert.Contains("Your score: " + game.MyTable.Score(), end);
                Assert.Contains("Bot score: " + game.OpponentTable.Score(), end);
                // The six lines after Your score: are the five rows, each ending in its row score,
                // and then the column scores joined by spaces.
                var mine = end.Substring(end.IndexOf("Your score:")).Split('\n').Skip(1).Take(6).ToArray();
                for (int row = 0; row < 5; row++)
                    Assert.EndsWith(" " + game.MyTable.RowScores[row], mine[row]);
                Assert.Equal(string.Join(" ", game.MyTable.ColumnScores), mine[5]);
                // No turns down the offer of a new game.
                app.Choose("No");
            }
        }

        /// <summary>
        /// Sends the invitation straight to the server and returns the highest game id in the
        /// returned list, which callers use as the new invitation.
        /// </summary>
        static int Invite(int inviter, int invited, enumPokerSquaresGameType type = enumPokerSquaresGameType.Classic) =>
            AppSession.Post<DroMyGames>(UrlPokerSquares.InviteUser, new DtoInviteUser { InviterId = inviter, InvitedId = invited, GameType = type }).Games.Max(g => g.Id);

        /// <summary>
        /// Accepts or declines an invitation through the server on the invited user's behalf.
        /// </summary>
        static void Answer(int invitation, int user, bool accept) =>
            AppSession.Post<DroMyGames>(UrlPokerSquares.InvitationResponse, new DtoInvitationResponse { InvitationId = invitation, UserId = user, Accept = accept });

        [Fact]
        public void MyGames_ListsEachSectionWithItsGames_AndRefreshes()
        {
            var me = AppSession.NewUser();
            var inviter = AppSession.NewUser("inviter");
            var other = AppSession.NewUser("other");
            using (var app = AppSession.LoggedIn(me.Name))
            {
                Assert.Contains("Welcome", app.WaitFor("Tap New game to start a game."));
                // Each server call below fills one MyGames section: an invitation to me, a Battle
                // game that other accepted, a bot game, a finished bot game and a Battle request.
                Invite(inviter.Id, me.Id);
                Answer(Invite(me.Id, other.Id, enumPokerSquaresGameType.Battle), other.Id, true);
                AppSession.Post<DroMyGames>(UrlPokerSquares.InviteBot, new DtoInviteUser { InviterId = me.Id, GameType = enumPokerSquaresGameType.Classic });
                AppSession.FinishedBotGame(me.Id);
                // DrainWaiting runs just before the Battle request, which the screen is later
                // expected to list under Waiting for opponent.
                AppSession.DrainWaiting(enumPokerSquaresGameType.Battle);
                AppSession.Post<DroMyGames>(UrlPokerSquares.NewGameRequest, new DtoNewGame { UserId = me.Id, GameType = enumPokerSquaresGameType.Battle });

                // The app shows changes made on the server only after refresh is tapped.
                app.Tap("refresh.png");
                var screen = app.WaitFor("Completed games");
                var sections = new[] { "Your turn", "Opponent's turn", "Invitations", "Waiting for opponent", "Completed games" };
                // Sorting the headings by their position on the screen must leave the expected
                // order. A missing heading has position -1 and would sort first, which breaks the
                // order.
                Assert.Equal(sections, sections.OrderBy(x => screen.IndexOf(x + "\n")));
                // A bot game shows the bot's last placed card, an age of 0h and the game type.
                Assert.Matches(@"Your turn\n\[\d+\] UnknownUser.png \| Game with Bot \| Bot placed the \w+ of \w+ \| 0h \| Classic", screen);
                Assert.Matches($@"Invitations\n\[\d+\] UnknownUser.png \| {inviter.Name} invites you \| 0h \| Classic", screen);
                Assert.Matches($@"Opponent's turn\n\[\d+\] UnknownUser.png \| Game with {other.Name} \| Game started \| 0h \| Battle", screen);
                Assert.Contains("Waiting for opponent...", screen);
                Assert.Matches(@"Completed games\n\[\d+\] UnknownUser.png \| Game with Bot \| (.* won|draw)!", screen);
            }
        }

        static void NewGame(AppSession app, string type, string how)
        {
            app.Tap("IconNew.png");
            app.Choose(type);
            app.Choose(how);
        }

        [Fact]
        public void NewGame_ARandomOpponentStartsTheGameForBoth()
        {
            // The Classic waiting list is drained so that the two requests below can meet each
            // other.
            AppSession.DrainWaiting(enumPokerSquaresGameType.Classic);
            var first = AppSession.NewUser("first");
            var second = AppSession.NewUser("second");
            using (var app = AppSession.LoggedIn(first.Name))
            {
                NewGame(app, "Classic", "Random opponent");
                Assert.Contains("Waiting for opponent...", app.WaitFor("Waiting for opponent..."));
            }
            using (var app = AppSession.LoggedIn(second.Name))
            {
                NewGame(app, "Classic", "Random opponent");
                // For the second user the new game starts on the opponent's turn, and below the
                // first user sees the same game as their turn.
                Assert.Matches($@"Opponent's turn\n\[\d+\] UnknownUser.png \| Game with {first.Name} \| Game started", app.WaitFor("Game with " + first.Name));
            }
            using (var app = AppSession.LoggedIn(first.Name))
                Assert.Matches($@"Your turn\n\[\d+\] UnknownUser.png \| Game with {second.Name} \| Game started", app.WaitFor("Game with " + second.Name));
        }

        [Fact]
        public void NewGame_WithASearchedUserOrByEmail()
        {
            var me = AppSession.NewUser();
            var friend = AppSession.NewUser("friend");
            using (var app = AppSession.LoggedIn(me.Name))
            {
                NewGame(app, "Battle", "Search user");
                app.WaitFor("== InviteSearchPage ==");
                // Backing out of the search page once checks that New game still works on the
                // second try.
                app.Do("back");
                NewGame(app, "Battle", "Search user");
                app.WaitFor("== InviteSearchPage ==");
                app.Type("Username", "fr");
                // Two letters do not bring up the friend, while the first nine characters of the
                // name do.
                Assert.DoesNotContain(friend.Name, app.Screen());
                app.Type("Username", friend.Name.Substring(0, 9));
                app.WaitFor(friend.Name);
                app.Tap(friend.Name);
                app.Choose("Yes");
                // Confirming returns to MyGames with an alert naming the invited user.
                Assert.Contains($"ALERT: Invitation {friend.Name} is invited", app.WaitFor("== MyGames =="));
                app.Choose("OK");
                Assert.Contains($"You invited {friend.Name}", app.WaitFor("Invitations"));

                NewGame(app, "Classic", "Invite by e-mail");
                app.WaitFor("== InviteByEmailPage ==");
                app.Do("back");
                NewGame(app, "Classic", "Invite by e-mail");
                app.WaitFor("== InviteByEmailPage ==");
                app.Type("E-mail", "nobody@mail");
                app.Tap("<Send invitation>");
                // An address the page counts as invalid is refused, and the alert shows at once.
                Assert.Contains("Invalid e-mail address", app.Screen());
                app.Choose("OK");
                app.Type("E-mail", "nobody@mail.example");
                app.Tap("<Send invitation>");
                // An address without an account gets the invitation by mail.
                Assert.Contains("An invitation went to nobody@mail.example by mail", app.WaitFor("ALERT"));
                app.Choose("OK");
                NewGame(app, "Classic", "Invite by e-mail");
                app.WaitFor("== InviteByEmailPage ==");
                // The friend's own address becomes an invitation in the app, which is checked on
                // the server at the end.
                app.Type("E-mail", friend.Name + "@mail.example");
                app.Tap("<Send invitation>");
                app.Choose("OK");

                // While sending, back only cancels the request.
                NewGame(app, "Classic", "Invite by e-mail");
                app.Type("E-mail", "nobody@mail.example");
                // The screen after back must still be the e-mail page.
                Assert.Contains("== InviteByEmailPage ==", app.BackDuringRequest("<Send invitation>"));
            }
            var games = AppSession.Post<DroMyGames>(UrlPokerSquares.MyGames, new DtoMyGames { UserId = friend.Id }).Games;
            // The friend has exactly the Battle invitation from the search and the Classic one
            // from the e-mail, in that order, and it is the friend's move on both.
            Assert.Equal(new[] { enumPokerSquaresGameType.Battle, enumPokerSquaresGameType.Classic }, games.Select(g => g.GameType));
            Assert.All(games, g => Assert.Equal((GameStatus.Invitations, Player.You), (g.GameStatus, g.PlayerTurn)));
        }

        [Fact]
        public void Invitations_AcceptDeclineAndRemove()
        {
            var me = AppSession.NewUser();
            var accepted = AppSession.NewUser("accepted");
            var declined = AppSession.NewUser("declined");
            var removed = AppSession.NewUser("removed");
            // Two invitations come to me and one goes from me, so accept, decline and remove each
            // have their own row.
            Invite(accepted.Id, me.Id);
            Invite(declined.Id, me.Id);
            Invite(me.Id, removed.Id);
            using (var app = AppSession.LoggedIn(me.Name))
            {
                app.WaitFor("Invitations");
                app.Tap(accepted.Name);
                app.Choose("Accept");
                // Accepting moves the game under Your turn.
                Assert.Matches($@"Your turn\n\[\d+\] UnknownUser.png \| Game with {accepted.Name}", app.WaitFor("Your turn\n"));
                app.Tap(declined.Name);
                app.Choose("Decline");
                app.Tap(removed.Name);
                app.Choose("Remove");
                var screen = app.WaitFor("== MyGames ==");
                Assert.DoesNotContain(declined.Name, screen);
                Assert.DoesNotContain(removed.Name, screen);
            }
            // GetGame for the accepted user finds the game that has now started.
            Assert.Equal(GameStatus.GameStarted, AppSession.GetGame(accepted.Id).GameStatus);
            // Removing the sent invitation leaves the invited user with no games.
            Assert.Empty(AppSession.Post<DroMyGames>(UrlPokerSquares.MyGames, new DtoMyGames { UserId = removed.Id }).Games);
        }

        [Fact]
        public void BattleMove_ChooseOneOfTheDealtCardsThenPlaceIt()
        {
            var user = AppSession.NewUser();
            using (var app = AppSession.LoggedIn(user.Name))
            {
                NewBotGame(app, "Battle");
                var screen = OpenGame(app, "Game with Bot");
                // A Battle turn deals three cards, which are read from the server and expected on
                // the screen in the same order.
                var dealt = AppSession.GetGame(user.Id).NextCards.Select(c => c.Code).ToList();
                Assert.Equal(3, dealt.Count);
                Assert.Matches($@"\[\d+\] Size\d+_{dealt[0]}\.png\n\[\d+\] Size\d+_{dealt[1]}\.png\n\[\d+\] Size\d+_{dealt[2]}\.png\nYour turn!", screen);
                Screen(app);
                // The middle card is chosen, so the placed card must be dealt[1] and not the first
                // one dealt.
                app.Tap($"_{dealt[1]}.png");
                int cell = EmptyCell(app);
                app.Do("tap " + cell);
                app.Do("tap " + cell);
                app.WaitFor("Bots turn!");
                // The one filled cell of the table must hold the chosen card.
                Assert.Equal(dealt[1], AppSession.GetGame(user.Id).MyTable.Table.Single(c => c != null).Code);
            }
        }

        [Fact]
        public void GameMenu_InviteTheOpponentToANewGameAndResign()
        {
            var me = AppSession.NewUser();
            var other = AppSession.NewUser("other");
            // The invitation is accepted on the server, so the game is already running when the
            // app opens.
            Answer(Invite(other.Id, me.Id), me.Id, true);
            using (var app = AppSession.LoggedIn(me.Name))
            {
                OpenGame(app, "Game with " + other.Name);
                Screen(app);
                app.Tap("menu.png");
                // Inviting from the game menu sends a new invitation, which the opponent sees
                // later.
                app.Choose($"Invite {other.Name} to a new game");
                app.Choose("Yes");
                app.Tap("menu.png");
                app.Choose("Resign from game");
                app.Choose("Yes");
                app.WaitFor("ALERT: You resigned from the game");
                app.Choose("OK");
                Assert.Matches($@"Completed games\n\[\d+\] UnknownUser.png \| Game with {other.Name} \| You resigned!", app.WaitFor("You resigned!"));
            }
            using (var app = AppSession.LoggedIn(other.Name))
            {
                // The opponent sees the resignation under Completed games, next to the new
                // invitation.
                Assert.Matches($@"Completed games\n\[\d+\] UnknownUser.png \| Game with {me.Name} \| {me.Name} resigned!", app.WaitFor("resigned!"));
                Assert.Contains($"{me.Name} invites you", app.Screen());
            }
        }

        [Fact]
        public void ZoomRotateAndBack()
        {
            var user = AppSession.NewUser();
            using (var app = AppSession.LoggedIn(user.Name))
            {
                NewBotGame(app, "Classic");
                // The Size number in the card image names is read before and after zoom, and it
                // must change.
                var before = Regex.Match(OpenGame(app, "Game with Bot"), @"Size(\d+)_").Groups[1].Value;
                Screen(app);
                app.Tap("zoom.png");
                var after = Regex.Match(app.Screen(), @"Size(\d+)_").Groups[1].Value;
                Assert.NotEqual(before, after);

                var landscape = app.Do("rotate");
                Assert.Contains("== GamePage (landscape) ==", landscape);
                Assert.DoesNotContain("zoom.png", landscape);
                Assert.True(landscape.IndexOf("Bot score:") < landscape.IndexOf("Your score:"));
                // In landscape, ten lines must each hold five card images followed by a number.
                Assert.Equal(10, Regex.Matches(landscape, @"^(.*Size\d+_\w+\.png){5} \d+$", RegexOptions.Multiline).Count);
                app.Do("rotate");

                app.Do("back");
                app.WaitFor("== MyGames ==");
                // Returning to MyGames must list the bot game again.
                Assert.Contains("Game with Bot", app.WaitFor("Game with Bot"));
                // The closed game page no longer reloads when the app resumes.
                Assert.DoesNotContain(app.Phone.Invoke(() => Globals.App.OnResumeEvent.GetInvocationList()), handler => handler.Target is GamePage);
            }
        }

        [Fact]
        public void Notifications_InFocusReloadQuietly_AndAnOpenedPushOpensItsGame()
        {
            var user = AppSession.NewUser();
            var inviter = AppSession.NewUser("inviter");
            // Console output is captured so the vibrate and sound lines can be checked, and the
            // finally block puts the old writer back even when an assertion fails.
            var console = Console.Out;
            var output = new StringWriter();
            try
            {
                using (var app = AppSession.LoggedIn(user.Name))
                {
                    NewBotGame(app, "Classic");
                    var gameId = AppSession.GetGame(user.Id).Id;
                    Console.SetOut(output);

                    Invite(inviter.Id, user.Id);
                    // gameId + 1 is used as the id of the invitation created on the line before.
                    app.Do($"notify GameInvitation {gameId + 1} You are invited");
                    Assert.Contains($"{inviter.Name} invites you", app.WaitFor("Invitations"));
                    Assert.Contains("(vibrates", output.ToString());
                    Assert.Contains("(notification sound)", output.ToString());
                    // With the app in focus the list reloads, and the notification is shown with
                    // an open action.
                    Assert.Contains("NOTIFICATION: Poker Squares: You are invited (open)", app.Screen());
                    app.Do("open");

                    OpenGame(app, "Game with Bot");
                    int cell = EmptyCell(app);
                    app.Do("tap " + cell);
                    app.Do("tap " + cell);
                    app.WaitFor("Bots turn!");
                    // With the game page open, an update for that game reloads it and shows no
                    // notification.
                    app.Do($"notify GameUpdate {gameId} Your turn");
                    app.WaitFor("Your turn!");
                    Assert.DoesNotContain("NOTIFICATION", app.Screen());

                    app.Do("back");
                    app.WaitFor("== MyGames ==");
                    // Sleep puts the app in the background, so the next notification waits to be
                    // opened.
                    app.Do("sleep");
                    app.Do($"notify GameUpdate {gameId} Your turn");
                    Assert.Contains("NOTIFICATION: Poker Squares: Your turn (open)", app.Screen());
                    app.Do("open");
                    // Opening the notification goes straight to the page of its game.
                    app.WaitFor("== GamePage ==");
                    Assert.Contains("Game with Bot", app.WaitFor("Your score:"));
                }
            }
            finally
            {
                Console.SetOut(console);
            }
        }
    }
}
