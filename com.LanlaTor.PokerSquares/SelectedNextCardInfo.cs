/*
 * Holds a Xamarin.Forms Image together with a Card, and the Card stays null until a caller assigns
 * one.
 */
using Xamarin.Forms;
using com.LanlaTor.PokerSquares.Shared.Classes;

namespace com.LanlaTor.PokerSquares
{
    public class SelectedNextCardInfo
    {
        public Image Image { get; set; }
        public Card Card { get; set; } = null;
        public SelectedNextCardInfo()
        {
        }
    }
}
