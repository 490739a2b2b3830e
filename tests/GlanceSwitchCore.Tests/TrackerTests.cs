using System.Numerics;
using GlanceSwitch.Core.Tracking;
using GlanceSwitch.Stubs;

namespace GlanceSwitchCore.Tests;

public class TrackerTests
{
    /// <summary>A 468-point mesh in crop pixels: a face 90 wide, turned by yaw and tipped by pitch
    /// (degrees) about its own centre, set in the middle of the 192-pixel crop.</summary>
    internal static Vector3[] Mesh(double yaw, double pitch)
    {
        var points = new Vector3[468];
        for (var i = 0; i < points.Length; i++)
        {
            var a = i * 2 * Math.PI / points.Length;
            points[i] = new Vector3((float)(45 * Math.Cos(a)), (float)(55 * Math.Sin(a)), 0);
        }
        // The points HeadAngles reads: eye corners and face edges across, forehead to chin and
        // nose bridge to lip down.
        (int, float, float)[] named = [(33, -30, -10), (133, -10, -10), (362, 10, -10), (263, 30, -10),
            (234, -45, 0), (454, 45, 0), (10, 0, -55), (152, 0, 55), (168, 0, -10), (0, 0, 25)];
        foreach (var (i, x, y) in named) points[i] = new Vector3(x, y, 0);
        var rotate = Matrix4x4.CreateRotationX((float)(-pitch * Math.PI / 180)) * Matrix4x4.CreateRotationY((float)(-yaw * Math.PI / 180));
        return points.Select(p => Vector3.Transform(p, rotate) + new Vector3(96, 96, 0)).ToArray();
    }

    [Fact]
    public void Head_angles_come_back_from_a_turned_mesh()
    {
        var (yaw, pitch) = FaceTracker.HeadAngles(Mesh(-15, 10));
        Assert.Equal(-15, yaw, 0.5);
        Assert.Equal(10, pitch, 0.5);
    }

    /// <summary>Models whose constants describe one face: a detection at (u, v) of the frame,
    /// width w, a mesh turned by yaw, and eyes with the pupil above the eye's middle.</summary>
    private static string Models(double u, double v, double w, double yaw, float score = 10)
    {
        var dir = Path.Combine(Path.GetTempPath(), "gs-models-" + Guid.NewGuid().ToString("N"));
        var regressors = new float[896 * 16];
        var scores = Enumerable.Repeat(-20f, 896).ToArray();
        // Anchor 0 sits at (0.5/16, 0.5/16); offsets are in detector pixels.
        float At(double fraction) => (float)((fraction - 0.5 / 16) * 128);
        float[] box = [At(u), At(v), (float)(w * 128), (float)(w * 128), At(u - w / 4), At(v - w / 8), At(u + w / 4), At(v - w / 8)];
        box.CopyTo(regressors, 0);
        scores[0] = score;
        var mesh = Mesh(yaw, 0).SelectMany(p => new[] { p.X, p.Y, p.Z }).ToArray();
        var eyes = new float[213];
        void Put(float[] a, int i, float x, float y) { a[i * 3] = x; a[i * 3 + 1] = y; }
        for (var i = 0; i < 71; i++) Put(eyes, i, 32, 32);
        Put(eyes, 0, 18, 32);
        Put(eyes, 8, 46, 32);
        Put(eyes, 4, 32, 26);
        Put(eyes, 12, 32, 38);
        var iris = new float[15];
        Put(iris, 0, 32, 29);
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "face_detection_short_range.onnx"), OnnxModels.Detector(regressors, scores));
        File.WriteAllBytes(Path.Combine(dir, "face_landmark.onnx"), OnnxModels.Mesh(mesh, 10));
        File.WriteAllBytes(Path.Combine(dir, "iris_landmark.onnx"), OnnxModels.Iris(eyes, iris));
        return dir;
    }

    private static Frame Grey(int size) => new(Enumerable.Repeat((byte)128, size * size * 4).ToArray(), size, size, size * 4);

    [Fact]
    public void A_face_is_read_from_a_frame_and_smoothed_into_a_pose()
    {
        using var tracker = new FaceTracker(Models(0.4, 0.55, 0.4, yaw: 20));
        var (status, reading) = tracker.Process(Grey(256));

        Assert.Equal(FaceStatus.Found, status);
        Assert.Equal(20, reading!.Yaw, 0.5);
        Assert.Equal(0, reading.Pitch, 0.5);
        // The mesh is 90·cos 20° of 192 crop pixels, the crop 1.5 × 0.4 of the frame.
        Assert.Equal(90 * Math.Cos(20 * Math.PI / 180) / 192 * 0.6, reading.FaceWidth, 0.01);
        Assert.Equal(0.4, reading.FaceX, 0.01);
        Assert.Equal(0.55, reading.FaceY, 0.01);
        // The pupil sits 3 of 28 pixels above the corner line; the lids are 12 apart.
        Assert.Equal(3 / 28.0, reading.Eyes!.Value.Y, 0.01);
        Assert.Equal(12 / 28.0, reading.Eyes.Value.Openness, 0.01);

        var pose = new PoseSmoother().Add(reading, 0)!.Value;
        Assert.Equal(reading.Yaw, pose.Yaw);
        Assert.Equal(reading.Eyes.Value.Y, pose.EyeY);
        Assert.Equal(reading.FaceHeight, pose.FaceHeight);

        // The tracked box carries on to the next frame.
        Assert.Equal(FaceStatus.Found, tracker.Process(Grey(256)).status);
    }

    [Fact]
    public void A_weak_detection_is_no_face_and_a_distant_face_is_too_small()
    {
        using (var weak = new FaceTracker(Models(0.5, 0.5, 0.4, 0, score: -2)))
            Assert.Equal((FaceStatus.NoFace, null), weak.Process(Grey(256)));
        using var far = new FaceTracker(Models(0.5, 0.5, 0.05, 0));
        Assert.Equal((FaceStatus.TooSmall, null), far.Process(Grey(256)));
    }

    [Fact]
    public void The_shipped_placeholder_models_find_no_face_in_noise()
    {
        // As the app's self-test does, from the Models folder beside the executable.
        using var tracker = new FaceTracker(FaceTracker.DefaultModelDirectory);
        var noise = new byte[1280 * 720 * 4];
        new Random(1).NextBytes(noise);
        Assert.Equal(FaceStatus.NoFace, tracker.Process(new Frame(noise, 1280, 720, 1280 * 4)).status);
    }
}
