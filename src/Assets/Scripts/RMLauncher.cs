/*
 * Update-checking launcher that reads the latest version from a text file inside a downloaded zip.
 * AfterStart shows the saved version, then either reinstalls the build under the RMLauncher folder
 * when New_Launcher is set, or clears temp leftovers; either way it then reads the version file. A
 * mismatch shows a prompt whose action downloads the new build to temp, saves New_Launcher true
 * with the read version, runs the unpacked RMLauncher.bat elevated and quits. A run that loads
 * that flag reinstalls and clears it before launching again.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.IO.Compression;

public class RMLauncher : MonoBehaviour
{
    

    [Header("Extra")]
    public GameObject Target;
    private Player _player;


    public GameObject Button_Games;
    public Transform Loading;
    private bool Start_Loading;
    
    [Header("Launcher")]
    public string Download_Launch_Version;
    public Text Launcher_Version;
    
    /// <summary>
    /// Last line of the downloaded version file. ReadTextFile sets it and
    /// DownloadNewLauncherVersion saves it as the new version, so a download depends on the version
    /// check having completed.
    /// </summary>
    private string inp_ln;

    public string Download_new_Launcher;

    public Slider Patcher;
    private UnityWebRequest New_Download;
    public Text Kb;

    public GameObject New_Versione_Mex;
    

    [Header("Extra Link")]
    
    public string Web_Site;
    public string News_1;
    public string News_2;
    public string Social_1;
    public string Social_2;
    public string Social_3;


    private void Start()
    {
        Kb.text = "Current Version";
        Screen.SetResolution(1920,1080,false);
        _player = Target.GetComponent<Player>();
    }

    public void AfterStart()
    {
        Launcher_Version.text = _player.Version_Launcher;
        
        // Both branches end in DownloadLauncherVersion, so with New_Launcher set the reinstall and
        // the version check run side by side.
        if (_player.New_Launcher)
        {
            if (Directory.Exists(Application.dataPath + "/RMLauncher/RizzMaker-Test"))
            {
                Directory.Delete(Application.dataPath + "/RMLauncher/RizzMaker-Test", true);
            }
            StartCoroutine(DownloadVersion());
        }
        else
        {
            // The guard also keeps File.Delete from throwing. It fails when the containing folder
            // is missing, but not when only the file is missing.
            if (Directory.Exists(Application.dataPath + "/temp"))
            {
                File.Delete(Application.dataPath + "/temp/RizzMaker-Test.zip");
                if (Directory.Exists(Application.dataPath + "/temp/RizzMaker-Test"))
                {
                    Directory.Delete(Application.dataPath + "/temp/RizzMaker-Test", true);
                }
                
                if (File.Exists(Application.dataPath + "/RMLauncher/RizzMaker-Test/RizzMaker-Test.zip"))
                {
                    File.Delete(Application.dataPath + "/RMLauncher/RizzMaker-Test/RizzMaker-Test.zip");
                }
            }
        }

        StartCoroutine(DownloadLauncherVersion());
    }

    
    void Update()
    {
        if (Start_Loading)
        {
            Loading.transform.rotation *= Quaternion.Euler(0, 0, -1);
        }
    }
    
    
    private IEnumerator DownloadLauncherVersion()
    {
        // The archive is written straight to disk. On success it is unpacked into the data folder,
        // where RizzMaker-main/LauncherVersion.txt is read from it.
        UnityWebRequest url = new UnityWebRequest(Download_Launch_Version, "GET");
        url.downloadHandler = new DownloadHandlerFile(Application.dataPath + "/LauncherVersion.zip");
        yield return url.SendWebRequest();
        
        if (url.result == UnityWebRequest.Result.Success)
        {
            ZipFile.ExtractToDirectory(Application.dataPath +"/LauncherVersion.zip", Application.dataPath);

            string file = Application.dataPath + "/RizzMaker-main/LauncherVersion.txt";
            ReadTextFile(file);
        }
    }

    void ReadTextFile(string _path)
    {
        StreamReader inp_stm = new StreamReader(_path);

        // Only the last line survives the loop. An empty file leaves inp_ln at its previous value,
        // which is null on the first read.
        while (!inp_stm.EndOfStream)
        {
            inp_ln = inp_stm.ReadLine();
        }
        inp_stm.Close();

        // Any difference counts as a new version, not just a higher number. For example, saved
        // 0.0.1 against file 0.0.2 shows the prompt.
        if (_player.Version_Launcher != inp_ln)
        {
            New_Versione_Mex.SetActive(true);
        }
        else
        {
            _player.Version_Launcher = inp_ln;
            Launcher_Version.text = _player.Version_Launcher;
            Button_Games.SetActive(true);
        }

        // Removing the extracted text file and the zip lets the next check extract again, because
        // this ExtractToDirectory overload throws when a target file already exists.
        StartCoroutine(DeleteCheckVersion());

    }

    IEnumerator DeleteCheckVersion()
    {
        yield return new WaitForSeconds(0.1f);
        File.Delete(Application.dataPath + "/RizzMaker-main/LauncherVersion.txt");
        File.Delete(Application.dataPath + "/LauncherVersion.zip");
    }

    public void DownloadNewVersion()
    {
        StartCoroutine(DownloadNewLauncherVersion());
    }

    IEnumerator DownloadNewLauncherVersion()
    {
        Loading.gameObject.SetActive(true);
        Start_Loading = true;
        if (!File.Exists(Application.dataPath + "/temp"))
        {
            Directory.CreateDirectory(Application.dataPath + "/temp");
        }
        
        UnityWebRequest url = new UnityWebRequest(Download_new_Launcher, "GET");
        url.downloadHandler = new DownloadHandlerFile(Application.dataPath + "/temp/RizzMaker-Test.zip");
        New_Download = url;
        yield return url.SendWebRequest();
        
        if (New_Download.result == UnityWebRequest.Result.Success)
        {
            // Unpacks the outer archive, then the nested UnityDll.zip and the RMLauncher_Data
            // resource zip in place. The nested zips are not deleted afterwards.
            ZipFile.ExtractToDirectory(Application.dataPath +"/temp/RizzMaker-Test.zip", Application.dataPath +"/temp");
            ZipFile.ExtractToDirectory(Application.dataPath +"/temp/RizzMaker-Test/UnityDll.zip", Application.dataPath +"/temp/RizzMaker-Test");
            ZipFile.ExtractToDirectory(Application.dataPath +"/temp/RizzMaker-Test/RMLauncher_Data/sharedassets0.assets.resS.zip", Application.dataPath +"/temp/RizzMaker-Test/RMLauncher_Data");

            // New_Launcher true and the version read by ReadTextFile are saved before launching,
            // so a run that loads them takes the reinstall branch of AfterStart.
            _player.New_Launcher = true;
            _player.Version_Launcher = inp_ln;
            _player.SavePlayer();
            
            // The batch file is started through the shell with the runas verb, which asks Windows
            // to run it elevated.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
            {
                UseShellExecute = true,
                FileName = Application.dataPath + "/temp/RizzMaker-Test/RMLauncher.bat",
                Verb = "runas"
            });
            yield return new WaitForSeconds(0.1f);
            
            Application.Quit();
        }
    }

    private IEnumerator DownloadVersion()
    {
        // The slider runs from 0 to 100. The download starts on the first pass where the slider's
        // value equals the loop index, and every other pass raises the value by one and waits a
        // second. With the slider at 0, that is the very first pass, i = 0.
        Patcher.maxValue = 100;
        for (int i = 0; i < Patcher.maxValue; i++)
        {
            if (Patcher.value != i)
            {
                Patcher.value ++;
                yield return new WaitForSeconds(1);
            }
            else
            {
                if (!File.Exists(Application.dataPath + "/RMLauncher"))
                {
                    Directory.CreateDirectory(Application.dataPath + "/RMLauncher");
                }
                
                UnityWebRequest url = new UnityWebRequest(Download_new_Launcher, "GET");
                url.downloadHandler = new DownloadHandlerFile(Application.dataPath + "/RMLauncher/RizzMaker-Test.zip");
                New_Download = url;
                yield return url.SendWebRequest();
        
                if (New_Download.result == UnityWebRequest.Result.Success)
                {
                    // Same unpacking as the temp download, but the data folder here is
                    // RizzMakerProgram_Data.
                    ZipFile.ExtractToDirectory(Application.dataPath +"/RMLauncher/RizzMaker-Test.zip", Application.dataPath +"/RMLauncher");
                    ZipFile.ExtractToDirectory(Application.dataPath +"/RMLauncher/RizzMaker-Test/UnityDll.zip", Application.dataPath +"/RMLauncher/RizzMaker-Test");
                    ZipFile.ExtractToDirectory(Application.dataPath +"/RMLauncher/RizzMaker-Test/RizzMakerProgram_Data/sharedassets0.assets.resS.zip", Application.dataPath +"/RMLauncher/RizzMaker-Test/RizzMakerProgram_Data");
                    Kb.text = "Current Version";
                    // Clearing the flag before launching means a run that loads it takes the
                    // cleanup branch of AfterStart instead of reinstalling again.
                    _player.New_Launcher = false;
                    _player.SavePlayer();
                    
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                    {
                        UseShellExecute = true,
                        FileName = Application.dataPath + "/RMLauncher/RizzMaker-Test/RMLauncher.bat",
                         Verb = "runas"
                    });
                    yield return new WaitForSeconds(0.1f);
                    Application.Quit();
                }
            }
        }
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
