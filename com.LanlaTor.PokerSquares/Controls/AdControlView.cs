/*
 * Xamarin.Forms view exposing an ad unit id; the OneWayToSource binding sends values set on the
 * control out to the bound source, not the reverse.
 */
using Xamarin.Forms;

namespace com.LanlaTor.PokerSquares.Controls
{
    public class AdControlView : View
    {
        public string AdUnitId
        {
            get { return (string)GetValue(AdUnitIdProperty); }
            set { SetValue(AdUnitIdProperty, value); }
        }

        public static readonly BindableProperty AdUnitIdProperty =
            BindableProperty.Create("AdUnitId", typeof(string), typeof(AdControlView), string.Empty, BindingMode.OneWayToSource);
    }
}
