/*
 * Runs as a child process that loads two ONNX models through the ONNX Runtime C function table,
 * drops its own Windows privileges, and then serves inference requests over standard input and
 * output. Main resolves the runtime's API table, creates one environment and shared session
 * options, and loads a detection model (index 0) and a recognition model (index 1). It calls
 * Narrow.Apply to restrict the process and writes a single ready byte. It then loops, reading a
 * 21-byte header and a float tensor, validating the shape with Allowed and answering through
 * Answer. Every reply starts with a status byte: 0 for a result, 1 for an error written by Fail.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

internal static class ShaddaOcr
{
    /// <summary>
    /// GetApi is asked for this version, and each At constant is a slot index into the
    /// function-pointer table it returns. Fn turns a slot index into a callable delegate.
    /// </summary>
    const uint ORT_API_VERSION = 30;
    const int GetErrorMessageAt = 2, CreateEnvAt = 3, DisableTelemetryEventsAt = 6, CreateSessionAt = 7, RunAt = 9,
        CreateSessionOptionsAt = 10, SetSessionExecutionModeAt = 13, SetSessionGraphOptimizationLevelAt = 23,
        SetIntraOpNumThreadsAt = 24, SetInterOpNumThreadsAt = 25, SessionGetInputNameAt = 36, SessionGetOutputNameAt = 37,
        CreateTensorWithDataAsOrtValueAt = 49, GetTensorMutableDataAt = 51, GetDimensionsCountAt = 61, GetDimensionsAt = 62,
        GetTensorTypeAndShapeAt = 65, CreateCpuMemoryInfoAt = 69, GetAllocatorWithDefaultOptionsAt = 78,
        ReleaseStatusAt = 93, ReleaseValueAt = 96, ReleaseTensorTypeAndShapeInfoAt = 99, AddSessionConfigEntryAt = 130;
    const int ORT_LOGGING_LEVEL_ERROR = 3, ORT_SEQUENTIAL = 0, ORT_ENABLE_ALL = 99, OrtArenaAllocator = 1,
        OrtMemTypeDefault = 0, FLOAT = 1;
    const uint LOAD_LIBRARY_SEARCH_APPLICATION_DIR = 0x00000200, LOAD_LIBRARY_SEARCH_SYSTEM32 = 0x00000800,
        LOAD_WITH_ALTERED_SEARCH_PATH = 0x00000008;
    /// <summary>
    /// Set once in Main before any request is served: api is the runtime's function table, env the
    /// runtime environment, and memory the CPU memory description used for every input tensor.
    /// </summary>
    static nint api, env, memory;
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetDefaultDllDirectories(uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern nint LoadLibraryEx(string file, nint reserved, uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)] static extern nint GetProcAddress(nint module, string name);
    /// <summary>
    /// Reads the pointer stored at slot index of the api table, so slot 9 on a 64-bit process is at
    /// byte offset 72. It wraps that pointer in a delegate of type T, building a new delegate on
    /// every call, and it needs api to be set first.
    /// </summary>
    static T Fn<T>(int index) where T : class
    {
        return Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(api, index * IntPtr.Size));
    }
    /// <summary>
    /// A zero status means success. Any other status is read for its message and released before
    /// the exception is thrown, so no status object is kept after an error.
    /// </summary>
    static void Check(nint status)
    {
        if (status == IntPtr.Zero) return;
        string message = Marshal.PtrToStringAnsi(Fn<GetErrorMessageFn>(GetErrorMessageAt)(status));
        Fn<ReleaseFn>(ReleaseStatusAt)(status);
        throw new Exception(message);
    }
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate nint GetApiFn(uint version);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate nint GetApiBaseFn();
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate nint GetErrorMessageFn(nint status);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate nint CreateEnvFn(int level, [MarshalAs(UnmanagedType.LPStr)] string id, out nint env);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate nint OneFn(nint p);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate nint OutFn(out nint p);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate nint IntFn(nint p, int v);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate nint ConfigFn(nint opts, [MarshalAs(UnmanagedType.LPStr)] string key, [MarshalAs(UnmanagedType.LPStr)] string value);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate nint CreateSessionFn(nint env, [MarshalAs(UnmanagedType.LPWStr)] string path, nint opts, out nint session);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate nint NameFn(nint session, nuint index, nint allocator, out nint name);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate nint TensorFn(nint info, nint data, nuint bytes, long[] shape, nuint rank, int type, out nint value);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate nint RunFn(nint session, nint runOptions, nint[] inNames, nint[] inputs, nuint nIn,
        nint[] outNames, nuint nOut, nint[] outputs);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate nint OneOutFn(nint p, out nint result);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate nint CountFn(nint info, out nuint count);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate nint DimsFn(nint info, long[] dims, nuint count);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate nint MemoryInfoFn(int type, int memType, out nint info);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate void ReleaseFn(nint p);
    /// <summary>
    /// Mirrors the two function pointers at the start of the structure that OrtGetApiBase returns,
    /// in the same order.
    /// </summary>
    struct OrtApiBase { public nint GetApi; public nint GetVersionString; }
    /// <summary>
    /// Holds a session plus the runtime-allocated names of its first input and first output. Answer
    /// uses only these, so each model is treated as having one input and one output.
    /// </summary>
    struct Model { public nint Session, Input, Output; }
    static Model[] models = new Model[2];

    /// <summary>
    /// Creates the session, then asks for the name at index 0 of the inputs and outputs. Any
    /// failing step throws through Check, which stops startup.
    /// </summary>
    static Model Load(string path, nint opts, nint allocator)
    {
        Model model = new Model();
        Check(Fn<CreateSessionFn>(CreateSessionAt)(env, path, opts, out model.Session));
        Check(Fn<NameFn>(SessionGetInputNameAt)(model.Session, UIntPtr.Zero, allocator, out model.Input));
        Check(Fn<NameFn>(SessionGetOutputNameAt)(model.Session, UIntPtr.Zero, allocator, out model.Output));
        return model;
    }
    /// <summary>
    /// Only 3-channel tensors with positive sizes pass. Model 0 takes a single image with sides
    /// that are multiples of 32, up to 4096. Model 1 takes up to 16 lines of height 48 and width up
    /// to 32768. With these bounds the largest payload is 16·3·48·32768·4 = 301,989,888 bytes,
    /// which fits in an int.
    /// </summary>
    static bool Allowed(int model, int n, int c, int h, int w)
    {
        if (c != 3 || n < 1 || h < 1 || w < 1) return false;
        if (model == 0) return n == 1 && h <= 4096 && w <= 4096 && h % 32 == 0 && w % 32 == 0;
        return n <= 16 && h == 48 && w <= 32768;
    }
    /// <summary>
    /// Loops because a single Stream.Read may return fewer bytes than asked. Returns null if the
    /// stream ends before count bytes arrive, including partway through a request.
    /// </summary>
    static byte[] ReadExactly(Stream s, int count)
    {
        byte[] data = new byte[count];
        int position = 0;
        while (position < count)
        {
            int read = s.Read(data, position, count - position);
            if (read <= 0)
            {
                return null;
            }
            position += read;
        }
        return data;
    }
    /// <summary>
    /// Error reply: status byte 1, the UTF-8 message length as a 4-byte int in machine byte order,
    /// then the message bytes.
    /// </summary>
    static void Fail(Stream o, string message)
    {
        byte[] data = Encoding.UTF8.GetBytes(message);
        o.WriteByte(1);
        o.Write(BitConverter.GetBytes(data.Length), 0, 4);
        o.Write(data, 0, data.Length);
        o.Flush();
    }
    /// <summary>
    /// The input tensor wraps the pinned managed array instead of copying it, so the pin must last
    /// until the tensor is released in the finally block. The runtime allocates the output, which
    /// is read through its type-and-shape info. The reply is status byte 0, the rank, each
    /// dimension as a 4-byte int, then the raw output bytes.
    /// </summary>
    static void Answer(Stream o, int model, int n, int c, int h, int w, byte[] data)
    {
        Model selected = models[model];
        GCHandle pin = GCHandle.Alloc(data, GCHandleType.Pinned);
        nint input = IntPtr.Zero, output = IntPtr.Zero, info = IntPtr.Zero;
        try
        {
            long[] shape = new long[] { n, c, h, w };
            Check(Fn<TensorFn>(CreateTensorWithDataAsOrtValueAt)(memory, pin.AddrOfPinnedObject(), (nuint)data.Length,
                shape, 4, FLOAT, out input));
            nint[] results = new nint[] { IntPtr.Zero };
            // Runs with default run options, one named input and one named output. The runtime
            // fills results[0] with a new output value that this method must release.
            Check(Fn<RunFn>(RunAt)(selected.Session, IntPtr.Zero, new[] { selected.Input }, new[] { input }, 1,
                new[] { selected.Output }, 1, results));
            output = results[0];
            Check(Fn<OneOutFn>(GetTensorTypeAndShapeAt)(output, out info));
            Check(Fn<CountFn>(GetDimensionsCountAt)(info, out nuint rank));
            long[] dimensions = new long[(int)rank];
            Check(Fn<DimsFn>(GetDimensionsAt)(info, dimensions, rank));
            long count = 1;
            // Element count is the product of the dimensions, so a shape of [1, 1, 640, 480] gives
            // 307,200 elements and a 1,228,800-byte result.
            foreach (long dim in dimensions) count *= dim;
            Check(Fn<OneOutFn>(GetTensorMutableDataAt)(output, out nint mutable));
            // Each element is copied as 4 bytes. The checked cast throws OverflowException if the
            // byte count exceeds int range, and Main reports that through Fail.
            byte[] result = new byte[checked((int)(count * 4))];
            Marshal.Copy(mutable, result, 0, result.Length);
            o.WriteByte(0);
            o.Write(BitConverter.GetBytes(dimensions.Length), 0, 4);
            foreach (long dim in dimensions) o.Write(BitConverter.GetBytes((int)dim), 0, 4);
            o.Write(result, 0, result.Length);
            o.Flush();
        }
        finally
        {
            // Releases only what was actually created, so a failure at any Check above still frees
            // earlier objects and unpins the input.
            if (info != IntPtr.Zero) Fn<ReleaseFn>(ReleaseTensorTypeAndShapeInfoAt)(info);
            if (output != IntPtr.Zero) Fn<ReleaseFn>(ReleaseValueAt)(output);
            if (input != IntPtr.Zero) Fn<ReleaseFn>(ReleaseValueAt)(input);
            pin.Free();
        }
    }
    /// <summary>
    /// Exit codes: 2 for bad arguments, 1 for startup failure or a malformed request, and 0 when
    /// the parent closes standard input. Errors raised inside Answer are reported and the loop
    /// keeps serving.
    /// </summary>
    static int Main(string[] args)
    {
        Stream standardInput = Console.OpenStandardInput(), output = Console.OpenStandardOutput();
        int threads;
        if (args.Length != 3 || !int.TryParse(args[2], out threads) || threads < 1 || threads > 16)
        {
            Fail(output, "usage: shadda-ocr <det.onnx> <rec.onnx> <threads>");
            return 2;
        }
        try
        {
            // Limits later DLL searches to the executable's folder and System32.
            if (!SetDefaultDllDirectories(LOAD_LIBRARY_SEARCH_APPLICATION_DIR | LOAD_LIBRARY_SEARCH_SYSTEM32)) { Fail(output, "dll directories"); return 1; }
            string libraryPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "onnxruntime.dll");
            // The runtime library is loaded only from the executable's own folder, by full path.
            nint library = File.Exists(libraryPath) ? LoadLibraryEx(libraryPath, IntPtr.Zero, LOAD_WITH_ALTERED_SEARCH_PATH) : IntPtr.Zero;
            nint getApiBase = library == IntPtr.Zero ? IntPtr.Zero : GetProcAddress(library, "OrtGetApiBase");
            if (getApiBase == IntPtr.Zero) { Fail(output, "onnxruntime.dll is missing beside shadda-ocr.exe"); return 1; }
            OrtApiBase baseApi = Marshal.PtrToStructure<OrtApiBase>(Marshal.GetDelegateForFunctionPointer<GetApiBaseFn>(getApiBase)());
            // Returns zero when the loaded library cannot provide this API version, which is
            // reported instead of calling through a null table.
            api = Marshal.GetDelegateForFunctionPointer<GetApiFn>(baseApi.GetApi)(ORT_API_VERSION);
            if (api == IntPtr.Zero) { Fail(output, "onnxruntime.dll does not offer API version 30"); return 1; }
            Check(Fn<CreateEnvFn>(CreateEnvAt)(ORT_LOGGING_LEVEL_ERROR, "shadda-ocr", out env));
            Check(Fn<OneFn>(DisableTelemetryEventsAt)(env));
            Check(Fn<OutFn>(CreateSessionOptionsAt)(out nint opts));
            // Parallelism comes only from threads inside each operator (1–16 from the arguments).
            // Operators run one at a time.
            Check(Fn<IntFn>(SetIntraOpNumThreadsAt)(opts, threads));
            Check(Fn<IntFn>(SetInterOpNumThreadsAt)(opts, 1));
            Check(Fn<IntFn>(SetSessionExecutionModeAt)(opts, ORT_SEQUENTIAL));
            Check(Fn<IntFn>(SetSessionGraphOptimizationLevelAt)(opts, ORT_ENABLE_ALL));
            // Turns off spin-waiting, so idle runtime worker threads do not busy-loop between
            // requests.
            Check(Fn<ConfigFn>(AddSessionConfigEntryAt)(opts, "session.intra_op.allow_spinning", "0"));
            Check(Fn<OutFn>(GetAllocatorWithDefaultOptionsAt)(out nint allocator));
            models[0] = Load(args[0], opts, allocator);
            models[1] = Load(args[1], opts, allocator);
            Check(Fn<MemoryInfoFn>(CreateCpuMemoryInfoAt)(OrtArenaAllocator, OrtMemTypeDefault, out memory));
            // Runs only after the runtime, both models and the memory info exist, so all file and
            // library loading happens before the restrictions take effect. A failure here throws
            // and ends startup with exit code 1.
            Narrow.Apply();
            // A lone 0 byte tells the parent that startup succeeded and requests can be sent.
            output.WriteByte(0);
            output.Flush();
        }
        catch (Exception error) { Fail(output, error.Message); return 1; }
        while (true)
        {
            // Header layout: the four ASCII bytes S, O, C, R, then a model byte of 0 or 1, then n,
            // c, h and w as 4-byte ints in machine byte order, for 4 + 1 + 16 = 21 bytes.
            byte[] header = ReadExactly(standardInput, 21);
            if (header == null) return 0;
            if (header[0] != 'S' || header[1] != 'O' || header[2] != 'C' || header[3] != 'R' || header[4] > 1)
            {
                Fail(output, "bad request"); return 1;
            }
            int model = header[4], n = BitConverter.ToInt32(header, 5), c = BitConverter.ToInt32(header, 9),
                h = BitConverter.ToInt32(header, 13), w = BitConverter.ToInt32(header, 17);
            if (!Allowed(model, n, c, h, w)) { Fail(output, "shape not allowed"); return 1; }
            // Reads n·c·h·w 4-byte floats. Allowed has already bounded the shape, so this size
            // cannot overflow.
            byte[] data = ReadExactly(standardInput, checked(n * c * h * w * 4));
            if (data == null) return 0;
            try { Answer(output, model, n, c, h, w, data); }
            catch (Exception error) { Fail(output, error.Message); }
        }
    }
}
/// <summary>
/// Removes every privilege from the process token, sets the token to the low integrity level, and
/// places the process in a new job object with fixed limits.
/// </summary>
internal static class Narrow
{
    const uint TOKEN_ADJUST_PRIVILEGES = 32, TOKEN_ADJUST_DEFAULT = 128, TOKEN_QUERY = 8,
        SE_GROUP_INTEGRITY = 32, JOB_OBJECT_LIMIT_ACTIVE_PROCESS = 8, JOB_OBJECT_LIMIT_PROCESS_MEMORY = 256,
        JOB_OBJECT_LIMIT_DIE_ON_UNHANDLED_EXCEPTION = 1024, SE_PRIVILEGE_REMOVED = 4;
    const int TokenIntegrityLevel = 25, JobObjectBasicUIRestrictions = 4, JobObjectExtendedLimitInformation = 9,
        TokenPrivileges = 3;
    /// <summary>
    /// 3 × 1024³ bytes, a 3 GiB cap on this process's committed memory.
    /// </summary>
    const ulong MEMORY_LIMIT = 3221225472;
    [DllImport("kernel32.dll")] static extern nint GetCurrentProcess();
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool AdjustTokenPrivileges(nint token, bool disableAll, nint newState, uint length, nint previous, nint returnLength);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool ConvertStringSidToSid(string sid, out nint psid);
    [DllImport("advapi32.dll", SetLastError = true)] static extern int GetLengthSid(nint sid);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool SetTokenInformation(nint token, int cls, ref SID_AND_ATTRIBUTES info, int length);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool GetTokenInformation(nint token, int cls, nint info, int length, out int returned);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll", SetLastError = true)] static extern nint CreateJobObject(nint attributes, string name);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetInformationJobObject(nint job, int cls, ref EXTENDED info, int length);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetInformationJobObject(nint job, int cls, ref uint info, int length);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool AssignProcessToJobObject(nint job, nint process);
    struct SID_AND_ATTRIBUTES { public nint Sid; public uint Attributes; }
    /// <summary>
    /// Field order and sizes follow the Win32 basic job limit structure, because EXTENDED is passed
    /// to the system with its Marshal.SizeOf size.
    /// </summary>
    struct BASIC {
        public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
        public uint LimitFlags;
        public nuint MinWs, MaxWs;
        public uint ActiveProcessLimit;
        public nuint Affinity;
        public uint Priority, Scheduling;
    }
    struct IO_COUNTERS {
        public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount,
            ReadTransferCount, WriteTransferCount, OtherTransferCount;
    }
    struct EXTENDED {
        public BASIC Basic;
        public IO_COUNTERS Io;
        public nuint ProcessMemoryLimit, JobMemoryLimit, PeakProcess, PeakJob;
    }
    static void Check(bool ok, string what)
    {
        if (!ok) throw new Exception(what + " failed (" + Marshal.GetLastWin32Error() + ")");
    }
    public static void Apply()
    {
        nint token;
        Check(OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_ADJUST_DEFAULT | TOKEN_QUERY, out token), "open token");
        int size;
        // Called with no buffer only to learn the required size. The Max keeps room for the
        // leading count even if size stays 0.
        GetTokenInformation(token, TokenPrivileges, IntPtr.Zero, 0, out size);
        nint buffer = Marshal.AllocHGlobal(Math.Max(size, 4));
        try
        {
            Check(GetTokenInformation(token, TokenPrivileges, buffer, size, out size), "read privileges");
            int count = Marshal.ReadInt32(buffer);
            // The buffer holds a 4-byte count followed by 12-byte entries: an 8-byte identifier,
            // then 4 bytes of attributes. Entry 2's attributes therefore sit at 4 + 2·12 + 8 = 36.
            for (int index = 0; index < count; index++)
                Marshal.WriteInt32(buffer, 4 + index * (8 + 4) + 8, (int)SE_PRIVILEGE_REMOVED);
            if (count > 0)
                Check(AdjustTokenPrivileges(token, false, buffer, (uint)size, IntPtr.Zero, IntPtr.Zero) &&
                    Marshal.GetLastWin32Error() == 0, "remove privileges");
        }
        finally { Marshal.FreeHGlobal(buffer); }
        nint sid;
        // Builds the low mandatory integrity label SID to stamp on the token.
        Check(ConvertStringSidToSid("S-1-16-4096", out sid), "low integrity sid");
        SID_AND_ATTRIBUTES label = new SID_AND_ATTRIBUTES { Sid = sid, Attributes = SE_GROUP_INTEGRITY };
        // The passed length covers the label structure plus the SID it points to.
        Check(SetTokenInformation(token, TokenIntegrityLevel, ref label, Marshal.SizeOf(typeof(SID_AND_ATTRIBUTES)) + GetLengthSid(sid)), "low integrity");
        CloseHandle(token);
        nint job = CreateJobObject(IntPtr.Zero, null);
        Check(job != IntPtr.Zero, "job");
        EXTENDED limits = new EXTENDED();
        // An active process limit of 1 stops the job from holding a second process. Combined with
        // the memory cap, and with the process terminated on an unhandled exception.
        limits.Basic.LimitFlags = JOB_OBJECT_LIMIT_ACTIVE_PROCESS | JOB_OBJECT_LIMIT_PROCESS_MEMORY | JOB_OBJECT_LIMIT_DIE_ON_UNHANDLED_EXCEPTION;
        limits.Basic.ActiveProcessLimit = 1;
        limits.ProcessMemoryLimit = new UIntPtr(MEMORY_LIMIT);
        Check(SetInformationJobObject(job, JobObjectExtendedLimitInformation, ref limits, Marshal.SizeOf(typeof(EXTENDED))), "job limits");
        uint ui = 255;
        Check(SetInformationJobObject(job, JobObjectBasicUIRestrictions, ref ui, 4), "job UI limits");
        // The limits and UI restrictions are set before the process joins, so they apply as soon
        // as it is inside the job.
        Check(AssignProcessToJobObject(job, GetCurrentProcess()), "join job");
    }
}
