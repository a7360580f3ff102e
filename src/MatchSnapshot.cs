/*
 * Plain record of both players' names and scores for one history row.
 */
namespace FightScoreboard;

public class MatchSnapshot
{
    public string P1Name { get; set; } = "";
    public string P2Name { get; set; } = "";
    public int P1Score { get; set; }
    public int P2Score { get; set; }
}
