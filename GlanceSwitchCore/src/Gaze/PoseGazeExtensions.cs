/*
 * Turns a tracked pose into distance-corrected values and fits a linear map from those values to
 * screen coordinates. DistanceScale divides a reference by the face height, and Normalized and
 * GazeFeatures rescale the tangents of yaw and pitch by that ratio, so a larger face height
 * shrinks the angles. GazeSample stores a pose and its target as flat serializable properties and
 * rebuilds both on demand. GazeModel.Fit centres the feature vectors, builds ridge-regularized
 * normal equations for x and y, and solves them with Solve. Predict applies the same centring, so
 * its input must come from GazeFeatures with the reference and eye setting used in training.
 */
using GlanceSwitch.Core.Geometry;
using GlanceSwitch.Core.Tracking;
using System.Text.Json.Serialization;

namespace GlanceSwitch.Core.Gaze;

public static class PoseGazeExtensions
{
    /// <summary>
    /// Face height is floored at 0.01, so a zero height cannot divide by zero; reference 0.2 and
    /// height 0.1 give scale 2.
    /// </summary>
    public static double DistanceScale(this Pose pose, double reference)
        => reference / Math.Max(pose.FaceHeight, 0.01);

    public static Pose Normalized(this Pose pose, double reference)
    {
        var scale = pose.DistanceScale(reference);
        var result = pose;
        // Scales the tangent rather than the angle: yaw 45 with scale 2 becomes atan(2), about
        // 63.4 degrees, so the result stays below 90.
        result.Yaw = Math.Atan(Math.Tan(pose.Yaw * Math.PI / 180) * scale) * 180 / Math.PI;
        result.Pitch = Math.Atan(Math.Tan(pose.Pitch * Math.PI / 180) * scale) * 180 / Math.PI;
        return result;
    }

    /// <summary>
    /// 注視推定用の特徴量。項と順序は学習と本番で同一でなければならない。
    /// </summary>
    /// <param name="reference">距離による変化を打ち消す参照幅。</param>
    public static double[] GazeFeatures(this Pose pose, double reference, bool eyes)
    {
        var scale = pose.DistanceScale(reference);
        var (tx, ty) = (Math.Tan(pose.Yaw * Math.PI / 180) * scale, Math.Tan(pose.Pitch * Math.PI / 180) * scale);
        // The five base terms are the scaled tangents, a sign-keeping square of the yaw term, and
        // the face position offsets from 0.5. The fixed multipliers are part of the feature
        // definition, so changing them invalidates fitted models.
        var f = new List<double> { tx * 5, ty * 5, tx * Math.Abs(tx) * 5, (pose.FaceX - 0.5) * scale * 5, (pose.FaceY - 0.5) * scale * 5 };
        if (eyes)
        {
            // With eyes requested, any missing eye value gives null instead of a shorter vector,
            // so vectors have 8 terms in that mode and 5 otherwise.
            if (pose.EyeX is not { } ex || pose.EyeY is not { } ey)
            {
                return null;
            }
            f.Add(ex * scale * 20);
            f.Add(ey * scale * 20);
            if (pose.EyeOpen is not { } open)
            {
                return null;
            }
            f.Add(open * 10);
        }
        return [.. f];
    }
}

/// <summary>
/// 視線モデルの学習集合を作る点。
/// </summary>
public sealed class GazeSample
{
    public double Yaw { get; set; }
    public double Pitch { get; set; }
    public double? EyeX { get; set; }
    public double? EyeY { get; set; }
    public double? EyeOpen { get; set; }
    public double FaceHeight { get; set; }
    public double FaceX { get; set; }
    public double FaceY { get; set; }
    public double U { get; set; }
    public double V { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? EyesOnly { get; set; }

    /// <summary>
    /// The parameterless form lets a serializer create the object and fill the setters.
    /// </summary>
    public GazeSample()
    {
    }

    public GazeSample(Pose pose, PointD target, bool eyesOnly = false)
    {
        (Yaw, Pitch) = (pose.Yaw, pose.Pitch);
        (EyeX, EyeY, EyeOpen) = (pose.EyeX, pose.EyeY, pose.EyeOpen);
        (FaceHeight, FaceX, FaceY) = (pose.FaceHeight, pose.FaceX, pose.FaceY);
        (U, V) = (target.X, target.Y);
        // False is stored as null, so the WhenWritingNull rule omits the property; IsEyesOnly
        // reads a missing value as false.
        EyesOnly = eyesOnly ? true : null;
    }

    [JsonIgnore]
    public Pose Pose => new(Yaw, Pitch, EyeX, EyeY, EyeOpen, FaceHeight, FaceX, FaceY);
    [JsonIgnore]
    public PointD Target => new(U, V);
    [JsonIgnore]
    internal bool IsEyesOnly => EyesOnly == true;
    [JsonIgnore]
    internal (double U, double V) Key => (U, V);
}

/// <summary>
/// 視線 → 画面上の注視点。特徴量に対する正則化付き最小二乗をガウス消去で解く。
/// </summary>
public sealed class GazeModel
{
    /// <summary>
    /// Mean holds the training feature means. Wx and Wy hold an intercept followed by one weight
    /// per feature.
    /// </summary>
    public double[] Mean { get; set; } = [];
    public double[] Wx { get; set; } = [];
    public double[] Wy { get; set; } = [];

    public static GazeModel? Fit(IReadOnlyList<double[]> features, IReadOnlyList<PointD> targets, double lambda = 0.02)
    {
        var n = features.Count;
        // Fewer than 8 samples give no model.
        if (n < 8)
        {
            return null;
        }
        // Every vector must share the first vector's length.
        var dims = features[0].Length;
        var mean = new double[dims];
        foreach (var f in features)
        {
            for (var d = 0; d < dims; d++)
            {
                // Dividing each term by n makes the running sum the mean.
                mean[d] += f[d] / n;
            }
        }
        var size = dims + 1;
        var a = new double[size, size];
        var bx = new double[size];
        var by = new double[size];
        var phi = new double[size];
        for (var s = 0; s < n; s++)
        {
            // phi holds a leading 1 for the intercept, followed by the centred features, and is
            // reused for each sample.
            phi[0] = 1;
            for (var d = 0; d < dims; d++)
            {
                phi[d + 1] = features[s][d] - mean[d];
            }
            var (tx, ty) = (targets[s].X, targets[s].Y);
            // Accumulates the normal equations: A is the sum of phi times phi transposed, and b is
            // the sum of phi times the target.
            for (var i = 0; i < size; i++)
            {
                bx[i] += phi[i] * tx;
                by[i] += phi[i] * ty;
                for (var j = 0; j < size; j++)
                {
                    a[i, j] += phi[i] * phi[j];
                }
            }
        }
        // The ridge term lambda*n skips index 0, so the intercept is not shrunk; n = 40 and lambda
        // = 0.02 add 0.8 to each other diagonal entry. Because the features are centred, the
        // intercept solves to the mean target.
        for (var d = 1; d < size; d++)
        {
            a[d, d] += lambda * n;
        }
        // Both solves share a; Solve works on copies, so the first solve leaves a intact for the
        // second.
        var wx = Solve(a, bx);
        var wy = Solve(a, by);
        return wx == null || wy == null ? null : new GazeModel { Mean = mean, Wx = wx, Wy = wy };
    }

    public PointD Predict(double[] f)
    {
        // Starts from the intercept and adds each centred feature times its weight, so f must have
        // the same length as Mean.
        var (x, y) = (Wx[0], Wy[0]);
        for (var d = 0; d < f.Length; d++)
        {
            var c = f[d] - Mean[d];
            x += c * Wx[d + 1];
            y += c * Wy[d + 1];
        }
        return new PointD(x, y);
    }

    private static double[]? Solve(double[,] matrix, double[] vector)
    {
        // Working on copies leaves the caller's matrix and vector unchanged.
        var m = (double[,])matrix.Clone();
        var v = (double[])vector.Clone();
        var n = v.Length;
        for (var i = 0; i < n; i++)
        {
            var pivot = i;
            // Partial pivoting: the row with the largest absolute entry in column i becomes the
            // pivot.
            for (var r = i + 1; r < n; r++)
            {
                if (Math.Abs(m[r, i]) > Math.Abs(m[pivot, i]))
                {
                    pivot = r;
                }
            }
            // A pivot of magnitude 1e-12 or less is treated as singular, and the method returns
            // null.
            if (Math.Abs(m[pivot, i]) <= 1e-12)
            {
                return null;
            }
            if (pivot != i)
            {
                for (var k = 0; k < n; k++)
                {
                    (m[i, k], m[pivot, k]) = (m[pivot, k], m[i, k]);
                }
                (v[i], v[pivot]) = (v[pivot], v[i]);
            }
            // Eliminates column i below the diagonal, leaving an upper triangular system.
            for (var r = i + 1; r < n; r++)
            {
                var d = m[r, i] / m[i, i];
                for (var k = i; k < n; k++)
                {
                    m[r, k] -= d * m[i, k];
                }
                v[r] -= d * v[i];
            }
        }
        var x = new double[n];
        // Back substitution, from the last row up.
        for (var i = n - 1; i >= 0; i--)
        {
            var sum = 0.0;
            for (var k = i + 1; k < n; k++)
            {
                sum += m[i, k] * x[k];
            }
            x[i] = (v[i] - sum) / m[i, i];
        }
        return x;
    }
}
