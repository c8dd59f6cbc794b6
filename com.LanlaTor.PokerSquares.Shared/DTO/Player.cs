/*
 * Three participant values with fixed integers, None being zero and default.
 */
namespace com.LanlaTor.PokerSquares.Shared.DTO
{
    public enum Player
    {
        None = 0,
        You = 1,
        Opponent = 2
    }
}
