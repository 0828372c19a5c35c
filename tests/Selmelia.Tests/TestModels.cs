using System.Runtime.InteropServices;
using System.Text;

namespace Selmelia.Tests;

// Tiny ONNX models with the input/output names and shapes the processors read, written as ONNX protobuf by hand.
// The processors open resources/base-models/<file> under AppDomain.CurrentDomain.BaseDirectory (read once, into a
// static field), which in the tests is the test output folder; each TestModels writes its files there and deletes
// them on Dispose. Tests that write models share that folder, so they belong in [Collection("LocalAppData")],
// which runs alone.
public sealed class TestModels : IDisposable
{
    /// <summary>
    /// This must match the folder the processors open, or they will not find these models.
    /// </summary>
    public static string Folder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources", "base-models");

    private readonly List<string> _written = new();

    /// <summary>BiRefNet (nobg_quality.cfm): input [1,3,size,size] ImageNet-normalised, output logits [1,1,size,size].
    /// Red pixels are subject, blue ones background.</summary>
    public string BiRefNet(string fileName = "nobg_quality.cfm", int size = 32) => Save(fileName, Segmenter(size, sigmoid: false, gain: 4f));

    /// <summary>BEN2 (nobg_fast.cfm): as BiRefNet, but the input is not normalised (0..1) and the output is already
    /// a probability.</summary>
    public string Ben2(string fileName = "nobg_fast.cfm", int size = 32) => Save(fileName, Segmenter(size, sigmoid: true, gain: 16f));

    /// <summary>Face detector (face_detection.cfm): input [1,3,480,640], outputs scores [1,N,2] (background, face)
    /// and boxes [1,N,4] (normalised x1,y1,x2,y2), here the given candidates whatever the image.</summary>
    public string FaceDetector(params (float x1, float y1, float x2, float y2, float score)[] candidates)
    {
        int n = candidates.Length;
        // Each candidate gives a (background, face) pair in that order, so a score of 0.9 is
        // written as 0.1, 0.9.
        var scores = candidates.SelectMany(c => new[] { 1f - c.score, c.score }).ToArray();
        var boxes = candidates.SelectMany(c => new[] { c.x1, c.y1, c.x2, c.y2 }).ToArray();
        // The outputs are copied from initializers through Identity nodes and never read "input",
        // so every image gives the same candidates.
        var graph = new OnnxGraph()
            .Input("input", 1, 3, 480, 640)
            .Initializer("scores_value", new long[] { 1, n, 2 }, scores)
            .Initializer("boxes_value", new long[] { 1, n, 4 }, boxes)
            .Node("Identity", new[] { "scores_value" }, new[] { "scores" })
            .Node("Identity", new[] { "boxes_value" }, new[] { "boxes" })
            .Output("scores", 1, n, 2)
            .Output("boxes", 1, n, 4);
        return Save("face_detection.cfm", graph.ToModel());
    }

    /// <summary>Writes a model into the processors' folder under the file name they open.</summary>
    public string Save(string fileName, byte[] model)
    {
        Directory.CreateDirectory(Folder);
        string path = Path.Combine(Folder, fileName);
        File.WriteAllBytes(path, model);
        // A name saved twice is listed twice. File.Delete does not throw for a file that is
        // already gone.
        _written.Add(path);
        return path;
    }

    public void Dispose()
    {
        foreach (var path in _written)
            File.Delete(path);
    }

    // 1×1 convolution: logit = gain·(R − B) on the input planes, optionally through a sigmoid.
    private static byte[] Segmenter(int size, bool sigmoid, float gain)
    {
        var graph = new OnnxGraph()
            .Input("input", 1, 3, size, size)
            .Initializer("weight", new long[] { 1, 3, 1, 1 }, new[] { gain, 0f, -gain })
            .Initializer("bias", new long[] { 1 }, new[] { 0f })
            .Node("Conv", new[] { "input", "weight", "bias" }, new[] { sigmoid ? "logits" : "output" });
        if (sigmoid)
            graph.Node("Sigmoid", new[] { "logits" }, new[] { "output" });
        return graph.Output("output", 1, 1, size, size).ToModel();
    }
}

/// <summary>An ONNX graph of float tensors (ModelProto, opset 17), for the models above and others'.
/// A dimension ≤ 0 is written as a named (dynamic) dimension.</summary>
public sealed class OnnxGraph
{
    private readonly Proto _graph = new Proto().String(2, "test");
    private int _nodes;

    public OnnxGraph Input(string name, params long[] dims) { _graph.Message(11, ValueInfo(name, dims)); return this; }

    public OnnxGraph Output(string name, params long[] dims) { _graph.Message(12, ValueInfo(name, dims)); return this; }

    public OnnxGraph Initializer(string name, long[] dims, float[] values)
    {
        var tensor = new Proto();
        // Dims are written as unpacked varints, which protobuf parsers accept for packed repeated
        // fields.
        foreach (var d in dims) tensor.Varint(1, d);
        tensor.Varint(2, 1) // FLOAT
            .String(8, name)
            .Bytes(9, MemoryMarshal.AsBytes(values.AsSpan()).ToArray());
        _graph.Message(5, tensor);
        return this;
    }

    /// <summary>A node; attributes are ints (long) or lists of ints (long[]).</summary>
    public OnnxGraph Node(string opType, string[] inputs, string[] outputs, params (string name, object value)[] attributes)
    {
        var node = new Proto();
        foreach (var i in inputs) node.String(1, i);
        foreach (var o in outputs) node.String(2, o);
        // The counter keeps node names unique within one graph: n0, n1 and so on.
        node.String(3, $"n{_nodes++}").String(4, opType);
        foreach (var (name, value) in attributes)
        {
            var attribute = new Proto().String(1, name);
            if (value is long[] ints)
            {
                foreach (var v in ints) attribute.Varint(8, v);
                attribute.Varint(20, 7); // INTS
            }
            else
            {
                // Convert.ToInt64 takes int, long and the like. A value it cannot convert throws.
                attribute.Varint(3, Convert.ToInt64(value)).Varint(20, 2); // INT
            }
            node.Message(5, attribute);
        }
        _graph.Message(1, node);
        return this;
    }

    public byte[] ToModel() =>
        new Proto()
            .Varint(1, 8) // ir_version
            .String(2, "Selmelia.Tests")
            .Message(7, _graph)
            .Message(8, new Proto().String(1, "").Varint(2, 17)) // opset_import
            .ToArray();

    private static Proto ValueInfo(string name, long[] dims)
    {
        var shape = new Proto();
        for (int i = 0; i < dims.Length; i++)
            shape.Message(1, dims[i] > 0 ? new Proto().Varint(1, dims[i]) : new Proto().String(2, $"{name}_d{i}"));
        var tensorType = new Proto().Varint(1, 1).Message(2, shape); // elem_type FLOAT, shape
        return new Proto().String(1, name).Message(2, new Proto().Message(1, tensorType));
    }

    private sealed class Proto
    {
        private readonly MemoryStream _stream = new();

        /// <summary>
        /// A negative long cast to ulong takes 10 bytes, as protobuf int64 requires.
        /// </summary>
        public Proto Varint(int field, long value) { Key(field, 0); Raw((ulong)value); return this; }

        public Proto Bytes(int field, byte[] bytes) { Key(field, 2); Raw((ulong)bytes.Length); _stream.Write(bytes); return this; }

        public Proto String(int field, string text) => Bytes(field, Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// ToArray copies the nested message as it is now. Later writes to it do not reach this
        /// one.
        /// </summary>
        public Proto Message(int field, Proto message) => Bytes(field, message.ToArray());

        public byte[] ToArray() => _stream.ToArray();

        /// <summary>
        /// For example, field 12 with wire type 2 gives (12 &lt;&lt; 3) | 2 = 98.
        /// </summary>
        private void Key(int field, int wireType) => Raw((ulong)((field << 3) | wireType));

        private void Raw(ulong value)
        {
            // Each byte holds 7 bits, lowest first, with the high bit set while more follow. 300
            // is written as 0xAC 0x02.
            while (value >= 0x80)
            {
                _stream.WriteByte((byte)(value | 0x80));
                value >>= 7;
            }
            _stream.WriteByte((byte)value);
        }
    }
}
