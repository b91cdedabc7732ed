/*
 * Writes a tiny ONNX model by hand so tests can run real separation without a trained model file.
 * Build lays nodes, initializer tensors, graph inputs and outputs into a graph message, then wraps
 * it with an opset entry into the model. Node, Tensor and Value build the nested parts, and Proto
 * writes each field as raw protobuf wire bytes.
 */
using System.Text;

namespace torraVik.Tests.Core.Overlaps;

/// <summary>
/// Модель разделения голосов в формате ONNX, собранная тестом байт за байтом (protobuf ModelProto, opset 13):
/// вход <c>mix</c> float [1, n], выход <c>sources</c> float [1, 2, n]. Первый голос — смесь через фильтр нижних
/// частот (Conv), второй — остаток смеси без тихой части (|x| &lt; 0,03 — шум сжатия), как у MossFormer.
/// </summary>
internal static class SeparationModel
{
    public static byte[] Build()
    {
        var kernel = OverlapCall.LowPass();
        // Reshape turns [1, n] into [1, 1, n] for Conv, and padding kernel.Length / 2 on each side
        // keeps n samples when the kernel length is odd. Clip takes the quiet part of the high
        // band: high 0.05 gives quiet 0.03 and second 0.02, while high 0.01 gives second 0. Concat
        // on axis 1 stacks the two [1, 1, n] results into [1, 2, n].
        var graph = new Proto()
            .Message(1, Node("Reshape", ["mix", "shape"], ["x"]))
            .Message(1, Node("Conv", ["x", "kernel"], ["low"], new Proto().String(1, "pads").Int(20, 7).Int(8, kernel.Length / 2).Int(8, kernel.Length / 2)))
            .Message(1, Node("Sub", ["x", "low"], ["high"]))
            .Message(1, Node("Clip", ["high", "floor", "ceiling"], ["quiet"]))
            .Message(1, Node("Sub", ["high", "quiet"], ["second"]))
            .Message(1, Node("Concat", ["low", "second"], ["sources"], new Proto().String(1, "axis").Int(20, 2).Int(3, 1)))
            .String(2, "split")
            .Message(5, Tensor("shape", 7, [3], BitConverter.GetBytes(1L).Concat(BitConverter.GetBytes(1L)).Concat(BitConverter.GetBytes(-1L))))
            .Message(5, Tensor("kernel", 1, [1, 1, kernel.Length], kernel.SelectMany(BitConverter.GetBytes)))
            .Message(5, Tensor("floor", 1, [], BitConverter.GetBytes(-0.03f)))
            .Message(5, Tensor("ceiling", 1, [], BitConverter.GetBytes(0.03f)))
            .Message(11, Value("mix", 1L, "n"))
            .Message(12, Value("sources", 1L, 2L, "n"));
        return new Proto()
            .Int(1, 8)
            .Message(8, new Proto().String(1, string.Empty).Int(2, 13))
            .Message(7, graph)
            .ToArray();
    }

    /// <summary>
    /// Inputs and outputs are repeated string fields kept in the order given, which is the order
    /// the operator reads its operands.
    /// </summary>
    private static Proto Node(string op, string[] inputs, string[] outputs, Proto? attribute = null)
    {
        var node = new Proto();
        foreach (var input in inputs) node.String(1, input);
        foreach (var output in outputs) node.String(2, output);
        node.String(4, op);
        return attribute is null ? node : node.Message(5, attribute);
    }

    private static Proto Tensor(string name, int type, long[] dims, IEnumerable<byte> raw)
    {
        var tensor = new Proto();
        foreach (var dim in dims) tensor.Int(1, dim);
        // The raw bytes must match dims and type in size; the shape tensor carries three 64-bit
        // values, the others carry float bytes.
        return tensor.Int(2, type).String(8, name).Bytes(9, [.. raw]);
    }

    /// <summary>Тензор float; измерение — число или имя динамической оси.</summary>
    private static Proto Value(string name, params object[] dims)
    {
        var shape = new Proto();
        foreach (var dim in dims)
            shape.Message(1, dim is long value ? new Proto().Int(1, value) : new Proto().String(2, (string)dim));
        return new Proto().String(1, name)
            .Message(2, new Proto().Message(1, new Proto().Int(1, 1).Message(2, shape)));
    }

    /// <summary>Запись protobuf: поля varint (тип 0) и с длиной (тип 2).</summary>
    private sealed class Proto
    {
        private readonly List<byte> _bytes = [];

        /// <summary>
        /// Key with wire type 0, then the value as a varint; a negative value would be
        /// sign-extended into a ten-byte varint.
        /// </summary>
        public Proto Int(int field, long value)
        {
            Varint((ulong)(field << 3));
            Varint((ulong)value);
            return this;
        }

        public Proto Bytes(int field, byte[] value)
        {
            // Length-delimited field: key with wire type 2, the byte count as a varint, then the
            // bytes; Message nests by reusing this.
            Varint((ulong)(field << 3 | 2));
            Varint((ulong)value.Length);
            _bytes.AddRange(value);
            return this;
        }

        public Proto String(int field, string value) => Bytes(field, Encoding.UTF8.GetBytes(value));

        public Proto Message(int field, Proto value) => Bytes(field, value.ToArray());

        public byte[] ToArray() => [.. _bytes];

        private void Varint(ulong value)
        {
            // Seven bits per byte, low bits first, with the high bit set on every byte but the
            // last: 300 is written as 0xAC 0x02.
            for (; value >= 0x80; value >>= 7) _bytes.Add((byte)(value | 0x80));
            _bytes.Add((byte)value);
        }
    }
}
