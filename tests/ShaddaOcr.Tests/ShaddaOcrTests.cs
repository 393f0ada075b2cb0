/*
 * Runs the built shadda-ocr executable as a child process and checks its binary stdin/stdout
 * protocol: the startup ready byte, argument and model-load failures with their exit codes,
 * detection and recognition results, refused requests, and recovery after a failed run. Child
 * wraps one process; its constructor starts it, Send writes a request, Result or Error reads one
 * reply, and Exit closes input and waits. Replies share one output stream, so they must be read in
 * the order the requests were sent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

/// <summary>
/// Starts the built shadda-ocr as its parent does and speaks its protocol: SOCR header and floats
/// in, status-byte replies out.
/// </summary>
sealed class Child
{
    readonly Process process;
    Stream Input => process.StandardInput.BaseStream;
    Stream Output => process.StandardOutput.BaseStream;

    public Child(params string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "shadda-ocr"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true
        };
        foreach (string arg in args) info.ArgumentList.Add(arg);
        process = Process.Start(info)!;
    }
    public static string Model(string name) => Path.Combine(AppContext.BaseDirectory, name);
    public static Child Ready()
    {
        // Ready fails the test unless the first byte the child writes is the status 0.
        Child child = new Child(Model("det.onnx"), Model("rec.onnx"), "2");
        Assert.Equal(0, child.Output.ReadByte());
        return child;
    }
    public void Send(int model, int n, int c, int h, int w, float[] data, string magic = "SOCR")
    {
        // A request is four ASCII magic bytes, one model byte, n, c, h and w as int32 in platform
        // byte order, then the floats; nothing checks that data matches the shape.
        List<byte> bytes = new List<byte>(Encoding.ASCII.GetBytes(magic)) { (byte)model };
        foreach (int value in new[] { n, c, h, w }) bytes.AddRange(BitConverter.GetBytes(value));
        foreach (float value in data) bytes.AddRange(BitConverter.GetBytes(value));
        Input.Write(bytes.ToArray());
        Input.Flush();
    }
    byte[] Read(int count)
    {
        byte[] data = new byte[count];
        Output.ReadExactly(data);
        return data;
    }
    int ReadInt() => BitConverter.ToInt32(Read(4));
    public (int[] Dimensions, float[] Values) Result()
    {
        Assert.Equal(0, Output.ReadByte());
        // A success reply is status 0, an int32 dimension count, that many int32 dimensions, then
        // the float values.
        int[] dimensions = Enumerable.Range(0, ReadInt()).Select(_ => ReadInt()).ToArray();
        // The product starts at 4 bytes per float, so dimensions [1, 1, 32, 64] read 4 * 2048 =
        // 8192 bytes.
        byte[] data = Read(dimensions.Aggregate(4, (product, dim) => product * dim));
        return (dimensions, Enumerable.Range(0, data.Length / 4).Select(i => BitConverter.ToSingle(data, i * 4)).ToArray());
    }
    public string Error()
    {
        Assert.Equal(1, Output.ReadByte());
        // An error reply is status 1, an int32 byte length, then a UTF-8 message.
        return Encoding.UTF8.GetString(Read(ReadInt()));
    }
    public int Exit()
    {
        // Closing stdin is the end-of-input signal the child exits on.
        Input.Close();
        process.WaitForExit();
        return process.ExitCode;
    }
}

public class ShaddaOcrTests
{
    /// <summary>
    /// (i * 37) % 101 gives 0 to 100, so values fall in -5 to 5; i = 3 gives 111 % 101 = 10, then 1
    /// - 5 = -4.
    /// </summary>
    static float[] Floats(int count) => Enumerable.Range(0, count).Select(i => i * 37 % 101 / 10f - 5).ToArray();

    [Fact]
    public void StartsAndSendsReadyByte()
    {
        Assert.Equal(0, Child.Ready().Exit());
    }

    [Theory]
    [InlineData()]
    [InlineData("det.onnx", "rec.onnx", "17")]
    public void RefusesBadArguments(params string[] args)
    {
        Child child = new Child(args);
        Assert.StartsWith("usage:", child.Error());
        // A usage error exits with 2, while a model that fails to load exits with 1.
        Assert.Equal(2, child.Exit());
    }

    [Fact]
    public void RefusesModelThatDoesNotLoad()
    {
        Child child = new Child(Child.Model("missing.onnx"), Child.Model("rec.onnx"), "1");
        Assert.Contains("missing.onnx", child.Error());
        Assert.Equal(1, child.Exit());
    }

    [Fact]
    public void Detects()
    {
        Child child = Child.Ready();
        float[] input = Floats(3 * 32 * 64);
        child.Send(0, 1, 3, 32, 64, input);
        (int[] dimensions, float[] values) = child.Result();
        Assert.Equal(new[] { 1, 1, 32, 64 }, dimensions);
        for (int p = 0; p < 32 * 64; p++)
            Assert.Equal((input[p] + input[2048 + p] + input[4096 + p]) / 3, values[p], 4);
    }

    [Fact]
    public void Recognizes()
    {
        Child child = Child.Ready();
        float[] input = Floats(2 * 3 * 48 * 32);
        child.Send(1, 2, 3, 48, 32, input);
        (int[] dimensions, float[] values) = child.Result();
        Assert.Equal(new[] { 2, 32 }, dimensions);
        for (int line = 0; line < 2; line++)
            for (int x = 0; x < 32; x++)
                Assert.Equal(Enumerable.Range(0, 3 * 48).Max(row => input[line * 4608 + row * 32 + x]), values[line * 32 + x]);
    }

    [Theory]
    [InlineData("SOCX", 0, 32, 32, "bad request")]
    [InlineData("SOCR", 2, 32, 32, "bad request")]
    [InlineData("SOCR", 0, 32, 40, "shape not allowed")]
    [InlineData("SOCR", 1, 32, 32, "shape not allowed")]
    public void RefusesRequest(string magic, int model, int h, int w, string message)
    {
        Child child = Child.Ready();
        // No floats are sent, since the header alone is refused.
        child.Send(model, 1, 3, h, w, new float[0], magic);
        Assert.Equal(message, child.Error());
        Assert.Equal(1, child.Exit());
    }

    [Fact]
    public void KeepsServingAfterRunError()
    {
        Child child = Child.Ready();
        // A width of 64 passes the shape check but fails in the run, and the child still answers
        // the next request.
        child.Send(1, 1, 3, 48, 64, Floats(3 * 48 * 64));
        Assert.Contains("invalid dimensions", child.Error());
        child.Send(0, 1, 3, 32, 32, Floats(3 * 32 * 32));
        Assert.Equal(new[] { 1, 1, 32, 32 }, child.Result().Dimensions);
        Assert.Equal(0, child.Exit());
    }

    [Fact]
    public void EndsWhenInputClosesMidRequest()
    {
        Child child = Child.Ready();
        // Only 100 of the 3072 floats the header calls for are sent, so the child still exits with
        // 0 when input closes mid-request.
        child.Send(0, 1, 3, 32, 32, Floats(100));
        Assert.Equal(0, child.Exit());
    }
}
