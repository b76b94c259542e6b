/*
 * Finds attached USB devices with one fixed vendor id, opens one by bus number and address, picks
 * its bulk interface and runs a command/data/response protocol over it. LibUsbNative supplies the
 * libusb bindings and a resolver that loads the native library from the application folder first.
 * UsbDevice.Open connects, selects and claims the interface and opens a session, and every public
 * operation then goes through Execute, which builds a command container, sends or receives an
 * optional data phase and reads the response. All transfers on one instance share a single 256 KiB
 * buffer and a transaction counter, so calls on one instance must not overlap, and Dispose closes
 * the session before releasing the interface and closing the handle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Localization;

namespace App;

/// <summary>
/// P/Invoke bindings to libusb, plus the negative error codes that the code below checks by value.
/// </summary>
internal static class LibUsbNative
{
    private const string LibName = "libusb-1.0";

    public const int Success = 0;
    public const int ErrorIo = -1;
    public const int ErrorAccess = -3;
    public const int ErrorNoDevice = -4;
    public const int ErrorBusy = -6;
    public const int ErrorTimeout = -7;
    public const int ErrorPipe = -9;

    [DllImport(LibName, EntryPoint = "libusb_init")] public static extern int Init(out nint context);
    [DllImport(LibName, EntryPoint = "libusb_exit")] public static extern void Exit(nint context);
    [DllImport(LibName, EntryPoint = "libusb_get_device_list")] public static extern nint GetDeviceList(nint context, out nint list);
    [DllImport(LibName, EntryPoint = "libusb_free_device_list")] public static extern void FreeDeviceList(nint list, int unrefDevices);
    [DllImport(LibName, EntryPoint = "libusb_ref_device")] public static extern nint RefDevice(nint device);
    [DllImport(LibName, EntryPoint = "libusb_unref_device")] public static extern void UnrefDevice(nint device);
    /// <summary>
    /// The pointer must have room for the 18-byte device descriptor; callers pass an 18-byte stack
    /// buffer.
    /// </summary>
    [DllImport(LibName, EntryPoint = "libusb_get_device_descriptor")] public static extern unsafe int GetDeviceDescriptor(nint device, byte* descriptor);
    [DllImport(LibName, EntryPoint = "libusb_get_bus_number")] public static extern byte GetBusNumber(nint device);
    [DllImport(LibName, EntryPoint = "libusb_get_device_address")] public static extern byte GetDeviceAddress(nint device);
    [DllImport(LibName, EntryPoint = "libusb_open")] public static extern int Open(nint device, out nint handle);
    [DllImport(LibName, EntryPoint = "libusb_close")] public static extern void Close(nint handle);
    [DllImport(LibName, EntryPoint = "libusb_claim_interface")] public static extern int ClaimInterface(nint handle, int interfaceNumber);
    [DllImport(LibName, EntryPoint = "libusb_release_interface")] public static extern int ReleaseInterface(nint handle, int interfaceNumber);
    [DllImport(LibName, EntryPoint = "libusb_clear_halt")] public static extern int ClearHalt(nint handle, byte endpoint);
    [DllImport(LibName, EntryPoint = "libusb_bulk_transfer")] public static extern unsafe int BulkTransfer(nint handle, byte endpoint, byte* data, int length, out int transferred, uint timeout);
    [DllImport(LibName, EntryPoint = "libusb_control_transfer")] public static extern unsafe int ControlTransfer(nint handle, byte requestType, byte request, ushort value, ushort index, byte* data, ushort length, uint timeout);
    [DllImport(LibName, EntryPoint = "libusb_get_string_descriptor_ascii")] public static extern unsafe int GetStringDescriptorAscii(nint handle, byte index, byte* data, int length);
    [DllImport(LibName, EntryPoint = "libusb_error_name")] private static extern nint ErrorName(int errorCode);

    /// <summary>
    /// Runs before the first call into libusb, so the resolver is already in place when the runtime
    /// first loads the library.
    /// </summary>
    static LibUsbNative()
    {
        NativeLibrary.SetDllImportResolver(typeof(LibUsbNative).Assembly, static (libraryName, assembly, searchPath) =>
        {
            // Only the one library name this resolver recognizes is handled here; returning zero
            // lets the runtime fall back to its default probing.
            if (libraryName != Strings.NW())
            {
                return IntPtr.Zero;
            }

            // On macOS before version 14 a shorter candidate list is used; every other platform
            // tries four file names.
            string[] candidates = OperatingSystem.IsMacOS() && !OperatingSystem.IsMacOSVersionAtLeast(14, 0, 0)
                ? new[] { Strings.Ny(), Strings.Nw() }
                : new[] { Strings.Nw(), Strings.NX(), Strings.Nx(), Strings.NY() };

            foreach (string candidate in candidates)
            {
                // Candidates are looked up next to the application binaries first, so a bundled
                // copy wins over a system copy.
                string fullPath = Path.Combine(AppContext.BaseDirectory, candidate);
                if (File.Exists(fullPath) && NativeLibrary.TryLoad(fullPath, out nint handle))
                {
                    return handle;
                }
            }

            // The second group of candidates is tried as given, without joining it to the
            // application folder.
            foreach (string candidate in new[] { Strings.NZ(), Strings.Nz() })
            {
                if (File.Exists(candidate) && NativeLibrary.TryLoad(candidate, out nint handle))
                {
                    return handle;
                }
            }

            // No candidate loaded, so the runtime's default search runs next.
            return IntPtr.Zero;
        });
    }

    /// <summary>
    /// Turns a libusb error code into its symbolic name. If the native lookup fails or returns
    /// null, the decimal code is used instead, so error messages always get some text.
    /// </summary>
    public static string ErrorMessage(int errorCode)
    {
        try
        {
            return Marshal.PtrToStringAnsi(ErrorName(errorCode)) ?? errorCode.ToString();
        }
        catch
        {
            return errorCode.ToString();
        }
    }

    /// <summary>
    /// Cheap probe: an init/exit cycle without enumerating devices.
    /// </summary>
    public static bool IsAvailable
    {
        get
        {
            try
            {
                // A full init/exit cycle also shows that the library loads and its entry points
                // resolve; the loader exceptions below mean the library is missing, lacks the
                // symbol or has the wrong architecture.
                int result = Init(out nint context);
                if (result == Success)
                {
                    Exit(context);
                }

                return result == Success;
            }
            catch (DllNotFoundException)
            {
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
            catch (BadImageFormatException)
            {
                return false;
            }
        }
    }
}

/// <summary>
/// One open device: it owns a libusb handle and a claimed interface, and it runs numbered
/// transactions over the selected bulk endpoints.
/// </summary>
internal sealed class UsbDevice : IDisposable
{
    /// <summary>
    /// EnumerateDevices keeps only devices whose descriptor carries this vendor id.
    /// </summary>
    public const ushort VendorId = 2334;
    /// <summary>
    /// Operation codes go into the command container; the Response constants are compared with the
    /// code read back from the response container.
    /// </summary>
    private const ushort OperationOpenSession = 4098;
    private const ushort OperationCloseSession = 4099;
    private const ushort OperationGetStorageIds = 4100;
    private const ushort OperationGetObjectHandles = 4103;
    private const ushort OperationGetObjectInfo = 4104;
    private const ushort OperationGetObject = 4105;
    private const ushort OperationDeleteObject = 4107;
    private const ushort OperationSendObjectInfo = 4108;
    private const ushort OperationSendObject = 4109;
    public const ushort ResponseOk = 8193;
    public const ushort ResponseAlreadyOpen = 8222;
    /// <summary>
    /// FormatAssociation marks a folder in both directions: ObjectInfo.IsFolder tests for it and
    /// CreateFolder sends it.
    /// </summary>
    public const ushort FormatUndefined = 12288;
    public const ushort FormatAssociation = 12289;
    /// <summary>
    /// Buffer size for both directions: incoming data is read in reads of this size, and outgoing
    /// data is sent in chunks of at most this size, with the first chunk including the 12-byte
    /// header.
    /// </summary>
    private const int BufferSize = 262144;

    /// <summary>
    /// One libusb context is shared by every instance and created lazily under this lock.
    /// </summary>
    private static readonly object ContextLock = new();
    private static nint context;

    public readonly byte BusNumber;
    public readonly byte DeviceAddress;

    /// <summary>
    /// Zero means not open; Dispose uses this to skip teardown.
    /// </summary>
    private nint handle;
    /// <summary>
    /// Stays -1 until SelectInterface finds a usable interface; Dispose only closes the session and
    /// releases the interface when it is set.
    /// </summary>
    private int interfaceNumber = -1;
    private byte inEndpoint;
    private byte outEndpoint;
    /// <summary>
    /// Defaults used until SelectInterface stores the endpoint sizes, which are raised to at least
    /// 64.
    /// </summary>
    private int inPacketSize = 512;
    private int outPacketSize = 512;
    /// <summary>
    /// Incremented before each non-sessionless command, so the first session command uses
    /// transaction 1.
    /// </summary>
    private uint transactionId;
    private readonly byte[] buffer = new byte[BufferSize];
    /// <summary>
    /// Describes the current phase of Execute and is appended to any failure message.
    /// </summary>
    private string status = Strings.f();

    private UsbDevice(byte busNumber, byte deviceAddress)
    {
        BusNumber = busNumber;
        DeviceAddress = deviceAddress;
    }

    public string? Serial { get; private set; }

    /// <summary>
    /// Set by Execute on any I/O failure and never cleared, so callers can drop a device that has
    /// failed once.
    /// </summary>
    public bool IsFaulted { get; private set; }

    public static nint GetContext()
    {
        lock (ContextLock)
        {
            if (context == IntPtr.Zero)
            {
                // If init fails, context is reset to zero, so the next caller tries again.
                int init = LibUsbNative.Init(out context);
                if (init != LibUsbNative.Success)
                {
                    context = IntPtr.Zero;
                    throw new IOException(Strings.IP() + LibUsbNative.ErrorMessage(init));
                }
            }

            return context;
        }
    }

    /// <summary>
    /// (bus number, device address, product id) of every attached device with the expected vendor id.
    /// </summary>
    public static unsafe List<(byte Bus, byte Address, ushort Product)> EnumerateDevices()
    {
        List<(byte, byte, ushort)> result = new List<(byte, byte, ushort)>();
        nint count = LibUsbNative.GetDeviceList(GetContext(), out nint list);
        if (count < 0)
        {
            return result;
        }

        try
        {
            byte* descriptor = stackalloc byte[18];
            for (int i = 0; i < count; i++)
            {
                nint device = ((nint*)list)[i];
                if (LibUsbNative.GetDeviceDescriptor(device, descriptor) != LibUsbNative.Success)
                {
                    continue;
                }

                // idVendor and idProduct are little-endian at offsets 8 and 10 of the device
                // descriptor; bytes 0x1E,0x09 give 0x091E = 2334.
                ushort vendor = (ushort)(descriptor[8] | descriptor[9] << 8);
                ushort product = (ushort)(descriptor[10] | descriptor[11] << 8);
                if (vendor == VendorId)
                {
                    result.Add((LibUsbNative.GetBusNumber(device), LibUsbNative.GetDeviceAddress(device), product));
                }
            }
        }
        finally
        {
            // Passing 1 unreferences every listed device. Only bus and address numbers escape,
            // never device pointers.
            LibUsbNative.FreeDeviceList(list, 1);
        }

        return result;
    }

    /// <summary>
    /// Re-enumerates the bus, so a device that was unplugged and came back at a new address counts
    /// as gone.
    /// </summary>
    public static bool Exists(byte busNumber, byte deviceAddress)
    {
        foreach ((byte bus, byte address, _) in EnumerateDevices())
        {
            if (bus == busNumber && address == deviceAddress)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Open either returns a connected device or disposes the partial one, releasing any handle or
    /// interface it already holds, and then rethrows.
    /// </summary>
    public static UsbDevice Open(byte busNumber, byte deviceAddress)
    {
        UsbDevice device = new UsbDevice(busNumber, deviceAddress);
        try
        {
            device.Connect();
            return device;
        }
        catch
        {
            device.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Finds the device by bus and address and opens it. It then reads the serial string, selects
    /// and claims the interface and opens session 1.
    /// </summary>
    private unsafe void Connect()
    {
        nint count = LibUsbNative.GetDeviceList(GetContext(), out nint list);
        nint candidate = IntPtr.Zero;
        byte serialIndex = 0;
        try
        {
            byte* descriptor = stackalloc byte[18];
            for (int i = 0; i < count; i++)
            {
                nint device = ((nint*)list)[i];
                // Bus and address identify the device here; its vendor id is not checked again.
                if (LibUsbNative.GetBusNumber(device) != BusNumber ||
                    LibUsbNative.GetDeviceAddress(device) != DeviceAddress)
                {
                    continue;
                }

                if (LibUsbNative.GetDeviceDescriptor(device, descriptor) == LibUsbNative.Success)
                {
                    // Byte 16 of the device descriptor is the serial string index; zero means the
                    // device has none.
                    serialIndex = descriptor[16];
                }

                candidate = device;
                break;
            }

            if (candidate == IntPtr.Zero)
            {
                throw new IOException(Strings.Ip());
            }

            int open = LibUsbNative.Open(candidate, out handle);
            if (open != LibUsbNative.Success)
            {
                throw new IOException(Strings.IQ() + LibUsbNative.ErrorMessage(open) + Strings.Iq());
            }
        }
        finally
        {
            // The list is freed on both paths; from here on only the opened handle is used.
            LibUsbNative.FreeDeviceList(list, 1);
        }

        if (serialIndex != 0)
        {
            byte* text = stackalloc byte[128];
            int length = LibUsbNative.GetStringDescriptorAscii(handle, serialIndex, text, 128);
            if (length > 0)
            {
                Serial = Encoding.ASCII.GetString(text, length).Trim();
            }
        }

        SelectInterface();
        ClaimInterface();

        // OpenSession is sent as transaction 0 with a 20-second timeout. ResponseAlreadyOpen
        // counts as success, so a session the device kept open is reused.
        ushort result = Execute(OperationOpenSession, new uint[] { 1u }, null, false, out _, out _, 0L, null, true, 20000u);
        if (result == ResponseOk || result == ResponseAlreadyOpen)
        {
            return;
        }

        throw new IOException(Strings.IR() + result.ToString(Strings.Ir()) + Strings.Iq());
    }

    /// <summary>
    /// Reads the first configuration descriptor and scores each interface: class 6 scores 3, vendor
    /// class 255 with an interrupt endpoint scores 2, and anything else scores 0 and is never
    /// chosen. Only alternate setting 0 with both a bulk IN and a bulk OUT endpoint qualifies, and
    /// the first interface with the highest score wins.
    /// </summary>
    private unsafe void SelectInterface()
    {
        byte* descriptor = stackalloc byte[1024];
        // Standard GET_DESCRIPTOR request for configuration descriptor 0, reading at most 1024
        // bytes; a negative result is a libusb error code.
        int total = LibUsbNative.ControlTransfer(handle, 0x80, 6, 0x0200, 0, descriptor, 1024, 2000);
        if (total < 9)
        {
            throw new IOException(Strings.IS() + LibUsbNative.ErrorMessage(total) + Strings.Iq());
        }

        // Clamps to wTotalLength, so trailing bytes are not parsed: reading 1024 bytes with
        // wTotalLength 39 parses only 39.
        total = Math.Min(total, descriptor[2] | descriptor[3] << 8);
        int bestScore = 0;
        int candidateInterface = -1;
        int candidateClass = 0;
        int candidateAlternate = 0;
        byte candidateIn = 0;
        byte candidateOut = 0;
        int candidateInSize = 0;
        int candidateOutSize = 0;
        bool candidateInterrupt = false;

        // Called whenever a new interface descriptor starts and once after the loop, so each
        // interface is judged only after all its endpoints have been seen.
        void ConsiderCandidate()
        {
            if (candidateInterface < 0 || candidateAlternate != 0 || candidateIn == 0 || candidateOut == 0)
            {
                return;
            }

            // A strict greater-than keeps the earlier interface on a tie; an interface scoring 0
            // can never replace the initial bestScore of 0.
            int score = candidateClass == 6 ? 3 : candidateClass == 255 && candidateInterrupt ? 2 : 0;
            if (score > bestScore)
            {
                bestScore = score;
                interfaceNumber = candidateInterface;
                inEndpoint = candidateIn;
                outEndpoint = candidateOut;
                inPacketSize = Math.Max(64, candidateInSize);
                outPacketSize = Math.Max(64, candidateOutSize);
            }
        }

        int i = 0;
        // Each descriptor starts with its own length; a length below 2 stops the walk, so a zero
        // length cannot loop forever.
        while (i + 2 <= total && descriptor[i] >= 2)
        {
            byte length = descriptor[i];
            byte type = descriptor[i + 1];

            // Type 4 is an interface descriptor: interface number at +2, alternate setting at +3,
            // class at +5.
            if (type == 4 && length >= 9)
            {
                ConsiderCandidate();

                candidateInterface = descriptor[i + 2];
                candidateAlternate = descriptor[i + 3];
                candidateClass = descriptor[i + 5];
                candidateIn = 0;
                candidateOut = 0;
                candidateInSize = 0;
                candidateOutSize = 0;
                candidateInterrupt = false;
            }
            else if (type == 5 && length >= 7)
            {
                byte endpointAddress = descriptor[i + 2];
                byte transferType = (byte)(descriptor[i + 3] & 3);
                // The low 11 bits of wMaxPacketSize hold the packet size; bytes 0x00,0x02 give
                // 512.
                int maxPacket = (descriptor[i + 4] | descriptor[i + 5] << 8) & 0x7FF;
                // Only the first bulk IN and the first bulk OUT endpoint of each interface are
                // kept; bit 7 of the address gives the direction.
                if (transferType == 2 && (endpointAddress & 0x80) != 0 && candidateIn == 0)
                {
                    candidateIn = endpointAddress;
                    candidateInSize = maxPacket;
                }
                else if (transferType == 2 && (endpointAddress & 0x80) == 0 && candidateOut == 0)
                {
                    candidateOut = endpointAddress;
                    candidateOutSize = maxPacket;
                }
                else if (transferType == 3)
                {
                    candidateInterrupt = true;
                }
            }

            i += length;
        }

        // Scores the last interface, which no following interface descriptor triggers.
        ConsiderCandidate();

        if (interfaceNumber < 0)
        {
            throw new IOException(Strings.Is());
        }
    }

    /// <summary>
    /// Retries up to 12 times, sleeping 150 ms after each of the first four failures and 500 ms
    /// after the rest, about 4.6 s in total before the last error is reported.
    /// </summary>
    private void ClaimInterface()
    {
        int lastResult = LibUsbNative.Success;
        for (int attempt = 0; attempt < 12; attempt++)
        {
            lastResult = LibUsbNative.ClaimInterface(handle, interfaceNumber);
            if (lastResult == LibUsbNative.Success)
            {
                return;
            }

            if (PlatformPaths.IsMacOS())
            {
                RunMacReleaseHelpers();
            }

            Thread.Sleep(attempt < 4 ? 150 : 500);
        }

        throw new IOException(Strings.IT() + LibUsbNative.ErrorMessage(lastResult) + Strings.It());
    }

    /// <summary>
    /// Starts a helper process once for each of two targets, hiding its window and redirecting its
    /// output, and waits at most 2 seconds for each.
    /// </summary>
    private static void RunMacReleaseHelpers()
    {
        foreach (string target in new[] { Strings.IU(), Strings.Iu() })
        {
            try
            {
                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(Strings.IV(), Strings.Iv() + target);
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardError = true;
                startInfo.RedirectStandardOutput = true;
                using System.Diagnostics.Process? process = System.Diagnostics.Process.Start(startInfo);
                process?.WaitForExit(2000);
            }
            catch
            {
                // The claim retry reports the useful error if the helper is unavailable.
            }
        }
    }

    /// <summary>
    /// On a stalled endpoint it clears the halt and retries once. A vanished device gets its own
    /// message; every other failure is reported with the libusb error name.
    /// </summary>
    private unsafe void Transfer(byte endpoint, byte* data, int length, out int transferred, uint timeout)
    {
        int result = LibUsbNative.BulkTransfer(handle, endpoint, data, length, out transferred, timeout);
        if (result == LibUsbNative.ErrorPipe)
        {
            LibUsbNative.ClearHalt(handle, endpoint);
            result = LibUsbNative.BulkTransfer(handle, endpoint, data, length, out transferred, timeout);
        }

        if (result == LibUsbNative.ErrorNoDevice)
        {
            throw new IOException(Strings.IW());
        }

        if (result != LibUsbNative.Success)
        {
            throw new IOException(Strings.Iw() + LibUsbNative.ErrorMessage(result) + Strings.IX());
        }
    }

    /// <summary>
    /// A partial write is an error. A zero-length call sends an empty packet and passes, because 0
    /// bytes were expected.
    /// </summary>
    private unsafe void BulkWrite(byte[] data, int offset, int length, uint timeout)
    {
        fixed (byte* pointer = data)
        {
            Transfer(outEndpoint, pointer + offset, length, out int transferred, timeout);
            if (transferred != length)
            {
                throw new IOException(Strings.Ix());
            }
        }
    }

    /// <summary>
    /// Returns however many bytes arrived, which may be fewer than requested; callers check the
    /// container header.
    /// </summary>
    private unsafe int BulkRead(byte[] data, int length, uint timeout)
    {
        fixed (byte* pointer = data)
        {
            Transfer(inEndpoint, pointer, length, out int transferred, timeout);
            return transferred;
        }
    }

    /// <summary>
    /// All multi-byte fields in containers and datasets are little-endian.
    /// </summary>
    private static void WriteUInt16(byte[] target, int offset, int value)
    {
        target[offset] = (byte)value;
        target[offset + 1] = (byte)(value >> 8);
    }

    private static void WriteUInt32(byte[] target, int offset, uint value)
    {
        target[offset] = (byte)value;
        target[offset + 1] = (byte)(value >> 8);
        target[offset + 2] = (byte)(value >> 16);
        target[offset + 3] = (byte)(value >> 24);
    }

    private static ushort ReadUInt16(byte[] source, int offset)
    {
        return (ushort)(source[offset] | source[offset + 1] << 8);
    }

    private static uint ReadUInt32(byte[] source, int offset)
    {
        return source[offset] | (uint)source[offset + 1] << 8 | (uint)source[offset + 2] << 16 | (uint)source[offset + 3] << 24;
    }

    /// <summary>
    /// Every protocol call passes through here. It resets the phase text and, on I/O failure, marks
    /// the device faulted and rethrows with the operation name and failed phase added.
    /// </summary>
    private ushort Execute(ushort operation, uint[]? parameters, Stream? dataOut, bool expectData, out byte[]? data, out uint[] response, long dataLength = 0L, Action<long, long>? progress = null, bool sessionless = false, uint timeout = 20000u)
    {
        status = Strings.IY();
        try
        {
            return ExecuteCore(operation, parameters, dataOut, expectData, out data, out response, dataLength, progress, sessionless, timeout);
        }
        catch (IOException failure)
        {
            IsFaulted = true;
            // The trailing period is trimmed so the combined message does not end up with two.
            string message = failure.Message.TrimEnd('.');
            throw new IOException(message + Strings.Iy() + OperationName(operation) + Strings.Ck() + status + Strings.IZ(), failure);
        }
    }

    private static string OperationName(ushort operation)
    {
        switch (operation)
        {
            case OperationOpenSession:
                return Strings.Iz();
            case OperationCloseSession:
                return Strings.iA();
            case OperationGetStorageIds:
                return Strings.ia();
            case OperationGetObjectHandles:
                return Strings.iB();
            case OperationGetObjectInfo:
                return Strings.ib();
            case OperationGetObject:
                return Strings.iC();
            case OperationDeleteObject:
                return Strings.ic();
            case OperationSendObjectInfo:
                return Strings.iD();
            case OperationSendObject:
                return Strings.id();
            default:
                return Strings.iE() + operation.ToString(Strings.Ir());
        }
    }

    /// <summary>
    /// Runs the three phases in order: command, an optional outgoing data phase when dataOut is
    /// given, and an optional incoming data phase when expectData is set. It finishes with the
    /// response.
    /// </summary>
    private ushort ExecuteCore(ushort operation, uint[]? parameters, Stream? dataOut, bool expectData, out byte[]? data, out uint[] response, long dataLength, Action<long, long>? progress, bool sessionless, uint timeout)
    {
        data = null;
        // Sessionless commands use transaction 0 and leave the counter unchanged.
        uint transaction = sessionless ? 0u : ++transactionId;
        if (parameters == null)
        {
            parameters = new uint[0];
        }

        // Container layout: total length (4), type (2, 1 = command), operation (2), transaction
        // (4), then 4 bytes per parameter. Three parameters give 12 + 12 = 24 bytes.
        byte[] command = new byte[12 + 4 * parameters.Length];
        WriteUInt32(command, 0, (uint)command.Length);
        WriteUInt16(command, 4, 1);
        WriteUInt16(command, 6, operation);
        WriteUInt32(command, 8, transaction);
        for (int i = 0; i < parameters.Length; i++)
        {
            WriteUInt32(command, 12 + 4 * i, parameters[i]);
        }

        BulkWrite(command, 0, command.Length, 5000u);

        if (dataOut != null)
        {
            // The declared length is header plus payload and is capped at uint.MaxValue when the
            // payload is larger.
            long total = 12L + dataLength;
            WriteUInt32(buffer, 0, total > uint.MaxValue ? uint.MaxValue : (uint)total);
            WriteUInt16(buffer, 4, 2);
            WriteUInt16(buffer, 6, operation);
            WriteUInt32(buffer, 8, transaction);

            // The header takes the first 12 bytes of the first chunk only; later chunks carry
            // payload alone.
            int filled = 12;
            long sent = 0L;
            while (true)
            {
                int read;
                // Keeps reading until the buffer is full or the stream ends, so short reads from
                // the stream do not cause short USB writes.
                while (filled < buffer.Length && (read = dataOut.Read(buffer, filled, buffer.Length - filled)) > 0)
                {
                    filled += read;
                }

                // An empty buffer here only happens when the previous chunk was exactly full and
                // the stream has ended.
                if (filled == 0)
                {
                    break;
                }

                status = $"{Strings.ie()}{Math.Max(0L, sent - 12L)}{Strings.iF()}{dataLength}{Strings.Bh()}";
                BulkWrite(buffer, 0, filled, 60000u);
                sent += filled;
                // Progress subtracts the header: a first full chunk of 262144 bytes reports 262132
                // of dataLength.
                progress?.Invoke(Math.Max(0L, sent - 12L), dataLength);
                // A partly filled buffer means the stream has ended.
                if (filled < buffer.Length)
                {
                    break;
                }

                filled = 0;
            }

            status = $"{Strings.@if()}{total}{Strings.iG()}{outPacketSize}{Strings.aZ()}";

            // A transfer that fills whole packets needs a zero-length packet to terminate it.
            if (total % outPacketSize == 0L)
            {
                // For example, 12 header bytes plus 500 payload bytes make 512, a whole number of
                // 512-byte packets, so the empty write follows.
                BulkWrite(buffer, 0, 0, 5000u);
            }
        }

        if (expectData)
        {
            status = Strings.ig();
            int received = BulkRead(buffer, buffer.Length, 30000u);
            // Type 2 is a data container. If the device answers with a type 3 response instead,
            // that response is returned straight away and no data is read.
            if (received >= 12 && ReadUInt16(buffer, 4) == 2)
            {
                // The payload length is the declared length minus the 12-byte header, never below
                // zero.
                long expected = Math.Max(0L, ReadUInt32(buffer, 0) - 12L);
                // The initial capacity is capped at the buffer size; the stream grows if the
                // payload is larger.
                MemoryStream content = new MemoryStream((int)Math.Min(expected, BufferSize));
                // Writes at most the expected length, so extra bytes in the first read are
                // dropped.
                content.Write(buffer, 12, (int)Math.Min(received - 12, expected));
                while (content.Length < expected)
                {
                    int chunk = BulkRead(buffer, buffer.Length, 30000u);
                    if (chunk == 0)
                    {
                        // A zero-length packet ends the data phase.
                        break;
                    }

                    // Bytes beyond the expected length are cut off.
                    content.Write(buffer, 0, (int)Math.Min(chunk, expected - content.Length));
                    progress?.Invoke(content.Length, expected);
                }

                // A data phase that ended early with an empty packet gives a shorter array than
                // the declared length.
                data = content.ToArray();
            }
            else if (received >= 12 && ReadUInt16(buffer, 4) == 3)
            {
                return ParseResponse(received, out response);
            }
        }

        // Up to four reads are made for the response; reads that are not type 3 containers are
        // skipped.
        status = Strings.iH();
        for (int attempt = 0; attempt < 4; attempt++)
        {
            int received = BulkRead(buffer, buffer.Length, timeout);
            if (received >= 12 && ReadUInt16(buffer, 4) == 3)
            {
                return ParseResponse(received, out response);
            }
        }

        // Four reads without a response container end the call here.
        throw new IOException(Strings.ih());
    }

    /// <summary>
    /// Reads up to five 4-byte parameters after the header: a 24-byte response gives 3, and one
    /// shorter than 12 bytes gives none.
    /// </summary>
    private ushort ParseResponse(int length, out uint[] parameters)
    {
        int count = Math.Max(0, Math.Min(5, (length - 12) / 4));
        parameters = new uint[count];
        for (int i = 0; i < count; i++)
        {
            parameters[i] = ReadUInt32(buffer, 12 + 4 * i);
        }

        // The response code sits where the operation code sits in a command.
        return ReadUInt16(buffer, 6);
    }

    /// <summary>
    /// Any code other than ResponseOk throws, with the action text and the code formatted with
    /// Strings.Ir().
    /// </summary>
    private static void EnsureOk(ushort result, string action)
    {
        if (result != ResponseOk)
        {
            throw new IOException(action + Strings.iI() + result.ToString(Strings.Ir()) + Strings.Iq());
        }
    }

    /// <summary>
    /// Sends GetStorageIds and returns the ids as a count-prefixed array.
    /// </summary>
    public List<uint> GetStorageIds()
    {
        EnsureOk(Execute(OperationGetStorageIds, null, null, true, out byte[]? data, out _), Strings.ii());
        return ReadUInt32Array(data, 0);
    }

    /// <summary>
    /// Reads a 4-byte count and then that many 4-byte values. It stops early if the data runs out,
    /// so a count larger than the data is cut down, and null or short data gives an empty list.
    /// </summary>
    private static List<uint> ReadUInt32Array(byte[]? data, int offset)
    {
        List<uint> result = new List<uint>();
        if (data == null || data.Length < offset + 4)
        {
            return result;
        }

        uint count = ReadUInt32(data, offset);
        for (int i = 0; i < count && offset + 4 + 4 * i + 4 <= data.Length; i++)
        {
            result.Add(ReadUInt32(data, offset + 4 + 4 * i));
        }

        return result;
    }

    /// <summary>
    /// Passes 0 as the second parameter and the parent as the third, then fetches the info for each
    /// returned handle; objects whose info request fails are left out of the result.
    /// </summary>
    public List<ObjectInfo> ListObjects(uint storageId, uint parent)
    {
        EnsureOk(Execute(OperationGetObjectHandles, new uint[] { storageId, 0u, parent }, null, true, out byte[]? data, out _), Strings.iJ());
        List<ObjectInfo> result = new List<ObjectInfo>();
        foreach (uint objectHandle in ReadUInt32Array(data, 0))
        {
            ObjectInfo? info = GetObjectInfo(objectHandle);
            if (info != null)
            {
                result.Add(info);
            }
        }

        return result;
    }

    public ObjectInfo? GetObjectInfo(uint objectHandle)
    {
        // Returns null rather than throwing when the device refuses, sends no data or sends less
        // than 53 bytes, the minimum that reaches the filename length byte.
        if (Execute(OperationGetObjectInfo, new uint[] { objectHandle }, null, true, out byte[]? data, out _) != ResponseOk || data == null || data.Length < 53)
        {
            return null;
        }

        ObjectInfo info = new ObjectInfo();
        info.Handle = objectHandle;
        // These offsets match the dataset that SendObjectInfo writes: format at 4, 32-bit size at
        // 8, filename at 52.
        info.Format = ReadUInt16(data, 4);
        info.Size = ReadUInt32(data, 8);
        info.Filename = ReadString(data, 52);
        return info;
    }

    /// <summary>
    /// The length byte counts characters including the terminator, and each character takes two
    /// UTF-16 bytes: a length of 6 reads 5 characters, or 10 bytes. The count is cut down if the
    /// data is shorter.
    /// </summary>
    private static string ReadString(byte[] data, int offset)
    {
        int length = data[offset];
        if (length == 0)
        {
            return Strings.f();
        }

        int characters = Math.Max(0, Math.Min(length - 1, (data.Length - offset - 1) / 2));
        return Encoding.Unicode.GetString(data, offset + 1, characters * 2);
    }

    /// <summary>
    /// Mirrors ReadString: "abc" writes length 4, six UTF-16 bytes and a two-byte zero terminator.
    /// A null or empty value writes a single zero byte.
    /// </summary>
    private static void WriteString(BinaryWriter writer, string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            writer.Write((byte)0);
            return;
        }

        writer.Write((byte)(value.Length + 1));
        writer.Write(Encoding.Unicode.GetBytes(value));
        writer.Write((ushort)0);
    }

    /// <summary>
    /// A device that accepts the request but sends no data gives an empty array.
    /// </summary>
    public byte[] GetObject(uint objectHandle, Action<long, long>? progress = null)
    {
        EnsureOk(Execute(OperationGetObject, new uint[] { objectHandle }, null, true, out byte[]? data, out _, 0L, progress), Strings.ij());
        return data ?? new byte[0];
    }

    /// <summary>
    /// The second parameter is sent as 0.
    /// </summary>
    public void DeleteObject(uint objectHandle)
    {
        EnsureOk(Execute(OperationDeleteObject, new uint[] { objectHandle, 0u }, null, false, out _, out _), Strings.iK());
    }

    /// <summary>
    /// Builds the object dataset that GetObjectInfo parses: storage id, format, protection, 32-bit
    /// size, then zero-filled fields, the parent at offset 38, the association type, two more zero
    /// fields and the strings starting at offset 52. The new handle is taken from the third
    /// response parameter.
    /// </summary>
    private uint SendObjectInfo(uint storageId, uint parent, string name, ushort format, long size)
    {
        MemoryStream info = new MemoryStream();
        using (BinaryWriter writer = new BinaryWriter(info, Encoding.Unicode, true))
        {
            writer.Write(storageId);
            writer.Write(format);
            writer.Write((ushort)0);
            // Sizes above uint.MaxValue are written as uint.MaxValue.
            writer.Write((uint)Math.Min(size, uint.MaxValue));
            writer.Write((ushort)0);
            writer.Write(0u);
            writer.Write(0u);
            writer.Write(0u);
            writer.Write(0u);
            writer.Write(0u);
            writer.Write(0u);
            // uint.MaxValue is written as 0 in the dataset, but the command parameters below still
            // carry the original value.
            writer.Write(parent == uint.MaxValue ? 0u : parent);
            // The association type is 1 for folders and 0 otherwise.
            writer.Write((ushort)(format == FormatAssociation ? 1 : 0));
            writer.Write(0u);
            writer.Write(0u);
            WriteString(writer, name);
            WriteString(writer, Strings.f());
            // The timestamp is the current local time in the Strings.ik() format.
            WriteString(writer, DateTime.Now.ToString(Strings.ik()));
            WriteString(writer, Strings.f());
        }

        info.Position = 0L;
        // The dataset goes out as the data phase of this command, with its exact length declared.
        EnsureOk(Execute(OperationSendObjectInfo, new uint[] { storageId, parent }, info, false, out _, out uint[] response, info.Length), Strings.iL() + name);
        if (response.Length < 3)
        {
            return 0u;
        }

        return response[2];
    }

    /// <summary>
    /// A folder is created by sending only an object dataset with the association format and size
    /// 0.
    /// </summary>
    public uint CreateFolder(uint storageId, uint parent, string name)
    {
        return SendObjectInfo(storageId, parent, name, FormatAssociation, 0L);
    }

    /// <summary>
    /// SendObject must follow SendObjectInfo directly and has no parameters. The data phase streams
    /// the content in buffer-sized chunks, and the response is given 180 seconds.
    /// </summary>
    public uint SendFile(uint storageId, uint parent, string name, Stream content, long length, Action<long, long>? progress)
    {
        uint objectHandle = SendObjectInfo(storageId, parent, name, FormatUndefined, length);
        EnsureOk(Execute(OperationSendObject, null, content, false, out _, out _, length, progress, false, 180000u), Strings.il() + name);
        return objectHandle;
    }

    /// <summary>
    /// Tears down in order: close the session, release the interface, close the handle. Each step
    /// swallows its own failure, so the handle is still closed when the device has gone.
    /// </summary>
    public void Dispose()
    {
        if (handle == IntPtr.Zero)
        {
            return;
        }

        try
        {
            if (interfaceNumber >= 0)
            {
                // CloseSession uses a fresh transaction number and waits only 2 seconds for the
                // response; if it fails, Execute also sets IsFaulted.
                Execute(OperationCloseSession, null, null, false, out _, out _, 0L, null, false, 2000u);
            }
        }
        catch
        {
            // The device may already have disappeared.
        }

        try
        {
            if (interfaceNumber >= 0)
            {
                LibUsbNative.ReleaseInterface(handle, interfaceNumber);
            }
        }
        catch
        {
            // The device may already have disappeared.
        }

        try
        {
            LibUsbNative.Close(handle);
        }
        catch
        {
            // The handle may already be invalid after the device disappears.
        }

        // Clearing the handle makes a second Dispose return at once.
        handle = IntPtr.Zero;
    }

    /// <summary>
    /// Size holds the 32-bit size read from the dataset.
    /// </summary>
    public sealed class ObjectInfo
    {
        public uint Handle;
        public string? Filename;
        public ushort Format;
        public long Size;

        public bool IsFolder => Format == FormatAssociation;
    }
}
