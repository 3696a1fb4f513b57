/*
 * Self-updating launcher driven by Player's saved settings. After AfterStart arrives, it either
 * finishes a pending install by copying the running folder's files to Initial_Path and starting
 * RMLauncher.bat there, or fetches the server version string and compares it with the saved one.
 * When they differ, a download unpacks the new build in a temporary folder, saves New_Launcher,
 * Initial_Path and the new version, runs the unpacked DeleteFiles.bat and quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.IO.Compression;

public class Launcher : MonoBehaviour
{
    [Header("EXTRA")] private Player _player;

    public GameObject Target;

    private string latestVersion; // Versione scaricata dal server

    public Slider progressBar;
    public Text Kb;

    public GameObject New_Version;

    public Transform Loading;
    /// <summary>
    /// Set when CheckVersion finds a different version. It switches Update to the
    /// download-percentage text and spins Loading.
    /// </summary>
    private bool Start_Loading;

    public Text Launcher_Version;

    public GameObject Button_Games;
    public Text Test;
    

    [Header("Launcher")]
    public string versionUrl = "URL_DEL_FILE_VERSIONE";
    public string downloadUrl = "URL_DEL_FILE_PROGRAMMA";
    

    [Header("Extra Link")]
    
    public string Web_Site;
    public string News_1;
    public string News_2;
    public string Social_1;
    public string Social_2;
    public string Social_3;

    private void Start()
    {
       Screen.SetResolution(1920,1080,false);
        _player = Target.GetComponent<Player>();
    }

    public void AfterStart()
    {
        // Runs the update logic only when DeleteFiles.bat sits in the working directory; otherwise
        // the launcher quits without checking anything.
        if (File.Exists(Directory.GetCurrentDirectory()+ "/DeleteFiles.bat"))
        {
           StartCoroutine(InstallOrCheckVersion());
        }
        else
        {
           Application.Quit();
        }
    }
    
    void Update()
    {
        if (Start_Loading)
        {
            // progressBar holds 0 to 100, so a download progress of 0.42 shows as "Download Patch
            // : 42 %".
            Kb.text = "Download Patch : " + progressBar.value.ToString() + " %";
        }
        else
        {
            Kb.text = "Current Version";
        }
        
        
        if (Start_Loading)
        {
            Loading.transform.rotation *= Quaternion.Euler(0, 0, -1);
        }
        Launcher_Version.text = _player.Version_Launcher;
        
    }

    private IEnumerator InstallOrCheckVersion()
    {
        
        yield return new WaitForSeconds(0.1f);
        
        // DownloadAndUpdate saves New_Launcher true just before quitting, so a run that loads it
        // takes this branch as the second step of an update.
        if (_player.New_Launcher)
        {
            Test.text = _player.Initial_Path;

            if (!Directory.Exists(_player.Initial_Path))
            {
                Directory.CreateDirectory(_player.Initial_Path);
            }

            // Copies only the top-level files of the working directory, overwriting same-named
            // files in Initial_Path. Subfolders are not copied.
            foreach (string file in Directory.GetFiles(Directory.GetCurrentDirectory()))
            {
                string destFile = Path.Combine(_player.Initial_Path, Path.GetFileName(file));
                File.Copy(file, destFile, true);
            }

            // The flag is cleared and saved before the next process starts, so the following run
            // goes to the version check instead of copying again.
            _player.New_Launcher = false;
            _player.SavePlayer();

            System.Diagnostics.Process.Start(Path.Combine(_player.Initial_Path, "RMLauncher.bat"));

            Application.Quit();

        }
        else
        {
           // Leftovers of an earlier download are removed, because the later extraction into this
           // folder throws when a target file already exists.
           string Temp_Path = "C:/Users/Public/RizzMaker/tempDownload";
           if (Directory.Exists(Temp_Path))
           {
               Directory.Delete(Temp_Path, true);
           }
            
            
            StartCoroutine(CheckVersion());
        }
        
    }


    IEnumerator CheckVersion()
    {
        UnityWebRequest versionRequest = UnityWebRequest.Get(versionUrl);
        yield return versionRequest.SendWebRequest();

        // Trimmed so that a trailing newline in the server file does not make equal versions
        // compare as different.
        latestVersion = versionRequest.downloadHandler.text.Trim();

        // A failed request or a matching version shows the games button instead of the update
        // prompt.
        if (versionRequest.result == UnityWebRequest.Result.Success && latestVersion != _player.Version_Launcher)
        {
            New_Version.SetActive(true);
            Start_Loading = true;
        }
        else
        {
            Start_Loading = false;
            Button_Games.SetActive(true);
        }
    }

    public void StartDownload()
    {
        Loading.gameObject.SetActive(true);
        StartCoroutine(DownloadAndUpdate());

    }

    private IEnumerator DownloadAndUpdate()
    {
        string Temp_Path = "C:/Users/Public/RizzMaker/tempDownload";
        if (!Directory.Exists(Temp_Path))
        {
            Directory.CreateDirectory(Temp_Path);
        }


        UnityWebRequest www = UnityWebRequest.Get(downloadUrl);
        string zipPath = Path.Combine(Temp_Path, "RizzMaker-Test.zip");
        www.downloadHandler = new DownloadHandlerFile(zipPath);

        www.SendWebRequest();
        // Polls once per frame until the request finishes and copies the progress into the slider,
        // while DownloadHandlerFile writes the body to zipPath.
        do
        {
            yield return null;
            progressBar.value = www.downloadProgress * 100;
        } while (!www.isDone);

        // The archive holds a RizzMaker-Test folder. Its UnityDll.zip and its data-folder resource
        // zip are unpacked in place and then deleted.
        ZipFile.ExtractToDirectory(Temp_Path + "/RizzMaker-Test.zip", Temp_Path);

        string Source = Temp_Path + "/RizzMaker-Test";
        string Source_Data = Temp_Path + "/RizzMaker-Test/RizzMakerProgram_Data";
        
        ZipFile.ExtractToDirectory(Source + "/UnityDll.zip", Source);

        File.Delete(Source +"/UnityDll.zip");

        ZipFile.ExtractToDirectory(Source_Data + "/sharedassets0.assets.resS.zip", Source_Data);
        File.Delete(Source_Data +"/sharedassets0.assets.resS.zip");


        // The current folder is recorded as the install target that the copy branch of
        // InstallOrCheckVersion uses on the next run.
        _player.Initial_Path = Directory.GetCurrentDirectory();
        _player.Version_Launcher = latestVersion;
        _player.New_Launcher = true;
        _player.SavePlayer();
        
        System.Diagnostics.Process.Start(Source + "/DeleteFiles.bat"); 
        Application.Quit();
    }


    /// <summary>
    /// Each link button opens its configured URL. Facebook, Discord and Youtube map to Social_1,
    /// Social_2 and Social_3.
    /// </summary>
    public void WebSite()
    {
        Application.OpenURL(Web_Site);
    }
    public void News1()
    {
        Application.OpenURL(News_1);
    }
    public void News2()
    {
        Application.OpenURL(News_2);
    }
    public void Facebook()
    {
        Application.OpenURL(Social_1);
    }
    public void Discord()
    {
        Application.OpenURL(Social_2);
    }
    public void Youtube()
    {
        Application.OpenURL(Social_3);
    }
    
    
    
}
