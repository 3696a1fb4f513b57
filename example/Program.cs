// The start: does the host's part of the Unity scene and no more. Usage:
//   dotnet run --project example -- Launcher|RMLauncher [Field=value ...]
// then type a button's method name (StartDownload, DownloadNewVersion, WebSite, ...) to click it.
using System.Collections.Concurrent;
using UnityEngine;
using UnityEngine.UI;

// Any first argument other than RMLauncher builds a Launcher.
var scene = args[0] == "RMLauncher" ? Scene.Build<RMLauncher>(args) : Scene.Build<Launcher>(args);
var clicks = new ConcurrentQueue<string>();
// ReadLine blocks, so input is read on a background thread and reaches the frame loop through the
// concurrent queue.
new Thread(() => { for (string line; (line = Console.ReadLine()) != null;) clicks.Enqueue(line.Trim()); }) { IsBackground = true }.Start();
string shown = null;
PlayerLoop.Run(() =>
{
    while (clicks.TryDequeue(out var click)) scene.SendMessage(click);
    // Prints only on change, so an idle screen is not written every frame.
    if (Scene.Show() != shown) Console.WriteLine("-- screen --\n" + (shown = Scene.Show()));
    // Never asks to stop: only Application.Quit ends the loop.
    return false;
});

public static class Scene
{
    static readonly List<GameObject> items = new();

    // The scene as Unity holds it: one object with the launcher script, added first, and Player, each
    // Target that object; every UI field its own object, panels and buttons hidden; strings from Name=value.
    public static GameObject Build<T>(params string[] settings) where T : MonoBehaviour, new()
    {
        // Stops the scripts and coroutines of any earlier scene.
        PlayerLoop.Clear();
        items.Clear();
        Application.dataPath = Directory.GetCurrentDirectory() + "/" + typeof(T).Name + "_Data";
        Directory.CreateDirectory(Application.dataPath);
        var scene = new GameObject(typeof(T).Name);
        var launcher = scene.AddComponent<T>();
        scene.AddComponent<Player>().Target = scene;
        foreach (var field in typeof(T).GetFields())
        {
            var setting = settings.FirstOrDefault(s => s.StartsWith(field.Name + "="));
            if (field.Name == "Target") field.SetValue(launcher, scene);
            else if (field.FieldType == typeof(string))
            {
                if (setting != null) field.SetValue(launcher, setting[(field.Name.Length + 1)..]);
            }
            else
            {
                var item = new GameObject(field.Name);
                items.Add(item);
                item.SetActive(field.FieldType != typeof(GameObject) && field.FieldType != typeof(Transform));
                field.SetValue(launcher, field.FieldType == typeof(Text) ? item.AddComponent<Text>()
                    : field.FieldType == typeof(Slider) ? item.AddComponent<Slider>()
                    : field.FieldType == typeof(Transform) ? item.transform : item);
            }
        }
        return scene;
    }

    // Each UI object's name and text, value or shown state.
    public static string Show() => string.Join("\n", items.Select(item => item.name + ": " + (item.GetComponent<Text>()?.text
        ?? item.GetComponent<Slider>()?.value.ToString() ?? (item.activeSelf ? "shown" : "hidden"))));
}
