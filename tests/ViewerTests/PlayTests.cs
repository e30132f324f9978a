/*
 * Plays, steps and seeks through one file and checks node poses, tool shapes, the scrollbar value
 * and the overlay boxes. Axis X sits at 10 × item, and items 5 on use config 1, with tool 1 and
 * dependency 0. Channel 0's line is item / 2 and channel 1's is item / 3, which sets where a step
 * stops.
 */
namespace ViewerTests;

public class PlayTests {
    // Three axes, two channels, a tool swap and a kinematic dependency config from item 5 on.
    static string Open(out string dir, int verbosity = -1) {
        dir = Player.Folder();
        // The dependency blob is two entries, each a count of 1, two names and a Pose.
        var dep = new Bin();
        dep.Int(1); dep.Str("MAC.T1"); dep.Str("MAC.B"); dep.Bytes(Sim.Pose(0, 0, 77));
        dep.Int(1); dep.Str("u1"); dep.Str("MAC.A"); dep.Bytes(Sim.Pose(1, 2, 3));
        var sim = new Sim { Axes = new[] { "X", "A", "B" }, Controllers = 2, Items = 20, KineDeps = { dep.ToArray() } };
        // Config 1 keeps tool 1 and takes dependency 0, so only items 5 on are affected.
        sim.Configs[1] = (new[] { 1 }, 0);
        return Player.Write(dir, "p.evdf", sim.Bytes());
    }

    static string Run(string commands) {
        string file = Open(out string dir);
        return Player.Run(dir, "frames 1; " + commands, file);
    }

    [Fact]
    public void PlayMovesTheAxesSwapsToolsAppliesDependenciesAndPauses() {
        string shown = Run("click 160 40; frames 2; scene; frames 3; scene; click 160 40; frames 3; show");
        string[] scenes = shown.Split("camera pos");
        Assert.Contains("node X pos (20.00, -0.00, 0.00)", scenes[0]);
        Assert.Contains("shape MAC.T1.tool0", scenes[0]);
        // X = 10 × item, so 20 and 50 mean items 2 and 5; item 5 is the first on config 1, so
        // tool1 replaces tool0 and T1 moves.
        Assert.Contains("node X pos (50.00, -0.00, 0.00)", scenes[1]);
        Assert.Contains("node T1 pos (148.26, -9.85, 82.00)", scenes[1]);
        Assert.Contains("shape MAC.X.slide (MAC.X.slide) pos (147.86, -0.64, 3.00)", scenes[1]);
        Assert.Contains("shape MAC.T1.tool1", scenes[1]);
        Assert.DoesNotContain("tool0", scenes[1]);
        Assert.Contains("scrollbar 7 ", scenes[2]);
        Assert.Contains("button play", scenes[2]);
    }

    [Fact]
    public void PlayStopsAtTheEndOrStartsOverInLoopMode() {
        string once = Run("click 160 40; frames 25; show");
        // With 20 items, 25 frames run past the end, and the player stops back at 0 with the play
        // button showing.
        Assert.Contains("scrollbar 0 ", once);
        Assert.Contains("button play", once);
        string loop = Run("click 600 40; click 200 430; click 512 730; click 160 40; frames 22; show");
        Assert.Contains("scrollbar 2 ", loop);
        Assert.Contains("button pause", loop);
    }

    [Fact]
    public void RestartGoesBackToTheFirstStepWithoutTools() {
        string shown = Run("click 160 40; frames 7; click 160 40; click 100 40; frames 1; show; scene");
        Assert.Contains("scrollbar 0 ", shown);
        Assert.DoesNotContain("shape MAC.T1.tool", shown);
    }

    [Fact]
    public void StepStopsWhereAChannelsLineChanges() {
        string shown = Run("click 340 40; frames 1; show; click 340 40; frames 1; show; click 260 40; frames 1; show");
        // From item 0 the next line change is item 2 (channel 0: 0 to 1), then item 3 (channel 1:
        // 0 to 1); stepping back from 3 returns to 2.
        Assert.Equal(new[] { "2", "3", "2" }, Player.Lines(shown, "scrollbar").Select(l => l.Split(' ')[1]));
        // A step in the frame that loads the file, before the timeline has put the plant at step 0.
        string file = Open(out string dir);
        Assert.Contains("scrollbar 2 ", Player.Run(dir, "release 0 340 40; show", file));
    }

    [Fact]
    public void TimelineClickMovesThePlant() {
        string shown = Run("click 571 110; frames 1; show; scene");
        // Item 11 puts X at 10 × 11 = 110.
        Assert.Contains("scrollbar 11 ", shown);
        Assert.Contains("node X pos (110.00, -0.00, 0.00)", shown);
    }

    [Fact]
    public void OverlayShowsLessAsVerbosityGoesDown() {
        string shown = Run("click 237 110; frames 1; show; click 600 40; click 261 220; click 512 730; frames 1; show; "
            + "click 600 40; click 197 220; click 512 730; frames 1; show; click 600 40; click 121 220; click 512 730; frames 1; show");
        string[][] levels = shown.Split("button browseproj").Skip(1)
            .Select(l => Player.Lines(l, "box \"").Where(b => !b.StartsWith("box \"\"")).Select(b => b.Substring(4, b.IndexOf(" (") - 4)).ToArray()).ToArray();
        Assert.Equal(new[] { "\"01:06:42\"", "\"[CH1] prog0.nc, 2\"", "\"info 0 ch0\"", "\"N2 CH0\"", "\"[CH2] prog1.nc, 1\"", "\"info 0 ch1\"", "\"N1 CH1\"" }, levels[0]);
        Assert.Equal(new[] { "\"01:06:42\"", "\"[CH1] prog0.nc, 2\"", "\"[CH2] prog1.nc, 1\"" }, levels[1]);
        Assert.Equal(new[] { "\"01:06:42\"" }, levels[2]);
        Assert.Empty(levels[3]);
    }

    [Fact]
    public void SettingsSetTheirValuesAndClose() {
        string shown = Run("click 600 40; click 121 100; click 146 330; click 200 430; frames 1; show; click 512 730; click 160 40; frames 2; show");
        string[] parts = shown.Split("button back");
        Assert.Equal(new[] { "1", "4", "3" }, Player.Lines(parts[0], "scrollbar").Select(l => l.Split(' ')[1]));
        Assert.Contains("button checked", parts[0]);
        Assert.Contains("scrollbar 6 ", parts[1]);
    }

    [Fact]
    public void LogoShowsTheProductInfoUntilBack() {
        string shown = Run("click 40 40; frames 1; show; click 512 730; frames 1; show");
        string[] parts = shown.Split("button back");
        Assert.Equal(3, Player.Lines(parts[0], "label").Length);
        Assert.Contains("button logo", parts[1]);
    }

    [Fact]
    public void EscapeEndsThePlayer() {
        // The escape key makes the player quit before reading `show`, so no button is printed.
        Assert.DoesNotContain("button", Run("key escape; show"));
    }
}
