/*
 * Drives the Setup form through its buttons against throwaway game folders and asserts on the log
 * lines it prints. Open builds the form by reflection and waits for its opening messages, Click
 * presses a button found by caption and pumps events until Install is enabled again, and Find
 * walks the control tree to reach the log, path box and progress bar. One test points the current
 * user's SteamPath at a fake library; another runs a copied program under the game's name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// One window at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class WindowTests
{
    /// <summary>
    /// Captions double as the keys Find uses to locate buttons, so they must match the form's text
    /// exactly.
    /// </summary>
    const string Install = "ثبّت التعريب", Remove = "إزالة التعريب", Auto = "بحث تلقائي";
    /// <summary>
    /// The four translation files kept in the Paks folder.
    /// </summary>
    static readonly string[] Paks = { "Homeless-Windows_P.pak", "Homeless-Windows_Img_P.pak", "Homeless-Windows_Img_P.ucas", "Homeless-Windows_Img_P.utoc" };

    /// <summary>
    /// A fresh random folder under the system temp path; nothing deletes it afterwards.
    /// </summary>
    public static string Temp() { var d = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()); Directory.CreateDirectory(d); return d; }

    static string Game(string dir) { Directory.CreateDirectory(dir); File.WriteAllText(Path.Combine(dir, "Homeless.exe"), "game"); return dir; }

    static Form Open()
    {
        // The second argument lets Activator use a non-public constructor; GetType throws if the
        // Setup assembly or type cannot be loaded.
        var f = (Form)Activator.CreateInstance(Type.GetType("SetupForm, Setup", true), true);
        f.Show();
        // Ready once the log holds at least two line breaks, so the startup lines are out.
        Pump(() => Log(f).Split('\n').Length > 2);
        return f;
    }

    static void Pump(Func<bool> done)
    {
        var end = DateTime.Now.AddSeconds(30);
        // The loop runs at least once and gives up silently after 30 seconds; a timeout only shows
        // as a failed assertion afterwards.
        do { Application.DoEvents(); Thread.Sleep(10); } while (!done() && DateTime.Now < end);
    }

    /// <summary>
    /// Depth-first over child controls in order, returning the first T whose Text matches, or any T
    /// when text is null; null when none matches.
    /// </summary>
    static T Find<T>(Control c, string text = null) where T : Control
    {
        foreach (Control x in c.Controls)
        {
            if (x is T t && (text == null || x.Text == text)) return t;
            var inner = Find<T>(x, text);
            if (inner != null) return inner;
        }
        return null;
    }

    static string Log(Form f) { return Find<RichTextBox>(f).Text; }

    static void Click(Form f, string button)
    {
        Find<Button>(f, button).PerformClick();
        // Waits for Install to be enabled again, or 30 seconds, before the caller reads the log.
        Pump(() => Find<Button>(f, Install).Enabled);
    }

    [Fact]
    public void OpensAndAsksForTheFolder()
    {
        using (var f = Open())
        {
            Assert.Contains("مرحباً بك في مثبت تعريب نادر سليم.", Log(f));
            Assert.Contains("لم أجد اللعبة تلقائياً.", Log(f));
            Click(f, Install);
            Assert.Contains("اختر مجلد اللعبة أولاً.", Log(f));
        }
    }

    [Fact]
    public void FindsTheSteamLibraryGameAndShowsItsStatus()
    {
        var tmp = Temp();
        var game = Game(Path.Combine(tmp, "lib", "steamapps", "common", "Homeless"));
        Directory.CreateDirectory(Path.Combine(tmp, "steam", "steamapps"));
        File.WriteAllText(Path.Combine(tmp, "steam", "steamapps", "libraryfolders.vdf"),
                          "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + Path.Combine(tmp, "lib") + "\"\n\t}\n}\n");
        const string key = @"HKEY_CURRENT_USER\Software\Valve\Steam";
        var before = Registry.GetValue(key, "SteamPath", null);
        // SteamPath is saved first and put back or deleted in finally, so the user's registry is
        // left as it was.
        Registry.SetValue(key, "SteamPath", Path.Combine(tmp, "steam"));
        try
        {
            using (var f = Open())
            {
                // Backslashes are turned into slashes before comparing with the path built here.
                Assert.Equal(game, Find<TextBox>(f).Text.Replace('\\', '/'));
                Assert.Contains("تم العثور على اللعبة: ", Log(f));
                Assert.Contains("الحالة: التعريب غير مثبت.", Log(f));
                Directory.CreateDirectory(Path.Combine(game, "Homeless", "Content", "Paks"));
                File.WriteAllText(Path.Combine(game, "Homeless", "Content", "Paks", Paks[0]), "pak");
                // One translation file is enough for the status to read as installed after a new
                // search.
                Click(f, Auto);
                Assert.Contains("الحالة: التعريب مثبت.", Log(f));
            }
        }
        finally
        {
            if (before != null) Registry.SetValue(key, "SteamPath", before);
            else using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam", true)) k.DeleteValue("SteamPath", false);
        }
    }

    [Fact]
    public void InstallWritesThePayloadUnlessTheGameRuns()
    {
        var tmp = Temp();
        var game = Game(Path.Combine(tmp, "game"));
        // The payload folder sits four levels above the test's output folder; GetFullPath drops
        // the dots so the prefix cut below lines up.
        var payload = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../payload"));
        using (var f = Open())
        {
            Find<TextBox>(f).Text = game;
            // A harmless program running under the game's name.
            File.Copy("/bin/sleep", Path.Combine(tmp, "Homeless"));
            using (var p = Process.Start(Path.Combine(tmp, "Homeless"), "60"))
                try
                {
                    Click(f, Install);
                    Assert.Contains("أغلق اللعبة أولاً ثم أعد المحاولة.", Log(f));
                    // Only Homeless.exe is there, so nothing was written while that process ran.
                    Assert.Single(Directory.GetFileSystemEntries(game));
                }
                finally { p.Kill(); p.WaitForExit(); }

            Click(f, Install);
            Assert.Contains("تم تثبيت التعريب بنجاح!", Log(f));
            Assert.Equal(100, Find<ProgressBar>(f).Value);
            var files = Directory.GetFiles(payload, "*", SearchOption.AllDirectories);
            // Every payload file must appear at the same relative path under the game folder with
            // identical bytes.
            Assert.Equal(5, files.Length);
            foreach (var file in files)
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(game + file.Substring(payload.Length)));
        }
    }

    [Fact]
    public void RemoveDeletesOnlyTheTranslation()
    {
        var game = Game(Path.Combine(Temp(), "game"));
        var paks = Path.Combine(game, "Homeless", "Content", "Paks");
        var loc = Path.Combine(game, "Homeless", "Content", "Localization", "Game");
        Directory.CreateDirectory(paks); Directory.CreateDirectory(Path.Combine(loc, "ar"));
        foreach (var n in Paks.Concat(new[] { "pakchunk0-Windows.pak" })) File.WriteAllText(Path.Combine(paks, n), n);
        File.WriteAllText(Path.Combine(loc, "ar", "Game.locres"), "locres");
        using (var f = Open())
        {
            Find<TextBox>(f).Text = game;
            Click(f, Remove);
            Assert.Contains("تمت إزالة التعريب.", Log(f));
        }
        // The whole Localization/Game folder goes, not just its ar subfolder, while the
        // non-translation pak and the exe stay.
        Assert.False(Directory.Exists(loc));
        Assert.All(Paks, n => Assert.False(File.Exists(Path.Combine(paks, n))));
        Assert.True(File.Exists(Path.Combine(paks, "pakchunk0-Windows.pak")));
        Assert.True(File.Exists(Path.Combine(game, "Homeless.exe")));
    }
}
