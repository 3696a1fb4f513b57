/*
 * Stores and reads the Player settings as JSON in a single file at a fixed path.
 */
using System;
using System.IO;
using UnityEngine;

public class SaveSystem
{
    public static void SavePlayer (Player player)
    {
        string path = "C:/Users/Public/RizzMaker/player.rzz";

        PlayerData data = new PlayerData(player);
        
        // Overwrites any existing file. The folder must already exist, and Player.Start creates it
        // on the first run.
        File.WriteAllText(path, JsonUtility.ToJson(data));
    }
    
    
    public static PlayerData LoadPlayer()
    {
        string path = "C:/Users/Public/RizzMaker/player.rzz";
        if (File.Exists(path))
        {
            try
            {
                return JsonUtility.FromJson<PlayerData>(File.ReadAllText(path));
            }
            catch (ArgumentException)
            {
                // Malformed JSON makes JsonUtility throw, and the caller gets null, the same as
                // for a missing file.
                return null;
            }
        }
        else
        {
            return null;
        }
    }
}
