/*
 * Rule tests for the card game: hand ranking and scoring under the American and English tables,
 * scoring a whole 5x5 table, sending a table through JSON, reading card codes and dealing from a
 * deck. A card code is a suit letter followed by a number from 1 (ace) to 13. The Cards helper
 * splits a space-separated list into an array in which "-" stays as a null empty slot. The shared
 * table fixture builds one row and one column that share the corner cell, so one card counts in
 * two hands.
 */
using System;
using System.Linq;
using com.LanlaTor.PokerSquares.Shared.Classes;
using Newtonsoft.Json;
using Xunit;

namespace PokerSquares.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Empty slots stay in place as null, so a partly filled hand keeps five positions, as a
        /// table row does.
        /// </summary>
        static Card[] Cards(string codes) =>
            codes.Split(' ').Select(c => c == "-" ? null : new Card(c)).ToArray();

        /// <summary>
        /// Each case gives the cards, the best hand and its American and English scores. The ace
        /// counts low in A-2-3-4-5 and high in 10-J-Q-K-A, but a run that wraps past the king,
        /// J-Q-K-A-2, scores nothing. A hand with empty slots cannot make a straight or a flush,
        /// but a pair still counts with gaps between its cards.
        /// </summary>
        [Theory]
        [InlineData("H1 H10 H11 H12 H13", enumPokerHand.RoyalFlush, 100, 31)]
        [InlineData("S5 S6 S7 S8 S9", enumPokerHand.StraightFlush, 75, 30)]
        [InlineData("C7 D7 H7 S7 C2", enumPokerHand.FourOfaKind, 50, 16)]
        [InlineData("C13 D13 H13 S4 C4", enumPokerHand.Fullhouse, 25, 10)]
        [InlineData("D2 D5 D9 D11 D13", enumPokerHand.Flush, 20, 5)]
        [InlineData("C1 D2 H3 S4 C5", enumPokerHand.Straight, 15, 12)]
        [InlineData("C1 D10 H11 S12 C13", enumPokerHand.Straight, 15, 12)]
        [InlineData("C3 D3 H3 S8 C9", enumPokerHand.ThreeOfaKind, 10, 6)]
        [InlineData("C3 D3 H8 S8 C9", enumPokerHand.TwoPairs, 5, 3)]
        [InlineData("C3 D3 H8 S10 C9", enumPokerHand.OnePair, 2, 1)]
        [InlineData("C3 D5 H8 S10 C12", enumPokerHand.Nothing, 0, 0)]
        [InlineData("C11 D12 H13 S1 C2", enumPokerHand.Nothing, 0, 0)]
        [InlineData("C1 D2 H3 S4 -", enumPokerHand.Nothing, 0, 0)]
        [InlineData("H2 H4 H6 H8 -", enumPokerHand.Nothing, 0, 0)]
        [InlineData("C3 - D3 - -", enumPokerHand.OnePair, 2, 1)]
        public void PokerHand_BestHandAndScoreUnderBothRules(string codes, enumPokerHand best, int american, int english)
        {
            // BestHand is checked only under American rules; in these cases the English rules
            // change only the score.
            Assert.Equal(best, new PokerHand(Cards(codes), Rules.American).BestHand());
            Assert.Equal(american, new PokerHand(Cards(codes), Rules.American).Score());
            Assert.Equal(english, new PokerHand(Cards(codes), Rules.English).Score());
        }

        static PokerSquaresTable TableWithRoyalRowAndFourAces(Rules rules)
        {
            // Row 0 holds a royal flush in hearts. Column 0 starts with that row's ace of hearts
            // and adds three more aces and a two, giving four of a kind.
            var table = new PokerSquaresTable(rules);
            var row = Cards("H1 H10 H11 H12 H13");
            for (int x = 0; x < 5; x++)
                table.PutAt(x, 0, row[x]);
            // PutAt takes x (column) first and then y (row), so this loop fills column 0 from y =
            // 1 downward.
            var column = Cards("C1 D1 S1 C2");
            for (int y = 1; y < 5; y++)
                table.PutAt(0, y, column[y - 1]);
            return table;
        }

        [Fact]
        public void Table_ScoreFillsRowAndColumnScores()
        {
            var table = TableWithRoyalRowAndFourAces(Rules.American);
            // American scoring: royal flush 100 plus four of a kind 50 gives 150. Every other row
            // and column is incomplete and scores 0.
            Assert.Equal(150, table.Score());
            Assert.Equal(new[] { 100, 0, 0, 0, 0 }, table.RowScores);
            Assert.Equal(new[] { 50, 0, 0, 0, 0 }, table.ColumnScores);
            // English scoring: the same two hands score 31 and 16, giving 47.
            Assert.Equal(47, TableWithRoyalRowAndFourAces(Rules.English).Score());
            // The corner cell lies in both hands and reports the royal flush, the better of the
            // two. Cell (1, 3) is empty, and its row and column score nothing.
            Assert.Equal(enumPokerHand.RoyalFlush, table.BestHandAt(0, 0));
            Assert.Equal(enumPokerHand.FourOfaKind, table.BestHandAt(0, 2));
            Assert.Equal(enumPokerHand.Nothing, table.BestHandAt(1, 3));
            // Only 9 of the 25 cells are filled.
            Assert.False(table.TableFull);
        }

        [Fact]
        public void Table_TravelsAsJsonWithItsCardsAndRules()
        {
            var table = TableWithRoyalRowAndFourAces(Rules.English);
            // The Newtonsoft round trip must keep the cards at their positions and keep the
            // English rules; the score of 47 rather than 150 confirms the rules.
            var copy = JsonConvert.DeserializeObject<PokerSquaresTable>(JsonConvert.SerializeObject(table));
            Assert.Equal("H12", copy.GetAt(3, 0).Code);
            Assert.Equal("S1", copy.GetAt(0, 3).Code);
            // Cell (1, 1) was never filled, so CardAt reports no card there.
            Assert.False(copy.CardAt(1, 1));
            Assert.Equal(47, copy.Score());
        }

        [Fact]
        public void Card_ReadsSuitValueAndName()
        {
            var king = new Card("S13");
            Assert.Equal(CardColor.Spades, king.Color);
            Assert.Equal("King of Spades", king.Name);
            // Value2 is null for a king and 14 for an ace, which is the ace's high value.
            Assert.Null(king.Value2);
            var ace = new Card("D1");
            Assert.Equal(14, ace.Value2);
            Assert.Equal("Ace of Diamonds", ace.Name);
            // A null code gives an empty Code instead of an exception, while a non-numeric value
            // part throws FormatException.
            Assert.Equal("", new Card(null).Code);
            Assert.Throws<FormatException>(() => new Card("HA"));
        }

        [Fact]
        public void Deck_DealsEachCardOnceAndRemovesByCode()
        {
            // An unshuffled deck deals in a fixed order that starts with C1.
            var deck = new Deck(false);
            Assert.Equal(52, deck.PeekCardList.Select(c => c.Code).Distinct().Count());
            Assert.Equal("C1", deck.NextCard().Code);
            // RemoveCard returns the removed card, and null for a code no longer in the deck. With
            // the dealt C1 this leaves 50 cards, so dealing also takes the card out of the list.
            Assert.Equal("C2", deck.RemoveCard("C2").Code);
            Assert.Null(deck.RemoveCard("C2"));
            Assert.Equal(50, deck.PeekCardList.Count);
            // NextCard returns null once the deck is empty, and CurrentCard is then null as well.
            while (deck.NextCard() != null) { }
            Assert.Null(deck.CurrentCard);

            // A shuffled deck holds the same 52 codes; sorting both lists makes the comparison
            // ignore order.
            var mixed = new Deck(true);
            Assert.Equal(new Deck(false).PeekCardList.Select(c => c.Code).OrderBy(c => c),
                         mixed.PeekCardList.Select(c => c.Code).OrderBy(c => c));
        }
    }
}
