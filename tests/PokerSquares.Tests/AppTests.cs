using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PokerSquares.Tests
{
    /// <summary>The app as the head starts it, on the phone stand-in, against the server stand-in.</summary>
    public class AppTests
    {
        [Fact]
        public void Start_ReachesLoginWhichChecksTheConnectionAndOffersItsChoices()
        {
            using (var app = new AppSession())
            {
                var screen = app.WaitFor("<Create new user>");
                Assert.Contains("== Login ==", screen);
                Assert.Contains("<Log in as existing user>", screen);
            }
        }
    }
}
