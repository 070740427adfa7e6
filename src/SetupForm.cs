/*
 * Installer window that finds a game folder through Steam registry values, Steam library lists and
 * common drive paths, then copies an embedded compressed file bundle into it or deletes those
 * files. The constructor builds a fixed right-to-left layout and wires the buttons; both AutoFind
 * and the browse dialog fill the path box and call Check to report state. Run validates the
 * folder, refuses while the game runs, disables both buttons and works on a background thread.
 * Install and Remove route every control update through UI, and the buttons come back on after
 * success or failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal class SetupForm : Form
{
    /// <summary>
    /// GameFolder is both a folder name searched under each candidate root and a process name
    /// checked before running; a folder is valid only when it directly holds Marker.
    /// </summary>
    const string GameFolder = "Homeless";
    const string Marker = "Homeless.exe";

    static readonly Color Navy   = Color.FromArgb(11, 20, 38);   // الخلفية الرئيسية
    static readonly Color Panel2 = Color.FromArgb(18, 30, 56);   // الحقول والبطاقات
    static readonly Color Gold   = Color.FromArgb(222, 178, 84); // التمييز
    static readonly Color Gold2  = Color.FromArgb(160, 118, 40);
    static readonly Color Txt    = Color.FromArgb(225, 230, 240);
    static readonly Color Red    = Color.FromArgb(150, 40, 40);

    /// <summary>
    /// Only controls read or changed after construction are fields; the rest are constructor
    /// locals.
    /// </summary>
    TextBox path; RichTextBox log; ProgressBar bar; Button bInstall, bRemove;

    public SetupForm()
    {
        Text = "تعريب Homeless - نادر سليم V1";
        ClientSize = new Size(760, 560);
        BackColor = Navy; ForeColor = Txt;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // With RightToLeftLayout set, the form is mirrored, so the X coordinates below count from
        // the right edge.
        RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
        Font = new Font("Segoe UI", 10f);
        // A missing icon resource is ignored; Res throws when no name matches because First finds
        // nothing.
        try { Icon = new Icon(Res("app.ico")); } catch { }

        var head = new Panel { Dock = DockStyle.Top, Height = 190, BackColor = Navy };
        // Paints a 3-pixel gold gradient line at y=186, just above the 190-pixel header's bottom,
        // across the form's width.
        head.Paint += (s, e) => {
            using (var b = new System.Drawing.Drawing2D.LinearGradientBrush(
                       new Rectangle(0, 186, Width, 3), Gold2, Gold, 0f))
                e.Graphics.FillRectangle(b, 0, 186, Width, 3);
        };
        var logo = new PictureBox { Size = new Size(150, 154), Location = new Point(18, 18), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
        try { logo.Image = Image.FromStream(Res("logo.png")); } catch { }
        var title = new Label { Text = "تعريب Homeless", Font = new Font("Segoe UI", 24f, FontStyle.Bold), ForeColor = Gold, AutoSize = true, Location = new Point(190, 34), BackColor = Color.Transparent };
        var sub   = new Label { Text = "القوائم  •  الإعدادات  •  الترجمة  •  الرسائل",
                                Font = new Font("Segoe UI", 12f), ForeColor = Txt, AutoSize = true, Location = new Point(192, 88), BackColor = Color.Transparent };
        var sub2  = new Label { Text = "تعريب: نادر سليم  —  الإصدار V1  —  جميع الحقوق محفوظة",
                                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Gold, AutoSize = true, Location = new Point(192, 124), BackColor = Color.Transparent };
        head.Controls.AddRange(new Control[] { logo, title, sub, sub2 });

        var lp = new Label { Text = "مجلد اللعبة:", AutoSize = true, Location = new Point(20, 208), ForeColor = Gold };
        // The path box keeps left-to-right reading so Windows paths show in normal order inside
        // the mirrored form.
        path = new TextBox { Location = new Point(20, 234), Width = 480, BackColor = Panel2, ForeColor = Txt,
                             BorderStyle = BorderStyle.FixedSingle, RightToLeft = RightToLeft.No };
        var bBrowse = Btn("استعراض...", Panel2, Txt, new Point(512, 231), 110);
        var bAuto   = Btn("بحث تلقائي", Panel2, Txt, new Point(630, 231), 110);

        bInstall = Btn("ثبّت التعريب", Gold, Navy, new Point(20, 280), 350);
        bInstall.Height = 50; bInstall.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
        bRemove  = Btn("إزالة التعريب", Red, Color.White, new Point(390, 280), 350);
        bRemove.Height = 50; bRemove.Font = new Font("Segoe UI", 14f, FontStyle.Bold);

        bar = new ProgressBar { Location = new Point(20, 342), Width = 720, Height = 10, Style = ProgressBarStyle.Continuous };
        log = new RichTextBox { Location = new Point(20, 362), Size = new Size(720, 180), BackColor = Panel2,
                                ForeColor = Txt, BorderStyle = BorderStyle.None, ReadOnly = true,
                                Font = new Font("Segoe UI", 10f) };

        Controls.AddRange(new Control[] { head, lp, path, bBrowse, bAuto, bInstall, bRemove, bar, log });

        // Choosing a folder immediately logs whether it holds the game and whether the translation
        // is installed.
        bBrowse.Click += (s, e) => { using (var d = new FolderBrowserDialog { Description = "اختر مجلد اللعبة (الذي يحتوي Homeless.exe)" })
                                     if (d.ShowDialog(this) == DialogResult.OK) { path.Text = d.SelectedPath; Check(); } };
        bAuto.Click += (s, e) => AutoFind();
        bInstall.Click += (s, e) => Run(true);
        bRemove.Click  += (s, e) => Run(false);
        // The search runs once the form is first shown, so its log lines are visible to the user.
        Shown += (s, e) => { Log("مرحباً بك في مثبت تعريب نادر سليم.", Gold); AutoFind(); };
    }

    /// <summary>
    /// Builds a flat 30-pixel-high button with a gold border; the two main actions enlarge height
    /// and font afterward.
    /// </summary>
    Button Btn(string t, Color bg, Color fg, Point p, int w)
    {
        var b = new Button { Text = t, BackColor = bg, ForeColor = fg, FlatStyle = FlatStyle.Flat,
                             Location = p, Width = w, Height = 30, Cursor = Cursors.Hand };
        b.FlatAppearance.BorderColor = Gold2;
        return b;
    }

    static Stream Res(string n)
    {
        var a = Assembly.GetExecutingAssembly();
        // Matches by suffix so lookup works whatever namespace prefix the resource names carry;
        // the first match wins.
        return a.GetManifestResourceStream(a.GetManifestResourceNames().First(x => x.EndsWith(n)));
    }

    // ---------------- بحث تلقائي ----------------
    void Log(string s, Color? c = null) { log.SelectionStart = log.TextLength; log.SelectionColor = c ?? Txt; log.AppendText(s + "\n"); log.ScrollToCaret(); }

    void AutoFind()
    {
        var found = new List<string>();
        // Gathers candidate Steam roots from two values under the per-user key and the 32-bit-view
        // machine key; GetValue yields null for a missing key, access errors are swallowed, and
        // forward slashes become backslashes.
        foreach (string key in new[] { @"HKEY_CURRENT_USER\Software\Valve\Steam",
                                       @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Valve\Steam" })
            foreach (string v in new[] { "SteamPath", "InstallPath" })
                try { var x = Registry.GetValue(key, v, null) as string; if (x != null) found.Add(x.Replace('/', '\\')); } catch { }

        // Loops over a snapshot because library paths are appended to the same list; each "path"
        // entry in libraryfolders.vdf is pulled by regex and its doubled backslashes collapsed,
        // e.g. D:\\SteamLibrary becomes D:\SteamLibrary.
        foreach (string st in found.ToArray())
        {
            try {
                string vdf = Path.Combine(st, @"steamapps\libraryfolders.vdf");
                if (File.Exists(vdf)) foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\"")) found.Add(m.Groups[1].Value.Replace(@"\\", @"\")); } catch { }
        }
        // Adds fixed guesses on each ready fixed drive, e.g. C:\SteamLibrary, C:\Program Files
        // (x86)\Steam and C:\Games.
        foreach (var d in DriveInfo.GetDrives())
        {
            if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
            found.Add(Path.Combine(d.RootDirectory.FullName, @"SteamLibrary"));
            found.Add(Path.Combine(d.RootDirectory.FullName, @"Program Files (x86)\Steam"));
            found.Add(Path.Combine(d.RootDirectory.FullName, @"Games"));
        }
        // Duplicates are dropped case-insensitively; each root is tried as a Steam library
        // (steamapps\common) and as a parent holding the game folder, and the first folder
        // containing the marker wins and ends the search.
        foreach (string st in found.Distinct(StringComparer.OrdinalIgnoreCase))
            foreach (string g in new[] { Path.Combine(st, @"steamapps\common\Homeless"), Path.Combine(st, GameFolder) })
                if (File.Exists(Path.Combine(g, Marker))) { path.Text = g; Log("تم العثور على اللعبة: " + g, Color.LightGreen); Check(); return; }
        // Reached only when no candidate folder holds the marker executable.
        Log("لم أجد اللعبة تلقائياً. اضغط \"استعراض\" واختر مجلدها.", Color.Orange);
    }

    // ---------------- تثبيت / إزالة ----------------
    string Root() { return path.Text.Trim(); }

    /// <summary>
    /// Checks the trimmed path box for the marker executable directly inside it.
    /// </summary>
    bool Valid()
    {
        return File.Exists(Path.Combine(Root(), Marker));
    }

    void Check()
    {
        if (!Valid()) { Log("هذا المجلد لا يحتوي على اللعبة.", Color.Orange); return; }
        // Installed state is inferred from a single pak file, one of those Remove deletes.
        bool ins = File.Exists(Path.Combine(Root(), @"Homeless\Content\Paks\Homeless-Windows_P.pak"));
        Log(ins ? "الحالة: التعريب مثبت." : "الحالة: التعريب غير مثبت.");
    }

    void Run(bool install)
    {
        if (!Valid()) { Log("اختر مجلد اللعبة أولاً.", Color.Orange); return; }
        // Refuses while either game process name is running, so files are not written or deleted
        // under a running game.
        if (System.Diagnostics.Process.GetProcessesByName("Homeless-Win64-Shipping").Length > 0 ||
            System.Diagnostics.Process.GetProcessesByName(GameFolder).Length > 0)
        { Log("أغلق اللعبة أولاً ثم أعد المحاولة.", Color.Orange); return; }

        // Both buttons stay off until the worker ends, so install and remove runs cannot overlap.
        bInstall.Enabled = bRemove.Enabled = false;
        bar.Value = 0;
        // The path is read on the UI thread before the worker starts, since the worker must not
        // touch controls.
        string root = Root();
        // A background thread keeps the window responsive and lets the process exit if the window
        // closes mid-run; any exception is logged through UI, and re-enabling runs either way.
        new Thread(() => {
            try { if (install) Install(root); else Remove(root); }
            catch (Exception ex) { UI(() => Log("خطأ: " + ex.Message + "\nلم يتضرر شيء، أعد المحاولة.", Color.Salmon)); }
            UI(() => { bInstall.Enabled = bRemove.Enabled = true; });
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// BeginInvoke queues the action on the UI thread without waiting, so updates appear in the
    /// order they were posted.
    /// </summary>
    void UI(Action a) { BeginInvoke(a); }

    void Install(string root)
    {
        UI(() => Log("جارٍ نسخ ملفات التعريب..."));
        byte[] packed;
        // Loads the whole embedded payload into memory, decompresses it and splits it into
        // relative-path and contents pairs.
        using (var s = Res("payload.lzms")) { var ms = new MemoryStream(); s.CopyTo(ms); packed = ms.ToArray(); }
        var files = Lzms.Unbundle(Lzms.Unpack(packed));
        int done = 0, total = files.Count;
        foreach (var kv in files)
        {
            // Entry names are relative paths, so files land under the game root; missing
            // directories are created and existing files overwritten.
            string dest = Path.Combine(root, kv.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            File.WriteAllBytes(dest, kv.Value);
            done++;
            // pct is a fresh local each pass, so every queued lambda shows its own value; e.g. 3
            // of 8 files gives 300 / 8 = 37.
            int pct = done * 100 / total;
            UI(() => bar.Value = pct);
        }
        // Queued after all per-file updates, so the full bar and success lines appear last.
        UI(() => { bar.Value = 100; Log("تم تثبيت التعريب بنجاح! استمتع باللعبة.", Color.LightGreen); Log("تعريب: نادر سليم V1", Gold); });
    }

    void Remove(string root)
    {
        // نحذف فقط ملفات التعريب، لا شيء آخر
        string mine = Path.Combine(root, @"Homeless\Content\Localization\Game");
        // Deletes the whole Localization\Game tree, then each listed pak, ucas and utoc file only
        // if present, so running removal twice does nothing more.
        if (Directory.Exists(mine)) Directory.Delete(mine, true);
        foreach (string pak in new[] { "Homeless-Windows_P.pak", "Homeless-Windows_Img_P.pak", "Homeless-Windows_Img_P.ucas", "Homeless-Windows_Img_P.utoc" })
        { string p = Path.Combine(root, @"Homeless\Content\Paks", pak); if (File.Exists(p)) File.Delete(p); }
        // The bar jumps straight to full because removal reports no intermediate steps.
        UI(() => { bar.Value = 100; Log("تمت إزالة التعريب. اللعبة عادت كما كانت.", Color.LightGreen); });
    }
}
