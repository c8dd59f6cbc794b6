/*
 * American point values as const ints, rising with hand rank from 2 for one pair to 100 for a
 * royal flush; GetScore uses them under American rules.
 */
namespace com.LanlaTor.PokerSquares.Shared.Classes
{
    public class PokerSquaresScoresAmerican
    {
        public const int OnePair = 2;
        public const int TwoPairs = 5;
        public const int ThreeOfaKind = 10;
        public const int Straight = 15;
        public const int Flush = 20;
        public const int Fullhouse = 25;
        public const int FourOfaKind = 50;
        public const int StraightFlush = 75;
        public const int RoyalFlush = 100;

        public PokerSquaresScoresAmerican()
        {
        }
    }
}
