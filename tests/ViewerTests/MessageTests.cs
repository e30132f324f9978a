/*
 * Builds a file with three messages and steps the player through them, reading each `show` and
 * `scene`. Colliding shapes blink between cyan and red. A collision naming no existing shapes
 * shows a CRASH label and leaves every shape in its own colour.
 */
namespace ViewerTests;

public class MessageTests {
    [Fact]
    public void MessagesJumpShowTheirPanelAndBlinkTheCollidingShapes() {
        string dir = Player.Folder();
        var sim = new Sim {
            Shapes = { ("MAC.A", Sim.Shape("u3", "huge", 20001)) },
            Messages = { (2, 5, "plain"), (4, 31, "Collision: MAC.X.slide*MAC.A.huge"), (7, 31, "Collision: MAC.X.nothere*MAC.A.alsonot") },
        };
        string file = Player.Write(dir, "m.evdf", sim.Bytes());
        // Split on "camera pos", steps[0] holds two `show` outputs and a scene, steps[1] and
        // steps[2] end in a scene, and steps[3] is the last `show`.
        string shown = Player.Run(dir, "frames 1; click 500 40; frames 1; show; click 540 170; frames 1; show; "
            + "click 500 40; frames 1; scene; frames 6; scene; click 500 40; frames 1; show; scene; click 420 40; frames 1; show", file);
        string[] steps = shown.Split("camera pos");
        // own is the colour 0.2 0.4 0.8 that Sim.Shape writes into every shape blob.
        string cyan = "RGBA(0.00, 1.00, 1.00, 1.00)", red = "RGBA(1.00, 0.00, 0.00, 1.00)", own = "RGBA(0.20, 0.40, 0.80, 1.00)";

        Assert.Contains("scrollbar 2 ", steps[0]);
        Assert.Contains("label \"plain\"", steps[0]);
        Assert.Contains("label \"note of plain\"", steps[0]);
        // The click at 540 170 falls inside this rect: 540 - 522 = 18 and 170 - 150 = 20, both
        // under 40.
        Assert.Contains("button checked (522, 150, 40, 40)", steps[0].Split("label \"note of plain\"")[1]);
        Assert.EndsWith(cyan, Player.Lines(steps[0], "shape MAC.X.slide")[0]);
        Assert.All(Player.Lines(steps[0], "subshape MAC.A.huge/"), l => Assert.EndsWith(red, l));
        // Six frames later the colours have swapped, which is the blink.
        Assert.EndsWith(red, Player.Lines(steps[1], "shape MAC.X.slide")[0]);
        Assert.All(Player.Lines(steps[1], "subshape MAC.A.huge/"), l => Assert.EndsWith(cyan, l));

        Assert.Contains("label \"CRASH\"", steps[2]);
        Assert.Contains("label \"note of Collision: MAC.X.nothere*MAC.A.alsonot\"", steps[2]);
        // The shapes are slide, arm and huge; the 20001-triangle huge appears as two subshapes.
        Assert.Equal(3, Player.Lines(steps[2], "shape MAC.").Count(l => l.EndsWith(own)));
        Assert.Equal(2, Player.Lines(steps[2], "subshape MAC.A.huge/").Count(l => l.EndsWith(own)));
        Assert.Contains("scrollbar 4 ", steps[3]);
        Assert.Contains("label \"note of Collision: MAC.X.slide*MAC.A.huge\"", steps[3]);
    }
}
