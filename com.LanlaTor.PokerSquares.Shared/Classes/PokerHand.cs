/*
 * Classifies a set of cards into a poker hand and turns it into points under the chosen rule set.
 * Each private detector computes its answer once and stores it in the matching nullable Has
 * property, and later calls return that stored value. RoyalFlush and StraightFlush build on Flush
 * and Straight. BestHand and Score test detectors from strongest to weakest and stop at the first
 * match, and GetScore maps a hand to the American or English point table. Null entries in Cards
 * are filtered out before grouping or sorting.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace com.LanlaTor.PokerSquares.Shared.Classes
{
    /// <summary>
    /// Hand categories from weakest to strongest; BestHand returns Nothing when no detector
    /// matches.
    /// </summary>
    public enum enumPokerHand
    {
        Nothing,
        OnePair,
        TwoPairs,
        ThreeOfaKind,
        Straight,
        Flush,
        Fullhouse,
        FourOfaKind,
        StraightFlush,
        RoyalFlush
    }

    [DataContract()]
    public class PokerHand
    {
        /// <summary>
        /// Entries may be null and detectors skip them, so fewer than five real cards can still
        /// make pairs, trips or four of a kind, but never a straight or flush.
        /// </summary>
        public Card[] Cards;
        /// <summary>
        /// Chooses the point table in GetScore; only American and English give non-zero scores.
        /// </summary>
        private Rules rules;

        /// <summary>
        /// Cache properties: null means not yet evaluated. A stored result is never cleared, so
        /// changing Cards afterwards leaves stale answers, and setting one from outside overrides
        /// detection.
        /// </summary>
        public bool? HasRoyalFlush
        {
            get;
            set;
        }

        public bool? HasStraightFlush
        {
            get;
            set;
        }

        public bool? HasFlush
        {
            get;
            set;
        }

        public bool? HasStraight
        {
            get;
            set;
        }

        public bool? HasFullHouse
        {
            get;
            set;
        }

        public bool? HasFourOfaKind
        {
            get;
            set;
        }

        // Properties for the individual pokerhands
        public bool? HasThreeOfaKind
        {
            get;
            set;
        }

        public bool? HasTwoPairs
        {
            get;
            set;
        }

        public bool? HasOnePair
        {
            get;
            set;
        }

        /// <summary>
        /// The array reference is stored, not copied, so later edits to it reach only detectors
        /// that have not cached yet.
        /// </summary>
        public PokerHand(Card[] cards, Rules rules)
        {
            this.Cards = cards;
            this.rules = rules;
        }

        /// <summary>
        /// Weaker detectors also match stronger hands, so order matters: for 7,7,7,K,K, FullHouse,
        /// ThreeOfaKind and OnePair are all true, and checking FullHouse first is what yields
        /// Fullhouse.
        /// </summary>
        public enumPokerHand BestHand()
        {
            if (RoyalFlush())
            {
                return enumPokerHand.RoyalFlush;
            }
            if (StraightFlush())
            {
                return enumPokerHand.StraightFlush;
            }
            if (FourOfaKind())
            {
                return enumPokerHand.FourOfaKind;
            }
            if (FullHouse())
            {
                return enumPokerHand.Fullhouse;
            }
            if (Flush())
            {
                return enumPokerHand.Flush;
            }
            if (Straight())
            {
                return enumPokerHand.Straight;
            }
            if (ThreeOfaKind())
            {
                return enumPokerHand.ThreeOfaKind;
            }
            if (TwoPairs())
            {
                return enumPokerHand.TwoPairs;
            }
            if (OnePair())
            {
                return enumPokerHand.OnePair;
            }
            return enumPokerHand.Nothing;
        }

        /// <summary>
        /// Uses the same ladder as BestHand, so the result equals GetScore(BestHand()); no match
        /// scores 0.
        /// </summary>
        public int Score()
        {
            if (RoyalFlush())
            {
                return GetScore(enumPokerHand.RoyalFlush);
            }
            if (StraightFlush())
            {
                return GetScore(enumPokerHand.StraightFlush);
            }
            if (FourOfaKind())
            {
                return GetScore(enumPokerHand.FourOfaKind);
            }
            if (FullHouse())
            {
                return GetScore(enumPokerHand.Fullhouse);
            }
            if (Flush())
            {
                return GetScore(enumPokerHand.Flush);
            }
            if (Straight())
            {
                return GetScore(enumPokerHand.Straight);
            }
            if (ThreeOfaKind())
            {
                return GetScore(enumPokerHand.ThreeOfaKind);
            }
            if (TwoPairs())
            {
                return GetScore(enumPokerHand.TwoPairs);
            }
            if (OnePair())
            {
                return GetScore(enumPokerHand.OnePair);
            }
            return 0;
        }

        #region "Individual PokerHand determination"

        /// <summary>
        /// Needs a flush and a straight plus an ace (Value 1) and a king (Value 13); a 9-to-K
        /// straight flush is therefore not royal. The early false returns skip caching here, but
        /// Flush and Straight cache their own results.
        /// </summary>
        private bool RoyalFlush()
        {
            if (this.HasRoyalFlush.HasValue)
                return this.HasRoyalFlush.Value;

            if (!Flush())
                return false;
            if (!Straight())
                return false;

            this.HasRoyalFlush = Cards.Any(x => x.Value == 1) && Cards.Any(x => x.Value == 13);
            return this.HasRoyalFlush.Value;
        }

        /// <summary>
        /// Any straight that is also a flush; BestHand checks RoyalFlush first, so 10-to-ace runs
        /// are reported as royal.
        /// </summary>
        private bool StraightFlush()
        {
            if (this.HasStraightFlush.HasValue)
                return this.HasStraightFlush.Value;

            if (!Flush())
                return false;
            if (!Straight())
                return false;
            this.HasStraightFlush = true;
            return this.HasStraightFlush.Value;
        }

        /// <summary>
        /// True only when five non-null cards share one Color.
        /// </summary>
        private bool Flush()
        {
            if (this.HasFlush.HasValue)
                return this.HasFlush.Value;

            this.HasFlush = Cards.Where(x => x != null).GroupBy(x => x.Color).Select(g => new { Key = g.Key, Count = g.Count() }).Any(x => x.Count == 5);
            return this.HasFlush.Value;
        }

        private bool Straight()
        {
            if (this.HasStraight.HasValue)
                return this.HasStraight.Value;

            int i;
            bool found;

            //First we need to sort the cards by number
            var list = Cards.Where(x => x != null).OrderBy(o => o.Value).ToList();
            // Fewer than five real cards can never form a straight, and this false is cached.
            if (list.Count() < 5) {
                this.HasStraight = false;
                return this.HasStraight.Value;
            }
            found = true;
            // Only the first five sorted cards are compared, each exactly one above the lowest
            // plus its offset: 4,5,6,7,8 passes, while 4,4,5,6,7 fails at i=1.
            for (i = 0; i < 5; i++)
                if (list[0].Value + i != list[i].Value)
                {
                    found = false;
                    break;
                }
            // A low run A,2,3,4,5 already succeeds here, because the ace sorts first with Value 1.
            if (found)
            {
                this.HasStraight = true;
                return this.HasStraight.Value;
            }
            // Now you can also have a straight with ace high (10 - Ace), so this needs to be checked as well
            // Check if the lowest value card is an ace
            if (list[0].Value == 1)
            {
                // Move the ace to the last position
                list.Add(list[0]);
                // Add then RemoveAt rotates the ace to the end, so A,10,J,Q,K is checked as
                // 10,J,Q,K,A.
                list.RemoveAt(0);
                found = true;
                // A card may match on Value or Value2. For 10,J,Q,K,A the ace's Value 1 is not 14,
                // so the run passes only if that ace's Value2 is 14.
                for (i = 0; i < 5; i++)
                    if (list[0].Value + i != list[i].Value && list[0].Value + i != list[i].Value2)
                    {
                        found = false;
                        break;
                    }
                this.HasStraight = found;
                return this.HasStraight.Value;
            }
            // The lowest card is not an ace, so no other arrangement can form a straight.
            this.HasStraight = false;
            return this.HasStraight.Value;
        }

        /// <summary>
        /// Needs a value group of exactly four cards.
        /// </summary>
        private bool FourOfaKind()
        {
            if (this.HasFourOfaKind.HasValue)
                return this.HasFourOfaKind.Value;

            this.HasFourOfaKind = Cards.Where(x => x != null).GroupBy(x => x.Value).Select(g => new { Key = g.Key, Count = g.Count() }).Any(x => x.Count == 4);
            return this.HasFourOfaKind.Value;
        }

        /// <summary>
        /// Needs a count of exactly 3, so it is true inside a full house and false for four of a
        /// kind; BestHand's order resolves the overlap.
        /// </summary>
        private bool ThreeOfaKind()
        {
            if (this.HasThreeOfaKind.HasValue)
                return this.HasThreeOfaKind.Value;

            this.HasThreeOfaKind = Cards.Where(x => x != null).GroupBy(x => x.Value).Select(g => new { Key = g.Key, Count = g.Count() }).Any(x => x.Count == 3);
            return this.HasThreeOfaKind.Value;
        }

        /// <summary>
        /// Needs one value group of exactly three and another of exactly two. The groups are listed
        /// once so both checks reuse them.
        /// </summary>
        private bool FullHouse()
        {
            if (this.HasFullHouse.HasValue)
                return this.HasFullHouse.Value;

            var groups = Cards.Where(x => x != null).GroupBy(x => x.Value).Select(g => new { Key = g.Key, Count = g.Count() }).ToList();

            this.HasFullHouse = groups.Any(x => x.Count == 3) && groups.Any(x => x.Count == 2);
            return this.HasFullHouse.Value;
        }

        /// <summary>
        /// Needs exactly two groups of size two; 5,5,9,9,K is true, while a full house has only one
        /// such group.
        /// </summary>
        private bool TwoPairs()
        {
            if (this.HasTwoPairs.HasValue)
                return this.HasTwoPairs.Value;

            this.HasTwoPairs = Cards.Where(x => x != null).GroupBy(x => x.Value).Select(g => new { Key = g.Key, Count = g.Count() }).Count(x => x.Count == 2) == 2;
            return this.HasTwoPairs.Value;
        }

        /// <summary>
        /// Also true for two pairs and full houses, which BestHand tests earlier.
        /// </summary>
        private bool OnePair()
        {
            if (this.HasOnePair.HasValue)
                return this.HasOnePair.Value;

            this.HasOnePair = Cards.Where(x => x != null).GroupBy(x => x.Value).Select(g => new { Key = g.Key, Count = g.Count() }).Any(x => x.Count == 2);
            return this.HasOnePair.Value;
        }
        #endregion
        #region "Scoring per PokerHand"

        /// <summary>
        /// Nothing, and any rules value other than American or English (such as enableCrissCross),
        /// falls through to 0. Example: Flush gives 20 under American and 5 under English.
        /// </summary>
        public int GetScore(enumPokerHand hand)
        {
            switch (hand)
            {
                case enumPokerHand.Flush:
                    if (rules == Rules.American)
                        return PokerSquaresScoresAmerican.Flush;
                    else if (rules == Rules.English)
                        return PokerSquaresScoresEnglish.Flush;
                    break;

                case enumPokerHand.FourOfaKind:
                    if (rules == Rules.American)
                        return PokerSquaresScoresAmerican.FourOfaKind;
                    else if (rules == Rules.English)
                        return PokerSquaresScoresEnglish.FourOfaKind;
                    break;

                case enumPokerHand.Fullhouse:
                    if (rules == Rules.American)
                        return PokerSquaresScoresAmerican.Fullhouse;
                    else if (rules == Rules.English)
                        return PokerSquaresScoresEnglish.Fullhouse;
                    break;

                case enumPokerHand.OnePair:
                    if (rules == Rules.American)
                        return PokerSquaresScoresAmerican.OnePair;
                    else if (rules == Rules.English)
                        return PokerSquaresScoresEnglish.OnePair;
                    break;

                case enumPokerHand.RoyalFlush:
                    if (rules == Rules.American)
                        return PokerSquaresScoresAmerican.RoyalFlush;
                    else if (rules == Rules.English)
                        return PokerSquaresScoresEnglish.RoyalFlush;
                    break;

                case enumPokerHand.Straight:
                    if (rules == Rules.American)
                        return PokerSquaresScoresAmerican.Straight;
                    else if (rules == Rules.English)
                        return PokerSquaresScoresEnglish.Straight;
                    break;

                case enumPokerHand.StraightFlush:
                    if (rules == Rules.American)
                        return PokerSquaresScoresAmerican.StraightFlush;
                    else if (rules == Rules.English)
                        return PokerSquaresScoresEnglish.StraightFlush;
                    break;

                case enumPokerHand.ThreeOfaKind:
                    if (rules == Rules.American)
                        return PokerSquaresScoresAmerican.ThreeOfaKind;
                    else if (rules == Rules.English)
                        return PokerSquaresScoresEnglish.ThreeOfaKind;
                    break;

                case enumPokerHand.TwoPairs:
                    if (rules == Rules.American)
                        return PokerSquaresScoresAmerican.TwoPairs;
                    else if (rules == Rules.English)
                        return PokerSquaresScoresEnglish.TwoPairs;
                    break;
            }
            return 0;
        }
        #endregion
    }
}
