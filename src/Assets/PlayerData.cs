/// <summary>
/// Serializable snapshot of the three Player settings, copied field by field so SaveSystem can turn
/// it into JSON.
/// </summary>
[System.Serializable]
public class PlayerData
{
    public string Version_Launcher;
    public bool New_Launcher;
    public string Initial_Path;

    public PlayerData(Player player)
    {
        Version_Launcher = player.Version_Launcher;
        New_Launcher = player.New_Launcher;
        Initial_Path = player.Initial_Path;
    }
}
