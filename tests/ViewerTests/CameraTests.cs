/*
 * Drives the player with scripted mouse, wheel and touch commands and compares the camera lines
 * that each `scene` prints: zoom shows in the fov value, turning and panning in the pose. Drags
 * that start at y 100, or that follow the click at 600 40, must leave the camera still. Poses are
 * parsed back into numbers to check the pan against the pan sphere from `gizmos` and the last view
 * against the origin.
 */
namespace ViewerTests;

public class CameraTests {
    /// <summary>
    /// Each `scene` ends with one camera line, so c[k] is the camera after the k-th `scene` of the
    /// script.
    /// </summary>
    static string[] Cameras(string output) => Player.Lines(output, "camera").Select(l => l.Trim()).ToArray();
    /// <summary>
    /// Splitting on brackets and commas leaves bare numbers: a camera line gives position x y z,
    /// then rotation x y z w; a sphere line gives four colour values, then its centre. Pieces such
    /// as " fov 48" or "r=100" fail to parse and are dropped.
    /// </summary>
    static float[] Numbers(string line) => line.Split('(', ')', ',').Select(s => float.TryParse(s, out float f) ? f : float.NaN).Where(f => !float.IsNaN(f)).ToArray();

    [Fact]
    public void MouseZoomsTurnsAndPansOutsideTheButtonsAndPanels() {
        string dir = Player.Folder();
        string file = Player.Write(dir, "a.evdf", new Sim().Bytes());
        string output = Player.Run(dir, "frames 1; scene; wheel 1; scene; wheel -1; scene; "
            + "press 0 500 500; move 600 500; scene; frames 2; scene; release 0 600 500; "
            + "press 2 500 500; move 520 500; release 2 520 500; scene; gizmos none; "
            + "press 0 500 100; move 600 100; release 0 600 100; scene; "
            + "click 600 40; press 0 500 500; move 600 500; release 0 600 500; click 512 730; scene; click 680 40; frames 1; scene", file, file);
        string[] c = Cameras(output);
        Assert.EndsWith("fov 48", c[1]);
        Assert.EndsWith("fov 57.6", c[2]);
        Assert.NotEqual(c[2], c[3]);
        Assert.Equal(c[3], c[4]);
        // Only the text before " rot" is compared, so this checks that the button-2 drag moved the
        // position itself.
        Assert.NotEqual(c[4].Split(" rot")[0], c[5].Split(" rot")[0]);
        // The pan sphere, the next orbit's centre, moved as far as the camera did.
        float[] before = Numbers(c[4]), after = Numbers(c[5]), pan = Numbers(Player.Lines(output, "sphere")[0]);
        // pan[4..6] is the sphere centre, and each axis must equal the camera's displacement
        // within 0.05.
        for (int i = 0; i < 3; i++) Assert.Equal(after[i] - before[i], pan[4 + i], 0.05f);
        // Neither later drag moves the camera: not the one pressed at y 100, and not the one made
        // after the click at 600 40.
        Assert.Equal(c[5], c[6]);
        Assert.Equal(c[5], c[7]);
        // After the file opens again, the camera looks at the origin from where it stands.
        float[] v = Numbers(c[8]);
        var (px, py, pz, x, y, z, w) = (v[0], v[1], v[2], v[3], v[4], v[5], v[6]);
        // Rotating the unit z axis by the quaternion (x, y, z, w) gives this forward vector;
        // looking at the origin means it equals minus the position over its length, to two
        // decimals.
        var forward = (2 * (x * z + w * y), 2 * (y * z - w * x), 1 - 2 * (x * x + y * y));
        float length = MathF.Sqrt(px * px + py * py + pz * pz);
        Assert.Equal(-px / length, forward.Item1, 2);
        Assert.Equal(-py / length, forward.Item2, 2);
        Assert.Equal(-pz / length, forward.Item3, 2);
    }

    [Fact]
    public void TouchTurnsPansAndPinchZooms() {
        string[] c = Cameras(Player.Run(Player.Folder(), "frames 1; scene; touch 500 500 10 0; scene; frames 1; "
            + "touch2 400 500 10 0 600 500 10 0; touch2 400 500 10 0 601 500 10 0; scene; frames 1; "
            + "touch2 400 500 -10 0 600 500 10 0; touch2 390 500 -10 0 610 500 10 0; scene"));
        // One touch changes the pose, a pair with the same numbers pans at fov 60, and a pair with
        // opposite x numbers zooms to fov 51.
        Assert.NotEqual(c[0], c[1]);
        Assert.NotEqual(c[1].Split(" rot")[0], c[2].Split(" rot")[0]);
        Assert.EndsWith("fov 60", c[2]);
        Assert.EndsWith("fov 51", c[3]);
    }

    [Fact]
    public void GizmosDrawTheSelectedNodeShapeAndThePanSphere() {
        string dir = Player.Folder();
        string file = Player.Write(dir, "a.evdf", new Sim().Bytes());
        string[] parts = Player.Run(dir, "frames 1; gizmos B; gizmos MAC.X.slide", file).Split("-- others");
        // Split on '\n', the trailing newline leaves an empty last element, so [^5] is the first
        // of four lines. The line runs from A's origin (100, 0, 0), set by its T_START, to B at DH
        // a 10 and d 5, giving (110, 0, 5).
        Assert.StartsWith("line RGBA(1.00, 0.92, 0.02, 1.00) (100.00, -0.00, 0.00) -> (110.00, -0.00, 5.00)", parts[0].Split('\n')[^5]);
        Assert.Equal(4, Player.Lines(parts[0], "line").Length);
        Assert.StartsWith("sphere RGBA(1.00, 0.00, 1.00, 1.00) (0.00, 0.00, 0.00) r=100", parts[1].Trim());
        Assert.Equal(3, Player.Lines(parts[1], "line").Length);
    }
}
