using System;
using System.IO;
using com.LanlaTor.PokerSquares.Droid;
using FormsPlatform;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PokerSquares.Tests
{
    /// <summary>The app as the head starts it, on the phone stand-in, against the server stand-in.</summary>
    public class AppTests : IDisposable
    {
        readonly Phone m_Phone;

        public AppTests()
        {
            TestServer.Start();
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Settings.dat"));
            m_Phone = new Phone();
            m_Phone.Start(MainActivity.CreateApp);
        }

        public void Dispose() => m_Phone.Quit();

        [Fact]
        public void Start_ReachesLoginWhichChecksTheConnectionAndOffersItsChoices()
        {
            var screen = m_Phone.WaitFor("<Create new user>");
            Assert.Contains("== Login ==", screen);
            Assert.Contains("<Log in as existing user>", screen);
        }
    }
}
