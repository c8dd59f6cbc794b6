/*
 * Two game types, Classic and Battle, with explicitly fixed integer values.
 */
namespace com.LanlaTor.PokerSquares.Shared.DTO
{
    public enum enumPokerSquaresGameType
    {
        Classic = 0,
        Battle = 1
    }
}
