// STAND-IN, not the real models. Writes ONNX files with the inputs and outputs of the three
// MediaPipe face models that FaceTracker loads (names, shapes and types as the tracker reads them),
// whose outputs are constants: the real converted models can't be had here. The placeholders
// report no face; tests hand in constants that describe one. The protobuf is written by hand,
// with the field numbers of the ONNX schema (onnx.proto).
using System.Text;

namespace GlanceSwitch.Stubs;

public static class OnnxModels
{
    /// <summary>A model taking "image" [1,3,size,size] and giving each output as a constant.</summary>
    public static byte[] Constant(int size, params (string Name, long[] Shape, float[] Values)[] outputs)
    {
        var graph = new Proto();
        foreach (var (name, shape, values) in outputs)
        {
            // NodeProto: input 1, output 2, name 3, op_type 4, attribute 5.
            graph.Message(1, node => node.String(2, name).String(3, name + "_value").String(4, "Constant")
                // AttributeProto: name 1, t 5, type 20 (TENSOR = 4).
                .Message(5, attr => attr.String(1, "value").Message(5, t => Tensor(t, shape, values)).Varint(20, 4)));
        }
        graph.String(2, "stand-in");
        graph.Message(11, v => ValueInfo(v, "image", [1, 3, size, size]));
        foreach (var (name, shape, _) in outputs)
            graph.Message(12, v => ValueInfo(v, name, shape));
        // ModelProto: ir_version 1, producer_name 2, graph 7, opset_import 8 (version 2).
        return new Proto().Varint(1, 8).String(2, "GlanceSwitch stand-in").Message(7, graph)
            .Message(8, opset => opset.String(1, "").Varint(2, 13)).ToArray();
    }

    // TensorProto: dims 1, data_type 2 (FLOAT = 1), raw_data 9 (little-endian floats).
    private static void Tensor(Proto t, long[] shape, float[] values)
    {
        foreach (var d in shape) t.Varint(1, (ulong)d);
        t.Varint(2, 1);
        var raw = new byte[values.Length * 4];
        Buffer.BlockCopy(values, 0, raw, 0, raw.Length);
        t.Bytes(9, raw);
    }

    // ValueInfoProto: name 1, type 2 → TypeProto.tensor_type 1 → elem_type 1, shape 2 → dim 1 → dim_value 1.
    private static void ValueInfo(Proto v, string name, long[] shape) =>
        v.String(1, name).Message(2, type => type.Message(1, tensor =>
        {
            tensor.Varint(1, 1);
            tensor.Message(2, s => { foreach (var d in shape) s.Message(1, dim => dim.Varint(1, (ulong)d)); });
        }));

    public static byte[] Detector(float[] regressors, float[] scores) =>
        Constant(128, ("regressors", [1, 896, 16], regressors), ("classificators", [1, 896, 1], scores));

    public static byte[] Mesh(float[] landmarks, float presence) =>
        Constant(192, ("conv2d_21", [1, 1, 1, 1404], landmarks), ("conv2d_31", [1, 1, 1, 1], [presence]));

    public static byte[] Iris(float[] eyes, float[] iris) =>
        Constant(64, ("output_eyes_contours_and_brows", [1, 213], eyes), ("output_iris", [1, 15], iris));

    /// <summary>Writes the three placeholder models, which find no face in any frame.</summary>
    public static void WritePlaceholders(string directory)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllBytes(Path.Combine(directory, "face_detection_short_range.onnx"),
            Detector(new float[896 * 16], Enumerable.Repeat(-100f, 896).ToArray()));
        File.WriteAllBytes(Path.Combine(directory, "face_landmark.onnx"), Mesh(new float[1404], -100f));
        File.WriteAllBytes(Path.Combine(directory, "iris_landmark.onnx"), Iris(new float[213], new float[15]));
    }

    /// <summary>The few protobuf wire types a model needs: varints and length-delimited fields.</summary>
    private sealed class Proto
    {
        private readonly MemoryStream _out = new();

        public byte[] ToArray() => _out.ToArray();

        private void Raw(ulong value)
        {
            for (; value >= 0x80; value >>= 7) _out.WriteByte((byte)(value | 0x80));
            _out.WriteByte((byte)value);
        }

        public Proto Varint(int field, ulong value)
        {
            Raw((ulong)field << 3);
            Raw(value);
            return this;
        }

        public Proto Bytes(int field, byte[] data)
        {
            Raw((ulong)field << 3 | 2);
            Raw((ulong)data.Length);
            _out.Write(data);
            return this;
        }

        public Proto String(int field, string text) => Bytes(field, Encoding.UTF8.GetBytes(text));

        public Proto Message(int field, Proto inner) => Bytes(field, inner.ToArray());

        public Proto Message(int field, Action<Proto> build)
        {
            var inner = new Proto();
            build(inner);
            return Message(field, inner);
        }
    }
}
