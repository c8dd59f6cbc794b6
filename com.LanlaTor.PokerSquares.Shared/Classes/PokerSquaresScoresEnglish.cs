/*
 * English point values read by GetScore; out of rank order, a straight (12) outscores both a flush
 * (5) and a full house (10).
 */
namespace com.LanlaTor.PokerSquares.Shared.Classes
{
    public class PokerSquaresScoresEnglish
    {
        public const int OnePair = 1;
        public const int TwoPairs = 3;
        public const int ThreeOfaKind = 6;
        public const int Straight = 12;
        public const int Flush = 5;
        public const int Fullhouse = 10;
        public const int FourOfaKind = 16;
        public const int StraightFlush = 30;
        public const int RoyalFlush = 31;
    }
}
