using System.Numerics;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace GlanceSwitch.Core.Tracking;

/// <summary>Face detection → 468-point mesh → per-eye iris shape in one webcam frame.
/// MediaPipe's BlazeFace detector says where the face is, the mesh model says where 468
/// landmarks are on it, and the iris model predicts each eye's own set of points from the
/// corners the mesh just gave. The iris model is where the reading comes from: its points
/// are the eye's contour and the iris, and how those sit against the corners is
/// where the eye is looking and how open it is.</summary>
public sealed class FaceTracker : IDisposable
{
    private readonly InferenceSession _detector, _mesh, _iris;

    private const int DetectorSize = 128;
    private const int MeshSize = 192;
    private const int IrisSize = 64;

    /// <summary>A face narrower than this share of the frame is too far away to read.</summary>
    public const double MinFaceWidth = 0.08;

    /// <summary>How often the detector runs again while a face is being tracked.</summary>
    private const int RedetectEveryFrames = 30;

    private RotatedRect? _roi;
    private int _framesSinceDetect;

    public FaceTracker(string modelDirectory)
    {
        // All three sessions share these options: two threads within an operator and sequential
        // execution.
        using var options = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
            IntraOpNumThreads = 2, InterOpNumThreads = 1,
        };
        _detector = new InferenceSession(Path.Combine(modelDirectory, "face_detection_short_range.onnx"), options);
        _mesh = new InferenceSession(Path.Combine(modelDirectory, "face_landmark.onnx"), options);
        _iris = new InferenceSession(Path.Combine(modelDirectory, "iris_landmark.onnx"), options);
    }

    /// <summary>The models ship beside the executable.</summary>
    public static string DefaultModelDirectory =>
        Path.Combine(AppContext.BaseDirectory, "Models");

    public void Dispose()
    {
        _detector.Dispose();
        _mesh.Dispose();
        _iris.Dispose();
    }

    /// <summary>Forgets the tracked face, so the next frame starts with a fresh detection.</summary>
    public void Reset()
    {
        _roi = null;
        _framesSinceDetect = 0;
    }

    /// <summary>Reads one frame: the tracked box is followed from frame to frame, with the
    /// detector run when there is none, every <see cref="RedetectEveryFrames"/> frames, and
    /// whenever the mesh loses the face.</summary>
    public (FaceStatus status, FaceReading? reading) Process(Frame frame)
    {
        _framesSinceDetect++;
        // Redetection also runs when no box is held. The counter resets on every detection pass,
        // whether or not a face is found.
        if (_roi is null || _framesSinceDetect >= RedetectEveryFrames)
        {
            _framesSinceDetect = 0;
            // A fresh detection replaces the tracked box only when its centre lies outside it.
            if (Detect(frame) is RotatedRect detected
                && !(_roi is RotatedRect current && Inside(current, detected.CenterX, detected.CenterY)))
                _roi = detected;
            if (_roi is null) return (FaceStatus.NoFace, null);
        }
        var points = Landmarks(frame, _roi.Value);
        if (points is null)
        {
            // The box is cleared before the retry, so if that fails the next frame starts with
            // detection.
            _roi = null;
            if (Detect(frame) is not RotatedRect retry || Landmarks(frame, retry) is not { } found)
                return (FaceStatus.NoFace, null);
            points = found;
        }
        // The next box comes from this frame's mesh, smoothed by Settle, whether the points came
        // from the held box or the retry.
        _roi = Settle(_roi, RoiFromLandmarks(points));
        var reading = Reading(frame, points);
        // The reading is measured before the size check, but a too-small face reports no reading.
        if (reading.FaceWidth < MinFaceWidth) return (FaceStatus.TooSmall, null);
        return (FaceStatus.Found, reading);
    }

    /// <summary>Keeps the current box unless the new one has moved, grown or turned by more
    /// than a small margin, so the mesh is not fed a jittering crop.</summary>
    private static RotatedRect Settle(RotatedRect? current, RotatedRect next)
    {
        if (current is not RotatedRect held) return next;
        // Thresholds are 3% of the held box's size for the centre, 6% for width, and π/60 (3°) for
        // rotation. Only one of them needs to be exceeded to take the new box.
        bool moved = Math.Abs(next.CenterX - held.CenterX) > .03 * held.Width
            || Math.Abs(next.CenterY - held.CenterY) > .03 * held.Height
            || Math.Abs(next.Width / held.Width - 1) > .06
            || Math.Abs(NormalizeRadians(next.Rotation - held.Rotation)) > Math.PI / 60;
        return moved ? next : held;
    }

    private static bool Inside(RotatedRect r, double x, double y) =>
        Math.Abs(x - r.CenterX) < r.Width / 2 && Math.Abs(y - r.CenterY) < r.Height / 2;

    /// <summary>MediaPipe's short-range detector with its anchors generated rather than
    /// read from a file: two anchors per cell on a 16×16 grid, six per cell on an 8×8 grid,
    /// which is how the model's outputs lay out.</summary>
    private static (float x, float y)[] MakeAnchors()
    {
        // The capacity is 16·16·2 + 8·8·6 = 512 + 384 = 896 anchors. The order here must match the
        // order of the model's output rows.
        var anchors = new List<(float, float)>(896);
        foreach (var (cells, perCell) in new (int cells, int perCell)[] { (16, 2), (8, 6) })
        {
            for (int y = 0; y < cells; y++)
                for (int x = 0; x < cells; x++)
                    for (int k = 0; k < perCell; k++)
                        anchors.Add(((x + .5f) / cells, (y + .5f) / cells));
        }
        return anchors.ToArray();
    }

    private static readonly (float x, float y)[] Anchors = MakeAnchors();

    // ------------------------------------------------------------------ detection

    /// <summary>Runs the short-range BlazeFace detector over the whole frame, squared to its
    /// longer side, and on a wide frame also over three squares of the frame's height along
    /// it. Every detection is decoded back into the frame's full coordinates.</summary>
    internal RotatedRect? Detect(Frame frame)
    {
        double longer = Math.Max(frame.Width, frame.Height);
        var boxes = new List<RotatedRect> { new(frame.Width / 2.0, frame.Height / 2.0, longer, longer, 0) };
        // Only frames more than 1.2 times wider than tall get the extra squares. For 640×480,
        // three 480-pixel squares are centred at x = 240, 320 and 400.
        if (frame.Width > frame.Height * 1.2)
        {
            double side = frame.Height;
            foreach (double x in new[] { side / 2, frame.Width / 2.0, frame.Width - side / 2 })
                boxes.Add(new RotatedRect(x, side / 2, side, side, 0));
        }
        var per = new List<Detection>();
        foreach (var box in boxes)
            per.AddRange(DetectIn(frame, box));
        if (per.Count == 0) return null;
        // Non-maximum suppression over the decoded boxes, and the widest face is taken as
        // the one at the desk.
        var found = new List<Detection>();
        // Highest score first, so a kept detection always beats any later one that overlaps it by
        // more than 0.3 IoU.
        foreach (var d in per.OrderByDescending(d => d.Score))
            if (!found.Any(k => IoU(k, d) > .3)) found.Add(d);
        // Among faces that survive suppression, the widest is taken to be the nearest person.
        var best = found.MaxBy(k => k.W);
        // Rotation that brings the two eye keypoints level, normalised into [-π, π).
        double angle = NormalizeRadians(-Math.Atan2(-(best.Ly - best.Ry), best.Lx - best.Rx));
        // The square crop is 1.5 times the detection's larger side, so the mesh sees the whole
        // head with margin.
        double cropSide = Math.Max(best.W, best.H) * 1.5;
        return new RotatedRect(best.X, best.Y, cropSide, cropSide, angle);
    }

    private readonly float[] _detectorInput = new float[DetectorSize * DetectorSize * 3];
    private readonly float[] _meshInput = new float[MeshSize * MeshSize * 3];

    /// <summary>One pass of the short-range detector over one square of the frame; the
    /// detections' points are in the frame's own coordinates.</summary>
    private List<Detection> DetectIn(Frame frame, RotatedRect box)
    {
        Sampler.Crop(frame, box, DetectorSize, mirror: false, lo: -1f, hi: 1f, _detectorInput);
        using var outputs = Run(_detector, _detectorInput, DetectorSize);
        var regressors = outputs.First(r => r.Name == "regressors").AsEnumerable<float>().ToArray();
        var scores = outputs.First(r => r.Name == "classificators").AsEnumerable<float>().ToArray();
        var found = new List<Detection>();
        double Px(double u) => box.CenterX + (u - .5) * box.Width;
        double Py(double v) => box.CenterY + (v - .5) * box.Height;
        for (int i = 0; i < Anchors.Length; i++)
        {
            // Sigmoid of the raw score. The clamp keeps MathF.Exp finite for extreme logits, so
            // the score stays within 0 to 1.
            float score = 1f / (1f + MathF.Exp(-Math.Clamp(scores[i], -100f, 100f)));
            if (score < .5f) continue;
            // Each anchor owns 16 regressor values. The first four are box centre and size, and
            // the next pairs are keypoints; only the first two keypoints, the eyes, are read.
            int b = i * 16;
            var (ax, ay) = Anchors[i];
            // Offsets are in detector-input pixels, so dividing by 128 makes them a share of the
            // crop. The anchor is added, then Px/Py map the result back into the frame, e.g. u =
            // 0.5 lands on box.CenterX.
            found.Add(new Detection(score,
                Px(regressors[b] / DetectorSize + ax), Py(regressors[b + 1] / DetectorSize + ay),
                regressors[b + 2] / DetectorSize * box.Width, regressors[b + 3] / DetectorSize * box.Height,
                Px(regressors[b + 4] / DetectorSize + ax), Py(regressors[b + 5] / DetectorSize + ay),
                Px(regressors[b + 6] / DetectorSize + ax), Py(regressors[b + 7] / DetectorSize + ay)));
        }
        return found;
    }

    /// <summary>One detection: score, box, and the two eye landmarks the detector returns.</summary>
    private readonly record struct Detection(double Score, double X, double Y, double W, double H,
        double Rx, double Ry, double Lx, double Ly);

    private static double IoU(Detection a, Detection b)
    {
        double left = Math.Max(a.X - a.W / 2, b.X - b.W / 2),
               right = Math.Min(a.X + a.W / 2, b.X + b.W / 2),
               top = Math.Max(a.Y - a.H / 2, b.Y - b.H / 2),
               bottom = Math.Min(a.Y + a.H / 2, b.Y + b.H / 2);
        double inter = Math.Max(0, right - left) * Math.Max(0, bottom - top);
        // The 1e-6 keeps the division finite when both boxes have zero area.
        return inter / (a.W * a.H + b.W * b.H - inter + 1e-6);
    }

    /// <summary>
    /// Wraps any angle into [-π, π). For example, 3π/2 becomes -π/2, so differences across the ±π
    /// seam stay small.
    /// </summary>
    private static double NormalizeRadians(double a) => a - 2 * Math.PI * Math.Floor((a + Math.PI) / (2 * Math.PI));

    /// <summary>The 468-point mesh over a box, returned in the frame's coordinates with the
    /// depth rescaled out of crop relative units.</summary>
    internal Vector3[]? Landmarks(Frame frame, RotatedRect roi)
    {
        Sampler.Crop(frame, roi, MeshSize, mirror: false, lo: 0f, hi: 1f, _meshInput);
        using var outputs = Run(_mesh, _meshInput, MeshSize);
        float presence = outputs.First(r => r.Name == "conv2d_31").AsEnumerable<float>().First();
        // The presence logit goes through a sigmoid. Below 0.5 the mesh is treated as having lost
        // the face.
        if (1f / (1f + MathF.Exp(-presence)) < .5f) return null;
        var raw = outputs.First(r => r.Name == "conv2d_21").AsEnumerable<float>().ToArray();
        var points = new Vector3[468];
        // The mesh gives depth in crop pixels. Multiplying by roi.Width / 192 puts it in frame
        // pixels, matching x and y.
        double depthScale = roi.Width / MeshSize;
        for (int i = 0; i < points.Length; i++)
        {
            // x and y are divided by 192 to make them crop-relative before mapping into the frame.
            var (fx, fy) = roi.ToImage(raw[i * 3] / MeshSize, raw[i * 3 + 1] / MeshSize);
            points[i] = new Vector3((float)fx, (float)fy, (float)(raw[i * 3 + 2] * depthScale));
        }
        return points;
    }

    private static RotatedRect RoiFromLandmarks(Vector3[] p)
    {
        // Uses the outer eye corners 33 and 263 for the roll of the next crop, the same convention
        // as the detector's eye keypoints.
        double angle = NormalizeRadians(-Math.Atan2(-(p[263].Y - p[33].Y), p[263].X - p[33].X));
        float minX = p.Min(v => v.X), maxX = p.Max(v => v.X), minY = p.Min(v => v.Y), maxY = p.Max(v => v.Y);
        // The 1.5 margin matches Detect, so crops from detection and from tracking are the same
        // scale.
        double s = Math.Max(maxX - minX, maxY - minY) * 1.5;
        return new RotatedRect((minX + maxX) / 2.0, (minY + maxY) / 2.0, s, s, angle);
    }

    /// <summary>Reads the frame's own mesh points into head angles, eyes and where the face
    /// sits in the frame.</summary>
    private FaceReading Reading(Frame frame, Vector3[] p)
    {
        var (yaw, pitch) = HeadAngles(p);
        float minX = p.Min(v => v.X), maxX = p.Max(v => v.X), minY = p.Min(v => v.Y), maxY = p.Max(v => v.Y);
        return new FaceReading(yaw, pitch, Eyes(frame, p),
            FaceHeight: (maxY - minY) / frame.Height,
            FaceX: (minX + maxX) / 2.0 / frame.Width, FaceY: (minY + maxY) / 2.0 / frame.Height,
            FaceWidth: (maxX - minX) / frame.Width);
    }

    /// <summary>How the head is turned and tipped, in degrees. A line across the face from
    /// the eye corners and the face's edges, a line down it from forehead to chin and from
    /// the nose bridge to the lip, made square to the first, and the direction the face
    /// points at right angles to both.</summary>
    internal static (double yaw, double pitch) HeadAngles(Vector3[] p)
    {
        // Three left-to-right pairs are summed so that noise in any one pair has less effect on
        // the axis.
        var across = p[263] - p[33] + (p[362] - p[133]) + (p[454] - p[234]);
        var down = p[152] - p[10] + (p[0] - p[168]);
        var acrossAxis = Vector3.Normalize(across);
        // The down vector has its component along across removed, making the two axes orthogonal
        // before the cross product.
        var downAxis = Vector3.Normalize(down - Vector3.Dot(down, acrossAxis) * acrossAxis);
        var facing = -Vector3.Cross(acrossAxis, downAxis);
        // Yaw is zero when facing points along -Z, toward the camera. Pitch is the elevation of
        // facing above the X–Z plane.
        double yaw = Math.Atan2(facing.X, -facing.Z) * 180 / Math.PI;
        double pitch = Math.Atan2(-facing.Y, Math.Sqrt(facing.X * facing.X + facing.Z * facing.Z)) * 180 / Math.PI;
        return (yaw, pitch);
    }

    /// <summary>What both eyes say, averaged in proportion to how much of each is showing in
    /// the frame, so an eye turned away from the camera counts for less than one square on
    /// to it.</summary>
    private EyeReading? Eyes(Frame frame, Vector3[] p)
    {
        double x = 0, y = 0, open = 0, weight = 0;
        // Each eye's two corners, and whether its crop is mirrored so both eyes read the same way round.
        foreach (var (a, b, mirrored) in new[] { (p[33], p[133], false), (p[362], p[263], true) })
        {
            // Within each pair, take the corners left to right.
            var left = a.X <= b.X ? a : b;
            var right = a.X <= b.X ? b : a;
            if (Eye(frame, left, right, mirrored) is (var reading, double area))
            {
                x += area * reading.X;
                y += area * reading.Y;
                open += area * reading.Openness;
                weight += area;
            }
        }
        // Null only when neither eye produced a reading.
        return weight <= 0 ? null : new EyeReading(x / weight, y / weight, open / weight);
    }

    // ------------------------------------------------------------------ iris model

    /// <summary>How much wider than the eye, corner to corner, the square crop fed to the
    /// iris model is.</summary>
    private const double IrisCropScale = 2.3;

    private readonly float[] _irisInput = new float[IrisSize * IrisSize * 3];

    /// <summary>One eye read by the iris model: the reading, and the squared width of the eye
    /// in the frame as its weight.</summary>
    private (EyeReading reading, double area)? Eye(Frame frame, Vector3 left, Vector3 right, bool mirrored)
    {
        double width = Math.Sqrt((right.X - left.X) * (right.X - left.X) + (right.Y - left.Y) * (right.Y - left.Y));
        // Eyes 4 frame pixels wide or less are skipped.
        if (width <= 4) return null;
        // The crop is 2.3 eye widths square and rotated so the corner line is level.
        double side = width * IrisCropScale;
        var box = new RotatedRect((left.X + right.X) / 2, (left.Y + right.Y) / 2, side, side,
            Math.Atan2(right.Y - left.Y, right.X - left.X));
        Sampler.Crop(frame, box, IrisSize, mirrored, lo: 0, hi: 1, _irisInput);
        using var outputs = Run(_iris, _irisInput, IrisSize);
        var eyes = outputs.First(r => r.Name == "output_eyes_contours_and_brows").AsEnumerable<float>().ToArray();
        var iris = outputs.First(r => r.Name == "output_iris").AsEnumerable<float>().ToArray();

        // The points are in the crop's own 64 x 64 pixels, where the eye lies level.
        (double x, double y) cornerA = PointAt(eyes, 0), cornerB = PointAt(eyes, 8);
        (double x, double y) lidA = PointAt(eyes, 4), lidB = PointAt(eyes, 12);
        var pupil = PointAt(iris, 0);

        // Gaze is the pupil's offset from the middle of the eye, along and across the eye's own axis.
        var axis = (x: cornerB.x - cornerA.x, y: cornerB.y - cornerA.y);  // corner to corner
        double span = Math.Sqrt(axis.x * axis.x + axis.y * axis.y);   // the eye's width in crop pixels
        // At 2.3 times the eye width, a 64-pixel crop should give a span near 64 / 2.3 ≈ 28
        // pixels. Spans of 10 or less, or 50 or more, are rejected as misreads.
        if (span <= 10 || span >= 50) return null;
        var ux = (x: axis.x / span, y: axis.y / span);
        double dx = pupil.x - (cornerA.x + cornerB.x) / 2, dy = pupil.y - (cornerA.y + cornerB.y) / 2;
        // Gaze is in eye widths from the eye's midpoint. For example, a pupil 7 pixels along a
        // 28-pixel span gives 0.25.
        double gazeX = (dx * ux.x + dy * ux.y) / span;
        // The across component is negated so that up in the crop reads as positive.
        double gazeY = -(dy * ux.x - dx * ux.y) / span;
        if (mirrored) gazeX = -gazeX;
        // A pupil projecting past 0.6 of the span is off the eye it was handed: a miss, and it comes back as none.
        if (Math.Abs(gazeX) >= .6 || Math.Abs(gazeY) >= .6) return null;
        // Openness is the distance between lid points 4 and 12 as a share of the span.
        double open = Math.Sqrt((lidB.x - lidA.x) * (lidB.x - lidA.x) + (lidB.y - lidA.y) * (lidB.y - lidA.y)) / span;
        // The weight is the eye's width squared in frame pixels, so a foreshortened eye counts for
        // less.
        return (new EyeReading(gazeX, gazeY, open), width * width);
    }

    internal static (double x, double y) PointAt(float[] array, int i) => (array[i * 3], array[i * 3 + 1]);

    private static IDisposableReadOnlyCollection<DisposableNamedOnnxValue> Run(
        InferenceSession session, float[] input, int size)
    {
        // The input buffer is laid out as NCHW with a single image. Every model here takes an
        // input named "image".
        var tensor = new DenseTensor<float>(input, [1, 3, size, size]);
        return session.Run([NamedOnnxValue.CreateFromTensor("image", tensor)]);
    }
}
