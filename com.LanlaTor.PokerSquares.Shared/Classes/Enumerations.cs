/*
 * Enumerations for card suits and for the rule set that selects scoring.
 */
namespace com.LanlaTor.PokerSquares.Shared.Classes
{
    public enum CardColor
    {
        Clubs, Diamonds, Hearts, Spades
    }

    public enum Rules
    {
        American, English, enableCrissCross
    }
}
