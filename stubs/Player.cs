// Stand-in for the game's Player: the local player and the name it plays under.
public class Player
{
    public static Player m_localPlayer;
    private readonly string _name;

    public Player(string name) => _name = name;

    public string GetPlayerName() => _name;
}
