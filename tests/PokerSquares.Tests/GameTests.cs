using System;
using System.Linq;
using System.Text.RegularExpressions;
using com.LanlaTor.PokerSquares.Shared.DTO;
using Xunit;

namespace PokerSquares.Tests
{
    /// <summary>The game jobs, each run from the start.</summary>
    public class GameTests
    {
        /// <summary>Answers the one-time how-to-play hint when it is up.</summary>
        static string Screen(AppSession app)
        {
            var screen = app.Screen();
            return screen.Contains("ALERT: How to play") ? app.Choose("OK") : screen;
        }

        /// <summary>The number of the first empty cell of the player's own table.</summary>
        static int EmptyCell(AppSession app)
        {
            var screen = Screen(app);
            var mine = screen.Substring(screen.IndexOf("Your score:"));
            var match = Regex.Match(mine, @"\[(\d+)\] Size\d+_Emptyslot\.png");
            Assert.True(match.Success, screen);
            return int.Parse(match.Groups[1].Value);
        }

        static string OpenGame(AppSession app, string text)
        {
            app.Tap(text);
            return app.WaitFor("Your score:");
        }

        static void NewBotGame(AppSession app, string type)
        {
            app.Tap("IconNew.png");
            app.Choose(type);
            app.Choose("Play with the bot");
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
                for (int move = 0; move < 25; move++)
                {
                    Assert.Contains("Your turn!", Screen(app));
                    var dealt = Regex.Match(app.Screen(), @"Size\d+_Backside\.png\n\[\d+\] (Size\d+_\w+\.png)").Groups[1].Value;
                    int cell = EmptyCell(app);
                    app.Do("tap " + cell);
                    if (move == 0)
                    {
                        // The preview moves to another empty cell, and the first is empty again.
                        Assert.Contains($"[{cell}] {dealt}", app.Screen());
                        cell = EmptyCell(app);
                        app.Do("tap " + cell);
                        Assert.Contains($"[{cell}] {dealt}", app.Screen());
                        Assert.Equal(cell - 1, EmptyCell(app));
                    }
                    app.Do("tap " + cell);
                    if (move < 24)
                    {
                        app.WaitFor("Bots turn!");
                        app.Tap("refresh.png");
                    }
                }
                var end = app.WaitFor("ALERT: Invite to a new game");
                var game = AppSession.GetGame(user.Id, app.Phone);
                Assert.Equal(GameStatus.Completed, game.GameStatus);
                var result = game.PlayerVinner == Player.You ? "You won!" : game.PlayerVinner == Player.Opponent ? "Bot won!" : "Draw!";
                Assert.Contains(result, end);
                Assert.Contains("Your score: " + game.MyTable.Score(), end);
                Assert.Contains("Bot score: " + game.OpponentTable.Score(), end);
                var mine = end.Substring(end.IndexOf("Your score:")).Split('\n').Skip(1).Take(6).ToArray();
                for (int row = 0; row < 5; row++)
                    Assert.EndsWith(" " + game.MyTable.RowScores[row], mine[row]);
                Assert.Equal(string.Join(" ", game.MyTable.ColumnScores), mine[5]);
                app.Choose("No");
            }
        }
    }
}
