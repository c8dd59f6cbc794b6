/*
 * Models one playing card and turns a code made of a suit letter and a number into a suit, a value
 * and a display name. CardNames supplies the name for each value. The data contract attributes let
 * cards be serialized.
 */
using System.Runtime.Serialization;

namespace com.LanlaTor.PokerSquares.Shared.Classes
{
    public class CardNames
    {
        public CardNames() { }

        /// <summary>
        /// Indexed by value minus one, so value 1 reads "Ace" and 13 reads "King".
        /// </summary>
        public static string[] Name = new string[] { "Ace", "2", "3", "4", "5", "6", "7", "8", "9", "10", "Jack", "Queen", "King" };
    }

    [DataContract]
    public class Card
    {
        [DataMember]
        public string Code { get; set; }
        [DataMember]
        public CardColor Color { get; set; }
        [DataMember]
        public int Value { get; set; }
        [DataMember]
        public int? Value2 { get; set; }
        [DataMember]
        public string ValueName { get; set; }

        public string Name { get { return this.ValueName + " of " + this.Color.ToString(); } }
        public override string ToString()
        {
            return this.Code;
        }


        public Card() { }
        /// <summary>
        /// Parses codes like "H12": the first letter picks the suit, any letter other than C, D or
        /// H meaning Spades, and the rest is the value, so "H12" gives Hearts, 12, "Queen". A
        /// non-numeric rest makes int.Parse throw, and codes shorter than two characters set only
        /// Code.
        /// </summary>
        public Card(string code)
        {
            if (code == null) code = "";

            this.Code = code;
            if (code.Length >= 2)
            {
                var c = code[0];
                if (c == 'C')
                    this.Color = CardColor.Clubs;
                else if (c == 'D')
                    this.Color = CardColor.Diamonds;
                else if (c == 'H')
                    this.Color = CardColor.Hearts;
                else
                    this.Color = CardColor.Spades;

                var m = code.Substring(1, code.Length - 1);
                this.Value = int.Parse(m);
                if (this.Value == 1)
                    this.Value2 = 14;    // Ace counts for 14

                if (this.Value >= 1 && this.Value <= CardNames.Name.Length)
                    this.ValueName = CardNames.Name[this.Value - 1];
                else
                    this.ValueName = CardNames.Name[this.Value];
            }
        }
    }
}
