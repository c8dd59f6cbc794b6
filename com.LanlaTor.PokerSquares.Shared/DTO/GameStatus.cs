/*
 * Game states with explicit integers, so reordering members cannot change their numbers.
 */
namespace com.LanlaTor.PokerSquares.Shared.DTO
{
    public enum GameStatus
    {
        WaitingForOpponent = 0,
        GameStarted = 1,
        Playing = 2,
        Completed = 3,
        PlayerResigned = 4,
        Invitations = 5
    }
}
