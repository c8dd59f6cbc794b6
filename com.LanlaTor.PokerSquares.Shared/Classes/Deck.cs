/*
 * Holds the undealt cards as a list, builds the 52-card set in suit order, can shuffle it, and
 * deals from the front. CurrentCard remembers the last card dealt and is serialized along with the
 * remaining list.
 */
using System;
using System.Collections.Generic;

namespace com.LanlaTor.PokerSquares.Shared.Classes
{
    using System.Runtime.Serialization;
    using System.Linq;

    [DataContract]
    public class Deck
    {
        /// <summary>
        /// The front of the list is the top of the deck; NextCard and MixDeck both take from index
        /// 0.
        /// </summary>
        [DataMember]
        private List<Card> Cards = new List<Card>();
        /// <summary>
        /// Leaves the deck empty until CreateDeck is called.
        /// </summary>
        public Deck() { }
        public Deck(bool mixed)
        {
            this.CreateDeck();
            if (mixed) this.MixDeck();
        }

#region External Functions
        /// <summary>
        /// Removes and returns the top card and also stores it in CurrentCard. On an empty deck it
        /// sets CurrentCard to null and returns null, so callers test for null to detect the end.
        /// </summary>
        public Card NextCard()
        {
            if (!this.Cards.Any())
            {
                this.CurrentCard = null;
            }
            else
            {
                this.CurrentCard = this.Cards.FirstOrDefault();
                this.Cards.RemoveAt(0);
            }
            return this.CurrentCard;
        }

        #endregion


        #region Properties
        [DataMember]
        public Card CurrentCard { get; set; }
        #endregion

        #region Private functions
        /// <summary>
        /// Discards any remaining cards and rebuilds values 1 to 13 for Clubs, Diamonds, Hearts and
        /// Spades in that order, 52 cards in all. Each code is the first character of the suit's
        /// text form plus the value, so a suit whose text starts with D gives D1 to D13. ValueName
        /// comes from CardNames, and Value2 is set only for aces.
        /// </summary>
        public void CreateDeck()
        {
            this.CurrentCard = null;
            this.Cards.Clear();

            var list = new List<Card>();

            for (int j = 1; j <= 13; j++)
            {
                var card = new Card()
                {
                    Color = CardColor.Clubs,
                    Value = j,
                    Value2 = null,
                    Code = CardColor.Clubs.ToString().First().ToString() + j.ToString(),
                    ValueName = CardNames.Name[j - 1]
                };
                if (j == 1)
                    card.Value2 = 14;    // Ace counts for 14
                list.Add(card);
            }

            for (int j = 1; j <= 13; j++)
            {
                var card = new Card()
                {
                    Color = CardColor.Diamonds,
                    Value = j,
                    Value2 = null,
                    Code = CardColor.Diamonds.ToString().First().ToString() + j.ToString(),
                    ValueName = CardNames.Name[j - 1]
                };
                if (j == 1)
                    card.Value2 = 14;    // Ace counts for 14
                list.Add(card);
            }

            for (int j = 1; j <= 13; j++)
            {
                var card = new Card()
                {
                    Color = CardColor.Hearts,
                    Value = j,
                    Value2 = null,
                    Code = CardColor.Hearts.ToString().First().ToString() + j.ToString(),
                    ValueName = CardNames.Name[j - 1]
                };
                if (j == 1)
                    card.Value2 = 14;    // Ace counts for 14

                list.Add(card);
            }

            for (int j = 1; j <= 13; j++)
            {
                var card = new Card()
                {
                    Color = CardColor.Spades,
                    Value = j,
                    Value2 = null,
                    Code = CardColor.Spades.ToString().First().ToString() + j.ToString(),
                    ValueName = CardNames.Name[j - 1]
                };
                if (j == 1)
                    card.Value2 = 14;    // Ace counts for 14

                list.Add(card);
            }

            this.Cards = list;
        }

        /// <summary>
        /// Shuffles by taking cards off the front one at a time and inserting each at a random
        /// index from 0 to the new list's current count, so the end slot is possible too: with 3
        /// cards placed, Next(4) yields 0 to 3. The seed is the clock's ticks cast to int, so decks
        /// mixed with the same tick count come out in the same order.
        /// </summary>
        public void MixDeck()
        {
            var c = new List<Card>();

            var r = new Random((int)DateTime.Now.Ticks);
            while (this.Cards.Any())
            {
                var card = this.Cards.FirstOrDefault();
                this.Cards.RemoveAt(0);
                c.Insert(r.Next(c.Count() + 1), card);
            }

            this.Cards = c;
        }
        #endregion

        /// <summary>
        /// Exposes the live list rather than a copy, so removing or reordering through it changes
        /// what NextCard deals.
        /// </summary>
        public List<Card> PeekCardList { get { return this.Cards; } }

        /// <summary>
        /// Takes out the first card whose Code matches, wherever it sits, and returns it. When none
        /// matches it returns null and leaves the deck unchanged.
        /// </summary>
        public Card RemoveCard(string code)
        {
            var card = Cards.FirstOrDefault(x => x.Code == code);
            if (card != null)
                Cards.Remove(card);

            return card;
        }
    }
}
