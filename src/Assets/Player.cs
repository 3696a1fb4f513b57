/*
 * Holds the launcher's saved settings and hands control to the launcher logic. Start either
 * creates the save folder and writes defaults, or reads the saved values back. It then sends
 * AfterStart to Target, so that logic runs only after these fields are set.
 */
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

public class Player : MonoBehaviour
{
    private Launcher _launcher;
    
    public GameObject Target;
    
    public string Version_Launcher;
    public bool New_Launcher;
    public string Initial_Path;

    void Start()
    {
        _launcher = Target.GetComponent<Launcher>();
        
        string path = "C:/Users/Public/RizzMaker";
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
            
            Version_Launcher = "0.0.1";
            New_Launcher = false;
            SavePlayer();

            Target.SendMessage("AfterStart");
        }
        else
        {
            LoadPlayer();
            Target.SendMessage("AfterStart");
        }
    }

    public void SavePlayer()
    {
        SaveSystem.SavePlayer(this);
    }

    public void LoadPlayer()
    {
        PlayerData data = SaveSystem.LoadPlayer();

        if (data == null)
        {
            // A missing or unreadable save leaves the current field values untouched.
            return;
        }
       
        Version_Launcher = data.Version_Launcher;
        New_Launcher = data.New_Launcher;
        Initial_Path = data.Initial_Path;
    }
}
