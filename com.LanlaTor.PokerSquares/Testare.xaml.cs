/*
 * A Xamarin.Forms page whose content comes entirely from its XAML, compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace com.LanlaTor.PokerSquares
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Testare : ContentPage
    {
        public Testare()
        {
            // Builds the XAML-defined controls; named elements are null until this runs.
            InitializeComponent();
        }
    }
}
