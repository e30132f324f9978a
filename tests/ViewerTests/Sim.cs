// Writes the simulation files (.evdf) and STL files that the tests open, and runs the player on them.
using System.Diagnostics;
using System.Text;

namespace ViewerTests;

/// <summary>
/// Each field feeds one section of Bytes(); tests change fields before calling it.
/// </summary>
public class Sim {
    public int Version = 1;
    /// <summary>
    /// Chain X, A, B, T1: X slides along x, A sits 100 along from X, B uses DH a 10 and d 5, and T1
    /// is 50 along B's z.
    /// </summary>
    public string Links = Link("PRISMATIC_LINK", "X", "", "0 0 0 0 0 0", "X")
        + Link("REVOLUTE_LINK", "A", "X", "100 0 0 0 0 0", "Z")
        + "<REVOLUTE_LINK NAME=\"B\" PARENT=\"A\" USEDH=\"TRUE\"><A>10</A><ALPHA>0</ALPHA><D>5</D><THETA>0</THETA>"
        + "<DHCONV_FACTOR>1</DHCONV_FACTOR><DHCONV_OFFSET>0</DHCONV_OFFSET></REVOLUTE_LINK>"
        + Link("FIXED_LINK", "T1", "B", "0 0 50 0 0 0", "X");
    public string MachineAssembly = "";
    public string MachineT = "0 0 0 0 0 0";
    public List<(string parent, byte[] blob)> Shapes = new() { ("MAC.X", Shape("u1", "slide", 1)), ("MAC.A", Shape("u2", "arm", 1)) };
    public int Controllers = 1;
    public string[] Axes = { "X", "A" };
    public int Items = 10;
    /// <summary>
    /// Axis 0 at item 3 is 1 × 10 × 3 = 30.
    /// </summary>
    public Func<int, int, float> Position = (axis, i) => (axis + 1) * 10 * i;
    public Func<int, int> Config = i => i < 5 ? 0 : 1;
    public Func<int, int, int> Line = (c, i) => i / (2 + c);
    public List<byte[]> KineDeps = new();
    /// <summary>
    /// Per config: the tool indices and a dependency index into KineDeps, or -1 for none.
    /// </summary>
    public List<(int[] tools, int kinedep)> Configs = new() { (new[] { 0 }, -1), (new[] { 1 }, -1) };
    public List<(int item, int code, string text)> Messages = new();
    public List<byte[]> Tools = new() { Shape("t0", "tool0", 1), Shape("t1", "tool1", 1) };

    public static string Link(string type, string name, string parent, string t, string dir, string assembly = "") {
        return $"<{type} NAME=\"{name}\" PARENT=\"{parent}\"><T_START>{t}</T_START><DIR TYPE=\"{dir}\"/><Q_START>0</Q_START>"
            + $"<SCALE_FACTOR>1</SCALE_FACTOR><ASSEMBLY>{assembly}</ASSEMBLY></{type}>";
    }

    public static string XmlShape(string name, string path, string t) {
        return $"<SHAPE NAME=\"{name}\" TYPE=\"FILE\" VISIBLE=\"TRUE\"><DIFFUSE_COLOR>0.5 0.5 0.5</DIFFUSE_COLOR>"
            + $"<TRANSPARENCY>0</TRANSPARENCY><PATH>{path}</PATH><T>{t}</T></SHAPE>";
    }


    // A shape blob: uid, name, colour (0.2 0.4 0.8), no transparency, the pose (0,0,0) and (1,0,0,0), a mesh.
    public static byte[] Shape(string uid, string name, int triangles) {
        var s = new Bin();
        s.Int(0); s.Str(uid); s.Str(name);
        foreach (float f in new[] { 0.2f, 0.4f, 0.8f, 0, 0, 0, 0, 1, 0, 0, 0 }) s.Float(f);
        s.Int(triangles);
        for (int i = 0; i < triangles; i++) foreach (float f in new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }) s.Float(f);
        return s.ToArray();
    }

    // A pose: translation, then the quaternion x y z w.
    public static byte[] Pose(float x, float y, float z) {
        var s = new Bin();
        foreach (float f in new[] { x, y, z, 0, 0, 0, 1 }) s.Float(f);
        return s.ToArray();
    }

    /// <summary>
    /// Writes the sections in a fixed order: header, plant XML, shapes, channels with their
    /// programs, dependencies, configs, items, messages, tools.
    /// </summary>
    public byte[] Bytes() {
        var b = new Bin();
        b.Int(Version);
        foreach (string h in new[] { "evdf", "test", "2026-01-01", "1" }) b.Str(h);
        b.Str($"<PLANT><MACHINETOOL NAME=\"MAC\"><T>{MachineT}</T>{Links}<ASSEMBLY>{MachineAssembly}</ASSEMBLY></MACHINETOOL></PLANT>");
        b.Int(Shapes.Count);
        // An int 0 is written between each shape's parent name and its blob.
        foreach (var (parent, blob) in Shapes) { b.Str(parent); b.Int(0); b.Bytes(blob); }
        b.Int(Controllers);
        b.Int(Axes.Length);
        foreach (string a in Axes) b.Str(a);
        b.Int(Controllers);
        for (int c = 0; c < Controllers; c++) {
            b.Str("prog" + c + ".nc");
            b.Int(10);
            // Every program has ten lines, "N0 CH0" to "N9 CH0" for channel 0.
            for (int l = 0; l < 10; l++) b.Str("N" + l + " CH" + c);
        }
        b.Int(KineDeps.Count);
        foreach (byte[] k in KineDeps) b.Bytes(k);
        b.Int(Configs.Count);
        for (int k = 0; k < Configs.Count; k++) {
            b.Int(Configs[k].tools.Length);
            foreach (int t in Configs[k].tools) b.Int(t);
            b.Int(Configs[k].kinedep);
            b.Int(Controllers);
            // Each config carries one info string per channel, such as "info 1 ch0".
            for (int c = 0; c < Controllers; c++) b.Str("info " + k + " ch" + c);
        }
        b.Int(Items);
        for (int i = 0; i < Items; i++) {
            for (int a = 0; a < Axes.Length; a++) b.Float(Position(a, i));
            b.Int(Config(i));
            // Each item stores, per channel, its line and then the channel index.
            for (int c = 0; c < Controllers; c++) { b.Int(Line(c, i)); b.Int(c); }
            // Item times step by 1000.5 s, so item 4 is at 4002 s.
            b.Float(i * 1000.5f);
        }
        b.Int(Messages.Count);
        // Each message's note is its text prefixed "note of ", which the tests look for.
        foreach (var (item, code, text) in Messages) { b.Int(item); b.Int(code); b.Str(text); b.Str("note of " + text); }
        b.Int(1);
        b.Str("MAC"); b.Str("T1");
        b.Int(Tools.Count);
        // Each tool is written with its index, "T" plus index, "MAC", a 1, then its blob's byte
        // count before the blob.
        for (int t = 0; t < Tools.Count; t++) { b.Int(t); b.Str("T" + t); b.Str("MAC"); b.Int(1); b.Int(Tools[t].Length); b.Bytes(Tools[t]); }
        return b.ToArray();
    }

    // A binary STL of that many triangles, each (0,0,0) (1,0,0) (0,1,0).
    public static byte[] Stl(int triangles) {
        var s = new Bin();
        // Binary STL layout: an 80-byte header, the triangle count, then per triangle a normal and
        // three vertices, followed by a 2-byte attribute field.
        s.Bytes(new byte[80]);
        s.Int(triangles);
        for (int i = 0; i < triangles; i++) {
            foreach (float f in new float[] { 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0 }) s.Float(f);
            s.Bytes(new byte[2]);
        }
        return s.ToArray();
    }
}

// Little-endian ints, floats, strings (byte count, then UTF-8) and raw bytes.
public class Bin : MemoryStream {
    public void Int(int v) => Write(BitConverter.GetBytes(v));
    public void Float(float v) => Write(BitConverter.GetBytes(v));
    /// <summary>
    /// The count is the UTF-8 byte count, not the character count, so non-ASCII names keep their
    /// length right.
    /// </summary>
    public void Str(string s) { Int(Encoding.UTF8.GetByteCount(s)); Bytes(Encoding.UTF8.GetBytes(s)); }
    public void Bytes(byte[] b) => Write(b);
}

public static class Player {
    // A fresh folder, the current folder of the player.
    public static string Folder() => Directory.CreateTempSubdirectory("viewer").FullName;

    public static string Write(string dir, string name, byte[] bytes) {
        string path = Path.Combine(dir, name);
        // Creates any subfolder in name first, so names such as "sub/a.stl" can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, bytes);
        return path;
    }

    // Runs the player in dir on the commands, one a line, and gives back what it printed.
    public static string Run(string dir, string commands, string file = null, string browse = null) {
        // DOTNET_HOST_PATH is used when set, else "dotnet" from the path.
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") {
            WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true,
        };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UnityPlayer.dll"));
        if (file != null) psi.ArgumentList.Add(file);
        // An inherited BROWSE_FILE is removed so it reaches the player only when browse is given.
        psi.Environment.Remove("BROWSE_FILE");
        if (browse != null) psi.Environment["BROWSE_FILE"] = browse;
        using var p = Process.Start(psi);
        // "; " separates commands, so each becomes a line of standard input. Closing input ends
        // the player's read loop even without `quit`.
        p.StandardInput.Write(commands.Replace("; ", "\n") + "\n");
        p.StandardInput.Close();
        // Reading all output before WaitForExit keeps the player from blocking on a full output
        // pipe.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    // The lines of the output that begin with the prefix.
    public static string[] Lines(string output, string prefix) => output.Split('\n').Where(l => l.StartsWith(prefix)).ToArray();
}
