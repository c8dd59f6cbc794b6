using System;
using com.LanlaTor.PokerSquares.Shared.Classes;
using FormsPlatform;
using Xamarin.Forms;

namespace com.LanlaTor.PokerSquares.Droid
{
    /// <summary>
    /// The head's own platform helper: the sound is a printed line, closing ends the program.
    /// </summary>
    public class CrossOsHelper : ICrossOsHelper
    {
        public void PlayNotificationSound()
        {
            Console.WriteLine("(notification sound)");
        }

        public void CloseApplication()
        {
            Phone.Current.Quit();
        }
    }

    /// <summary>
    /// Starts the phone stand-in, creates the app and runs it on the commands read from standard
    /// input.
    /// </summary>
    public static class MainActivity
    {
        public static Application CreateApp()
        {
            DependencyService.Register<ICrossOsHelper, CrossOsHelper>();
            return new App();
        }

        public static void Main()
        {
            var phone = new Phone();
            phone.Start(CreateApp);
            phone.RunConsole(Console.In, Console.Out);
        }
    }
}
