/*
 * Keeps a 5 by 5 grid of cards in one 25-slot array. It scores the grid by building a PokerHand
 * for each row and each column under the table's rules. It sums those scores and caches the ten
 * results in RowScores and ColumnScores.
 */
using System;

namespace com.LanlaTor.PokerSquares.Shared.Classes
{
    using System.Runtime.Serialization;
    using System.Linq;

    [DataContract]
    public class PokerSquaresTable
    {
        [DataMember]
        private Rules rules;
        /// <summary>
        /// Row-major storage: cell (x, y) sits at x + y * 5, with x the column and y the row, so
        /// (2, 3) is slot 17; empty cells are null.
        /// </summary>
        [DataMember]
        private Card[] m_Table = new Card[25];
        [DataMember]
        public int[] RowScores = new int[5];
        [DataMember]
        public int[] ColumnScores = new int[5];

        #region Constructors
        public PokerSquaresTable() { this.rules = Rules.American; }
        public PokerSquaresTable(Rules rules)
        {
            this.rules = rules;
        }
        #endregion

        /// <summary>
        /// Copies the rules and each cell into a new table. The cards themselves are shared by
        /// reference, and the clone's score arrays stay zero until Score is run on it.
        /// </summary>
        public PokerSquaresTable Clone()
        {
            var newTable = new PokerSquaresTable(this.rules);
            for (int i = 0; i < 5; i++)
                for (int j = 0; j < 5; j++)
                {
                    newTable.PutAt(j, i, this.GetAt(j, i));
                }
            return newTable;
        }

        #region External functions
        public Card GetAt(int x, int y)
        {
            return this.m_Table[x + y * 5];
        }

        public void PutAt(int x, int y, Card card)
        {
            this.m_Table[x + y * 5] = card;
        }

        public bool CardAt(int x, int y)
        {
            return this.m_Table[x + y * 5] != null;
        }
        #endregion


        #region HELPERS FUNCTIONS
        /// <summary>
        /// Also overwrites RowScores and ColumnScores as a side effect, so those arrays match the
        /// grid only after this call.
        /// </summary>
        public int Score()
        {
            int s = 0;
            for (int j = 0; j < 5; j++)
            {
                var rowScore = this.Row(j).Score();
                s += rowScore;
                this.RowScores[j] = rowScore;
            }
            for (int j = 0; j < 5; j++)
            {
                var columnScore = this.Column(j).Score();
                s += columnScore;
                this.ColumnScores[j] = columnScore;
            }
            return s;
        }
        #endregion

        #region Helper functions
        public PokerHand Row(int row)
        {
            return new PokerHand(new Card[] { m_Table[row * 5],m_Table[1+row*5],m_Table[2+row*5],m_Table[3+row*5],
                m_Table[4+row*5] }, this.rules);
        }

        public PokerHand Column(int column)
        {
            return new PokerHand(new Card[] { m_Table[column],m_Table[column+5],m_Table[column+10],m_Table[column+15],
                m_Table[column+20] }, this.rules);
        }

        /// <summary>
        /// Returns the stronger of the best hand in column x and the best hand in row y, relying on
        /// the numeric order of enumPokerHand values.
        /// </summary>
        public enumPokerHand BestHandAt(int x, int y)
        {
            var colHand = this.Column(x);
            var rowHand = this.Row(y);
            var colBest = colHand.BestHand();
            var rowBest = rowHand.BestHand();
            return (colBest > rowBest) ? colBest : rowBest;
        }
        #endregion

        public bool TableFull { get { return !this.m_Table.Any(x => x == null); } }
        public Card[] Table { get { return this.m_Table; } }

        /// <summary>
        /// Fraction of filled cells, for example 10 cards give 10 / 25.0 = 0.4; dividing by a
        /// double keeps the result from truncating to 0.
        /// </summary>
        public double TableProgress { get { return this.m_Table.Count(x => x != null) / 25.0; } }
    }
}
